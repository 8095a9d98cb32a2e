using System.Windows;

namespace Recall;

/// "Copy here or move here?" — asked when a card is dragged from one chain
/// to another. Copy is the default answer (and Enter's): a drag that
/// defaulted to Move would silently strip blocks out of the chain they
/// came from, which is the worse surprise.
public partial class MoveCopyDialog : Window
{
    /// <summary>
    /// Left at the enum default if the window closes by the title bar X, since no click handler
    /// runs then.
    /// </summary>
    public DropMode Result { get; private set; }

    private MoveCopyDialog() => InitializeComponent();

    public static DropMode Ask(Window owner, string sourceName, string targetName)
    {
        // Copy, Move and Cancel all close the window, so ShowDialog returns only after one of them
        // or a title-bar close.
        var w = new MoveCopyDialog
        {
            Owner = owner,
            TitleText = { Text = $"Add to \"{targetName}\"" },
            MessageText = { Text = $"This block is in \"{sourceName}\". " +
                "Copy it here, or move it?" },
            CopySub = { Text = $"Keep it in \"{sourceName}\" and also file it in \"{targetName}\"." },
            MoveSub = { Text = $"File it in \"{targetName}\" and remove it from \"{sourceName}\"." },
        };
        w.ShowDialog();
        // Read after ShowDialog returns; the closed window still holds the answer the user picked.
        return w.Result;
    }

    private void Copy_Click(object sender, RoutedEventArgs e) { Result = DropMode.Copy; Close(); }
    private void Move_Click(object sender, RoutedEventArgs e) { Result = DropMode.Move; Close(); }
    private void Cancel_Click(object sender, RoutedEventArgs e) { Result = DropMode.Cancel; Close(); }
}
