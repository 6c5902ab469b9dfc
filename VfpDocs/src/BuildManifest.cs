using System.Text.Json;
using System.Text.Json.Nodes;

namespace VfpDocs;

/// <summary>
/// One source of a build manifest.
/// </summary>
public class BuildSource {
    public string? Kind { get; set; }
    public string? Edition { get; set; }

    /// <summary>The path of the manifest: relative to the root.</summary>
    public string? Path { get; set; }

    public string? FullPath { get; set; }

    /// <summary>Left out by --without: its path need not exist.</summary>
    public bool Skipped { get; set; }
}

/// <summary>
/// A build manifest read and judged: the resolved root, the profile, the sources
/// in order, and the problems the judgement found.
/// </summary>
public class BuildManifest {
    public string Path { get; set; } = null!;
    public string? Root { get; set; }
    public string? Profile { get; set; }
    public List<BuildSource> Sources { get; set; } = new List<BuildSource>();

    /// <summary>Kinds skipped with --without.</summary>
    public List<string> Without { get; set; } = new List<string>();

    public List<string> Problems { get; set; } = new List<string>();

    /// <summary>The kinds a manifest may name.</summary>
    public static string[] Kinds() {
        return new[] { "chm", "terms", "notes", "history", "lck", "header", ApiExamplesSourceReader.KindName };
    }

    /// <summary>
    /// Reads and judges the manifest: every problem is collected, not only the first.
    /// </summary>
    public static BuildManifest Load(string ruta, System.Collections.Generic.IEnumerable<string>? sin,
                                     List<VerifyProfile> perfiles) {
        var manifest = new BuildManifest { Path = ruta };
        // Kinds are trimmed and lowered, blanks dropped and duplicates removed before they are
        // judged.
        if (sin != null) manifest.Without.AddRange(sin.Select(k => k.Trim().ToLowerInvariant()).Where(k => k.Length > 0).Distinct());
        foreach (string k in manifest.Without) {
            if (!Kinds().Contains(k))
                manifest.Problems.Add("--without: unknown kind '" + k + "' (the kinds are " + string.Join(", ", Kinds()) + ")");
            else if (k == "chm")
                manifest.Problems.Add("--without chm: the help file is the base of the database and cannot be left out");
        }

        if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta)) {
            manifest.Problems.Add("there is no manifest at '" + ruta + "'");
            // Without a readable manifest nothing further can be judged, so the problems so far
            // are returned.
            return manifest;
        }

        JsonNode? raiz;
        try {
            raiz = JsonNode.Parse(File.ReadAllText(ruta), null,
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        } catch (Exception e) {
            manifest.Problems.Add("the manifest is not valid JSON: " + e.Message);
            return manifest;
        }
        if (!(raiz is JsonObject raizObj)) {
            manifest.Problems.Add("the manifest is not a JSON object");
            return manifest;
        }

        string baseDir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(ruta))!;
        string? root = Text(raizObj, "root");
        // A relative root is resolved against the manifest's own folder, not the working
        // directory; with no root that folder is the root.
        manifest.Root = root == null ? baseDir : System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDir, root));
        manifest.Profile = Text(raizObj, "profile");
        if (manifest.Profile != null && VerifyProfiles.Find(perfiles, manifest.Profile) == null) {
            manifest.Problems.Add("unknown profile '" + manifest.Profile + "': use " +
                string.Join(" or ", perfiles.Select(p => p.Name)));
        }

        var fuentes = raizObj["sources"] as JsonArray;
        if (fuentes == null || fuentes.Count == 0) {
            manifest.Problems.Add("the manifest has no 'sources' array");
            // An empty array is treated like a missing one.
            return manifest;
        }

        // The editions the catalogue knows, by name.
        var cadenas = DocsSchema.Editions().Select(e => e[0]).ToList();
        int pos = 0;
        foreach (var nodo in fuentes) {
            pos++;
            string donde = "source " + pos;
            BuildSource s = new BuildSource();
            if (!(nodo is JsonObject o)) {
                manifest.Problems.Add(donde + " is not an object");
                // A non-object entry still uses up a position, so later messages keep their index
                // in the array.
                continue;
            }
            s.Kind = Text(o, "kind");
            s.Edition = Text(o, "edition");
            s.Path = Text(o, "path");
            if (s.Path != null) donde += " (" + s.Path + ")";

            if (s.Kind == null) manifest.Problems.Add(donde + " has no 'kind'");
            else if (!Kinds().Contains(s.Kind)) manifest.Problems.Add(donde + ": unknown kind '" + s.Kind + "' (the kinds are " + string.Join(", ", Kinds()) + ")");

            if (s.Edition == null) manifest.Problems.Add(donde + " has no 'edition'");
            else if (!cadenas.Contains(s.Edition)) {
                manifest.Problems.Add(donde + ": unknown edition '" + s.Edition + "' (the editions are " + string.Join(", ", cadenas) + ")");
            } else if (s.Kind != null) {
                // A known edition may still be one this kind never enters: such a
                // source is refused before the database is touched.
                string? notaEdic = EditionRule(s.Kind, s.Edition);
                if (notaEdic != null) manifest.Problems.Add(donde + ": " + notaEdic);
            }

            // A skipped source is still judged for kind and edition; only the existence of its
            // path is waived.
            s.Skipped = s.Kind != null && manifest.Without.Contains(s.Kind);
            if (s.Path == null) manifest.Problems.Add(donde + " has no 'path'");
            else {
                s.FullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(manifest.Root!, s.Path));
                // A directory is accepted as well as a file.
                if (!s.Skipped && !File.Exists(s.FullPath) && !Directory.Exists(s.FullPath))
                    manifest.Problems.Add(donde + ": there is nothing at '" + s.FullPath + "'");
            }
            manifest.Sources.Add(s);
        }

        // The other sources are bound to the topics of vfp9's help file, so it comes first.
        var first = manifest.Sources.FirstOrDefault(s => !s.Skipped);
        if (first == null) {
            manifest.Problems.Add("every source is left out by --without");
        } else if (first.Kind != "chm" || first.Edition != "vfp9") {
            manifest.Problems.Add("the first source must be the help file (kind chm) of vfp9: the other sources are bound to its topics");
        }
        return manifest;
    }

    /// <summary>
    /// Why a kind may not enter an edition, or null when it may: a history.txt goes
    /// to an edition it names, the Library Construction Kit's readme to vfpa-x64,
    /// the API examples to vfp9.
    /// </summary>
    public static string? EditionRule(string kind, string edicion) {
        if (kind == "history" && !HistoryText.Lines().Contains(edicion))
            return "a history.txt goes to vfpa-x86 or vfpa-x64, not to '" + edicion + "'";
        if (kind == "lck" && edicion != "vfpa-x64")
            return "the readme of the Library Construction Kit goes to vfpa-x64, not to '" + edicion + "'";
        if (kind == ApiExamplesSourceReader.KindName && edicion != "vfp9")
            return "Samples\\API\\examples.dbf goes to vfp9, not to '" + edicion + "'";
        return null;
    }

    private static string? Text(JsonObject o, string clave) {
        // Only string values count: numbers, booleans, objects and blank strings all read as
        // absent; the result is trimmed.
        if (o[clave] is JsonValue v && v.TryGetValue<string>(out string? s) && !string.IsNullOrWhiteSpace(s)) return s.Trim();
        return null;
    }
}

/// <summary>A build that cannot start or finish.</summary>
public class BuildException : Exception {
    public int ExitCode { get; set; }
    public string Reason { get; set; }
    public List<string> Messages { get; set; }
    public string? Recovery { get; set; }

    /// <summary>The report of the build, when one was made.</summary>
    public BuildReport? Report { get; set; }

    public BuildException(int codigo, string motivo, System.Collections.Generic.IEnumerable<string> mensajes, string? recovery)
        : base(string.Join("; ", mensajes)) {
        ExitCode = codigo;
        Reason = motivo;
        Messages = new System.Collections.Generic.List<string>(mensajes);
        Recovery = recovery;
    }
}
