namespace VfpDocs;

/// <summary>One scored search result. <see cref="MatchedIn"/>/<see cref="Snippet"/> are
/// set only on the breadth (full-text) path; the identifier-first path leaves them null.</summary>
public class SearchHit
{
    public ServedTopic Topic { get; set; }
    /// <summary>
    /// Higher means more relevant; field weights and the kind factor combine into this value.
    /// </summary>
    public double Score { get; set; }
    /// <summary>
    /// Null on the identifier-first path.
    /// </summary>
    public string MatchedIn { get; set; }
    public string Snippet { get; set; }
}
