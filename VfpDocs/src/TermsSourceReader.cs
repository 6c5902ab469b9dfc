using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Nexum.Mcp.Server.Core;

namespace VfpDocs;

/// <summary>
/// An entry of a vocabulary: a name and a kind, an optional title and family, and its search terms.
/// </summary>
public class TermEntry
{
    public string? Name { get; set; }
    public string? Kind { get; set; }
    public string Title { get; set; } = "";
    public string? Family { get; set; }
    public List<string> Terms { get; set; } = new List<string>();

    public override string ToString()
        => Name + " (" + Kind + (Title == "" ? "" : ", '" + Title + "'") + ")";
}

/// <summary>
/// A vocabulary: search terms that vfpdocs writes for the commands and functions of Visual
/// FoxPro, so that a question about a command (VALIDATE RECORD, CLEAR EVENTS, ALTER TABLE) finds
/// the topic that describes it.
///
/// These are not Microsoft's words: they are written by this project and kept in a file apart
/// from the documentation.
/// </summary>
public class TermsSourceReader : ISourceReader
{
    public const string KindName = "terms";
    public const string Format = "vfpdocs-terms/1";
    public const string Invalid = "invalid_terms";
    public const int MaxProblems = 10;

    public string Kind => KindName;

    /// <summary>True when the path ends in .json.</summary>
    public static bool Handles(string ruta)
        => ruta != null && ruta.Trim().EndsWith(".json", StringComparison.OrdinalIgnoreCase);

    public string? QuickHash(string ruta)
    {
        try
        {
            var abs = Path.GetFullPath(ruta);
            return File.Exists(abs) ? ChmSourceReader.FileHash(abs) : null;
        }
        catch (Exception) { return null; }
    }

    public SourceData Open(string ruta)
    {
        var abs = Path.GetFullPath(ruta);
        if (!File.Exists(abs))
            throw new IngestException("source_not_found", $"there is no vocabulary file at '{abs}'",
                "Pass the path of a vocabulary file (vocabulary\\vfp9.terms.json).");

        return new SourceData
        {
            Path = abs, Kind = KindName, Sha256 = ChmSourceReader.FileHash(abs),
            License = "vfpdocs vocabulary: search terms written by the vfpdocs project for the " +
                      "commands and functions of Visual FoxPro. They are not part of the " +
                      "Microsoft documentation and are used only to find topics.",
            Terms = Parse(File.ReadAllText(abs), abs),
        };
    }

    /// <summary>
    /// The entries of a vocabulary, one {name, kind, title, family, terms}. Names and terms are
    /// compared without caring about case.
    ///
    /// Every error is reported at once, quoting the entry, so that a file is not fixed one
    /// problem at a time.
    /// </summary>
    public static List<TermEntry> Parse(string texto, string ruta)
    {
        JsonNode raiz;
        // Duplicate properties are allowed, so a repeated key does not fail the parse; the indexer
        // then returns one of the values.
        try { raiz = JsonNode.Parse(texto, documentOptions: new JsonDocumentOptions { AllowDuplicateProperties = true })!; }
        catch (Exception ex)
        {
            throw new IngestException(Invalid, $"'{ruta}' is not valid JSON: {ex.Message}",
                "Fix the vocabulary file: it is a JSON object with an 'entries' array.");
        }
        // The root must be an object with an 'entries' array; an empty array passes and yields an
        // empty vocabulary.
        if (raiz is not JsonObject objeto || objeto["entries"] is not JsonArray entradas)
            throw new IngestException(Invalid, $"'{ruta}' has no 'entries' array",
                "A vocabulary file is a JSON object with an 'entries' array of {name, kind, terms}.");

        var formatoLeido = Text(raiz["format"]);
        // A missing 'format' is accepted. A present one must equal Format exactly; a non-string
        // value is shown as its raw JSON.
        if (raiz["format"] != null && formatoLeido != Format)
            throw new IngestException(Invalid,
                $"'{ruta}' is in the format '{formatoLeido ?? raiz["format"]!.ToJsonString()}', and this vfpdocs reads '{Format}'",
                $"Use a vocabulary file in the format {Format}.");

        var resultado = new List<TermEntry>();
        var problemas = new List<string>();
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Entries are numbered from 1 in messages, counting every array element, including
        // rejected ones.
        int indice = 0;

        foreach (var nodo in entradas)
        {
            indice++;
            var donde = $"entry {indice}";
            if (nodo is not JsonObject obj) { problemas.Add($"{donde} is not an object"); continue; }

            var entrada = new TermEntry
            {
                Name = Text(obj["name"]),
                Kind = Text(obj["kind"]),
                Title = Text(obj["title"]) ?? "",
                Family = Text(obj["family"]),
            };
            if (string.IsNullOrWhiteSpace(entrada.Name) || string.IsNullOrWhiteSpace(entrada.Kind))
                { problemas.Add($"{donde} needs a 'name' and a 'kind'"); continue; }

            entrada.Name = entrada.Name.Trim();
            entrada.Kind = entrada.Kind.Trim();
            entrada.Title = entrada.Title.Trim();
            // Once name and kind are known, the location label quotes the entry, e.g. "entry 3
            // (ALTER TABLE (command))".
            donde = $"{donde} ({entrada})";

            if (!vistos.Add(entrada.Name + "\u0001" + entrada.Kind + "\u0001" + entrada.Title))
                problemas.Add($"{donde} is repeated");

            // KindName is "terms", so this reads the 'terms' property.
            if (obj[KindName] is not JsonArray terminos || terminos.Count == 0)
                { problemas.Add($"{donde} has no 'terms'"); continue; }

            var repetidos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var nTermino in terminos)
            {
                var termino = Text(nTermino);
                if (string.IsNullOrWhiteSpace(termino)) { problemas.Add($"{donde} has an empty term"); continue; }
                // Terms are trimmed before the duplicate test, so " Foo" and "foo" count as a
                // repeat.
                if (!repetidos.Add(termino.Trim())) { problemas.Add($"{donde} repeats the term '{termino.Trim()}'"); continue; }
                entrada.Terms.Add(termino.Trim());
            }
            resultado.Add(entrada);
        }

        // Any problem rejects the whole file; no partial list is returned. Only the first
        // MaxProblems are listed. With 14 problems the message shows 10 and " (and 4 more)".
        if (problemas.Count > 0)
        {
            var detalle = string.Join("; ", problemas.Take(MaxProblems));
            var mas = problemas.Count > MaxProblems ? $" (and {problemas.Count - MaxProblems} more)" : "";
            throw new IngestException(Invalid, $"'{ruta}' has {problemas.Count} problems: {detalle}{mas}",
                "Fix the entries named and run the ingestion again; nothing was written.");
        }
        return resultado;
    }

    /// <summary>A JSON value that is a string, or null for null, a number or an object.</summary>
    public static string? Text(JsonNode? n)
        => n is JsonValue valor && valor.TryGetValue<string>(out var s) ? s : null;
}
