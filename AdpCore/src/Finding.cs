namespace AdpCore;

/// <summary>
/// High is 0, so ascending sorts put the most severe first.
/// </summary>
public enum Severity { High, Medium, Info }

/// <summary>One actionable statement about the tree at this point in it.</summary>
public sealed record Finding(Severity Severity, string Rule, string Path, string Subject, string Detail);
