/*
 * Builds a borderless, always-on-top card that collects a recipient email, a chain name, an
 * optional note and a sender name, then hands sending to the caller's Run delegate. The
 * constructor lays out two panels in one card: the form and a progress panel, and only one of them
 * is visible at a time. GoAsync validates the fields, swaps to the progress panel, awaits Run and
 * passes it Progress, which moves the bar and the status line on the UI thread. The shared _busy
 * flag blocks closing, Escape, Enter and a second send while Run is in flight. On success the card
 * closes by itself after a pause; on failure the form returns with the reason shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace Recall;

// "Send to a ZalveMex user" — asks for their email, a name for the chain on
// their side, a line for them, and your name, then hands the actual sending to
// Run and shows its progress. If Run reports a problem, the form comes back
// with the reason so they can try again.
//
// Takes a plain Func<SendParcelWindow, Action<double,string>, Task<string>> so
// it knows nothing about chains, crypto or email — the caller wires that.
public sealed class SendParcelWindow : Window
{
    static readonly System.Text.RegularExpressions.Regex EmailRx =
        new System.Text.RegularExpressions.Regex(@"^[^@\s,;]+@[^@\s,;]+\.[^@\s,;]{2,}$",
                                                 System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// These are assigned once in the constructor, and the trimmed properties below read them, so
    /// Run sees the values as they are at the moment it reads them.
    /// </summary>
    readonly TextBox _to, _name, _note, _from;
    /// <summary>
    /// _step is the status sentence on the progress panel; Progress rewrites it, and so does the
    /// Closing handler while a send is running.
    /// </summary>
    readonly TextBlock _err, _step = new TextBlock();
    /// <summary>
    /// The bar's fill starts at width 0, and Progress animates it toward a fraction of 440.
    /// </summary>
    readonly Border _barFill = new Border();
    readonly Grid _bar = new Grid();
    readonly StackPanel _form = new StackPanel(), _work = new StackPanel();
    readonly Border _sendBtn;
    /// <summary>
    /// Set for the whole time Run is awaited. Close, Cancel, Escape, Enter, the network link and
    /// window closing all check it.
    /// </summary>
    bool _busy;

    /// <summary>
    /// Run reads these getters, so the leading and trailing spaces it sees have already been
    /// trimmed.
    /// </summary>
    public string To => _to.Text.Trim();
    public string ChainName => _name.Text.Trim();
    public string Note => _note.Text.Trim();
    public string FromName => _from.Text.Trim();

    /// <summary>Does the sending. Gets this window and a progress callback (a 0..1 fraction and a sentence, safe to call
    /// from any thread). Returns null when it went, otherwise the reason it didn't.</summary>
    public Func<SendParcelWindow, Action<double, string>, Task<string>> Run { get; set; }
    /// <summary>Called after the card closes when "On my network instead" is picked — the older route, straight to a
    /// ZalveMex on your own network.</summary>
    public Action OnMyNetwork { get; set; }
    /// <summary>What the card says once it went; a default sentence is used when this is not set.</summary>
    public string DoneText { get; set; }

    /// <summary>
    /// Looks the brush up each time through FindResource, which throws if the key is missing from
    /// the application's resources.
    /// </summary>
    static Brush Tok(string key) => (Brush)Application.Current.FindResource(key);

    /// <summary>
    /// recent must not be null, because its Count is read. Only its first six entries become pills.
    /// </summary>
    public SendParcelWindow(string chainName, int blocks, long bytes, string fromName,
                            IReadOnlyList<string> recent)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = true;
        Title = "ZalveMex — send to a ZalveMex user";
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = (FontFamily)Application.Current.FindResource("Sans");

        var card = new StackPanel { Margin = new Thickness(26, 22, 26, 22), Width = 440 };

        // ── header ────────────────────────────────────────────────────────
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        var close = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Cursor = Cursors.Hand,
                                 ToolTip = "Close (Esc)", Background = Tok("Surface2"), BorderBrush = Tok("Border"), BorderThickness = new Thickness(1),
                                 Child = new TextBlock { Text = "✕", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Tok("Text2"),
                                                         HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        close.MouseEnter += (_, __) => close.Background = Tok("Well");
        close.MouseLeave += (_, __) => close.Background = Tok("Surface2");
        // Marks the click handled so it doesn't bubble on. The close is ignored while a send is
        // running.
        close.MouseLeftButtonUp += (_, e) => { e.Handled = true; if (!_busy) Close(); };
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        var headText = new StackPanel();
        headText.Children.Add(new TextBlock { Text = "📤  S E N D   T O   A   L I N K L O R E   U S E R",
                                              FontSize = 10.5, FontWeight = FontWeights.Black, Foreground = Tok("Info") });
        // At 1 << 20 bytes (1,048,576) and above, the size is shown in MB with at most one
        // decimal, so 1,572,864 shows as "1.5 MB". Below that, whole KB by integer division with a
        // floor of 1, so 500 bytes shows "1 KB" and 2048 shows "2 KB".
        var size = bytes >= 1 << 20 ? $"{bytes / 1048576.0:0.#} MB" : $"{Math.Max(1, bytes / 1024)} KB";
        headText.Children.Add(new TextBlock { Text = $"{blocks} block{(blocks == 1 ? "" : "s")} · {size}",
                                              FontSize = 12.5, Foreground = Tok("Text3"), Margin = new Thickness(0, 3, 0, 0) });
        head.Children.Add(headText);
        card.Children.Add(head);

        // ── the form ──────────────────────────────────────────────────────
        _to = Field("their.email@example.com");
        _form.Children.Add(Label("To — their email address"));
        _form.Children.Add(Boxed(_to));
        if (recent.Count > 0)
        {
            var pills = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            foreach (var r in recent.Take(6))
            {
                var pill = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 3, 10, 4),
                                        Margin = new Thickness(0, 0, 6, 6), Background = Tok("InfoBg"), Cursor = Cursors.Hand,
                                        ToolTip = "Send to " + r,
                                        Child = new TextBlock { Text = r, FontSize = 12, FontWeight = FontWeights.SemiBold,
                                                                Foreground = Tok("Info") } };
                pill.MouseEnter += (_, __) => pill.Opacity = .8;
                pill.MouseLeave += (_, __) => pill.Opacity = 1;
                // Clicking a pill copies that address into the To box and moves focus on to the
                // chain name.
                pill.MouseLeftButtonUp += (_, e) => { e.Handled = true; _to.Text = r; _name.Focus(); };
                pills.Children.Add(pill);
            }
            _form.Children.Add(pills);
        }
        _name = Field("Name of the chain");
        _name.Text = chainName;
        _form.Children.Add(Label("Call it"));
        _form.Children.Add(Boxed(_name));
        _note = Field("Optional — a line for them");
        _form.Children.Add(Label("Note"));
        _form.Children.Add(Boxed(_note));
        _from = Field("Your name");
        _from.Text = fromName;
        _form.Children.Add(Label("From — how they'll see you"));
        _form.Children.Add(Boxed(_from));
        // This text starts collapsed. ShowError fills it and makes it visible, and GoAsync hides
        // it again at the start of each attempt.
        _err = new TextBlock { FontSize = 12.5, Foreground = Ui.Brush("#B42318"), TextWrapping = TextWrapping.Wrap,
                               Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
        _form.Children.Add(_err);

        var note = new Border { CornerRadius = new CornerRadius(10), Background = Tok("SuccessBg"),
                                Padding = new Thickness(12, 8, 12, 9), Margin = new Thickness(0, 14, 0, 0),
                                Child = new TextBlock { Text = MainWindow.CallSignEnabled
                                        ? "🔒 Encrypted on this PC before it leaves. If they have a ZalveMex call sign it lands straight in their ZalveMex; otherwise they get an email from you with a link — the only key, good for 14 days."
                                        : "🔒 Encrypted on this PC before it leaves. They get an email from you with a link — that link is the only key, and it works for 14 days.",
                                        FontSize = 12, Foreground = Tok("Success"), TextWrapping = TextWrapping.Wrap } };
        _form.Children.Add(note);

        var actions = new DockPanel { Margin = new Thickness(0, 16, 0, 0), LastChildFill = false };
        // The task is discarded, but GoAsync catches exceptions from Run itself, so failures show
        // up as error text.
        _sendBtn = Pill("Send  ▸", "#185FA5", "#134D86", Brushes.White, () => _ = GoAsync());
        DockPanel.SetDock(_sendBtn, Dock.Right);
        actions.Children.Add(_sendBtn);
        var cancel = Pill("Cancel", "#F7F6F1", "#ECEAE2", Tok("Text2"), () => { if (!_busy) Close(); });
        cancel.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(cancel, Dock.Right);
        actions.Children.Add(cancel);
        var net = new TextBlock { Text = "On my network instead ›", FontSize = 12, Foreground = Tok("Text3"),
                                  Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
                                  ToolTip = "Send straight to a ZalveMex on your own network (Tailscale), the older way" };
        net.MouseEnter += (_, __) => net.Foreground = Tok("Info");
        net.MouseLeave += (_, __) => net.Foreground = Tok("Text3");
        // The card closes before OnMyNetwork runs, and nothing happens while a send is in flight.
        net.MouseLeftButtonUp += (_, e) => { e.Handled = true; if (_busy) return; Close(); OnMyNetwork?.Invoke(); };
        DockPanel.SetDock(net, Dock.Left);
        actions.Children.Add(net);
        _form.Children.Add(actions);
        card.Children.Add(_form);

        // ── working ───────────────────────────────────────────────────────
        _work.Visibility = Visibility.Collapsed;
        _step.FontSize = 15; _step.FontWeight = FontWeights.SemiBold; _step.Foreground = Tok("Text");
        _step.TextWrapping = TextWrapping.Wrap;
        _work.Children.Add(_step);
        _bar.Height = 6; _bar.Margin = new Thickness(0, 12, 0, 4);
        _bar.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = Tok("Well") });
        _barFill.CornerRadius = new CornerRadius(3); _barFill.Background = Tok("Info");
        _barFill.HorizontalAlignment = HorizontalAlignment.Left; _barFill.Width = 0;
        _bar.Children.Add(_barFill);
        _work.Children.Add(_bar);
        card.Children.Add(_work);

        // ── card chrome ───────────────────────────────────────────────────
        var outer = new Border { Background = Tok("Surface"), BorderBrush = Tok("Border"), BorderThickness = new Thickness(1.2),
                                 CornerRadius = new CornerRadius(16),
                                 Child = card, Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = .3 } };
        Content = outer;

        // This is a preview event, so it catches keys before the text boxes do. Enter sends only
        // while the form is showing, which stops a resend during progress or during the success
        // pause.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && !_busy) { e.Handled = true; Close(); }
            else if (e.Key == Key.Enter && !_busy && _form.IsVisible) { e.Handled = true; _ = GoAsync(); }
        };
        // Walks up the visual tree from the clicked element. Anything with a hand cursor, or any
        // TextBox, stops the drag, so buttons, pills and typing still work.
        MouseLeftButtonDown += (_, e) =>
        {
            // Not on the card's own buttons — those handle themselves.
            for (DependencyObject d = e.OriginalSource as DependencyObject; d != null && d != this;
                 d = System.Windows.Media.VisualTreeHelper.GetParent(d))
                if (d is FrameworkElement fe && (fe.Cursor == Cursors.Hand || fe is TextBox)) return;
            // Any exception DragMove throws is swallowed, so a failed drag does nothing.
            try { DragMove(); } catch { }
        };
        Loaded += (_, _) => { Activate(); _to.Focus(); Keyboard.Focus(_to); };
        // Closing is refused while busy, but the next Progress call from Run replaces this
        // sentence.
        Closing += (_, e) => { if (_busy) { e.Cancel = true; _step.Text = "Still sending — this card closes by itself when it's done."; } };
    }

    /// <summary>
    /// Returns quietly if a send is already running or no Run is set. The email is checked before
    /// the name, so only the first problem is reported and focused.
    /// </summary>
    async Task GoAsync()
    {
        if (_busy || Run == null) return;
        _err.Visibility = Visibility.Collapsed;
        if (!EmailRx.IsMatch(To)) { ShowError("Type their email address — like name@gmail.com."); _to.Focus(); return; }
        if (ChainName.Length == 0) { ShowError("Give it a name — it becomes the chain's name on their side."); _name.Focus(); return; }

        // From here until Run finishes, the form is hidden and every close path is blocked.
        _busy = true;
        _form.Visibility = Visibility.Collapsed;
        _work.Visibility = Visibility.Visible;
        Progress(0, "Getting it ready…");

        string result;
        // Run gets this window so it can read To, ChainName, Note and FromName, and it gets
        // Progress for updates. An exception's message is treated the same as a returned reason.
        try { result = await Run(this, Progress); }
        catch (Exception ex) { result = ex.Message; }

        // Cleared before either branch, so Escape and the close button work during the success
        // pause, while Enter stays off because the form is hidden.
        _busy = false;
        if (result == null)
        {
            // A null result means the send went through. The bar fills to 440, and DoneText
            // replaces the default sentence if it was set.
            Progress(1, DoneText ?? "✓ Sent to " + To + ". They'll get your email with the link.");
            _step.Foreground = Tok("Success");
            // Holds the success message for 1.8 seconds before the card closes by itself.
            await Task.Delay(1800);
            Close();
            return;
        }
        // On failure the form comes back with everything still typed in, plus the reason, so the
        // user can try again.
        _work.Visibility = Visibility.Collapsed;
        _form.Visibility = Visibility.Visible;
        ShowError("Couldn't send: " + result);
    }

    /// <summary>
    /// Dispatcher.Invoke runs the update on the UI thread, which is why Run may call this from any
    /// thread.
    /// </summary>
    void Progress(double frac, string text) => Dispatcher.Invoke(() =>
    {
        _step.Text = text;
        // 440px is the card's content width.
        var w = Math.Max(0, Math.Min(1, frac)) * 440;
        // Each call starts a new 260 ms ease-out animation from the current width, replacing any
        // animation still running, so quick updates move the bar smoothly.
        _barFill.BeginAnimation(WidthProperty, new DoubleAnimation(w, TimeSpan.FromMilliseconds(260))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    });

    void ShowError(string s) { _err.Text = s; _err.Visibility = Visibility.Visible; }

    static TextBlock Label(string s) => new TextBlock
    { Text = s, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Tok("Text2"), Margin = new Thickness(0, 10, 0, 4) };

    /// <summary>
    /// The placeholder text is only a tooltip, so an empty box shows nothing. The box has no border
    /// of its own; Boxed supplies it.
    /// </summary>
    static TextBox Field(string placeholder)
    {
        var tb = new TextBox { FontSize = 14, Padding = new Thickness(8, 6, 8, 6), BorderThickness = new Thickness(0),
                               Background = Brushes.Transparent, Foreground = Tok("Text") };
        tb.ToolTip = placeholder;
        return tb;
    }
    /// <summary>
    /// Keyboard focus turns the frame to the Info colour. Hover changes the border only when the
    /// box isn't focused, so the focus colour is never overwritten.
    /// </summary>
    static Border Boxed(TextBox tb)
    {
        var box = new Border { CornerRadius = new CornerRadius(9), BorderBrush = Tok("Border"), BorderThickness = new Thickness(1),
                               Background = Tok("Surface2"), Padding = new Thickness(2, 1, 2, 1), Child = tb };
        tb.GotKeyboardFocus += (_, _) => { box.BorderBrush = Tok("Info"); box.Background = Tok("Surface"); };
        tb.LostKeyboardFocus += (_, _) => { box.BorderBrush = Tok("Border"); box.Background = Tok("Surface2"); };
        box.MouseEnter += (_, _) => { if (!tb.IsKeyboardFocused) box.BorderBrush = Tok("Text3"); };
        box.MouseLeave += (_, _) => { if (!tb.IsKeyboardFocused) box.BorderBrush = Tok("Border"); };
        return box;
    }
    /// <summary>
    /// Sets a hand cursor, which the window's drag handler checks to leave this button's clicks
    /// alone. The click is marked handled before the action runs.
    /// </summary>
    static Border Pill(string text, string bg, string hover, Brush fg, Action click)
    {
        var b = new Border { CornerRadius = new CornerRadius(11), Padding = new Thickness(20, 8, 20, 9),
                             Background = Ui.Brush(bg), Cursor = Cursors.Hand,
                             Child = new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeights.Bold, Foreground = fg } };
        b.MouseEnter += (_, _) => b.Background = Ui.Brush(hover);
        b.MouseLeave += (_, _) => b.Background = Ui.Brush(bg);
        b.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
        return b;
    }
}
