// ArgsBridge.cs
// La línea de órdenes leída contra el esquema: el verbo, sus opciones y sus
// posicionales, ya tipados. Llega al componente como oArgs.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace FoxCli.Host;

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.AutoDual)]
public class ArgsBridge
{
	private List<string> _aErrors = new List<string>();
	// Los índices de la línea que son del parser: el verbo, las opciones y sus valores, '--' y
	// los posicionales. Un --format no declarado no entra: es del host.
	private HashSet<int> _aClaims = new HashSet<int>();
	private CommandSpec _oCmd;
	private Dictionary<string, object> _aValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Never throws: whatever is wrong with the line ends up in the error list. With an empty
	/// schema nothing is parsed and the line goes to the component's Run as it is.
	/// </summary>
	public ArgsBridge(string[] args, CommandSchema oSchema)
	{
		try {
			if (args != null && oSchema != null && !oSchema.IsEmpty) Parse(args, oSchema);
		} catch (Exception oEx) {
			_aErrors.Add(oEx.Message);
		}
	}

	public bool HasErrors() { return _aErrors.Count > 0; }

	public int ErrorCount() { return _aErrors.Count; }

	/// <summary>1-based; "" outside the list.</summary>
	public string ErrorAt(int nIndex)
	{
		return nIndex >= 1 && nIndex <= _aErrors.Count ? _aErrors[nIndex - 1] : "";
	}

	public bool IsSchemaDriven() { return _oCmd != null; }

	public string MatchedCommand() { return _oCmd == null ? "" : _oCmd.Verb; }

	/// <summary>0-based index of the line.</summary>
	public bool LineClaims(int nIndex) { return _aClaims.Contains(nIndex); }

	/// <summary>
	/// The values of the command's signature, in its order, as InvokeMember passes them: text,
	/// int, double, DateTime, bool, or string[] for a last "name..." positional. A value that is
	/// neither given nor defaulted arrives as .F., as an unpassed VFP parameter does.
	/// </summary>
	public object[] SignatureValues(CommandSpec oCmd)
	{
		List<object> aOut = new List<object>();
		foreach (string cName in oCmd.Signature) {
			object oValue;
			aOut.Add(_aValues.TryGetValue(cName, out oValue) ? oValue : false);
		}
		return aOut.ToArray();
	}

	private void Parse(string[] args, CommandSchema oSchema)
	{
		string cCli = oSchema.CliName;
		int i = SkipFormat(args, 0, null);
		if (i >= args.Length) return;
		string cFirst = args[i];
		if (cFirst == "--") {
			_aErrors.Add(Msg.T("dashdash_before"));
			return;
		}
		_oCmd = oSchema.FindCommand(cFirst);
		if (_oCmd == null) {
			CommandSpec oDashed = cFirst.StartsWith("-") ? oSchema.FindCommand(cFirst.TrimStart('-')) : null;
			if (oDashed != null) {
				_aErrors.Add(Msg.T("no_dashes", cFirst, oDashed.Verb, cCli));
			} else if (cFirst.StartsWith("-")) {
				_aErrors.Add(Msg.T("missing_command", cFirst, cCli));
			} else {
				_aErrors.Add(Msg.T("unknown_command", cFirst));
			}
			return;
		}
		_aClaims.Add(i);

		List<string> aPositionals = new List<string>();
		HashSet<string> aGiven = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		bool lOnlyPositionals = false;
		for (i = i + 1; i < args.Length; i++) {
			string cArg = args[i];
			if (lOnlyPositionals || cArg == "-" || !cArg.StartsWith("-")) {
				_aClaims.Add(i);
				aPositionals.Add(cArg);
			} else if (cArg == "--") {
				_aClaims.Add(i);
				lOnlyPositionals = true;
			} else if (cArg.StartsWith("--")) {
				i = LongOption(args, i, aGiven);
			} else {
				i = ShortOptions(args, i, aGiven);
			}
		}

		foreach (ArgSpec oOpt in _oCmd.Options) {
			if (aGiven.Contains(oOpt.Name)) continue;
			if (oOpt.IsFlag) {
				_aValues[oOpt.Name] = false;
			} else if (oOpt.Required) {
				_aErrors.Add(Msg.T("missing_required", oOpt.Name));
			} else if (oOpt.DefaultValue.Length > 0) {
				Default(oOpt, "--" + oOpt.Name);
			}
		}
		Positionals(aPositionals);
	}

	// Salta un --format que el comando no declara (y su valor): es del host.
	private int SkipFormat(string[] args, int i, CommandSpec oCmd)
	{
		while (i < args.Length && IsHostFormat(args[i], oCmd)) {
			i += args[i].Contains("=") ? 1 : 2;
		}
		return i;
	}

	private static bool IsHostFormat(string cArg, CommandSpec oCmd)
	{
		if (!cArg.StartsWith("--")) return false;
		string cName = cArg.Substring(2).Split('=')[0];
		return string.Equals(cName, OutputFormat.OPTION_NAME, StringComparison.OrdinalIgnoreCase)
			&& (oCmd == null || oCmd.FindOption(cName) == null);
	}

	private int LongOption(string[] args, int i, HashSet<string> aGiven)
	{
		string cArg = args[i];
		string cName = cArg.Substring(2);
		string cValue = null;
		int nEq = cName.IndexOf('=');
		if (nEq >= 0) {
			cValue = cName.Substring(nEq + 1);
			cName = cName.Substring(0, nEq);
		}
		ArgSpec oOpt = _oCmd.FindOption(cName);
		if (oOpt == null) {
			if (IsHostFormat(cArg, _oCmd)) return SkipFormat(args, i, _oCmd) - 1;
			string cNear = Nearest(cName);
			_aErrors.Add(Msg.T("unknown_option", "--" + cName, cNear.Length > 0 ? Msg.T("did_you_mean", cNear) : ""));
			return i;
		}
		_aClaims.Add(i);
		aGiven.Add(oOpt.Name);
		if (oOpt.IsFlag) {
			if (cValue != null) {
				_aErrors.Add(Msg.T("flag_no_value", oOpt.Name, cArg));
			} else {
				_aValues[oOpt.Name] = true;
			}
			return i;
		}
		return Value(args, i, oOpt, "--" + oOpt.Name, cValue, Msg.T("option_needs_value", oOpt.Name));
	}

	// El valor de una opción: el que viene pegado, o el argumento siguiente, empiece como empiece.
	private int Value(string[] args, int i, ArgSpec oOpt, string cShown, string cInline, string cNeedsValue)
	{
		if (cInline == null) {
			if (i + 1 >= args.Length) {
				_aErrors.Add(cNeedsValue);
				return i;
			}
			i++;
			_aClaims.Add(i);
			cInline = args[i];
		}
		Store(oOpt, cShown, cInline);
		return i;
	}

	// -v, -n 5, -n5, -abc (flags juntos), o un alias de varias letras entero.
	private int ShortOptions(string[] args, int i, HashSet<string> aGiven)
	{
		string cArg = args[i];
		string cBody = cArg.Substring(1);
		string cWhole = cBody.Split('=')[0];
		ArgSpec oWhole = Short(cWhole);
		_aClaims.Add(i);
		if (oWhole != null && (cWhole.Length > 1 || cBody.Contains("="))) {
			aGiven.Add(oWhole.Name);
			if (oWhole.IsFlag) {
				if (cBody.Contains("=")) _aErrors.Add(Msg.T("flag_no_value", oWhole.Name, cArg));
				else _aValues[oWhole.Name] = true;
				return i;
			}
			return Value(args, i, oWhole, "-" + cWhole, cBody.Contains("=") ? cBody.Substring(cWhole.Length + 1) : null,
				Msg.T("short_needs_value", cWhole));
		}
		for (int n = 0; n < cBody.Length; n++) {
			string cChar = cBody.Substring(n, 1);
			ArgSpec oOpt = Short(cChar);
			if (oOpt == null) {
				_aErrors.Add(Msg.T("unknown_short", cChar, cArg));
				return i;
			}
			aGiven.Add(oOpt.Name);
			if (oOpt.IsFlag) {
				_aValues[oOpt.Name] = true;
				continue;
			}
			string cRest = cBody.Substring(n + 1);
			return Value(args, i, oOpt, "-" + cChar, cRest.Length > 0 ? cRest.TrimStart('=') : null, Msg.T("short_needs_value", cChar));
		}
		return i;
	}

	private ArgSpec Short(string cAlias)
	{
		foreach (ArgSpec oOpt in _oCmd.Options) {
			if (oOpt.Alias.Length > 0 && string.Equals(oOpt.Alias, cAlias, StringComparison.Ordinal)) return oOpt;
		}
		return null;
	}

	// El nombre declarado más parecido, a dos ediciones como mucho o que empieza por lo escrito;
	// "" si ninguno.
	private string Nearest(string cName)
	{
		string cBest = "";
		int nBest = 3;
		foreach (ArgSpec oOpt in _oCmd.Options) {
			int nDist = oOpt.Name.StartsWith(cName, StringComparison.OrdinalIgnoreCase) ? 1
				: Distance(cName.ToLowerInvariant(), oOpt.Name.ToLowerInvariant());
			if (nDist < nBest) {
				nBest = nDist;
				cBest = oOpt.Name;
			}
		}
		return cBest;
	}

	private static int Distance(string a, string b)
	{
		int[,] d = new int[a.Length + 1, b.Length + 1];
		for (int x = 0; x <= a.Length; x++) d[x, 0] = x;
		for (int y = 0; y <= b.Length; y++) d[0, y] = y;
		for (int x = 1; x <= a.Length; x++) {
			for (int y = 1; y <= b.Length; y++) {
				int nCost = a[x - 1] == b[y - 1] ? 0 : 1;
				d[x, y] = Math.Min(Math.Min(d[x - 1, y] + 1, d[x, y - 1] + 1), d[x - 1, y - 1] + nCost);
			}
		}
		return d[a.Length, b.Length];
	}

	private void Positionals(List<string> aGiven)
	{
		List<ArgSpec> aSpecs = _oCmd.Positionals;
		int nSpecs = aSpecs.Count;
		bool lRest = nSpecs > 0 && aSpecs[nSpecs - 1].Name.EndsWith("...");
		for (int n = 0; n < nSpecs; n++) {
			ArgSpec oPos = aSpecs[n];
			if (lRest && n == nSpecs - 1) {
				List<string> aRest = aGiven.Count > n ? aGiven.GetRange(n, aGiven.Count - n) : new List<string>();
				if (aRest.Count == 0 && oPos.Required) {
					_aErrors.Add(Msg.T("missing_positionals", _oCmd.Verb));
					return;
				}
				_aValues[oPos.Name] = aRest.ToArray();
			} else if (n < aGiven.Count) {
				Store(oPos, oPos.Name, aGiven[n]);
			} else if (oPos.Required) {
				_aErrors.Add(Msg.T("missing_positionals", _oCmd.Verb));
				return;
			} else if (oPos.DefaultValue.Length > 0) {
				Default(oPos, oPos.Name);
			}
		}
		if (!lRest && aGiven.Count > nSpecs) {
			List<string> aExtra = aGiven.GetRange(nSpecs, aGiven.Count - nSpecs);
			string cTakes = nSpecs == 0 ? Msg.T("takes_none") : nSpecs == 1 ? Msg.T("takes_one") : Msg.T("takes_n", nSpecs);
			if (aExtra.Count == 1) {
				_aErrors.Add(Msg.T("extra_one", nSpecs + 1, aExtra[0], "(" + _oCmd.Verb + " " + cTakes + ")"));
			} else {
				_aErrors.Add(Msg.T("extra_many", (nSpecs + 1) + "-" + aGiven.Count, string.Join("', '", aExtra.ToArray()), "(" + _oCmd.Verb + " " + cTakes + ")"));
			}
		}
	}

	private void Default(ArgSpec oArg, string cShown)
	{
		string cError;
		object oValue = Typed(oArg, cShown, oArg.DefaultValue, out cError);
		if (cError != null) {
			_aErrors.Add(Msg.T("bad_default", oArg.Name, cError));
		} else {
			_aValues[oArg.Name] = oValue;
		}
	}

	private void Store(ArgSpec oArg, string cShown, string cValue)
	{
		string cError;
		object oValue = Typed(oArg, cShown, cValue, out cError);
		if (cError != null) {
			_aErrors.Add(cError);
		} else {
			_aValues[oArg.Name] = oValue;
		}
	}

	// El valor tipado; con error, null y el texto del error.
	private static object Typed(ArgSpec oArg, string cShown, string cValue, out string cError)
	{
		cError = null;
		switch (oArg.TypeName) {
			case "int":
				long nInt;
				if (long.TryParse(cValue, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out nInt)) {
					return nInt >= int.MinValue && nInt <= int.MaxValue ? (object)(int)nInt : (double)nInt;
				}
				cError = Msg.T("not_integer", cShown, cValue);
				return null;
			case "num":
				double nNum;
				if (double.TryParse(cValue, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out nNum)) return nNum;
				cError = Msg.T("not_number", cShown, cValue);
				return null;
			case "date":
				DateTime dValue;
				if (DateTime.TryParseExact(cValue, new[] { "yyyy-MM-dd", "yyyy-MM-dd'T'HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out dValue)) return dValue;
				// Una fecha escrita de otro modo que se entiende sin duda se propone bien escrita.
				string cTry = "";
				if (DateTime.TryParseExact(cValue, new[] { "yyyy/MM/dd", "yyyy.MM.dd", "yyyyMMdd", "yyyy-M-d", "yyyy/M/d" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out dValue))
					cTry = Msg.T("try_date", dValue.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
				cError = Msg.T("not_date", cShown, cValue, cTry);
				return null;
			case "flag":
				return true;
			case "enum":
				foreach (string cOk in oArg.EnumValues) {
					if (string.Equals(cOk, cValue, StringComparison.OrdinalIgnoreCase)) return cOk;
				}
				cError = Msg.T("not_in_enum", cShown, cValue, string.Join(", ", oArg.EnumValues.ToArray()));
				return null;
			default:
				return cValue;
		}
	}
}
