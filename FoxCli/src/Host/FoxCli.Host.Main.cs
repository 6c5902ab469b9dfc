using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace FoxCli.Host
{
	// El arranque del host. Corre con el nombre de la CLI (<cli>) y lee
	// <cli>.exe.commands.txt a su lado; con --schema, --manifest o --seal delante
	// es el paso de build que se nombra.
	public static class Principal
	{
		private const int EXIT_USAGE = 2;
		private const int EXIT_HOST_ERROR = 4;

		[STAThread]
		public static int Main(string[] args)
		{
			string cExe = Environment.ProcessPath;
			string cCli = Path.GetFileNameWithoutExtension(cExe);
			try {
				if (args.Length > 0) {
					switch (args[0]) {
						case "--schema": return Schema(args);
						case "--manifest": return Manifest(args);
						case "--seal": return SealCheck.RunSealMode(args);
					}
				}
				return Run(args, cExe, cCli);
			} catch (Exception oEx) {
				Console.Error.WriteLine(cCli + ": " + Msg.T("code_host") + ": " + oEx.Message);
				return EXIT_HOST_ERROR;
			}
		}

		private static int Run(string[] args, string cExe, string cCli)
		{
			CommandSchema oSchema = CommandSchema.Load(Path.Combine(Path.GetDirectoryName(cExe), cCli + ".exe.commands.txt"));
			Msg.Resolve(oSchema.Lang);
			string cLicensed = SealCheck.LicensedTo(oSchema.Seal);
			string cSealLine = cLicensed.Length > 0 ? Msg.T("seal_licensed_to", cLicensed) : Msg.T("seal_evaluation");
			if (cLicensed.Length == 0) Console.Error.WriteLine(cSealLine);

			if (args.Length > 0 && string.Equals(args[0], Describe.VERB, StringComparison.OrdinalIgnoreCase)) {
				Console.Out.WriteLine(Describe.Build(oSchema, cCli, BuildStamp.BuildDate));
				return 0;
			}
			if (args.Length == 0 || Compartido.IsHelpToken(args[0])) {
				Console.Out.Write(oSchema.BuildHelp(cCli, Describe.VERB, Msg.T("describe_help")));
				return 0;
			}
			// <comando> ... --help, antes de un '--'.
			CommandSpec oCmd = oSchema.FindCommand(args[0]);
			int nHelp = Array.FindIndex(args, Compartido.IsHelpToken);
			int nDashDash = Array.IndexOf(args, "--");
			if (oCmd != null && nHelp > 0 && (nDashDash < 0 || nHelp < nDashDash)) {
				Console.Out.Write(oSchema.BuildCommandHelp(cCli, oCmd));
				return 0;
			}
			if (args[0] == "--version") {
				Console.Out.WriteLine(cCli + " " + oSchema.CliVersion);
				Console.Out.WriteLine("FoxCli " + BuildStamp.BuildDate);
				Console.Out.WriteLine(cSealLine);
				return 0;
			}

			ArgsBridge oArgs = new ArgsBridge(args, oSchema);
			if (oArgs.HasErrors()) {
				for (int n = 1; n <= oArgs.ErrorCount(); n++) Console.Error.WriteLine(cCli + ": " + oArgs.ErrorAt(n));
				return EXIT_USAGE;
			}
			string cFormat = OutputFormat.Detect();
			foreach (string cValue in OutputFormat.Values(args, oArgs)) {
				if (cValue.Length == 0) {
					Console.Error.WriteLine(Msg.T("format_needs_value", cCli));
					return EXIT_USAGE;
				}
				if (!OutputFormat.IsValid(cValue)) {
					Console.Error.WriteLine(Msg.T("format_invalid", cCli, cValue));
					return EXIT_USAGE;
				}
				cFormat = cValue;
			}
			ConsoleBridge oCon = new ConsoleBridge();
			oCon.SetFormat(cFormat);
			Console.CancelKeyPress += ConsoleBridge.OnCancel;

			Type oType;
			object oVfp;
			Despacho oDesp = CommandInvoker.Activar(cExe, cCli, out oType, out oVfp);
			if (oDesp == null) {
				try {
					oDesp = CommandInvoker.Ejecutar(oType, oVfp, oSchema, oCon, oArgs);
				} finally {
					if (Marshal.IsComObject(oVfp)) Marshal.FinalReleaseComObject(oVfp);
				}
			}
			return Report(cCli, oDesp, oCon);
		}

		// Los mensajes del despacho a stderr, y el aviso si el comando devolvió un código del host.
		internal static int Report(string cCli, Despacho oDesp, ConsoleBridge oCon)
		{
			foreach (string cMsg in oDesp.Messages) Console.Error.WriteLine(cCli + ": " + cMsg);
			if (oDesp.Ok && !oCon.IsCancelled()) {
				string cKey = oDesp.Code == 2 ? "code_usage" : oDesp.Code == 3 ? "code_component"
					: oDesp.Code == 4 ? "code_host" : oDesp.Code == 130 ? "code_cancel" : "";
				if (cKey.Length > 0) Console.Error.WriteLine(Msg.T("host_code_warning", cCli, oDesp.Code, Msg.T(cKey)));
			}
			return oDesp.Code;
		}

		// --schema <fuente.prg> [<cli> [<versión>]]: escribe <cli>.exe.commands.txt junto al fuente.
		private static int Schema(string[] args)
		{
			string cSource = args.Length > 1 ? args[1] : "";
			if (!File.Exists(cSource)) {
				Console.Error.WriteLine(Msg.T("tool_no_source", cSource));
				return EXIT_USAGE;
			}
			string cText;
			try {
				cText = Compartido.LeerCompartido(cSource, Encoding.Latin1);
			} catch (Exception oEx) {
				Console.Error.WriteLine(Msg.T("tool_cant_read", cSource, oEx.Message));
				return EXIT_HOST_ERROR;
			}
			string cCli = args.Length > 2 ? args[2] : Path.GetFileNameWithoutExtension(cSource).ToLowerInvariant();
			SchemaExtractor.Lang = Compartido.LangDelProyecto(cSource);
			Msg.Resolve(SchemaExtractor.Lang);
			string cManifest = SchemaExtractor.Extract(cText, cCli, args.Length > 3 ? args[3] : "");
			for (int n = 1; n <= SchemaExtractor.WarningCount(); n++) Console.Error.WriteLine("foxcli: " + SchemaExtractor.WarningAt(n));
			if (cManifest.Length == 0) {
				Console.Error.WriteLine(Msg.T("tool_no_help", cSource));
				return 1;
			}
			string cPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(cSource)), cCli + ".exe.commands.txt");
			try {
				File.WriteAllText(cPath, cManifest, new UTF8Encoding(false));
			} catch (Exception oEx) {
				Console.Error.WriteLine(Msg.T("tool_cant_write", cPath, oEx.Message));
				return EXIT_HOST_ERROR;
			}
			Console.Out.WriteLine(cPath);
			return 0;
		}

		// --manifest <dll>: el manifiesto de activación sin registro, junto a la DLL.
		private static int Manifest(string[] args)
		{
			string cDll = args.Length > 1 ? args[1] : "";
			if (!File.Exists(cDll)) {
				Console.Error.WriteLine(Msg.T("tool_no_dll", cDll));
				return EXIT_USAGE;
			}
			string cProgId;
			try {
				cProgId = ComDiscovery.WriteManifest(Path.GetFullPath(cDll));
			} catch (Exception oEx) {
				Console.Error.WriteLine(Msg.T("tool_no_tlb", oEx.Message));
				return EXIT_HOST_ERROR;
			}
			if (cProgId.Length == 0) {
				Console.Error.WriteLine(Msg.T("tool_no_coclass", cDll));
				return 1;
			}
			Console.Out.WriteLine(cProgId);
			return 0;
		}
	}
}
