/*
 * Recognises a history file and parses it into the Fix entries of one line. Handles accepts a path
 * by its file name, or when its first two non-blank lines are an asterisk separator and a date.
 * Open hashes the file, reads it as Latin-1 and passes the text to Parse. Parse walks the lines
 * while keeping the current date block, and turns each numbered "VFP 9.0 Fix" item into an entry.
 * Parse gathers every problem and throws a single IngestException listing them, so a file is
 * accepted whole or not at all.
 */
namespace VfpDocs;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

// Reads a history.txt (VFP Advanced).
public class HistorySourceReader : ISourceReader
{
    public const string KindName = "history";
    public const string Invalid = "invalid_history";
    public const string FileName = "history.txt";

    public const string License =
        "VFP Advanced history.txt by JQD; its readme.txt states no licence terms; served as titles only";

    public string Kind { get { return KindName; } }

    // A separator of 10 or more asterisks on its own, or the end line of the file,
    // "***** END OF HISTORY.TXT *****".
    static readonly Regex _separador = new(@"^\*{10,}\s*$");
    static readonly Regex _fin = new(@"^\*+ END OF HISTORY\.TXT \*+\s*$");

    /// <summary>
    /// Month and day may have one or two digits; Parse pads them before validating.
    /// </summary>
    static readonly Regex _fecha = new(@"^(\d{4})/(\d{1,2})/(\d{1,2})\s*$");

    /// <summary>
    /// An indented number, a comma and a space, then the item text with its trailing blanks
    /// dropped.
    /// </summary>
    static readonly Regex _item = new(@"^\s+(\d+), (.*?)\s*$");

    /// <summary>
    /// "VFP 9.0 Fix123 - Adds X ok." yields 123 and "Adds X ok.".
    /// </summary>
    static readonly Regex _fix = new(@"^VFP 9\.0 Fix(\d+) - (.*)$");

    public static bool Handles(string ruta)
    {
        if (string.IsNullOrWhiteSpace(ruta))
        {
            return false;
        }

        // A matching file name is enough on its own; the file does not need to exist.
        if (string.Equals(Path.GetFileName(ruta.Trim()), FileName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        try
        {
            string full = Path.GetFullPath(ruta);
            if (File.Exists(full))
            {
                // Blank lines are skipped, so leading empty lines do not affect recognition.
                List<string> cabecera = File.ReadLines(full)
                    .Where(l => !string.IsNullOrWhiteSpace(l)).Take(2).ToList();
                return cabecera.Count == 2 && _separador.IsMatch(cabecera[0]) && _fecha.IsMatch(cabecera[1]);
            }
        }
        catch (Exception)
        {
        }

        return false;
    }

    public string QuickHash(string ruta)
    {
        try
        {
            string full = Path.GetFullPath(ruta);
            if (File.Exists(full))
            {
                // Null means the file is missing or could not be read.
                return ChmSourceReader.FileHash(full);
            }
        }
        catch (Exception)
        {
        }

        return null;
    }

    public SourceData Open(string ruta)
    {
        string full = Path.GetFullPath(ruta);
        if (!File.Exists(full))
        {
            throw new IngestException("source_not_found", "there is no history.txt at '" + full + "'",
                "Pass the path of the history.txt of a VFP Advanced installation.");
        }

        SourceData fuente = new();
        fuente.Path = full;
        fuente.Kind = KindName;
        fuente.Sha256 = ChmSourceReader.FileHash(full);
        fuente.License = License;
        fuente.History = Parse(File.ReadAllText(full, Encoding.Latin1), full);
        // FileDate comes from the file's last write time, formatted with invariant digits.
        fuente.History.FileDate = File.GetLastWriteTime(full).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return fuente;
    }

    // A file without a single Fix entry is not a history: throw rather than return an empty source.
    public static HistoryFile Parse(string texto, string ruta)
    {
        HistoryFile h = new();
        List<string> problemas = new();
        Dictionary<int, int> numeros = new();
        string fecha = null;
        int linea = 0;

        // CRLF is normalised first. The counter includes blank and separator lines, so messages
        // give real file line numbers.
        foreach (string crudo in texto.Replace("\r\n", "\n").Split('\n'))
        {
            ++linea;
            if (string.IsNullOrWhiteSpace(crudo) || _separador.IsMatch(crudo) || _fin.IsMatch(crudo))
            {
                continue;
            }

            Match f = _fecha.Match(crudo);
            if (f.Success)
            {
                DateTime dt;
                // A single-digit month or day is padded to two digits. TryParseExact then rejects
                // impossible values such as month 13, which are recorded as problems.
                if (DateTime.TryParseExact(
                        f.Groups[1].Value + "-" + f.Groups[2].Value.PadLeft(2, '0') + "-" + f.Groups[3].Value.PadLeft(2, '0'),
                        "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                {
                    fecha = dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    ++h.Blocks;
                    if (h.FirstBlock == null) h.FirstBlock = fecha;
                    h.LastBlock = fecha;
                }
                else
                {
                    problemas.Add("line " + linea + ": '" + crudo.Trim() + "' is not a date");
                }
                continue;
            }

            Match item = _item.Match(crudo);
            if (!item.Success)
            {
                // Counts lines that are neither a date nor a numbered item.
                ++h.Unnumbered;
                continue;
            }

            Match fix = _fix.Match(item.Groups[2].Value);
            if (!fix.Success)
            {
                // A numbered item that is not a Fix.
                ++h.NumberedWithoutFix;
                continue;
            }

            // Every entry needs a date, so a Fix before the first date block is a problem.
            if (fecha == null)
            {
                problemas.Add("line " + linea + ": a Fix before the first date");
                continue;
            }

            HistoryEntry e = new();
            e.Number = int.Parse(fix.Groups[1].Value, CultureInfo.InvariantCulture);
            e.Date = fecha;
            e.Line = linea;

            string resto = fix.Groups[2].Value.Trim();
            // A title ending " ok." loses that suffix: "Adds X ok." becomes "Adds X". Titles
            // without it are kept whole and counted.
            e.Ok = resto.EndsWith(" ok.", StringComparison.Ordinal);
            if (e.Ok)
            {
                resto = resto.Substring(0, resto.Length - 4).TrimEnd();
            }
            else
            {
                ++h.TitlesWithoutOk;
            }
            e.Title = resto;

            if (e.Title.Length == 0)
            {
                problemas.Add("line " + linea + ": Fix " + e.Number + " has no title");
                continue;
            }
            // Only the first occurrence of a number is kept; each repeat is reported together with
            // the line of the first.
            if (numeros.TryGetValue(e.Number, out int primero))
            {
                problemas.Add("line " + linea + ": Fix " + e.Number + " is repeated (first at line " + primero + ")");
                continue;
            }
            numeros[e.Number] = linea;
            h.Entries.Add(e);
        }

        // This guarantees the throw below for a file with no entries, even when no other problem
        // was found.
        if (h.Entries.Count == 0 && problemas.Count == 0)
        {
            problemas.Add("no line of the form '    N, VFP 9.0 FixNNN - title ok.'");
        }

        if (problemas.Count > 0)
        {
            // The message lists at most MaxProblems problems and states how many more there are.
            string muestra = string.Join("; ", problemas.Take(TermsSourceReader.MaxProblems));
            string mas = problemas.Count > TermsSourceReader.MaxProblems ? " (and " + (problemas.Count - TermsSourceReader.MaxProblems) + " more)" : "";
            throw new IngestException(Invalid,
                "'" + ruta + "' has " + problemas.Count + " problems: " + muestra + mas,
                "Pass the history.txt of a VFP Advanced installation as it was installed; nothing was written.");
        }

        return h;
    }
}
