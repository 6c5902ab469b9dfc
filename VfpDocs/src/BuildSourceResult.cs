namespace VfpDocs;

/// <summary>One source as a build saw it: its kind, its bytes, and what came out.</summary>
public class BuildSourceResult {
    public BuildSource Source { get; set; } = null!;

    /// <summary>The hash the build read the source by.</summary>
    public string? Sha256 { get; set; }

    /// <summary>What became of the source.</summary>
    public string Status { get; set; } = null!;

    /// <summary>Rows its reader produced.</summary>
    public int Count { get; set; }

    /// <summary>How its rows are counted.</summary>
    public string? Counted { get; set; }

    /// <summary>How long the source took, in milliseconds.</summary>
    public long DurationMs { get; set; }
}
