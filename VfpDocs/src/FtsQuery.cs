using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace VfpDocs;

/// <summary>
/// Per-field multipliers for match scoring; a name hit counts ten times a body hit and twice a
/// summary hit.
/// </summary>
public static class SearchWeights
{
    public const double Name = 10;
    public const double Title = 6;
    public const double Summary = 3;
    public const double Terms = 3;
    public const double Notes = 1;
    public const double Heading = 1;
    public const double Body = 1;
    public const double Sections = 0.5;

    /// <summary>
    /// Scales a topic's score by its kind so reference pages outrank samples, errors and UI pages;
    /// unrecognised kinds keep full weight.
    /// </summary>
    public static double KindFactor(string kind) => kind switch
    {
        "reference" => 1.0,
        "command" => 1.0,
        "function" => 1.0,
        "property" => 1.0,
        "event" => 1.0,
        "method" => 1.0,
        "sample" => 0.6,
        "ui_reference" => 0.6,
        "error" => 0.5,
        "other" => 0.5,
        "member_list" => 0.8,
        _ => 1.0  // for unknown kinds
    };
}

/// <summary>Pure query shaping — no engine/SQL I/O (unit-testable).</summary>
public static class FtsQuery
{
    /// <summary>
    /// Builds a fresh set on every call, so callers may change it without affecting later queries.
    /// </summary>
    public static HashSet<string> StopWords() => new(new[]
    {
        "a", "an", "the", "of", "to", "in", "into", "from", "for", "on", "at", "by", "with", "and", "or", "is", "are", "be", "as", "it", "its",
        "this", "that", "these", "those", "how", "what", "which",
    });

    /// <summary>Split a free-text query: lower-case word tokens, stop words removed
    /// (kept when they would empty it), capped at 12 terms.</summary>
    public static List<string> Words(string consulta)
    {
        List<string> palabras = new();
        if (consulta != null)
        {
            // Letters, digits and underscore form a token, so "SET-FILTER" yields "set" and
            // "filter".
            foreach (Match m in Regex.Matches(consulta, @"[\p{L}\p{N}_]+"))
            {
                string w = m.Value.ToLowerInvariant();
                // Keeps first occurrence order while dropping repeats, so "Name name" gives one
                // term.
                if (!palabras.Contains(w))
                {
                    palabras.Add(w);
                }
            }
        }

        HashSet<string> vacias = StopWords();
        List<string> utiles = palabras.Where(w => !vacias.Contains(w)).ToList();
        // A query of only stop words, e.g. "how to", is kept whole instead of becoming empty; the
        // cap applies after filtering.
        return (utiles.Count > 0 ? utiles : palabras).Take(DocsLimits.QueryWords).ToList();
    }

    /// <summary>FTS5 string: <c>"word"*</c> terms joined by <c>AND</c>/<c>OR</c>. Tokens
    /// are already word-chars; quotes are stripped defensively before quoting.</summary>
    public static string Build(IEnumerable<string> palabras, string op)
    {
        // Each term becomes a quoted prefix match, e.g. ["set","filter"] with "AND" gives "set"*
        // AND "filter"*. An empty list yields an empty string.
        return string.Join($" {op} ", palabras.Select(w => $"\"{w.Replace("\"", "")}\"*"));
    }
}
