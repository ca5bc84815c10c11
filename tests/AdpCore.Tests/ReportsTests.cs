/*
 * Runs analysis on two folders, one unreadable, and writes all four outputs with Reports.WriteAll.
 * It then reads each file back with a matching reader. The CSV is read as lines, the HTML as text,
 * the workbook with ClosedXML and the JSON with System.Text.Json. The names are chosen to need CSV
 * quoting and HTML escaping.
 */
using ClosedXML.Excel;

namespace AdpCore.Tests;

public class ReportsTests
{
    [Fact]
    public void WriteAll_writes_the_four_files_with_names_quoted_and_escaped()
    {
        // The names hold a comma, quotes, HTML tags and an ampersand.
        var dir = new MemoryDirectory()
            .User("U1", "Smith, \"Jo\"").User("U2", "<b>ann</b>")
            .Group("G1", "a&b", "U2");
        var folders = new List<FolderRecord>
        {
            new()
            {
                Path = "/share",
                Aces =
                [
                    new("U1", "Smith, \"Jo\"", PrincipalKind.User, false, FileSystemRights.Read, false),
                    new("G1", "a&b", PrincipalKind.Group, false, FileSystemRights.Modify, false),
                ],
            },
            new() { Path = "/locked", Error = "access denied" },
        };
        var resolver = new MembershipResolver(dir);
        var findings = FindingsAnalyzer.Analyze(folders, dir, resolver);
        // Truncated = true is what makes the HTML carry the "Trial scan:" notice.
        var scan = new ScanResult
        {
            Context = "machine", Roots = ["/share"], Folders = folders, Findings = findings, Truncated = true,
            Counts = new Counts { Folders = 2, Aces = 2, Unreadable = 1 },
        };
        var outDir = Path.Combine(Directory.CreateTempSubdirectory().FullName, "report");

        var paths = Reports.WriteAll(outDir, scan, dir, resolver);

        var csv = File.ReadAllLines(paths.PermissionsCsv);
        Assert.Equal("folder,principal,kind,level,denied,inherited,via", csv[0]);
        // Text fields are quoted with inner quotes doubled, while enum and bool columns stay bare.
        Assert.Contains("\"/share\",\"Smith, \"\"Jo\"\"\",User,Read,False,False,\"direct\"", csv);
        Assert.Contains("\"/share\",\"<b>ann</b>\",User,Modify,False,False,\"a&b\"", csv);
        // The header plus rows for Jo, for ann through the group, and for the group itself;
        // /locked adds none.
        Assert.Equal(4, csv.Length);

        var html = File.ReadAllText(paths.ReportHtml);
        Assert.Contains("&lt;b&gt;ann&lt;/b&gt;", html);
        Assert.Contains("<td>a&amp;b</td>", html);
        Assert.DoesNotContain("<b>ann</b>", html);
        Assert.Contains("Trial scan:", html);

        using (var wb = new XLWorkbook(paths.WorkbookXlsx))
        {
            Assert.Equal(["Effective permissions", "Findings"], wb.Worksheets.Select(w => w.Name));
            // The workbook keeps the raw name, with no CSV quoting.
            Assert.Equal("Smith, \"Jo\"", wb.Worksheet(1).Cell(4, 2).GetString());
            // One header row plus one row per finding.
            Assert.Equal(findings.Count + 1, wb.Worksheet(2).LastRowUsed()!.RowNumber());
        }

        var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(paths.ScanJson)).RootElement;
        // Rights are written as the enum name, not as a number.
        Assert.Equal("Modify", json.GetProperty("Folders")[0].GetProperty("Aces")[1].GetProperty("Rights").GetString());
    }
}
