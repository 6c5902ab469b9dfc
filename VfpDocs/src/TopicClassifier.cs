/*
 * Sorts a help topic into one of the TopicKind strings and extracts a lookup name plus aliases. It
 * judges by the title first and uses the table-of-contents path only as a fallback. Classify runs
 * its tests in a fixed order and the first match wins, so the order carries meaning: the error
 * number first, then the error-list flag, then title prefixes and suffixes, then the last word of
 * the title's core, and finally path-based guesses with concept as the default. Named splits a
 * name on " | " and on ranges marked by dots, strips empty parentheses and turns every extra name
 * into an alias.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using VfpDocs;

namespace VfpDocs
{
    // The kinds a topic can be classified as.
    static public class TopicKind
    {
        public const string CommandKind = "command";
        public const string FunctionKind = "function";
        public const string PropertyKind = "property";
        public const string EventKind = "event";
        public const string MethodKind = "method";
        public const string ObjectKind = "object";
        public const string MemberListKind = "member_list";
        public const string FoundationClassKind = "foundation_class";
        public const string SystemVariableKind = "system_variable";
        public const string ErrorKind = "error";
        public const string ApiRoutineKind = "api_routine";
        public const string DirectiveKind = "directive";
        public const string OperatorKind = "operator";
        public const string DataTypeKind = "data_type";
        public const string SampleKind = "sample";
        public const string HowToKind = "how_to";
        public const string UiReferenceKind = "ui_reference";
        public const string ConceptKind = "concept";
        public const string OtherKind = "other";

        // Never produced by the classifier.
        public const string FixKind = "fix";

        /// <summary>
        /// Lists every kind, including FixKind. A new array is built on each call, so a caller may
        /// change it freely.
        /// </summary>
        public static string[] All()
        {
            return new[] {
                CommandKind, FunctionKind, PropertyKind, EventKind, MethodKind,
                ObjectKind, MemberListKind, FoundationClassKind, SystemVariableKind,
                ErrorKind, ApiRoutineKind, DirectiveKind, OperatorKind,
                DataTypeKind, SampleKind, HowToKind, UiReferenceKind, ConceptKind,
                OtherKind, FixKind
            };
        }
    }

    // What a topic's title says it is.
    public class TopicClass
    {
        public string Kind { get; set; }
        public string Name { get; set; }
        public List<string> Aliases { get; set; }
        public int ErrorNumber { get; set; }
        public string ErrorMessage { get; set; }

        public TopicClass()
        {
            Aliases = new List<string>();
            // -1 marks a topic with no error number, which includes error-list topics whose title
            // carries none.
            ErrorNumber = -1;
        }
    }

    static public class TopicClassifier
    {
        /// <summary>
        /// Matches a title that ends in "(Error N)": group 1 is the message before it and group 2
        /// the digits. "Sample message (Error 12)" gives message "Sample message" and number 12.
        /// </summary>
        static Regex _error = new Regex(@"^(.*?)\s*\(Error (\d+)\)$");
        /// <summary>
        /// Anchored only at the start, so "SYS(2015) Function" yields the name "SYS(2015)" and the
        /// rest is ignored.
        /// </summary>
        static Regex _sys = new Regex(@"^(SYS\(\d+\))");

        // enListaDeErrores: the topic is linked from the numeric list of error
        // messages, so it is an error even when its title carries no number.
        public static TopicClass Classify(string titulo, string ruta, bool enListaDeErrores)
        {
            TopicClass r = new TopicClass();
            // Base collapses runs of whitespace and drops the fixed parenthesized product suffix,
            // so every later test sees a single-spaced title.
            string basico = Base(titulo);
            Match mn = _error.Match(basico);
            if (mn.Success) {
                r.Kind = TopicKind.ErrorKind;
                r.ErrorNumber = int.Parse(mn.Groups[2].Value);
                r.ErrorMessage = mn.Groups[1].Value.Trim();
                r.Name = "Error " + mn.Groups[2].Value;
                Alias(r, r.ErrorMessage);
                return r;
            }
            // With no number, the whole title is the message and the name loses its trailing dots:
            // "Sample message." becomes "Sample message".
            if (enListaDeErrores) {
                r.Kind = TopicKind.ErrorKind;
                r.ErrorMessage = basico;
                r.Name = basico.TrimEnd('.').Trim();
                return r;
            }
            if (basico.StartsWith("How to:", StringComparison.OrdinalIgnoreCase)) {
                // Seven is the length of "How to:"; the rest, trimmed, becomes the name.
                return Titled(r, TopicKind.HowToKind, basico.Substring(7).Trim());
            }
            if (basico.StartsWith("Walkthrough", StringComparison.OrdinalIgnoreCase)) {
                return Titled(r, TopicKind.HowToKind, basico);
            }
            // Uses the same title parsing as MemberReader. HelpFolder therefore passes
            // MemberReader only pages whose title it can parse, and these titles are caught before
            // the suffix rules below can claim them.
            string lista = MemberReader.ClassOf(basico);
            if (lista != null) {
                return Titled(r, TopicKind.MemberListKind, lista);
            }
            // Code-level kinds go through Named, not Titled, so alternatives joined by " | " and
            // dotted ranges become aliases.
            if (basico.EndsWith(" API Library Routine", StringComparison.Ordinal)) {
                return Named(r, TopicKind.ApiRoutineKind, Strip(basico, " API Library Routine"));
            }
            if (basico.EndsWith(" Preprocessor Directive", StringComparison.Ordinal)) {
                return Named(r, TopicKind.DirectiveKind, Strip(basico, " Preprocessor Directive"));
            }
            if (basico.EndsWith(" System Variable", StringComparison.Ordinal)) {
                return Named(r, TopicKind.SystemVariableKind, Strip(basico, " System Variable"));
            }
            if (basico.EndsWith(" Foundation Class", StringComparison.Ordinal)) {
                return Titled(r, TopicKind.FoundationClassKind, Strip(basico, " Foundation Class"));
            }
            if (basico.EndsWith(" Data Type", StringComparison.Ordinal)) {
                return Titled(r, TopicKind.DataTypeKind, Strip(basico, " Data Type"));
            }
            if (basico.EndsWith(" Field Type", StringComparison.Ordinal)) {
                return Titled(r, TopicKind.DataTypeKind, Strip(basico, " Field Type"));
            }
            if (basico.EndsWith(" Operator", StringComparison.Ordinal)) {
                return Titled(r, TopicKind.OperatorKind, Strip(basico, " Operator"));
            }
            // Sample titles keep their full text as the name.
            if (basico.EndsWith(" Sample", StringComparison.Ordinal) || basico.EndsWith(" Samples", StringComparison.Ordinal)) {
                return Titled(r, TopicKind.SampleKind, basico);
            }
            if (basico.EndsWith(" Overview", StringComparison.Ordinal)) {
                return Titled(r, TopicKind.ConceptKind, basico);
            }
            // Tested after the suffix rules, so a SYS title that ends in one of those suffixes
            // takes that kind instead.
            Match msys = _sys.Match(basico);
            if (msys.Success) {
                return Titled(r, TopicKind.FunctionKind, msys.Groups[1].Value);
            }
            // Core removes one trailing parenthesized group. "FOO Function (Extended)" becomes
            // "FOO Function", its last word "Function" selects the function kind, and the name is
            // "FOO".
            string core = Core(basico);
            string ult = LastWord(core);
            switch (ult) {
                case "Property":
                    return Named(r, TopicKind.PropertyKind, Strip(core, " Property"));
                case "Event":
                    return Named(r, TopicKind.EventKind, Strip(core, " Event"));
                case "Method":
                    return Named(r, TopicKind.MethodKind, Strip(core, " Method"));
                case "Function":
                    return Named(r, TopicKind.FunctionKind, Strip(core, " Function"));
                case "Command":
                    // Command also gets the full title, because the " - ..." tail that Core cut
                    // off may supply an alias.
                    return Command(r, basico, Strip(core, " Command"));
                case "Commands":
                case "Functions":
                    string nombre = Strip(core, " " + ult);
                    // A plural title counts only when it looks like code: it contains "( )", or it
                    // is made only of capitalized words of two or more letters. "ABC DEF Commands"
                    // becomes the command "ABC DEF", while "Date Functions" falls through.
                    if (nombre.Contains("( )") || Regex.IsMatch(nombre, @"^[A-Z]{2,}( [A-Z]{2,})*$")) {
                        if (ult == "Functions") {
                            return Named(r, TopicKind.FunctionKind, nombre);
                        }
                        return Named(r, TopicKind.CommandKind, nombre);
                    }
                    // Non-matching plurals go on to the path tests below.
                    break;
            }
            // Object-like last words count as objects only inside this branch of the table of
            // contents; elsewhere such titles fall through.
            if (ruta != null && ruta.Contains("Objects, Collections, and Classes")) {
                if (ult == "Object" || ult == "Control" || ult == "Class" || ult == "Collection") {
                    return Named(r, TopicKind.ObjectKind, Strip(core, " " + ult));
                }
            }
            if (IsScreen(basico)) {
                return Titled(r, TopicKind.UiReferenceKind, basico);
            }
            // Topics missing from the table of contents can't use the path rules, so they become
            // other rather than concept.
            if (ruta == null) {
                return Titled(r, TopicKind.OtherKind, basico);
            }
            if (ruta.Contains("User Interface Reference")) {
                return Titled(r, TopicKind.UiReferenceKind, basico);
            }
            if (ruta.Contains("Samples and Walkthroughs > Samples")) {
                return Titled(r, TopicKind.SampleKind, basico);
            }
            if (ruta.Contains("Samples and Walkthroughs > Walkthroughs")) {
                return Titled(r, TopicKind.HowToKind, basico);
            }
            return Titled(r, TopicKind.ConceptKind, basico);
        }

        static string Base(string titulo)
        {
            string s = Regex.Replace(titulo == null ? "" : titulo, @"\s+", " ").Trim();
            if (s.EndsWith(" (Visual FoxPro)", StringComparison.Ordinal)) {
                s = s.Substring(0, s.Length - " (Visual FoxPro)".Length).TrimEnd();
            }
            return s;
        }

        // A trailing "(...)" holds a signature or a qualifier and is dropped,
        // and so is a " - ..." that follows Function(s) or Command(s).
        static string Core(string t)
        {
            // Only one trailing group without nested parentheses is removed. If that leaves
            // nothing, as for a title that is only "(...)", the title is kept.
            string c = Regex.Replace(t, @"\s*\([^()]*\)$", "");
            if (c.Length == 0) {
                c = t;
            }
            // The lazy match stops at the first such word followed by " - ", so "FOO Command - BAR
            // Clause" becomes "FOO Command".
            Match m = Regex.Match(c, @"^(.*?\b(?:Function|Functions|Command|Commands)) - .*$");
            if (m.Success) {
                return m.Groups[1].Value;
            }
            return c;
        }

        static string LastWord(string t)
        {
            // A title with no space is its own last word.
            int i = t.LastIndexOf(' ');
            if (i >= 0) {
                return t.Substring(i + 1);
            }
            return t;
        }

        static string Strip(string t, string sufijo)
        {
            // The suffix match is case-sensitive; without it, the text comes back untrimmed.
            if (t.EndsWith(sufijo, StringComparison.Ordinal)) {
                return t.Substring(0, t.Length - sufijo.Length).Trim();
            }
            return t;
        }

        static bool IsScreen(string t)
        {
            foreach (string sufijo in new[] { " Dialog Box", " Dialog Boxes", " Window", " Designer", " Designers", " Builder", " Toolbar", " Wizard", " Menu", " Tab" }) {
                if (t.EndsWith(sufijo, StringComparison.Ordinal)) {
                    return true;
                }
            }
            // Also catches titles where a screen word follows a comma, such as "Settings, Query
            // Designer Page".
            return Regex.IsMatch(t, @", .*(Builder|Designer|Designers|Dialog Box|Window)");
        }

        static TopicClass Titled(TopicClass c, string kind, string nombre)
        {
            c.Kind = kind;
            c.Name = nombre;
            return c;
        }

        static TopicClass Named(TopicClass c, string kind, string texto)
        {
            c.Kind = kind;
            var nombre = new List<string>();
            // Splits on " | " first, then each part on dot ranges. The first surviving name
            // becomes Name and later ones become aliases; exact repeats are dropped.
            foreach (string alt in texto.Split(new[] { " | " }, StringSplitOptions.None)) {
                nombre.AddRange(Ellipsis(alt));
            }
            var limpios = new List<string>();
            foreach (string p in nombre) {
                // "ISALPHA( ) ... ISUPPER( )" splits into "ISALPHA( )" and "ISUPPER( )", which
                // clean to "ISALPHA" (the name) and "ISUPPER" (an alias).
                string q = Regex.Replace(p.Replace("( )", "").Replace("()", ""), @"\s+", " ").Trim();
                if (q.Length > 0 && !limpios.Contains(q)) {
                    limpios.Add(q);
                }
            }
            // Nothing survives when the text is empty or holds only "( )" and dots; the raw text
            // is then kept as the name.
            if (limpios.Count == 0) {
                c.Name = texto;
                return c;
            }
            c.Name = limpios[0];
            for (int i = 1; i <= limpios.Count - 1; i++) {
                Alias(c, limpios[i]);
            }
            return c;
        }

        // "ISALPHA ... ISUPPER" names a range, with three dots or an ellipsis
        // character; both ends are kept as names. A name that starts with "@"
        // is kept whole.
        static List<string> Ellipsis(string p)
        {
            var r = new List<string>();
            string s = p.Trim();
            if (s.StartsWith("@")) {
                r.Add(s);
                return r;
            }
            foreach (string q in Regex.Split(s, @"\s*(?:\.\.\.|…)\s*")) {
                if (q.Trim().Length > 0) {
                    r.Add(q.Trim());
                }
            }
            return r;
        }

        static TopicClass Command(TopicClass r, string titulo, string nucleo)
        {
            // For "FOO Command - BAR Clause" the alias is "BAR", with the Clause word dropped by
            // the optional group.
            Match m = Regex.Match(titulo, @"\bCommand - (.+?)(?: Clause| Clauses)?$");
            // Named runs first, so Name is set before Alias compares against it.
            Named(r, TopicKind.CommandKind, nucleo);
            if (m.Success) {
                Alias(r, m.Groups[1].Value);
                return r;
            }
            // Without a "Command - " tail, a name of the form "A - B" gets "A" as an alias.
            Match m2 = Regex.Match(r.Name, @"^(.+?) - (.+)$");
            if (m2.Success) {
                Alias(r, m2.Groups[1].Value);
            }
            return r;
        }

        static void Alias(TopicClass c, string a)
        {
            // Blank aliases are ignored. An alias equal to the name in any case is not added, and
            // exact repeats are skipped.
            if (string.IsNullOrWhiteSpace(a)) {
                return;
            }
            string v = a.Trim();
            if (!string.Equals(v, c.Name, StringComparison.OrdinalIgnoreCase) && !c.Aliases.Contains(v)) {
                c.Aliases.Add(v);
            }
        }
    }
}
