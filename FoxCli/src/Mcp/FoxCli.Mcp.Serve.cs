using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using FoxCli.Host;
using Nexum.Mcp.Server;

// foxcli-mcp: servidor MCP sobre stdio delante de un <cli>.exe.commands.txt.
//
// Cada comando del manifiesto se ofrece como herramienta. Las llamadas se encolan
// y se atienden de a una en el hilo principal, que es donde se carga la CLI.

namespace FoxCli.Mcp;

public static class Program
{
	private const int EXIT_OK = 0;
	private const int EXIT_USAGE = 2;
	private const int EXIT_NO_COMPONENT = 3;
	private const int EXIT_HOST_ERROR = 4;
	private const int EXIT_CANCELLED = 130;

	// La sesión de la que cuelgan las herramientas; la necesita AlCancelar.
	private static Sesion _oSesion;
	// Sufijo del MCP: <cli><SUFIJO>.exe. Se le quita al nombre del exe para dar
	// con la CLI de la que cuelga.
	private const string SUFIJO = ".mcp";

	/// <summary>
	/// STA thread: calls run on this thread, which is where the CLI object is created and used.
	/// </summary>
	[STAThread]
	public static int Start (string[] args)
	{
		// Any escaped exception becomes exit code 4 with the full text on stderr, since stdout
		// belongs to the protocol.
		try { return Servir(); }
		catch (Exception oEx) {
			Console.Error.WriteLine(Msg.T("mcp_internal", oEx.ToString()));
			return EXIT_HOST_ERROR;
		}
	}

	private static int Servir ()
	{
		// Runs before anything loads the CLI so no loader dialog can block an unattended server.
		Compartido.SinDialogosDelCargador();

		if (Environment.GetEnvironmentVariable("FOXCLI_MCP_TRACE") == "1") {
			// A stderr: stdout es del JSON-RPC.
			Console.Error.WriteLine("foxcli-mcp: hilo principal " + Thread.CurrentThread.ManagedThreadId.ToString()
				+ " (" + Thread.CurrentThread.GetApartmentState().ToString() + ")");
		}

		string cExePath = Environment.ProcessPath;
		string cDir = System.IO.Path.GetDirectoryName(cExePath);

		// Qué CLI sirve este MCP. Se decide por el nombre del exe; FOXCLI_MCP_CLI
		// lo fuerza. Una ruta en ese nombre no se acepta.
		string cCli = Environment.GetEnvironmentVariable("FOXCLI_MCP_CLI");
		// Example: an exe named "tool.mcp.exe" serves the CLI "tool" and reads
		// "tool.exe.commands.txt" from its own folder.
		if (String.IsNullOrWhiteSpace(cCli)) {
			cCli = CliDelExe(cExePath);
		} else if (cCli.IndexOfAny(new char[] { '\\', '/', ':' }) >= 0) {
			Console.Error.WriteLine(Msg.T("mcp_cli_path", cCli));
			return EXIT_USAGE;
		}
		string cManifest = System.IO.Path.Combine(cDir, cCli + ".exe.commands.txt");
		if (!System.IO.File.Exists(cManifest)) {
			Console.Error.WriteLine(Msg.T("mcp_no_manifest", cCli, cManifest));
			Console.Error.WriteLine(Msg.T("mcp_exe_name"));
			return EXIT_NO_COMPONENT;
		}
		CommandSchema oSchema = CommandSchema.Load(cManifest);
		// A manifest with no commands is treated like a missing one: exit 3, nothing served.
		if (oSchema.IsEmpty) {
			Console.Error.WriteLine(Msg.T("mcp_no_commands", cManifest));
			return EXIT_NO_COMPONENT;
		}
		// El idioma antes que la primera respuesta.
		Msg.Resolve(oSchema.Lang);

		// Sello: sin sello es la evaluación y tiene que decirlo.
		string cMcpSeal = SealCheck.LicensedTo(oSchema.McpSeal, "FoxCliMcp.Seal");
		string cAviso = "";
		// Without a seal the notice goes to stderr now and, below, into the instructions and every
		// tool result.
		if (String.IsNullOrEmpty(cMcpSeal)) {
			cAviso = Msg.T("mcp_seal_evaluation");
			Console.Error.WriteLine(cAviso);
		}
		if (Environment.GetEnvironmentVariable("FOXCLI_MCP_TRACE") == "1")
			Console.Error.WriteLine("foxcli-mcp: " + (String.IsNullOrEmpty(cMcpSeal) ? "sin sello: evaluación" : "sellado para " + cMcpSeal));

		// The manifest file name is kept apart from the display name, which the manifest may
		// override.
		string cManifestName = cCli;
		if (!String.IsNullOrEmpty(oSchema.CliName)) cCli = oSchema.CliName;
		Nexum.Mcp.Server.McpServerInfo oInfo = new Nexum.Mcp.Server.McpServerInfo(cCli);
		if (!String.IsNullOrWhiteSpace(oSchema.CliVersion)) oInfo.Version = oSchema.CliVersion;
		if (oSchema.Summary().Length > 0) oInfo.Instructions = oSchema.Summary();
		// The notice is appended after any summary, separated by a blank line.
		if (cAviso.Length > 0) oInfo.Instructions = String.IsNullOrEmpty(oInfo.Instructions) ? cAviso : oInfo.Instructions + "\n\n" + cAviso;

		// El logger va a stderr: stdout es del JSON-RPC y nada más debe ir ahí.
		Microsoft.Extensions.Logging.ILogger oLog = new Nexum.Mcp.Server.StderrLoggerProvider().CreateLogger(cCli + SUFIJO);
		Nexum.Mcp.Server.McpServer oServidor = new Nexum.Mcp.Server.McpServer(oInfo, oLog);

		bool lTrace = Environment.GetEnvironmentVariable("FOXCLI_MCP_TRACE") == "1";
		Sesion oSesion = new Sesion(oSchema, cManifestName, cExePath, lTrace, cAviso);
		// Stored before hooking Ctrl+C so the handler can reach the session.
		_oSesion = oSesion;
		Console.CancelKeyPress += AlCancelar;

		int nCount = ToolCatalog.Registrar(oServidor, oSchema, oSesion);

		Console.Error.WriteLine(Msg.T("mcp_serving", cCli, oServidor.Version(), nCount));

		// The transport runs on other threads; this thread stays inside Atender until the queue
		// closes.
		Task tTransporte = new Nexum.Mcp.Server.StdioTransport(oServidor, oLog).RunAsync(CancellationToken.None);
		oSesion.Atender(tTransporte);
		// Released here, on the thread that created the CLI object.
		oSesion.Liberar();
		// On cancellation the transport task is not awaited, so exit 130 is returned without
		// waiting on it.
		if (oSesion.Cancelada) return EXIT_CANCELLED;
		tTransporte.GetAwaiter().GetResult(); // propaga el motivo si el transporte reventó
		return EXIT_OK;
	}

	private static void AlCancelar (object sender, ConsoleCancelEventArgs e)
	{
		ConsoleBridge.OnCancel(sender, e);
		if (_oSesion != null) _oSesion.Cancelar();
	}

	// <cli> de <exe>: el nombre del exe menos el sufijo, y si no lo trae, el mismo
	// nombre.
	private static string CliDelExe (string cExe)
	{
		string cNombre = System.IO.Path.GetFileNameWithoutExtension(cExe);
		// The length check keeps a name that is exactly ".mcp" from becoming empty.
		if (cNombre.EndsWith(SUFIJO, StringComparison.OrdinalIgnoreCase) && cNombre.Length > SUFIJO.Length)
			return cNombre.Substring(0, cNombre.Length - SUFIJO.Length);
		return cNombre;
	}
}
