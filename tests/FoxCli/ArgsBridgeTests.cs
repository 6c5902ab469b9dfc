/*
 * Tests how ArgsBridge parses an argv against a CommandSchema built from pipe-separated lines. The
 * command must come first; its positionals, options and flags are then typed and returned in the
 * order of that command's sig line. Each fault becomes an English message, read back through
 * ErrorCount and ErrorAt. LineClaims tells which argv slots the parse took, so an undeclared
 * --format is left for OutputFormat to read.
 */
using FoxCli.Host;
using Xunit;

namespace Tests.FoxCli;

public class ArgsBridgeTests
{
    /// <summary>
    /// The commands cover distinct cases: add uses every value type (int, num, date, a red,green
    /// choice and flags), tag has a required option and a variadic last positional, odd declares
    /// the default "many" for an int, and none takes no positionals.
    /// </summary>
    static readonly CommandSchema Schema = CommandSchema.Parse(string.Join("\n",
        "cli|notes",
        "cmd|add|Add|Adds a note.",
        "pos|text|str|1|The text",
        "opt|priority|int|0|How urgent|p|1",
        "opt|weight|num|0|Weight|w",
        "opt|due|date|0|Due day",
        "opt|color|red,green|0|Color|c",
        "flg|pinned|Keep on top|P",
        "flg|quiet|Say nothing|q",
        "sig|text,priority,pinned,weight,due,color",
        "cmd|tag|Tag|Tags files.",
        "opt|name|str|1|The tag",
        "pos|files...|str|1|The files",
        "sig|name,files...",
        "cmd|odd|Odd|Bad default.",
        "opt|count|int|0|Count||many",
        "cmd|none|None|No positionals."));

    static ArgsBridge Parse(params string[] argv) { return new ArgsBridge(argv, Schema); }

    /// <summary>
    /// ErrorAt counts from 1, so the range runs from 1 to ErrorCount.
    /// </summary>
    static List<string> Errors(ArgsBridge a) { return Enumerable.Range(1, a.ErrorCount()).Select(a.ErrorAt).ToList(); }

    [Fact]
    public void SignatureValuesAreTypedAndInSignatureOrder()
    {
        // Values arrive separate, attached with =, by short name, and in a different case
        // ("GREEN").
        var a = Parse("add", "buy milk", "-p", "3", "--pinned", "--weight=2.5", "--due", "2026-09-25", "-c", "GREEN");

        Assert.False(a.HasErrors());
        Assert.True(a.IsSchemaDriven());
        Assert.Equal("add", a.MatchedCommand());
        // The order follows the sig line, not argv: priority is boxed as int 3, weight as double
        // 2.5, and the choice is normalised to "green".
        Assert.Equal(new object[] { "buy milk", 3, true, 2.5, new DateTime(2026, 9, 25), "green" }, a.SignatureValues(Schema.FindCommand("add")));
    }

    [Fact]
    public void DefaultsFlagsAndUnpassedValues()
    {
        // "ADD" still matches add. The unpassed priority takes its default 1, while the unset
        // flags and the options with no default (weight, due, color) all come back as false rather
        // than null.
        object[] v = Parse("ADD", "x").SignatureValues(Schema.FindCommand("add"));

        Assert.Equal(new object[] { "x", 1, false, false, false, false }, v);
    }

    [Fact]
    public void ShortFormsClusterAndDashDash()
    {
        // -qP sets two flags at once, -p5 attaches the value 5, and "--" ends option parsing, so
        // "-x" becomes the text positional.
        var a = Parse("add", "-qP", "-p5", "--", "-x");

        Assert.False(a.HasErrors());
        Assert.Equal(new object[] { "-x", 5, true }, a.SignatureValues(Schema.FindCommand("add")).Take(3));
    }

    [Fact]
    public void LastPositionalWithDotsTakesTheRest()
    {
        // --name takes the next token even though it starts with dashes, and files... gathers
        // every remaining token into a string[].
        var a = Parse("tag", "--name", "--odd", "a", "b", "c");

        Assert.False(a.HasErrors());
        Assert.Equal(new object[] { "--odd", new[] { "a", "b", "c" } }, a.SignatureValues(Schema.FindCommand("tag")));
        // The variadic positional still needs at least one value.
        Assert.Contains("missing positional arguments for 'tag'", Errors(Parse("tag", "--name", "n")));
    }

    [Fact]
    public void UndeclaredFormatIsLeftToTheHost()
    {
        // --format is declared nowhere in the schema, yet it raises no error.
        var a = Parse("add", "--format", "json", "x");

        Assert.False(a.HasErrors());
        // LineClaims indexes argv from 0: slots 1 and 2 (--format json) are unclaimed, and slot 3
        // ("x") is the text.
        Assert.False(a.LineClaims(1));
        Assert.False(a.LineClaims(2));
        Assert.True(a.LineClaims(3));
        // OutputFormat.Values reads only the slots the bridge left unclaimed.
        Assert.Equal(new List<string> { "json" }, OutputFormat.Values(new[] { "add", "--format", "json", "x" }, a));
        // A value that looks like --format is the option's, not the host's.
        var b = Parse("tag", "--name", "--format", "f");
        // Here slot 2 is --name's value, so the host finds no --format.
        Assert.True(b.LineClaims(2));
        Assert.Empty(OutputFormat.Values(new[] { "tag", "--name", "--format", "f" }, b));
    }

    [Theory]
    [InlineData(new[] { "--", "add" }, "'--' cannot come before the command")]
    [InlineData(new[] { "--add", "x" }, "commands take no dashes: '--add' is the command 'add' (notes add ...)")]
    [InlineData(new[] { "-v", "add" }, "missing command: the line starts with '-v', and options go after the command (notes <command> -v ...)")]
    [InlineData(new[] { "remove" }, "unknown command 'remove'")]
    public void TheCommandComesFirst(string[] argv, string error)
    {
        var a = Parse(argv);

        // Each of these lines fails before a command is matched, so there is exactly one error and
        // the parse is not schema-driven.
        Assert.Equal(new List<string> { error }, Errors(a));
        Assert.False(a.IsSchemaDriven());
    }

    [Theory]
    [InlineData(new[] { "add", "x", "--prio", "2" }, "unknown option '--prio'. Did you mean '--priority'?")]
    [InlineData(new[] { "add", "x", "--colour=red" }, "unknown option '--colour'. Did you mean '--color'?")]
    [InlineData(new[] { "add", "x", "--zzz" }, "unknown option '--zzz'")]
    [InlineData(new[] { "add", "x", "--pinned=yes" }, "'--pinned' is a flag and takes no value ('--pinned=yes')")]
    [InlineData(new[] { "add", "x", "--priority" }, "option '--priority' needs a value")]
    [InlineData(new[] { "add", "x", "-qz" }, "unknown option '-z' (in '-qz')")]
    [InlineData(new[] { "add", "x", "-p" }, "option '-p' needs a value")]
    [InlineData(new[] { "add", "x", "-p", "two" }, "'-p two' is not an integer")]
    [InlineData(new[] { "add", "x", "--weight", "1,5" }, "'--weight 1,5' is not a number")]
    [InlineData(new[] { "add", "x", "--due", "2026/09/25" }, "'--due 2026/09/25' is not a date: write it YYYY-MM-DD (2026-09-25), or with a time YYYY-MM-DDTHH:MM:SS. Try 2026-09-25")]
    [InlineData(new[] { "add", "x", "--due", "soon" }, "'--due soon' is not a date: write it YYYY-MM-DD (2026-09-25), or with a time YYYY-MM-DDTHH:MM:SS")]
    [InlineData(new[] { "add", "x", "-c", "blue" }, "'-c blue' is not valid. Values: red, green")]
    [InlineData(new[] { "tag", "f" }, "missing required option '--name'")]
    [InlineData(new[] { "add" }, "missing positional arguments for 'add'")]
    [InlineData(new[] { "add", "x", "y" }, "extra argument 2: 'y' (add takes 1 positional)")]
    [InlineData(new[] { "none", "a", "b" }, "extra arguments 1-2: 'a', 'b' (none takes none)")]
    [InlineData(new[] { "odd" }, "the default value of 'count' is not valid: '--count many' is not an integer")]
    public void EachFaultIsReported(string[] argv, string error)
    {
        // Msg.Resolve sets the message language before parsing, because every expected text is
        // English.
        Msg.Resolve("en");

        // The check uses Contains, so a line may raise more errors than the one asserted. Near
        // misses get a suggestion (--prio gives --priority, --colour gives --color), while --zzz
        // gets none.
        Assert.Contains(error, Errors(Parse(argv)));
    }

    [Fact]
    public void EmptySchemaLeavesTheLineToRun()
    {
        // A schema with no commands leaves every slot unclaimed and reports nothing.
        var a = new ArgsBridge(new[] { "anything", "--at", "all" }, new CommandSchema());

        Assert.False(a.HasErrors());
        Assert.False(a.IsSchemaDriven());
        Assert.False(a.LineClaims(0));
    }
}
