/*
 * Holds one scan's output: its time, context and roots, every folder record read, the findings,
 * and the tallies in Counts.
 */
namespace AdpCore;

public sealed class ScanResult
{
    public long ScannedAtUnix { get; init; }
    public required string Context { get; init; }
    public required List<string> Roots { get; init; }
    /// <summary>
    /// Settable after construction, unlike Roots and Folders.
    /// </summary>
    public bool Truncated { get; set; }
    public List<FolderRecord> Folders { get; init; } = [];
    public List<Finding> Findings { get; set; } = [];
    public Counts Counts { get; set; } = new();
}

public sealed class Counts
{
    public int Folders { get; set; }
    public int Aces { get; set; }
    public int Unreadable { get; set; }
    /// <summary>
    /// One count for each Severity value: High, Medium and Info.
    /// </summary>
    public int FindingsHigh   { get; set; }
    public int FindingsMedium { get; set; }
    public int FindingsInfo   { get; set; }
}
