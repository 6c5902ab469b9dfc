namespace Tests.FoxCli;

// A tool as a user sets it up: the notes.prg of tests/data compiled by the host's --schema into
// <cli>.exe.commands.txt, and the host and MCP programs copied under that CLI's name.
public static class Tool
{
    static readonly object Lock = new object();

    public static string Host(string cli) { return Setup(cli, "FoxCli.Host", cli); }

    public static string Mcp(string cli) { return Setup(cli, "FoxCli.Mcp", cli + ".mcp"); }

    static string Setup(string cli, string program, string name)
    {
        lock (Lock) {
            string exe = Path.Combine(Run.Bin, name);
            File.Copy(Path.Combine(Run.Bin, program), exe, true);
            string dir = Run.TempDir();
            string prg = Path.Combine(dir, "notes.prg");
            File.Copy(Path.Combine(Run.Bin, "data", "foxcli", "notes.prg"), prg);
            var r = Run.Exe(Path.Combine(Run.Bin, "FoxCli.Host"), null, new[] { "--schema", prg, cli, "1.2.0" });
            if (r.Code != 0) throw new InvalidOperationException(r.Err);
            File.Copy(Path.Combine(dir, cli + ".exe.commands.txt"), Path.Combine(Run.Bin, cli + ".exe.commands.txt"), true);
            return exe;
        }
    }
}
