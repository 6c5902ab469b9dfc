using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace VfpDocs
{
    public class ClassMember
    {
        // What the page calls it: the title without the class-type word
        // that only restates it.
        public string Class { get; set; }

        public string Member { get; set; }
        public string Kind { get; set; }

        // The anchor's href, normalized by TopicReader.LinkTarget. Null
        // when the cell names a member but links to nothing.
        public string Topic { get; set; }
    }

    // Reads the members of a class from its "Properties, Methods and Events"
    // page.
    static public class MemberReader
    {
        /// <summary>
        /// Returns the class named by a member-list title, or null when the title is not one. "Form
        /// Object Properties, Methods and Events (Visual FoxPro)" gives "Form".
        /// </summary>
        public static string ClassOf(string titulo)
        {
            if (titulo == null) {
                return null;
            }
            string t = titulo.Trim();
            if (t.EndsWith(" (Visual FoxPro)", StringComparison.Ordinal)) {
                t = t.Substring(0, t.Length - " (Visual FoxPro)".Length).TrimEnd();
            }
            // Two suffixes are accepted, with an optional comma before "and": "Properties, Methods
            // and Events", "Properties, Methods, and Events" and "Properties and Methods".
            var m = Regex.Match(t, @"^(.+?) Properties(?:, Methods,? and Events| and Methods)$");
            if (!m.Success) {
                return null;
            }
            t = m.Groups[1].Value.Trim();
            // The class-type word after the name is not uniform; it is dropped.
            foreach (string w in new[] { " Object", " Control", " Class", " Collection", " System Variable" }) {
                // The length check keeps a title made of the word alone, such as "Object", from
                // collapsing to an empty class name.
                if (t.EndsWith(w, StringComparison.Ordinal) && t.Length > w.Length) {
                    return t.Substring(0, t.Length - w.Length).Trim();
                }
            }
            return t;
        }

        /// <summary>
        /// Read only after ClassOf accepts the title; otherwise, or when there is no mainBody
        /// element, the result is empty.
        /// </summary>
        public static List<ClassMember> Read(string titulo, string html)
        {
            var members = new List<ClassMember>();
            string clase = ClassOf(titulo);
            if (clase == null) {
                return members;
            }
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(HtmlText.EscapeStrayLessThan(html == null ? "" : html));
            HtmlNode body = doc.GetElementbyId("mainBody");
            if (body == null) {
                return members;
            }
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string kind = null;
            // Headings and cells are met in document order, so each cell takes the kind of the
            // nearest heading above it.
            foreach (HtmlNode n in body.Descendants()) {
                if (n.NodeType != HtmlNodeType.Element) {
                    continue;
                }
                if (n.Name == "h1" && n.HasClass("heading")) {
                    kind = KindOfHeading(MarkdownRenderer.PlainText(n));
                    continue;
                }
                if (kind == null || n.Name != "td" || MarkdownRenderer.IsUnderIgnored(n, body)) {
                    continue;
                }
                // The same name can appear in more than one cell; it is kept
                // once per kind.
                string name = MarkdownRenderer.PlainText(n);
                // The seen key joins kind and name, and case is ignored, so "Click" listed under
                // Events and again under Methods yields two members.
                if (name.Length == 0 || !seen.Add(kind + ":" + name)) {
                    continue;
                }
                ClassMember m = new ClassMember();
                m.Class = clase;
                m.Member = name;
                m.Kind = kind;
                HtmlNode a = n.Descendants("a").FirstOrDefault();
                // Only the first anchor in the cell is used.
                m.Topic = a == null ? null : TopicReader.LinkTarget(a.GetAttributeValue("href", ""));
                members.Add(m);
            }
            return members;
        }

        // Any other heading stops the cells below it from being read as members.
        static string KindOfHeading(string h)
        {
            switch (h) {
                case "Properties": return "property";
                case "Events": return "event";
                case "Methods": return "method";
            }
            return null;
        }
    }
}
