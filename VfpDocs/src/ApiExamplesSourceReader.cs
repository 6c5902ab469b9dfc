using Microsoft.Data.Sqlite;
using System.Linq;

namespace VfpDocs;

/// <summary>
/// One record of examples.dbf.
/// </summary>
public class ApiExampleRecord {
    public int Position { get; set; }
    public string? XName { get; set; }
    public string? Description { get; set; }
    public string? CCode { get; set; }
    public string? XCode { get; set; }

    /// <summary>The first line of the description, where the routine is named.</summary>
    public string FirstLine {
        // Null, empty or whitespace-only descriptions give "", and FirstRoutine then finds no
        // routine; a description with no line break is all first line.
        get => string.IsNullOrWhiteSpace(Description) ? "" : Description.Split('\n')[0].Trim();
    }

    /// <summary>The rest of the description: the text that reads as a prologue.</summary>
    public string? Paragraph {
        get {
            if (string.IsNullOrWhiteSpace(Description)) return null;
            int cut = Description.IndexOf('\n');
            // A one-line description has no prologue, so the examples are written with a null
            // description rather than an empty one.
            if (cut < 0) return null;
            string rest = Description.Substring(cut + 1).Trim();
            return rest.Length == 0 ? null : rest;
        }
    }
}

/// <summary>
/// What a VFP 9 Samples\API\examples.dbf came to: its records in table order, how
/// many were deleted, and the hashes of the files they were read from.
/// </summary>
public class ApiExamplesFile {
    public List<ApiExampleRecord> Records { get; set; } = new List<ApiExampleRecord>();
    public int Deleted { get; set; }

    /// <summary>The hash of the dbf.</summary>
    public string? DbfSha256 { get; set; }

    /// <summary>The hash of the fpt beside it, if there is one: what the memos were read from.</summary>
    public string? FptSha256 { get; set; }
}

/// <summary>
/// The node that reads one VFP 9 Samples\API\examples.dbf. XNAME is the routine an
/// example documents, abbreviated; DESCRIPTIO is its description, C_CODE its C and
/// X_CODE its VFP. Binding the records to topics is ApiExamplesLayer's work.
/// </summary>
public class ApiExamplesSourceReader : ISourceReader {
    public const string KindName = "api-examples";
    public string Kind => KindName;
    public const string Invalid = "invalid_api_examples";

    /// <summary>This source enters vfp9, the only edition whose samples these are.</summary>
    public const string Edition = "vfp9";

    public const string License = "Visual FoxPro 9 Samples\\API\\examples.dbf, (c) Microsoft Corporation; not under the CC BY licence of the help file; served as it is";

    /// <summary>The fields the reader reads: the membership test of the round.</summary>
    public static string[] Fields() {
        return new[] { "XNAME", "DESCRIPTIO", "C_CODE", "X_CODE" };
    }

    /// <summary>
    /// True when the argument goes to this provider: the path ends in .dbf and the
    /// file carries the four fields of an examples table. The table is read, because
    /// no extension says which kind of dbf a table holds.
    /// </summary>
    public static bool Handles(string ruta) {
        if (string.IsNullOrWhiteSpace(ruta)) return false;
        if (!ruta.Trim().EndsWith(".dbf", StringComparison.OrdinalIgnoreCase)) return false;
        try {
            var t = DbfTable.Open(Path.GetFullPath(ruta));
            // Any failure to open or parse the file counts as "not ours", so a dbf of another kind
            // falls to the other providers instead of stopping the run.
            return Fields().All(f => t.HasField(f));
        } catch (Exception) {
            return false;
        }
    }

    /// <summary>
    /// The hash of the dbf and, when its fpt is there, of the fpt too: a memo that
    /// changes shows as a change of the source.
    /// </summary>
    public static string Hash(string dbf) {
        using (var h = System.Security.Cryptography.IncrementalHash.CreateHash(
                   System.Security.Cryptography.HashAlgorithmName.SHA256)) {
            // The dbf bytes go in first and the fpt bytes after, so the same pair always gives the
            // same hash; a missing fpt simply hashes the dbf alone.
            h.AppendData(File.ReadAllBytes(dbf));
            string memo = DbfTable.MemoPath(dbf);
            if (File.Exists(memo)) h.AppendData(File.ReadAllBytes(memo));
            return Convert.ToHexString(h.GetHashAndReset()).ToLowerInvariant();
        }
    }

    /// <summary>The source's hash without reading the table; null when it cannot be had.</summary>
    public string? QuickHash(string ruta) {
        try {
            string full = Path.GetFullPath(ruta);
            if (File.Exists(full)) return Hash(full);
        } catch (Exception) { }
        return null;
    }

    public SourceData Open(string ruta) {
        string dbf = Path.GetFullPath(ruta);
        if (!File.Exists(dbf)) {
            throw new IngestException("source_not_found",
                "there is no examples.dbf at '" + dbf + "'",
                "Pass the examples.dbf of Samples\\API of a Visual FoxPro 9 installation, with its examples.fpt next to it.");
        }
        // The source hash covers dbf and fpt together, while ApiExamplesFile keeps the two hashes
        // apart.
        var datos = new SourceData { Path = dbf, Kind = KindName, Sha256 = Hash(dbf), License = License };
        datos.ApiExamples = Read(dbf);
        return datos;
    }

    /// <summary>
    /// Every record, in table order. Deleted records are counted, not kept.
    /// </summary>
    public static ApiExamplesFile Read(string dbf) {
        DbfTable tabla;
        try {
            tabla = DbfTable.Open(dbf);
        } catch (InvalidDataException e) {
            throw new IngestException(Invalid,
                "'" + dbf + "' is not a table that can be read: " + e.Message,
                "Pass the examples.dbf of Samples\\API, with its examples.fpt next to it; nothing was written.");
        }
        // Every missing field is listed at once, not only the first, and the throw comes before
        // any record is read.
        var missing = Fields().Where(f => !tabla.HasField(f)).ToList();
        if (missing.Count > 0) {
            throw new IngestException(Invalid,
                "'" + dbf + "' is not the examples table of Samples\\API: it has no " + string.Join(", ", missing),
                "Pass the examples.dbf of Samples\\API; nothing was written.");
        }
        var f = new ApiExamplesFile {
            DbfSha256 = ChmSourceReader.FileHash(dbf),
            FptSha256 = File.Exists(DbfTable.MemoPath(dbf)) ? ChmSourceReader.FileHash(DbfTable.MemoPath(dbf)) : null,
        };
        int pos = 0;
        foreach (var r in tabla.Records) {
            // Deleted records take no position, so Position numbers the live records from 1 with
            // no gaps; table order is kept.
            if (r.Deleted) { f.Deleted++; continue; }
            pos++;
            f.Records.Add(new ApiExampleRecord {
                Position = pos,
                XName = r.Text("XNAME").Trim(),
                Description = Clean(r.MemoText("DESCRIPTIO")),
                CCode = Clean(r.MemoText("C_CODE")),
                XCode = Clean(r.MemoText("X_CODE")),
            });
        }
        return f;
    }

    /// <summary>
    /// The memos come back with the line ends they travel with and with the record's
    /// own padding; the code is kept as it is apart from that.
    /// </summary>
    public static string Clean(string? texto) {
        // The null-forgiving operator means a null memo throws here; callers pass MemoText, which
        // this code treats as never null. CRLF is replaced before lone CR, so "a\r\nb" gives one
        // break, not two.
        var lineas = texto!.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n')
            .Select(l => l.TrimEnd()).ToList();
        // Only trailing spaces per line and trailing blank lines go; leading indentation of the
        // code is kept. Example: "  x = 1  \r\n\r\n" becomes "  x = 1".
        return string.Join("\n", lineas).TrimEnd();
    }
}
