/*
 * Reads two kinds of source: the Library Construction Kit readme, parsed into routines and
 * concepts, and C header files, kept as raw bytes. For the readme, both Handles and Parse look for
 * the marker in the first 12 lines. Open hashes the file, decodes it as Latin-1 and passes the
 * text to Parse. Parse splits it into numbered sections, sends sections with routine items to
 * Items and code-bearing sections to Concept, and records the rest as skipped. It throws before
 * anything is written when the marker is missing or no routine is found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace VfpDocs
{
// ============================================================================
//  The Library Construction Kit readme (Samples\API\readme.txt).
//
//  The readme is read in numbered sections up to its END OF line. A section
//  with items of the form "N, The _Xxx() API Library Routine" gives one
//  routine per name in the item title; a section with code and no items
//  becomes a concept; any other section is skipped. The prose is served as it
//  is: none is invented nor shortened.
// ============================================================================
    public class LckSourceReader : ISourceReader
    {
        public string Kind { get { return KindName; } }

        public const string KindName = "lck";
        public const string Invalid = "invalid_lck";

        public const string Edition = "vfpa-x64";
        public const string Marker = "LIBRARY CONSTRUCTION KIT README";
        public const string License =
            "VFP Advanced (x64) Library Construction Kit readme.txt by CCB; it "
            + "states no licence terms; served as it is";

        /// <summary>
        /// A section heading is a whole line of digits, a dot, a space and a title, such as "4.
        /// Building"; any line that matches starts a new section.
        /// </summary>
        static Regex _seccion = new Regex(@"^(\d+)\. (.+?)\s*$");
        /// <summary>
        /// An item line needs leading whitespace, then "N, The ... API Library Routine" or
        /// "Routines". For "   3, The _Foo() and _Bar() API Library Routines", group 1 is 3 and
        /// group 2 is the title starting at "The".
        /// </summary>
        static Regex _apartado = new Regex(@"^\s+(\d+), (The .+? API Library Routines?\b.*?)\s*$");
        /// <summary>
        /// Matches an underscore-led name followed directly by "()", the form that titles and prose
        /// use for routines.
        /// </summary>
        static Regex _rutina = new Regex(@"(_[A-Za-z][A-Za-z0-9_]*)\(\)");
        /// <summary>
        /// A looser form: the name followed by "(" alone, so calls with arguments in concept bodies
        /// count too.
        /// </summary>
        static Regex _llamada = new Regex(@"(_[A-Za-z][A-Za-z0-9_]*)\(");
        /// <summary>
        /// A date is a whole line of leading whitespace, an English month name and a four-digit
        /// year.
        /// </summary>
        static Regex _fecha = new Regex(@"^\s+((?:January|February|March|April|May|June|July|August|September|October|November|December) \d{4})\s*$");

        /// <summary>
        /// Any failure, such as a bad path or an unreadable file, gives false instead of throwing.
        /// </summary>
        public static bool Handles(string ruta)
        {
            if (string.IsNullOrWhiteSpace(ruta)) return false;
            try
            {
                string r = Path.GetFullPath(ruta);
                return File.Exists(r) && r.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
                    && File.ReadLines(r).Take(12).Any(l => l.Contains(Marker));
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Returns null when the file is missing or the path cannot be resolved.
        /// </summary>
        public string QuickHash(string ruta)
        {
            try
            {
                string r = Path.GetFullPath(ruta);
                if (File.Exists(r)) return ChmSourceReader.FileHash(r);
            }
            catch (Exception) { }
            return null;
        }

        public SourceData Open(string ruta)
        {
            string r = Path.GetFullPath(ruta);
            if (!File.Exists(r))
                throw new IngestException("source_not_found",
                    "there is no readme.txt at '" + r + "'",
                    "Pass the readme.txt of Samples\\API of a VFP Advanced (x64) installation.");
            SourceData f = new SourceData { Path = r, Kind = KindName, Sha256 = ChmSourceReader.FileHash(r),
                License = License };
            // Latin-1 maps every byte to one character, so decoding cannot fail on any input.
            f.Lck = Parse(File.ReadAllText(r, Encoding.Latin1), r);
            return f;
        }

        // A line that starts with a URL is prose; otherwise these marks make it code.
        public static bool IsCode(string linea)
        {
            string t = linea.Trim();
            if (t.StartsWith("http://") || t.StartsWith("https://")) return false;
            // A single ';', '=' or '*' is enough, so a prose line that holds one of these marks is
            // treated as code too.
            return t.StartsWith("#") || t.StartsWith("//") || t.StartsWith("{")
                || t.StartsWith("}") || t.EndsWith("\\") || t.Contains(";")
                || t.Contains("=") || t.Contains("*");
        }

        public static LckFile Parse(string texto, string ruta)
        {
            LckFile f = new LckFile();
            // CRLF is folded to LF before splitting, so each element is one line without its line
            // break.
            string[] lineas = texto.Replace("\r\n", "\n").Split('\n');
            if (!lineas.Take(12).Any(l => l.Contains(Marker)))
                throw new IngestException(Invalid,
                    "'" + ruta + "' is not the readme of a Library Construction Kit: its header has no 'LIBRARY CONSTRUCTION KIT README'",
                    "Pass the readme.txt of Samples\\API of a VFP Advanced (x64) installation; nothing was written.");

            // Only the first matching line among the first 12 sets Date. With none, Date stays
            // unset and Origin leaves it out.
            foreach (string l in lineas.Take(12))
            {
                Match m = _fecha.Match(l);
                if (m.Success) { f.Date = m.Groups[1].Value; break; }
            }

            // Each section is (number, title without trailing dots, the lines up to the next
            // heading). Lines before the first heading belong to no section and are dropped.
            List<Tuple<int, string, List<string>>> secciones = new List<Tuple<int, string, List<string>>>();
            foreach (string l in lineas)
            {
                // A line starting with ten asterisks that also contains "END OF" ends the readme;
                // no headings after it are read.
                if (l.StartsWith("**********") && l.Contains("END OF")) break;
                Match m = _seccion.Match(l);
                if (m.Success)
                    secciones.Add(Tuple.Create(int.Parse(m.Groups[1].Value), m.Groups[2].Value.TrimEnd('.'), new List<string>()));
                else if (secciones.Count > 0)
                    secciones[secciones.Count - 1].Item3.Add(l);
            }
            // Counts every heading found, including sections that are later skipped.
            f.Sections = secciones.Count;

            foreach (Tuple<int, string, List<string>> s in secciones)
            {
                // Items come first: a section with any item line is read only for its items, even
                // if it also holds code.
                if (s.Item3.Any(l => _apartado.IsMatch(l)))
                    Items(s.Item3, f);
                else if (s.Item3.Any(l => !string.IsNullOrWhiteSpace(l) && IsCode(l)))
                    f.Concepts.Add(Concept(s.Item1, s.Item2, s.Item3));
                else
                    f.Skipped.Add(s.Item1 + ". " + s.Item2);
            }

            if (f.Routines.Count == 0)
                throw new IngestException(Invalid,
                    "'" + ruta + "' has no section of the form 'N, The _Xxx() API Library Routine'",
                    "Pass the readme.txt of Samples\\API of a VFP Advanced (x64) installation; nothing was written.");
            return f;
        }

        /// <summary>
        /// Walks the section once. Lines before the first item line are ignored, and each item's
        /// body runs up to the next item line or the end of the section. The body is split into
        /// dedented code lines and prose paragraphs. One LckRoutine is made for each distinct name
        /// in the item title, so an item naming two routines gives two routines that share item
        /// number, title, version and code.
        /// </summary>
        private static void Items(List<string> lineas, LckFile f)
        {
            int i = 0;
            while (i < lineas.Count)
            {
                Match a = _apartado.Match(lineas[i]);
                if (!a.Success) { i++; continue; }
                f.Items++;
                int item = int.Parse(a.Groups[1].Value);
                string titulo = a.Groups[2].Value;
                List<string> cuerpo = new List<string>();
                i++;
                while (i < lineas.Count && !_apartado.IsMatch(lineas[i])) { cuerpo.Add(lineas[i]); i++; }

                List<string> codigo = cuerpo.Where(l => !string.IsNullOrWhiteSpace(l) && IsCode(l))
                    .Select(l => Dedent(l)).ToList();
                List<string> prosa = new List<string>();
                List<string> trozo = new List<string>();
                // A prose paragraph is a run of non-blank, non-code lines, trimmed and joined with
                // spaces; a blank or code line closes it.
                foreach (string l in cuerpo)
                {
                    if (string.IsNullOrWhiteSpace(l) || IsCode(l))
                    {
                        if (trozo.Count > 0) { prosa.Add(string.Join(" ", trozo)); trozo.Clear(); }
                    }
                    else trozo.Add(l.Trim());
                }
                if (trozo.Count > 0) prosa.Add(string.Join(" ", trozo));

                List<string> nombres = new List<string>();
                foreach (Match m in _rutina.Matches(titulo))
                    if (!nombres.Contains(m.Groups[1].Value)) nombres.Add(m.Groups[1].Value);

                // The version is the first code line starting with "// VFP Advanced", or null if
                // there is none. Since it is a code line, it also stays in codigo.
                string version = codigo.FirstOrDefault(l => l.StartsWith("// VFP Advanced"));
                foreach (string nombre in nombres)
                {
                    LckRoutine r = new LckRoutine { Name = nombre, Item = item, ItemTitle = titulo,
                        Version = version };
                    // The prototype is the first code line with FASTCALL and this name followed by
                    // "(". Failing that, it is all the item's code lines joined by newlines, which
                    // is empty when there are none.
                    string prototipo = codigo.FirstOrDefault(l => l.Contains("FASTCALL") && l.Contains(nombre + "("));
                    r.Prototype = prototipo ?? string.Join("\n", codigo);
                    foreach (string p in prosa)
                    {
                        // principal is the first routine named in the paragraph that is also in
                        // the title.
                        string principal = _rutina.Matches(p).Cast<Match>().Select(x => x.Groups[1].Value)
                            .FirstOrDefault(x => nombres.Contains(x));
                        // When an item has several routines, a paragraph whose first title routine
                        // is another one goes only to that routine; a paragraph that names none of
                        // them goes to every routine. For example, with title routines _A and _B,
                        // the paragraph "_B() returns ... unlike _A()" goes only to _B.
                        if (nombres.Count > 1 && principal != null && principal != nombre) continue;
                        r.Paragraphs.Add(p);
                        // Names collects the other routines mentioned, leaving out the title's own
                        // names and duplicates, in order of first mention; these later drive See
                        // Also.
                        foreach (Match m in _rutina.Matches(p))
                        {
                            string other = m.Groups[1].Value;
                            if (other != nombre && !nombres.Contains(other) && !r.Names.Contains(other))
                                r.Names.Add(other);
                        }
                    }
                    f.Routines.Add(r);
                }
            }
        }

        /// <summary>
        /// Keeps the section's order of prose and code. Consecutive prose lines form one paragraph
        /// and consecutive code lines form one fenced C block; a switch between kinds, or a blank
        /// line after prose, flushes what is pending. Names holds the distinct calls found anywhere
        /// in the finished body, prose included.
        /// </summary>
        private static LckConcept Concept(int numero, string titulo, List<string> lineas)
        {
            LckConcept c = new LckConcept { Number = numero, Title = titulo };
            StringBuilder cuerpo = new StringBuilder();
            List<string> prosa = new List<string>();
            List<string> code = new List<string>();
            int br = 0;
            foreach (string l in lineas)
            {
                if (string.IsNullOrWhiteSpace(l)) { br++; if (prosa.Count > 0) Flush(cuerpo, prosa, code); continue; }
                if (IsCode(l))
                {
                    if (prosa.Count > 0) Flush(cuerpo, prosa, code);
                    // A blank line between two code lines keeps them in the same block but leaves
                    // one empty line in it, however many blanks there were; br counts the blanks
                    // since the last non-blank line.
                    if (code.Count > 0 && br > 0) code.Add("");
                    code.Add(Dedent(l));
                }
                else
                {
                    if (code.Count > 0) Flush(cuerpo, prosa, code);
                    prosa.Add(l.Trim());
                }
                br = 0;
            }
            // The final flush emits whatever is still pending at the end of the section.
            Flush(cuerpo, prosa, code);
            c.Body = cuerpo.ToString();
            foreach (Match m in _llamada.Matches(c.Body))
                if (!c.Names.Contains(m.Groups[1].Value)) c.Names.Add(m.Groups[1].Value);
            return c;
        }

        /// <summary>
        /// When called from Concept, at most one of the two lists holds lines, since each kind of
        /// line flushes the other first. Blocks are separated by one blank line, and both lists are
        /// cleared for reuse.
        /// </summary>
        private static void Flush(StringBuilder sb, List<string> prosa, List<string> codigo)
        {
            if (prosa.Count > 0)
            {
                if (sb.Length > 0) sb.Append("\n\n");
                sb.Append(string.Join(" ", prosa));
                prosa.Clear();
            }
            if (codigo.Count > 0)
            {
                if (sb.Length > 0) sb.Append("\n\n");
                sb.Append("```c").Append("\n").Append(string.Join("\n", codigo)).Append("\n").Append("```");
                codigo.Clear();
            }
        }

        /// <summary>
        /// Removes exactly five leading spaces when they are present, so relative indentation
        /// survives; otherwise it removes all leading spaces. For example, eight spaces then "int
        /// x;" keeps three spaces. Trailing whitespace always goes, but leading tabs stay.
        /// </summary>
        public static string Dedent(string linea)
        {
            string l = linea.StartsWith("     ") ? linea.Substring(5) : linea.TrimStart(' ');
            return l.TrimEnd();
        }
    }

// ============================================================================
//  A header served whole, byte for byte. The edition in the URI tells which
//  copy of a header of the same name it is.
// ============================================================================
    public class HeaderSourceReader : ISourceReader
    {
        public string Kind { get { return KindName; } }

        public const string KindName = "header";
        public const string Mime = "text/plain";
        public const string License =
            "C header of the API Library Construction Kit, installed with Visual "
            + "FoxPro 9 (c) Microsoft Corporation or with VFP Advanced (CCB); "
            + "served as it is, byte for byte";

        /// <summary>
        /// Checks only the extension, after trimming; whether the file exists is left to Open.
        /// </summary>
        public static bool Handles(string ruta)
        {
            return !string.IsNullOrWhiteSpace(ruta)
                && ruta.Trim().EndsWith(".h", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The file name is lowercased, so names that differ only in case share one URI per
        /// edition.
        /// </summary>
        public static string Uri(string fichero, string edicion)
        { return "vfpdocs://" + fichero.ToLowerInvariant() + "/" + edicion; }

        public string QuickHash(string ruta)
        {
            try
            {
                string r = Path.GetFullPath(ruta);
                if (File.Exists(r)) return ChmSourceReader.FileHash(r);
            }
            catch (Exception) { }
            return null;
        }

        public SourceData Open(string ruta)
        {
            string r = Path.GetFullPath(ruta);
            if (!File.Exists(r))
                throw new IngestException("source_not_found",
                    "there is no header file at '" + r + "'",
                    "Pass the path of a .h file, such as Samples\\API\\pro_ext.h.");
            // The whole file is kept as bytes, unchanged, for WriteHeader to store.
            return new SourceData { Path = r, Kind = KindName, Sha256 = ChmSourceReader.FileHash(r),
                License = License, Header = File.ReadAllBytes(r) };
        }
    }
}
