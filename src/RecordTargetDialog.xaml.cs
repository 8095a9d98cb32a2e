using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Recall
{
    // Where should this recording's passages go? The default is the ACTIVE chain (one click); the
    // other option names a NEW chain. The recording PROCEEDING either way is unconditional -- this
    // only chooses the destination.
    //
    // The default constructor keeps the original chain presentation; the 5-arg overload lets a caller
    // reword the header and start button, pre-fill a new name and recolor the accent.
    public partial class RecordTargetDialog : Window
    {
        /// <summary>
        /// Null means the active chain; a trimmed name means a new chain. Read it only when
        /// ShowDialog returns true.
        /// </summary>
        public string NewChainName { get; private set; } = null;

        public RecordTargetDialog(string activeChainName)
            : this(activeChainName, null, null, null, null) { }

        public RecordTargetDialog(string activeChainName, string header, string suggestName,
            string startLabel, string accentHex)
        {
            InitializeComponent();

            // A blank or whitespace-only name falls back to the generic label.
            bool hasActive = !string.IsNullOrWhiteSpace(activeChainName);
            ActiveLabel.Text = hasActive
                ? $"The active chain:  “{activeChainName}”"
                : "The active chain (today's Captures chain)";

            if (header != null) HeaderText.Text = header;
            if (startLabel != null) StartBtn.Content = startLabel;
            if (accentHex != null)
            {
                // accentHex must be a string BrushConverter accepts, such as "#C62828"; one brush
                // instance colors both the header and the button.
                var accent = (Brush)new BrushConverter().ConvertFromString(accentHex);
                HeaderBar.Background = accent;
                StartBtn.Background = accent;
            }

            if (!string.IsNullOrWhiteSpace(suggestName))
            {
                NewOpt.IsChecked = true;
                NewName.Text = suggestName;
                // Land ready to rename -- the default name is pre-filled and selected.
                Loaded += (_, _) => { NewName.Focus(); NewName.SelectAll(); };
            }
            else
                Loaded += (_, _) => ActiveOpt.Focus();
        }

        /// <summary>
        /// Focusing the box selects the new-chain option, so typed text isn't left sitting next to
        /// a selected active option.
        /// </summary>
        private void NewName_GotFocus(object sender, RoutedEventArgs e) => NewOpt.IsChecked = true;
        private void NewName_KeyDown(object sender, KeyEventArgs e)
        { if (e.Key == Key.Enter) Start_Click(sender, e); }

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            if (NewOpt.IsChecked == true)
            {
                var name = NewName.Text.Trim();
                // A name under two characters after trimming, e.g. " a ", keeps the dialog open
                // with an error.
                if (name.Length < 2) { ErrText.Text = "Name the new chain first."; return; }
                NewChainName = name;
            }
            else
                NewChainName = null;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    }
}
