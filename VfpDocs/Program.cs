// The start of vfpdocs: the command line, or the MCP server with no arguments or "--db <file>".
public static class Program
{
    public static int Main(string[] args)
    {
        return Functions.Start(args);
    }
}
