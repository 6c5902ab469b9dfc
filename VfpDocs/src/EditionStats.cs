namespace VfpDocs;

/// <summary>One edition of the database and its own row counts, keyed by table name.</summary>
public class EditionStats
{
    public string Id { get; set; }
    /// <summary>Null for the root edition.</summary>
    public string Parent { get; set; }
    public string Name { get; set; }
    public Dictionary<string, int> Counts { get; set; }

    public EditionStats()
    {
        Counts = new Dictionary<string, int>();
    }
}
