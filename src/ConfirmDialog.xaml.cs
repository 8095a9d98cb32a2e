using System.Windows;
using System.Windows.Media;

namespace Recall;

public partial class ConfirmDialog : Window
{
    /// <summary>Which button closed the dialog.</summary>
    public enum Choice { Cancel, Primary, Alternate }
    /// <summary>
    /// Stays Cancel unless a button handler runs, so closing with the title-bar X also reports
    /// Cancel.
    /// </summary>
    Choice _choice;

    /// <summary>
    /// Private: the dialog is built only through Ask and AskWithAlternate.
    /// </summary>
    ConfirmDialog() => InitializeComponent();

    /// <summary>Destructive confirmation as a styled modal: a coloured icon badge, a title,
    /// a plain-language body, and the choice as buttons. Returns true when confirmed.</summary>
    public static bool Ask(Window? owner, string title, string message,
                           string okText = "Delete", string icon = "🗑", bool destructive = true)
    {
        var dlg = new ConfirmDialog { Owner = owner, TitleText = { Text = title }, MessageText = { Text = message } };
        dlg.OkBtn.Content = okText;
        dlg.IconText.Text = icon;
        var accent = destructive ? "#C0453F" : "#2A6BE0";
        dlg.Accent.Background = Brush(accent);
        dlg.OkBtn.Background = Brush(accent);
        // Escape (IsCancel) and Enter (IsDefault) both resolve through these same handlers.
        return dlg.ShowDialog() == true;
    }

    /// <summary>Three-way variant with an extra alternate button next to the primary one.
    /// Returns the chosen <see cref="Choice"/>.</summary>
    public static Choice AskWithAlternate(Window? owner, string title, string message,
                                          string okText, string altText,
                                          string icon = "🗑", bool danger = true)
    {
        var dlg = new ConfirmDialog { Owner = owner, TitleText = { Text = title }, MessageText = { Text = message } };
        dlg.OkBtn.Content = okText;
        dlg.AltBtn.Content = altText;
        dlg.AltBtn.Visibility = System.Windows.Visibility.Visible;
        dlg.IconText.Text = icon;
        // Two wordy buttons plus Cancel need more room than the two-button card.
        dlg.Width = 660;
        dlg.TitleText.MaxWidth = 520;
        var accent = danger ? "#C0453F" : "#2A6BE0";
        dlg.Accent.Background = Brush(accent);
        dlg.OkBtn.Background = Brush(accent);
        dlg.ShowDialog();
        // The result comes from _choice, not from ShowDialog, because Primary and Alternate both
        // set DialogResult to true.
        return dlg._choice;
    }

    /// <summary>
    /// Setting DialogResult on a modal window already closes it; the Close call that follows does
    /// no further work.
    /// </summary>
    void Ok_Click(object s, RoutedEventArgs e) { _choice = Choice.Primary; DialogResult = true; Close(); }
    void Alt_Click(object s, RoutedEventArgs e) { _choice = Choice.Alternate; DialogResult = true; Close(); }
    void Cancel_Click(object s, RoutedEventArgs e) { _choice = Choice.Cancel; DialogResult = false; Close(); }

    static SolidColorBrush Brush(string hex) => Ui.Brush(hex);
}
