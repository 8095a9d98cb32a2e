/*
 * Builds a frameless, topmost pick window from a static catalog of sections and rows, and reports
 * the user's choice through Picked once it closes. The constructor walks the catalog and creates
 * one coloured button per shown row, each wired to CloseWith with its key. The Loaded handler
 * clamps the window to the work area and plays its entrance animation. Clicks, Escape and focus
 * loss all end in CloseWith, whose _closing flag makes only the first call count.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace Recall;

/// <summary>
/// A themed launcher that the + button opens: a header plus BLOCKS and LIBRARIES
/// sections, each row a colour-graded button that closes the window with its pick.
/// Frameless with a theme border and drop shadow, a rise+fade in motion, and it
/// auto-closes on focus loss and Escape (no taskbar button).
/// </summary>
public sealed class AddChooser : Window
{
    /// <summary>
    /// Colours for each section, looked up by section name: Base fills the buttons, and Hover
    /// colours the section header text and the button borders.
    /// </summary>
    private static readonly (string Section, string Base, string Hover)[] SectionHues =
    [
        ("BLOCKS", "#185FA5", "#124A82"),
        ("STORY & VIDEO", "#C0453F", "#9E362F"),
        ("LIBRARIES", "#5B3FE0", "#4930B4"),
        ("ORB", "#2E8B57", "#246E45"),
    ];

    /// <summary>
    /// Key is the value a button hands to CloseWith and so ends up in Picked, Tip becomes the
    /// button's tooltip, and the constructor shows only some sections and rows.
    /// </summary>
    private static readonly (string Section, (string Key, string Icon, string Title, string Tip)[] Rows)[] Catalog =
    [
        ("BLOCKS", [
            ("note", "📝", "Text note", "Write a note — it becomes a searchable PDF block"),
            ("file", "📎", "File", "Copy a file into your memory as a block"),
            ("inbox", "📥", "Inbox window", "A little drop window — drag files in from anywhere"),
        ]),
        ("STORY & VIDEO", [
            ("plan", "🧭", "Plan the story", "Read the whole chain and deduce the story"),
            ("thumbs", "🖼️", "Suggest thumbnails", "Generate thumbnail candidates into a 🖼️ chain"),
            ("emotion", "🎭", "Emotion pack…", "Import face photos named by emotion for thumbnails"),
            ("music", "🎵", "Music bed…", "An audio track laid under the final video"),
            ("ytconn", "📤", "Connect YouTube…", "Sign in once — uploads go to your own channel"),
            ("ytdest", "📤", "YouTube destination", "Assembled videos upload as private for review"),
        ]),
        ("LIBRARIES", [
            ("styles", "🎨", "Style library", "Tone + pace presets to drag before a producer"),
            ("style+", "🎨", "Custom style…", "Make your own style (name + tone + pace)"),
            ("voices", "🗣", "Voice library", "Narrator face-cards to drag before a producer"),
            ("models", "🤖", "AI models", "Research models — drag one in front of a block"),
            ("skills", "🛠️", "Skill library", "Reusable instructions to steer the models"),
            ("skill+", "🛠️", "Custom skill…", "Write your own skill (name + instruction)"),
            ("mcp", "🔌", "MCP catalog", "A chain describing useful MCP services"),
        ]),
        ("ORB", [
            ("orb", "🎈", "Toggle capture orb", "Show or hide the floating capture button"),
        ]),
    ];

    public AddChooser()
    {
        Title = "Add";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // Width is fixed, so only the height follows the content and grows with the number of grid
        // rows the catalog produces.
        SizeToContent = SizeToContent.Height;
        Width = 620;
        ShowInTaskbar = false;
        Topmost = true;
        Background = (Brush)Application.Current.FindResource("Bg");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel
        {
            Margin = new Thickness(24, 20, 24, 22),
        };
        panel.Children.Add(new TextBlock
        {
            Text = "What would you like to add?",
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            Foreground = Brush("Text"),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        panel.Children.Add(new Border
        {
            Width = 52, Height = 3, CornerRadius = new CornerRadius(2), Background = Brush("Info"),
            Margin = new Thickness(0, 7, 0, 4),
        });

        foreach (var (section, rows) in Catalog)
        {
            // Only BLOCKS and LIBRARIES reach the loop body; the other two catalog sections get no
            // header or buttons.
            if (section is "STORY & VIDEO" or "ORB") continue;
            // First throws if a section has no hue entry, so each section that is shown needs a
            // matching row in SectionHues.
            var hue = SectionHues.First(h => h.Section == section);
            var baseC = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hue.Base));
            // Frozen brushes are read-only, so one instance can be shared by every button in the
            // section.
            baseC.Freeze();
            var hoverC = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hue.Hover));
            hoverC.Freeze();

            panel.Children.Add(new TextBlock
            {
                Text = section, FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = hoverC,
                Margin = new Thickness(2, 14, 0, 7),
            });

            // The three columns fill left to right: BLOCKS gives one full row of three, and
            // LIBRARIES, with four rows left after the skips, gives a row of three plus a row
            // holding one button.
            var grid = new UniformGrid { Columns = 3 };
            foreach (var (key, icon, title, tip) in rows)
            {
                bool remembered = key is "styles" or "style+" or "voices";
                // These three library keys get no button, so they can never come back through
                // Picked.
                if (remembered) continue;
                var inner = new StackPanel { Orientation = Orientation.Horizontal };
                inner.Children.Add(new TextBlock
                {
                    Text = icon, FontSize = 19,
                    FontFamily = new FontFamily("Segoe UI Emoji"),
                    Margin = new Thickness(0, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center,
                });
                inner.Children.Add(new TextBlock
                {
                    Text = title, FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                });
                var button = new Button
                {
                    Style = (Style)Application.Current.FindResource("OrbPickBtn"),
                    Background = baseC,
                    BorderBrush = hoverC,
                    Content = inner,
                    ToolTip = tip,
                    Margin = new Thickness(0, 0, 8, 8),
                    Padding = new Thickness(12, 11, 12, 11),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                };
                // The foreach variable is new on each pass, so each lambda closes over its own
                // row's key.
                button.Click += (_, _) => CloseWith(key);
                grid.Children.Add(button);
            }

            panel.Children.Add(grid);
        }

        var frame = new Border
        {
            BorderBrush = Brush("Border"),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(0),
            Child = panel,
            Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 22,
                ShadowDepth = 4,
                Opacity = 0.25,
            },
        };
        Content = frame;

        // Rise a little and fade in.
        Opacity = 0;
        // The transform sits on the frame rather than the window, and it starts 8 pixels low so
        // the Loaded animation can slide it up to 0.
        var rise = new System.Windows.Media.TranslateTransform(0, 8);
        (Content as FrameworkElement)!.RenderTransform = rise;
        Loaded += (_, _) =>
        {
            // Clamping runs on Loaded because ActualWidth and ActualHeight only hold the measured
            // size once layout has run.
            ClampToScreen();
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
                { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
            rise.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                new DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(220))
                { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
        };
        // The close is queued at Background priority rather than run inside the Deactivated event;
        // an owner exists, so it is re-activated first when Interop.GetForeground returns null.
        Deactivated += (_, _) =>
        {
            // Deactivated can fire before the window has loaded, and that case is ignored.
            if (!IsLoaded) return;
            Dispatcher.BeginInvoke(() =>
            {
                if (Interop.GetForeground() is null)
                    Owner?.Activate();
                CloseWith(null);
            }, System.Windows.Threading.DispatcherPriority.Background);
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
                CloseWith(null);
        };
    }

    /// <summary>Non-null after the window closes with a pick; null for dismissal.</summary>
    public string? Picked { get; private set; }

    /// <summary>
    /// Set by the first CloseWith, so later calls (for example a Deactivated that fires as the
    /// window closes after a click) neither call Close again nor change Picked.
    /// </summary>
    private bool _closing;

    /// <summary>
    /// A null argument never overwrites Picked, so a dismissal arriving after a pick keeps the
    /// pick.
    /// </summary>
    private void CloseWith(string? picked)
    {
        if (_closing) return;
        _closing = true;
        if (picked is not null)
            Picked = picked;
        Close();
    }

    /// <summary>Keeps the window inside the work area.</summary>
    private void ClampToScreen()
    {
        var area = SystemParameters.WorkArea;
        // With a work-area right edge of 1920, Left 1400 and width 620, the right edge 2020
        // overshoots, so Left becomes 1920 - 620 - 12 = 1288.
        if (Left + ActualWidth > area.Right) Left = area.Right - ActualWidth - 12;
        if (Top + ActualHeight > area.Bottom) Top = area.Bottom - ActualHeight - 12;
        // The left and top checks run last, so a window bigger than the work area ends up pinned
        // 12 pixels in from the left and top edges.
        if (Left < area.Left) Left = area.Left + 12;
        if (Top < area.Top) Top = area.Top + 12;
    }

    /// <summary>
    /// FindResource throws if the key is missing from the application resources.
    /// </summary>
    private static Brush Brush(string key) => (Brush)Application.Current.FindResource(key);
}
