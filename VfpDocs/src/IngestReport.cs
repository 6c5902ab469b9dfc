using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VfpDocs;

/// <summary>
/// What an ingestion went through, kept in the database and returned by
/// <c>vfpdocs.ingest</c>.
///
/// Errors as objects with a stable code, no HTTP or MCP type in here.
/// </summary>
public class IngestReport
{
    public HistoryFile? History { get; set; }
    /// <summary>
    /// Each value is indexed by position: [0] is the count of Fix lines for that edition, [1] the
    /// count of functions. ToJson writes them as "fixes" and "functions" and ToText as "Fix" and
    /// "SYS(9xxx)", so an array shorter than two throws in both.
    /// </summary>
    public Dictionary<string, int[]> HistoryEditions { get; set; } = new();
    public int RelatedTopics { get; set; }

    /// <summary>Lines kept in the database, by line type.</summary>
    public Dictionary<string, int> HistoryLines { get; set; } = new();

    /// <summary>
    /// The Is* flags compare SourceKind exactly and case-sensitively. A null or unlisted kind falls
    /// through to the topic report that both ToJson and ToText end with.
    /// </summary>
    public bool IsHistory => SourceKind == "history";

    public LckFile? Lck { get; set; }

    /// <summary>Annotations whose vfp9 topic was found and that were allowed through.</summary>
    public int LckRoutines { get; set; }

    public int LckAnnotations { get; set; }
    public int LckConcepts { get; set; }
    public string? ResourceUri { get; set; }
    public int ResourceBytes { get; set; }
    public bool IsLck => SourceKind == "lck";
    public bool IsHeader => SourceKind == "header";

    public ApiExamplesFile? ApiExamples { get; set; }

    /// <summary>What vfp9.dbf gave, and how each piece was tied to its topic.</summary>
    public int ApiRecords { get; set; }

    public int ApiByDescription { get; set; }
    public int ApiByXName { get; set; }

    /// <summary>Examples written into the folder, not the name=value pairs inside them.</summary>
    public int ApiExamplesWritten { get; set; }

    /// <summary>
    /// Each entry is read as [0] the XNAME and [1] the reason. ToJson and ToText both index these
    /// without checking the length, so every array needs at least two elements.
    /// </summary>
    public List<string[]> ApiUnmatched { get; set; } = new();
    public bool IsApiExamples => SourceKind == "api-examples";

    /// <summary>Entries the notes file carried. 0 both for a file without any and for the
    /// other kinds.</summary>
    public int NoteCount { get; set; }

    /// <summary>Symbols those notes carried.</summary>
    public int NoteSymbolCount { get; set; }

    /// <summary>Symbols whose topic is named in none of the .chm in the folder — a renamed
    /// command, or a browse context of another product. The symbol name, for the report.</summary>
    public List<string> NotesUnmatched { get; set; } = new();

    /// <summary>Symbols without a title whose title matches several topics, by different
    /// suffixes. Not attributed.</summary>
    public List<string> NotesAmbiguous { get; set; } = new();
    public bool IsNotes => SourceKind == "notes";

    /// <summary>Entries the nomenclature file carried.</summary>
    public int TermEntries { get; set; }

    /// <summary>Terms among them, the difference is the alternate phrasings of the same term.</summary>
    public int TermCount { get; set; }

    /// <summary>Entries whose topic is named in none of the .chm — the name, for the report.</summary>
    public List<string> TermsUnmatched { get; set; } = new();

    /// <summary>Entries without a title whose title matches several topics, by different
    /// suffixes. The name as written, for the report.</summary>
    public List<string> TermsAmbiguous { get; set; } = new();
    public bool IsTerms => SourceKind == "terms";

    /// <summary>What this source kind put in each table, by table name. Empty when nothing
    /// was written; also the shape in which a database found already ingested is reported.</summary>
    public Dictionary<string, int> Tables { get; set; } = new();

    public string? Status { get; set; }
    public string? Edition { get; set; }
    public string? SourcePath { get; set; }
    public string? SourceKind { get; set; }
    public string? Sha256 { get; set; }
    public string? License { get; set; }
    public int Added { get; set; }
    public int Changed { get; set; }
    public int Unchanged { get; set; }
    public int Deleted { get; set; }

    /// <summary>Topic kinds (fn, cmd on, …) and how many of each.</summary>
    public Dictionary<string, int> Kinds { get; set; } = new();

    public List<ReportTopic> Others { get; set; } = new();

    /// <summary>Internal references seen.</summary>
    public int Links { get; set; }

    /// <summary>References whose topic does not exist.</summary>
    public List<ReportLink> BrokenLinks { get; set; } = new();

    /// <summary>A and K pairs kept — index entries for topics present in the grid.</summary>
    public int IndexPairs { get; set; }

    /// <summary>Index keywords that are alternate names, kept with the flag.</summary>
    public int AliasKeywords { get; set; }

    /// <summary>A and K pairs naming a topic that no file has, which the indexes contain.</summary>
    public List<KeywordPair> BrokenKeywords { get; set; } = new();

    /// <summary>Error messages carrying a number — what vfp_errors matches against.</summary>
    public int Errors { get; set; }

    /// <summary>Topics that look like errors but carry no <code>Error [NNN]: …</code> marker.</summary>
    public List<ReportTopic> ErrorsWithoutNumber { get; set; } = new();

    /// <summary>Error numbers matched by more than one topic.</summary>
    public List<int> DuplicateErrorNumbers { get; set; } = new();

    /// <summary>Methods and properties found, with their parent topic.</summary>
    public int Members { get; set; }

    public long DurationMs { get; set; }
    public string? DatabasePath { get; set; }
    public long DatabaseBytes { get; set; }

    /// <summary>True when the same source had already been ingested: the report's counts come
    /// from the database, and the source was not opened again.</summary>
    public bool ReadFromDatabase { get; set; }

    /// <summary>True when a persistent database was compacted after the write.</summary>
    public bool Vacuumed { get; set; }

    /// <summary>
    /// Fills the object the caller passes in and returns that same object. The keys set first are
    /// written whatever the kind. After them only one kind's section is added, chosen in a fixed
    /// order: terms, notes, lck, api-examples, header, history, and otherwise the topic report.
    /// Every branch ends with Tail, so tables, durationMs and database are always present.
    /// </summary>
    public JsonObject ToJson(JsonObject r)
    {
        r["status"] = Status;
        r["edition"] = Edition;
        r["readFromDatabase"] = ReadFromDatabase;
        r["vacuumed"] = Vacuumed;

        var src = new JsonObject();
        src["path"] = SourcePath;
        src["kind"] = SourceKind;
        src["sha256"] = Sha256;
        src["license"] = License;
        r["source"] = src;

        if (IsTerms)
        {
            var terms = new JsonObject();
            terms["entries"] = TermEntries;
            terms["terms"] = TermCount;
            // This assumes every unmatched name is a distinct entry. If the unmatched list holds
            // more names than TermEntries, the result goes negative.
            terms["matched"] = TermEntries - TermsUnmatched.Count;
            terms["unmatchedCount"] = TermsUnmatched.Count;
            terms["unmatched"] = Strings(TermsUnmatched);
            terms["ambiguous"] = Strings(TermsAmbiguous);
            r["terms"] = terms;
            return Tail(r);
        }
        if (IsNotes)
        {
            var notes = new JsonObject();
            notes["notes"] = NoteCount;
            notes["symbols"] = NoteSymbolCount;
            notes["unmatchedCount"] = NotesUnmatched.Count;
            notes["unmatched"] = Strings(NotesUnmatched);
            notes["ambiguous"] = Strings(NotesAmbiguous);
            r["notes"] = notes;
            return Tail(r);
        }
        if (IsLck)
        {
            var lck = new JsonObject();
            // Lck and ApiExamples can be null even for their own kind. The parsed-file figures are
            // then left out, but the stored counts below are still written as zeros or as set.
            if (Lck != null)
            {
                lck["sections"] = Lck.Sections;
                lck["items"] = Lck.Items;
                lck["routinesRead"] = Lck.Routines.Count;
                lck["skippedSections"] = Strings(Lck.Skipped);
                lck["date"] = Lck.Date;
            }
            lck["routines"] = LckRoutines;
            lck["annotations"] = LckAnnotations;
            lck["concepts"] = LckConcepts;
            r["lck"] = lck;
            return Tail(r);
        }
        if (IsApiExamples)
        {
            var api = new JsonObject();
            if (ApiExamples != null)
            {
                api["dbfSha256"] = ApiExamples.DbfSha256;
                api["fptSha256"] = ApiExamples.FptSha256;
                api["deletedRecords"] = ApiExamples.Deleted;
            }
            api["records"] = ApiRecords;
            api["byDescription"] = ApiByDescription;
            api["byXname"] = ApiByXName;
            api["examples"] = ApiExamplesWritten;
            var sinTema = new JsonArray();
            foreach (var u in ApiUnmatched)
                sinTema.Add(new JsonObject { ["xname"] = u[0], ["reason"] = u[1] });
            api["unmatched"] = sinTema;
            r["apiExamples"] = api;
            return Tail(r);
        }
        if (IsHeader)
        {
            var res = new JsonObject();
            res["uri"] = ResourceUri;
            res["bytes"] = ResourceBytes;
            r["resource"] = res;
            return Tail(r);
        }
        if (IsHistory)
        {
            var hist = new JsonObject();
            // With History null, only lines, editions and relatedTopics are written, and the keys
            // that come from the parsed file are missing rather than null.
            if (History != null)
            {
                hist["fixes"] = History.Entries.Count;
                hist["titlesWithoutOk"] = History.TitlesWithoutOk;
                var sk = new JsonObject();
                sk["numberedWithoutFix"] = History.NumberedWithoutFix;
                sk["unnumbered"] = History.Unnumbered;
                hist["skipped"] = sk;
                // This is the total kept by HistoryFile, written next to its two parts. This code
                // never checks that it equals their sum.
                hist["skippedCount"] = History.Skipped;
                hist["blocks"] = History.Blocks;
                hist["firstBlock"] = History.FirstBlock;
                hist["lastBlock"] = History.LastBlock;
                hist["fileDate"] = History.FileDate;
            }
            var lines = new JsonObject();
            foreach (var kv in HistoryLines)
                lines[kv.Key] = kv.Value;
            hist["lines"] = lines;
            var eds = new JsonObject();
            foreach (var kv in HistoryEditions)
            {
                var ce = new JsonObject();
                ce["fixes"] = kv.Value[0];
                ce["functions"] = kv.Value[1];
                eds[kv.Key] = ce;
            }
            hist["editions"] = eds;
            hist["relatedTopics"] = RelatedTopics;
            r["history"] = hist;
            return Tail(r);
        }

        var topics = new JsonObject();
        topics["added"] = Added;
        topics["changed"] = Changed;
        topics["unchanged"] = Unchanged;
        topics["deleted"] = Deleted;
        r["topics"] = topics;

        var kinds = new JsonObject();
        // Ordered by count, largest first. Because the LINQ sort is stable, kinds with equal
        // counts keep the dictionary's own order.
        foreach (var kv in Kinds.OrderByDescending(x => x.Value))
            kinds[kv.Key] = kv.Value;
        r["kinds"] = kinds;

        var other = new JsonArray();
        foreach (var o in Others)
            other.Add(Topic(o));
        r["other"] = other;

        var links = new JsonObject();
        links["internal"] = Links;
        // brokenCount is written alongside the full array so that a client can read the count
        // without walking the list. The same applies to unmatchedCount in the terms and notes
        // sections.
        links["brokenCount"] = BrokenLinks.Count;
        var broken = new JsonArray();
        foreach (var l in BrokenLinks)
        {
            var lo = new JsonObject();
            lo["from"] = l.From;
            lo["to"] = l.To;
            broken.Add(lo);
        }
        links["broken"] = broken;
        r["links"] = links;

        var kw = new JsonObject();
        kw["indexPairs"] = IndexPairs;
        kw["aliases"] = AliasKeywords;
        kw["brokenCount"] = BrokenKeywords.Count;
        var brokenKw = new JsonArray();
        foreach (var b in BrokenKeywords)
        {
            var bo = new JsonObject();
            bo["keyword"] = b.Keyword;
            bo["target"] = b.Target;
            brokenKw.Add(bo);
        }
        kw["broken"] = brokenKw;
        r["keywords"] = kw;

        var err = new JsonObject();
        err["withNumber"] = Errors;
        var sinNumero = new JsonArray();
        foreach (var e in ErrorsWithoutNumber)
            sinNumero.Add(Topic(e));
        err["withoutNumber"] = sinNumero;
        var dup = new JsonArray();
        foreach (var n in DuplicateErrorNumbers)
            dup.Add(JsonValue.Create(n));
        err["duplicateNumbers"] = dup;
        r["errors"] = err;

        r["members"] = Members;
        return Tail(r);
    }

    /// <summary>The end of every report, whatever the kind: the tables and the database.</summary>
    private JsonObject Tail(JsonObject r)
    {
        var tables = new JsonObject();
        foreach (var kv in Tables)
            tables[kv.Key] = kv.Value;
        r["tables"] = tables;

        r["durationMs"] = DurationMs;
        var db = new JsonObject();
        db["path"] = DatabasePath;
        db["bytes"] = DatabaseBytes;
        r["database"] = db;
        return r;
    }

    /// <summary>
    /// A null string in the list becomes a null JSON value rather than being skipped, because
    /// JsonValue.Create(null) returns null and JsonArray accepts it.
    /// </summary>
    private static JsonArray Strings(List<string> lista)
    {
        var arr = new JsonArray();
        foreach (var s in lista)
            arr.Add(JsonValue.Create(s));
        return arr;
    }

    private static JsonObject Topic(ReportTopic x)
    {
        var o = new JsonObject();
        o["id"] = x.Id;
        o["title"] = x.Title;
        return o;
    }

    /// <summary>What it did, in a few lines, for standard output.</summary>
    public string ToText()
    {
        var lines = new StringBuilder();

        // Null properties interpolate as empty text, so an unset Status or Edition leaves gaps in
        // the line instead of throwing.
        lines.AppendLine($"{Status}: {SourcePath} -> edition {Edition}");
        lines.AppendLine($"source sha256 {Sha256}");
        lines.AppendLine($"license: {License}");

        if (IsTerms)
        {
            lines.AppendLine(
                $"vocabulary: {TermEntries} entries, {TermCount} terms, " +
                $"{TermEntries - TermsUnmatched.Count} with their topic in the edition");
            lines.AppendLine(
                $"entries whose topic does not exist ({TermsUnmatched.Count}): " +
                string.Join("; ", TermsUnmatched));
            lines.AppendLine(
                $"entries without a title that match several topics ({TermsAmbiguous.Count}): " +
                string.Join("; ", TermsAmbiguous));
            // Every kind-specific branch repeats these last two lines, rows and then database,
            // with no trailing newline after the database line. Keep the branches in step when the
            // footer changes.
            lines.AppendLine("rows: " + string.Join(", ", Tables.Select(x => x.Key + " " + x.Value)));
            var v = Vacuumed ? ", vacuumed" : "";
            lines.Append($"database {DatabasePath} ({DatabaseBytes} bytes{v}), {DurationMs} ms");
            return lines.ToString();
        }
        if (IsNotes)
        {
            lines.AppendLine(
                $"notes: {NoteCount} notes, {NoteSymbolCount} symbols, " +
                $"{NoteSymbolCount - NotesUnmatched.Count} with their topic in the edition chain");
            lines.AppendLine(
                $"symbols whose topic does not exist ({NotesUnmatched.Count}): " +
                string.Join("; ", NotesUnmatched));
            lines.AppendLine(
                $"symbols without a title that match several topics ({NotesAmbiguous.Count}): " +
                string.Join("; ", NotesAmbiguous));
            lines.AppendLine("rows: " + string.Join(", ", Tables.Select(x => x.Key + " " + x.Value)));
            var v = Vacuumed ? ", vacuumed" : "";
            lines.Append($"database {DatabasePath} ({DatabaseBytes} bytes{v}), {DurationMs} ms");
            return lines.ToString();
        }
        if (IsApiExamples)
        {
            lines.AppendLine(
                $"vfp9: {ApiRecords} records read, {ApiByDescription} matched by the " +
                $"description, {ApiByXName} by XNAME, {ApiExamplesWritten} examples written");
            // The unmatched line is printed only when there is something to list. The terms and
            // notes branches always print their lists, even when they are empty.
            if (ApiUnmatched.Count > 0)
                lines.AppendLine("unmatched: " + string.Join("; ", ApiUnmatched.Select(
                    u => $"{u[0]} ({u[1]})")));
            lines.AppendLine("rows: " + string.Join(", ", Tables.Select(x => x.Key + " " + x.Value)));
            var v = Vacuumed ? ", vacuumed" : "";
            lines.Append($"database {DatabasePath} ({DatabaseBytes} bytes{v}), {DurationMs} ms");
            return lines.ToString();
        }
        if (IsLck || IsHeader)
        {
            if (IsLck)
            {
                // When Lck is null, only the line built from the stored counts appears.
                if (Lck != null)
                    lines.AppendLine(
                        $"readme: {Lck.Sections} sections, {Lck.Items} items, " +
                        $"{Lck.Routines.Count} routines; not served: {string.Join("; ", Lck.Skipped)}");
                lines.AppendLine(
                    $"vfpa-x64: {LckRoutines} new routines, {LckAnnotations} annotations " +
                    $"of vfp9 topics, {LckConcepts} concepts");
            }
            else
                lines.AppendLine($"resource: {ResourceUri}, {ResourceBytes} bytes");
            lines.AppendLine("rows: " + string.Join(", ", Tables.Select(x => x.Key + " " + x.Value)));
            var v = Vacuumed ? ", vacuumed" : "";
            lines.Append($"database {DatabasePath} ({DatabaseBytes} bytes{v}), {DurationMs} ms");
            return lines.ToString();
        }
        if (IsHistory)
        {
            if (History != null)
            {
                var h = History;
                lines.AppendLine(
                    $"history: {h.Entries.Count} Fix lines, {h.TitlesWithoutOk} without 'ok.', " +
                    $"blocks from {h.FirstBlock} back to {h.LastBlock}, file dated {h.FileDate}");
                lines.AppendLine(
                    $"skipped: {h.NumberedWithoutFix} numbered lines without FixNNN, " +
                    $"{h.Unnumbered} lines without a number");
            }
            lines.AppendLine("lines in the database: " + string.Join(", ",
                HistoryLines.Select(x => $"{x.Key} {x.Value} Fix")));
            lines.AppendLine("editions: " + string.Join("; ",
                HistoryEditions.Select(x => $"{x.Key} {x.Value[0]} Fix, {x.Value[1]} SYS(9xxx)")));
            lines.AppendLine($"related topics of vfp9 named by a Fix title: {RelatedTopics}");
            lines.AppendLine("rows: " + string.Join(", ", Tables.Select(x => x.Key + " " + x.Value)));
            var v = Vacuumed ? ", vacuumed" : "";
            lines.Append($"database {DatabasePath} ({DatabaseBytes} bytes{v}), {DurationMs} ms");
            return lines.ToString();
        }

        lines.AppendLine(
            $"topics: {Added} added, {Changed} changed, {Unchanged} unchanged, {Deleted} deleted");
        lines.AppendLine("kinds: " + string.Join(", ",
            Kinds.OrderByDescending(x => x.Value).Select(x => $"{x.Key} {x.Value}")));
        lines.AppendLine(
            $"other ({Others.Count}): " + string.Join("; ", Others.Select(x => x.Id + " " + x.Title)));
        lines.AppendLine(
            $"links: {Links} internal, {BrokenLinks.Count} to topics that do not exist");
        // A report read back from the database has no separate alias count and no broken-keyword
        // list, so IndexPairs is presented there as the combined figure. The JSON output makes no
        // such distinction and writes aliases and broken as they stand.
        if (ReadFromDatabase)
        {
            lines.AppendLine("the source was not opened again (same .chm): the counts come from the database");
            lines.AppendLine($"keywords: {IndexPairs} (index pairs and aliases together)");
        }
        else
            lines.AppendLine(
                $"keywords: {IndexPairs} index pairs, {AliasKeywords} aliases, " +
                $"{BrokenKeywords.Count} to topics that do not exist");
        lines.AppendLine(
            $"errors: {Errors} with a number, {ErrorsWithoutNumber.Count} without one, " +
            $"{DuplicateErrorNumbers.Count} repeated numbers");
        lines.AppendLine($"members: {Members}");
        lines.AppendLine("rows: " + string.Join(", ", Tables.Select(x => x.Key + " " + x.Value)));

        var vac = Vacuumed ? ", vacuumed" : "";
        lines.Append($"database {DatabasePath} ({DatabaseBytes} bytes{vac}), {DurationMs} ms");
        return lines.ToString();
    }
}
