/*
 * Turns the Fix entries of the 32-bit and 64-bit history lines into documentation topics and
 * stores them. Plan takes the new entries for the line being read and the stored history rows for
 * the other line. Compose pairs the entries by Fix number, adds one function topic per edition and
 * SYS(9xxx) name, and, given a connection, links each Fix to the served topics its title names.
 * HistoryText supplies the edition names, IDs and body texts used throughout. Write then replaces
 * the rows inside the caller's transaction and rebuilds the full-text tables of all three
 * editions.
 */
namespace VfpDocs;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

public static class HistoryText
{
    /// <summary>
    /// Edition that Compose gives a Fix whose title is identical in both lines; a function topic
    /// takes the edition of the Fixes that name it, so it can be this one too.
    /// </summary>
    public const string Common = "vfpa";
    public const string X86 = "vfpa-x86";
    public const string X64 = "vfpa-x64";

    public const string NotServed = "The explanation is not part of the documentation served here.";

    public const string FixPath = "VFP Advanced > Fixes";
    public const string FunctionPath = "VFP Advanced > Functions";

    public const string RelatedLabel = "related";
    public const string FixLabel = "fix";

    /// <summary>
    /// Takes only four-digit numbers beginning with 9: SYS(9001) matches, SYS(2015) does not, and
    /// neither does SYS(90012), since the closing parenthesis must follow the fourth digit.
    /// </summary>
    static readonly Regex _sys = new(@"SYS\((9\d{3})\)");

    /// <summary>
    /// Selects the Fix topics that link to topic $1 with label $2. enCadena is pasted verbatim
    /// inside IN (...), so the caller must pass an already formed SQL list. Rows are ordered by Fix
    /// number and then edition, so one Fix stored under both per-line editions comes out in
    /// adjacent rows.
    /// </summary>
    public static string FixesNamingSql(string enCadena)
    {
        return
            "SELECT f.id, f.name, x.date, f.edition " +
            "FROM links l " +
            "JOIN topics f ON f.edition = l.edition AND f.id = l.from_topic AND f.kind = 'fix' " +
            "JOIN fixes x ON x.edition = f.edition AND x.id = f.id " +
            "WHERE l.to_topic = $1 AND l.label = $2 AND l.edition IN (" + enCadena + ") " +
            "ORDER BY x.number, f.edition";
    }

    /// <summary>
    /// Only the two per-line editions, without Common; Plan and Write loop over these to treat each
    /// line.
    /// </summary>
    public static string[] Lines()
    {
        return new[] { X86, X64 };
    }

    /// <summary>
    /// All three editions; Write rebuilds the full-text rows of each.
    /// </summary>
    public static string[] Editions()
    {
        return new[] { Common, X86, X64 };
    }

    public static string FixId(int numero)
    {
        // Invariant culture keeps the digits ASCII whatever the current culture, so 12 always
        // gives "fix12".
        return FixLabel + numero.ToString(CultureInfo.InvariantCulture);
    }

    public static string FixName(int numero)
    {
        return "Fix " + numero.ToString(CultureInfo.InvariantCulture);
    }

    // "sys" plus the digits of the SYS function.
    public static string SysId(string nombre)
    {
        // Every non-digit is stripped, so "SYS(9012)" becomes "sys9012"; two names with the same
        // digits share one ID.
        return "sys" + Regex.Replace(nombre, "[^0-9]", "");
    }

    // The SYS(9xxx) functions a title names, in the order in which they appear, without repetitions.
    public static List<string> SysNames(string titulo)
    {
        List<string> nombres = new();

        foreach (Match match in _sys.Matches(titulo))
        {
            string nombre = "SYS(" + match.Groups[1].Value + ")";
            // A linear Contains check keeps the order of first appearance while dropping repeats.
            if (!nombres.Contains(nombre))
            {
                nombres.Add(nombre);
            }
        }

        return nombres;
    }

    // One date when both editions agree, both dates when they differ.
    public static string Dates(string x86, string x64)
    {
        // With dates A and B that differ, the result is "32-bit: A; 64-bit: B". When the dates are
        // equal or one is null, the other is returned; when both are null, the result is null.
        if (x86 != null && x64 != null && x86 != x64)
        {
            return "32-bit: " + x86 + "; 64-bit: " + x64;
        }

        return x86 ?? x64;
    }

    // The earlier of the two dates.
    public static string FirstDate(string x86, string x64)
    {
        if (x86 == null)
        {
            return x64;
        }

        if (x64 == null)
        {
            return x86;
        }

        // An ordinal comparison is enough because Parse stores dates as yyyy-MM-dd, where text
        // order is date order.
        return string.CompareOrdinal(x86, x64) <= 0 ? x86 : x64;
    }

    public static string Sentence(string titulo)
    {
        // Titles already ending in a period are kept as they are, so joining them never yields
        // "..".
        return titulo.EndsWith(".", StringComparison.Ordinal) ? titulo : titulo + ".";
    }

    public static string FixBody(int numero, string titulo, string x86, string x64)
    {
        // For Fix 7 with equal dates D and the title "Adds X", the result is "VFP Advanced Fix 7
        // (D): Adds X. " followed by NotServed.
        return
            "VFP Advanced Fix " + numero.ToString(CultureInfo.InvariantCulture) +
            " (" + Dates(x86, x64) + "): " + Sentence(titulo) + " " + NotServed;
    }

    public static string SysBody(string nombre, IList<HistoryTopic> fixes)
    {
        StringBuilder b = new();
        b.Append("VFP Advanced function ").Append(nombre).Append(", added by ");
        // Fixes appear in the order Compose collected them, i.e. by ascending Fix number, each
        // with its own date text.
        b.Append(string.Join(" and ", fixes.Select(f => f.Name + " (" + Dates(f.DateX86, f.DateX64) + ")")));
        b.Append(": ");
        b.Append(string.Join(" ", fixes.Select(f => Sentence(f.Title))));
        b.Append(" ").Append(NotServed);
        return b.ToString();
    }

    public static string SysSeeAlso(IList<HistoryTopic> fixes)
    {
        // One "- Fix N (fixN)" line per Fix, joined by newlines without a trailing one.
        return string.Join("\n", fixes.Select(f => "- " + f.Name + " (" + f.Id + ")"));
    }
}

/// <summary>
/// One topics row and its sections, links, keywords and, for Fixes, its fixes row, as Write stores
/// them; Number and the dates are set only by Compose's Fix helper.
/// </summary>
public class HistoryTopic
{
    public string Edition { get; set; }
    public string Id { get; set; }
    public string Kind { get; set; }
    public string Name { get; set; }
    public string Title { get; set; }
    public string Summary { get; set; }
    public string TocPath { get; set; }
    public string Body { get; set; }
    public string SeeAlso { get; set; }
    public int Number { get; set; }
    public string Date { get; set; }
    public string DateX86 { get; set; }
    public string DateX64 { get; set; }
    /// <summary>
    /// Each element is a pair: [0] the target topic ID and [1] the label, "fix" or "related".
    /// </summary>
    public List<string[]> Links { get; set; }
    public List<string> Keywords { get; set; }

    public HistoryTopic()
    {
        Links = new List<string[]>();
        Keywords = new List<string>();
    }

    public bool IsFix { get { return Kind == "fix"; } }
}

// What the history becomes: the entries of each line and the topics.
public class HistoryPlan
{
    public List<HistoryTopic> Topics { get; set; }
    /// <summary>
    /// Keyed by per-line edition and then by Fix number; Plan leaves out a line that has no
    /// entries.
    /// </summary>
    public Dictionary<string, Dictionary<int, HistoryEntry>> Lines { get; set; }

    public HistoryPlan()
    {
        Topics = new List<HistoryTopic>();
        Lines = new Dictionary<string, Dictionary<int, HistoryEntry>>();
    }

    public int Count(string edicion, string kind)
    {
        return Topics.Count(t => t.Edition == edicion && t.Kind == kind);
    }

    public int RelatedLinks
    {
        // Counts only the links labelled "related"; the "fix" links of function topics are not
        // included.
        get { return Topics.Sum(t => t.Links.Count(l => l[1] == HistoryText.RelatedLabel)); }
    }
}

public static class HistoryLayer
{
    /// <summary>
    /// Any SYS(n) call, unlike the 9xxx-only pattern in HistoryText.
    /// </summary>
    static readonly Regex _sysN = new(@"\bSYS\((\d+)\)");
    /// <summary>
    /// An upper-case identifier followed by empty parentheses: "FOO()" yields "FOO".
    /// </summary>
    static readonly Regex _funcion = new(@"\b([A-Z][A-Z0-9_]*)\(\s*\)");
    /// <summary>
    /// A run of upper-case words of two or more characters each, joined by single spaces or
    /// hyphens: "SET FOO-BAR" is one match.
    /// </summary>
    static readonly Regex _mayusculas = new(@"\b[A-Z][A-Z0-9_]+(?:[ -][A-Z][A-Z0-9_]+)*\b");

    // The entries of both lines (the new ones for the line being read, the stored ones for the
    // other), composed. Nothing is written.
    public static HistoryPlan Plan(SqliteConnection con, string linea, List<HistoryEntry> nuevas)
    {
        Dictionary<string, Dictionary<int, HistoryEntry>> lineas = new();

        foreach (string edicion in HistoryText.Lines())
        {
            Dictionary<int, HistoryEntry> entradas = new();

            // The line being read uses the new entries in place of its stored rows, because Write
            // replaces those rows.
            if (edicion == linea)
            {
                foreach (HistoryEntry e in nuevas)
                {
                    entradas[e.Number] = e;
                }
            }
            else
            {
                // The history table keeps no ok flag, so stored entries are marked Ok.
                Sql stmt = new(con, null, "SELECT number, date, title, pos FROM history WHERE edition = $1");
                using SqliteDataReader fila = stmt.Reader(new object[] { edicion });
                while (fila.Read())
                {
                    HistoryEntry e = new();
                    e.Number = fila.GetInt32(0);
                    e.Date = fila.GetString(1);
                    e.Title = fila.GetString(2);
                    e.Line = fila.GetInt32(3);
                    e.Ok = true;
                    entradas[e.Number] = e;
                }
            }

            // A line with no entries is left out, so Compose then puts every Fix under the other
            // line's edition alone.
            if (entradas.Count > 0)
            {
                lineas[edicion] = entradas;
            }
        }

        return Compose(con, lineas);
    }

    // `con` resolves the "related" links; null when only the counting is needed.
    // A Fix whose title is the same in both lines becomes one common topic.
    public static HistoryPlan Compose(SqliteConnection con, Dictionary<string, Dictionary<int, HistoryEntry>> lineas)
    {
        HistoryPlan p = new();
        p.Lines = lineas;
        Dictionary<int, HistoryEntry> x86 = null;
        Dictionary<int, HistoryEntry> x64 = null;
        lineas.TryGetValue(HistoryText.X86, out x86);
        lineas.TryGetValue(HistoryText.X64, out x64);

        // The sorted union gives topics in ascending Fix number. For a number whose titles differ,
        // the x86 topic comes before the x64 one.
        SortedSet<int> numeros = new();
        if (x86 != null) numeros.UnionWith(x86.Keys);
        if (x64 != null) numeros.UnionWith(x64.Keys);

        foreach (int numero in numeros)
        {
            HistoryEntry a = null;
            HistoryEntry b = null;
            if (x86 != null) x86.TryGetValue(numero, out a);
            if (x64 != null) x64.TryGetValue(numero, out b);

            // The titles are compared exactly. Fix 12 with the same title in both lines gives one
            // Common topic "fix12" with both dates. With different titles it gives two "fix12"
            // topics, one per line, each with one date. If it is present only in x64, it gives
            // just the x64 topic.
            if (a != null && b != null && a.Title == b.Title)
            {
                p.Topics.Add(Fix(HistoryText.Common, numero, a.Title, a.Date, b.Date));
            }
            else
            {
                if (a != null) p.Topics.Add(Fix(HistoryText.X86, numero, a.Title, a.Date, null));
                if (b != null) p.Topics.Add(Fix(HistoryText.X64, numero, b.Title, null, b.Date));
            }
        }

        // One function topic per edition and SYS name, linked to every Fix that names it.
        Dictionary<string, List<HistoryTopic>> porSys = new();
        List<string> sysOrden = new();
        // Only Fix topics exist at this point; the loop iterates a copy of the list.
        foreach (HistoryTopic fix in p.Topics.ToList())
        {
            foreach (string nombre in HistoryText.SysNames(fix.Title))
            {
                // The U+0001 separator keeps editions apart: a Common Fix and an x86 Fix that both
                // name SYS(9001) produce two "sys9001" topics, one per edition.
                string clave = fix.Edition + "\u0001" + nombre;
                if (!porSys.ContainsKey(clave))
                {
                    porSys[clave] = new List<HistoryTopic>();
                    // Records first appearance, so function topics are added in the order of the
                    // first Fix that names them.
                    sysOrden.Add(clave);
                }
                porSys[clave].Add(fix);
            }
        }

        foreach (string clave in sysOrden)
        {
            List<HistoryTopic> fixes = porSys[clave];
            string nombre = clave.Substring(clave.IndexOf('\u0001') + 1);

            HistoryTopic f = new();
            f.Edition = fixes[0].Edition;
            f.Id = HistoryText.SysId(nombre);
            f.Kind = "function";
            f.Name = nombre;
            // Title and summary come from the first Fix naming the function; the body lists all of
            // them.
            f.Title = fixes[0].Title;
            f.Summary = fixes[0].Title;
            f.TocPath = HistoryText.FunctionPath;
            f.Body = HistoryText.SysBody(nombre, fixes);
            f.SeeAlso = HistoryText.SysSeeAlso(fixes);
            foreach (HistoryTopic fix in fixes)
            {
                // Each function topic links back to every Fix that named it, with the label "fix".
                f.Links.Add(new string[] { fix.Id, HistoryText.FixLabel });
            }
            p.Topics.Add(f);
        }

        if (con != null)
        {
            // The memo is shared across all Fixes, so each kind and reading is looked up at most
            // once per Compose call.
            Dictionary<string, List<string>> memo = new();
            List<string> buscada = new();
            // Related topics are searched only in the edition list holding "vfp9".
            buscada.Add("vfp9");
            // Only Fix topics get "related" links; function topics do not.
            foreach (HistoryTopic fix in p.Topics.Where(t => t.IsFix).ToList())
            {
                foreach (string id in Related(con, buscada, fix.Title, memo))
                {
                    fix.Links.Add(new string[] { id, HistoryText.RelatedLabel });
                }
            }
        }

        return p;
    }

    static HistoryTopic Fix(string edicion, int numero, string titulo, string x86, string x64)
    {
        HistoryTopic t = new();
        t.Edition = edicion;
        t.Id = HistoryText.FixId(numero);
        t.Kind = "fix";
        t.Name = HistoryText.FixName(numero);
        t.Title = titulo;
        t.Number = numero;
        t.DateX86 = x86;
        t.DateX64 = x64;
        // The topic's own date is the earlier of the two line dates.
        t.Date = HistoryText.FirstDate(x86, x64);
        t.Body = HistoryText.FixBody(numero, titulo, x86, x64);
        // The summary is the full body text.
        t.Summary = t.Body;
        t.TocPath = HistoryText.FixPath;
        t.Keywords.Add(t.Id);
        return t;
    }

    // The IDs of what the title names, in the order of Candidates, without repetitions, or none:
    // of each candidate, the first reading that resolves counts.
    public static List<string> Related(
        SqliteConnection con, List<string> cadena, string titulo,
        Dictionary<string, List<string>> cache)
    {
        List<string> ids = new();

        foreach (string[] candidato in Candidates(titulo))
        {
            string kind = candidato[0];
            // Readings are tried longest first. The first reading that finds topics ends the loop,
            // via the break below.
            for (int i = 1; i <= candidato.Length - 1; ++i)
            {
                string clave = kind + "\u0001" + candidato[i];
                List<string> hallados;
                // Empty results are cached too, so a reading that found nothing is not queried
                // again.
                if (!cache.TryGetValue(clave, out hallados))
                {
                    LookupResult res = new();
                    List<ServedTopic> topics = DocsQuery.FindByName(con, cadena, candidato[i], kind, res);
                    // Only a match by name or alias counts.
                    hallados = res.MatchedBy == "name" || res.MatchedBy == "alias"
                        ? topics.Select(t => t.Id).ToList()
                        : new List<string>();
                    cache[clave] = hallados;
                }

                // For the candidate {"command", "SET FOO BAR", "SET FOO", "SET"}: if "SET FOO BAR"
                // finds nothing and "SET FOO" finds t1, then t1 is added and "SET" is never tried.
                if (hallados.Count > 0)
                {
                    foreach (string id in hallados)
                    {
                        if (!ids.Contains(id)) ids.Add(id);
                    }
                    break;
                }
            }
        }

        return ids;
    }

    // The names the title mentions: SYS() calls, then NAME() calls, then upper-case words, each
    // of these with its longest reading first.
    public static List<string[]> Candidates(string titulo)
    {
        List<string[]> lista = new();

        foreach (Match m in _sysN.Matches(titulo))
        {
            string n = m.Groups[1].Value;
            // A four-digit number beginning with 9 is a function of this source itself.
            if (n.Length != 4 || !n.StartsWith("9"))
            {
                lista.Add(new string[] { "function", "SYS(" + n + ")" });
            }
        }

        // Removing the SYS calls stops the later scans from reading "SYS" as an upper-case word.
        string sin = _sysN.Replace(titulo, " ");
        foreach (Match m in _funcion.Matches(sin))
        {
            lista.Add(new string[] { "function", m.Groups[1].Value + "()" });
        }

        // Removing the NAME() calls stops those names from also becoming command candidates.
        string resto = _funcion.Replace(sin, " ");
        foreach (Match m in _mayusculas.Matches(resto))
        {
            // The capturing group keeps the separators: "SET FOO-BAR" splits into "SET", " ",
            // "FOO", "-", "BAR".
            string[] partes = Regex.Split(m.Value, @"([ -])");
            List<string> candidato = new();
            candidato.Add("command");
            // k steps over word ends: 5, 3 and 1 give "SET FOO-BAR", "SET FOO" and "SET".
            for (int k = partes.Length; k >= 1; k -= 2)
            {
                candidato.Add(string.Concat(partes.Take(k)));
            }
            lista.Add(candidato.ToArray());
        }

        return lista;
    }

    // Replaces the history rows of the line and the topics of the history sources with their
    // sections, links, keywords and fixes, and rebuilds the full-text indexes of the editions.
    public static void Write(
        SqliteConnection con, SqliteTransaction tx, string linea, long idFuente,
        List<HistoryEntry> nuevas, HistoryPlan p)
    {
        // Only this line's history rows are replaced; the other line's rows stay, and Plan has
        // already read them.
        new Sql(con, tx, "DELETE FROM history WHERE edition = $1").Run(new object[] { linea });
        Sql hist = new(con, tx,
            "INSERT INTO history(edition, number, date, title, pos, source) VALUES ($1, $2, $3, $4, $5, $6)");
        foreach (HistoryEntry e in nuevas)
        {
            hist.Run(new object[] { linea, e.Number, e.Date, e.Title, e.Line, idFuente });
        }

        // Deletes every history-sourced topic in all three editions, because the plan carries the
        // topics of both lines.
        new Sql(con, tx,
            "DELETE FROM topics WHERE edition IN ($1, $2, $3) " +
            "AND source IN (SELECT id FROM sources WHERE kind = $4)")
            .Run(new object[] { HistoryText.Common, HistoryText.X86, HistoryText.X64, HistorySourceReader.KindName });

        // Maps each edition to the source ID of its topics. Common and the line being read get the
        // new source; the other line gets the highest history source ID stored for it.
        Dictionary<string, object> dst = new();
        dst[HistoryText.Common] = idFuente;
        foreach (string ed in HistoryText.Lines())
        {
            dst[ed] = ed == linea
                ? (object)idFuente
                : new Sql(con, tx,
                        "SELECT max(id) FROM sources WHERE edition = $1 AND kind = $2")
                    .Scalar(new object[] { ed, HistorySourceReader.KindName });
        }

        Sql topic = new(con, tx,
            "INSERT INTO topics(edition, id, source, kind, name, title, summary, toc_path) " +
            "VALUES ($1, $2, $3, $4, $5, $6, $7, $8)");
        Sql sec = new(con, tx,
            "INSERT INTO sections(edition, topic, pos, kind, heading, body) " +
            "VALUES ($1, $2, $3, $4, $5, $6)");
        // Duplicate links and keywords are skipped rather than failing the transaction.
        Sql link = new(con, tx,
            "INSERT OR IGNORE INTO links(edition, from_topic, to_topic, label) VALUES ($1, $2, $3, $4)");
        Sql kw = new(con, tx,
            "INSERT OR IGNORE INTO keywords(edition, keyword, topic) VALUES ($1, $2, $3)");
        Sql h = new(con, tx,
            "INSERT INTO fixes(edition, id, number, date, date_x86, date_x64, link) " +
            "VALUES ($1, $2, $3, $4, $5, $6, NULL)");

        foreach (HistoryTopic t in p.Topics)
        {
            topic.Run(new object[] { t.Edition, t.Id, dst[t.Edition], t.Kind, t.Name, t.Title, t.Summary, t.TocPath });
            // The body is section 1. Only function topics set SeeAlso, so only they get a section
            // 2.
            sec.Run(new object[] { t.Edition, t.Id, 1, "body", null, t.Body });
            if (t.SeeAlso != null)
            {
                sec.Run(new object[] { t.Edition, t.Id, 2, "see_also", "See Also", t.SeeAlso });
            }

            foreach (string[] l in t.Links)
            {
                link.Run(new object[] { t.Edition, t.Id, l[0], l[1] });
            }

            foreach (string k in t.Keywords)
            {
                kw.Run(new object[] { t.Edition, k, t.Id });
            }

            if (t.IsFix)
            {
                // The link column is always written as NULL here.
                h.Run(new object[] { t.Edition, t.Id, t.Number, t.Date, t.DateX86, t.DateX64 });
            }
        }

        // Runs after all inserts. Each edition's full-text rows are rebuilt from every topic and
        // section of that edition, not only the history ones.
        foreach (string ed in HistoryText.Editions())
        {
            new Sql(con, tx, "DELETE FROM topics_fts WHERE edition = $1").Run(new object[] { ed });
            new Sql(con, tx,
                "INSERT INTO topics_fts(name, title, summary, edition, topic) " +
                "SELECT name, title, summary, edition, id FROM topics WHERE edition = $1")
                .Run(new object[] { ed });
            new Sql(con, tx, "DELETE FROM sections_fts WHERE edition = $1").Run(new object[] { ed });
            new Sql(con, tx,
                "INSERT INTO sections_fts(heading, body, edition, topic, pos) " +
                "SELECT heading, body, edition, topic, pos FROM sections WHERE edition = $1")
                .Run(new object[] { ed });
        }
    }
}
