/*
 * Drives the vfpdocs command line against data files and checks the resulting databases by
 * counting rows per table and edition. It covers ingest of each source kind, with a repeat
 * detected as unchanged, and the sharing of history between the two vfpa lines. It also covers chm
 * extraction depending on PATH, refused sources, verify, and build with its report and its
 * refusals.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Tests.VfpDocs;

public class IngestTests
{
    /// <summary>
    /// Each row names a source file, its edition, the table it fills and how many rows it adds.
    /// </summary>
    [Theory]
    [InlineData("vfp9.terms.json", "vfp9", "terms", 3)]
    [InlineData("vfp9.notes.json", "vfp9", "notes", 1)]
    [InlineData("pro_ext.h", "vfp9", "resources", 1)]
    [InlineData("api/examples.dbf", "vfp9", "api_examples", 2)]
    [InlineData("history.txt", "vfpa-x86", "fixes", 3)]
    [InlineData("lck/readme.txt", "vfpa-x64", "topics", 2)]
    public void EachKindGoesIntoItsEditionAndOnceOnly(string source, string edition, string table, int rows)
    {
        string db = Docs.WithHelp();

        var first = Docs.Cli("ingest", Docs.Data(source), "--edition", edition, "--db", db);
        // The same file is ingested twice before any count, so the row check also proves the
        // second run added nothing.
        var again = Docs.Cli("ingest", Docs.Data(source), "--edition", edition, "--db", db);

        Assert.Equal(0, first.Code);
        Assert.StartsWith("ingested: ", first.Out);
        Assert.Equal(rows, Docs.Rows(db, table, edition));
        Assert.Equal(0, again.Code);
        Assert.StartsWith("unchanged: ", again.Out);
    }

    [Fact]
    public void HelpFolderGivesTopicsKeywordsErrorsAndMembers()
    {
        string db = Docs.WithHelp();

        // These counts come from the help folder alone and serve as the baseline other tests use.
        Assert.Equal(9, Docs.Rows(db, "topics", "vfp9"));
        Assert.Equal(1, Docs.Rows(db, "errors", "vfp9"));
        Assert.Equal(2, Docs.Rows(db, "members", "vfp9"));
        Assert.True(Docs.Rows(db, "keywords", "vfp9") >= 6);
    }

    [Fact]
    public void TheSameHistoryInBothLinesIsSharedByVfpa()
    {
        string db = Docs.WithHelp();

        Docs.Cli("ingest", Docs.Data("history.txt"), "--edition", "vfpa-x86", "--db", db);
        // The second line is ingested with JSON output, and its ok flag is checked.
        var r = Docs.Cli("ingest", Docs.Data("history.txt"), "--edition", "vfpa-x64", "--db", db, "--format", "json");

        Assert.True((bool)JsonNode.Parse(r.Out)["ok"]);
        // Three fixes are counted under vfpa after two ingests, so they are stored once for the
        // shared edition. The history rows are counted under vfpa-x64 itself.
        Assert.Equal(3, Docs.Rows(db, "fixes", "vfpa"));
        Assert.Equal(3, Docs.Rows(db, "history", "vfpa-x64"));
    }

    [Fact]
    public void ChmIsExtractedThroughTheSevenZipStandIn()
    {
        string db = Path.Combine(Run.TempDir(), "c.db");
        // Four levels up from the binaries folder is the stubs folder, which is put first on PATH
        // for the second run.
        string stubs = Path.GetFullPath(Path.Combine(Run.Bin, "..", "..", "..", "..", "stubs"));
        string vfpdocs = Path.Combine(Run.Bin, "vfpdocs");

        // PATH is cut down to the system folders, so the extraction tool is not found and the run
        // exits 16.
        var without = Run.Exe(vfpdocs, null, new[] { "ingest", Docs.Data("help.chm"), "--edition", "vfp9", "--db", db }, ("PATH", "/usr/bin:/bin"));
        var with = Run.Exe(vfpdocs, null, new[] { "ingest", Docs.Data("help.chm"), "--edition", "vfp9", "--db", db },
            ("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH")));

        // The database path is shared by both runs. The first run failing does not stop the second
        // from adding nine topics.
        Assert.Equal(16, without.Code);
        Assert.Equal(0, with.Code);
        Assert.Contains("topics: 9 added", with.Out);
    }

    /// <summary>
    /// A folder into an unknown edition and files into editions they do not belong to exit 18. A
    /// missing file exits 14, while a manifest and a path outside the data folder exit 15.
    /// </summary>
    [Theory]
    [InlineData("help", "vfp10", 18)]
    [InlineData("lck/readme.txt", "vfp9", 18)]
    [InlineData("history.txt", "vfp9", 18)]
    [InlineData("api/examples.dbf", "vfpa", 18)]
    [InlineData("nothere", "vfp9", 14)]
    [InlineData("manifest.json", "vfp9", 15)]
    [InlineData("../foxcli/notes.prg", "vfp9", 15)]
    public void SourcesThatCannotGoInAreRefused(string source, string edition, int code)
    {
        string db = Docs.WithHelp();

        var r = Docs.Cli("ingest", Docs.Data(source), "--edition", edition, "--db", db);

        Assert.Equal(code, r.Code);
        Assert.StartsWith("[ERROR] ", r.Err);
        // The help topics are still nine, so a refused ingest leaves the database as it was.
        Assert.Equal(9, Docs.Rows(db, "topics", "vfp9"));
    }

    [Fact]
    public void VerifyPassesWithAndWithoutAnEdition()
    {
        string db = Docs.WithHelp();

        var all = Docs.Cli("verify", "--db", db);
        var one = Docs.Cli("verify", "--db", db, "--edition", "vfp9", "--format", "json");
        // An unknown --expect value is a usage error and exits 2.
        var bad = Docs.Cli("verify", "--db", db, "--expect", "nope");

        Assert.Equal(0, all.Code);
        Assert.Contains("result: passed", all.Out);
        Assert.Equal(0, one.Code);
        Assert.True((bool)JsonNode.Parse(one.Out)["ok"]);
        Assert.Equal(2, bad.Code);
    }

    [Fact]
    public void BuildWritesTheDatabaseAndItsReport()
    {
        string outDb = Path.Combine(Run.TempDir(), "b.db");

        var r = Docs.Cli("build", Docs.Data("manifest.json"), "--out", outDb, "--without", "header");

        Assert.Equal(0, r.Code);
        Assert.Contains("verify: passed", r.Out);
        // The report is written beside the database as <name>.build.json and lists the excluded
        // kinds.
        JsonNode report = JsonNode.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(outDb), "b.build.json")));
        Assert.Equal("header", (string)report["without"][0]);
        Assert.Equal(0, Docs.Rows(outDb, "resources", "vfp9"));
        Assert.Equal(3, Docs.Rows(outDb, "terms", "vfp9"));
    }

    [Fact]
    public void BuildRefusesABadManifestAndBuildsNothing()
    {
        string outDb = Path.Combine(Run.TempDir(), "b.db");

        var chm = Docs.Cli("build", Docs.Data("manifest.json"), "--out", outDb, "--without", "chm");
        var zip = Docs.Cli("build", Docs.Data("manifest.json"), "--out", outDb, "--without", "zip");

        // Both runs target the same path, and afterwards the database file still does not exist,
        // so a refused build creates nothing.
        Assert.Equal(21, chm.Code);
        Assert.Contains("--without chm: the help file is the base of the database", chm.Err);
        Assert.Equal(2, zip.Code);
        Assert.Contains("unknown kind 'zip'", zip.Err);
        Assert.False(File.Exists(outDb));
    }
}
