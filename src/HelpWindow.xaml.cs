/*
 * Code-behind for a help menu whose buttons each forward to a method on the MainWindow given to
 * the constructor, passing this window along to the hotkey rebind, backup and restore calls. The
 * current capture hotkey text is read on open and shown in two labels.
 */
using System.Windows;

namespace Recall
{
    /// <summary>
    /// The help menu — a front door to everything else ZalveMex can do.
    /// Every button routes through MainWindow.
    /// </summary>
    public partial class HelpWindow : Window
    {
        private readonly MainWindow _main;

        public HelpWindow(MainWindow main)
        {
            InitializeComponent();
            _main = main;
            ShowHotkey();
        }

        private void ShowHotkey()
        {
            // Both labels get the same text, so every place the hotkey is shown stays in step.
            var hotkey = _main.CaptureHotkeyText();
            HotkeyText.Text = hotkey;
            HotkeyText2.Text = hotkey;
        }

        private void ChangeHotkey_Click(object sender, RoutedEventArgs e)
        {
            _main.RebindHotkey(this);
            ShowHotkey();   // re-read the live combo — the dialog may have re-bound it
        }

        private void OpenInbox_Click(object sender, RoutedEventArgs e) => _main.OpenInboxFolder();
        private void EmailSetup_Click(object sender, RoutedEventArgs e) => _main.OpenEmailSettings();
        private void EmailInbox_Click(object sender, RoutedEventArgs e) => _main.OpenEmailInboxSettings();
        private void FolderWatch_Click(object sender, RoutedEventArgs e) => _main.OpenFolderWatchSettings();
        private void GoogleDrive_Click(object sender, RoutedEventArgs e) => _main.OpenGoogleDriveSettings();
        private void OneNote_Click(object sender, RoutedEventArgs e) => _main.OpenOneNoteImport();
        private void Backup_Click(object sender, RoutedEventArgs e) => _main.BackupVault(this);
        private void Restore_Click(object sender, RoutedEventArgs e) => _main.RestoreVault(this);

        /// <summary>
        /// One button, one decision. It reads back what's actually on the menu instead of
        /// assuming anything.
        /// </summary>
        private void InstallSendTo_Click(object sender, RoutedEventArgs e)
        {
            // Checks the menu state afresh on each click, so the button toggles: if the entry is
            // present the user is asked to remove it, and any answer but Yes leaves it untouched.
            if (MainWindow.ContextMenuInstalled())
            {
                var go = System.Windows.MessageBox.Show(this,
                    "“Add to ZalveMex” is already in your right-click menu.\n\nTake it back out?",
                    "Right-click menu", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (go != MessageBoxResult.Yes) { return; }

                var r = _main.RemoveContextMenu();
                // Shows whatever text RemoveContextMenu returns.
                System.Windows.MessageBox.Show(this, r, "Right-click menu", MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Not installed, so it installs and shows the returned message.
            var message = _main.InstallContextMenu();
            System.Windows.MessageBox.Show(this, message, "Add to ZalveMex", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
