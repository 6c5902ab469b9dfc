/*
 * Tests the FoxCli.Mcp server for the mcpnotes command on its own, through its stdin and stdout.
 * Each test pipes a scripted JSON-RPC session into one fresh process and reads the replies by id.
 * Id 1 is always initialize and the caller's requests start at id 2. The tests check the server
 * info, the tool list with its schema and annotations, how a tools/call reports bad and failing
 * input, and the exit codes when the command cannot be found.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Tests.FoxCli;

// FoxCli.Mcp run as <cli>.mcp beside <cli>.exe.commands.txt, answering on stdio.
public class McpTests
{
    const string Evaluation = "Built with FoxCli MCP (evaluation) - vendor.example/foxcli-mcp";
    static readonly string Server = Tool.Mcp("mcpnotes");
    /// <summary>
    /// Forces English messages, so the asserted wording does not depend on the machine's language.
    /// </summary>
    static readonly (string, string) English = ("FOXCLI_LANG", "en");

    /// <summary>
    /// Runs one whole session with no arguments and requires exit code 0. The result maps each id
    /// to its response: a[1] is initialize, and a[2] onward answer the given requests in order.
    /// </summary>
    static Dictionary<int, JsonNode> Ask(params string[] requests)
    {
        var r = Run.Exe(Server, Run.Mcp(requests), new string[0], English);
        Assert.Equal(0, r.Code);
        return Run.Responses(r.Out);
    }

    /// <summary>
    /// Joins every content item's text with newlines, so StartsWith and Contains can check messages
    /// that span items.
    /// </summary>
    static string Texts(JsonNode result) { return string.Join("\n", result["content"].AsArray().Select(c => (string)c["text"])); }

    [Fact]
    public void InitializeAndToolsList()
    {
        var a = Ask("\"method\":\"tools/list\"");

        JsonNode init = a[1]["result"];
        Assert.Equal("mcpnotes", (string)init["serverInfo"]["name"]);
        Assert.Equal("1.2.0", (string)init["serverInfo"]["version"]);
        // The instructions are the command's description, a blank line, and then the Evaluation
        // line.
        Assert.Equal("Keeps short notes in a table.\n\n" + Evaluation, (string)init["instructions"]);
        JsonArray tools = a[2]["result"]["tools"].AsArray();
        Assert.Equal(new[] { "add", "list", "lock" }, tools.Select(t => (string)t["name"]));
        Assert.Equal("integer", (string)tools[0]["inputSchema"]["properties"]["priority"]["type"]);
        // The add tool has no annotations at all, while list carries readOnlyHint, so annotations
        // are emitted per tool only where set.
        Assert.Null(tools[0]["annotations"]);
        Assert.True((bool)tools[1]["annotations"]["readOnlyHint"]);
    }

    [Fact]
    public void ToolsCallAnswers()
    {
        var a = Ask(
            "\"method\":\"tools/call\",\"params\":{\"name\":\"add\",\"arguments\":{\"text\":\"milk\",\"priority\":\"high\"}}",
            "\"method\":\"tools/call\",\"params\":{\"name\":\"add\",\"arguments\":{\"text\":\"milk\",\"priority\":2}}");

        // Id 2 passes "high" for the integer priority. It fails argument checking and the error
        // echoes the value in option form, followed by the usage text.
        JsonNode bad = a[2]["result"];
        Assert.True((bool)bad["isError"]);
        Assert.StartsWith("mcpnotes: '--priority high' is not an integer\n", Texts(bad));
        Assert.Contains("Usage: mcpnotes add <text>", Texts(bad));
        // Id 3 passes the argument check, but the call itself fails on the missing COM component,
        // so isError is still true.
        JsonNode valid = a[3]["result"];
        Assert.True((bool)valid["isError"]);
        Assert.Contains("mcpnotes: COM component 'mcpnotes.McpnotesCommand' not found", Texts(valid));
        // The Evaluation line is the last content item on both failure paths.
        Assert.Equal(Evaluation, (string)bad["content"].AsArray().Last()["text"]);
        Assert.Equal(Evaluation, (string)valid["content"].AsArray().Last()["text"]);
    }

    [Fact]
    public void NoManifestExits3AndAPathExits2()
    {
        // Empty stdin, so only the startup check on FOXCLI_MCP_CLI decides the exit code.
        var missing = Run.Exe(Server, "", new string[0], English, ("FOXCLI_MCP_CLI", "nosuchcli"));
        var path = Run.Exe(Server, "", new string[0], English, ("FOXCLI_MCP_CLI", "../x"));

        Assert.Equal(3, missing.Code);
        Assert.Contains("cannot find the command manifest of 'nosuchcli'", missing.Err);
        // For the path-like name only the code is checked, not the message.
        Assert.Equal(2, path.Code);
    }
}
