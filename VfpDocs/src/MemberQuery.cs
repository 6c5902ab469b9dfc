using System.Collections.Generic;

namespace VfpDocs;

/// <summary>One member of a class reference (../Reference/03-Members/*.md).</summary>
public class ServedMember
{
    public string Name { get; set; }
    public string Kind { get; set; }
    public string TopicId { get; set; }
    public string Edition { get; set; }
}

/// <summary>
/// Members of a class: with a name → that class's members (prefix-matched,
/// case-insensitive); without one → the classes present and their member counts
/// (a hierarchical tool is otherwise unbrowsable — this is the entry point).
/// </summary>
public class MembersResult
{
    /// <summary>
    /// Empty when listing classes instead of members.
    /// </summary>
    public string ClassName { get; set; }
    public string Root { get; set; }
    public List<ServedMember> Members { get; set; } = new();
    /// <summary>
    /// Filled only when no class name is given; each entry pairs a class with its member count.
    /// </summary>
    public List<KeyValuePair<string, int>> Classes { get; set; } = new(); // class → count
}
