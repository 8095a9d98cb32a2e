/*
 * Checks on load whether the classic OneNote desktop app is registered, lists its pages to report
 * page and notebook counts, and enables Import only when pages exist. The import itself runs in
 * the main window, reporting progress into the bar and label while Close stays disabled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Recall;

public partial class OneNoteImportWindow : Window
{
    readonly MainWindow _main;
    public OneNoteImportWindow(MainWindow main)
    {
        InitializeComponent();
        _main = main;
        // Scanning waits for Loaded, so the window is shown before OneNote is queried.
        Loaded += (_, _) => Scan();
    }

    void Scan()
    {
        if (!OneNoteImport.IsAvailable()) { ScanText.Text = "⚠ The OneNote desktop app isn't installed on this PC. " +
            "Install classic OneNote (Office / Microsoft 365) — the Store “OneNote for Windows 10” app can't be read."; ScanText.Foreground = Brushes.Firebrick; return; }
        try
        {
            using var ox = new OneNoteImport();
            var pages = ox.ListPages();
            // One chain per distinct notebook name: pages in notebooks A, A, B give 2.
            var chains = pages.Select(p => p.Notebook).Distinct().Count();
            ScanText.Text = pages.Count == 0 ? "No OneNote pages found."
                : $"Found {pages.Count} page(s) across {chains} notebook(s). Ready to import into {chains} chain(s).";
            ImportBtn.IsEnabled = pages.Count > 0;
        }
        catch (Exception x) { ScanText.Text = "Couldn't read OneNote: " + x.Message; ScanText.Foreground = Brushes.Firebrick; }
    }

    async void Import_Click(object sender, RoutedEventArgs _)
    {
        ImportBtn.IsEnabled = false; CloseBtn.IsEnabled = false; Bar.Visibility = Visibility.Visible;
        // Progress runs this on the UI thread that created it; a zero total skips the bar to avoid
        // dividing by zero.
        var prog = new Progress<(int done, int total, string label)>(p =>
        {
            if (p.total > 0) Bar.Value = 100.0 * p.done / p.total;
            ProgText.Text = $"{p.done}/{p.total} — {p.label}";
        });
        string summary;
        try { summary = await _main.ImportOneNoteAsync(prog); }
        catch (Exception x) { summary = "Import failed: " + x.Message; }
        // Reached on success or failure; Import stays disabled afterwards.
        ScanText.Text = summary; ProgText.Text = ""; Bar.Value = 100; CloseBtn.Content = "Done"; CloseBtn.IsEnabled = true;
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();
}
