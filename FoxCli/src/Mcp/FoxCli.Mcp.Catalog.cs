/*
 * Registers one MCP tool per schema command and returns how many were registered. Each tool's
 * description falls back to its verb when blank. Commands annotated readonly also carry
 * ReadOnlyHint. Every handler forwards its verb and arguments to the shared session's queue.
 */
using System;
using FoxCli.Host;
using Nexum.Mcp.Server;

namespace FoxCli.Mcp;

public static class ToolCatalog
{

	internal static int Registrar (Nexum.Mcp.Server.McpServer oServidor, CommandSchema oSchema, Sesion oSesion)
	{
		int nCount = 0;
		string cDesc;
		foreach (CommandSpec oCmd in oSchema.Commands) {
			cDesc = oCmd.Description;
			if (String.IsNullOrWhiteSpace(cDesc)) cDesc = oCmd.Verb;
			if (oCmd.IsReadOnly) {
				oServidor.AddTool(new McpTool(
					oCmd.Verb,
					cDesc,
					Describe.InputSchema(oCmd),
					new McpToolAnnotations { ReadOnlyHint = true },
					HandlerDe(oSesion, oCmd.Verb)));
			} else {
				oServidor.AddTool(new McpTool(oCmd.Verb, cDesc, Describe.InputSchema(oCmd), HandlerDe(oSesion, oCmd.Verb)));
			}
			nCount++;
		}
		return nCount;
	}

	private static McpToolHandler HandlerDe (Sesion oSesion, string cVerbo)
	{
		// El handler solo encola: la ejecución la hace el hilo que atiende la sesión.
		return (oArgs, ct) => oSesion.Encolar(cVerbo, oArgs);
	}
}
