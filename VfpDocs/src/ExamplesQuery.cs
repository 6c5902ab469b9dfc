using System.Collections.Generic;

namespace VfpDocs;

/// <summary>One extracted code example as an agent should see it: the VFP source
/// cleaned of documentation markup, language (FOX/FRX/XML), plus the topic's
/// edition/title and the example's headline/caption for context.</summary>
public class ServedExample
{
    /// <summary>
    /// Headline or caption of this example within its topic, given for context.
    /// </summary>
    public string Caption { get; set; }
    /// <summary>
    /// Source with documentation markup removed.
    /// </summary>
    public string Code { get; set; }
    public string Edition { get; set; }
    public string Title { get; set; }
    /// <summary>
    /// One of FOX, FRX or XML.
    /// </summary>
    public string Language { get; set; }
    public string Origin { get; set; }
}

/// <summary>Code examples for one topic (one set per edition that has the topic).</summary>
public class ExampleSet
{
    public ServedTopic Topic { get; set; }
    public List<ServedExample> Examples { get; set; } = new();
}

/// <summary>The examples answer: exact topic hits' sets plus, when a name matched
/// but the query was richer, the other matches to disambiguate among.</summary>
public class ExamplesResult
{
    /// <summary>
    /// Example sets from exact topic hits, one per edition having the topic.
    /// </summary>
    public List<ExampleSet> Sets { get; set; } = new();
    /// <summary>
    /// Other matching topics, filled when a name matched but the query was richer.
    /// </summary>
    public List<ServedTopic> Choices { get; set; } = new();
    public bool ByName { get; set; }
}
