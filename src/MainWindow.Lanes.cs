/*
 * Holds one lane's scroll viewer, tween timer, arrow buttons, overflow labels and chip; all start
 * null and are assigned elsewhere.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
namespace Recall;

/// <summary>The lane rail.</summary>
public partial class MainWindow
{
    private sealed partial class LanePair
    {
        public ScrollViewer? Sv;
        public DispatcherTimer? Tween;
        public Button? Left, Right;
        public TextBlock? LeftMore, RightMore;
        public FrameworkElement? Chip;
    }
}
