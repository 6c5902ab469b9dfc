using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Nexum.Mcp.Server.Core;

namespace VfpDocs;

/// <summary>A symbol a field note is about: a name, a kind and an optional title.</summary>
public class NoteSymbol
{
    public string? Name { get; set; }
    public string? Kind { get; set; }
    public string Title { get; set; } = "";

    public override string ToString()
        => Name + " (" + Kind + (Title == "" ? "" : ", '" + Title + "'") + ")";
}

/// <summary>A field note: its id, the rules it verified, its symbols, its text, the engines it
/// was measured on and the program that backs it.</summary>
public class NoteEntry
{
    public string? Id { get; set; }
    public List<string> Rules { get; set; } = new List<string>();
    public List<NoteSymbol> Symbols { get; set; } = new List<NoteSymbol>();
    public string? Text { get; set; }
    public List<string> Engines { get; set; } = new List<string>();
    public string? Measure { get; set; }

    public string Origin => NoteEngines.Origin(Engines);
}

/// <summary>
/// The engines a field note was measured on. A note with no result on one of them is not a
/// note on that engine.
///
/// <para><b>vfp9</b> is VFP 9 SP2.<br/>
/// <b>vfpa-x86</b> and <b>vfpa-x64</b> are VFP Advanced 10.2, 32-bit and 64-bit.</para>
/// </summary>
public static class NoteEngines
{
    public const string Vfp9 = "vfp9";
    public const string VfpaX86 = "vfpa-x86";
    public const string VfpaX64 = "vfpa-x64";

    public static string[] Known()
        => new[] { Vfp9, VfpaX86, VfpaX64 };

    /// <summary>
    /// The origin shown with a note: "vfpdocs field note, measured on VFP 9 SP2 and VFP
    /// Advanced 10.2 (32-bit and 64-bit); not part of the Microsoft documentation".
    /// </summary>
    public static string Origin(IList<string> motores)
    {
        // Only the known engines are named; with an empty list the text reads "measured on ; not
        // part…".
        var partes = new List<string>();
        if (motores.Contains(Vfp9)) partes.Add("VFP 9 SP2");

        var advanced = new List<string>();
        if (motores.Contains(VfpaX86)) advanced.Add("32-bit");
        if (motores.Contains(VfpaX64)) advanced.Add("64-bit");
        if (advanced.Count > 0) partes.Add("VFP Advanced 10.2 (" + string.Join(" and ", advanced) + ")");

        // Engines appear in a fixed order, whatever the order in the list. For example {vfpa-x64,
        // vfp9} gives "VFP 9 SP2 and VFP Advanced 10.2 (64-bit)".
        return "vfpdocs field note, measured on " + string.Join(" and ", partes)
            + "; not part of the Microsoft documentation";
    }
}

/// <summary>
/// The field notes: short observations gathered by running sample programs on a copy of
/// Visual FoxPro. A note never touches a documentation entry - it lives in a file of its own
/// and is served apart from the documentation.
/// </summary>
public class NotesSourceReader : ISourceReader
{
    public const string KindName = "notes";
    public const string Format = "vfpdocs-notes/1";
    public const string Invalid = "invalid_notes";

    /// <summary>
    /// The longest text of a note. A note is a sentence or two; the limit keeps it from
    /// becoming a manual.
    /// </summary>
    public const int MaxTextChars = 800;

    public string Kind => KindName;

    /// <summary>True when the path names a notes file: it ends in .notes.json, or it is a JSON
    /// file whose format says so (the editor's open dialog filters by extension, and a field-note
    /// file should open from there like the other documents).</summary>
    public static bool Handles(string ruta)
    {
        // Anything not ending in .json is rejected without touching the disk; a .notes.json name
        // is accepted without being read.
        if (ruta == null || !ruta.Trim().EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return false;
        if (ruta.Trim().EndsWith(".notes.json", StringComparison.OrdinalIgnoreCase)) return true;
        try
        {
            var abs = Path.GetFullPath(ruta);
            // Any other .json file is read and parsed whole to check its 'format'. Parse or read
            // errors land in the catch below and mean "not a notes file".
            return File.Exists(abs)
                && JsonNode.Parse(File.ReadAllText(abs)) is JsonObject objeto
                && TermsSourceReader.Text(objeto["format"]) == Format;
        }
        catch (Exception) { return false; }  // an unreadable file is not a notes file
    }

    public string? QuickHash(string ruta)
    {
        try
        {
            var abs = Path.GetFullPath(ruta);
            return File.Exists(abs) ? ChmSourceReader.FileHash(abs) : null;
        }
        catch (Exception) { return null; }   // not a path this reader handles
    }

    public SourceData Open(string ruta)
    {
        var abs = Path.GetFullPath(ruta);
        if (!File.Exists(abs))
            throw new IngestException("source_not_found", $"there is no notes file at '{abs}'",
                "Pass the path of a notes file (notes\\vfp9.notes.json).");

        return new SourceData
        {
            Path = abs, Kind = KindName, Sha256 = ChmSourceReader.FileHash(abs),
            License = "vfpdocs field notes: short notes written by the vfpdocs project, each one " +
                      "backed by a test program run on Visual FoxPro. They are not part of the " +
                      "Microsoft documentation, and they are served apart from it.",
            Notes = Parse(File.ReadAllText(abs), abs),
        };
    }

    /// <summary>
    /// The notes of a notes file, one {id, symbols, text, engines, measure}.
    ///
    /// An id is a slug - lowercase letters, digits and hyphens. A symbol is a {name, kind,
    /// title} compared without caring about case.
    ///
    /// Every error is reported at once, quoting the note, so that a file is not fixed one
    /// problem at a time.
    /// </summary>
    public static List<NoteEntry> Parse(string texto, string ruta)
    {
        JsonNode raiz;
        // Unlike the vocabulary, duplicate properties are not allowed here, so a repeated key
        // makes the file invalid JSON, found while parsing.
        try { raiz = JsonNode.Parse(texto, null, new JsonDocumentOptions { AllowDuplicateProperties = false })!; }
        catch (Exception ex)
        {
            throw new IngestException(Invalid, $"'{ruta}' is not valid JSON: {ex.Message}",
                "Fix the notes file: it is a JSON object with a 'notes' array.");
        }
        if (raiz is not JsonObject objeto || objeto[KindName] is not JsonArray entradas)
            throw new IngestException(Invalid, $"'{ruta}' has no 'notes' array",
                "A notes file is a JSON object with a 'notes' array of {id, symbols, text, engines, measure}.");

        var formatoLeido = TermsSourceReader.Text(raiz["format"]);
        if (raiz["format"] != null && formatoLeido != Format)
            throw new IngestException(Invalid,
                $"'{ruta}' is in the format '{formatoLeido ?? raiz["format"]!.ToJsonString()}', and this vfpdocs reads '{Format}'",
                $"Use a notes file in the format {Format}.");

        var resultado = new List<NoteEntry>();
        var problemas = new List<string>();
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var motoresConocidos = NoteEngines.Known();
        int indice = 0;

        foreach (var nodo in entradas)
        {
            indice++;
            var donde = $"note {indice}";
            if (nodo is not JsonObject obj) { problemas.Add($"{donde} is not an object"); continue; }

            var nota = new NoteEntry { Id = TermsSourceReader.Text(obj["id"]) };
            // The pattern allows no leading, trailing or doubled hyphens. For example "set-near-2"
            // passes, while "-a", "a--b" and "A" fail; without a valid id the rest of the note is
            // not checked.
            if (string.IsNullOrWhiteSpace(nota.Id) || !Regex.IsMatch(nota.Id, "^[a-z0-9]+(-[a-z0-9]+)*$"))
                { problemas.Add($"{donde} needs an 'id' of lowercase letters, digits and hyphens"); continue; }
            donde = $"{donde} ({nota.Id})";
            // Ids are compared case-insensitively, although the pattern already allows only
            // lowercase.
            if (!ids.Add(nota.Id)) problemas.Add($"{donde} repeats its id");

            // The rules the measurement verified; optional.
            if (obj["rules"] is JsonArray reglas)
            {
                foreach (var nRegla in reglas)
                {
                    var regla = TermsSourceReader.Text(nRegla);
                    // Blank or non-string rules are dropped silently; they are never reported as
                    // problems.
                    if (!string.IsNullOrWhiteSpace(regla)) nota.Rules.Add(regla.Trim());
                }
            }

            if (obj["symbols"] is not JsonArray simbolos || simbolos.Count == 0)
                { problemas.Add($"{donde} has no 'symbols'"); continue; }

            var repetidos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Symbols that are not objects fall through with an empty name and are reported as
            // missing a name and a kind.
            foreach (var nSimbolo in simbolos)
            {
                var simbolo = new NoteSymbol();
                if (nSimbolo is JsonObject so)
                {
                    simbolo.Name = TermsSourceReader.Text(so["name"]);
                    simbolo.Kind = TermsSourceReader.Text(so["kind"]);
                    simbolo.Title = (TermsSourceReader.Text(so["title"]) ?? "").Trim();
                }
                if (string.IsNullOrWhiteSpace(simbolo.Name) || string.IsNullOrWhiteSpace(simbolo.Kind))
                    { problemas.Add($"{donde} has a symbol without a 'name' and a 'kind'"); continue; }

                simbolo.Name = simbolo.Name!.Trim();
                simbolo.Kind = simbolo.Kind!.Trim();
                // Duplicates are detected on ToString() with case ignored, so "Foo (function)" and
                // "FOO (FUNCTION)" clash, and a title makes them differ.
                if (!repetidos.Add(simbolo.ToString()))
                    { problemas.Add($"{donde} repeats the symbol {simbolo}"); continue; }
                nota.Symbols.Add(simbolo);
            }

            nota.Text = TermsSourceReader.Text(obj["text"]);
            if (string.IsNullOrWhiteSpace(nota.Text))
                problemas.Add($"{donde} has no 'text'");
            else
            {
                nota.Text = nota.Text.Trim();
                // The length is measured after trimming, in UTF-16 characters.
                if (nota.Text.Length > MaxTextChars)
                    problemas.Add($"{donde} has a text of {nota.Text.Length} characters, and the limit is {MaxTextChars}");
            }

            // A note that names no engine could not be told apart from an omission.
            if (obj["engines"] is not JsonArray motores || motores.Count == 0)
                problemas.Add($"{donde} has no 'engines'");
            else
            {
                foreach (var nMotor in motores)
                {
                    var motor = TermsSourceReader.Text(nMotor);
                    // Engines must match exactly, case-sensitively, one of NoteEngines.Known().
                    if (motor == null || !motoresConocidos.Contains(motor))
                        problemas.Add($"{donde} has the engine {nMotor?.ToJsonString() ?? "null"}, not one of {string.Join(", ", motoresConocidos)}");
                    else if (nota.Engines.Contains(motor))
                        problemas.Add($"{donde} repeats the engine '{motor}'");
                    else nota.Engines.Add(motor);
                }
            }

            nota.Measure = TermsSourceReader.Text(obj["measure"]);
            if (string.IsNullOrWhiteSpace(nota.Measure))
                problemas.Add($"{donde} has no 'measure': the program that backs it");

            // A note is kept even with text, engine or measure problems, so later checks still run
            // and every problem is reported together.
            resultado.Add(nota);
        }

        if (problemas.Count > 0)
        {
            // The same limit as the vocabulary's: only the first MaxProblems are quoted.
            var detalle = string.Join("; ", problemas.Take(TermsSourceReader.MaxProblems));
            var mas = problemas.Count > TermsSourceReader.MaxProblems ? $" (and {problemas.Count - TermsSourceReader.MaxProblems} more)" : "";
            throw new IngestException(Invalid, $"'{ruta}' has {problemas.Count} problems: {detalle}{mas}",
                "Fix the notes named and run the ingestion again; nothing was written.");
        }
        return resultado;
    }
}
