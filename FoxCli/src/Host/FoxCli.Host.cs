using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text;

namespace FoxCli.Host
{
	// Formato de salida de la herramienta.
	//   plain -> Texto plano, sin tablas. El valor por defecto cuando la salida
	//            se redirige o no hay consola.
	//   table -> Rejilla para leer en la terminal. El valor por defecto cuando
	//            la salida va a una terminal.
	//   json  -> Salida en JSON.
	// Se declara con --format=<plain|table|json>.
	public static class OutputFormat
	{
		public const string TABLE = "table";
		public const string PLAIN = "plain";
		public const string JSON = "json";
		public const string OPTION_NAME = "format";

		public static bool IsValid(string cValue)
		{
			if (string.IsNullOrEmpty(cValue)) {
				return false;
			}
			string cLow = cValue.Trim().ToLowerInvariant();
			if (cLow == TABLE)
				return true;
			if (cLow == PLAIN)
				return true;
			return cLow == JSON;
		}

		// "plain" cuando la salida va a una tuberia o no hay consola; "table" en
		// cualquier otro caso, que es lo que se ve al ejecutar la herramienta a mano.
		public static string Detect()
		{
			try {
				// Reading IsOutputRedirected can throw when there is no console. That case is
				// treated as redirected and gives plain.
				if (Console.IsOutputRedirected) {
					return PLAIN;
				}
			} catch {
				return PLAIN;
			}
			return TABLE;
		}

		// Valores que ha declarado --format. Solo cuentan los de dos guiones. Un
		// argumento que reclama oArgs se salta.
		public static List<string> Values(string[] args, ArgsBridge oArgs)
		{
			List<string> aOut = new List<string>();
			if (args == null) {
				return aOut;
			}
			for (int i = 0; i <= args.Length - 1; i++) {
				string cArg = args[i];
				if (!cArg.StartsWith("--"))
					continue;
				// An index that ArgsBridge claims is skipped even if it looks like --format, so a
				// value that happens to start with -- is not read as this option.
				if (oArgs != null && oArgs.LineClaims(i))
					continue;
				string cRest = cArg.Substring(2);
				int nEq = cRest.IndexOf('=');
				if (nEq >= 0) {
					if (string.Equals(cRest.Substring(0, nEq), OPTION_NAME, StringComparison.OrdinalIgnoreCase)) {
						aOut.Add(cRest.Substring(nEq + 1));
					}
				} else if (string.Equals(cRest, OPTION_NAME, StringComparison.OrdinalIgnoreCase)) {
					if (i + 1 < args.Length) {
						aOut.Add(args[i + 1]);
					} else {
						aOut.Add("");
					}
				}
			}
			return aOut;
		}

		// Texto preparado para ir entre comillas dentro de una cadena JSON: comillas,
		// barras y los caracteres de control que no pueden ir tal cual.
		public static string JsonEscape(string cText)
		{
			if (cText == null) {
				return "";
			}
			StringBuilder sb = new StringBuilder();
			char B = (char)92;
			string S = B.ToString();
			for (int i = 0; i <= cText.Length - 1; i++) {
				int c = cText[i];
				if (c == 34) {
					sb.Append(S + (char)34);
				} else if (c == 92) {
					sb.Append(S + S);
				} else if (c == 10) {
					sb.Append(S + "n");
				} else if (c == 13) {
					sb.Append(S + "r");
				} else if (c == 9) {
					sb.Append(S + "t");
				} else if (c < 32) {
					sb.Append(S + "u" + c.ToString("x4"));
				} else {
					sb.Append(cText[i]);
				}
			}
			return sb.ToString();
		}
	}

	// El verbo 'describe': vuelca el esquema de la herramienta como un unico
	// documento JSON.
	public static class Describe
	{
		public const string VERB = "describe";

		public static string Build(CommandSchema oSchema, string cExe, string cHostVersion)
		{
			string cCli = cExe;
			if (oSchema != null && !string.IsNullOrEmpty(oSchema.CliName)) {
				cCli = oSchema.CliName;
			}
			StringBuilder sb = new StringBuilder();
			sb.Append("{");
			sb.Append(Pair("cli", cCli));
			sb.Append(",");
			if (oSchema != null) {
				sb.Append(Pair("version", oSchema.CliVersion));
			} else {
				sb.Append(Pair("version", ""));
			}
			sb.Append(",");
			sb.Append(Pair("host", cHostVersion));
			sb.Append(",");
			// description is omitted entirely when the summary is empty, rather than written as
			// "".
			if (oSchema != null && oSchema.Summary().Length > 0) {
				sb.Append(Pair("description", oSchema.Summary()));
				sb.Append(",");
			}
			sb.Append(Q("commands"));
			sb.Append(":[");
			int nCount = 0;
			if (oSchema != null) {
				foreach (CommandSpec oCmd in oSchema.Commands) {
					if (nCount > 0) sb.Append(",");
					nCount++;
					sb.Append(Command(oCmd));
				}
			}
			sb.Append("]}");
			return sb.ToString();
		}

		private static string Command(CommandSpec oCmd)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("{");
			sb.Append(Pair("name", oCmd.Verb));
			sb.Append(",");
			sb.Append(Pair("description", oCmd.Description));
			sb.Append(",");
			if (oCmd.Doc.Count > 0) {
				sb.Append(Pair("details", string.Join("\n", oCmd.Doc.ToArray())));
				sb.Append(",");
			}
			if (oCmd.Examples.Count > 0) {
				sb.Append(Q("examples"));
				sb.Append(":[");
				int nEx = 0;
				foreach (string cEx in oCmd.Examples) {
					if (nEx > 0) sb.Append(",");
					nEx++;
					sb.Append(Q(cEx));
				}
				sb.Append("],");
			}
			if (oCmd.Exits.Count > 0) {
				sb.Append(Q("exitCodes"));
				sb.Append(":[");
				int nExit = 0;
				foreach (ExitNote oExit in oCmd.Exits) {
					if (nExit > 0) sb.Append(",");
					nExit++;
					sb.Append("{" + Q("code") + ":" + oExit.Code + "," + Pair("meaning", oExit.Meaning) + "}");
				}
				sb.Append("],");
			}
			sb.Append(Q("inputSchema"));
			sb.Append(":");
			sb.Append(InputSchema(oCmd));
			sb.Append(",");
			sb.Append(Q("x-foxcli"));
			sb.Append(":{");
			// This block always emits an "x-foxcli" object, even when it is empty. Options come
			// before positionals, so property order matches inputSchema.
			int nCount = 0;
			foreach (ArgSpec oArg in oCmd.Options) {
				if (nCount > 0) sb.Append(",");
				nCount++;
				sb.Append(Extra(oArg, false, 0));
			}
			int nIdx = 0;
			foreach (ArgSpec oArg in oCmd.Positionals) {
				// Positional order is 1-based and counts only positionals.
				nIdx++;
				if (nCount > 0) sb.Append(",");
				nCount++;
				sb.Append(Extra(oArg, true, nIdx));
			}
			if (oCmd.IsReadOnly) {
				if (nCount > 0) sb.Append(",");
				sb.Append(Q("readonly"));
				sb.Append(":true");
			}
			sb.Append("}}");
			return sb.ToString();
		}

		internal static string InputSchema(CommandSpec oCmd)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("{");
			sb.Append(Pair("type", "object"));
			sb.Append(",");
			sb.Append(Q("properties"));
			sb.Append(":{");
			int nCount = 0;
			foreach (ArgSpec oArg in oCmd.Options) {
				if (nCount > 0) sb.Append(",");
				nCount++;
				sb.Append(Property(oArg));
			}
			foreach (ArgSpec oArg in oCmd.Positionals) {
				if (nCount > 0) sb.Append(",");
				nCount++;
				sb.Append(Property(oArg));
			}
			sb.Append("}");
			int nReq = 0;
			foreach (ArgSpec oDf in oCmd.Options) {
				if (oDf.Required) nReq++;
			}
			foreach (ArgSpec oArg in oCmd.Positionals) {
				if (oArg.Required) nReq++;
			}
			if (nReq > 0) {
				sb.Append(",");
				sb.Append(Q("required"));
				sb.Append(":[");
				nCount = 0;
				foreach (ArgSpec oDf in oCmd.Options) {
					if (oDf.Required) {
						if (nCount > 0) sb.Append(",");
						nCount++;
						sb.Append(Q(oDf.Name));
					}
				}
				foreach (ArgSpec oArg in oCmd.Positionals) {
					if (oArg.Required) {
						if (nCount > 0) sb.Append(",");
						nCount++;
						sb.Append(Q(oArg.Name));
					}
				}
				sb.Append("]");
			}
			sb.Append("}");
			return sb.ToString();
		}

		private static string Property(ArgSpec oArg)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(Q(oArg.Name));
			sb.Append(":{");
			// enum arguments become a string with an enum list. date becomes a string with format
			// "date". Any unknown type falls back to string.
			if (oArg.TypeName == "enum") {
				sb.Append(Pair("type", "string"));
				sb.Append(",");
				sb.Append(Q("enum"));
				sb.Append(":[");
				int nEnum = 0;
				foreach (string cVal in oArg.EnumValues) {
					if (nEnum > 0) sb.Append(",");
					nEnum++;
					sb.Append(Q(cVal));
				}
				sb.Append("]");
			} else {
				sb.Append(Pair("type", JsonType(oArg.TypeName)));
				if (oArg.TypeName == "date") {
					sb.Append(",");
					sb.Append(Pair("format", "date"));
				}
			}
			if (!string.IsNullOrEmpty(oArg.Description)) {
				sb.Append(",");
				sb.Append(Pair("description", oArg.Description));
			}
			if (!string.IsNullOrEmpty(oArg.DefaultValue)) {
				sb.Append(",");
				sb.Append(Q("default"));
				sb.Append(":");
				sb.Append(DefaultJson(oArg));
			}
			sb.Append("}");
			return sb.ToString();
		}

		// El valor por defecto de un argumento numerico sale como numero, y no
		// como una cadena que hay que convertir.
		private static string DefaultJson(ArgSpec oArg)
		{
			long nInt;
			// A default that does not parse as its declared numeric type falls through to a quoted
			// string. It is never dropped.
			if (oArg.TypeName == "int" && long.TryParse(oArg.DefaultValue, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out nInt)) {
				return nInt.ToString(CultureInfo.InvariantCulture);
			}
			double nNum;
			if (oArg.TypeName == "num" && double.TryParse(oArg.DefaultValue, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out nNum)) {
				// "R" gives a round-trippable invariant form, so 0.1 stays "0.1" and never uses a
				// comma.
				return nNum.ToString("R", CultureInfo.InvariantCulture);
			}
			return Q(oArg.DefaultValue);
		}

		private static string Extra(ArgSpec oArg, bool lPositional, int nOrder)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(Q(oArg.Name));
			sb.Append(":{");
			sb.Append(Pair("alias", oArg.Alias));
			sb.Append(",");
			sb.Append(Q("positional"));
			sb.Append(":");
			if (lPositional) {
				sb.Append("true");
				sb.Append(",");
				sb.Append(Q("order"));
				sb.Append(":");
				sb.Append(nOrder.ToString());
			} else {
				sb.Append("false");
			}
			sb.Append(",");
			sb.Append(Q("flag"));
			sb.Append(":");
			if (oArg.IsFlag) {
				sb.Append("true");
			} else {
				sb.Append("false");
			}
			sb.Append("}");
			return sb.ToString();
		}

		private static string JsonType(string cType)
		{
			if (cType == "int")
				return "integer";
			if (cType == "num")
				return "number";
			if (cType == "flag")
				return "boolean";
			return "string";
		}

		private static string Q(string cText) {
			string cQ = ((char)34).ToString();
			return cQ + OutputFormat.JsonEscape(cText) + cQ;
		}

		private static string Pair(string cName, string cValue) {
			return Q(cName) + ":" + Q(cValue);
		}
	}

	// Localiza la coclase de la biblioteca y su identificador de clase (CLSID)
	// mediante su libreria de tipos. Es lo que permite preparar el manifiesto
	// sin conocer el CLSID antes de tiempo.
	public static class ComDiscovery
	{
		private const int REGKIND_NONE = 2; // cargar la libreria sin registrarla

		[DllImport("oleaut32.dll", PreserveSig = false, CharSet = CharSet.Unicode)]
		private static extern void LoadTypeLibEx(string strTypeLibName, int regKind, out ITypeLib typeLib);

		// Busca la primera coclase y devuelve su CLSID ("{...}") y su nombre.
		public static bool FindCoClass(string cDllPath, out string cClsid, out string cCoClass)
		{
			cClsid = "";
			cCoClass = "";
			ITypeLib oLib = null;
			// REGKIND_NONE loads the type library without writing anything to the registry.
			// PreserveSig=false turns a failing HRESULT into an exception, so a bad path throws
			// rather than returning false.
			LoadTypeLibEx(cDllPath, REGKIND_NONE, out oLib);
			if (oLib == null) {
				return false;
			}
			try {
				int n = oLib.GetTypeInfoCount();
				for (int i = 0; i <= n - 1; i++) {
					TYPEKIND kind;
					oLib.GetTypeInfoType(i, out kind);
					// Only the first coclass in the library is used. Later coclasses are ignored.
					if (kind == TYPEKIND.TKIND_COCLASS) {
						ITypeInfo oInfo = null;
						oLib.GetTypeInfo(i, out oInfo);
						IntPtr pAttr = IntPtr.Zero;
						oInfo.GetTypeAttr(out pAttr);
						try {
							TYPEATTR oAttr = (TYPEATTR)Marshal.PtrToStructure(pAttr, typeof(TYPEATTR));
							cClsid = oAttr.guid.ToString("B").ToUpperInvariant();
						} finally {
							// The TYPEATTR must be released through the same ITypeInfo that
							// produced it, and also when the marshalling step throws.
							if (pAttr != IntPtr.Zero) oInfo.ReleaseTypeAttr(pAttr);
						}
						string cDoc, cHelp, cNameDll;
						int nHelp;
						oLib.GetDocumentation(i, out cDoc, out cHelp, out nHelp, out cNameDll);
						cCoClass = cDoc;
						return true;
					}
				}
			} finally {
				// El RCW de la libreria se libera a mano.
				if (oLib != null && Marshal.IsComObject(oLib)) {
					Marshal.ReleaseComObject(oLib);
				}
			}
			return false;
		}

		// Escribe el manifiesto de activacion sin registro al lado de la
		// biblioteca, en UTF-8 sin marca de orden de bytes. Devuelve el ProgId
		// que ha escrito ("" si no se localiza la clase).
		public static string WriteManifest(string cDllPath)
		{
			string cClsid = "";
			string cCoClass = "";
			if (!FindCoClass(cDllPath, out cClsid, out cCoClass)) {
				return "";
			}
			string cDir = Path.GetDirectoryName(cDllPath);
			string cName = Path.GetFileNameWithoutExtension(cDllPath);
			string cDll = Path.GetFileName(cDllPath);
			// The ProgId is the lower-cased DLL name plus the coclass name as the type library
			// spells it, e.g. "foxcli.FoxcliCommand".
			string cProgId = cName.ToLowerInvariant() + "." + cCoClass;
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
			sb.AppendLine("<assembly xmlns=\"urn:schemas-microsoft-com:asm.v1\" manifestVersion=\"1.0\">");
			sb.AppendLine("  <assemblyIdentity type=\"win32\" name=\"" + cName.ToLowerInvariant() + "\" version=\"1.0.0.0\" />");
			sb.AppendLine("  <file name=\"" + cDll + "\">");
			sb.AppendLine("    <comClass clsid=\"" + cClsid + "\"");
			sb.AppendLine("              threadingModel=\"Apartment\"");
			sb.AppendLine("              progid=\"" + cProgId + "\" />");
			sb.AppendLine("  </file>");
			sb.AppendLine("</assembly>");
			// The manifest is named <dll name>.exe.manifest in the DLL's folder, so it overwrites
			// any existing file with that name.
			string cPath = Path.Combine(cDir, cName + ".exe.manifest");
			File.WriteAllText(cPath, sb.ToString(), new UTF8Encoding(false));
			return cProgId;
		}

		// Toma el CLSID de un manifiesto: alcanza con el primer atributo clsid
		// que aparezca.
		public static string ReadClsidFromManifest(string cManifestPath)
		{
			if (!File.Exists(cManifestPath)) {
				return "";
			}
			string cText;
			try {
				cText = Compartido.LeerCompartido(cManifestPath, Encoding.UTF8);
			} catch {
				return "";
			}
			int nPos = cText.IndexOf("clsid=\"", StringComparison.OrdinalIgnoreCase);
			if (nPos < 0) {
				return "";
			}
			// 7 is the length of clsid=" so nPos lands on the first character of the value.
			nPos += 7;
			int nEnd = cText.IndexOf('"', nPos);
			// An empty value (clsid="") also gives "".
			if (nEnd <= nPos) {
				return "";
			}
			return cText.Substring(nPos, nEnd - nPos);
		}
	}

	// Sellos de producto (Nexum) de la biblioteca y de la herramienta MCP.
	public static class SealCheck
	{
		// Producto del sello de la biblioteca y del de la herramienta MCP.
		public const string SELLO_FOXCLI = "FoxCli.Seal";
		public const string SELLO_MCP = "FoxCliMcp.Seal";

		public static string LicensedTo(string cSeal)
		{
			return LicensedTo(cSeal, SELLO_FOXCLI);
		}

		public static string LicensedTo(string cSeal, string cSub)
		{
			if (string.IsNullOrWhiteSpace(cSeal)) {
				return "";
			}
			try {
				return Validar(cSeal.Trim(), cSub);
			} catch {
				return "";
			}
		}

		// Valida el sello y devuelve su titular, o "" si la build es posterior a
		// la caducidad del mantenimiento.
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static string Validar(string cSeal, string cSub)
		{
			Nexum.LicenseInfo oSello = Nexum.LicenseValidator.Validate(cSeal, cSub);
			string cCaduca = oSello.MaintenanceExpiry.UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
			// The build date in the literal is compared with the seal's maintenance expiry,
			// converted to UTC first. A seal whose maintenance ends before the build yields ""
			// just as if it had failed to validate.
			if (BuildIsAfter("2026-10-02", cCaduca)) {
				return "";
			}
			return oSello.Holder;
		}

		// Modo sello: busca licencia y sello de cada producto en los directorios
		// de args, los anade al manifiesto (salvo que sea "-") y vuelca titular,
		// caducidad, plazas y maquina.
		public static int RunSealMode(string[] args)
		{
			string cManifest = args[1];
			string[] oFox = Buscar(args, "foxcli.lic", "foxcli.seal", "FoxCli", SELLO_FOXCLI, "seal_");
			string[] oMcp = Buscar(args, "foxcli-mcp.lic", "foxcli-mcp.seal", "FoxCliMcp", SELLO_MCP, "mcpseal_");
			// "-" means print only; the manifest file is left untouched.
			if (!string.Equals(cManifest, "-", StringComparison.Ordinal)) {
				try {
					EscribirSello(cManifest, oFox == null ? "" : oFox[0], oMcp == null ? "" : oMcp[0]);
				} catch (Exception oEx) {
					Console.Error.WriteLine(Msg.T("tool_cant_write", cManifest, oEx.Message));
					return 4;
				}
			}
			if (oFox != null) {
				Console.Out.WriteLine("holder|" + oFox[1]);
				Console.Out.WriteLine("exp|" + oFox[2]);
				Console.Out.WriteLine("seats|" + oFox[3]);
				Console.Out.WriteLine("machine|" + oFox[4]);
			}
			Console.Out.WriteLine("mcpholder|" + (oMcp == null ? "" : oMcp[1]));
			Console.Out.WriteLine("mcpexp|" + (oMcp == null ? "" : oMcp[2]));
			// The exit code depends only on the FoxCli product: 1 when no valid FoxCli seal was
			// found, even if the MCP seal was found. A manifest write failure returns 4 before
			// anything is printed.
			return oFox == null ? 1 : 0;
		}

		// Devuelve { sello, titular, caducidad, plazas, maquina } o null.
		// Los fallos van a la salida de error con su motivo.
		private static string[] Buscar(string[] args, string cLicF, string cSealF, string cProducto, string cSub, string cPre)
		{
			// args[0] is the mode and args[1] the manifest, so directories start at index 2. The
			// first directory that passes every check wins. Later ones are not examined.
			for (int i = 2; i <= args.Length - 1; i++) {
				string cDir = args[i];
				if (string.IsNullOrWhiteSpace(cDir)) {
					continue;
				}
				if (!File.Exists(Path.Combine(cDir, cLicF))) {
					Console.Error.WriteLine(Msg.T(cPre + "no_license", cDir));
					continue;
				}
				string[] oSello;
				try {
					oSello = Comprobar(cDir, cLicF, cSealF, cProducto, cSub, cPre);
				} catch (Exception oEx) {
					Console.Error.WriteLine(Msg.T(cPre + "bad_license", cDir, Motivo(oEx)));
					oSello = null;
				}
				// A null result means the directory failed and the reason was already written to
				// stderr, so the search moves on to the next directory.
				if (oSello != null) {
					return oSello;
				}
			}
			return null;
		}

		// La comprobacion, la misma en los dos productos: licencia valida de este
		// equipo, caducidad del mantenimiento no anterior a la build y sello de
		// la misma licencia.
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static string[] Comprobar(string cDir, string cLicF, string cSealF, string cProducto, string cSub, string cPre)
		{
			Nexum.LicenseInfo oLic = Nexum.LicenseValidator.Validate(File.ReadAllText(Path.Combine(cDir, cLicF)).Trim(), cProducto);
			// Licencia ligada a una maquina: si no es esta, ni se mira el sello.
			if (oLic.IsMachineBound) {
				string cHere = MachineId.Current();
				if (!MachineId.Matches(oLic.Machine, cHere)) {
					Console.Error.WriteLine(Msg.T(cPre + "other_machine", cDir, MachineId.Dashed(oLic.Machine), MachineId.Dashed(cHere)));
					return null;
				}
			}
			// Ninguna build posterior a la caducidad del mantenimiento se activa.
			string cCaduca = oLic.MaintenanceExpiry.UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
			// Same build-date check as in Validar. It runs before the seal file is read, so an
			// expired licence reports maint_expired rather than any seal error.
			if (BuildIsAfter("2026-10-02", cCaduca)) {
				Console.Error.WriteLine(Msg.T(cPre + "maint_expired", cDir, cCaduca, "2026-10-02"));
				return null;
			}
			string cSealPath = Path.Combine(cDir, cSealF);
			if (!File.Exists(cSealPath)) {
				Console.Error.WriteLine(Msg.T(cPre + "no_seal", cDir));
				return null;
			}
			string cSeal = File.ReadAllText(cSealPath).Trim();
			Nexum.LicenseInfo oSello;
			try {
				oSello = Nexum.LicenseValidator.Validate(cSeal, cSub);
			} catch (Nexum.LicenseException oEx) {
				Console.Error.WriteLine(Msg.T(cPre + "bad_seal", cDir, Motivo(oEx)));
				return null;
			}
			// The seal must carry the same LicenseId as the licence. A valid seal taken from
			// another licence is rejected here.
			if (!string.Equals(oSello.LicenseId, oLic.LicenseId, StringComparison.Ordinal)) {
				Console.Error.WriteLine(Msg.T(cPre + "mismatch", cDir));
				return null;
			}
			// Positions are fixed: [0] seal, [1] holder, [2] expiry, [3] seats, [4] machine.
			// RunSealMode reads them by index. The machine entry is "" for licences that are not
			// machine-bound.
			return new string[] { cSeal, oLic.Holder, cCaduca, oLic.Seats.ToString(), oLic.IsMachineBound ? MachineId.Dashed(oLic.Machine) : "" };
		}

		// Reescribe el manifiesto quitando las lineas de sello anteriores y
		// anadiendo las nuevas.
		private static void EscribirSello(string cManifest, string cSeal, string cMcp)
		{
			StringBuilder sb = new StringBuilder();
			if (File.Exists(cManifest)) {
				string cText = File.ReadAllText(cManifest, Encoding.UTF8);
				foreach (string cLine in cText.Replace("\r\n", "\n").Split('\n')) {
					// Old sel| and mcp| lines are dropped, whatever their case or leading spaces,
					// so repeated runs never pile up seal lines.
					if (cLine.TrimStart().StartsWith("sel|", StringComparison.OrdinalIgnoreCase)) continue;
					if (cLine.TrimStart().StartsWith("mcp|", StringComparison.OrdinalIgnoreCase)) continue;
					sb.Append(cLine + "\r\n");
				}
				// Trailing blank lines are trimmed so the new seal lines follow the last kept line
				// directly. The file is always rewritten with CRLF endings.
				cText = sb.ToString().TrimEnd('\r', '\n');
				sb = new StringBuilder();
				if (cText.Length > 0) {
					sb.Append(cText + "\r\n");
				}
			} else if (string.IsNullOrEmpty(cSeal) && string.IsNullOrEmpty(cMcp)) {
				return;
			}
			if (!string.IsNullOrEmpty(cSeal)) {
				sb.Append("sel|" + cSeal + "\r\n");
			}
			if (!string.IsNullOrEmpty(cMcp)) {
				sb.Append("mcp|" + cMcp + "\r\n");
			}
			File.WriteAllText(cManifest, sb.ToString(), new UTF8Encoding(false));
		}

		// Compara por texto: las dos son AAAA-MM-DD, asi el orden es el natural.
		internal static bool BuildIsAfter(string cBuild, string cExpiry)
		{
			if (string.IsNullOrEmpty(cBuild) || cBuild.Length != 10) {
				return false;
			}
			if (string.IsNullOrEmpty(cExpiry) || cExpiry.Length != 10) {
				return false;
			}
			// Both strings are yyyy-MM-dd, so an ordinal comparison orders them as dates. For
			// example "2025-03-01" against "2024-12-31" compares '5' above '4' at the fourth
			// character and gives true. Any input that is not exactly ten characters gives false,
			// so the build is then not treated as past the expiry.
			return string.CompareOrdinal(cBuild, cExpiry) > 0;
		}

		internal static string Motivo(Exception oEx)
		{
			Nexum.LicenseException oLic = oEx as Nexum.LicenseException;
			if (oLic == null) {
				return oEx.Message;
			}
			switch (oLic.Reason) {
				case Nexum.LicenseFailure.KeyUnavailable: return Msg.T("lic_why_key");
				case Nexum.LicenseFailure.InvalidSignature: return Msg.T("lic_why_signature");
				case Nexum.LicenseFailure.ProductMismatch: return Msg.T("lic_why_product");
				case Nexum.LicenseFailure.Expired: return Msg.T("lic_why_expired");
				case Nexum.LicenseFailure.Malformed:
				case Nexum.LicenseFailure.BadJson:
				case Nexum.LicenseFailure.MissingField:
				case Nexum.LicenseFailure.BadDate: return Msg.T("lic_why_damaged");
				default: return oEx.Message;
			}
		}
	}

	// Huella del equipo para las licencias ligadas a una maquina.
	public static class MachineId
	{
		// SHA-256 de "MachineGuid|NombreMaquina" en mayusculas, primeros 64 bits
		// en hexadecimal.
		public static string Current()
		{
			return Compute(ReadMachineGuid(), Environment.MachineName);
		}

		public static string Compute(string cGuid, string cName)
		{
			if (cGuid == null) cGuid = "";
			if (cName == null) cName = "";
			// Both parts are trimmed and upper-cased before hashing, so case or surrounding spaces
			// in the name do not change the id. An unreadable MachineGuid hashes as "" plus the
			// separator and name.
			string cText = cGuid.Trim().ToUpperInvariant() + "|" + cName.Trim().ToUpperInvariant();
			SHA256 oSha = SHA256.Create();
			byte[] aHash = oSha.ComputeHash(Encoding.UTF8.GetBytes(cText));
			StringBuilder sb = new StringBuilder();
			// Only the first 8 bytes are kept: 16 hex digits, which is the length Dashed groups as
			// XXXX-XXXX-XXXX-XXXX.
			for (int i = 0; i <= 7; i++) {
				sb.Append(aHash[i].ToString("X2"));
			}
			return sb.ToString();
		}

		public static string Dashed(string cId)
		{
			string cN = Normalize(cId);
			// Anything not exactly 16 characters after normalising is returned without dashes.
			if (cN.Length != 16) {
				return cN;
			}
			return cN.Substring(0, 4) + "-" + cN.Substring(4, 4) + "-" + cN.Substring(8, 4) + "-" + cN.Substring(12, 4);
		}

		public static string Normalize(string cId)
		{
			if (cId == null) {
				return "";
			}
			return cId.Replace("-", "").Replace(" ", "").Trim().ToUpperInvariant();
		}

		public static bool Matches(string cClaim, string cThis)
		{
			// Dashes, spaces and case are ignored, so "ab12-..." matches "AB12...".
			return string.Equals(Normalize(cClaim), Normalize(cThis), StringComparison.Ordinal);
		}

		// MachineGuid de HKLM, en la vista de 64 bits; "" si no se puede leer.
		private static string ReadMachineGuid()
		{
			try {
				// The 64-bit view is requested explicitly so a 32-bit process reads the same key,
				// and therefore the same id, as a 64-bit one.
				RegistryKey oBase = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
				RegistryKey oKey = oBase.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
				if (oKey == null) {
					return "";
				}
				object cValue = oKey.GetValue("MachineGuid");
				if (cValue == null) {
					return "";
				}
				return cValue.ToString();
			} catch {
				return "";
			}
		}
	}

	public static class Compartido
	{
		// Quita los cuadros de dialogo de error del sistema (fallos criticos, de
		// proteccion y de apertura de ficheros), para que un proceso desatendido
		// no se quede parado esperando a que alguien los cierre.
		[DllImport("kernel32.dll", SetLastError = false)]
		private static extern uint SetErrorMode(uint uMode);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool SetThreadErrorMode(uint dwNewMode, out uint lpOldMode);

		internal static void SinDialogosDelCargador()
		{
			const uint SEM_FAILCRITICALERRORS = 0x0001;
			const uint SEM_NOGPFAULTERRORBOX = 0x0002;
			const uint SEM_NOOPENFILEERRORBOX = 0x8000;
			uint nQuitar = SEM_FAILCRITICALERRORS
				| SEM_NOGPFAULTERRORBOX | SEM_NOOPENFILEERRORBOX;
			try {
				// Both the process-wide mode and the current thread's mode are set. The previous
				// values are not restored.
				SetErrorMode(nQuitar);
				uint nPrev;
				SetThreadErrorMode(nQuitar, out nPrev);
			} catch {
				// Sin más: si eso no cuela, que salga el diálogo y se vea.
			}
		}

		// Las formas de pedir ayuda: --help, -h y /?.
		internal static bool IsHelpToken(string cArg)
		{
			return string.Equals(cArg, "--help", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(cArg, "-h", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(cArg, "/?", StringComparison.OrdinalIgnoreCase);
		}

		internal static string LangDelProyecto(string cSource)
		{
			try {
				string cDir = Path.GetDirectoryName(Path.GetFullPath(cSource));
				// The parent folder of the source's directory is checked before the directory
				// itself, and the first foxforge.json found decides the result. A file without a
				// two-letter "lang" gives "", without looking at the other candidate.
				string[] aCands = new string[] {
					Path.Combine(Path.GetDirectoryName(cDir), "foxforge.json"),
					Path.Combine(cDir, "foxforge.json")
				};
				foreach (string cCand in aCands) {
					if (File.Exists(cCand)) {
						string cTxt = LeerCompartido(cCand, Encoding.UTF8);
						System.Text.RegularExpressions.Match oM =
							System.Text.RegularExpressions.Regex.Match(cTxt, "\"lang\"\\s*:\\s*\"([A-Za-z]{2})");
						return oM.Success ? oM.Groups[1].Value.ToLowerInvariant() : "";
					}
				}
			} catch {
				return "";
			}
			return "";
		}

		// ProgId en la convención de Visual FoxPro, <cli>.<Cli>Command.
		internal static string ProgIdDe(string cCli)
		{
			if (string.IsNullOrEmpty(cCli)) {
				return "";
			}
			string cL = cCli.ToLowerInvariant();
			// Only the first letter is upper-cased, e.g. "FOXCLI" gives "foxcli.FoxcliCommand".
			return cL + "." + char.ToUpperInvariant(cL[0]) + cL.Substring(1) + "Command";
		}

		// Lee el fichero entero aunque otros procesos lo tengan abierto para
		// leer, escribir o borrar.
		internal static string LeerCompartido(string cPath, Encoding oEnc)
		{
			// FileShare.ReadWrite|Delete lets the read succeed while another process holds the
			// file open for writing or deletion. The detectBOM argument lets a BOM override oEnc.
			using (var oFs = new FileStream(cPath, FileMode.Open, FileAccess.Read,
				FileShare.ReadWrite | FileShare.Delete)) {
				using (var oSr = new StreamReader(oFs, oEnc, true)) {
					return oSr.ReadToEnd();
				}
			}
		}
	}
}
