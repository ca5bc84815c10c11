namespace AdpCore;

/// <summary>Locations of the files written for one scan.</summary>
public sealed record ReportPaths(string ReportHtml, string PermissionsCsv, string WorkbookXlsx, string ScanJson);
