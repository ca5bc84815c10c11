/*
 * Runs a WPF window that collects folder roots, scans their permissions off the UI thread, and
 * shows the results as stat cards, a findings grid, a folder tree, a per-folder access grid and a
 * search grid. The scan result and a per-path map of effective access are kept in two fields. A
 * successful scan replaces both together, and every rendering handler reads them. Trial limits are
 * applied before the scan starts. Export is gated on the license twice: when the button is enabled
 * and again inside its click handler. Folders passed on the command line are scanned once the
 * window has loaded.
 */
using AdpCore;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace AdpApp;

public partial class MainWindow : Window
{
    /// <summary>
    /// Bound straight to PathsList, so adds and removes show at once. The add buttons skip
    /// duplicates, but command-line folders are added as given.
    /// </summary>
    private readonly ObservableCollection<string> _paths = new();
    private ScanResult? _scan;
    /// <summary>
    /// After a scan this map compares keys case-insensitively. Folders that could not be read have
    /// no entry, so lookups may return null.
    /// </summary>
    private Dictionary<string, List<EffectiveEntry>> _effective = new();

    public MainWindow()
    {
        InitializeComponent();
        PathsList.ItemsSource = _paths;
        RefreshLicense();
        // With null, every card shows a dash until a scan exists.
        ShowStats(null);

        // Arguments arrive as folder paths.
        var args = Environment.GetCommandLineArgs().Skip(1).Where(a => !a.StartsWith('-')
                                                                       && Directory.Exists(a)).ToList();
        // Arguments starting with '-' are treated as switches and dropped, and so are paths that
        // don't exist.
        if (args.Count > 0)
        {
            foreach (var a in args) _paths.Add(a);
            // The scan waits for Loaded, and Task.Yield lets the load pass finish before
            // Scan_Click reads the depth box and may show owned message boxes.
            Loaded += async (_, _) => { await Task.Yield(); Scan_Click(this, new RoutedEventArgs()); };
        }
    }

    /// <summary>
    /// Queried again on every use, so a license entered in the dialog takes effect without a
    /// restart.
    /// </summary>
    private bool Licensed => License.Current() is not null;

    private void RefreshLicense()
    {
        var info = License.Current();
        LicenseBtn.Content = info is null ? "Trial" : "✓ Licensed";
        LicenseBtn.Foreground = info is null
            ? (Brush)FindResource("MutedStrong") : (Brush)FindResource("Ok");
        TrialNote.Visibility = info is null ? Visibility.Visible : Visibility.Collapsed;
        TrialNote.Text = "Trial: 1 folder, 3 levels deep, no exports.";
    }

    private void LicenseBtn_Click(object sender, RoutedEventArgs e)
    {
        new LicenseWindow { Owner = this }.ShowDialog();
        RefreshLicense();
        // Export turns on only if a scan is already loaded and the license is now valid.
        ExportBtn.IsEnabled = _scan is not null && Licensed;
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Choose a folder to audit" };
        // ShowDialog returns bool?, so comparing with true excludes both cancel and null.
        if (dlg.ShowDialog() == true && !_paths.Contains(dlg.FolderName))
            _paths.Add(dlg.FolderName);
    }

    private void AddUnc_Click(object sender, RoutedEventArgs e)
    {
        var path = UncBox.Text.Trim();
        if (path.Length == 0) return;
        // A share that can't be reached is reported here rather than failing part-way through a
        // scan.
        if (!Directory.Exists(path))
        {
            MessageBox.Show(this, "That path is not reachable:\n" + path,
                "AD Permissions Reporter", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!_paths.Contains(path)) _paths.Add(path);
        UncBox.Clear();
    }

    private void RemovePath_Click(object sender, RoutedEventArgs e)
    {
        if (PathsList.SelectedItem is string s) _paths.Remove(s);
    }

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        if (_paths.Count == 0)
        {
            MessageBox.Show(this, "Add at least one folder or share to audit.",
                "AD Permissions Reporter", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Zero is accepted as a depth; negative or non-numeric text is rejected.
        if (!int.TryParse(DepthBox.Text.Trim(), out var depth) || depth < 0)
        {
            MessageBox.Show(this, "Depth must be a whole number.",
                "AD Permissions Reporter", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var licensed = Licensed;
        var roots = _paths.ToList();
        var truncated = false;
        // Trial mode keeps only the first root and caps depth at 3. For example, three roots at
        // depth 5 become one root at depth 3 with truncated set, and the status line then notes
        // that limits were applied.
        if (!licensed)
        {
            if (roots.Count > 1) { roots = roots.Take(1).ToList(); truncated = true; }
            if (depth > 3) { depth = 3; truncated = true; }
        }
        var domain = DomainCheck.IsChecked == true;

        // Both buttons stay disabled while the scan runs so no second scan or export can start;
        // the finally block restores them.
        ScanBtn.IsEnabled = false;
        ExportBtn.IsEnabled = false;
        StatusText.Text = "Scanning…";
        try
        {
            // RunScan runs on a pool thread, and the fields are assigned after the await returns
            // to the UI thread.
            var (sr, eff) = await Task.Run(() => RunScan(roots, depth, domain, truncated));
            _scan = sr; _effective = eff;
            ShowResults();
            StatusText.Text = $"Scanned {sr.Counts.Folders} folder(s) — "
                            + $"{sr.Counts.FindingsHigh} high, {sr.Counts.FindingsMedium} medium finding(s)."
                            + (sr.Truncated ? "  [trial limits applied]" : "");
        }
        catch (Exception ex)
        {
            // On failure the earlier _scan and _effective are kept, so the finally block may
            // re-enable export for the previous results.
            StatusText.Text = "Scan failed.";
            MessageBox.Show(this, ex.Message, "Scan failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            ScanBtn.IsEnabled = true;
            ExportBtn.IsEnabled = _scan is not null && Licensed;
        }
    }

    private (ScanResult, Dictionary<string, List<EffectiveEntry>>) RunScan(List<string> roots, int depth,
                                                                            bool domain, bool truncated)
    {
        // One directory instance serves the scan, the analysis and the effective-access pass, and
        // it is disposed when RunScan returns. Export therefore opens its own.
        using var dir = new AccountDirectory(domain);
        var resolver = new MembershipResolver(dir);

        var folders = AclScanner.Scan(roots, depth, dir, n =>
        {
            // Progress is reported only on every 50th folder, and BeginInvoke posts the update to
            // the UI thread without blocking the scan.
            if (n % 50 == 0)
                Dispatcher.BeginInvoke(() => StatusText.Text = $"Scanning… {n} folders");
        });
        var findings = FindingsAnalyzer.Analyze(folders, dir, resolver);

        var scan = new ScanResult
        {
            ScannedAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            Context = domain ? "domain" : "machine",
            Roots = roots,
            Folders = folders,
            Findings = findings,
            Truncated = truncated,
            Counts = new Counts
            {
                Folders = folders.Count,
                Aces = folders.Sum(f => f.Aces.Count),
                Unreadable = folders.Count(f => f.Error is not null),
                FindingsHigh = findings.Count(f => f.Severity == Severity.High),
                FindingsMedium = findings.Count(f => f.Severity == Severity.Medium),
                FindingsInfo = findings.Count(f => f.Severity == Severity.Info),
            },
        };

        // The case-insensitive comparer lets tree nodes and search rows look up paths whatever
        // their casing; unreadable folders get no entry.
        var effective = new Dictionary<string, List<EffectiveEntry>>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in folders.Where(f => f.Error is null))
            effective[f.Path] = EffectiveAccess.Compute(f, dir, resolver);
        return (scan, effective);
    }

    // ---------- Rendering ----------
    private void ShowStats(ScanResult? scan)
    {
        var ink = (Brush)FindResource("Ink");
        StatCards.ItemsSource = new[]
        {
            new StatCard(scan?.Counts.Folders.ToString() ?? "—", "folders audited", ink),
            new StatCard(scan?.Counts.Aces.ToString() ?? "—", "permission entries", ink),
            new StatCard(scan?.Counts.FindingsHigh.ToString() ?? "—", "high findings",
                         (Brush)FindResource("Bad")),
            new StatCard(scan?.Counts.FindingsMedium.ToString() ?? "—", "medium findings",
                         (Brush)FindResource("Warn")),
            new StatCard(scan?.Counts.Unreadable.ToString() ?? "—", "unreadable", ink),
        };
    }

    private void ShowResults()
    {
        if (_scan is null) return;
        ShowStats(_scan);
        FindingsGrid.ItemsSource = _scan.Findings;

        // After the tree is rebuilt, the search handler is run by hand so the search grid reflects
        // the new scan with the current query; it never reads its event args, so passing null is
        // harmless.
        BuildTree();

        // Search across everything reachable.
        SearchBox_TextChanged(SearchBox, null!);
    }

    private void BuildTree()
    {
        if (_scan is null) return;
        var nodes = new Dictionary<string, FolderNode>(StringComparer.OrdinalIgnoreCase);
        var roots = new List<FolderNode>();
        // Sorting by path puts every parent before its children, because a parent path is a prefix
        // of the child's. For example, C:\Data is registered before GetDirectoryName maps
        // C:\Data\HR onto it. A folder whose parent was not scanned, such as each root, becomes a
        // top-level node.
        foreach (var f in _scan.Folders.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase))
        {
            // The trailing separator is trimmed so C:\Data\ shows as Data. A drive root such as
            // C:\ yields an empty name, so the full path is shown instead.
            var node = new FolderNode
            {
                FullPath = f.Path,
                Name = Path.GetFileName(f.Path.TrimEnd(Path.DirectorySeparatorChar)) is { Length: > 0 } n ? n : f.Path,
            };
            nodes[f.Path] = node;
            var parent = Path.GetDirectoryName(f.Path);
            if (parent is not null && nodes.TryGetValue(parent, out var p)) p.Children.Add(node);
            else roots.Add(node);
        }

        FolderTree.ItemsSource = roots;

        // Build the template so the name shows.
        FolderTree.ItemTemplate = CreateTreeTemplate();

        // Start on the folder with the most concerning findings.
        var target = _scan.Findings.FirstOrDefault(f => f.Severity == Severity.High)?.Path
                     ?? _scan.Findings.FirstOrDefault(f => f.Severity == Severity.Medium)?.Path
                     ?? roots.FirstOrDefault()?.FullPath;
        // The target is the first high finding's path, else the first medium one's, else the first
        // root. If that path is not a scanned folder, the else branch shows the first root without
        // selecting it.
        if (target is not null && nodes.TryGetValue(target, out var targetNode))
        {
            SelectedPath.Text = targetNode.FullPath;
            PermsGrid.ItemsSource = _effective.GetValueOrDefault(targetNode.FullPath);
            // Selection waits until Loaded priority so the TreeView has generated item containers;
            // the grid is filled right away.
            Dispatcher.BeginInvoke(() => SelectNode(targetNode),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
        else if (roots.Count > 0)
        {
            SelectedPath.Text = roots[0].FullPath;
            PermsGrid.ItemsSource = _effective.GetValueOrDefault(roots[0].FullPath);
        }
    }

    private void SelectNode(FolderNode target)
    {
        // Containers exist only for expanded, laid-out items, so the walk is depth-first. It
        // expands each node and forces layout before descending, and skips items with no container
        // yet. Branches searched before the target stay expanded.
        bool Walk(ItemsControl parent)
        {
            foreach (var item in parent.Items)
            {
                if (parent.ItemContainerGenerator.ContainerFromItem(item) is not TreeViewItem tvi)
                    continue;
                if (ReferenceEquals(item, target))
                {
                    tvi.IsSelected = true;
                    tvi.BringIntoView();
                    return true;
                }
                tvi.IsExpanded = true;
                tvi.UpdateLayout();
                if (Walk(tvi)) return true;
            }
            return false;
        }
        Walk(FolderTree);
    }

    private HierarchicalDataTemplate CreateTreeTemplate()
    {
        // Binding ItemsSource to Children makes the template apply recursively at every depth of
        // the tree.
        var hdt = new HierarchicalDataTemplate(typeof(FolderNode)) { ItemsSource = new Binding("Children") };
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding("Name"));
        hdt.VisualTree = text;
        return hdt;
    }

    private void FolderTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is not FolderNode node) return;
        SelectedPath.Text = node.FullPath;
        // An unreadable folder has no entry, so an empty list clears rows left from the previous
        // selection.
        PermsGrid.ItemsSource = _effective.GetValueOrDefault(node.FullPath) ?? new List<EffectiveEntry>();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_scan is null) return;
        var q = SearchBox.Text.Trim();

        var rows = new List<ReachRow>();
        // Flattens every folder's entries into rows. Entries at AccessLevel.None are left out, and
        // an empty query matches every name.
        foreach (var (path, eff) in _effective)
            foreach (var en in eff)
                if (en.Level != AccessLevel.None &&
                    (q.Length == 0 || en.Name.Contains(q, StringComparison.OrdinalIgnoreCase)))
                    rows.Add(new ReachRow(en.Name, en.Level, en.Via, path));

        // Ordering uses the enum's numeric value, highest first, then name. Only 5000 rows are
        // kept, so the count text never exceeds 5000 even when more grants match.
        var ordered = rows.OrderByDescending(r => r.Level).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                          .Take(5000).ToList();
        SearchGrid.ItemsSource = ordered;
        SearchCount.Text = q.Length == 0
            ? $"{ordered.Count} grant(s) across the scan — type a name to narrow."
            : $"{ordered.Count} grant(s) matching “{q}”.";
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_scan is null) return;
        // Checked here as well, because the button state is set only at scan and license changes.
        if (!Licensed)
        {
            MessageBox.Show(this,
                "Report export needs a license.",
                "AD Permissions Reporter", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dlg = new OpenFolderDialog { Title = "Choose a folder for the audit report" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // The scan's directory was disposed at the end of RunScan, so a new one is opened in
            // the same domain or machine context.
            using var dir = new AccountDirectory(_scan.Context == "domain");
            var resolver = new MembershipResolver(dir);
            var paths = Reports.WriteAll(dlg.FolderName, _scan, dir, resolver);
            StatusText.Text = "Report written to " + dlg.FolderName;
            if (MessageBox.Show(this, "Report, Excel workbook and CSV written.\n\nOpen the report now?",
                                "Export complete", MessageBoxButton.YesNo, MessageBoxImage.Information)
                == MessageBoxResult.Yes)
                Process.Start(new ProcessStartInfo(paths.ReportHtml) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Export failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
