/*
 * Collects the outcome of a verify run: database size figures, one VerifyEdition per edition, and
 * a list of VerifyCheck results, each tagged with an optional edition. ToJson and ToText render
 * the same data as a JSON object or as a text report. Both take the overall result from Passed,
 * which looks only at checks whose status is fail. Editions without a profile get the
 * DocsVerify.NoProfile text as a JSON note and in the text heading.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace VfpDocs;

// Informe de «vfpdocs verify»; se vuelca como texto o como JSON.
public class VerifyCheck
{
    /// <summary>
    /// Status is compared by plain string equality; ToText shows any status that is neither pass
    /// nor fail as WARN.
    /// </summary>
    public const string Pass = "pass";
    public const string Fail = "fail";
    public const string Warn = "warn";

    public string Name { get; set; } = null!;

    public string? Edition { get; set; }

    public string Status { get; set; } = null!;

    public string What { get; set; } = null!;

    public string? Found { get; set; }

    public string? Expected { get; set; }

    public List<string> Details { get; set; } = null!;

    public VerifyCheck()
    {
        Details = new List<string>();
    }
}

public class VerifyEdition
{
    public string Id { get; set; } = null!;

    public int Topics { get; set; }

    public string? SourcePath { get; set; }

    public string? SourceSha256 { get; set; }

    public string? Profile { get; set; }

    /// <summary>
    /// Heading treats the value "expect" as a profile forced with --expect and any other value as
    /// recognition by the source sha256.
    /// </summary>
    public string? ProfileBy { get; set; }

    public VerifyEdition()
    {
    }
}

public class VerifyReport
{
    public string DatabasePath { get; set; } = null!;

    public long DatabaseBytes { get; set; }

    public long FreePages { get; set; }

    public List<VerifyEdition> Editions { get; set; } = null!;

    public List<VerifyCheck> Checks { get; set; } = null!;

    public VerifyReport()
    {
        Editions = new List<VerifyEdition>();
        Checks = new List<VerifyCheck>();
    }

    // Un aviso no cuenta como fallo.
    public bool Passed
    {
        get => !Checks.Any(c => c.Status == VerifyCheck.Fail);
    }

    public List<VerifyCheck> Failed()
    {
        return Checks.Where(c => c.Status == VerifyCheck.Fail).ToList();
    }

    public List<VerifyCheck> Warnings()
    {
        return Checks.Where(c => c.Status == VerifyCheck.Warn).ToList();
    }

    /// <summary>
    /// An edicion of null matches checks without an edition, which ToText lists under the schema
    /// heading.
    /// </summary>
    public VerifyCheck? Check(string nombre, string? edicion)
    {
        return Checks.FirstOrDefault(c => c.Name == nombre && c.Edition == edicion);
    }

    /// <summary>
    /// Writes into the caller's object and returns it, so keys already in r are kept unless this
    /// method sets them.
    /// </summary>
    public JsonObject ToJson(JsonObject r)
    {
        // Both keys hold the same Passed value.
        r["ok"] = JsonValue.Create(Passed);
        r["passed"] = JsonValue.Create(Passed);

        var baseDatos = new JsonObject();
        baseDatos["path"] = JsonValue.Create(DatabasePath);
        baseDatos["bytes"] = JsonValue.Create(DatabaseBytes);
        baseDatos["freePages"] = JsonValue.Create(FreePages);
        r["database"] = baseDatos;

        var editions = new JsonArray();
        foreach (var ed in Editions)
        {
            var o = new JsonObject();
            o["id"] = JsonValue.Create(ed.Id);
            o["topics"] = JsonValue.Create(ed.Topics);

            var origen = new JsonObject();
            origen["path"] = JsonValue.Create(ed.SourcePath);
            origen["sha256"] = JsonValue.Create(ed.SourceSha256);
            o["source"] = origen;

            o["profile"] = JsonValue.Create(ed.Profile);
            o["profileBy"] = JsonValue.Create(ed.ProfileBy);
            // The profile and profileBy keys are still written, as JSON null, and the note is
            // added alongside them.
            if (ed.Profile == null)
            {
                o["note"] = JsonValue.Create(DocsVerify.NoProfile);
            }
            editions.Add(o);
        }
        r["editions"] = editions;

        // Cada check lleva siempre su lista «details», vacia si no hay detalles.
        var checks = new JsonArray();
        foreach (var c in Checks)
        {
            var o = new JsonObject();
            o["name"] = JsonValue.Create(c.Name);
            o["edition"] = JsonValue.Create(c.Edition);
            o["status"] = JsonValue.Create(c.Status);
            o["what"] = JsonValue.Create(c.What);
            // Found and Expected go through Value, so "4786" is emitted as the number 4786, while
            // "abc" stays a string and null stays null.
            o["found"] = Value(c.Found);
            o["expected"] = Value(c.Expected);
            var detalles = new JsonArray();
            foreach (var d in c.Details)
            {
                detalles.Add(JsonValue.Create(d));
            }
            o["details"] = detalles;
            checks.Add(o);
        }
        r["checks"] = checks;

        var summary = new JsonObject();
        summary["checks"] = JsonValue.Create(Checks.Count);
        summary["failed"] = JsonValue.Create(Failed().Count);
        summary["warnings"] = JsonValue.Create(Warnings().Count);
        r["summary"] = summary;

        return r;
    }

    // Un valor que es un entero se vuelca como numero y cualquier otro, como texto.
    private static JsonNode? Value(string? v)
    {
        // TryParse targets long, so an integer outside the long range or a value with decimals
        // such as "1.5" stays text.
        if (v != null && long.TryParse(v, out var n))
        {
            return JsonValue.Create(n);
        }
        return JsonValue.Create(v);
    }

    public string ToText()
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Format("database {0} ({1} bytes, {2} free pages)", DatabasePath, DatabaseBytes, FreePages));

        // The "?" sentinel differs from null, so the first check prints a heading even when its
        // Edition is null, which prints "schema".
        string? grupo = "?";
        foreach (var c in Checks)
        {
            // A heading is printed each time the edition differs from the previous check's, so
            // checks of one edition must be adjacent in Checks or their heading repeats.
            if (c.Edition != grupo)
            {
                grupo = c.Edition;
                if (c.Edition == null)
                {
                    sb.AppendLine("schema");
                }
                else
                {
                    sb.AppendLine(Heading(c.Edition));
                }
            }

            var marca = c.Status == VerifyCheck.Pass ? "PASS" : (c.Status == VerifyCheck.Fail ? "FAIL" : "WARN");
            // A null Found or Expected prints as empty text.
            sb.Append("  " + marca + " " + c.Name + ": " + c.What + ": found " + c.Found + ", expected " + c.Expected);
            if (c.Details.Count > 0)
            {
                sb.Append(" -- " + string.Join("; ", c.Details));
            }
            sb.AppendLine();
        }

        var fallos = Failed().Count;
        var avisos = Warnings().Count;
        var total = Checks.Count;
        var resultado = Passed ? "passed" : "FAILED";
        sb.Append(string.Format("result: {0} ({1} checks, {2} failed, {3} warnings)", resultado, total, fallos, avisos));
        return sb.ToString();
    }

    /// <summary>
    /// An id with no matching VerifyEdition gets only its name, with no topic count or profile.
    /// </summary>
    private string Heading(string edicion)
    {
        var e = Editions.FirstOrDefault(x => x.Id == edicion);
        if (e == null)
        {
            return "edition " + edicion;
        }
        var topics = e.Topics;
        var texto = string.Format("edition {0} ({1} topics)", edicion, topics);
        if (e.Profile == null)
        {
            return texto + " -- " + DocsVerify.NoProfile;
        }
        var por = e.ProfileBy == "expect" ? "forced with --expect" : "recognized by the sha256 of the source";
        return texto + " -- profile " + e.Profile + " (" + por + ")";
    }
}
