/*
 * Turns program source text into a pipe-separated, line-oriented schema of CLI verbs and their
 * options, positionals, flags, docs and exit codes. Extract first finds PROCEDURE/FUNCTION
 * declarations followed by a HELP string and parses each HELP spec through ParseSpec and
 * ParseToken. ExtractSigned then walks the lines inside OLEPUBLIC classes, reads the *!* note
 * blocks above methods and renders verbs from method signatures through RenderSigned. Both passes
 * write into one SortedDictionary keyed by source line, so verbs come out in source order.
 * Warnings and the CLI header live in static fields that Extract resets, so WarningCount and
 * WarningAt report on the most recent Extract call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace FoxCli.Host
{
    internal class SigNote
    {
        public string Param { get; set; }
        public string PubName { get; set; }
        public string Alias { get; set; }
        public string TypeName { get; set; }
        public bool Optional { get; set; }
        public string DefaultValue { get; set; }
        public bool Positional { get; set; }
        public string Desc { get; set; }

        public SigNote()
        {
            this.Param = "";
            this.PubName = "";
            this.Alias = "";
            this.TypeName = "";
            this.DefaultValue = "";
            this.Desc = "";
        }
    }

    public static class SchemaExtractor
    {
        /// <summary>
        /// Stays null until the first Extract call, and Warn discards messages while it is null.
        /// Each Extract call replaces it with a new list.
        /// </summary>
        private static List<string> _warnings;
        /// <summary>
        /// Holds rendered doc/exa/ext lines taken from the note block above the first OLEPUBLIC
        /// class that has one. Extract writes it between the version line and the verb blocks.
        /// </summary>
        private static string _cliHeader;

        // Etiquetas de definiciones firmadas (v1.3). Todas con arroba delante.
        private const string TAG_EXAMPLE = "example";
        private const string TAG_EXIT = "exit";
        private const string TAG_READONLY = "readonly";

        /// <summary>
        /// Group 1 is the method name and group 2 is the HELP text. Parentheses are required. Only
        /// spaces, tabs, newlines and an optional ';' may separate ')' from HELP, so the HELP text
        /// may sit on the next line. The HELP text cannot contain a double quote.
        /// </summary>
        private const string PATRON = "(?:PROCEDURE|FUNCTION)\\s+(\\w+)\\s*\\([^)]*\\)[ \\t]*;?[ \\t\\r\\n]*HELP[ \\t]+\"([^\"]*)\"";

        /// <summary>
        /// When non-empty, written as an lng| line after the cli| line.
        /// </summary>
        public static string Lang { get; set; } = "";

        /// <summary>
        /// Returns an empty string when neither pass yields a block, and in that case no header is
        /// written either. Otherwise the output is the generated-file marker, cli|, an optional
        /// lng|, an optional trimmed ver|, the CLI header doc lines, and then every block in line
        /// order.
        /// </summary>
        public static string Extract(string cSource, string cCliName, string cVersion)
        {
            _warnings = new List<string>();
            _cliHeader = "";
            StringBuilder verbs;

            MatchCollection coll;
            string cMethod, cSpec;
            List<string> verbnames = new List<string>();
            SortedDictionary<int, string> blocks = new SortedDictionary<int, string>();

            // IgnoreCase lets lowercase procedure/function/help keywords match as well.
            coll = Regex.Matches(cSource, PATRON, RegexOptions.IgnoreCase | RegexOptions.Multiline);
            StringBuilder cmdBlock;
            int verbLine;

            foreach (Match m in coll)
            {
                cMethod = m.Groups[1].Value;
                cSpec = m.Groups[2].Value;

                // Metodo con identidad propia del contrato: su HELP no puede
                // definir el verbo, y se omite con aviso.
                if (EsReservado(cMethod))
                {
                    Warn(Msg.T("w_reserved", cMethod));
                    continue;
                }

                cmdBlock = new StringBuilder();
                ParseSpec(cmdBlock, cMethod, cSpec, verbnames);
                // The block is keyed by the 0-based line on which the match starts. ExtractSigned
                // numbers lines by splitting on '\n' in the same way, so a signed pass on that
                // method finds this block under the same key. It can append to the block, and for
                // a method with no HELP in its joined declaration it writes the key anew.
                verbLine = LineOf(cSource, m.Index);
                blocks[verbLine] = cmdBlock.ToString();
            }

            // Must run before the output is assembled, because it fills _cliHeader as a side
            // effect and adds or extends entries in blocks.
            ExtractSigned(cSource, blocks, verbnames);

            if (blocks.Count == 0)
            {
                return "";
            }
            else
            {
                verbs = new StringBuilder();
                verbs.Append("# generado por FoxForge -- no editar a mano\r\n");
                verbs.Append("cli|" + cCliName + "\r\n");
                if (!String.IsNullOrEmpty(Lang))
                {
                    verbs.Append("lng|" + Lang + "\r\n");
                }

                if (!String.IsNullOrEmpty(cVersion))
                {
                    verbs.Append("ver|" + cVersion.Trim() + "\r\n");
                }
                verbs.Append(_cliHeader);
                foreach (System.Collections.Generic.KeyValuePair<int, string> kv in blocks)
                {
                    verbs.Append(kv.Value);
                }
                return verbs.ToString();
            }
        }

        // Traduce una posicion de caracter en el numero de linea (base 0).
        private static int LineOf(string cText, int nIndex)
        {
            int nLine = 0, nLimit;
            nLimit = Math.Min(nIndex, cText.Length);
            for (int i = 0; i <= nLimit - 1; i++)
            {
                if (cText.Substring(i, 1) == "\n")
                {
                    nLine++;
                }
            }
            return nLine;
        }

        // Localiza las definiciones firmadas: metodos documentados de la
        // clase OLEPUBLIC y el bloque sobre la clase como cabecera de la CLI.
        private const string CRLF = "\r\n";
        private const string PATRON_CLASE = "^[ \\t]*DEFINE[ \\t]+CLASS[ \\t]+\\w+[^\\r\\n]*\\bOLEPUBLIC\\b";
        private const string PATRON_FINCLASE = "^[ \\t]*ENDDEFINE\\b";
        /// <summary>
        /// Group 1 captures a PROTECTED or HIDDEN modifier, if any, and group 2 captures the method
        /// name.
        /// </summary>
        private const string PATRON_METODO = "^[ \\t]*((?:PROTECTED|HIDDEN)[ \\t]+)?(?:PROCEDURE|FUNCTION)[ \\t]+(\\w+)";
        /// <summary>
        /// A note line starts with optional indentation followed by the literal marker *!*.
        /// </summary>
        private const string PATRON_ANOTA = "^[ \\t]*\\*!\\*";
        private const string PATRON_PARAMS = "^[ \\t]*L?PARAMETERS\\b";

        private static void ExtractSigned(string cSource, SortedDictionary<int, string> oBlocks, List<string> aVerbs)
        {
            string[] aLines;
            bool lInClass = false;
            System.Text.RegularExpressions.Match m;
            string cName, cSpec, cParams;
            List<string> aBlock;

            // Normalising CRLF to LF keeps array indexes equal to the line numbers LineOf computes
            // for the HELP pass.
            aLines = cSource.Replace(CRLF, "\n").Split('\n');

            for (int i = 0; i <= aLines.Length - 1; i++)
            {
                if (Regex.IsMatch(aLines[i], PATRON_CLASE, RegexOptions.IgnoreCase))
                {
                    lInClass = true;
                    // Only the first OLEPUBLIC class with a non-empty note block supplies the CLI
                    // header. Later classes still toggle lInClass.
                    if (_cliHeader.Length == 0)
                    {
                        aBlock = BlockAbove(aLines, i);
                        if (aBlock.Count > 0)
                        {
                            _cliHeader = RenderHeader(aBlock);
                        }
                    }
                    continue;
                }
                else if (Regex.IsMatch(aLines[i], PATRON_FINCLASE, RegexOptions.IgnoreCase))
                {
                    lInClass = false;
                    continue;
                }
                else if (!lInClass)
                {
                    continue;
                }

                m = Regex.Match(aLines[i], PATRON_METODO, RegexOptions.IgnoreCase);
                if (!m.Success)
                {
                    continue;
                }

                aBlock = BlockAbove(aLines, i);
                cName = m.Groups[2].Value;
                // A trailing ';' joins the next trimmed line in its place. For example, "PROCEDURE
                // Go(a,;" followed by "  b)" becomes "PROCEDURE Go(a, b)". j ends on the last line
                // consumed.
                cSpec = aLines[i].TrimEnd();
                int j = i;
                while (cSpec.EndsWith(";") && j + 1 < aLines.Length)
                {
                    j++;
                    cSpec = cSpec.Substring(0, cSpec.Length - 1) + " " + aLines[j].Trim();
                }

                // A reserved method with HELP in this joined declaration was already reported in
                // Extract's first pass, so it is reported here only when a note block exists
                // without HELP.
                if (EsReservado(cName))
                {
                    if (aBlock.Count > 0 && !Regex.IsMatch(cSpec, "\\bHELP[ \\t]+\"", RegexOptions.IgnoreCase))
                    {
                        Warn(Msg.T("w_reserved", cName));
                    }
                    ReadonlyFuera(aBlock, cName);
                    continue;
                }

                // The HELP pass already produced the cmd| block, so notes may only add the
                // readonly annotation and doc/exa/ext lines. If the block has @param notes, the
                // HELP spec wins, those notes are dropped, and a warning is given.
                if (Regex.IsMatch(cSpec, "\\bHELP[ \\t]+\"", RegexOptions.IgnoreCase))
                {
                    if (aBlock.Count == 0)
                    {
                        continue;
                    }
                    MarcaHelp(oBlocks, i, aBlock, cName);
                    if (HasParamNotes(aBlock))
                    {
                        Warn(Msg.T("w_help_wins", cName));
                    }
                    else if (oBlocks.ContainsKey(i))
                    {
                        oBlocks[i] = oBlocks[i] + RenderDocOnly(cName.ToLowerInvariant(), aBlock);
                    }
                    continue;
                }

                // PROTECTED and HIDDEN methods are never emitted as verbs.
                if (m.Groups[1].Value.Length > 0)
                {
                    ReadonlyFuera(aBlock, cName);
                    continue;
                }
                // These names are never emitted as verbs; a @readonly in their note block is
                // reported.
                switch (cName.ToLowerInvariant())
                {
                    case "run":
                    case "init":
                    case "destroy":
                    case "error":
                    case "addproperty":
                    case "saveasclass":
                    case "writemethod":
                    case "readexpression":
                    case "resettodefault":
                    case "readmethod":
                    case "writeexpression":
                        ReadonlyFuera(aBlock, cName);
                        continue;
                }
                // Methods ending in _access or _assign are skipped as well.
                if (cName.EndsWith("_access", StringComparison.OrdinalIgnoreCase) || cName.EndsWith("_assign", StringComparison.OrdinalIgnoreCase))
                {
                    ReadonlyFuera(aBlock, cName);
                    continue;
                }
                cParams = "";
                // Parameters are the text between the first '(' and the last ')' of the joined
                // declaration. When there is no '(', a PARAMETERS or LPARAMETERS line directly
                // below is used instead.
                int nOpen = cSpec.IndexOf("(");
                if (nOpen >= 0)
                {
                    int nClose = cSpec.LastIndexOf(")");
                    if (nClose > nOpen)
                    {
                        cParams = cSpec.Substring(nOpen + 1, nClose - nOpen - 1);
                    }
                }
                else if (j + 1 < aLines.Length&&Regex.IsMatch(aLines[j + 1], PATRON_PARAMS, RegexOptions.IgnoreCase))
                {
                    j++;
                    cParams = aLines[j].TrimEnd();
                    while (cParams.EndsWith(";") && j + 1 < aLines.Length)
                    {
                        j++;
                        cParams = cParams.Substring(0, cParams.Length - 1) + " " + aLines[j].Trim();
                    }
                    // Removing the keyword leaves only the list. For example, "LPARAMETERS tcName,
                    // tnCount" becomes " tcName, tnCount".
                    cParams = Regex.Replace(cParams, PATRON_PARAMS, "", RegexOptions.IgnoreCase);
                }
                // Without notes, a method with an object-like parameter is dropped with a warning.
                // With a note block, it is still rendered.
                if (aBlock.Count == 0 && HasObjectParam(cParams))
                {
                    Warn(Msg.T("w_object_param", cName));
                    continue;
                }
                // Writes key i even if the HELP pass stored a block there, replacing it.
                oBlocks[i] = RenderSigned(cName, cParams, aBlock, aVerbs);
            }
        }

        // @readonly en el bloque de un verbo con HELP: la anotacion ann se
        // inserta tras la linea cmd del propio verbo.
        private static void MarcaHelp(SortedDictionary<int, string> oBlocks, int nLine, List<string> aBlock, string cMethod)
        {
            bool lReadonly = false;
            string cBlock;
            int n;
            string cVerb;

            foreach (string linea in aBlock)
            {
                if (TagOf(linea) != TAG_READONLY)
                {
                    continue;
                }
                if (TagText(linea).Length > 0)
                {
                    Warn(Msg.T("w_readonly_text", cMethod.ToLowerInvariant()));
                }
                else
                {
                    lReadonly = true;
                }
            }
            if (!lReadonly || !oBlocks.ContainsKey(nLine))
            {
                return;
            }
            cBlock = oBlocks[nLine];
            n = cBlock.IndexOf("\r\n");
            if (n < 0 || !cBlock.StartsWith("cmd|"))
            {
                return;
            }
            cVerb = cBlock.Substring(0, n).Split('|')[1];
            // For example, "cmd|copy|Copy|Copies\r\nopt|..." becomes
            // "cmd|copy|Copy|Copies\r\nann|copy|readonly\r\nopt|...". The verb is the second pipe
            // field of the first line.
            oBlocks[nLine] = cBlock.Substring(0, n + 2) + "ann|" + cVerb + "|readonly\r\n" + cBlock.Substring(n + 2);
        }

        private static void ReadonlyFuera(List<string> aBlock, string cDonde)
        {
            foreach (string linea in aBlock)
            {
                if (TagOf(linea) != TAG_READONLY)
                {
                    continue;
                }
                Warn(Msg.T("w_readonly_where", cDonde));
                break;
            }
        }

        // Nombres con identidad propia en el contrato de la clase FoxCli; un
        // HELP ahi definiria el significado del verbo.
        private static bool EsReservado(string cMethod)
        {
            // AfterCommand, in any letter case, is the only reserved name.
            return string.Equals(cMethod, "AfterCommand", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true at the first parameter that has a non-scalar AS type. Without an AS type,
        /// it returns true when the name matches the case-sensitive pattern t, then o or u, then an
        /// uppercase letter, as in "toForm". A parameter with a listed scalar AS type is accepted
        /// whatever its name. An empty list gives no regex match and so returns false.
        /// </summary>
        private static bool HasObjectParam(string cParams)
        {
            System.Text.RegularExpressions.Match m;
            string cType, cName;

            foreach (string cPart in cParams.Split(','))
            {
                m = Regex.Match(cPart.Trim(), "^@?(\\w+)(?:[ \\t]+AS[ \\t]+(\\w+))?", RegexOptions.IgnoreCase);
                if (!m.Success)
                {
                    continue;
                }
                cType = m.Groups[2].Value.ToLowerInvariant();
                if (cType.Length > 0)
                {
                    switch (cType)
                    {
                        case "string":
                        case "number":
                        case "double":
                        case "character":
                        case "variant":
                        case "integer":
                        case "logical":
                        case "boolean":
                        case "float":
                        case "currency":
                        case "datetime":
                        case "date":
                            continue;
                    }
                    return true;
                }
                cName = m.Groups[1].Value;
                if (Regex.IsMatch(cName, "^t[ou][A-Z]"))
                {
                    return true;
                }
            }
            return false;
        }

        // Recoge las lineas de nota *!* que preceden al metodo.
        private static List<string> BlockAbove(string[] aLines, int nLine)
        {
            List<string> a = new List<string>();
            int i;

            i = nLine - 1;
            while (i >= 0 && Regex.IsMatch(aLines[i], PATRON_ANOTA))
            {
                // Walks upward from the method line and stops at the first line that is not a
                // note, so a blank line cuts the block off. Inserting at index 0 restores
                // top-to-bottom order. The marker and one following space or tab are removed: "*!*
                // Copies files" becomes "Copies files", and a bare "*!*" becomes an empty line.
                a.Insert(0, Regex.Replace(aLines[i], "^[ \\t]*\\*!\\*[ \\t]?", "").Trim());
                i--;
            }
            return a;
        }

        private static string TagOf(string cLine)
        {
            string cTag;

            if (!cLine.StartsWith("@"))
            {
                return "";
            }
            cTag = Regex.Match(cLine.Substring(1), "^\\w+").Value.ToLowerInvariant();
            if (cTag == TAG_EXAMPLE || cTag == TAG_EXIT || cTag == TAG_READONLY)
            {
                return cTag;
            }
            return "";
        }

        private static string TagText(string cLine)
        {
            int n;

            n = cLine.IndexOfAny(new char[] { ' ', '\t' });
            if (n < 0)
            {
                return "";
            }
            return cLine.Substring(n + 1).Trim();
        }

        // Reconoce las notas de parametro entre las lineas de un bloque: una
        // linea que empieza por @ es una nota (@param desc) si no es una
        // etiqueta (@example/@exit/@readonly).
        private static bool HasParamNotes(List<string> aBlock)
        {
            foreach (string cTexto in aBlock)
            {
                if (cTexto.StartsWith("@") && TagOf(cTexto).Length == 0)
                {
                    return true;
                }
            }
            return false;
        }

        // Reparte el bloque: @example y @exit van a sus propias listas; lo
        // demas sin arroba es documentacion.
        private static void SplitDoc(
            string cVerb, List<string> aBlock, bool lFirstIsSummary,
            List<string> aDoc, List<string> aExa, List<string> aExt)
        {
            bool lBody;

            // With lFirstIsSummary set, the first non-empty untagged line is treated as the
            // summary and left out of aDoc, along with any blank lines before it. Untagged @
            // lines, such as @param notes, are never added to any list.
            lBody = !lFirstIsSummary;
            foreach (string cTexto in aBlock)
            {
                string cTag = TagOf(cTexto);

                if (cTag == TAG_EXAMPLE)
                {
                    string cText = TagText(cTexto);
                    if (cText.Length == 0)
                    {
                        Warn(Msg.T("w_example_empty", cVerb));
                    }
                    else
                    {
                        aExa.Add(cText);
                    }
                }
                else if (cTag == TAG_EXIT)
                {
                    // Varios exit de un verbo conviven.
                    string cText = TagText(cTexto);
                    // "5 Not found" splits into code "5" and note "Not found" and is stored as
                    // "5|Not found". A bare "@exit" yields an empty code, fails TryParse and is
                    // dropped with a warning.
                    int nSpace = cText.IndexOfAny(new char[] { ' ', '\t' });
                    string cCode, cNote;

                    if (nSpace < 0)
                    {
                        cCode = cText;
                        cNote = "";
                    }
                    else
                    {
                        cCode = cText.Substring(0, nSpace);
                        cNote = cText.Substring(nSpace + 1).Trim();
                    }

                    int nCode;
                    if (!Int32.TryParse(cCode, out nCode))
                    {
                        Warn(Msg.T("w_exit_nan", cVerb, cCode));
                    }
                    else
                    {
                        // Codes 1 to 4 and 130 are warned about but still kept.
                        if ((nCode >= 1 && nCode <= 4) || nCode == 130)
                        {
                            Warn(Msg.T("w_exit_host", cVerb, cCode));
                        }
                        aExt.Add(cCode + "|" + cNote);
                    }
                }
                else if (!cTexto.StartsWith("@"))
                {
                    if (!lBody && cTexto.Length > 0)
                    {
                        lBody = true;
                    }
                    else if (lBody)
                    {
                        aDoc.Add(cTexto);
                    }
                }
            }

            // Blank lines at both ends of aDoc are removed; blank lines between paragraphs stay.
            while (aDoc.Count > 0 && aDoc[0].Length == 0)
            {
                aDoc.RemoveAt(0);
            }

            while (aDoc.Count > 0 && aDoc[aDoc.Count - 1].Length == 0)
            {
                aDoc.RemoveAt(aDoc.Count - 1);
            }
        }

        /// <summary>
        /// Output order is fixed: all doc| lines, then exa| lines, then ext| lines, each ending in
        /// CRLF.
        /// </summary>
        private static string RenderDocLines(List<string> aDoc, List<string> aExa, List<string> aExt)
        {
            StringBuilder sb;

            sb = new StringBuilder();
            foreach (string cTexto in aDoc)
            {
                sb.Append("doc|" + cTexto + "\r\n");
            }
            foreach (string cTexto in aExa)
            {
                sb.Append("exa|" + cTexto + "\r\n");
            }
            foreach (string cTexto in aExt)
            {
                sb.Append("ext|" + cTexto + "\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Used for HELP verbs. The HELP spec already supplies the summary, so every untagged line
        /// becomes documentation.
        /// </summary>
        private static string RenderDocOnly(string cVerb, List<string> aBlock)
        {
            List<string> aDoc = new List<string>();
            List<string> aExa = new List<string>();
            List<string> aExt = new List<string>();

            SplitDoc(cVerb, aBlock, false, aDoc, aExa, aExt);
            return RenderDocLines(aDoc, aExa, aExt);
        }

        private static string RenderHeader(List<string> aBlock)
        {
            ReadonlyFuera(aBlock, "la CLI");
            foreach (string l in aBlock)
            {
                if (l.StartsWith("@") && TagOf(l).Length == 0)
                {
                    Warn(Msg.T("w_header_note", Regex.Match(l, "^@\\w*").Value));
                }
            }
            List<string> aDoc = new List<string>();
            List<string> aExa = new List<string>();
            List<string> aExt = new List<string>();

            SplitDoc("la CLI", aBlock, false, aDoc, aExa, aExt);
            return RenderDocLines(aDoc, aExa, aExt);
        }

        /// <summary>
        /// Builds a signed verb block in this order: the cmd| line (summary taken from the first
        /// non-empty untagged note line, with '|' turned into '/'), an optional ann| readonly line,
        /// one flg|, pos| or opt| line per parameter in declaration order, the doc/exa/ext lines,
        /// and a final sig| line listing the public names joined by commas.
        /// </summary>
        private static string RenderSigned(string cMethod, string cParams, List<string> aBlock, List<string> aVerbs)
        {
            StringBuilder sb;
            string cSummary;
            string cVerb = cMethod.ToLowerInvariant();

            cSummary = "";
            Dictionary<string, SigNote> notes = new Dictionary<string, SigNote>(StringComparer.OrdinalIgnoreCase);
            foreach (string linea in aBlock)
            {
                if (linea.StartsWith("@"))
                {
                    if (TagOf(linea).Length > 0)
                    {
                        continue;
                    }
                    SigNote note = ParseNote(linea.Substring(1));
                    if (note != null)
                    {
                        // Notes are keyed case-insensitively by parameter name, so a later note
                        // for the same parameter replaces an earlier one.
                        notes[note.Param] = note;
                    }
                }
                else if (cSummary.Length == 0 && linea.Length > 0)
                {
                    cSummary = linea;
                }
            }

            List<string> aExa = new List<string>();
            List<string> aExt = new List<string>();
            List<string> aDocLines = new List<string>();

            SplitDoc(cVerb, aBlock, true, aDocLines, aExa, aExt);

            bool lReadonly = false;

            foreach (string cLinea in aBlock)
            {
                if (TagOf(cLinea) != TAG_READONLY)
                {
                    continue;
                }
                if (TagText(cLinea).Length > 0)
                {
                    Warn(Msg.T("w_readonly_text", cVerb));
                }
                else
                {
                    lReadonly = true;
                }
            }

            List<string> aRaw;
            List<string> aType;
            System.Text.RegularExpressions.Match m;

            aRaw = new List<string>();
            aType = new List<string>();
            // aRaw and aType are filled together, so index n refers to the same parameter in both.
            // Entries that fail the regex, such as an empty list, are skipped in both.
            foreach (string cRaw in cParams.Split(','))
            {
                m = Regex.Match(cRaw.Trim(), "^@?(\\w+)(?:[ \\t]+AS[ \\t]+(\\w+))?", RegexOptions.IgnoreCase);
                if (!m.Success)
                {
                    continue;
                }
                aRaw.Add(m.Groups[1].Value);
                aType.Add(m.Groups[2].Value);
            }

            foreach (string cParam in aRaw)
            {
                if (string.Equals(cParam, TAG_EXAMPLE, StringComparison.OrdinalIgnoreCase) || string.Equals(cParam, TAG_EXIT, StringComparison.OrdinalIgnoreCase) || string.Equals(cParam, TAG_READONLY, StringComparison.OrdinalIgnoreCase))
                {
                    Warn(Msg.T("w_reserved_param", cVerb, cParam));
                }
            }

            // A note that names no declared parameter produces a warning and otherwise has no
            // effect.
            foreach (KeyValuePair<string, SigNote> kv in notes)
            {
                if (!ContainsIgnoreCase(aRaw, kv.Key))
                {
                    Warn(Msg.T("w_not_a_param", cVerb, kv.Key));
                }
            }

            // aVerbs is shared with the HELP pass, so a signed verb repeating a HELP verb, or one
            // another, is reported.
            if (Seen(cVerb, aVerbs))
            {
                Warn(Msg.T("w_verb_twice", cVerb));
            }

            sb = new StringBuilder();
            sb.Append("cmd|" + cVerb + "|" + cMethod + "|" + cSummary.Replace("|", "/") + "\r\n");
            if (lReadonly)
            {
                sb.Append("ann|" + cVerb + "|readonly\r\n");
            }

            List<string> aPublic = new List<string>();
            List<string> aSeen = new List<string>();
            SigNote oNote;
            string cPub, cType, cRequired, cAlias, cDefault, cNoteText;
            bool lPositional, lFlag;

            for (int n = 0; n <= aRaw.Count - 1; n++)
            {
                oNote = null;
                notes.TryGetValue(aRaw[n], out oNote);
                cPub = PublicName(aRaw[n]);
                cAlias = "";
                cDefault = "";
                cNoteText = "";
                lPositional = false;
                // Parameters start out required with no default. A note may change the public
                // name, alias, positional mode and description, and a note with "=value" makes the
                // parameter optional with that default.
                cRequired = "1";
                if (oNote != null)
                {
                    if (oNote.PubName.Length > 0)
                    {
                        cPub = oNote.PubName;
                    }
                    cAlias = oNote.Alias;
                    lPositional = oNote.Positional;
                    cNoteText = oNote.Desc;
                    if (oNote.Optional)
                    {
                        cRequired = "0";
                        cDefault = oNote.DefaultValue;
                    }
                }

                cType = ParamType(cVerb, aRaw[n], aType[n], oNote == null ? "" : oNote.TypeName);

                // A flag is always optional and never carries a default; any default is dropped
                // with a warning.
                lFlag = cType == "flag";
                if (lFlag)
                {
                    cRequired = "0";
                    if (cDefault.Length > 0)
                    {
                        Warn(Msg.T("w_flag_default", cVerb, cPub));
                        cDefault = "";
                    }
                }
                else if (cDefault.Length > 0)
                {
                    CheckDefault(cVerb, cPub, cType, cDefault);
                }

                // Seen also registers the name. The alias check skips an alias equal to the public
                // name so that it does not collide with itself.
                if (Seen(cPub, aSeen))
                {
                    Warn(Msg.T("w_name_twice", cVerb, cPub));
                }

                if (cAlias.Length > 0 && !string.Equals(cAlias, cPub, StringComparison.OrdinalIgnoreCase) && Seen(cAlias, aSeen))
                {
                    Warn(Msg.T("w_name_twice", cVerb, cAlias));
                }

                cNoteText = cNoteText.Replace("|", "/");
                if (lFlag)
                {
                    sb.Append("flg|" + cPub + "|" + cNoteText + "|" + cAlias + "\r\n");
                }
                else if (lPositional)
                {
                    // pos| writes "||default", so the default lands in the same field index as in
                    // opt|, where the alias sits just before it. For example, note "@tnCount
                    // -n,--count =5 How many" gives "opt|count|int|0|How many|n|5".
                    sb.Append("pos|" + cPub + "|" + cType + "|" + cRequired + "|" + cNoteText + (cDefault.Length > 0 ? "||" + cDefault : "") + "\r\n");
                }
                else
                {
                    sb.Append("opt|" + cPub + "|" + cType + "|" + cRequired + "|" + cNoteText + "|" + cAlias + (cDefault.Length > 0 ? "|" + cDefault : "") + "\r\n");
                }
                aPublic.Add(cPub);
            }

            sb.Append(RenderDocLines(aDocLines, aExa, aExt));
            sb.Append("sig|" + string.Join(",", aPublic.ToArray()) + "\r\n");
            return sb.ToString();
        }

        // Interpreta el texto tras la arroba de una nota: param [<pos>]
        // [-alias,--nombre] [:tipo] [=default] descripcion. Cada parte lleva
        // su simbolo delante asi que basta tokenizar; el tipo puede ser enum.
        private static SigNote ParseNote(string cText)
        {
            // Splits on spaces and tabs. The first token is the parameter name. Tokens starting
            // with <, -, : or = set fields until the first other token, after which everything is
            // description. For example, "tcMode <mode> :fast|slow =fast Run mode" gives positional
            // public name mode, type "fast,slow", optional default "fast" and description "Run
            // mode". Only blank text returns null.
            string[] aTokens = cText.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

            if (aTokens.Length == 0)
            {
                return null;
            }

            SigNote oNote = new SigNote();
            oNote.Param = aTokens[0];
            StringBuilder sbDesc = new StringBuilder();
            bool lDescStarted = false;

            for (int nToken = 1; nToken <= aTokens.Length - 1; nToken++)
            {
                string cPart = aTokens[nToken];

                if (!lDescStarted && cPart.StartsWith("<"))
                {
                    oNote.Positional = true;
                    // "<>" still marks the parameter positional but keeps the public name derived
                    // from it.
                    string cInner = cPart.Replace("<", "").Replace(">", "").Trim();
                    if (cInner.Length > 0)
                    {
                        oNote.PubName = cInner.ToLowerInvariant();
                    }
                }
                else if (!lDescStarted && cPart.StartsWith("-"))
                {
                    // "-x,--name" is split on commas: "--name" sets the public name and "-x" sets
                    // the alias, both with leading dashes removed and lowercased.
                    foreach (string cName in cPart.Split(','))
                    {
                        if (cName.StartsWith("--"))
                        {
                            oNote.PubName = StripLead(cName).ToLowerInvariant();
                        }
                        else if (cName.StartsWith("-"))
                        {
                            oNote.Alias = StripLead(cName).ToLowerInvariant();
                        }
                    }
                }
                else if (!lDescStarted && cPart.StartsWith(":"))
                {
                    // '|' becomes ',' so that an enum is stored as CSV, which ParamType and
                    // CheckDefault recognise by its comma.
                    oNote.TypeName = cPart.Substring(1).Replace("|", ",").ToLowerInvariant();
                }
                else if (!lDescStarted && cPart.StartsWith("="))
                {
                    oNote.Optional = true;
                    oNote.DefaultValue = cPart.Substring(1);
                }
                else
                {
                    lDescStarted = true;
                    if (sbDesc.Length > 0)
                    {
                        sbDesc.Append(" ");
                    }
                    sbDesc.Append(cPart);
                }
            }

            oNote.Desc = sbDesc.ToString();
            return oNote;
        }

        // El nombre publico comun: sin prefijo de tipo, en minusculas.
        private static string PublicName(string cParam)
        {
            // Drops a two-letter prefix of t, a lowercase letter and then an uppercase letter.
            // "tcName" becomes "name", while "tName" and "x" are only lowercased.
            if (cParam.Length > 2 && Regex.IsMatch(cParam, "^t[a-z][A-Z]"))
            {
                return cParam.Substring(2).ToLowerInvariant();
            }
            return cParam.ToLowerInvariant();
        }

        // Precedencia: @ → tipo declarado AS → prefijo del nombre → str.
        private static string ParamType(string cVerb, string cParam, string cAs, string cNote)
        {
            string cAsType;

            cAsType = "";
            if (cAs.Length > 0)
            {
                // AS types map to str, int, num, date or flag. Note that number maps to num here,
                // while an n prefix maps to int further down. An unrecognised AS type gives a
                // warning and falls back to str.
                switch (cAs.ToLowerInvariant())
                {
                    case "string":
                    case "character":
                    case "variant":
                        cAsType = "str";
                        break;
                    case "integer":
                        cAsType = "int";
                        break;
                    case "number":
                    case "double":
                    case "float":
                    case "currency":
                        cAsType = "num";
                        break;
                    case "datetime":
                        cAsType = "date";
                        break;
                    case "date":
                        Warn(Msg.T("w_as_date", cVerb, cParam));
                        cAsType = "date";
                        break;
                    case "logical":
                    case "boolean":
                        cAsType = "flag";
                        break;
                    default:
                        Warn(Msg.T("w_as_unpassable", cVerb, cParam, cAs));
                        cAsType = "str";
                        break;
                }
            }

            // La nota gana; un enum (CSV) con un AS que no es texto se avisa.
            if (cNote.Length > 0)
            {
                // A note type always wins. An enum paired with a non-text AS type is warned about
                // but still returned.
                if (cNote.Contains(",") && cAsType.Length > 0 && cAsType != "str")
                {
                    Warn(Msg.T("w_enum_not_text", cVerb, cParam));
                }
                return cNote;
            }
            if (cAsType.Length > 0)
            {
                return cAsType;
            }

            if (cParam.Length > 2 && Regex.IsMatch(cParam, "^t[a-z][A-Z]"))
            {
                // The prefix letter picks the type: n gives int, d or t give date, l gives flag. o
                // and u give a warning and, like any other letter, fall through to str. For
                // example, "tlForce" is a flag.
                switch (Char.ToLowerInvariant(cParam[1]))
                {
                    case 'n':
                        return "int";
                    case 'd':
                    case 't':
                        return "date";
                    case 'l':
                        return "flag";
                    case 'o':
                    case 'u':
                        Warn(Msg.T("w_unpassable", cVerb, cParam));
                        break;
                }
            }

            return "str";
        }

        // Un default que no casa con su tipo rompe el consumidor en runtime
        // lejos del codigo.
        private static void CheckDefault(string cVerb, string cName, string cType, string cDefault)
        {
            bool lOk;
            long nTmp;
            double dTmp;
            DateTime dtTmp;
            string[] aEnum;

            // Types other than int, num, date or a CSV enum, including str, accept any default.
            lOk = true;
            if (cType == "int")
            {
                // Invariant culture and a sign only: "-3" passes, "1.5" or "1,000" fail.
                lOk = Int64.TryParse(cDefault, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out nTmp);
            }
            else if (cType == "num")
            {
                // A sign and a decimal point are allowed, but no thousands separators or exponent,
                // so "2.5" passes and "1e3" fails.
                lOk = Double.TryParse(cDefault, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out dTmp);
            }
            else if (cType == "date")
            {
                // Only the exact yyyy-MM-dd form passes, such as "2000-01-31".
                lOk = DateTime.TryParseExact(cDefault, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dtTmp);
            }
            else if (cType.Contains(","))
            {
                // The default must equal one of the trimmed enum values, ignoring case. For
                // example, type "fast,slow" accepts "Slow" and rejects "medium".
                aEnum = cType.Split(',');
                lOk = false;
                foreach (string cValue in aEnum)
                {
                    if (string.Equals(cValue.Trim(), cDefault, StringComparison.OrdinalIgnoreCase))
                    {
                        lOk = true;
                    }
                }
            }

            if (!lOk)
            {
                Warn(Msg.T("w_bad_default", cVerb, cDefault, cName, cType));
            }
        }

        private static bool ContainsIgnoreCase(List<string> aList, string cText)
        {
            foreach (string cItem in aList)
            {
                if (string.Equals(cItem, cText, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Parses a HELP string of the form "verb token token ... : summary". The " : " separator
        /// and the spaces between tokens are searched for only outside [...] so that bracketed doc
        /// text may contain them. An empty head returns false with nothing appended, though Extract
        /// still stores the empty block. For example, "copy &lt;src!&gt; --force:flag[Overwrite it]
        /// : Copies" gives cmd|copy|Copy|Copies, then pos|src|str|1| and flg|force|Overwrite it|.
        /// </summary>
        private static bool ParseSpec(StringBuilder oSb, string cMethod, string cSpec, List<string> aVerbs)
        {
            string cHead, cSummary, cVerb, cRest, cToken;
            int nPos;

            nPos = FindOutside(cSpec, " : ");
            if (nPos >= 0)
            {
                cHead = cSpec.Substring(0, nPos).Trim();
                cSummary = cSpec.Substring(nPos + 3).Trim();
            }
            else
            {
                cHead = cSpec.Trim();
                cSummary = "";
            }

            if (cHead.Length == 0)
            {
                return false;
            }

            nPos = FindOutside(cHead, " ");
            if (nPos >= 0)
            {
                cVerb = cHead.Substring(0, nPos);
                cRest = cHead.Substring(nPos + 1).Trim();
            }
            else
            {
                cVerb = cHead;
                cRest = "";
            }

            // The verb is registered lowercased in aVerbs, which later catches a repeated verb in
            // either pass.
            if (Seen(cVerb, aVerbs))
            {
                Warn(Msg.T("w_verb_twice", cVerb.ToLowerInvariant()));
            }

            oSb.Append("cmd|" + cVerb.ToLowerInvariant() + "|" + cMethod + "|" + cSummary.Replace("|", "/") + "\r\n");

            // aNames is local to one verb, so option name clashes are only checked within that
            // verb.
            List<string> aNames = new List<string>();

            while (cRest.Length > 0)
            {
                nPos = FindOutside(cRest, " ");
                if (nPos >= 0)
                {
                    cToken = cRest.Substring(0, nPos);
                    cRest = cRest.Substring(nPos + 1).Trim();
                }
                else
                {
                    cToken = cRest;
                    cRest = "";
                }

                if (cToken.Length > 0)
                {
                    ParseToken(oSb, cToken, cVerb, aNames);
                }
            }

            return true;
        }

        /// <summary>
        /// Parses one token. A token that does not start with '-' or '&lt;' is warned about and
        /// ignored. The bracketed doc text is removed first, then the angle brackets, then a
        /// trailing '!' (required), then ':' splits the names from the type. Options are optional
        /// by default, and the type defaults to str and is not validated.
        /// </summary>
        private static void ParseToken(StringBuilder oSb, string cToken, string cVerb, List<string> aNames)
        {
            string cDefs, cType, cRequired, cPart, cLong, cShort, cClean;
            int nOpen, nEnd, nPos;
            bool lPositional;

            lPositional = false;

            string cArg = cToken.Trim();

            if (!cArg.StartsWith("-")&&!cArg.StartsWith("<"))
            {
                Warn(Msg.T("w_token_ignored", cArg));
                return;
            }

            if(cArg.StartsWith("<")&&!cArg.Contains(">"))
            {
                Warn(Msg.T("w_positional_open", cArg));
            }

            string cDoc = "";
            // Takes everything between the first '[' and the last ']' as documentation. For
            // example, "--out:path[Target dir]" leaves "--out:path".
            nOpen = cArg.IndexOf("[");
            if (nOpen >= 0)
            {
                nEnd = cArg.LastIndexOf("]");
                if (nEnd > nOpen)
                    {
                        cDoc = cArg.Substring(nOpen + 1, nEnd - nOpen - 1).Trim();
                        cArg = (cArg.Substring(0, nOpen) + cArg.Substring(nEnd + 1)).Trim();
                    }
            }
            cDoc = cDoc.Replace("|", "/");

            if (cArg.StartsWith("<"))
            {
                lPositional = true;
                cArg = cArg.Replace("<", "").Replace(">", "");
            }

            if (cArg.Length == 0)
            {
                return;//if the arg is empty, return
            }

            cRequired = "0";

            // '!' counts only as the last character: "--name:int!" is required, but in
            // "--name!:int" the '!' becomes part of the name.
            if (cArg.EndsWith("!"))
            {
                cRequired = "1";
                cArg = cArg.Substring(0, cArg.Length - 1);
            }

            nPos = cArg.IndexOf(":");

            if (nPos >= 0)
            {
                cDefs = cArg.Substring(0, nPos);
                cType = cArg.Substring(nPos + 1);
            }
            else
            {
                cDefs = cArg;
                cType = "str";
            }
            cLong = "";
            cShort = "";

            // Comma-separated names: "--" gives the long name, and a single dash gives the short
            // name, except for a positional, where it gives the long name. For example,
            // "-o,--out:path" gives "opt|out|path|0||o".
            while (cDefs.Length > 0)
            {
                nPos = cDefs.IndexOf(",");
                if (nPos >= 0)
                {
                    cPart = cDefs.Substring(0, nPos).Trim();
                    cDefs = cDefs.Substring(nPos + 1).Trim();
                }
                else
                {
                    cPart = cDefs.Trim();
                    cDefs = "";
                }

                if (cPart.Length == 0)
                {
                    continue;
                }

                cClean = StripLead(cPart);
                


                if(cPart.StartsWith("--"))
                {
                    cLong = cClean;
                }
                else
                {
                    if(lPositional)
                    {
                        cLong = cClean;
                    }
                    else
                    {
                        cShort = cClean;
                    }
                    
                }
            }

            // A token with only a short name, such as "-v", uses it as the long name and leaves
            // the short name empty, giving "opt|v|str|0||".
            if (cLong.Length == 0)
            {
                cLong = cShort;
                cShort = "";
            }

            if (cLong.Length == 0)
            {
                return;
            }

            if (Seen(cLong, aNames))
            {
                Warn(Msg.T("w_name_twice", cVerb.ToLowerInvariant(), cLong.ToLowerInvariant()));
            }

            if (cShort.Length > 0 && Seen(cShort, aNames))
            {
                Warn(Msg.T("w_name_twice", cVerb.ToLowerInvariant(), cShort.ToLowerInvariant()));
            }

            // An enum written as "a|b" becomes "a,b", so the pipe cannot break the record format.
            cType = cType.Replace("|", ",");

            // A flag type ignores positional mode and the required marker and always yields an
            // flg| line.
            if (cType.ToLowerInvariant() == "flag")
            {
                oSb.Append("flg|" + cLong.ToLowerInvariant() + "|" + cDoc + "|" + cShort.ToLowerInvariant() + "\r\n");
                return;
            }

            if (lPositional)
            {
                oSb.Append("pos|" + cLong.ToLowerInvariant() + "|" + cType.ToLowerInvariant() + "|" + cRequired + "|" + cDoc + "\r\n");
            }
            else
            {
                oSb.Append("opt|" + cLong.ToLowerInvariant() + "|" + cType.ToLowerInvariant() + "|" + cRequired + "|" + cDoc + "|" + cShort.ToLowerInvariant() + "\r\n");
            }
        }

        /// <summary>
        /// Check-and-register: the first call for a name stores it lowercased and returns false,
        /// and later calls with any letter case return true. A null list or an empty name returns
        /// false without storing anything.
        /// </summary>
        private static bool Seen(string cName, List<string> aNames)
        {
            string cKey;

            if (aNames == null || string.IsNullOrEmpty(cName))
            {
                return false;
            }

            cKey = cName.ToLowerInvariant();

            if (aNames.Contains(cKey))
            {
                return true;
            }

            aNames.Add(cKey);
            return false;
        }

        /// <summary>
        /// Finds cNeedle only at bracket depth 0. An unmatched ']' is ignored, and after an
        /// unclosed '[' nothing is found. For example, in "a [x : y] : z" the search for " : "
        /// returns 9, skipping the bracketed one.
        /// </summary>
        private static int FindOutside(string cText, string cNeedle)
        {
            int nDepth = 0;

            for (int i = 0; i <= cText.Length - 1; i++)
            {
                string cChar = cText.Substring(i, 1);
                if (cChar == "[")
                {
                    nDepth++;
                }
                else if (cChar == "]")
                {
                    if (nDepth > 0)
                    {
                        nDepth--;
                    }
                }
                else if (nDepth == 0 && i + cNeedle.Length <= cText.Length && cText.Substring(i, cNeedle.Length) == cNeedle)
                {
                    return i;
                }
            }
            return -1;
        }

        private static void Warn(string cText)
        {
            // Before the first Extract call the list is null and the message is dropped.
            if (_warnings != null)
            {
                _warnings.Add(cText);
            }
        }

        public static int WarningCount()
        {
            if (_warnings == null)
            {
                return 0;
            }
            return _warnings.Count;
        }

        /// <summary>
        /// The index is one-based: WarningAt(1) is the first warning. Zero, a negative value or an
        /// index past the end gives an empty string.
        /// </summary>
        public static string WarningAt(int nIndex)
        {
            if (_warnings == null || nIndex < 1 || nIndex > _warnings.Count)
            {
                return "";
            }
            return _warnings[nIndex - 1];
        }

        /// <summary>
        /// Removes every leading dash, so "--out" and "---out" both give "out".
        /// </summary>
        private static string StripLead(string cText)
        {
            string cRest = cText;
            while (cRest.StartsWith("-"))
            {
                cRest = cRest.Substring(1);
            }
            return cRest;
        }
    }
}
