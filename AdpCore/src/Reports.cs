/*
 * Builds all report outputs from one scan. WriteAll turns each folder that scanned without error
 * into (folder, effective entry) pairs through EffectiveAccess.Compute, then passes that one list
 * to the CSV, workbook and HTML writers, so all three show the same rows. The raw scan is
 * serialized to indented JSON beside them. Findings come straight from the scan and appear in the
 * workbook and HTML but not in the CSV.
 */
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;

namespace AdpCore;

/// <summary>
/// Turns one scan into four artifacts: an HTML report, a CSV of effective
/// permissions, an Excel workbook with the same data plus the findings list,
/// and the raw scan.json.
/// </summary>
public static class Reports
{
    /// <summary>
    /// Returns the four paths it wrote; an exception from any writer stops the sequence, and files
    /// already written stay in place.
    /// </summary>
    public static ReportPaths WriteAll(
        string dir, ScanResult scan, IPrincipalDirectory directory, MembershipResolver resolver)
    {
        // Does nothing when the directory exists, so a repeated run into one folder overwrites the
        // previous outputs.
        Directory.CreateDirectory(dir);
        var p = new ReportPaths(
            Path.Combine(dir, "report.html"),
            Path.Combine(dir, "permissions.csv"),
            Path.Combine(dir, "audit.xlsx"),
            Path.Combine(dir, "scan.json"));

        // Folders whose Error is set add no rows here, though they remain in scan.json.
        var effective = new List<(string Folder, EffectiveEntry Row)>();
        foreach (var f in scan.Folders.Where(f => f.Error == null))
            foreach (var row in EffectiveAccess.Compute(f, directory, resolver))
                effective.Add((f.Path, row));

        File.WriteAllText(p.ScanJson, JsonSerializer.Serialize(scan, new JsonSerializerOptions { WriteIndented = true }));
        File.WriteAllText(p.PermissionsCsv, Csv(effective));
        WriteXlsx(p.WorkbookXlsx, scan, effective);
        File.WriteAllText(p.ReportHtml, Html(scan, effective));
        return p;
    }

    /// <summary>
    /// Quotes a CSV field and doubles any inner quotes, so a"b becomes "a""b" and commas inside
    /// paths stay in one field.
    /// </summary>
    private static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";

    private static string Csv(List<(string Folder, EffectiveEntry Row)> rows)
    {
        // Kind, Level and the two flags are written unquoted because enum and bool names contain
        // no commas or quotes; bools print as True or False, and lines end in CRLF.
        var sb = new StringBuilder("folder,principal,kind,level,denied,inherited,via\r\n");
        foreach (var (folder, v) in rows)
            sb.Append($"{Q(folder)},{Q(v.Name)},{v.Kind},{v.Level},{v.HasDeny},{v.AnyInherited},{Q(v.Via)}\r\n");
        return sb.ToString();
    }

    private static void WriteXlsx(string path, ScanResult scan, List<(string Folder, EffectiveEntry Row)> rows)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Effective permissions");
        string[] head = { "Folder", "Principal", "Kind", "Level", "Denied", "Inherited", "Via" };
        for (int c = 0; c < head.Length; c++) ws.Cell(1, c + 1).Value = head[c];
        int ri = 2;
        foreach (var (folder, v) in rows)
        {
            ws.Cell(ri, 1).Value = folder;
            ws.Cell(ri, 2).Value = v.Name;
            // Enums are stored as their names rather than numbers, while the two flags below are
            // written as real booleans.
            ws.Cell(ri, 3).Value = v.Kind.ToString();
            ws.Cell(ri, 4).Value = v.Level.ToString();
            ws.Cell(ri, 5).Value = v.HasDeny;
            ws.Cell(ri, 6).Value = v.AnyInherited;
            ws.Cell(ri, 7).Value = v.Via;
            ri++;
        }
        ws.Row(1).Style.Font.SetBold();
        ws.SheetView.FreezeRows(1);
        // Column widths are measured over rows 1 to min(ri, 200) only, with ri one past the last
        // data row: with 3 data rows ri is 5, and with 10,000 rows only the first 200 rows are
        // sampled.
        ws.Columns().AdjustToContents(1, Math.Min(ri, 200));

        var findings = wb.AddWorksheet("Findings");
        string[] fh = { "Severity", "Rule", "Folder", "Subject", "Detail" };
        for (int c = 0; c < fh.Length; c++) findings.Cell(1, c + 1).Value = fh[c];
        // The row counter restarts for the second sheet, and every finding is written here, while
        // the HTML stops at 1000.
        ri = 2;
        foreach (var fd in scan.Findings)
        {
            findings.Cell(ri, 1).Value = fd.Severity.ToString();
            findings.Cell(ri, 2).Value = fd.Rule;
            findings.Cell(ri, 3).Value = fd.Path;
            findings.Cell(ri, 4).Value = fd.Subject;
            findings.Cell(ri, 5).Value = fd.Detail;
            ri++;
        }
        findings.Row(1).Style.Font.SetBold();
        findings.SheetView.FreezeRows(1);
        findings.Columns().AdjustToContents(1, Math.Min(ri, 200));

        wb.SaveAs(path);
    }

    /// <summary>
    /// Ampersand is replaced first so that entities produced by the later replacements are not
    /// escaped again: "&lt;" yields "&amp;lt;", not "&amp;amp;lt;". Single quotes are left
    /// unchanged.
    /// </summary>
    private static string Esc(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    private static string Html(ScanResult scan, List<(string Folder, EffectiveEntry Row)> effective)
    {
        // High findings decide the verdict before medium ones: with FindingsHigh 0 and
        // FindingsMedium 2 the text is Review recommended in amber, and only when both counts are
        // 0 is the green message shown.
        Counts c = scan.Counts;
        (string Text, string Color) verdict = c.FindingsHigh > 0 ? ("Action needed — risky grants found", "#B3401F")
            : c.FindingsMedium > 0 ? ("Review recommended", "#9A6B34")
            : ("No risky permissions found", "#2E7D4F");

        var findingRows = new StringBuilder();
        // Keeps the first 1000 findings in scan order; the lowercased severity name doubles as the
        // CSS class, matching sev-high, sev-medium and sev-info in the stylesheet.
        foreach (var f in scan.Findings.Take(1000))
        {
            var sev = f.Severity.ToString().ToLowerInvariant();
            findingRows.Append($"<tr><td class=\"sev sev-{sev}\">{sev}</td><td>{Esc(f.Subject)}</td><td class=\"p\">{Esc(f.Path)}</td><td>{Esc(f.Detail)}</td></tr>\n");
        }
        // With no findings the whole section, heading included, is left out.
        var findingsTable = scan.Findings.Count == 0
            ? ""
            : $"<h2>Findings</h2><div class=\"tablewrap\"><table><thead><tr><th>Severity</th><th>Subject</th><th>Folder</th><th>Detail</th></tr></thead><tbody>{findingRows}</tbody></table></div>";

        var writeRows = new StringBuilder();
        // Level >= Write relies on the enum's numeric order, so Write, Modify and Full (2 to 4)
        // qualify, capped at 2000 rows; unlike the findings table, this table is rendered even
        // when empty.
        foreach (var (folder, v) in effective.Where(x => x.Row.Level >= AccessLevel.Write).Take(2000))
            writeRows.Append($"<tr><td class=\"p\">{Esc(folder)}</td><td>{Esc(v.Name)}</td><td>{v.Level}</td><td>{Esc(v.Via)}</td></tr>\n");

        // Added only when the scan reports it was truncated.
        var trialNote = scan.Truncated
            ? "<p class=\"note\" style=\"background:#F3EAD9;border-radius:10px;padding:10px 14px;\"><b>Trial scan:</b> limited to one share, three levels deep. A license removes the caps.</p>"
            : "";

        // In this interpolated verbatim string, doubled braces are literal CSS braces and doubled
        // quotes are literal quotes, while single braces insert values such as verdict.Color. The
        // scan time is converted from Unix seconds to a UTC offset and formatted to the minute.
        return $@"<!doctype html>
<html lang=""en""><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<title>AD Permissions Reporter — audit</title>
<style>
  body{{margin:0;background:#F7F1E7;color:#2E2A24;font-family:system-ui,'Segoe UI',sans-serif;line-height:1.55;padding:40px 20px;}}
  .wrap{{max-width:1060px;margin:0 auto;}}
  h1{{font-family:Georgia,serif;font-weight:600;font-size:32px;margin:0 0 4px;}}
  h2{{font-family:Georgia,serif;font-weight:600;font-size:22px;margin:34px 0 12px;}}
  .brand{{display:flex;align-items:center;gap:10px;margin-bottom:26px;}}
  .tile{{width:34px;height:34px;border-radius:10px;background:#C4602F;color:#fff;display:flex;align-items:center;justify-content:center;font-family:Georgia,serif;font-size:20px;}}
  .verdict{{font-weight:700;font-size:18px;color:{verdict.Color};margin:6px 0 20px;}}
  .meta{{color:#6F675C;font-size:14px;margin-bottom:24px;}}
  .cards{{display:grid;grid-template-columns:repeat(auto-fit,minmax(130px,1fr));gap:12px;}}
  .card{{background:#FFFDF9;border:1.5px solid #ECE3D3;border-radius:14px;padding:14px 16px;}}
  .card b{{display:block;font-size:24px;font-family:Georgia,serif;}}
  .card span{{color:#6F675C;font-size:13px;font-weight:600;}}
  .tablewrap{{overflow-x:auto;background:#FFFDF9;border:1.5px solid #ECE3D3;border-radius:14px;}}
  table{{border-collapse:collapse;width:100%;font-size:13px;}}
  th,td{{text-align:left;padding:8px 13px;border-bottom:1px solid #F0E7D7;vertical-align:top;}}
  th{{font-size:11.5px;text-transform:uppercase;letter-spacing:.05em;color:#9A6B34;}}
  .p{{font-family:ui-monospace,Consolas,monospace;font-size:11.5px;word-break:break-all;color:#4B453C;}}
  .sev{{font-weight:800;white-space:nowrap;}}
  .sev-high{{color:#B3401F;}} .sev-medium{{color:#9A6B34;}} .sev-info{{color:#6F675C;}}
  .note{{color:#6F675C;font-size:13px;}}
  footer{{margin-top:36px;color:#9A907E;font-size:12.5px;}}
</style></head><body><div class=""wrap"">
  <div class=""brand""><span class=""tile"">S</span><strong>Lannelor&nbsp;AD&nbsp;Permissions&nbsp;Reporter</strong></div>
  <h1>Who can access what</h1>
  <p class=""verdict"">{verdict.Text}</p>
  {trialNote}
  <p class=""meta"">Scanned {DateTimeOffset.FromUnixTimeSeconds(scan.ScannedAtUnix):yyyy-MM-dd HH:mm} UTC · context: {scan.Context} · roots: {Esc(string.Join(" · ", scan.Roots))}</p>
  <div class=""cards"">
    <div class=""card""><b>{c.Folders}</b><span>folders audited</span></div>
    <div class=""card""><b>{c.Aces}</b><span>permission entries</span></div>
    <div class=""card""><b style=""color:#B3401F"">{c.FindingsHigh}</b><span>high findings</span></div>
    <div class=""card""><b style=""color:#9A6B34"">{c.FindingsMedium}</b><span>medium findings</span></div>
    <div class=""card""><b>{c.Unreadable}</b><span>unreadable</span></div>
  </div>
  {findingsTable}
  <h2>Write access (effective, groups expanded)</h2>
  <div class=""tablewrap""><table><thead><tr><th>Folder</th><th>Principal</th><th>Level</th><th>Via</th></tr></thead><tbody>{writeRows}</tbody></table></div>
  <footer>Generated locally by AD Permissions Reporter v0.1.0 — read-only queries, nothing about your directory left this machine.</footer>
</div></body></html>";
    }
}
