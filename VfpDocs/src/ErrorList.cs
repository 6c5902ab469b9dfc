/*
 * Parses the numeric error-list page into entries that pair the number text, the linked message
 * and the link target. HelpFolder.Read calls it for the page whose title equals Title, then uses
 * the targets to mark linked topics as errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace VfpDocs
{
    public class ErrorListEntry
    {
        public string NumberText { get; set; }
        public string Message { get; set; }
        public string Target { get; set; }
    }

    // The page that lists the error messages by number: each row holds the
    // number in its first cell and a link to the error's topic in its second.
    static public class ErrorList
    {
        public const string Title = "Error Messages Listed Numerically";

        public static List<ErrorListEntry> Read(string html)
        {
            var entries = new List<ErrorListEntry>();
            HtmlDocument doc = new HtmlDocument();
            // A null page is parsed as empty text, and a page with no mainBody element gives an
            // empty list.
            doc.LoadHtml(HtmlText.EscapeStrayLessThan(html == null ? "" : html));
            HtmlNode body = doc.GetElementbyId("mainBody");
            if (body == null) {
                return entries;
            }
            foreach (HtmlNode fila in body.Descendants("tr")) {
                // Only direct td children count, so nested tables don't add columns. Rows with
                // fewer than two cells, such as header rows made of th cells, are skipped.
                List<HtmlNode> celdas = fila.ChildNodes.Where(c => c.NodeType == HtmlNodeType.Element && c.Name == "td").ToList();
                if (celdas.Count < 2) {
                    continue;
                }
                HtmlNode a = celdas[1].Descendants("a").FirstOrDefault();
                if (a == null) {
                    continue;
                }
                string target = TopicReader.LinkTarget(a.GetAttributeValue("href", ""));
                if (target == null) {
                    continue;
                }
                ErrorListEntry e = new ErrorListEntry();
                e.NumberText = MarkdownRenderer.PlainText(celdas[0]);
                e.Message = MarkdownRenderer.PlainText(a);
                e.Target = target;
                entries.Add(e);
            }
            return entries;
        }
    }
}
