/*
 * Starts a built program the way a user would, with redirected pipes, extra arguments and
 * environment entries, and returns its exit code with both captured streams. Mcp builds the stdin
 * script for an MCP session and Responses turns the server's stdout back into replies keyed by id,
 * so tests call Mcp, then Exe, then Responses. TempDir gives each test its own empty folder under
 * the system temp path.
 */
using System.Diagnostics;

namespace Tests;

// Runs one of the built programs as a user would, and collects what it wrote.
public static class Run
{
    /// <summary>
    /// The folder of the test assembly, where the tested programs are expected to sit.
    /// </summary>
    public static string Bin => AppContext.BaseDirectory;

    /// <summary>
    /// env entries are set on top of the inherited environment, so a given key such as PATH
    /// replaces the inherited value. The child runs in the folder of its own file.
    /// </summary>
    public static (int Code, string Out, string Err) Exe(string file, string stdin, string[] args, params (string, string)[] env)
    {
        ProcessStartInfo psi = new ProcessStartInfo(file) {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(file) };
        foreach (string a in args) psi.ArgumentList.Add(a);
        foreach ((string k, string v) in env) psi.Environment[k] = v;
        using Process p = Process.Start(psi);
        // Both output streams are drained asynchronously before stdin is written. Otherwise a
        // child that fills a pipe buffer would block while the test blocks writing to it.
        Task<string> err = p.StandardError.ReadToEndAsync();
        Task<string> output = p.StandardOutput.ReadToEndAsync();
        if (stdin != null) p.StandardInput.Write(stdin);
        // Closing stdin, even when nothing was written, gives the child end of input, which is
        // what lets an stdio server finish.
        p.StandardInput.Close();
        // After 60 seconds the whole process tree is killed and the test fails with a timeout
        // instead of hanging.
        if (!p.WaitForExit(60000)) { p.Kill(true); throw new TimeoutException(file + " did not end"); }
        return (p.ExitCode, output.Result, err.Result);
    }

    // One JSON-RPC message a line: initialize, initialized, then the requests given, numbered from 2.
    public static string Mcp(params string[] requests)
    {
        // The initialize request is sent with a fixed protocol version and client info, and is
        // followed by the initialized notification, which has no id.
        var lines = new List<string> {
            "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-06-18\",\"capabilities\":{},\"clientInfo\":{\"name\":\"tests\",\"version\":\"1\"}}}",
            "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}" };
        for (int i = 0; i < requests.Length; i++)
            lines.Add("{\"jsonrpc\":\"2.0\",\"id\":" + (i + 2) + "," + requests[i] + "}");
        // The trailing newline ends the last message too.
        return string.Join("\n", lines) + "\n";
    }

    // The responses by id.
    public static Dictionary<int, System.Text.Json.Nodes.JsonNode> Responses(string stdout)
    {
        var r = new Dictionary<int, System.Text.Json.Nodes.JsonNode>();
        foreach (string line in stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries)) {
            var n = System.Text.Json.Nodes.JsonNode.Parse(line);
            // Lines whose id is absent or JSON null, such as notifications, are skipped. If an id
            // repeats, the later line wins.
            if (n["id"] != null) r[(int)n["id"]] = n;
        }
        return r;
    }

    public static string TempDir()
    {
        // A GUID in N format makes the folder unique per call. Nothing here deletes it.
        string d = Path.Combine(Path.GetTempPath(), "foxdocs-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }
}
