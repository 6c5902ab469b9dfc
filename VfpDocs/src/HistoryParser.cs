using System.Collections.Generic;

namespace VfpDocs;

/// <summary>
/// An entry of a file's Change history: a number, a date and the description of what was
/// done.
/// </summary>
public class HistoryEntry
{
    public int Number { get; set; }
    public string? Date { get; set; }
    public string? Title { get; set; }
    public int Line { get; set; }
    public bool Ok { get; set; }
}

/// <summary>
/// Statistics of a file's Change history block.
/// </summary>
public class HistoryFile
{
    public List<HistoryEntry> Entries { get; set; } = [];
    public int NumberedWithoutFix { get; set; }

    public int Unnumbered { get; set; }
    public int TitlesWithoutOk { get; set; }

    public string? FirstBlock { get; set; }
    public string? LastBlock { get; set; }
    public int Blocks { get; set; }
    public string? FileDate { get; set; }

    /// <summary>
    /// Counts numbered entries without a fix plus unnumbered ones; TitlesWithoutOk is not included.
    /// </summary>
    public int Skipped => NumberedWithoutFix + Unnumbered;
}
