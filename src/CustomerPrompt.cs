/*
 * Builds, entirely in code, a borderless dialog with a transparent background that asks whether to
 * tie an email address to a chain. The constructor lays out the card, then sends text and focus
 * changes to RefreshState, which updates the placeholder, the Associate pill and the field border.
 * Associate checks the address: on success it sets Accepted and closes, and otherwise it shows the
 * hint. Not now, Escape and losing activation all close with Accepted left false. The caller reads
 * Accepted and Email afterwards, and Prefill may seed the field first. LooksLikeCustomerName is a
 * static helper that does not depend on any window.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace Recall;

// "New business?" prompt: asks whether to associate an email address with a
// chain. Accepted and Email tell the caller what was chosen.
public sealed class CustomerPrompt : Window
{
    // Words that show a chain title is a topic rather than a customer's name.
    static readonly string[] Stop = { "chain", "chains", "idea", "ideas", "note", "notes", "thought", "thoughts", "capture", "captures",
        "daily", "activity", "test", "tests", "video", "videos", "recipe", "recipes", "tax", "taxes", "bills", "money",
        "exercise", "exercises", "program", "programs", "groceries", "grocery", "food", "business", "marketing", "project",
        "projects", "work", "home", "study", "research", "killer", "killers", "costs" };

    /// <summary>
    /// Controls that RefreshState and Associate update after construction: the input, its framing
    /// border, the error hint and the affirmative pill.
    /// </summary>
    readonly TextBox _email;
    readonly Border _field;
    readonly TextBlock _hint;
    readonly Border _go;

    // A short capitalised name reads as a customer; "DAILY ACTIVITY CHAIN" or a
    // title carrying digits or other symbols does not.
    public static bool LooksLikeCustomerName(string title)
    {
        // Bounds apply to the trimmed title, so "  Al  " counts as length 2.
        title = title.Trim();
        if (title.Length < 2 || title.Length > 40) return false;
        // Apostrophes split words too, so "Ann-Marie Lee" gives three words and takes the
        // multi-word pattern below.
        var words = title.Split(new[] { ' ', '-', '\'' }, StringSplitOptions.RemoveEmptyEntries);
        // Any one stop word rejects the title, whatever its case, so "Marketing Plan" fails before
        // any regex runs.
        if (words.Any(w => Stop.Contains(w, StringComparer.OrdinalIgnoreCase))) return false;
        // Several words: each starts with a letter and continues in lowercase.
        // A single word must be capitalised.
        return Regex.IsMatch(title, words.Length >= 2
            ? @"^[A-Za-z][a-z]+([ '\-][A-Za-z][a-z]*){1,3}$"
            : @"^[A-Z][a-z]+$");
    }

    static readonly Regex LooksLikeEmail = new(@"^[^\s@]+@[^\s@]+\.[^\s@]{2,}$", RegexOptions.Compiled);

    /// <summary>
    /// Trimmed text, or null when blank. It ignores validity and Accepted, so text typed before Not
    /// now is still returned here.
    /// </summary>
    public string? Email => _email.Text.Trim().Length > 0 ? _email.Text.Trim() : null;

    bool Valid => LooksLikeEmail.IsMatch(_email.Text.Trim());

    /// <summary>
    /// Set only by Associate after Valid passes; every other close path leaves it false.
    /// </summary>
    public bool Accepted { get; private set; }

    public CustomerPrompt(string chainTitle)
    {
        // The 38px left padding leaves room for the @ glyph drawn over the box at margin 14, and
        // the placeholder's 40px margin lines up with where typed text starts.
        _email = new TextBox
        {
            FontSize = 15, Padding = new Thickness(38, 9, 10, 9), BorderThickness = new Thickness(0),
            Background = Brushes.Transparent, Foreground = Ui.Brush("#E8EDF4"),
            CaretBrush = Ui.Brush("#E8EDF4"), VerticalContentAlignment = VerticalAlignment.Center
        };

        Title = "Associate an email";
        // WPF requires WindowStyle.None when AllowsTransparency is true. The transparent
        // background lets the card's rounded corners and shadow show through.
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        // Height follows content, so the window grows when the hint appears.
        SizeToContent = SizeToContent.Height; Width = 470;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var stack = new StackPanel();

        // Headline row — the mark, then the question and what gets associated
        // (the title is the part that has to read true, so it gets the room).
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var markBadge = new Border
        {
            Width = 46, Height = 46, CornerRadius = new CornerRadius(23), Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Background = new LinearGradientBrush(Color.FromRgb(0x2D, 0x6C, 0xDF), Color.FromRgb(0xE1, 0x66, 0x2B), 45),
            BorderBrush = Ui.Brush("#55FFFFFF"), BorderThickness = new Thickness(1.5)
        };
        markBadge.Child = new TextBlock
        {
            // ✉ is in Segoe UI Symbol (not Segoe UI / MDL2 / Fluent, across
            // Win10-11) — name the font or it tofus on Windows 10.
            Text = "✉", FontSize = 21, Foreground = Brushes.White,
            FontFamily = new FontFamily("Segoe UI Symbol"),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, -2, 0, 0)
        };
        head.Children.Add(markBadge);
        var headText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        headText.Children.Add(new TextBlock
        {
            Text = "Associate an Email with this Chain?", FontSize = 18, FontWeight = FontWeights.Bold,
            Foreground = Ui.Brush("#F2F6FB"), TextWrapping = TextWrapping.Wrap
        });
        // Shows the chain title as passed; a long title is cut with an ellipsis at 320px.
        var chainBadge = new Border
        {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 2, 11, 3), Margin = new Thickness(0, 7, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Ui.Brush("#1D2C47"), BorderBrush = Ui.Brush("#2D6CDF"), BorderThickness = new Thickness(1)
        };
        chainBadge.Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                new TextBlock { Text = "\uE71B", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 12, Foreground = Ui.Brush("#7FA6E6"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 6, 0) },
                new TextBlock { Text = chainTitle, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#A9C6F2"), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 320, VerticalAlignment = VerticalAlignment.Center }
            }
        };
        headText.Children.Add(chainBadge);
        Grid.SetColumn(headText, 1);
        head.Children.Add(headText);
        stack.Children.Add(head);

        // Divider indented 60px, which is the 46px mark plus its 14px right margin, so it lines up
        // under the headline text.
        stack.Children.Add(new Border { Width = 64, Height = 3, CornerRadius = new CornerRadius(1.5), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(60, 14, 0, 14), Background = new LinearGradientBrush(Color.FromRgb(0x2D, 0x6C, 0xDF), Color.FromRgb(0xE1, 0x66, 0x2B), 0) });

        stack.Children.Add(new TextBlock { Text = "Emails you send while this chain is active go to this address, and the chain wears an @ on the rail.", FontSize = 12, Foreground = Ui.Brush("#8FA3C0"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(1, 0, 0, 12) });

        var placeholder = new TextBlock
        {
            Text = "name@example.com", FontSize = 15, Foreground = Ui.Brush("#566A88"), IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(40, 0, 0, 1)
        };
        // Glyph, placeholder and input all share one row so they line up.
        var atGlyph = new TextBlock
        {
            Text = "@", FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#6E8CC0"),
            IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 2)
        };

        // Later children draw on top. The placeholder and glyph are not hit-testable, so clicks on
        // them still reach the TextBox.
        var inner = new Grid();
        inner.Children.Add(_email);
        inner.Children.Add(placeholder);
        inner.Children.Add(atGlyph);

        _field = new Border
        {
            CornerRadius = new CornerRadius(10), Background = Ui.Brush("#1B2536"),
            BorderBrush = Ui.Brush("#33507A"), BorderThickness = new Thickness(1.4),
            Child = inner
        };
        stack.Children.Add(_field);

        // Starts collapsed; only Associate shows it, and only RefreshState hides it again once the
        // text is valid.
        _hint = new TextBlock { FontSize = 11, Foreground = Ui.Brush("#F0997B"), Margin = new Thickness(2, 6, 0, 0), Visibility = Visibility.Collapsed };
        stack.Children.Add(_hint);

        // Two evenly-divided actions with the same 11px corner radius; the
        // affirmative one is green and bold.
        var actions = new Grid { Margin = new Thickness(0, 18, 0, 0) };
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Must exist before the first RefreshState call below, which sets its opacity.
        _go = Pill("✉  Associate", "#0E9F6E", "#13B981", Brushes.White, Associate, bold: true);
        _go.Margin = new Thickness(0, 0, 6, 0);
        // Cancel just closes, leaving Accepted false.
        var cancel = Pill("Not now", "#243349", "#2E405C", Ui.Brush("#AFC0D6"), Close);
        cancel.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(cancel, 1);
        actions.Children.Add(_go);
        actions.Children.Add(cancel);
        stack.Children.Add(actions);

        // The 14px outer margin keeps the drop shadow inside the transparent window bounds.
        var card = new Border
        {
            Background = new LinearGradientBrush(Ui.Brush("#152036").Color, Ui.Brush("#101826").Color, 90),
            CornerRadius = new CornerRadius(16), BorderBrush = Ui.Brush("#2B3B54"), BorderThickness = new Thickness(1.2),
            Padding = new Thickness(24, 20, 24, 22), Margin = new Thickness(14),
            Effect = new DropShadowEffect { Color = Colors.Black, Opacity = 0.5, BlurRadius = 26, ShadowDepth = 6 },
            Child = stack
        };
        Content = card;

        _email.TextChanged += (_, _) => RefreshState(placeholder);
        _email.GotKeyboardFocus += (_, _) => RefreshState(placeholder);
        _email.LostKeyboardFocus += (_, _) => RefreshState(placeholder);
        // Initial pass so the placeholder and dimmed pill are correct before any typing.
        RefreshState(placeholder);

        // Starts invisible and 10px low; Loaded fades it in and slides it up.
        card.Opacity = 0;
        card.RenderTransform = new TranslateTransform(0, 10);
        Loaded += (_, _) =>
        {
            _email.Focus();
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
            ((TranslateTransform)card.RenderTransform).BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease });
        };

        // Clicking away / alt-tabbing out closes (deferred so focus settles
        // first); Escape closes, Enter associates.
        Deactivated += (_, _) =>
        {
            // Ignore deactivation before the window has loaded.
            if (!IsLoaded) return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Checked again because the window may have closed by the time the deferred call
                // runs.
                if (!IsLoaded) return;
                // When Interop.GetForeground returns null, the owner is activated before closing.
                if (Interop.GetForeground() == null) Owner?.Activate();
                Close();
            }), System.Windows.Threading.DispatcherPriority.Background);
        };
        KeyDown += (_, e) =>
        {
            // Enter is marked handled so it does not travel further; Escape is not.
            if (e.Key == Key.Escape) Close();
            else if (e.Key == Key.Enter) { e.Handled = true; Associate(); }
        };
    }

    /// <summary>
    /// Placeholder visibility uses the raw text, so typing only spaces hides it even though Email
    /// would be null. The pill's 0.45 opacity is only visual: it stays clickable, and Associate
    /// revalidates. While focused, the border is blue when the text is empty or valid and orange
    /// otherwise; unfocused, it is neutral.
    /// </summary>
    void RefreshState(TextBlock placeholder)
    {
        placeholder.Visibility = _email.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        bool valid = Valid;
        _go.Opacity = valid ? 1 : 0.45;
        _field.BorderBrush = Ui.Brush(_email.IsKeyboardFocused
            ? (valid || _email.Text.Length == 0 ? "#2D6CDF" : "#C9774F")
            : "#33507A");
        if (valid) _hint.Visibility = Visibility.Collapsed;
    }

    void Associate()
    {
        // A click on the dimmed pill or a press of Enter ends here when the text is invalid. The
        // hint wording depends on whether the trimmed text is empty.
        if (!Valid)
        {
            _hint.Text = _email.Text.Trim().Length == 0
                ? "Type the email address to associate — or choose Not now."
                : "That doesn't look like an email address yet — name@example.com";
            _hint.Visibility = Visibility.Visible;
            // Focus returns to the field so the user can correct the text right away.
            _email.Focus();
            return;
        }
        Accepted = true;
        Close();
    }

    // Hover and press feedback; scaling via RenderTransform so the layout is stable.
    static Border Pill(string text, string bg, string hover, Brush fg, Action click, bool bold = false)
    {
        // The scale origin sits at the centre, so the 0.97 press shrink stays centred and never
        // moves surrounding layout.
        var pill = new Border
        {
            CornerRadius = new CornerRadius(11), Background = Ui.Brush(bg), Padding = new Thickness(16, 10, 16, 10),
            Cursor = System.Windows.Input.Cursors.Hand, RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(1, 1)
        };
        pill.Child = new TextBlock { Text = text, FontSize = 13.5, FontWeight = bold ? FontWeights.Bold : FontWeights.SemiBold, Foreground = fg, HorizontalAlignment = HorizontalAlignment.Center };
        pill.MouseEnter += (_, _) => pill.Background = Ui.Brush(hover);
        // Leaving resets the scale, so a press dragged off the pill does not stay shrunk.
        pill.MouseLeave += (_, _) => { pill.Background = Ui.Brush(bg); ((ScaleTransform)pill.RenderTransform).ScaleX = ((ScaleTransform)pill.RenderTransform).ScaleY = 1; };
        pill.MouseLeftButtonDown += (_, e) => { e.Handled = true; ((ScaleTransform)pill.RenderTransform).ScaleX = ((ScaleTransform)pill.RenderTransform).ScaleY = 0.97; };
        // Runs the action on left-button release over the pill. No mouse capture is taken, so a
        // press that starts elsewhere and is released here also clicks.
        pill.MouseLeftButtonUp += (_, e) => { e.Handled = true; ((ScaleTransform)pill.RenderTransform).ScaleX = ((ScaleTransform)pill.RenderTransform).ScaleY = 1; click(); };
        return pill;
    }

    /// <summary>
    /// Setting Text raises TextChanged, so RefreshState updates the placeholder, pill and border.
    /// </summary>
    internal void Prefill(string text) => _email.Text = text;
}
