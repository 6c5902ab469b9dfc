/*
 * Chooses how the program runs. Exactly two arguments of the form --db <path> start the MCP server
 * on that path, and no arguments start it with a null path. Any other arguments go to Cli.Run. The
 * server serves standard input and output until it ends or Ctrl+C cancels it.
 */
using VfpDocs;
using Nexum.Mcp.Server;

public static class Functions
{
    public static int Start(string[] args)
    {
        string? path = null;
        if (args != null && args.Length == 2 &&
            string.Equals(args[0], "--db", StringComparison.OrdinalIgnoreCase))
        {
            path = args[1];
        }
        else if (args != null && args.Length > 0)
        {
            Cli cli = new Cli(Console.Out, Console.Error, AppContext.BaseDirectory);
            return cli.Run(args);
        }

        WarningsLogger logger = new WarningsLogger(new StderrLoggerProvider().CreateLogger("vfpdocs"));
        McpServer server = DocsServer.Build(logger, DocsQuery.Locate(path, AppContext.BaseDirectory));
        CancellationTokenSource cts = new CancellationTokenSource();
        // Ctrl+C cancels the token instead of killing the process.
        Console.CancelKeyPress += (emisor, ev) => Cancelar(cts, ev);

        // A cancelled run returns Cli.Ok; any other exception returns Cli.Internal.
        int result = Cli.Ok;
        try
        {
            StdioTransport transport = new StdioTransport(server, logger);
            transport.RunAsync(cts.Token).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[VFPDOCS] the server stopped: " + ex.Message);
            result = Cli.Internal;
        }

        return result;
    }

    public static void Cancelar(CancellationTokenSource cts, ConsoleCancelEventArgs ev)
    {
        // Setting Cancel keeps the runtime from terminating the process, so RunAsync can see the
        // token and return.
        ev.Cancel = true;
        cts.Cancel();
    }
}
