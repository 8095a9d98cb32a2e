using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Recall;

/// <summary>The live picture librarian's card beside the pull tab: it shows each picture the
/// Librarian reads — what it thinks it is, the shelf it went to — live as it works, or as a replay
/// of what it did while you were away. Every thought can be put back, called not right, filed
/// into another chain or deleted (with undo while the card is open).</summary>
public sealed class LibrarianFeed : Window
{
    readonly Func<LibThought?> _next;
    readonly Func<LibThought, bool, bool> _undo;
    readonly Action<bool> _live;
    readonly Func<bool> _working;
    readonly Func<(int Classified, int Total, int Seconds, double Sps)> _stats;
    readonly List<LibThought> _seen = new();
    readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(1400) };
    readonly StackPanel _body = new();
    readonly TextBlock _foot = new() { FontSize = 11, Foreground = Ui.Brush("#8A8A84"), Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
    List<LibThought>? _replay;
    int _at = -1;
    bool _paused, _closing;

    public Func<string, List<(long Id, string Title, bool Recent)>>? FindChains { get; init; }
    public Func<LibThought, long, string, string>? FileInto { get; init; }
    public Func<LibThought, bool>? Unfile { get; init; }
    public Func<LibThought, List<string>, List<string>?>? KeepKeywords { get; init; }
    public Func<List<(long blockId, string picture, string chain)>>? ListLessons { get; init; }
    public Func<int>? LessonCount { get; init; }
    public Func<long, bool>? ForgetLesson { get; init; }
    public Func<LibThought, bool>? DeleteForGood { get; init; }
    public Func<LibThought, bool>? UndoDelete { get; init; }

    public LibrarianFeed(Func<LibThought?> next, Func<LibThought, bool, bool> undo, Action<bool> live, Func<bool> working,
        Func<(int Classified, int Total, int Seconds, double Sps)> stats, (int X, int Y)? anchorPx)
    {
        _next = next; _undo = undo; _live = live; _working = working; _stats = stats;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; AllowsTransparency = true;
        Background = Brushes.Transparent; ShowInTaskbar = false; Topmost = true; Width = 380; SizeToContent = SizeToContent.Height;
        var card = new Border
        {
            CornerRadius = new CornerRadius(16), Background = Ui.Brush("#FBFAF6"), BorderBrush = Ui.Brush("#D8D4C8"),
            BorderThickness = new Thickness(1.2), Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(8),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.25 },
        };
        var col = new StackPanel();
        var head = new DockPanel();
        var close = new Button { Content = "✕", Width = 24, Height = 24, Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        close.Click += (_, _) => CloseSoft();
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        head.Children.Add(new TextBlock { Text = "📚 The Librarian", FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#2C2C2A") });
        col.Children.Add(head); col.Children.Add(_body); col.Children.Add(_foot);
        card.Child = col; Content = card;
        _tick.Tick += (_, _) => Step();
        Closed += (_, _) => { _tick.Stop(); _live(false); };
        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) CloseSoft(); };
        Loaded += (_, _) =>
        {
            // The anchor is in device pixels beside the tab; without one the card sits at the left middle.
            var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
            if (anchorPx is { } a) { Left = a.X / dpi; Top = a.Y / dpi - ActualHeight / 2; }
            else { Left = 40; Top = (SystemParameters.WorkArea.Height - ActualHeight) / 2; }
        };
    }

    /// <summary>Fades out, then closes.</summary>
    public void CloseSoft()
    {
        if (_closing) return;
        _closing = true;
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(180));
        fade.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>Shows thoughts as the Librarian has them.</summary>
    public void PlayLive()
    {
        _replay = null; _paused = false; _live(true);
        Foot("Live — the Librarian is reading your pictures.");
        _tick.Start(); Step();
    }

    /// <summary>Plays back what the Librarian did; then carries on live when it is still working.</summary>
    public void PlayReplay(List<LibThought> list, bool thenLive)
    {
        _replay = list; _at = -1; _paused = false;
        _thenLive = thenLive;
        if (list.Count == 0) { if (thenLive) PlayLive(); else ShowIdle("Nothing new to show.", null); return; }
        Foot($"Replay — {list.Count:N0} picture{(list.Count == 1 ? "" : "s")} read while you were away.");
        _tick.Start(); Step();
    }
    bool _thenLive;

    /// <summary>The look-alikes that followed a lesson are shown next, then the card goes on
    /// where it was.</summary>
    public void PlayFollowers(List<LibThought> followers)
    {
        if (followers.Count == 0) return;
        bool wasLive = _replay == null;
        var rest = !wasLive && _at + 1 < _replay!.Count ? _replay.Skip(_at + 1).ToList() : new List<LibThought>();
        PlayReplay(followers.Concat(rest).ToList(), wasLive ? _working() : _thenLive);
        Foot($"{followers.Count} look-alike{(followers.Count == 1 ? "" : "s")} followed your lesson.");
    }

    public void ShowSummary(int newN, int done, List<string> pieces, DateTime at, int newShelves, Action replay, Action close)
    {
        _tick.Stop(); _body.Children.Clear();
        _body.Children.Add(Line($"{newN:N0} new picture{(newN == 1 ? "" : "s")} since {at.ToLocalTime():g} — {done:N0} sorted.", 13.5, true));
        if (pieces.Count > 0) _body.Children.Add(Line("Shelves: " + string.Join(", ", pieces.Take(8)), 12, false));
        if (newShelves > 0) _body.Children.Add(Line($"{newShelves:N0} new shel{(newShelves == 1 ? "f" : "ves")} made.", 12, false));
        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        row.Children.Add(Btn("▶ Show me", replay));
        row.Children.Add(Btn("Later", close));
        _body.Children.Add(row);
        Stats();
    }

    public void ShowIdle(string line, Action? replay)
    {
        _tick.Stop(); _body.Children.Clear();
        _body.Children.Add(Line(line, 13, false));
        if (replay != null) _body.Children.Add(Btn("▶ What it did", replay));
        Stats();
    }

    void Step()
    {
        if (_paused) return;
        LibThought? t;
        if (_replay != null)
        {
            if (_at + 1 >= _replay.Count) { _tick.Stop(); _replay = null; if (_thenLive && _working()) PlayLive(); else Foot("That's everything."); return; }
            t = _replay[++_at];
        }
        else
        {
            t = _next();
            if (t == null) { if (!_working()) { _tick.Stop(); Stats(); } return; }
            _seen.Add(t); _at = _seen.Count - 1;
        }
        Paint(t);
    }

    LibThought? Current => _replay != null ? (_at >= 0 && _at < _replay.Count ? _replay[_at] : null)
                                           : (_at >= 0 && _at < _seen.Count ? _seen[_at] : null);

    void Paint(LibThought t)
    {
        _body.Children.Clear();
        if (t.Pic.Length > 0 && File.Exists(t.Pic))
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.DecodePixelWidth = 340;
                bmp.StreamSource = new MemoryStream(ShotCrypto.DecryptFile(t.Pic) ?? File.ReadAllBytes(t.Pic)); bmp.EndInit();
                _body.Children.Add(new Image { Source = bmp, MaxHeight = 200, Margin = new Thickness(0, 8, 0, 6) });
            }
            catch { }
        }
        _body.Children.Add(Line(t.Name, 12, false));
        _body.Children.Add(Line(t.Thought, 13.5, true));
        if (t.Chips.Count > 0) _body.Children.Add(Line(string.Join("  ·  ", t.Chips.Select(c => $"{c.Text} {c.Strength:0}")), 11.5, false));
        if (t.Shelf.Length > 0) _body.Children.Add(Line("→ " + t.Shelf + (t.ShelfNew ? " (new shelf)" : ""), 12.5, true));
        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        row.Children.Add(Btn("✗ Not right", () => { if (_undo(t, true)) t.NotRight = true; Paint(t); }));
        row.Children.Add(Btn("↶ Put back", () => _undo(t, false)));
        if (Unfile != null && t.YourChainId > 0) row.Children.Add(Btn("Unfile", () => Unfile(t)));
        if (FindChains != null && FileInto != null) row.Children.Add(Btn("File into…", () => AskFileInto(t)));
        if (DeleteForGood != null) row.Children.Add(Btn("🗑", () =>
        {
            if (!DeleteForGood(t)) return;
            _body.Children.Clear();
            _body.Children.Add(Line("Deleted.", 13, true));
            if (UndoDelete != null) _body.Children.Add(Btn("↶ Undo", () => { if (UndoDelete(t)) Paint(t); }));
        }));
        row.Children.Add(Btn(_paused ? "▶" : "⏸", () => { _paused = !_paused; Paint(t); if (!_paused) Step(); }));
        _body.Children.Add(row);
        Stats();
    }

    void AskFileInto(LibThought t)
    {
        var box = new TextBox { Margin = new Thickness(0, 6, 0, 4) };
        var list = new StackPanel();
        void Fill()
        {
            list.Children.Clear();
            foreach (var (id, title, _) in FindChains!(box.Text).Take(6))
                list.Children.Add(Btn("⛓ " + title, () => { _foot.Text = FileInto!(t, id, title); }));
        }
        box.TextChanged += (_, _) => Fill();
        _body.Children.Add(box); _body.Children.Add(list);
        Fill(); box.Focus();
    }

    void Stats()
    {
        var (c, total, secs, sps) = _stats();
        if (total > 0) Foot($"{c:N0} of {total:N0} pictures read" + (sps > 0 ? $" · {sps:0.0}/s" : "") + (secs > 0 ? $" · {secs / 60:N0} min" : ""));
    }

    void Foot(string s) => _foot.Text = s;

    static TextBlock Line(string s, double size, bool bold) => new()
    {
        Text = s, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap,
        Foreground = Ui.Brush("#2C2C2A"), Margin = new Thickness(0, 2, 0, 2),
    };

    static Button Btn(string text, Action click)
    {
        var b = new Button { Content = text, Margin = new Thickness(0, 0, 6, 4), Padding = new Thickness(10, 3, 10, 4) };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>dev:libnav — back, next, pause, putin (put the shown picture back), close.</summary>
    public string DevNav(string cmd, string arg)
    {
        switch (cmd)
        {
            case "back": if (_at > 0) { _at--; if (Current is { } b) Paint(b); } return $"at {_at}";
            case "next": _paused = false; Step(); _paused = true; return $"at {_at}";
            case "pause": _paused = !_paused; return _paused ? "paused" : "playing";
            case "putin": return Current is { } t ? (_undo(t, false) ? "put back" : "not put back") : "nothing shown";
            case "close": CloseSoft(); return "closing";
            default: return "say back|next|pause|putin|close";
        }
    }

    /// <summary>Writes the card as it looks now to a PNG.</summary>
    public void Snapshot(string path)
    {
        if (Content is not FrameworkElement fe || fe.ActualWidth < 1) return;
        var rtb = new RenderTargetBitmap((int)fe.ActualWidth, (int)fe.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(fe);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        using var s = File.Create(path);
        enc.Save(s);
    }
}
