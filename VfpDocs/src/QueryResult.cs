/*
 * Defines the shapes the query layer hands back: topics with their sections, notes and fix data,
 * lookup and error results, and an exception that carries a code, a recovery hint and
 * alternatives. ServedTopic also renders itself as Markdown. Markdown writes the Header, then
 * appends each selected section through SectionText. SectionText uses Mark to compare a section's
 * Edition with the topic's Root and tags only the sections that differ.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;

namespace VfpDocs;

public class QueryException : System.Exception
{
    public string Code { get; set; }
    public string Recovery { get; set; }
    public List<string> Suggestions { get; set; }
    public List<ServedTopic> Choices { get; set; }
    public List<string> Editions { get; set; }
    /// <summary>
    /// The constructor sets every list to an empty one, so callers can add suggestions, choices or
    /// editions without checking for null.
    /// </summary>
    public QueryException(string code, string message, string recovery) : base(message)
    {
        Code = code; Recovery = recovery;
        Suggestions = new List<string>(); Choices = new List<ServedTopic>(); Editions = new List<string>();
    }
}

public class ServedSection
{
    public int Pos { get; set; }
    public string Kind { get; set; }
    public string Heading { get; set; }
    public string Body { get; set; }
    public string Edition { get; set; }
}

public class ServedNote
{
    public string Id { get; set; }
    public string Text { get; set; }
    public string Origin { get; set; }
    public string Edition { get; set; }
}

public class ServedFix
{
    public int Number { get; set; }
    public string Date { get; set; }
    public string DateX86 { get; set; }
    public string DateX64 { get; set; }
    public string Link { get; set; }
    public List<string[]> Related { get; set; }
    /// <summary>
    /// Related starts empty rather than null, so serializers and callers can iterate it safely.
    /// </summary>
    public ServedFix() { Related = new List<string[]>(); }
}

public class ServedTopic
{
    public string Id { get; set; }
    public string Title { get; set; }
    public string Kind { get; set; }
    public string Name { get; set; }
    public string Summary { get; set; }
    public string TocPath { get; set; }
    public string Edition { get; set; }
    public string Root { get; set; }            // la edición raíz del tema
    public List<string> Aliases { get; set; }
    public List<ServedSection> Sections { get; set; }
    public List<ServedNote> Notes { get; set; }
    public ServedFix Fix { get; set; }
    public List<string[]> Fixes { get; set; }
    public List<ServedExample> ApiExamples { get; set; }
    public ServedTopic()
    {
        // All five collections start empty, which Header relies on when it reads Aliases.Count and
        // Markdown relies on when it loops over Sections.
        Aliases = new List<string>(); Sections = new List<ServedSection>(); Notes = new List<ServedNote>();
        Fixes = new List<string[]>(); ApiExamples = new List<ServedExample>();
    }

    // null si corresponde a la raíz; la edición en otro caso.
    public string Mark(string edicion) { return edicion == Root ? null : edicion; }

    // Cadena Markdown del tema; si tipos != null sólo esos tipos de sección, sin mezcla.
    public string Markdown(IList<string> tipos)
    {
        // Sections keep their list order. A section is kept when tipos is null or contains its
        // Kind as an exact string. With tipos ["syntax"], only sections of Kind "syntax" follow
        // the header. With an empty list, only the header is returned.
        var sb = new StringBuilder();
        sb.Append(Header());
        foreach (var s in Sections)
            if (tipos == null || tipos.Contains(s.Kind))
                sb.Append("\n\n").Append(SectionText(s));
        return sb.ToString();
    }

    public string Header()
    {
        var sb = new StringBuilder();
        sb.Append("# ").Append(Title).Append("\n\n");
        sb.Append("kind: ").Append(Kind);
        // Name, aliases and path appear only when present, while id and edition are always
        // labelled. A null Id or Edition leaves an empty value after its label.
        if (!string.IsNullOrEmpty(Name)) sb.Append(" · name: ").Append(Name);
        if (Aliases.Count > 0) sb.Append(" · aliases: ").Append(string.Join(", ", Aliases));
        sb.Append(" · id: ").Append(Id).Append(" · edition: ").Append(Edition);
        if (!string.IsNullOrEmpty(TocPath)) sb.Append("\npath: ").Append(TocPath);
        return sb.ToString();
    }

    public string SectionText(ServedSection s)
    {
        // Mark returns null when the section's edition equals Root, so such sections keep their
        // heading unchanged.
        var edicion = Mark(s.Edition);
        var heading = s.Heading;
        // Marca discreta SÓLO si el cuerpo viene de otra edición: el error más caro
        // es afirmarle al lector con seguridad una versión que no es la suya.
        if (edicion != null)
            heading = (string.IsNullOrEmpty(heading) ? s.Kind : heading) + " [" + edicion + "]";
        // Suppose the heading is empty and the edition is E, which is not the root. The line then
        // becomes "## Kind [E]". With an empty heading and the root edition, the raw body is
        // returned without any heading line.
        if (string.IsNullOrEmpty(heading)) return s.Body;
        // A body that is empty or only whitespace produces just the heading line, with no trailing
        // blank lines.
        return string.IsNullOrWhiteSpace(s.Body) ? "## " + heading : "## " + heading + "\n\n" + s.Body;
    }
}

public class LookupResult
{
    public ServedTopic Topic { get; set; }
    public List<ServedTopic> Choices { get; set; }
    public string MatchedBy { get; set; }
    public LookupResult() { Choices = new List<ServedTopic>(); }
}

// Forma servida de un error concreto.
public class ServedError
{
    public int Number { get; set; }
    public string Message { get; set; }
    public ServedTopic Topic { get; set; }
}

public class ErrorResult
{
    public ServedError Error { get; set; }
    public List<ServedError> Matches { get; set; }
    public int Total { get; set; }
    public ErrorResult() { Matches = new List<ServedError>(); }
}
