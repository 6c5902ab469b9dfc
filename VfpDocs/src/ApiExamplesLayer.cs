using Microsoft.Data.Sqlite;

namespace VfpDocs;

/// <summary>
/// What the two bindings decided about one record: the routine it documents, the
/// topic the help has for it, and how it was matched.
/// </summary>
public class ApiExampleMatch {
    public ApiExampleRecord Record { get; set; } = null!;
    public string? Routine { get; set; }
    public string? Topic { get; set; }

    /// <summary>description, xname, or null when the record has no topic.</summary>
    public string? MatchedBy { get; set; }

    public string? Reason { get; set; }
}

/// <summary>
/// The api-examples binding. A record is bound by the first routine of its
/// description; when the description names none, or its C calls the routine its
/// X_NAME abbreviates but not the one the description names, it is bound by the
/// X_NAME instead. A record whose routine has no single topic among vfp9's
/// api_routine topics keeps the reason why.
/// </summary>
public static class ApiExamplesLayer {
    public const string ByDescription = "description";
    public const string ByXName = "xname";
    public const string ReasonEmpty = "empty_description";
    public const string ReasonNoRoutine = "no_routine_in_first_line";
    public const string ReasonNotInHelp = "routine_not_in_help";
    public const string ReasonAmbiguous = "ambiguous";

    /// <summary>The language of the C snippet.</summary>
    public const string LanguageC = "c";

    /// <summary>The language of the VFP snippet.</summary>
    public const string LanguageVfp = "vfp";

    public const string TitleC = "Example from Samples\\API (C)";
    public const string TitleVfp = "Example from Samples\\API (VFP)";
    public const string Origin = "Samples\\API\\examples.dbf of Visual FoxPro 9";

    /// <summary>The hash of the examples.dbf the measured counts belong to.</summary>
    public const string MeasuredSha256 = "6b20493836c39e52076a1030486bdf39fe2cd0573cc25af994b9f1ca8cc70b4d";

    private static readonly System.Text.RegularExpressions.Regex _rutina =
        new System.Text.RegularExpressions.Regex(@"(_[A-Za-z][A-Za-z0-9]*)\s*\(");

    /// <summary>The counts measured on the table of MeasuredSha256.</summary>
    public static int[] Measured() {
        // Checks against these counts hold only for the table whose hash is MeasuredSha256.
        return new[] { 178, 169, 4, 5 };
    }

    /// <summary>
    /// The routine that opens a text. A routine starts with an underscore and is
    /// followed by an opening parenthesis.
    /// </summary>
    public static string? FirstRoutine(string? texto) {
        var x = _rutina.Match(texto ?? "");
        return x.Success ? x.Groups[1].Value : null;
    }

    /// <summary>Every routine a C calls, for the X_NAME binding.</summary>
    public static HashSet<string> Calls(string? codigo) {
        var r = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Text.RegularExpressions.Match x in _rutina.Matches(codigo ?? ""))
            r.Add(x.Groups[1].Value);
        return r;
    }

    /// <summary>
    /// The routine an X_NAME abbreviates: the routine starts with the X_NAME's first
    /// four letters and holds the rest of its letters in order, possibly with others
    /// between them. Only a single such routine counts.
    /// </summary>
    public static string? ByXNameRoutine(string? xname, IEnumerable<string> rutinas) {
        string x = (xname ?? "").Trim().ToUpperInvariant();
        // Fewer than four letters leaves no prefix to test, so no routine is taken.
        if (x.Length < 4) return null;
        // Names differing only in case count once; two distinct candidates make the abbreviation
        // ambiguous and give null.
        var en = rutinas.Where(r => Abbreviates(x, r)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return en.Count == 1 ? en[0] : null;
    }

    private static bool Abbreviates(string x, string rutina) {
        string r = rutina.TrimStart('_').ToUpperInvariant();
        // The X_NAME's letters are compared to the routine without its leading underscores, both
        // upper-cased.
        if (!r.StartsWith(x.Substring(0, 4))) return false;
        int i = 4, j = 4;
        // Each later X_NAME letter must appear after the previous match, in order. Example: XNAME
        // "ALLOCHND" fits routine "_AllocHandle" (H, N, D found in order after "ALLO").
        while (j <= x.Length - 1) {
            while (i < r.Length && r[i] != x[j]) i++;
            if (i >= r.Length) return false;
            i++; j++;
        }
        return true;
    }

    /// <summary>
    /// Plans every record: the routine it documents, the topic of that routine among
    /// vfp9's api_routine topics, and why it has none when it has none.
    /// </summary>
    public static List<ApiExampleMatch> Plan(SqliteConnection con, ApiExamplesFile f) {
        var cadena = new List<string> { "vfp9" };
        var rutinas = new List<string>();
        using (var r = new Sql(con, null,
            "SELECT name FROM topics WHERE edition = $1 AND kind = $2 AND name IS NOT NULL ORDER BY name")
            .Reader("vfp9", "api_routine")) {
            while (r.Read()) rutinas.Add(r.GetString(0));
        }
        var plan = new List<ApiExampleMatch>();
        foreach (var r in f.Records) {
            var m = new ApiExampleMatch { Record = r, Routine = FirstRoutine(r.FirstLine) };
            var calls = Calls(r.CCode);
            var porNombre = ByXNameRoutine(r.XName, rutinas);
            // No routine in the first line sends the record to the X_NAME binding.
            bool sinRutina = m.Routine == null;
            // The X_NAME wins over a named routine only when the C calls the X_NAME's routine and
            // does not call the named one.
            bool ganaXName = !sinRutina && porNombre != null && calls.Contains(porNombre) && !calls.Contains(m.Routine!);
            if (!sinRutina && !ganaXName) {
                m.Topic = Find(con, cadena, m.Routine, out string? motivo);
                if (m.Topic != null) m.MatchedBy = ByDescription; else m.Reason = motivo;
            } else if (porNombre != null && calls.Contains(porNombre)) {
                m.Topic = Find(con, cadena, porNombre, out string? motivo);
                if (m.Topic != null) m.MatchedBy = ByXName; else m.Reason = motivo;
            } else {
                // Reached with no usable routine: either no routine was found at all, or the
                // X_NAME gave none the C calls.
                m.Reason = string.IsNullOrWhiteSpace(r.Description) ? ReasonEmpty : ReasonNoRoutine;
            }
            plan.Add(m);
        }
        return plan;
    }

    private static string? Find(SqliteConnection con, List<string> cadena, string? nombre, out string? motivo) {
        motivo = null;
        var r = new LookupResult();
        var h = DocsQuery.FindByName(con, cadena, nombre!, "api_routine", r);
        // Only an exact name or alias hit counts; looser matches from FindByName are reported as
        // not in the help.
        if (r.MatchedBy != "name" && r.MatchedBy != "alias" || h.Count == 0) {
            motivo = ReasonNotInHelp; return null;
        }
        if (h.Count > 1) {
            motivo = ReasonAmbiguous; return null;
        }
        return h[0].Id;
    }

    /// <summary>
    /// Writes the plan: every record (api_example_records), and for each record with
    /// a topic its C and its VFP example, numbered per topic in examples.dbf's order.
    /// </summary>
    public static void Write(SqliteConnection con, SqliteTransaction? tx, long idFuente,
                             List<ApiExampleMatch> plan) {
        const string edicion = "vfp9";
        var insRegistro = new Sql(con, tx,
            "INSERT INTO api_example_records(edition, pos, xname, routine, topic, matched_by, reason, source) VALUES ($1, $2, $3, $4, $5, $6, $7, $8)");
        var insEjemplo = new Sql(con, tx,
            "INSERT INTO api_examples(edition, topic, pos, language, title, description, code, matched_by, xname, source) VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10)");
        // Per-topic counter: each bound record takes two positions, C then VFP. Example: two
        // records on one topic give positions 1, 2, 3, 4.
        var pos = new Dictionary<string, int>();
        foreach (var m in plan) {
            // Every record is written, bound or not, so unbound ones keep their reason.
            insRegistro.Run(edicion, m.Record.Position, m.Record.XName, m.Routine, m.Topic, m.MatchedBy, m.Reason, idFuente);
            if (m.Topic == null) continue;
            int p = 0; pos.TryGetValue(m.Topic, out p);
            var descripcion = m.Record.Paragraph;
            insEjemplo.Run(edicion, m.Topic, p + 1, LanguageC, TitleC, descripcion, m.Record.CCode, m.MatchedBy, m.Record.XName, idFuente);
            insEjemplo.Run(edicion, m.Topic, p + 2, LanguageVfp, TitleVfp, descripcion, m.Record.XCode, m.MatchedBy, m.Record.XName, idFuente);
            pos[m.Topic] = p + 2;
        }
    }
}
