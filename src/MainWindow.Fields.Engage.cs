using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Recall;

public partial class MainWindow
{
    // A small text link for the engage flyout's headers and rows (beside PillButton): its colour,
    // a hand cursor, underlined while the pointer is on it. Callers hook MouseLeftButtonUp.
    static TextBlock Link(string text, string tip, string hex)
    {
        var link = new TextBlock
        {
            Text = text, ToolTip = tip, FontSize = 12, FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand,
            Foreground = Ui.Brush(hex), VerticalAlignment = VerticalAlignment.Center,
        };
        link.MouseEnter += (_, _) => link.TextDecorations = TextDecorations.Underline;
        link.MouseLeave += (_, _) => link.TextDecorations = null;
        return link;
    }
}
