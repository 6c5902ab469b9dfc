/*
 * Tests CommandInvoker.Ejecutar, which takes a component type and instance, the schema, a console
 * bridge and the parsed args, and returns a Despacho carrying Ok, Code and Messages. The schema
 * comes from the notes manifest in the test data, and the component is NotesCommand. The cases
 * cover typed values, a false result, falling back to run, an error raised inside the component,
 * and Principal.Report's warning about host codes.
 */
using FoxCli.Host;
using Stubs;
using Xunit;

namespace Tests.FoxCli;

// What lies behind activation: the host's dispatch, on a stand-in for the component.
public class DispatchTests
{
    static readonly CommandSchema Schema = CommandSchema.Parse(File.ReadAllText(Path.Combine(Run.Bin, "data", "foxcli", "notes.exe.commands.txt")));

    /// <summary>
    /// A fresh component and writer on every call keep each dispatch's output and recorded bridges
    /// separate.
    /// </summary>
    static (Despacho Result, string Out, NotesCommand Component) Dispatch(params string[] argv)
    {
        Msg.Resolve("en");
        StringWriter output = new StringWriter();
        NotesCommand component = new NotesCommand();
        ConsoleBridge con = new ConsoleBridge(output, new StringWriter(), null);
        Despacho d = CommandInvoker.Ejecutar(typeof(NotesCommand), component, Schema, con, new ArgsBridge(argv, Schema));
        return (d, output.ToString(), component);
    }

    [Fact]
    public void ASignedCommandGetsItsTypedValues()
    {
        var r = Dispatch("add", "buy milk", "-p", "2", "--pinned");

        Assert.True(r.Result.Ok);
        Assert.Equal(0, r.Result.Code);
        // "[Int32 2]" shows the priority reached the component as an Int32.
        Assert.Equal("added buy milk [Int32 2] pinned", r.Out.Trim());
        // The component receives the host's bridge objects themselves.
        Assert.IsType<ConsoleBridge>(r.Component.oCon);
        Assert.IsType<ArgsBridge>(r.Component.oArgs);
    }

    [Fact]
    public void AFalseResultExits1()
    {
        var r = Dispatch("list", "--since", "2026-01-01");

        // Ok with code 1: the command ran, but it returned false.
        Assert.True(r.Result.Ok);
        Assert.Equal(1, r.Result.Code);
    }

    [Fact]
    public void AnUnsignedCommandFallsBackToRun()
    {
        var r = Dispatch("undo");

        Assert.Equal(0, r.Result.Code);
        Assert.Equal("run undo", r.Out.Trim());
    }

    [Fact]
    public void AnErrorRaisedInsideIsTheCommandsFailure()
    {
        var r = Dispatch("lock", "backup");

        Assert.False(r.Result.Ok);
        Assert.Equal(1, r.Result.Code);
        // The error text is wrapped with a prefix, and Ok becomes false.
        Assert.Equal(new[] { "error in the VFP command: the table is locked: backup" }, r.Result.Messages);
    }

    [Fact]
    public void AHostCodeReturnedByACommandIsWarnedAbout()
    {
        StringWriter err = new StringWriter();
        TextWriter old = Console.Error;
        // Console.Error is swapped out and then restored in finally, so the swap cannot leak into
        // other tests.
        Console.SetError(err);
        try {
            // A returned code of 3 equals the host's own exit code for an activation failure.
            Principal.Report("notes", new Despacho(3, "", new string[0], 3), new ConsoleBridge(new StringWriter(), err, null));
        } finally { Console.SetError(old); }

        Assert.Contains("notes: warning: the command returned 3, which is a host code (the COM component could not be activated).", err.ToString());
    }
}
