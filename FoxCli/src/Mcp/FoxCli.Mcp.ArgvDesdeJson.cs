/*
 * Turns tools/call JSON arguments for one command into an argv array. The verb comes first, then
 * declared options as --name=value (or a bare --name for a true flag), then undeclared keys passed
 * through, then positionals after a "--" item. On a JSON type mismatch it returns null with
 * cRechazo holding the message; on success cRechazo stays null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using FoxCli.Host;

namespace FoxCli.Mcp;

// Arma la línea de comandos de la CLI a partir de los argumentos JSON de tools/call.
internal static class ArgvDesdeJson
{
	internal static string[] Construir (string cCli, CommandSpec oCmd, JsonNode oJson, out string cRechazo)
	{
		cRechazo = null;
		List<string> aArgv = new List<string>();
		aArgv.Add(oCmd.Verb);

		JsonObject oObjeto;
		// Absent arguments count as an empty object. Any other non-object value is rejected.
		if (oJson == null) {
			oObjeto = new JsonObject();
		} else if (oJson is JsonObject) {
			oObjeto = (JsonObject)oJson;
		} else {
			cRechazo = Msg.T("mcp_not_object", cCli, oCmd.Verb, Tipo(oJson));
			return null;
		}

		JsonNode oValor;
		string cValor;
		// Positional names are registered first so the pass-through loop does not emit them as
		// options. Ordinal comparison means keys must match the declared names' case exactly.
		HashSet<string> aConocidos = new HashSet<string>(StringComparer.Ordinal);
		foreach (ArgSpec oSpec in oCmd.Positionals) {
			aConocidos.Add(oSpec.Name);
		}

		// Opciones declaradas.
		foreach (ArgSpec oSpec in oCmd.Options) {
			aConocidos.Add(oSpec.Name);
			// Missing keys and JSON null are both skipped, so the CLI sees the option as not
			// given.
			if (!oObjeto.TryGetPropertyValue(oSpec.Name, out oValor) || oValor == null) continue;
			// True emits "--name" and false emits nothing. Any other kind, including the string
			// "true", is rejected.
			if (oSpec.IsFlag) {
				JsonValueKind nKind = oValor.GetValueKind();
				if (nKind == JsonValueKind.True) {
					aArgv.Add("--" + oSpec.Name);
				} else if (nKind != JsonValueKind.False) {
					cRechazo = Rechazo(cCli, oSpec.Name, Msg.T("mcp_type_boolean"), oValor);
					return null;
				}
				continue;
			}
			cValor = Escalar(oValor);
			if (cValor == null) {
				cRechazo = Rechazo(cCli, oSpec.Name, CommandSchema.TypeWord(oSpec), oValor);
				return null;
			}
			// For example, {"count":5} becomes "--count=5".
			aArgv.Add("--" + oSpec.Name + "=" + cValor);
		}

		// Lo que no está declarado pasa tal cual: la validación de la CLI lo rechaza.
		foreach (KeyValuePair<string, JsonNode> oPar in oObjeto) {
			if (aConocidos.Contains(oPar.Key) || oPar.Value == null) continue;
			// For example, {"x":"y"} becomes "--x=y". A non-scalar value such as true or an array
			// becomes a bare "--x".
			cValor = Escalar(oPar.Value);
			if (cValor == null) {
				aArgv.Add("--" + oPar.Key);
			} else {
				aArgv.Add("--" + oPar.Key + "=" + cValor);
			}
		}

		// Positionales, en orden, hasta el primero que falte. El último con "..."
		// acepta un array.
		List<string> aPosicionales = new List<string>();
		for (int n = 0; n <= oCmd.Positionals.Count - 1; n++) {
			ArgSpec oSpec = oCmd.Positionals[n];
			// Stops at the first missing positional, so later positionals are dropped even when
			// present.
			if (!oObjeto.TryGetPropertyValue(oSpec.Name, out oValor) || oValor == null) break;
			// Only the last positional, and only if its name ends in "...", accepts an array. Each
			// array item must itself be a string or number.
			bool lBolsa = n == oCmd.Positionals.Count - 1 && oSpec.Name.EndsWith("...");
			if (oValor is JsonArray) {
				if (!lBolsa) {
					cRechazo = Rechazo(cCli, oSpec.Name, CommandSchema.TypeWord(oSpec), oValor);
					return null;
				}
				foreach (JsonNode oItem in (JsonArray)oValor) {
					cValor = Escalar(oItem);
					if (cValor == null) {
						cRechazo = Rechazo(cCli, oSpec.Name, CommandSchema.TypeWord(oSpec), oItem);
						return null;
					}
					aPosicionales.Add(cValor);
				}
			} else {
				cValor = Escalar(oValor);
				if (cValor == null) {
					cRechazo = Rechazo(cCli, oSpec.Name, CommandSchema.TypeWord(oSpec), oValor);
					return null;
				}
				aPosicionales.Add(cValor);
			}
		}
		// The "--" item is added only when at least one positional value was collected.
		if (aPosicionales.Count > 0) {
			aArgv.Add("--");
			aArgv.AddRange(aPosicionales);
		}
		return aArgv.ToArray();
	}

	// Texto de un escalar (cadena o número); null para todo lo demás.
	private static string Escalar (JsonNode oNodo)
	{
		// A string yields its value and a number yields its JSON text, so 5 becomes "5".
		if (oNodo == null) return null;
		switch (oNodo.GetValueKind()) {
			case JsonValueKind.String:
				return oNodo.GetValue<string>();
			case JsonValueKind.Number:
				return oNodo.ToJsonString();
			default:
				return null;
		}
	}

	private static string Rechazo (string cCli, string cNombre, string cEspera, JsonNode oNodo)
	{
		return Msg.T("mcp_expects", cCli, cNombre, cEspera, Tipo(oNodo));
	}

	private static string Tipo (JsonNode oNodo)
	{
		// Names the JSON kind for rejection messages. Null and undefined both read "null".
		if (oNodo == null) return "null";
		switch (oNodo.GetValueKind()) {
			case JsonValueKind.Object:
				return Msg.T("mcp_type_object");
			case JsonValueKind.Array:
				return Msg.T("mcp_type_array");
			case JsonValueKind.String:
				return Msg.T("mcp_type_text");
			case JsonValueKind.Number:
				return Msg.T("mcp_type_number");
			case JsonValueKind.True:
			case JsonValueKind.False:
				return Msg.T("mcp_type_boolean");
			default:
				return "null";
		}
	}
}
