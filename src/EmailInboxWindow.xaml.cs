/*
 * Dialog for the inbox-polling settings, filled from EmailService.LoadImap when it opens. Current
 * reads the fields into an ImapCfg and puts defaults in place of blank or bad entries. Save stores
 * that config and closes; Test runs EmailInbox.TestAsync with it without saving.
 */
using System.Windows.Media;

namespace Recall
{
    /// <summary>Inbox (IMAP) settings dialog.</summary>
    public partial class EmailInboxWindow : System.Windows.Window
    {
        private readonly Store _store;
        public EmailInboxWindow(Store store)
        {
            InitializeComponent();
            _store = store;
            var c = EmailService.LoadImap(store);
            EnableChk.IsChecked = c.Enabled;
            FolderBox.Text = c.Folder;
            PollBox.Text = c.PollSec.ToString();
            MarkSeenChk.IsChecked = c.MarkSeen;
            HostBox.Text = c.Host;
            PortBox.Text = c.Port.ToString();
            // Inbox polling depends on the sending account, so the dialog warns in red when
            // sending is not set up yet.
            if (!EmailService.IsConfigured(store))
                Status("Set up sending first (Help → Email setup) — this reuses that Gmail account.", true);
        }

        /// <summary>
        /// A blank host becomes imap.gmail.com and a blank folder becomes TotalRecall. A port that
        /// is not a positive number becomes 993, and a poll value below 15 or not a number becomes
        /// 60, so "10" is saved as 60.
        /// </summary>
        private ImapCfg Current() =>
            new(EnableChk.IsChecked == true,
                string.IsNullOrWhiteSpace(HostBox.Text) ? "imap.gmail.com" : HostBox.Text.Trim(),
                int.TryParse(PortBox.Text, out var pt) && pt > 0 ? pt : 993,
                string.IsNullOrWhiteSpace(FolderBox.Text) ? "TotalRecall" : FolderBox.Text.Trim(),
                int.TryParse(PollBox.Text, out var ps) && ps >= 15 ? ps : 60,
                MarkSeenChk.IsChecked == true);

        private void Save_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            EmailService.SaveImap(_store, Current());
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Tests the values as typed, unsaved; any exception is caught and shown in red rather than
        /// escaping the async void handler.
        /// </summary>
        private async void Test_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Status("Connecting…", false);
            try { Status(await EmailInbox.TestAsync(_store, Current()), false); }
            catch (Exception ex) { Status("Couldn't connect: " + ex.Message, true); }
        }

        private void Status(string msg, bool error)
        {
            StatusText.Text = msg;
            StatusText.Foreground = error ? System.Windows.Media.Brushes.IndianRed : System.Windows.Media.Brushes.SeaGreen;
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) { DialogResult = false; Close(); }
    }
}
