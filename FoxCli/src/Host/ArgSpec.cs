// ArgSpec.cs
// Qué es un argumento y de qué tipo es.

using System;
using System.Collections.Generic;

namespace FoxCli.Host;

public class ArgSpec
{
	/// <summary>Nombre tal como lo escribe el operador.</summary>
	public string Name { get; set; }
	/// <summary>Alias abreviado. Vacío si no tiene.</summary>
	public string Alias { get; set; }
	/// <summary>Nombre del tipo; "str" si no se indica otro.</summary>
	public string TypeName { get; set; }
	public bool Required { get; set; }
	public string Description { get; set; }
	/// <summary>Valores permitidos. Vacío si no hay restricción.</summary>
	public List<string> EnumValues { get; set; }
	/// <summary>Valor por defecto; vacío si no tiene.</summary>
	public string DefaultValue { get; set; }
	/// <summary>Interruptor: no lleva valor, solo está o no está (--dry-run).</summary>
	public bool IsFlag { get; set; }

	/// <summary>
	/// Every string starts empty and the list starts empty, so callers can test Length or Count
	/// without null checks.
	/// </summary>
	public ArgSpec()
	{
		Name = "";
		Alias = "";
		TypeName = "str";
		Description = "";
		DefaultValue = "";
		EnumValues = new List<string>();
	}

	/// <summary>
	/// Matches the name or, only when an alias exists, the alias, ignoring case; an empty alias
	/// never matches an empty name through this branch.
	/// </summary>
	public bool Matches (string cName)
	{
		if (String.Equals(Name, cName, StringComparison.OrdinalIgnoreCase)) return true;
		if (Alias.Length > 0 && String.Equals(Alias, cName, StringComparison.OrdinalIgnoreCase)) return true;
		return false;
	}
}
