namespace VfpDocs;

/// <summary>
/// Nombres canónicos de las secciones de un topic.
/// </summary>
public static class SectionKind
{
    public const string Syntax     = "syntax";
    public const string Parameters = "parameters";
    public const string ReturnValue = "return";
    public const string Remarks    = "remarks";
    public const string Example    = "example";
    public const string SeeAlso    = "see_also";
    public const string Body       = "body";

    /// <summary>Todos los nombres, en el orden canónico de salida.</summary>
    public static string[] All() => [Syntax, Parameters, ReturnValue, Remarks,
                                     Example, SeeAlso, Body];
}

/// <summary>Una sección del topic, con su cuerpo ya convertido a Markdown.</summary>
public class TopicSection
{
    /// <summary>
    /// Posición de la sección en el topic, en el orden en que aparece. Aunque
    /// varias secciones compartan nombre, esto las mantiene en su sitio.
    /// </summary>
    public int Pos { get; set; }
    /// <summary>
    /// One of the SectionKind constants.
    /// </summary>
    public string Kind { get; set; }
    public string Heading { get; set; } // null si no lo hay
    public string Body { get; set; }    // Markdown; "" si la sección está vacía
    /// <summary>
    /// Set when the section came from a div whose id marks it as a section.
    /// </summary>
    public string SourceId { get; set; } // null si no trae id en el HTML
}

/// <summary>Un bloque pre del topic.</summary>
public class TopicExample
{
    public int Pos { get; set; }
    /// <summary>
    /// Pos of the TopicSection that holds the pre, not an index into the raw HTML.
    /// </summary>
    public int Section { get; set; } // la sección donde vive el pre
    public string Code { get; set; }
}

/// <summary>Un vínculo interno con formato conocido.</summary>
public class TopicLink
{
    public string Target { get; set; } // el id del topic al que apunta
    public string Text { get; set; }   // el ancla visible
    /// <summary>
    /// Pos of the TopicSection the link was found in.
    /// </summary>
    public int Section { get; set; }
}

/// <summary>El topic entero.</summary>
public class Topic
{
    public string Id { get; set; }
    public string Title { get; set; }
    public string Summary { get; set; }
    public bool HasMainBody { get; set; }
    public List<TopicSection> Sections { get; set; }
    public List<TopicExample> Examples { get; set; }
    public List<TopicLink> Links { get; set; }
    /// <summary>
    /// Number of '&lt;' characters that HtmlText.EscapeStrayLessThan escaped before the HTML was
    /// parsed.
    /// </summary>
    public int StrayLessThan { get; set; }

    /// <summary>
    /// The lists start empty and are never null, so callers can append without checks.
    /// </summary>
    public Topic()
    {
        Sections = new List<TopicSection>();
        Examples = new List<TopicExample>();
        Links = new List<TopicLink>();
    }
}
