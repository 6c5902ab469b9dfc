namespace FoxCli.Mcp;

// El arranque del servidor MCP: corre como <cli>.mcp, o con FOXCLI_MCP_CLI=<cli>.
public static class Arranque
{
	[System.STAThread]
	public static int Main (string[] args)
	{
		return Program.Start(args);
	}
}
