/*
 * Parses HTML Help sitemap text (.hhc contents and .hhk index) with HtmlAgilityPack into flat
 * entries that carry a nesting depth, then builds two views from them. TableOfContents maps each
 * topic id to the breadcrumb of entry names above it. KeywordIndex turns index entries into unique
 * keyword-to-topic pairs and counts the unusable and repeated ones. Both views reduce a Local href
 * to a bare page name through TargetOf, so their keys can be looked up by page id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HtmlAgilityPack;

namespace VfpDocs
{
    static public class Sitemap
    {
        // The sitemaps are Windows-1252, and CodePagesEncodingProvider registers
        // 1252 on every target. UTF-8 would turn each accented letter into two
        // characters: an index keyword would no longer find its topic.
        static Sitemap()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        static public string ReadText(string ruta)
        {
            return File.ReadAllText(ruta, Encoding.GetEncoding(1252));
        }

        static public List<SitemapEntry> Read(string texto)
        {
            var entries = new List<SitemapEntry>();
            var doc = new HtmlDocument();
            doc.LoadHtml(texto == null ? "" : texto);
            foreach (HtmlNode obj in doc.DocumentNode.Descendants("object")) {
                if (!string.Equals(obj.GetAttributeValue("type", ""), "text/sitemap", StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                var entry = new SitemapEntry();
                entry.Depth = UlDepth(obj);
                foreach (HtmlNode param in obj.Descendants("param")) {
                    // Values are de-entitized, so "&amp;" in a keyword becomes "&".
                    string value = HtmlEntity.DeEntitize(param.GetAttributeValue("value", ""));
                    switch (param.GetAttributeValue("name", "").ToLowerInvariant()) {
                        case "name":
                            // If a param name repeats inside one object, the first value wins.
                            if (entry.Name == null) {
                                entry.Name = value;
                            }
                            break;
                        case "keyword":
                            if (entry.Keyword == null) {
                                entry.Keyword = value;
                            }
                            break;
                        case "local":
                            if (entry.Href == null) {
                                entry.Href = value;
                            }
                            break;
                    }
                }
                // Target is null when Local is missing or doesn't name an .htm file; both readers
                // treat such entries as having no topic.
                entry.Target = TargetOf(entry.Href);
                entries.Add(entry);
            }
            return entries;
        }

        // The depth of an entry is the number of <UL> elements above it.
        static int UlDepth(HtmlNode n)
        {
            int profundidad = 0;
            for (var p = n.ParentNode; p != null; p = p.ParentNode) {
                // HtmlAgilityPack keeps element names in lower case, so "<UL>" in the file matches
                // "ul" here.
                if (p.Name == "ul") {
                    profundidad++;
                }
            }
            return profundidad;
        }

        // Local="html/dv_foxhelp/vcef6_z.htm"  ->  "vcef6_z"
        static public string TargetOf(string href)
        {
            if (string.IsNullOrWhiteSpace(href)) {
                return null;
            }
            string s = href.Trim();
            // The fragment is cut first, so "a/b.htm#x" still yields "b".
            int j = s.IndexOf('#');
            if (j >= 0) {
                s = s.Substring(0, j);
            }
            // Both '/' and the platform separator are accepted; on Windows that is the backslash,
            // so backslash paths reduce too.
            int k = Math.Max(s.LastIndexOf('/'), s.LastIndexOf(Path.DirectorySeparatorChar));
            if (k >= 0) {
                s = s.Substring(k + 1);
            }
            // A name that is just ".htm" gives null rather than an empty id; other extensions,
            // such as ".html", also give null.
            if (!s.EndsWith(".htm", StringComparison.OrdinalIgnoreCase) || s.Length <= 4) {
                return null;
            }
            return s.Substring(0, s.Length - 4);
        }
    }

    public class TableOfContents
    {
        public List<SitemapEntry> Entries { get; set; }

        // Topic id -> breadcrumb above it. When the book contains one page
        // more than once, the first place it appears is kept.
        public Dictionary<string, string> Paths { get; set; }

        public static TableOfContents Read(string texto)
        {
            TableOfContents toc = new TableOfContents();
            toc.Entries = Sitemap.Read(texto);
            toc.Paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Holds the latest entry name seen at each depth; the breadcrumb is read from it.
            var anterior = new Dictionary<int, string>();
            foreach (SitemapEntry e in toc.Entries) {
                // Recorded before the skip below, so entries with no page, or with a page already
                // placed, still name the levels under them.
                anterior[e.Depth] = e.Name;
                if (e.Target == null || toc.Paths.ContainsKey(e.Target)) {
                    continue;
                }
                var partes = new List<string>();
                // The entry's own depth is left out. An entry at depth 3 under "A" (depth 1) and
                // "B" (depth 2) gets "A > B"; an entry at depth 1 or 0 gets an empty path, not
                // null.
                for (int d = 1; d <= e.Depth - 1; d++) {
                    string p;
                    if (anterior.TryGetValue(d, out p)) {
                        partes.Add(p);
                    }
                }
                toc.Paths[e.Target] = string.Join(TableOfContents.Separator, partes);
            }
            return toc;
        }

        public string PathOf(string tema)
        {
            string p;
            // A null id returns null here, because a Dictionary lookup with a null key would
            // throw.
            if (tema != null && Paths.TryGetValue(tema, out p)) {
                return p;
            }
            return null;
        }

        public const string Separator = " > ";
    }

    public class KeywordPair
    {
        public string Keyword { get; set; }
        public string Target { get; set; }
    }

    public class KeywordIndex
    {
        public int EntryCount { get; set; }

        public List<KeywordPair> Pairs { get; set; }

        // The same keyword pointing at the same topic twice is counted, not
        // kept twice.
        public int Duplicates { get; set; }

        public int Unusable { get; set; }

        public static KeywordIndex Read(string texto)
        {
            KeywordIndex indice = new KeywordIndex();
            indice.Pairs = new List<KeywordPair>();
            // Ordinal and case-sensitive, so the same keyword in another case counts as a separate
            // pair.
            HashSet<string> vistos = new HashSet<string>(StringComparer.Ordinal);
            foreach (SitemapEntry e in Sitemap.Read(texto)) {
                // Every entry is counted once, so EntryCount equals Unusable plus Duplicates plus
                // Pairs.Count.
                indice.EntryCount += 1;
                if (string.IsNullOrWhiteSpace(e.Keyword) || e.Target == null) {
                    indice.Unusable += 1;
                    continue;
                }
                if (!vistos.Add(e.Keyword + "\u0001" + e.Target)) {
                    indice.Duplicates += 1;
                    continue;
                }
                KeywordPair p = new KeywordPair();
                p.Keyword = e.Keyword;
                p.Target = e.Target;
                indice.Pairs.Add(p);
            }
            return indice;
        }

        public List<KeywordPair> Broken(ICollection<string> temas)
        {
            List<KeywordPair> r = new List<KeywordPair>();
            foreach (KeywordPair p in Pairs) {
                // Matching follows the collection passed in: a set from HelpContent.Ids matches
                // without regard to case.
                if (!temas.Contains(p.Target)) {
                    r.Add(p);
                }
            }
            return r;
        }
    }
}
