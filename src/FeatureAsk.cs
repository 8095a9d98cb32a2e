/*
 * Builds a borderless feedback window in code and posts what the user enters as one JSON request.
 * The constructor assembles the layout: toggle chips registered through Chip into _cats, a
 * free-text box, four checkboxes styled by Tick, an email box enabled only while the contact box
 * is ticked, and a footer with donate and send buttons. Clicking send runs SendAsync. It checks
 * that there is some input, optionally reads the tail of the local log, serializes everything and
 * picks an endpoint by whether a log was read. Sent is set only on a success status, just before
 * the window closes; failures leave the window open with a message in _status.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Recall;

/// <summary>One calm question: what should we make? Words in, no account — the answer goes straight to the team.</summary>
public sealed class FeatureAsk : Window
{
    /// <summary>
    /// Shared by every instance, so repeated dialogs reuse one client. A request taking longer than
    /// 12 seconds throws, and SendAsync catches that and reports it as a connection failure.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    private static readonly Brush Ink = Ui.Brush("#2C2C2A"), Ink2 = Ui.Brush("#6B6B66"), Line = Ui.Brush("#DAD8CE");
    /// <summary>
    /// Each chip's label paired with its Border, in the order Chip created them. SendAsync reads
    /// the selection from here, so picked keeps this order rather than the order of clicks.
    /// </summary>
    private readonly List<(string Label, Border Chip)> _cats = new();
    private readonly TextBox _text = new(), _email = new();
    private readonly CheckBox _pay = new(), _blocking = new(), _contact = new(), _attachLog = new();
    private readonly TextBlock _status = new();
    /// <summary>
    /// Assigned in the constructor before any handler can run, which the null-forgiving initializer
    /// relies on. SendAsync rewrites its text and hit-testing while a request is in flight.
    /// </summary>
    private Border _sendBtn = null!;

    /// <summary>True once the team actually got it — lets the caller show one quiet thank-you line.</summary>
    public bool Sent { get; private set; }

    public FeatureAsk()
    {
        Title = "ZalveMex — Suggest Feature"; Width = 560; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; WindowStyle = WindowStyle.None;
        // WPF requires WindowStyle.None when AllowsTransparency is true. Together with the
        // transparent background, these make the rounded card and its drop shadow the only visible
        // shape.
        ResizeMode = ResizeMode.NoResize; AllowsTransparency = true; Background = System.Windows.Media.Brushes.Transparent;
        // A preview handler, so Escape closes the dialog even while the text box has focus and
        // would otherwise consume keys.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };

        var card = new StackPanel { Margin = new Thickness(26, 20, 26, 20) };
        var head = new DockPanel();
        var x = new TextBlock { Text = "✕", FontSize = 15, Foreground = Ink2, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Top, Padding = new Thickness(8, 2, 0, 8) };
        x.MouseLeftButtonUp += (_, e) => { e.Handled = true; Close(); };
        DockPanel.SetDock(x, Dock.Right); head.Children.Add(x);
        var t = new StackPanel();
        t.Children.Add(new TextBlock { Text = "💡 What should ZalveMex learn to do?", FontSize = 19, FontWeight = FontWeights.Bold, Foreground = Ink });
        t.Children.Add(new TextBlock { Text = "Goes straight to the team. No account — just your words.", FontSize = 12.5, Foreground = Ink2, Margin = new Thickness(0, 3, 0, 0) });
        head.Children.Add(t);
        card.Children.Add(head);

        card.Children.Add(Label("IT'S ABOUT…  (tap all that fit)"));
        var chips = new WrapPanel { Margin = new Thickness(0, 6, 0, 2) };
        // Each call to Chip also registers the chip in _cats, so this array alone decides which
        // categories can be sent.
        foreach (var c in new[] { "📸 Capture", "🔍 Search", "⛓ Chains", "🎵 Media & music", "📱 Phone", "🔔 Reminders", "🎨 Looks & feel", "⚡ Speed", "🐞 A bug", "✨ Something else" })
            chips.Children.Add(Chip(c));
        card.Children.Add(chips);

        card.Children.Add(Label("IN YOUR OWN WORDS"));
        _text.AcceptsReturn = true; _text.TextWrapping = TextWrapping.Wrap; _text.MinHeight = 96; _text.MaxHeight = 200;
        _text.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; _text.FontSize = 13.5; _text.Padding = new Thickness(10, 8, 10, 8);
        _text.Background = Ui.Brush("#F7F6F1"); _text.Foreground = Ink; _text.BorderBrush = Line; _text.BorderThickness = new Thickness(1);
        card.Children.Add(new Border { CornerRadius = new CornerRadius(9), Margin = new Thickness(0, 6, 0, 2), Child = _text, ClipToBounds = true });

        card.Children.Add(Label("TICK WHAT'S TRUE"));
        var opts = new StackPanel { Margin = new Thickness(2, 6, 0, 0) };
        opts.Children.Add(Tick(_pay, "💰 I'd pay for this"));
        opts.Children.Add(Tick(_blocking, "🚧 Not having it keeps me from using ZalveMex"));
        opts.Children.Add(Tick(_contact, "✉ You can email me about it"));
        // Off by default; "view it first" opens the exact file that would be sent.
        var logRow = new StackPanel { Orientation = Orientation.Horizontal };
        logRow.Children.Add(Tick(_attachLog, "📎 Attach my diagnostic log (recent activity only)"));
        var logView = new TextBlock { Text = "view it first", FontSize = 12, Foreground = Ui.Brush("#2D6CDF"), TextDecorations = TextDecorations.Underline, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), ToolTip = "Opens the exact file — every line you'd be sending" };
        logView.MouseLeftButtonUp += (_, e) => { e.Handled = true;
            // Opens the same path SendAsync reads, through the shell's associated program. Any
            // failure, such as the file not existing, is swallowed and nothing visible happens.
            try { Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TotalRecall", "log.txt")) { UseShellExecute = true }); } catch { } };
        logRow.Children.Add(logView);
        opts.Children.Add(logRow);
        _email.FontSize = 13; _email.Padding = new Thickness(8, 5, 8, 5); _email.Margin = new Thickness(28, 4, 0, 0); _email.Width = 280; _email.HorizontalAlignment = HorizontalAlignment.Left;
        _email.Background = Ui.Brush("#F7F6F1"); _email.BorderBrush = Line; _email.IsEnabled = false; _email.Tag = "you@email.com";
        // Unticking only disables the box and does not clear it, so earlier text stays. SendAsync
        // sends it only while _contact is ticked.
        _contact.Checked += (_, _) => { _email.IsEnabled = true; _email.Focus(); }; _contact.Unchecked += (_, _) => _email.IsEnabled = false;
        opts.Children.Add(_email);
        card.Children.Add(opts);

        card.Children.Add(new TextBlock { Text = "Sent with your app version and this copy's random label, so we can see when what you asked for reaches you. No name, no files.", FontSize = 11, Foreground = Ui.Brush("#8A8A84"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) });
        _status.FontSize = 12; _status.Foreground = Ui.Brush("#B4231F"); _status.Margin = new Thickness(0, 10, 0, 0); _status.TextWrapping = TextWrapping.Wrap;
        card.Children.Add(_status);

        var foot = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        var donate = new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(13, 6, 13, 6), Background = Ui.Brush("#FBF4E4"), BorderBrush = Ui.Brush("#D9BC7A"), BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, ToolTip = "ZalveMex's core is free forever — donations keep the lights on", Child = new TextBlock { Text = "❤ Donate", FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#8F6E2B") } };
        donate.MouseEnter += (_, _) => donate.Background = Ui.Brush("#FAEEC9"); donate.MouseLeave += (_, _) => donate.Background = Ui.Brush("#FBF4E4");
        donate.MouseLeftButtonDown += (_, _) => { try { Process.Start(new ProcessStartInfo("https://feedback.example/donate.html") { UseShellExecute = true }); } catch { } };
        foot.Children.Add(donate);
        var send = _sendBtn = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(24, 8, 24, 8), Background = Ui.Brush("#2D6CDF"), Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Right,
            Child = new TextBlock { Text = "Send it  →", FontSize = 14, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White } };
        send.MouseEnter += (_, _) => _sendBtn.Background = Ui.Brush("#1F5AC4"); send.MouseLeave += (_, _) => _sendBtn.Background = Ui.Brush("#2D6CDF");
        // Awaited inside an async void handler. SendAsync catches its own exceptions, and the send
        // button stays unclickable until it finishes.
        send.MouseLeftButtonUp += async (_, e) => { e.Handled = true; await SendAsync(); };
        DockPanel.SetDock(send, Dock.Right); foot.Children.Add(send);
        card.Children.Add(foot);

        Content = new Border { Background = System.Windows.Media.Brushes.White, CornerRadius = new CornerRadius(16), BorderBrush = Line, BorderThickness = new Thickness(1.5),
            Effect = new DropShadowEffect { Color = System.Windows.Media.Colors.Black, BlurRadius = 22, ShadowDepth = 3, Opacity = 0.35 }, Child = card };
        // Focus is set on Loaded because the text box cannot take keyboard focus before the window
        // is shown.
        Loaded += (_, _) => _text.Focus();
    }

    private static TextBlock Label(string t) => new() { Text = t, FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#8A8A82"), Margin = new Thickness(2, 14, 0, 0) };

    private Border Chip(string label)
    {
        // Tag holds the chip's on/off state as a boxed bool, starting at false. Each left press
        // flips it and swaps background, border and font weight to match, and SendAsync later
        // reads the same Tag to build picked.
        var c = new Border { CornerRadius = new CornerRadius(20), Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 7, 7), Cursor = Cursors.Hand,
            Background = Ui.Brush("#F7F6F1"), BorderBrush = Line, BorderThickness = new Thickness(1.2),
            Child = new TextBlock { Text = label, FontSize = 12.5, Foreground = Ink }, Tag = false };
        var chip = c;
        chip.MouseLeftButtonDown += (_, _) => { var on = !(bool)chip.Tag!; chip.Tag = on;
            chip.Background = on ? Ui.Brush("#E4EEFC") : Ui.Brush("#F7F6F1"); chip.BorderBrush = on ? Ui.Brush("#2D6CDF") : Line;
            ((TextBlock)chip.Child).FontWeight = on ? FontWeights.Bold : FontWeights.Normal; };
        _cats.Add((label, c)); return chip;
    }

    /// <summary>
    /// Styles and returns the same CheckBox it was given, so the fields keep their identity and the
    /// constructor can add them inline.
    /// </summary>
    private static CheckBox Tick(CheckBox cb, string label)
    {
        cb.Content = new TextBlock { Text = label, FontSize = 13, Foreground = Ui.Brush("#2C2C2A") };
        cb.Margin = new Thickness(0, 3, 0, 3); cb.Cursor = Cursors.Hand;
        return cb;
    }

    private async Task SendAsync()
    {
        // Tag is only ever set true/false above.
        var picked = _cats.Where(c => (bool)c.Chip.Tag!).Select(c => c.Label).ToList();
        var words = _text.Text.Trim();
        // Either input alone is enough: empty text with one chip passes, and so do words with no
        // chip. Whitespace-only text counts as empty because of the Trim above.
        if (words.Length == 0 && picked.Count == 0) { _status.Text = "Tap a chip or say a few words first — anything helps."; return; }
        ((TextBlock)_sendBtn.Child).Text = "Sending…"; _sendBtn.IsHitTestVisible = false;
        // Just before this try, the button is relabelled and made unclickable so a second click
        // cannot start a parallel request. The finally block restores both on every path.
        try
        {
            // The log rides the same POST as a field, not a second round trip. Tail only: a crash
            // report's evidence is always near the end.
            var log = "";
            if (_attachLog.IsChecked == true)
                try
                {
                    var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TotalRecall", "log.txt");
                    // ReadWrite sharing lets the file be opened while another process or stream
                    // still has it open for writing.
                    using var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // Keeps at most the last 150 KB. A 400 KB file gives at = 153,600, so reading
                    // starts at byte 256,000. A 40 KB file gives at equal to its length and is
                    // read whole.
                    const long keep = 150 * 1024; var at = Math.Min(fs.Length, keep);
                    fs.Seek(-at, SeekOrigin.End);
                    using var sr = new StreamReader(fs);
                    log = await sr.ReadToEndAsync();
                }
                catch { log = "(log could not be read on this machine)"; }
            // email is sent trimmed only while _contact is ticked, and is otherwise empty. v is
            // the assembly version cut to three parts, such as 2.4.1, or empty when there is no
            // version.
            var payload = JsonSerializer.Serialize(new { words, picked, pay = _pay.IsChecked == true, blocking = _blocking.IsChecked == true,
                email = _contact.IsChecked == true ? _email.Text.Trim() : "", v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "", label = Pulse.CopyLabel(), log });
            // Suggestions with a log go to the diagnostics endpoint; plain words go to the wishlist.
            var url = log.Length > 0 ? "https://feedback.example/api/diag" : "https://feedback.example/api/feature";
            // A ticked log box whose file reads as empty leaves log as "", so that request goes to
            // the feature endpoint. A read failure sets the fallback text, which counts as a log
            // and selects the diagnostics endpoint.
            var resp = await Http.PostAsync(url, new StringContent(payload, Encoding.UTF8, "application/json"));
            if (resp.IsSuccessStatusCode)
            {
                // Sent is set before Close, so the caller sees it once the dialog returns. The
                // finally block still runs afterwards, on the closed window.
                Sent = true; Close();
            }
            else _status.Text = "The team's mailbox didn't answer — try again in a minute. Your words are still here.";
        }
        catch { _status.Text = "Couldn't reach feedback.example — check the connection and try again. Your words are still here."; }
        finally { ((TextBlock)_sendBtn.Child).Text = "Send it  →"; _sendBtn.IsHitTestVisible = true; }
    }
}
