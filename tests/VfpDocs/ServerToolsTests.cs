/*
 * Builds a database from the whole manifest once, then runs a single MCP session that calls every
 * vfpdocs tool on good and bad input and ends with resources/list and resources/read. Each test
 * reads its replies from that shared session by id. A tool's answer is JSON inside the first
 * content text, carrying ok, tool, data or error.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Tests.VfpDocs;

// The server on a database built from every hand-made source: each tool on good and bad input.
public class ServerToolsTests
{
    /// <summary>
    /// Lazy makes the build and the session run once for all tests in the class. If the build
    /// fails, every test that reads Session fails with it.
    /// </summary>
    static readonly Lazy<Dictionary<int, JsonNode>> Session = new Lazy<Dictionary<int, JsonNode>>(() => {
        string db = Path.Combine(Run.TempDir(), "v.db");
        var built = Docs.Cli("build", Docs.Data("manifest.json"), "--out", db);
        Assert.Equal(0, built.Code);
        // The calls come in name and arguments pairs, good then bad. They become ids 2 to 14:
        // lookup 2 and 3, search 4 and 5, and so on up to docs_info at 14.
        string[] calls = {
            "lookup", "{\"name\":\"abs()\"}", "lookup", "{\"name\":\"abs\",\"edition\":\"vfp10\"}",
            "search", "{\"query\":\"absolute value\"}", "search", "{\"query\":\"\"}",
            "get_topic", "{\"id\":\"abs\",\"sections\":[\"example\"]}", "get_topic", "{\"id\":\"nosuch\"}",
            "get_examples", "{\"name_or_query\":\"ABS\"}", "get_examples", "{}",
            "list_members", "{\"class\":\"Form\"}", "list_members", "{\"class\":\"Nope\"}",
            "explain_error", "{\"number_or_text\":1}", "explain_error", "{\"number_or_text\":9999}",
            "docs_info", "{}" };
        var requests = new List<string>();
        for (int i = 0; i < calls.Length; i += 2)
            requests.Add("\"method\":\"tools/call\",\"params\":{\"name\":\"" + calls[i] + "\",\"arguments\":" + calls[i + 1] + "}");
        // These two requests get ids 15 and 16.
        requests.Add("\"method\":\"resources/list\"");
        requests.Add("\"method\":\"resources/read\",\"params\":{\"uri\":\"vfpdocs://pro_ext.h/vfp9\"}");
        var r = Run.Exe(Path.Combine(Run.Bin, "vfpdocs"), Run.Mcp(requests.ToArray()), new[] { "--db", db });
        Assert.Equal(0, r.Code);
        return Run.Responses(r.Out);
    });

    /// <summary>
    /// Parses the JSON that a tool answer carries in its first text item.
    /// </summary>
    static JsonNode Answer(int id) { return JsonNode.Parse((string)Session.Value[id]["result"]["content"][0]["text"]); }

    [Theory]
    [InlineData(2, "lookup", "unknown_edition")]
    [InlineData(4, "search", "bad_argument")]
    [InlineData(6, "get_topic", "not_found")]
    [InlineData(8, "get_examples", "bad_argument")]
    [InlineData(10, "list_members", "not_found")]
    [InlineData(12, "explain_error", "not_found")]
    public void EachToolAnswersGoodAndBadInput(int good, string tool, string error)
    {
        // The good call has an even id and its bad partner the next one. For example, search at 4
        // answers and an empty query at 5 gives bad_argument.
        JsonNode ok = Answer(good), bad = Answer(good + 1);

        Assert.True((bool)ok["ok"]);
        Assert.Equal(tool, (string)ok["tool"]);
        Assert.False((bool)bad["ok"]);
        Assert.Equal(error, (string)bad["error"]);
        Assert.True((bool)Session.Value[good + 1]["result"]["isError"]);
    }

    [Fact]
    public void AnswersCarryWhatTheSourcesSay()
    {
        // The lookup of "abs()" resolves to the topic id "abs".
        Assert.Equal("abs", (string)Answer(2)["data"]["id"]);
        Assert.Contains("IF -1<0", Answer(6)["data"]["markdown"].ToJsonString().Replace("\\u003C", "<"));
        Assert.Equal("caption_property", (string)Answer(10)["data"]["properties"]["Caption"]);
        Assert.Equal("File does not exist", (string)Answer(12)["data"]["message"]);
        Assert.Equal(new[] { "vfp9", "vfpa", "vfpa-x86", "vfpa-x64" }, Answer(14)["data"]["editions"].AsArray().Select(e => (string)e["id"]));
    }

    [Fact]
    public void DocsInfoWithoutADatabaseSaysSo()
    {
        string none = Path.Combine(Run.TempDir(), "none.db");

        var r = Run.Exe(Path.Combine(Run.Bin, "vfpdocs"), Run.Mcp("\"method\":\"tools/call\",\"params\":{\"name\":\"docs_info\",\"arguments\":{}}"), new[] { "--db", none });

        // The server answers docs_info with no_database instead of failing, and it does not create
        // the missing file.
        JsonNode answer = JsonNode.Parse((string)Run.Responses(r.Out)[2]["result"]["content"][0]["text"]);
        Assert.False((bool)answer["ok"]);
        Assert.Equal("no_database", (string)answer["error"]);
        Assert.False(File.Exists(none));
    }

    [Fact]
    public void ResourcesServeTheIngestedHeader()
    {
        JsonNode list = Session.Value[15]["result"]["resources"][0];
        JsonNode read = Session.Value[16]["result"]["contents"][0];

        Assert.Equal("vfpdocs://pro_ext.h/vfp9", (string)list["uri"]);
        // The resource text must equal the ingested header file exactly.
        Assert.Equal(File.ReadAllText(Docs.Data("pro_ext.h")), (string)read["text"]);
    }
}
