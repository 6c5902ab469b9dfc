/*
 * Checks how vfpdocs starts: as an MCP server over stdio when given only --db, and as a command
 * line for init-db, stats and --version. A fresh database from init-db is enough for the tool list
 * and for stats showing the four editions empty.
 */
using System.Text.Json.Nodes;
using VfpDocs;
using Xunit;

namespace Tests.VfpDocs;

// The vfpdocs start: the MCP server over stdio, and the command line.
public class StartTests
{
    static string Vfpdocs => Path.Combine(Run.Bin, "vfpdocs");

    [Fact]
    public void ServerAnswersInitializeAndListsSevenTools()
    {
        string db = Path.Combine(Run.TempDir(), "x.db");
        // The database is created first, so the server has one to open.
        Assert.Equal(0, Run.Exe(Vfpdocs, null, new[] { "init-db", "--db", db }).Code);

        var r = Run.Exe(Vfpdocs, Run.Mcp("\"method\":\"tools/list\""), new[] { "--db", db });

        Assert.Equal(0, r.Code);
        var answers = Run.Responses(r.Out);
        Assert.Equal("vfpdocs", (string)answers[1]["result"]["serverInfo"]["name"]);
        Assert.Contains("lookup", (string)answers[1]["result"]["instructions"]);
        var tools = answers[2]["result"]["tools"].AsArray().Select(t => (string)t["name"]).ToList();
        // The tool names must come in exactly this order.
        Assert.Equal(new[] { "lookup", "search", "get_topic", "get_examples", "list_members", "explain_error", "docs_info" }, tools);
    }

    [Fact]
    public void InitDbThenStatsCountsTheFourEditions()
    {
        string db = Path.Combine(Run.TempDir(), "x.db");

        var init = Run.Exe(Vfpdocs, null, new[] { "init-db", "--db", db });
        var stats = Run.Exe(Vfpdocs, null, new[] { "stats", "--db", db, "--format", "json" });

        Assert.Equal(0, init.Code);
        Assert.Equal(0, stats.Code);
        JsonNode j = JsonNode.Parse(stats.Out);
        Assert.Equal(new[] { "vfp9", "vfpa", "vfpa-x86", "vfpa-x64" }, j["editions"].AsArray().Select(e => (string)e["id"]));
        // The first edition, vfp9, has no parent, and a fresh database has no topics for it.
        Assert.Null(j["editions"][0]["parent"]);
        Assert.Equal(0, (int)j["editions"][0]["topics"]);
    }

    [Fact]
    public void VersionIsTheAssemblyVersion()
    {
        var r = Run.Exe(Vfpdocs, null, new[] { "--version" });

        Assert.Equal(0, r.Code);
        // The printed version must match DocsServer.Version() in the referenced assembly.
        Assert.Equal("vfpdocs " + DocsServer.Version(), r.Out.Trim());
    }

    [Fact]
    public void StatsWithoutADatabaseExits10()
    {
        // The path points into a new empty folder, so no database exists there.
        var r = Run.Exe(Vfpdocs, null, new[] { "stats", "--db", Path.Combine(Run.TempDir(), "none.db") });

        Assert.Equal(10, r.Code);
    }
}
