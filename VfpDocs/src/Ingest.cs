namespace VfpDocs;

/// <summary>
/// Options of an ingest.
/// </summary>
public class IngestOptions
{
    /// <summary>
    /// Reader fails after this many topics — a test of the failure path.
    /// </summary>
    public int FailAfterTopics { get; set; } = -1;
}

/// <summary>
/// These report classes have no members but the ids and titles shown here.
/// </summary>
public class ReportTopic
{
    public string? Id { get; set; }
    public string? Title { get; set; }
}
public class ReportLink
{
    public string? From { get; set; }
    public string? To { get; set; }
}
