/*
 * Runs the host as its own process, copied under the name hostnotes with its manifest, with
 * FOXCLI_LANG set to en. Each test checks the exit code and the stdout and stderr text. Help and
 * --version exit 0. A bad line exits 2 before any activation, and a valid line with no component
 * exits 3. --schema, --manifest and --seal work on files and report their own faults under a
 * foxcli prefix.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Tests.FoxCli;

// The host started under a CLI's name, as a user runs it.
public class HostTests
{
    /// <summary>
    /// The evaluation line goes to stderr after the help text and forms the third line of
    /// --version.
    /// </summary>
    const string Evaluation = "Built with FoxCli (evaluation) - vendor.example/foxcli";
    /// <summary>
    /// A static readonly field, so the copy and schema compile happen once for the class.
    /// </summary>
    static readonly string Notes = Tool.Host("hostnotes");
    static readonly (string, string) English = ("FOXCLI_LANG", "en");

    static (int Code, string Out, string Err) Host(params string[] args) { return Run.Exe(Notes, null, args, English); }

    [Fact]
    public void HelpListsTheCommandsAndDescribe()
    {
        var r = Host();

        Assert.Equal(0, r.Code);
        Assert.Contains("  add           Adds a note.", r.Out);
        Assert.Contains("  describe      Dumps the command schema as JSON (for agents)", r.Out);
        Assert.Equal(Evaluation, r.Err.Trim());
        // "/?" prints the same help as no arguments at all.
        Assert.Equal(r.Out, Host("/?").Out);
    }

    [Fact]
    public void CommandHelpComesBeforeTheLineIsChecked()
    {
        // --help wins even though --bogus would otherwise fail the line.
        var r = Host("add", "--bogus", "--help");

        Assert.Equal(0, r.Code);
        Assert.Contains("Usage: hostnotes add <text>", r.Out);
        Assert.Contains("-p, --priority <int>", r.Out);
    }

    [Fact]
    public void DescribeDumpsTheSchema()
    {
        var r = Host("describe");

        JsonNode j = JsonNode.Parse(r.Out);
        Assert.Equal("hostnotes", (string)j["cli"]);
        Assert.Equal("1.2.0", (string)j["version"]);
        // describe appears in the help text but not among the schema's commands. Index 1 is list,
        // which carries the readonly annotation.
        Assert.Equal(new[] { "add", "list", "lock" }, j["commands"].AsArray().Select(c => (string)c["name"]));
        Assert.True((bool)j["commands"][1]["x-foxcli"]["readonly"]);
    }

    [Fact]
    public void VersionGivesTheCliTheHostAndTheSeal()
    {
        var r = Host("--version");

        // Lines are split on \n and trimmed so that \r\n endings still match.
        Assert.Equal(new[] { "hostnotes 1.2.0", "FoxCli 2026-10-02", Evaluation }, r.Out.Trim().Split('\n').Select(l => l.TrimEnd()));
    }

    [Fact]
    public void BadCommandLineExits2AndRunsNothing()
    {
        var r = Host("add", "milk", "-p", "high");

        Assert.Equal(2, r.Code);
        Assert.Contains("hostnotes: '-p high' is not an integer", r.Err);
        // No COM text shows that the line was rejected before any activation.
        Assert.DoesNotContain("COM", r.Err);
    }

    [Theory]
    [InlineData("--format", 2, "hostnotes: option '--format' needs a value")]
    [InlineData("--format=xml", 2, "hostnotes: --format 'xml' is not valid. Values: json, table, plain")]
    [InlineData("--format=json", 3, "hostnotes: COM component 'hostnotes.HostnotesCommand' not found")]
    public void FormatIsTheHostsOption(string format, int code, string error)
    {
        // --format=json passes validation and then fails activation with 3, which shows that the
        // line is checked before activation.
        var r = Host("add", "milk", format);

        Assert.Equal(code, r.Code);
        Assert.Contains(error, r.Err);
    }

    [Fact]
    public void AValidLineWithNoComponentExits3()
    {
        var r = Host("list", "--since", "2026-01-01");

        Assert.Equal(3, r.Code);
        Assert.Contains("hostnotes: COM component 'hostnotes.HostnotesCommand' not found", r.Err);
    }

    [Fact]
    public void SchemaWritesTheManifestFromTheSource()
    {
        string dir = Run.TempDir();
        string prg = Path.Combine(dir, "mine.prg");
        File.Copy(Path.Combine(Run.Bin, "data", "foxcli", "notes.prg"), prg);

        // With only the source given, the manifest is named after the source (mine) and written
        // beside it, with CRLF line endings.
        var r = Run.Exe(Notes, null, new[] { "--schema", prg }, English);

        Assert.Equal(0, r.Code);
        string manifest = File.ReadAllText(Path.Combine(dir, "mine.exe.commands.txt"));
        Assert.Contains("cli|mine\r\n", manifest);
        Assert.Contains("opt|priority|int|0|How urgent it is|p|1\r\n", manifest);
        Assert.Contains("ann|list|readonly\r\n", manifest);
    }

    [Fact]
    public void SchemaFaults()
    {
        string dir = Run.TempDir();
        string prg = Path.Combine(dir, "empty.prg");
        File.WriteAllText(prg, "PROCEDURE x\nENDPROC\n");

        var missing = Run.Exe(Notes, null, new[] { "--schema", Path.Combine(dir, "none.prg") }, English);
        var empty = Run.Exe(Notes, null, new[] { "--schema", prg }, English);

        // A missing source exits 2, while a source with no HELP clause exits 1.
        Assert.Equal(2, missing.Code);
        Assert.Contains("foxcli: the source '", missing.Err);
        Assert.Equal(1, empty.Code);
        Assert.Contains("has no HELP clause", empty.Err);
    }

    [Fact]
    public void ManifestWithoutATypeLibraryFails()
    {
        string dll = Path.Combine(Run.TempDir(), "notes.dll");
        File.WriteAllText(dll, "no type library");

        var r = Run.Exe(Notes, null, new[] { "--manifest", dll }, English);

        // A file that is not a type library exits 4.
        Assert.Equal(4, r.Code);
        Assert.Contains("foxcli: could not read the type library", r.Err);
    }

    [Fact]
    public void SealIsRefusedWithTheReason()
    {
        string lic = Run.TempDir();
        File.WriteAllText(Path.Combine(lic, "foxcli.lic"), "any licence");
        File.WriteAllText(Path.Combine(lic, "foxcli.seal"), "any seal");
        string manifest = Path.Combine(Run.TempDir(), "x.exe.commands.txt");
        File.WriteAllText(manifest, "cli|x\r\n");

        var r = Run.Exe(Notes, null, new[] { "--seal", manifest, lic }, English);

        // A refused licence exits 1 and leaves the manifest without a sel| line, yet stdout still
        // prints the mcpholder line.
        Assert.Equal(1, r.Code);
        Assert.Contains(lic + ": the license is not valid: ", r.Err);
        Assert.DoesNotContain("sel|", File.ReadAllText(manifest));
        Assert.Contains("mcpholder|\n", r.Out.Replace("\r", ""));
    }
}
