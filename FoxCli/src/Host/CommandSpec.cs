// CommandSpec.cs
// Un comando: su verbo, su método y sus argumentos tipados.

using System;
using System.Collections.Generic;
using FoxCli.Host;

namespace FoxCli.Host;

/// <summary>
/// One documented exit outcome; Code stays text so a single note can cover several codes.
/// </summary>
public class ExitNote
{
	/// <summary>El código tal como se muestra: "0", "1", "2" o "3,4,130".</summary>
	public string Code { get; set; }
	public string Meaning { get; set; }

	public ExitNote (string cCode, string cMeaning)
	{
		Code = cCode;
		Meaning = cMeaning;
	}
}

/// <summary>
/// Lists start empty, never null, so lookups and loops need no null checks.
/// </summary>
public class CommandSpec
{
	public string Verb { get; set; }
	public string Method { get; set; }
	public string Description { get; set; }
	public List<ArgSpec> Options { get; set; }
	public List<ArgSpec> Positionals { get; set; }
	public List<string> Doc { get; set; }
	public List<string> Examples { get; set; }
	public List<ExitNote> Exits { get; set; }

	// Derivadas de la firma del método.
	/// <summary>Los parámetros declarados en el método, en orden.</summary>
	public List<string> Signature { get; set; }
	public bool IsSigned { get; set; }
	/// <summary>true si el comando no modifica nada: la herramienta se anuncia como de solo lectura.</summary>
	public bool IsReadOnly { get; set; }

	public CommandSpec()
	{
		Verb = "";
		Method = "";
		Description = "";
		Options = new List<ArgSpec>();
		Positionals = new List<ArgSpec>();
		Signature = new List<string>();
		Doc = new List<string>();
		Examples = new List<string>();
		Exits = new List<ExitNote>();
	}

	/// <summary>
	/// Positionals match by name only, ignoring case; options also accept their alias.
	/// </summary>
	public ArgSpec FindPositional (string cName)
	{
		foreach (ArgSpec oArg in Positionals) {
			if (String.Equals(oArg.Name, cName, StringComparison.OrdinalIgnoreCase)) return oArg;
		}
		return null;
	}

	public ArgSpec FindOption (string cName)
	{
		foreach (ArgSpec oArg in Options) {
			if (oArg.Matches(cName)) return oArg;
		}
		return null;
	}
}
