namespace Recall;

public partial class EdgeTab
{
    private readonly MainWindow _main;

    public EdgeTab(MainWindow main)
    {
        InitializeComponent();
        _main = main;
        // Runs on Loaded because the window handle exists only after the window is shown; moving
        // or excluding it earlier would have nothing to act on.
        Loaded += (_, _) =>
        {
            // Reopen near where the user last left it.
            var (x, y) = _main.SavedEdgeTabPointPx();
            if (x is int sx && y is int sy)
                Interop.MoveWindowPx(new System.Windows.Interop.WindowInteropHelper(this).Handle, sx, sy);
            // Docking right after the restore keeps only the saved point's monitor; the tab still
            // snaps to that monitor's left edge, vertically centred.
            DockLeft();
            Interop.ExcludeFromCapture(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        };
    }

    /// <summary>Pin to the vertical middle of the left edge of the home monitor's
    /// work area.</summary>
    public void DockLeft()
    {
        var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var work = _main.HomeWorkAreaPx();
        var outer = Interop.GetWindowRectPx(h);
        // Before the first layout the rectangle can be empty, so the 116px border height stands
        // in; e.g. a 1040px work area starting at 0 puts the top at 462.
        var height = outer.Height > 0 ? outer.Height : 116;
        Interop.MoveWindowPx(h, work.Left, work.Top + (work.Height - height) / 2);
    }

    public void SetRecording(bool recording)
    {
        RecordDot.Visibility = recording ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    public void SetHotkeyText(string text)
    {
        Root.ToolTip = "Click to capture the screen  ·  or press " + text + " from anywhere";
    }

    private void Tab_Down(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A click captures, a drag moves: under 8px of movement is still a click.
        var (sx, sy) = (Left, Top);
        try { DragMove(); } catch { /* mouse went away */ }
        // DragMove blocks until the button is released, so Left and Top here are the final
        // position; 3px right plus 4px down sums to 7 and still counts as a click.
        if (System.Math.Abs(Left - sx) + System.Math.Abs(Top - sy) < 8)
        {
            _main.CaptureFromTab();
            // A brief darker flash acknowledges the click.
            Root.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x0C, 0x44, 0x7C));
            var revert = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(120) };
            revert.Tick += (_, _) =>
            {
                // Stopped on the first tick so the flash reverts once and the timer does not keep
                // firing.
                revert.Stop();
                Root.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x18, 0x5F, 0xA5));
            };
            revert.Start();
            return;
        }
        // Any real drag snaps back to the left edge, so only the vertical monitor choice survives
        // a move.
        DockLeft();
        _main.OnEdgeTabMoved();
    }
}
