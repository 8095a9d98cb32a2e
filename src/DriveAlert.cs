/*
 * Shows a borderless, centred warning card when a block's drive is missing, in one of two layouts.
 * The constructor normalises the drive key and label and searches the label for a cloud name. It
 * then either hands off to BuildCloud or builds the plain reconnect layout inline. Both paths pass
 * their content panel to Frame, which wraps it and wires up Escape and the opening animation. The
 * card can launch a cloud client, poll for the drive and close with DialogResult true only when
 * the match is Google Drive and its launcher file exists; the started field limits this to one
 * launch per window.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Recall;

public sealed class DriveAlert : Window
{
    // Google Drive for desktop's launcher.
    private const string GoogleDriveLauncher = @"C:\Program Files\Google\Drive File Stream\launch.bat";

    // Known cloud-drive services, matched case-insensitively inside the system's drive label.
    // Anything else (SD cards, work storage, other removable media) gets a plain "plug it in" message.
    private static readonly string[] CloudNames = ["Google Drive", "OneDrive", "Dropbox", "iCloud", "pCloud", "Box"];

    /// <summary>
    /// Builds the whole card in the constructor, so the window is ready to show on return;
    /// targetPath is used only by the cloud layout's poll, where a non-null value makes it wait for
    /// that file instead of the drive root.
    /// </summary>
    public DriveAlert(string blockTitle, string driveKey, string label, string? targetPath = null)
    {
        // WPF allows AllowsTransparency only together with WindowStyle None, and the transparent
        // background lets the rounded card and halo show without a rectangular frame behind them.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        // Fixed size for the plain layout; BuildCloud raises Height to 262 for its longer text and
        // button row.
        Width = 480;
        Height = 236;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;

        // Strips trailing backslashes so the key reads as, for example, "E:" in messages; the poll
        // adds one back because "E:" alone is not the drive root.
        string drive = driveKey.TrimEnd('\\');
        bool hasLabel = !string.IsNullOrWhiteSpace(label);
        // A blank or whitespace-only label falls back to "drive E:", and hasLabel later decides
        // whether the name is quoted and whether the letter is repeated in brackets.
        string name = hasLabel ? label.Trim() : "drive " + drive;
        // Array.Find returns the first entry, in array order, whose text appears anywhere in the
        // trimmed label ignoring case, so a label "My Dropbox" yields "Dropbox"; with no label the
        // search is skipped and the plain layout is used.
        string? cloud = hasLabel ? Array.Find(CloudNames, c => name.Contains(c, StringComparison.OrdinalIgnoreCase)) : null;

        if (cloud is not null)
            BuildCloud(blockTitle, drive, cloud, targetPath);
        else
        {
            // The plain layout: a header with badge and titles, one explanatory paragraph, and a
            // single button that only closes.
            var body = new StackPanel();

            // A rounded badge with the plug glyph.
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            var plug = new Border
            {
                Width = 46, Height = 46, CornerRadius = new CornerRadius(23),
                Background = Ui.Brush("#FFE9C7"),
                BorderBrush = Ui.Brush("#E8C48A"), BorderThickness = new Thickness(1.2),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 13, 0),
                Child = new TextBlock
                {
                    Text = "🔌", FontSize = 21, FontFamily = new FontFamily("Segoe UI Emoji"),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            // Docking the badge left lets the titles, added last, fill the remaining width beside
            // it.
            DockPanel.SetDock(plug, Dock.Left);
            header.Children.Add(plug);

            var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titles.Children.Add(new TextBlock { Text = "D R I V E   N O T   C O N N E C T E D",
                FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#8A97A8"),
                Margin = new Thickness(1, 0, 0, 3) });
            // With a label this reads Plug in “Backup”; without one it reads Plug in drive E: with
            // no quotes, and long names are cut with an ellipsis.
            titles.Children.Add(new TextBlock { Text = hasLabel ? $"Plug in “{name}”" : $"Plug in {name}",
                FontSize = 19.5, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#2C2C2A"),
                TextTrimming = TextTrimming.CharacterEllipsis });
            header.Children.Add(titles);
            body.Children.Add(header);

            // For a labelled drive the sentence names both label and letter, such as Backup (E:);
            // otherwise it just says drive E:.
            body.Children.Add(new TextBlock
            {
                FontSize = 13.5, Foreground = Ui.Brush("#5A5A55"), TextWrapping = TextWrapping.Wrap,
                LineHeight = 20, Margin = new Thickness(2, 0, 2, 0),
                Text = $"“{blockTitle}” is stored on {(hasLabel ? $"{name} ({drive})" : name)}. " +
                       $"Connect the drive, then click it again — nothing is lost, it's just unplugged.",
            });

            // The orange primary action — it just closes (nothing to do but reconnect).
            var ok = new Border
            {
                CornerRadius = new CornerRadius(15), Padding = new Thickness(17, 7, 17, 8),
                Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0), ToolTip = "Close — reconnect the drive whenever you're ready",
                Background = new LinearGradientBrush(Color.FromRgb(0xFF, 0xB3, 0x47), Color.FromRgb(0xF0, 0x66, 0x2B), 45),
                Child = new TextBlock { Text = "OK, I'LL PLUG IT IN", FontSize = 11.5,
                    FontWeight = FontWeights.ExtraBold, Foreground = Ui.Brush("#221407") },
            };
            // Keeps the original brush so MouseLeave restores that same instance instead of
            // building a new one each time, as Pill does.
            var okGrad = (LinearGradientBrush)ok.Background;
            ok.MouseEnter += (_, _) => ok.Background = new LinearGradientBrush(Color.FromRgb(0xFF, 0xC9, 0x6B), Color.FromRgb(0xFF, 0x7A, 0x3D), 45);
            ok.MouseLeave += (_, _) => ok.Background = okGrad;
            // Closing here leaves DialogResult unset, so a caller that used ShowDialog gets false.
            ok.MouseLeftButtonUp += (_, _) => Close();
            body.Children.Add(ok);

            // Both branches end in Frame, so the Escape handler and load animation are attached
            // once per window.
            Frame(body);
        }
    }

    /// <summary>A rounded action pill — orange gradient when primary, neutral light grey when secondary. Hover lightens it.</summary>
    private static Border Pill(string text, string? tip, bool primary)
    {
        // c1/c2 are the resting gradient stops and h1/h2 the lighter hover stops, picked once by
        // the primary flag and captured by the hover handlers below.
        var c1 = primary ? Color.FromRgb(0xFF, 0xB3, 0x47) : Color.FromRgb(0xEE, 0xEC, 0xE4);
        var c2 = primary ? Color.FromRgb(0xF0, 0x66, 0x2B) : Color.FromRgb(0xE2, 0xDF, 0xD4);
        var h1 = primary ? Color.FromRgb(0xFF, 0xC9, 0x6B) : Color.FromRgb(0xF6, 0xF4, 0xEE);
        var h2 = primary ? Color.FromRgb(0xFF, 0x7A, 0x3D) : Color.FromRgb(0xEA, 0xE7, 0xDD);
        // The left margin of 8 spaces the pills apart when they sit side by side in the
        // right-aligned action row.
        var pill = new Border
        {
            CornerRadius = new CornerRadius(15), Padding = new Thickness(17, 7, 17, 8),
            Cursor = Cursors.Hand, Margin = new Thickness(8, 0, 0, 0), ToolTip = tip,
            Background = new LinearGradientBrush(c1, c2, 45),
            Child = new TextBlock { Text = text, FontSize = 11.5, FontWeight = FontWeights.ExtraBold,
                Foreground = Ui.Brush(primary ? "#221407" : "#4A4A45") },
        };
        pill.MouseEnter += (_, _) => pill.Background = new LinearGradientBrush(h1, h2, 45);
        // Each hover change builds a new brush from the captured colours, so the pill's look
        // depends only on these four stops.
        pill.MouseLeave += (_, _) => pill.Background = new LinearGradientBrush(c1, c2, 45);
        return pill;
    }

    /// <summary>
    /// Builds the cloud layout in place of the plain one; line is kept in a variable because the
    /// start handler rewrites it with progress and error text.
    /// </summary>
    private void BuildCloud(string blockTitle, string drive, string cloud, string? targetPath)
    {
        // Overrides the constructor's 236 to fit the longer message and the button row.
        Height = 262;
        var body = new StackPanel();

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var icon = new Border
        {
            Width = 46, Height = 46, CornerRadius = new CornerRadius(23),
            Background = Ui.Brush("#E3EEFF"),
            BorderBrush = Ui.Brush("#A9C4EE"), BorderThickness = new Thickness(1.2),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 13, 0),
            Child = new TextBlock
            {
                Text = "☁", FontSize = 21, FontFamily = new FontFamily("Segoe UI Emoji"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        DockPanel.SetDock(icon, Dock.Left);
        header.Children.Add(icon);

        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock { Text = "C L O U D   D R I V E   N O T   R U N N I N G",
            FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#8A97A8"),
            Margin = new Thickness(1, 0, 0, 3) });
        titles.Children.Add(new TextBlock { Text = $"Start {cloud}", FontSize = 19.5,
            FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#2C2C2A"),
            TextTrimming = TextTrimming.CharacterEllipsis });
        header.Children.Add(titles);
        body.Children.Add(header);

        // The message repeats the matched cloud name and drive letter, and is replaced while a
        // start is in progress.
        var line = new TextBlock
        {
            FontSize = 13.5, Foreground = Ui.Brush("#5A5A55"), TextWrapping = TextWrapping.Wrap,
            LineHeight = 20, Margin = new Thickness(2, 0, 2, 0),
            Text = $"“{blockTitle}” is stored in {cloud} ({drive}). {cloud} isn't running on this PC right now, " +
                   $"so {drive} isn't there. Nothing is lost — start {cloud} and it opens.",
        };
        body.Children.Add(line);

        // One row, right-aligned: the secondary CLOSE plus the primary start action.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0) };
        // CLOSE is always added first, so when a start pill exists it sits to its right.
        var close = Pill("CLOSE", "Close — start it yourself whenever you like", primary: false);
        close.MouseLeftButtonUp += (_, _) => Close();
        actions.Children.Add(close);

        // Google Drive for desktop runs quietly in the tray — one click starts it, then we open the block.
        if (cloud == "Google Drive" && File.Exists(GoogleDriveLauncher))
        {
            // Offered only when the matched CloudNames entry is exactly "Google Drive" and the
            // launcher file exists; every other cloud gets CLOSE alone.
            var start = Pill("START GOOGLE DRIVE", "Starts Google Drive for desktop, then opens this as soon as its drive is back", primary: true);
            // An async handler: each await returns control to the UI thread between checks, so the
            // window stays responsive and its text updates while polling.
            start.MouseLeftButtonUp += async (_, _) =>
            {
                if (started) return; // one Drive to start; don't launch it again per click while it boots
                // The flag is never cleared, so after a failed launch or a timed-out wait, further
                // clicks return at once.
                started = true;
                try
                {
                    // UseShellExecute lets the shell run the batch file, and the hidden window
                    // style asks it not to show a console.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(GoogleDriveLauncher)
                    { UseShellExecute = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden });
                    Log.Write($"[drive] starting Google Drive for desktop for \"{blockTitle}\"");
                }
                catch (Exception ex) { Log.Write($"[drive] start Google Drive: {ex.Message}"); line.Text = "Couldn't start Google Drive — open it from the Start menu."; return; }

                // The pattern match guards the cast; Pill always sets a TextBlock child, so this
                // relabels the button.
                if (start.Child is TextBlock tb) tb.Text = "STARTING…";
                // Polls about once a second for at most 90 rounds, and stops early once the window
                // is no longer visible, for instance after CLOSE or Escape.
                for (int second = 0; second < 90 && IsVisible; second++)
                {
                    // The counter shows rounds elapsed, so the first check reads 0 s; each round
                    // costs the one-second delay plus the check time.
                    line.Text = $"Starting Google Drive… “{blockTitle}” opens the moment {drive} is back ({second} s).";
                    // The existence check runs on a thread-pool thread so a slow drive lookup does
                    // not block the UI; with a target path it waits for that file, which can
                    // appear later than the drive root, otherwise for the root such as E:\.
                    if (await Task.Run(() => targetPath is not null ? File.Exists(targetPath) : Directory.Exists(drive + @"\")))
                    {
                        Log.Write($"[drive] {drive} is back after {second} s → opening");
                        // Setting DialogResult closes the window and, for a ShowDialog caller,
                        // returns true so it can open the block; return ends the handler before
                        // any more polling.
                        DialogResult = true;
                        return;
                    }
                    // A success on the very first check returns before any delay is spent.
                    await Task.Delay(1000);
                }
                // Reached after 90 rounds or once the window was hidden; only a timeout with the
                // window still shown gets the retry message.
                if (IsVisible)
                {
                    line.Text = $"Google Drive is still starting. Click “{blockTitle}” again in a moment.";
                    if (start.Child is TextBlock tb2) tb2.Text = "STARTED";
                }
            };
            actions.Children.Add(start);
        }

        body.Children.Add(actions);
        Frame(body);
    }


    /// <summary>
    /// Per-window flag shared by every click on the start pill; set on the first click and never
    /// reset.
    /// </summary>
    private bool started;

    /// <summary>The card shell: halo, border, rounding, and a rise and fade-in on open.</summary>
    private void Frame(StackPanel body)
    {
        // The white card holds the body; its 3.5 margin keeps it inside the halo ring drawn behind
        // it.
        var card = new Border
        {
            Margin = new Thickness(3.5), CornerRadius = new CornerRadius(19),
            Background = Ui.Brush("#FFFFFF"), BorderBrush = Ui.Brush("#DAD8CE"), BorderThickness = new Thickness(1.2),
            Padding = new Thickness(22, 18, 22, 18), Child = body,
        };
        // A soft orange halo around the card.
        var stage = new Grid { Margin = new Thickness(8) };
        // Added first, so the card added next draws on top of it in the Grid's shared cell,
        // leaving only the ring visible.
        stage.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(22), BorderThickness = new Thickness(3.5),
            BorderBrush = Ui.Brush("#55E1662B"),
            Background = Brushes.Transparent,
        });
        stage.Children.Add(card);
        // Installed here so the Loaded handler can animate its Y; without it the cast in that
        // handler would fail.
        stage.RenderTransform = new TranslateTransform();
        Content = stage;

        // Escape closes from either layout without setting DialogResult.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        // On load the card rises from 14 pixels below its place to 0 over 180 ms with ease-out.
        Loaded += (_, _) =>
        {
            ((TranslateTransform)stage.RenderTransform).BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(14, 0, TimeSpan.FromMilliseconds(180)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
            // The whole window fades from transparent to opaque over 160 ms, finishing slightly
            // before the rise.
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
        };
    }
}
