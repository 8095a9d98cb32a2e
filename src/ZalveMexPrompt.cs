/*
 * Shows a small topmost prompt beside a click that asks whether to capture, then which kind,
 * without taking focus. The first card offers YES and NO. YES replaces the card's child with the
 * kind list, whose three rows each close the window and pass "screen", "box" or "file" to onKind.
 * NO closes and calls onNo, and the round close button in either header closes and calls onCancel,
 * so each closing path shuts the window before its callback runs. On Loaded the window is moved
 * next to the click, kept on that click's monitor, then faded and slid into place.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Recall;

public sealed class ZalveMexPrompt : Window
{
    /// <summary>
    /// Kept in a field because the NO handler calls it; the other callbacks are captured by the
    /// lambdas that use them.
    /// </summary>
    private readonly Action _onNo;

    public ZalveMexPrompt(int clickX, int clickY, Action<string> onKind, Action onNo, Action onCancel)
    {
        _onNo = onNo;

        // AllowsTransparency needs WindowStyle.None; with the transparent background, only the
        // card and its shadow are drawn.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        // The prompt appears without taking focus from the window under the click.
        ShowActivated = false;
        // The window follows its content, so swapping the card's child for the kind list resizes
        // it; Loaded does not fire again, so the position set there is kept.
        SizeToContent = SizeToContent.WidthAndHeight;
        // FindResource throws if a key is missing, so the app resources must define Sans, Surface,
        // Border, Text, Text2 and Surface2.
        FontFamily = (FontFamily)Application.Current.FindResource("Sans");

        // The 10-unit margin leaves room inside the window for the drop shadow, which would
        // otherwise be cut off at the window edge.
        var card = new Border
        {
            Background = (Brush)Application.Current.FindResource("Surface"),
            BorderBrush = (Brush)Application.Current.FindResource("Border"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 9, 12, 10),
            Margin = new Thickness(10),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Opacity = 0.3 },
        };
        Content = card;

        var panel = new StackPanel();

        // header: close button docked right + title
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 7) };
        header.Children.Add(RoundX(onCancel));
        // The X is added first, so Children[0] is the one docked right; the title, added last,
        // fills the remaining width because a DockPanel fills with its last child by default.
        DockPanel.SetDock(header.Children[0], Dock.Right);
        header.Children.Add(new TextBlock
        {
            Text = "🔗 Capture this?",
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)Application.Current.FindResource("Text"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        });
        panel.Children.Add(header);

        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        btns.Children.Add(Chip("YES", primary: true, () =>
        {
            // YES keeps the window open and replaces the whole card content, dropping the first
            // header and both chips.
            card.Child = KindPanel(onKind, onCancel);
        }));
        btns.Children.Add(Chip("NO", primary: false, () =>
        {
            // Close runs before the callback, as in the other closing paths here.
            Close();
            _onNo();
        }));
        panel.Children.Add(btns);

        card.Child = panel;

        // place next to the click, keep on the click's monitor, then animate in
        Loaded += (_, _) =>
        {
            // Runs once the window has a handle, so its rectangle can be read and the window moved
            // through Interop.
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var r = Interop.GetWindowRectPx(hwnd);
            var mb = Interop.MonitorBoundsAt(clickX, clickY, interactiveScope: true);
            // Opens 52 to the right of and 2 below the click; if it would pass the monitor's right
            // edge, it flips to the left of the click. With clickX 1800, width 200 and right edge
            // 1920, 1852 + 200 = 2052 overflows, so left becomes 1800 − 200 − 8 = 1592.
            int left = clickX + 52, top = clickY + 2;
            if (left + r.Width > mb.Right) left = clickX - r.Width - 8;
            // After the flip, left is only clamped to the monitor's left edge.
            left = Math.Max(mb.Left, left);
            // Top is clamped into the monitor: with clickY 1070, height 120, top 0 and bottom
            // 1080, min(1072, 960) gives 960, and max(0, 960) keeps it.
            top = Math.Max(mb.Top, Math.Min(top, mb.Bottom - r.Height));
            Interop.MoveWindowPx(hwnd, left, top);

            var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            // The card starts transparent and 6 units low, then eases out over 180 ms to full
            // opacity and its resting place; only the card moves, since the window is already
            // placed.
            var slide = new TranslateTransform(0, 6);
            card.RenderTransform = slide;
            card.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
            slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(6, 0, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
        };
    }

    /// <summary>
    /// Builds the second card: its own close button and title, plus three rows whose kind strings
    /// are fixed here.
    /// </summary>
    private StackPanel KindPanel(Action<string> onKind, Action onCancel)
    {
        var panel = new StackPanel { MinWidth = 168 };
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 7) };
        header.Children.Add(RoundX(onCancel));
        DockPanel.SetDock(header.Children[0], Dock.Right);
        header.Children.Add(new TextBlock
        {
            Text = "Capture as…",
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)Application.Current.FindResource("Text"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        });
        panel.Children.Add(header);

        // Local helper, so each row closes the prompt before reporting its kind.
        void Pick(string kind)
        {
            Close();
            onKind(kind);
        }
        panel.Children.Add(Row("🖥", "FULL SCREEN", () => Pick("screen")));
        panel.Children.Add(Row("✂", "BOX", () => Pick("box")));
        panel.Children.Add(Row("📄", "FILE", () => Pick("file")));
        return panel;
    }

    /// <summary>
    /// Parses a hex colour string into a brush; a string the converter cannot parse throws.
    /// </summary>
    private static Brush B(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

    /// <summary>
    /// Makes a YES/NO chip: primary gets white text, no border and a darker blue on hover, while
    /// the other uses theme brushes with a border.
    /// </summary>
    private static Button Chip(string text, bool primary, Action click)
    {
        // YES keeps the blue gradient; NO matches the light control style.
        var btn = new Button
        {
            Content = text,
            Cursor = Cursors.Hand,
            FontSize = 11.5,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(3, 0, 3, 0),
            Foreground = primary ? Brushes.White : (Brush)Application.Current.FindResource("Text2")!,
            Template = ChipTemplate(
                primary
                ? new LinearGradientBrush(Color.FromRgb(0x2e, 0x7c, 0xd6), Color.FromRgb(0x18, 0x5f, 0xa5), 90)
                : (Brush)Application.Current.FindResource("Surface2")!,
                primary ? null : (Brush)Application.Current.FindResource("Border")!,
                primary ? B("#1e6bbe") : B("#edebe2")),
            Padding = new Thickness(16, 5, 16, 6),
        };
        btn.Click += (_, _) => click();
        return btn;
    }

    /// <summary>
    /// Builds one row of the kind list from an emoji and a bold label, reusing the chip template
    /// with a pale blue hover.
    /// </summary>
    private static Button Row(string emoji, string label, Action click)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock { Text = emoji, FontSize = 13, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 11.5,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)Application.Current.FindResource("Text")!,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var btn = new Button
        {
            Content = panel,
            Cursor = Cursors.Hand,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 2, 0, 2),
            Padding = new Thickness(10, 6, 10, 6),
            Template = ChipTemplate(
                (Brush)Application.Current.FindResource("Surface2")!,
                (Brush)Application.Current.FindResource("Border")!,
                B("#E7F0FA")),
        };
        btn.Click += (_, _) => click();
        return btn;
    }

    /// <summary>
    /// Builds a button template in code: a rounded Border named "r" wraps a ContentPresenter whose
    /// Margin is template-bound to the button's Padding, so the Padding set in Chip and Row becomes
    /// the inner spacing. A null border gives thickness 0 and no brush. The IsMouseOver trigger
    /// reaches the Border through the name "r" and swaps in HoverBg; the base background returns
    /// when the pointer leaves.
    /// </summary>
    private static ControlTemplate ChipTemplate(Brush bg, Brush? border, Brush HoverBg)
    {
        var t = new ControlTemplate(typeof(Button));
        var factory = new FrameworkElementFactory(typeof(Border), "r");
        factory.SetValue(Border.BackgroundProperty, bg);
        factory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        factory.SetValue(Border.BorderThicknessProperty, new Thickness(border is null ? 0 : 1));
        if (border is not null) factory.SetValue(Border.BorderBrushProperty, border);
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        factory.AppendChild(presenter);
        t.VisualTree = factory;
        var trigger = new Trigger { Property = IsMouseOverProperty, Value = true };
        trigger.Setters.Add(new Setter(Border.BackgroundProperty, HoverBg, "r"));
        t.Triggers.Add(trigger);
        return t;
    }

    /// Round × button that turns red on hover; closes the prompt and cancels.
    private Button RoundX(Action onCancel)
    {
        var btn = new Button { Cursor = Cursors.Hand, ToolTip = "End ZalveMex Capture" };
        var t = new ControlTemplate(typeof(Button));
        var ring = new FrameworkElementFactory(typeof(Border), "ring");
        // A 20 by 20 Border with corner radius 10 draws as a circle.
        ring.SetValue(WidthProperty, 20.0);
        ring.SetValue(HeightProperty, 20.0);
        ring.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        ring.SetValue(Border.BackgroundProperty, (Brush)Application.Current.FindResource("Surface2")!);
        ring.SetValue(Border.BorderBrushProperty, (Brush)Application.Current.FindResource("Border")!);
        ring.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        var glyph = new FrameworkElementFactory(typeof(TextBlock), "glyph");
        glyph.SetValue(TextBlock.TextProperty, "✕");
        glyph.SetValue(TextBlock.FontSizeProperty, 9.5);
        glyph.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        glyph.SetValue(TextBlock.ForegroundProperty, (Brush)Application.Current.FindResource("Text2")!);
        glyph.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        glyph.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        glyph.SetValue(MarginProperty, new Thickness(0, -1, 0, 0)); // × sits high in its em
        ring.AppendChild(glyph);
        t.VisualTree = ring;
        // The hover setters find the border and glyph by the names given to their factories.
        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, B("#c0453f"), "ring"));
        hover.Setters.Add(new Setter(Border.BorderBrushProperty, B("#8f2f2a"), "ring"));
        hover.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.White, "glyph"));
        t.Triggers.Add(hover);
        btn.Template = t;
        // Each call makes a new button, so both headers get their own; either one closes the
        // prompt, then cancels.
        btn.Click += (_, _) => { Close(); onCancel(); };
        return btn;
    }
}
