using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;

namespace VfpDocs;

/// <summary>
/// The whole bundle in one command: read the manifest, put the database together from
/// every source it names, verify it in the same unit of work, and only then put it in
/// place. A failed build names what it found and leaves the database that was in place
/// exactly as it was — the file replaces the old one only once verify comes out clean.
/// </summary>
public class BuildReport
{
    public BuildManifest? Manifest { get; set; }
    public List<BuildSourceResult> Results { get; set; } = new();
    public VerifyReport? Verify { get; set; }

    public string? OutPath { get; set; }
    public string? BuildJson { get; set; }
    public string? Sha256 { get; set; }
    public long Bytes { get; set; }
    public string? BuiltAt { get; set; }
    public long DurationMs { get; set; }

    /// <summary>
    /// This is the profile verify recognized for the vfp9 edition; it is null when verify has not
    /// run or there is no vfp9 edition.
    /// </summary>
    public string? Profile
    {
        get
        {
            var vfp9 = Verify?.Editions.FirstOrDefault(x => x.Id == "vfp9");
            return vfp9?.Profile;
        }
    }

    public JsonObject ToJson(JsonObject r)
    {
        r["vfpdocs"] = DocsServer.Version();
        r["schemaVersion"] = DocsSchema.Version;
        r["builtAt"] = BuiltAt;
        // Manifest must be set before this is called; only the file name is written, not the full
        // path.
        r["manifest"] = Path.GetFileName(Manifest!.Path);
        r["profile"] = Manifest.Profile;
        // Keys given with --without, recorded so the report shows which sources were left out.
        r["without"] = new JsonArray(Manifest.Without.Select(k => (JsonNode)JsonValue.Create(k)!).ToArray());
        var sources = new JsonArray();
        foreach (var s in Results)
        {
            var o = new JsonObject();
            o["kind"] = s.Source.Kind;
            o["edition"] = s.Source.Edition;
            o["path"] = s.Source.Path;
            o["sha256"] = s.Sha256;
            o["status"] = s.Status;
            o["count"] = s.Count;
            o["counted"] = s.Counted;
            o["durationMs"] = s.DurationMs;
            sources.Add(o);
        }
        r["sources"] = sources;
        var skipped = new JsonArray();
        foreach (var s in Manifest!.Sources.Where(x => x.Skipped))
        {
            var o = new JsonObject();
            o["kind"] = s.Kind;
            o["edition"] = s.Edition;
            o["path"] = s.Path;
            skipped.Add(o);
        }
        r["skipped"] = skipped;
        if (Verify != null)
        {
            var v = new JsonObject();
            v["passed"] = Verify.Passed;
            v["checks"] = Verify.Checks.Count;
            v["failed"] = Verify.Failed().Count;
            v["warnings"] = Verify.Warnings().Count;
            v["profile"] = Profile;
            // Each edition is written as its id and topic count, separated by a space.
            v["editions"] = new JsonArray(Verify.Editions.Select(e =>
                (JsonNode)JsonValue.Create(e.Id + " " + e.Topics)!).ToArray());
            r["verify"] = v;
        }
        // The database block is present only when a file was placed, since the hash is set only
        // after the move.
        if (Sha256 != null)
        {
            var d = new JsonObject();
            d["file"] = Path.GetFileName(OutPath);
            d["bytes"] = Bytes;
            d["sha256"] = Sha256;
            r["database"] = d;
        }
        r["durationMs"] = DurationMs;
        return r;
    }

    public string ToText()
    {
        var b = new StringBuilder();
        foreach (var r in Results)
            b.AppendLine(r.Source.Kind + " " + r.Source.Edition + " " + Path.GetFileName(r.Source.FullPath)
                + ": " + r.Status + ", " + r.Count + " " + r.Counted + ", " + r.DurationMs + " ms");
        foreach (var s in Manifest!.Sources.Where(x => x.Skipped))
            b.AppendLine(s.Kind + " " + s.Edition + " " + Path.GetFileName(s.Path) + ": left out (--without)");
        if (Verify != null)
            b.AppendLine("verify: " + (Verify.Passed ? "passed" : "FAILED")
                + ", " + Verify.Checks.Count + " checks, " + Verify.Failed().Count + " failed, "
                + Verify.Warnings().Count + " warnings; profile " + (Profile ?? "none"));
        if (Sha256 != null)
        {
            b.AppendLine("database " + OutPath + " (" + Bytes + " bytes), sha256 " + Sha256);
            b.AppendLine("build report " + BuildJson);
        }
        b.Append("built in " + DurationMs + " ms");
        return b.ToString();
    }
}

public static class DocsBuild
{
    /// <summary>The build record: same path, extension .build.json.</summary>
    public static string ReportPath(string salida) => Path.ChangeExtension(salida, ".build.json");

    /// <summary>
    /// Read the manifest, build the database into <paramref name="salida"/>, and verify it.
    /// </summary>
    /// <exception cref="BuildException">The manifest is bad, a source failed, or verify
    /// did not pass. <see cref="BuildException.Report"/> says what there was to say, and
    /// <paramref name="salida"/> is left as it was before.</exception>
    public static BuildReport Run(string manifiesto, string salida, IEnumerable<string> sin,
        Dictionary<string, ISourceReader> lectores, List<VerifyProfile> perfiles)
    {
        // One stopwatch times the whole build; each source's duration is the difference of two
        // readings of it, and the total is read after the move and hash.
        var cronometro = Stopwatch.StartNew();
        // Load reports problems in a list instead of throwing, so every one of them is named in a
        // single failed run.
        var manifest = BuildManifest.Load(manifiesto, sin, perfiles);
        if (manifest.Problems.Count > 0)
        {
            var problems = new List<string> {
                "the manifest has " + manifest.Problems.Count + " problem" + (manifest.Problems.Count == 1 ? "" : "s") + "; nothing was built" };
            problems.AddRange(manifest.Problems);
            throw new BuildException(Cli.BuildInvalid, "invalid_manifest", problems,
                "Fix the manifest (every problem is listed) and run build again.");
        }
        // The output path is made absolute first, so the directory, the temporary name and the
        // report path all derive from the same full path.
        var report = new BuildReport { Manifest = manifest, OutPath = Path.GetFullPath(salida) };
        var directorio = Path.GetDirectoryName(report.OutPath)!;
        Directory.CreateDirectory(directorio);
        // The temporary file sits in the output directory, so the final move stays on one volume
        // and replaces the file in one step. Example: out/docs.db builds as out/.docs.building-<32
        // hex digits>.db.
        var temporal = Path.Combine(directorio, "." + Path.GetFileNameWithoutExtension(report.OutPath) + ".building-" +
                                                Guid.NewGuid().ToString("N") + ".db");
        try
        {
            foreach (var fuente in manifest.Sources.Where(x => !x.Skipped))
            {
                var inicio = cronometro.ElapsedMilliseconds;
                IngestReport ir;
                try
                {
                    // Each source is ingested into the same temporary database.
                    ir = DocsIngest.Run(temporal, fuente.FullPath, fuente.Edition, lectores[fuente.Kind], new IngestOptions());
                }
                catch (IngestException e)
                {
                    // The ingest reason is kept as the error name, and its exit code comes from
                    // it; the report goes along with the sources that did finish before this one.
                    var b = new BuildException(Cli.CodeOf(e.Reason), e.Reason,
                        new[] { "source " + fuente.Kind + " " + fuente.Edition + " (" + fuente.Path + "): " + e.Message + "; nothing was built" },
                        e.Recovery);
                    b.Report = report;
                    throw b;
                }
                var r = new BuildSourceResult
                {
                    Source = fuente, Sha256 = ir.Sha256, Status = ir.Status,
                    DurationMs = cronometro.ElapsedMilliseconds - inicio
                };
                Count(fuente.Kind, ir, r);
                report.Results.Add(r);
            }
            // Verify runs on the temporary file, never on the output path, so a failing build
            // never leaves its database where a reader would find it.
            report.Verify = DocsVerify.Run(temporal, null, null, perfiles);
            var fallos = report.Verify.Failed().Select(c =>
                (c.Edition == null ? "" : c.Edition + ": ") + c.Name + " (found " + c.Found + ", expected " + c.Expected + ")").ToList();
            // A manifest that declares a profile also requires the vfp9 help file to be
            // recognized as that profile.
            if (manifest.Profile != null && report.Profile != manifest.Profile)
                fallos.Add("vfp9: the help file is recognized as profile '" + (report.Profile ?? "none") +
                           "', and the manifest declares '" + manifest.Profile + "'");
            if (fallos.Count > 0)
            {
                // The count is taken before the heading is inserted, so it counts only failed
                // checks, including the profile mismatch.
                fallos.Insert(0, "verify failed " + fallos.Count + " check" + (fallos.Count == 1 ? "" : "s") +
                                 "; the database was not replaced");
                var b = new BuildException(Cli.VerifyFailed, "verify_failed", fallos,
                    "Check the sources of the manifest; the report on stdout names each failed check.");
                b.Report = report;
                throw b;
            }
            // Only now is OutPath touched; the move is retried while a file is still held.
            Retry(() => File.Move(temporal, report.OutPath, overwrite: true));
        }
        finally
        {
            // This runs on success too: after a move the temporary name no longer exists, so there
            // is nothing to delete. A delete that keeps failing is swallowed so the original
            // exception is not hidden.
            try { if (File.Exists(temporal)) Retry(() => File.Delete(temporal)); }
            catch (IOException) { /* left in the output directory as .building-*; harmless */ }
        }
        // The hash, size and timestamp describe the file as it was placed, so they are read only
        // after the move.
        report.Sha256 = ChmSourceReader.FileHash(report.OutPath);
        report.Bytes = new FileInfo(report.OutPath).Length;
        report.BuiltAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        report.DurationMs = cronometro.ElapsedMilliseconds;
        report.BuildJson = ReportPath(report.OutPath);
        // Relaxed escaping keeps characters such as '+' and non-ASCII text readable in the report;
        // the UTF-8 encoding is written without a byte order mark.
        var options = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        File.WriteAllText(report.BuildJson, report.ToJson(new JsonObject()).ToJsonString(options) + Environment.NewLine, new UTF8Encoding(false));
        return report;
    }

    /// <summary>
    /// Retry a move or a delete the OS could not do at once: up to 30 attempts,
    /// 100 ms apart; the last failure is let through.
    /// </summary>
    private static void Retry(Action accion)
    {
        // The exception filter stops matching on attempt 30, so that IOException reaches the
        // caller. Any other exception type goes through at once.
        for (int intento = 1; ; intento++)
        {
            try { accion(); return; }
            catch (IOException) when (intento < 30)
            {
                // A collection run lets finalizers release handles that are still held.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                System.Threading.Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// A kind that is not listed leaves Count and Counted at their defaults.
    /// </summary>
    private static void Count(string kind, IngestReport ir, BuildSourceResult x)
    {
        // The number reported for each kind of source, and what it counts.
        switch (kind)
        {
            // This assumes the ingest report holds a "topics" entry for a chm source; if the key
            // is absent the indexer throws.
            case "chm": x.Count = ir.Tables["topics"]; x.Counted = "topics"; break;
            case "terms": x.Count = ir.TermCount; x.Counted = "terms"; break;
            case "notes": x.Count = ir.NoteCount; x.Counted = "notes"; break;
            // A history source with no history read counts as zero.
            case "history": x.Count = ir.History == null ? 0 : ir.History.Entries.Count; x.Counted = "fixes read"; break;
            case "lck": x.Count = ir.LckRoutines; x.Counted = "new routines"; break;
            case "header": x.Count = ir.ResourceBytes; x.Counted = "bytes"; break;
            case "api-examples": x.Count = ir.ApiExamplesWritten; x.Counted = "examples"; break;
        }
    }
}
