/*
 * Runs CLI commands for MCP tool calls one at a time on a single thread. Encolar, called from tool
 * handlers, wraps each call in a Trabajo and returns the task of its TaskCompletionSource.
 * Atender, on the thread that calls it, drains the queue. It builds argv, validates it through
 * ArgsBridge, activates the CLI object lazily on first need, runs the command with output captured
 * to string writers, and completes the task with a tool result. The queue closes when the
 * transport ends or Cancelar runs, after which Liberar releases the CLI object. The session notice
 * in _cMarca is appended to every result.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using FoxCli.Host;
using Nexum.Mcp.Server;

namespace FoxCli.Mcp;

// Una llamada a la espera de que el hilo de la sesión la atienda.
internal class Trabajo
{
	internal string Verbo { get; private set; }
	internal JsonNode Args { get; private set; }
	internal TaskCompletionSource<JsonNode> Tcs { get; private set; }

	internal Trabajo (string cVerbo, JsonNode oArgs)
	{
		Verbo = cVerbo;
		Args = oArgs;
		// RunContinuationsAsynchronously keeps awaiting code from running inline inside SetResult
		// on the session thread, which would stall the dispatch loop.
		Tcs = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
	}
}

// La sesión con la CLI: una sola instancia, cargada la primera vez que hace falta,
// que atiende las llamadas de a una en el hilo que llama a Atender.
internal class Sesion
{
	private BlockingCollection<Trabajo> _cola;
	private CommandSchema _oSchema;
	private string _cCli;
	private string _cExePath;
	private bool _lTraza;
	/// <summary>
	/// _oType and _oVfp stay null until the first call that passes validation activates the CLI.
	/// Later calls reuse them until Liberar clears them.
	/// </summary>
	private Type _oType;
	private object _oVfp;
	/// <summary>
	/// Latched once AfterCommand is found missing, so the call is not retried on each command.
	/// </summary>
	private bool _lSinAfter;
	private bool _lCancelada;
	private string _cMarca;
	/// <summary>
	/// The COM error code for an unknown member name.
	/// </summary>
	private const int DISP_E_UNKNOWNNAME = -2147352570;

	internal Sesion (CommandSchema oSchema, string cCli, string cExePath, bool lTraza, string cMarca)
	{
		_cola = new BlockingCollection<Trabajo>();
		_oSchema = oSchema;
		_cCli = cCli;
		_cExePath = cExePath;
		_lTraza = lTraza;
		_oType = null;
		_oVfp = null;
		_lSinAfter = false;
		_lCancelada = false;
		_cMarca = cMarca;
	}

	internal bool Cancelada
	{
		get { return _lCancelada; }
	}

	internal void Cancelar ()
	{
		_lCancelada = true;
		try { _cola.CompleteAdding(); }
		catch (InvalidOperationException) { }
	}

	internal Task<JsonNode> Encolar (string cVerbo, JsonNode oArgs)
	{
		Trabajo oTrabajo = new Trabajo(cVerbo, oArgs);
		try {
			// TryAdd throws once CompleteAdding has run. The caller then gets an immediate closing
			// error instead of a task that never completes.
			if (_cola.TryAdd(oTrabajo)) return oTrabajo.Tcs.Task;
		} catch (InvalidOperationException) { }
		return Task.FromResult(Marcar(McpToolResult.Error(Msg.T("mcp_closing"))));
	}

	// Agrega el aviso de la sesión (si lo hay) como un bloque de texto más del resultado.
	private JsonNode Marcar (JsonNode oRes)
	{
		if (String.IsNullOrEmpty(_cMarca) || oRes == null) return oRes;
		// The notice is added only when the result has a content array; otherwise the result is
		// returned unchanged.
		JsonArray aContenido = (JsonArray)oRes["content"];
		if (aContenido != null) {
			JsonObject oTexto = new JsonObject();
			oTexto["type"] = JsonValue.Create("text");
			oTexto["text"] = JsonValue.Create(_cMarca);
			aContenido.Add(oTexto);
		}
		return oRes;
	}

	internal void Atender (Task tTransporte)
	{
		// When the transport task ends for any reason the queue closes, so the loop finishes after
		// draining jobs already queued.
		tTransporte.ContinueWith(t => _cola.CompleteAdding());
		foreach (Trabajo oTrabajo in _cola.GetConsumingEnumerable()) {
			// After cancellation, queued jobs are answered with an error instead of being run.
			if (_lCancelada) {
				oTrabajo.Tcs.TrySetResult(Marcar(McpToolResult.Error(Msg.T("mcp_cancelled"))));
				continue;
			}
			try {
				oTrabajo.Tcs.SetResult(Marcar(Despachar(oTrabajo.Verbo, oTrabajo.Args)));
			} catch (Exception oEx) {
				// Exceptions become error results, so one failing call does not end the loop.
				oTrabajo.Tcs.TrySetResult(Marcar(McpToolResult.Error("foxcli-mcp: " + oEx.Message)));
			}
		}
	}

	internal void Liberar ()
	{
		// Fields are cleared even for non-COM objects, so a later Despachar would activate the CLI
		// again.
		if (_oVfp != null && Marshal.IsComObject(_oVfp)) {
			Marshal.FinalReleaseComObject(_oVfp);
			if (_lTraza) Console.Error.WriteLine("foxcli-mcp: objeto VFP liberado");
		}
		_oVfp = null;
		_oType = null;
	}

	private JsonNode Despachar (string cVerbo, JsonNode oJson)
	{
		if (_lTraza) {
			Console.Error.WriteLine("foxcli-mcp: tools/call " + cVerbo + " en el hilo " + Thread.CurrentThread.ManagedThreadId.ToString()
				+ " (" + Thread.CurrentThread.GetApartmentState().ToString() + ")");
		}
		CommandSpec oCmd = _oSchema.FindCommand(cVerbo);
		if (oCmd == null) return McpToolResult.Error(Msg.T("mcp_unknown_command", _cCli, cVerbo));

		string cRechazo;
		string[] aArgv = ArgvDesdeJson.Construir(_cCli, oCmd, oJson, out cRechazo);
		if (aArgv == null) return McpToolResult.Error(cRechazo);

		ArgsBridge oArgs = new ArgsBridge(aArgv, _oSchema);
		if (oArgs.HasErrors()) {
			StringBuilder sbTexto = new StringBuilder();
			// ErrorAt is 1-based here. Each error is prefixed with the CLI name, followed by a
			// blank line and the command's help.
			for (int n = 1; n <= oArgs.ErrorCount(); n++) {
				sbTexto.AppendLine(_cCli + ": " + oArgs.ErrorAt(n));
			}
			sbTexto.AppendLine();
			sbTexto.Append(_oSchema.BuildCommandHelp(_cCli, oCmd));
			return McpToolResult.Error(SinSaltoFinal(sbTexto.ToString()));
		}

		Despacho oDesp;
		// Activation failure returns an error and leaves _oVfp null, so the next call tries again.
		if (_oVfp == null) {
			Type oType;
			object oVfp;
			oDesp = CommandInvoker.Activar(_cExePath, _cCli, out oType, out oVfp);
			if (oDesp != null) return McpToolResult.Error(Juntar(_cCli, "", "", oDesp));
			_oType = oType;
			_oVfp = oVfp;
		}

		StringWriter oSalida = new StringWriter();
		StringWriter oError = new StringWriter();
		// Fresh writers for each call keep one call's output out of the next result.
		ConsoleBridge oConsola = new ConsoleBridge(oSalida, oError, null);
		oConsola.SetFormat("plain");
		oDesp = CommandInvoker.Ejecutar(_oType, _oVfp, _oSchema, oConsola, oArgs);
		// Runs after every execution, whether it succeeded or failed, and before the result is
		// built.
		LlamarAfterCommand();
		// Success needs both Ok and exit code 0. Anything else returns the same captured text as
		// an error result.
		if (oDesp.Ok && oDesp.Code == 0) {
			return McpToolResult.Text(Juntar(_cCli, oSalida.ToString(), oError.ToString(), null));
		}
		return McpToolResult.Error(Juntar(_cCli, oSalida.ToString(), oError.ToString(), oDesp));
	}

	// Deja que la CLI limpie entre llamadas, si declara AfterCommand.
	private void LlamarAfterCommand ()
	{
		if (_lSinAfter || _oVfp == null) return;
		try {
			_oType.InvokeMember("AfterCommand", BindingFlags.InvokeMethod, null, _oVfp, new object[0]);
		} catch (COMException oEx) {
			// Only an unknown-name error latches _lSinAfter. Other failures are reported on stderr
			// and attempted again after the next command.
			if (oEx.ErrorCode == DISP_E_UNKNOWNNAME) {
				_lSinAfter = true;
				if (_lTraza) Console.Error.WriteLine("foxcli-mcp: la CLI no declara AfterCommand: no se limpia entre llamadas");
			} else {
				Console.Error.WriteLine(Msg.T("mcp_after_failed", oEx.Message));
			}
		} catch (TargetInvocationException oEx) {
			Console.Error.WriteLine(Msg.T("mcp_after_failed", oEx.InnerException == null ? oEx.Message : oEx.InnerException.Message));
		} catch (Exception oEx) {
			Console.Error.WriteLine(Msg.T("mcp_after_failed", oEx.Message));
		}
	}

	/// <summary>
	/// Builds the text in order: stdout, then "stderr: " plus error output, then the Despacho
	/// messages when it is not Ok. If nothing was written and a Despacho was given, for example
	/// with empty output, Ok true and code 3, a single line reporting exit code 3 is used instead.
	/// </summary>
	private static string Juntar (string cCli, string cSalida, string cError, Despacho oDesp)
	{
		StringBuilder sbTexto = new StringBuilder();
		cSalida = SinSaltoFinal(cSalida);
		cError = SinSaltoFinal(cError);
		if (cSalida.Length > 0) sbTexto.Append(cSalida);
		if (cError.Length > 0) {
			if (sbTexto.Length > 0) sbTexto.AppendLine();
			sbTexto.Append("stderr: " + cError);
		}
		if (oDesp != null) {
			if (!oDesp.Ok) {
				foreach (string cMensaje in oDesp.Messages) {
					if (sbTexto.Length > 0) sbTexto.AppendLine();
					sbTexto.Append(cCli + ": " + cMensaje);
				}
			}
			if (sbTexto.Length == 0) sbTexto.Append(Msg.T("mcp_exit_only", cCli, oDesp.Code));
		}
		return sbTexto.ToString();
	}

	private static string SinSaltoFinal (string cTexto)
	{
		// Null becomes "". Only trailing CR and LF are removed; spaces are kept.
		if (cTexto == null) return "";
		return cTexto.TrimEnd('\r', '\n');
	}
}
