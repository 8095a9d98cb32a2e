/*
 * Edits the stored watch-folder settings: the path, an on/off flag and a UTC file-time cutoff,
 * which is reset only when watching is on and the folder changes or no cutoff is stored yet.
 * Cancel closes with no settings written.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace Recall;

// Pick the folder to watch for new files.
public partial class FolderWatchWindow : Window
{
    private readonly Store _store;

    public FolderWatchWindow(Store store)
    {
        InitializeComponent();
        _store = store;
        PathBox.Text = store.GetSetting("watchDir") ?? "";
        EnableChk.IsChecked = store.GetSetting("watchEnabled") == "1";
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Pick the folder to watch" };
        if (!string.IsNullOrWhiteSpace(PathBox.Text) && Directory.Exists(PathBox.Text))
            dlg.InitialDirectory = PathBox.Text;
        if (dlg.ShowDialog() == true)
            PathBox.Text = dlg.FolderName;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        string dir = PathBox.Text.Trim();
        bool enabled = EnableChk.IsChecked == true;
        // Validation applies only when watching is turned on, so a blank or missing path can still
        // be saved with watching off.
        if (enabled && (dir.Length == 0 || !Directory.Exists(dir)))
        {
            StatusText.Text = "Pick a folder that exists first.";
            return;
        }
        // Read before overwriting so a change of folder can be detected.
        string oldDir = _store.GetSetting("watchDir");
        _store.SetSetting("watchDir", dir);
        _store.SetSetting("watchEnabled", enabled ? "1" : "0");
        // only files saved from now on get offered (not the whole folder)
        if (enabled && (oldDir != dir || string.IsNullOrEmpty(_store.GetSetting("watchSince"))))
            _store.SetSetting("watchSince", DateTime.UtcNow.ToFileTimeUtc().ToString());
        // True tells the caller the settings were written.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
