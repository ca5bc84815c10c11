/*
 * Hooks two unhandled-exception paths at startup and sends both to an append-only error.log under
 * the license data directory. Exceptions on the UI dispatcher are logged as ERROR, shown in a
 * dialog and marked handled so the app keeps running. Those reaching the AppDomain handler are
 * logged as FATAL. The records and FolderNode below are plain view data.
 */
using System;
using System.IO;
using System.Windows;
using AdpCore;

namespace AdpApp;

// --------------------------------------------------------------------------
// Global error handling. Any exception that isn't caught is logged to
// error.log in the license data directory; UI-thread exceptions are also
// shown in a dialog instead of just crashing silently.
// --------------------------------------------------------------------------
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        AppDomain.CurrentDomain.UnhandledException +=
            (_, args) => Log(args.ExceptionObject as Exception, fatal: true);
        DispatcherUnhandledException += OnDispatcherException;
        base.OnStartup(e);
    }

    private void OnDispatcherException(object sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log(e.Exception, fatal: false);
        MessageBox.Show(
            "Something went wrong:\n\n" + e.Exception.Message +
            "\n\nDetails were written to the log.",
            "AD Permissions Reporter", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled stops WPF from treating it as fatal and shutting the
        // application down.
        e.Handled = true;
    }

    private static void Log(Exception? ex, bool fatal)
    {
        // Any failure while writing the log is swallowed so the handler itself cannot raise a new
        // unhandled exception.
        try
        {
            Directory.CreateDirectory(License.DataDir);
            var path = Path.Combine(License.DataDir, "error.log");
            File.AppendAllText(path,
                $"[{DateTimeOffset.UtcNow:u}] {(fatal ? "FATAL" : "ERROR")} {ex}\n\n");
        }
        catch { }
    }
}

public sealed record StatCard(string Value, string Label, System.Windows.Media.Brush Color);
public sealed record ReachRow(string Name, AccessLevel Level, string Via, string Path);

// ---------------- treeview node ----------------
public sealed class FolderNode
{
    public required string Name { get; init; }
    public required string FullPath { get; init; }
    public System.Collections.ObjectModel.ObservableCollection<FolderNode> Children { get; } = new();
    public override string ToString() => Name;
}
