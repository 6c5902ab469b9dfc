/*
 * Loads a help folder into one HelpContent: the first .hhc and .hhk sitemaps in ordinal name
 * order, then every .htm page under html, each read as a topic and placed in the table of
 * contents. Pages are read in ordinal order, which fixes the order of Topics and which page
 * decides Footer. Classification waits for a second pass, because a topic counts as an error when
 * the error-list page links to it, and that page can come anywhere in the folder. Member-list
 * topics then have their members read from the raw HTML kept by id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using VfpDocs;

namespace VfpDocs
{
    public class HelpTopic
    {
        public Topic Topic { get; set; }
        public TopicClass Class { get; set; }

        // Location in the table of contents, like "Visual FoxPro Menus
        // > File Menu". Null when the topic is not in the table of contents.
        public string Path { get; set; }
    }

    public class HelpContent
    {
        public string Folder { get; set; }
        public List<HelpTopic> Topics { get; set; }
        public TableOfContents Toc { get; set; }
        public KeywordIndex Index { get; set; }
        public List<ErrorListEntry> Errors { get; set; }
        public List<ClassMember> Members { get; set; }

        // One of the HelpFolder.Footer* values, read from the pages themselves:
        // a help file says who produced it in every one of its pages.
        public string Footer { get; set; }

        public HelpTopic Find(string id)
        {
            // Linear search that ignores case in ids; it returns the first match, or null.
            return Topics.FirstOrDefault(t => string.Equals(t.Topic.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        public HashSet<string> Ids()
        {
            // Case-insensitive, so ids that differ only in case collapse into one entry.
            HashSet<string> r = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (HelpTopic t in Topics) {
                r.Add(t.Topic.Id);
            }
            return r;
        }
    }

    static public class HelpFolder
    {
        // Who produced a help folder, read from the page footer.
        public const string FooterVfpx = "vfpx";
        public const string FooterMicrosoft = "microsoft";
        public const string FooterUnknown = "unknown";

        public static string FooterOf(string html)
        {
            if (html == null) {
                return FooterUnknown;
            }
            // Both markers must appear; a page with only one of them falls through to the next
            // test.
            if (html.Contains("VFPX Edition") && html.Contains("creativecommons.org/licenses/by/3.0")) {
                return FooterVfpx;
            }
            if (html.Contains("Microsoft Corporation. All rights reserved")) {
                return FooterMicrosoft;
            }
            return FooterUnknown;
        }

        public static HelpContent Read(string carpeta)
        {
            string html = Path.Combine(carpeta, "html");
            if (!Directory.Exists(html)) {
                throw new DirectoryNotFoundException("there is no html folder in '" + carpeta + "'");
            }
            HelpContent c = new HelpContent();
            c.Folder = carpeta;
            c.Topics = new List<HelpTopic>();
            c.Members = new List<ClassMember>();
            c.Errors = new List<ErrorListEntry>();
            c.Footer = HelpFolder.FooterUnknown;
            // The ordinal sort keeps the choice repeatable when a folder holds several .hhc files;
            // with none, the contents are read from empty text.
            string ruta_hhc = Directory.GetFiles(carpeta, "*.hhc").OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
            string ruta_hhk = Directory.GetFiles(carpeta, "*.hhk").OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
            c.Toc = TableOfContents.Read(ruta_hhc == null ? "" : Sitemap.ReadText(ruta_hhc));
            c.Index = KeywordIndex.Read(ruta_hhk == null ? "" : Sitemap.ReadText(ruta_hhk));

            var htmls = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string ruta in Directory.GetFiles(html, "*.htm").OrderBy(x => x, StringComparer.Ordinal)) {
                string h = File.ReadAllText(ruta, new UTF8Encoding(false));
                Topic t = TopicReader.Read(Path.GetFileName(ruta), h);
                HelpTopic ht = new HelpTopic();
                ht.Topic = t;
                ht.Path = c.Toc.PathOf(t.Id);
                c.Topics.Add(ht);
                // Kept by id for the second pass; a later page with the same id replaces the
                // earlier text.
                htmls[t.Id] = h;
                // The first page that yields a known footer decides it for the whole folder, and
                // later pages are not checked.
                if (c.Footer == HelpFolder.FooterUnknown) {
                    c.Footer = HelpFolder.FooterOf(h);
                }
                if (t.Title == ErrorList.Title) {
                    // If more than one page has this title, the last one read supplies the list.
                    c.Errors = ErrorList.Read(h);
                }
            }
            HashSet<string> erroresEnLista = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ErrorListEntry e in c.Errors) {
                erroresEnLista.Add(e.Target);
            }
            foreach (HelpTopic ht in c.Topics) {
                ht.Class = TopicClassifier.Classify(ht.Topic.Title, ht.Path, erroresEnLista.Contains(ht.Topic.Id));
                if (ht.Class.Kind == TopicKind.MemberListKind) {
                    c.Members.AddRange(MemberReader.Read(ht.Topic.Title, htmls[ht.Topic.Id]));
                }
            }
            return c;
        }
    }
}
