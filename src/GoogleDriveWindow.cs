/*
 * Edits the watched Google Drive folder settings and an optional Drive API sign-in. The
 * constructor fills the form from the Store's string settings. Save_Click checks the values and
 * writes them back, then closes with DialogResult true, while Cancel closes with false. Sign-in
 * and sign-out go through the MainWindow's ConnectDriveApiAsync and Drive object. RefreshApiStatus
 * redraws the status line after each of them.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace Recall;

/// <summary>One-page Google Drive setup: watch a synced Drive folder, and optionally sign in to the
/// Drive API with your own OAuth client.</summary>
public partial class GoogleDriveWindow : Window
{
    private readonly Store _store;
    private readonly MainWindow _main;

    public GoogleDriveWindow(Store store, MainWindow main)
    {
        InitializeComponent();
        _store = store;
        _main = main;

        ClientIdBox.Text = store.GetSetting("driveApiClientId") ?? "";
        ClientSecretBox.Text = store.GetSetting("driveApiClientSecret") ?? "";
        RefreshApiStatus();

        var savedDir = store.GetSetting("driveDir");
        var detected = MainWindow.DetectGoogleDrive();
        // A saved driveDir wins even when detection succeeds. Detection only fills in for a
        // missing or whitespace setting, and with neither the box starts empty.
        PathBox.Text = String.IsNullOrWhiteSpace(savedDir) ? (detected ?? "") : savedDir!;
        // Flags are stored as "1" or "0" strings, so any other value, including a missing setting,
        // shows as unchecked.
        RecurseChk.IsChecked = store.GetSetting("driveRecurse") == "1";
        ChainBox.Text = store.GetSetting("driveChain") ?? "";
        EnableChk.IsChecked = store.GetSetting("driveEnabled") == "1";

        DetectText.Text = detected != null
            ? "✓ Found Google Drive at " + detected
            : "⚠ Google Drive for Desktop wasn't detected. Install it from google.com/drive/download, sign in, then Browse to a folder under “My Drive”.";
        DetectText.Foreground = detected != null
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1E, 0x8E, 0x3E))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC0, 0x45, 0x3F));
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Pick a Google Drive folder to watch" };
        // The dialog opens in the typed folder only if that folder exists, otherwise in the
        // detected Drive folder. If both are empty, InitialDirectory is left unset.
        var start = !String.IsNullOrWhiteSpace(PathBox.Text) && Directory.Exists(PathBox.Text) ? PathBox.Text : MainWindow.DetectGoogleDrive();
        if (!String.IsNullOrWhiteSpace(start)) dlg.InitialDirectory = start;
        if (dlg.ShowDialog() == true) PathBox.Text = dlg.FolderName;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var dir = PathBox.Text.Trim();
        bool en = EnableChk.IsChecked == true;
        // A folder is required only when watching is enabled, so a disabled watch can be saved
        // with an empty path.
        if (en && (dir.Length == 0 || !Directory.Exists(dir)))
        {
            StatusText.Text = "Pick a Drive folder that exists first.";
            return;
        }
        var prev = _store.GetSetting("driveDir");
        _store.SetSetting("driveDir", dir);
        _store.SetSetting("driveRecurse", RecurseChk.IsChecked == true ? "1" : "0");
        _store.SetSetting("driveChain", ChainBox.Text.Trim());
        _store.SetSetting("driveEnabled", en ? "1" : "0");
        if (en && (prev != dir || String.IsNullOrEmpty(_store.GetSetting("driveSince"))))
            _store.SetSetting("driveSince", DateTime.UtcNow.ToFileTimeUtc().ToString());

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    // ---- Advanced: connect to the Drive API with your own OAuth client ----

    private void RefreshApiStatus()
    {
        bool on = _main.Drive.Connected;
        ApiStatus.Text = on
            ? "✓ Connected — dossiers can search your Drive."
            : "Not connected.";
        ApiStatus.Foreground = on
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1E, 0x8E, 0x3E))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x7A, 0x86, 0x94));
        SignOutBtn.IsEnabled = on;
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        string id = ClientIdBox.Text.Trim(), secret = ClientSecretBox.Text.Trim();
        if (id.Length == 0 || secret.Length == 0)
        {
            ApiStatus.Text = "Paste the client ID and secret first.";
            return;
        }
        SignInBtn.IsEnabled = false;
        ApiStatus.Text = "Opening your browser to sign in…";
        // A null result means success, and any other value is shown as the error. The button stays
        // disabled during the await, so a second click can't start another sign-in.
        var err = await _main.ConnectDriveApiAsync(id, secret);
        SignInBtn.IsEnabled = true;
        if (err != null) { ApiStatus.Text = "Sign-in failed: " + err; ApiStatus.Foreground = System.Windows.Media.Brushes.Firebrick; }
        else RefreshApiStatus();
    }

    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        _main.Drive.SignOut(_store.DataDir);
        // The status is re-read from Drive.Connected rather than assumed, and that value also sets
        // whether the sign-out button is enabled.
        RefreshApiStatus();
    }

}
