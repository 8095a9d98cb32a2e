using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Recall;

/// <summary>
/// The builder's landing card — the last interaction of every capture, whatever triggered it. It owns the
/// destination field (type-to-filter, Enter-to-commit); a name that matches no chain creates that chain.
///
/// The card is summoned centered on the spot of the capture, so it reads as the answer to what just happened,
/// not a window opened somewhere new.
/// </summary>
public sealed class RoutePick : Window
{
    /// <summary>What the capture WAS — glyph + line + plain detail — shown big enough to read, so the decision is
    /// "which chain" and never "did that copy mean what I think".
    /// Back = what a click on the capture does right now, shown under the line when it is given.</summary>
    public sealed record CaptureSummary(string Glyph, string Kind, string Line, string Detail, ImageSource? Thumb, string Back = "");
    private readonly Border _what;
    private readonly TextBlock _whatGlyph = new(); private readonly Border _whatThumb; private readonly Image _whatImg;
    private readonly TextBlock _whatKind = new(), _whatLine = new(), _whatBack = new(), _whatDetail = new();

    /// <summary>PNG of the exact card the user sees, cut straight from its own content at 1.5× scale — for visual
    /// iteration without screen capture.</summary>
    public void Snapshot(string path)
    {
        if (Content is not FrameworkElement fe) return;
        // Measuring with infinite room lays the content out at its natural size even when the
        // window was never shown.
        fe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        fe.Arrange(new Rect(fe.DesiredSize));
        fe.UpdateLayout();
        // Pixel size and DPI are both scaled by 1.5, so the PNG is sharper but keeps the same
        // layout size; 380 DIP comes out as 570 px.
        var rtb = new RenderTargetBitmap((int)Math.Ceiling(fe.ActualWidth * 1.5), (int)Math.Ceiling(fe.ActualHeight * 1.5), 96 * 1.5, 96 * 1.5, PixelFormats.Pbgra32);
        rtb.Render(fe);
        var png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(rtb));
        using var f = File.Create(path); png.Save(f);
    }

    public void Describe(CaptureSummary? s)
    {
        if (s is null) { _what.Visibility = Visibility.Collapsed; return; }
        _whatGlyph.Text = s.Glyph;
        // A thumbnail replaces the glyph; exactly one of the two is visible.
        _whatImg.Source = s.Thumb; _whatImg.Visibility = s.Thumb is not null ? Visibility.Visible : Visibility.Collapsed;
        _whatGlyph.Visibility = s.Thumb is not null ? Visibility.Collapsed : Visibility.Visible;
        _whatKind.Text = s.Kind.ToUpperInvariant();
        _whatLine.Text = s.Line;
        // The back line says what a CLICK on the capture does — a reminder gets a bell instead.
        _whatBack.Text = s.Back.Length == 0 ? "" : s.Glyph == "⏰" ? "🔔  " + char.ToUpper(s.Back[0]) + s.Back[1..] : "↩  Click → " + s.Back;
        _whatBack.Visibility = s.Back.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _whatDetail.Text = s.Detail;
        _whatDetail.Visibility = string.IsNullOrWhiteSpace(s.Detail) ? Visibility.Collapsed : Visibility.Visible;
        _what.Visibility = Visibility.Visible;
    }
    private static Brush B(string hex) => RouteToast.B(hex);

    private readonly TextBox _box = new();
    private readonly TextBlock _hint = new();
    private readonly StackPanel _rows = new();
    private readonly System.Windows.Threading.DispatcherTimer _life = new() { Interval = TimeSpan.FromSeconds(14) };
    private List<(long Id, string Title)> _all = new();
    private List<(long Id, string Title, string Sub)> _history = new();
    private string _defaultTitle = "";
    private readonly List<(long Id, string Title)> _shown = new();
    private int _sel = -1, _hover = -1;
    private long _defaultId, _hereId;
    private Action<long, string>? _send;
    private Func<string, long>? _create;
    private bool _answered;

    public RoutePick()
    {
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; AllowsTransparency = true;
        Background = Brushes.Transparent; Topmost = true; ShowInTaskbar = false; ShowActivated = true;
        FontFamily = (FontFamily)Application.Current.FindResource("Sans");
        WindowStartupLocation = WindowStartupLocation.Manual; SizeToContent = SizeToContent.WidthAndHeight;

        var stack = new StackPanel { Width = 380, Margin = new Thickness(20, 16, 20, 14) };

        // What just got captured — the safety net for "that copy isn't what I think it was".
        // A still shows its thumbnail, not a colour name.
        _whatImg = new Image { Stretch = Stretch.UniformToFill, Width = 64, Height = 64 };
        _whatThumb = new Border
        {
            Width = 64, Height = 64, CornerRadius = new CornerRadius(10), ClipToBounds = true,
            Margin = new Thickness(0, 2, 12, 0), VerticalAlignment = VerticalAlignment.Top,
            BorderBrush = B("#3A4E80"), BorderThickness = new Thickness(1.2), Background = B("#22FFFFFF"),
            Child = new Grid { Children = { _whatGlyph, _whatImg } },
        };
        _whatGlyph.FontFamily = new FontFamily("Segoe UI Emoji"); _whatGlyph.FontSize = 28;
        _whatGlyph.HorizontalAlignment = HorizontalAlignment.Center; _whatGlyph.VerticalAlignment = VerticalAlignment.Center;
        _whatKind.FontSize = 19; _whatKind.FontWeight = FontWeights.Black; _whatKind.Margin = new Thickness(0, 0, 0, 3);
        _whatKind.Foreground = new LinearGradientBrush(
            new GradientStopCollection
            {
                new((Color)ColorConverter.ConvertFromString("#7FB2FF")!, 0),
                new((Color)ColorConverter.ConvertFromString("#B9A4FF")!, 0.55),
                new((Color)ColorConverter.ConvertFromString("#FF9A5C")!, 1),
            }, 0);
        _whatLine.FontSize = 13; _whatLine.Foreground = Brushes.White; _whatLine.TextWrapping = TextWrapping.Wrap; _whatLine.LineHeight = 18;
        _whatDetail.FontSize = 10.5; _whatDetail.Foreground = B("#8FA2BE"); _whatDetail.Margin = new Thickness(0, 5, 0, 0);
        _whatDetail.TextWrapping = TextWrapping.Wrap;
        _whatBack.FontSize = 12.5; _whatBack.FontWeight = FontWeights.SemiBold; _whatBack.Foreground = B("#FFB37A");
        _whatBack.Margin = new Thickness(0, 4, 0, 0); _whatBack.TextWrapping = TextWrapping.Wrap;
        var whatText = new StackPanel { Children = { _whatKind, _whatLine, _whatBack, _whatDetail } };
        var whatRow = new DockPanel();
        DockPanel.SetDock(_whatThumb, Dock.Left); whatRow.Children.Add(_whatThumb); whatRow.Children.Add(whatText);
        _what = new Border { Child = whatRow, Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 14),
            CornerRadius = new CornerRadius(12), Background = B("#1AFFFFFF"), BorderBrush = B("#33FFFFFF"), BorderThickness = new Thickness(1), Visibility = Visibility.Collapsed };
        stack.Children.Add(_what);

        var dest = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        dest.Children.Add(new TextBlock { Text = "⛓   S E N D   T H I S   T O", FontSize = 10.5, FontWeight = FontWeights.Black,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#9CC5FF")!, (Color)ColorConverter.ConvertFromString("#FF9A5C")!, 0) });
        stack.Children.Add(dest);

        // The whole point made visible: a chain field kept visibly apart from text fields, so filling it can't
        // look like typing into the captured note.
        _box.FontSize = 16; _box.FontWeight = FontWeights.Bold; _box.Padding = new Thickness(0, 6, 0, 6);
        _box.Background = Brushes.Transparent; _box.BorderThickness = new Thickness(0); _box.Foreground = Brushes.White;
        _box.CaretBrush = B("#FFB347"); _box.VerticalContentAlignment = VerticalAlignment.Center;
        // While the card is hidden, text set by Prepare does not redraw; Prepare calls Refill
        // itself. Typing opens the list as soon as the field holds any non-space text.
        _box.TextChanged += (_, _) => { if (IsVisible) { _listOpen = _box.Text.Trim().Length > 0; Refill(); } };
        _box.PreviewKeyDown += Box_Key;
        var link = new TextBlock { Text = "⛓", FontFamily = new FontFamily("Segoe UI Emoji"), FontSize = 15,
            Foreground = B("#9CC5FF"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        // Open / close the list: you should always be able to SEE what you could send it to, not only
        // while typing a letter. A circle with a border, not a bare glyph.
        _chev = new Border
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center, Background = B("#22FFFFFF"),
            BorderBrush = B("#9CC5FF"), BorderThickness = new Thickness(1.3), Margin = new Thickness(10, 0, 0, 0),
            ToolTip = "The builder's history — any line sends it there",
            Child = new System.Windows.Shapes.Path { Data = Geometry.Parse("M 5,8 L 10,13 L 15,8"), Stroke = B("#DCE7FF"), StrokeThickness = 2.2,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                Width = 20, Height = 20, Stretch = Stretch.None, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 0, 0) },
        };
        _chev.MouseEnter += (_, _) => _chev.Background = B("#44FFFFFF");
        _chev.MouseLeave += (_, _) => _chev.Background = B("#22FFFFFF");
        // The press is consumed as well as the release, so neither half of the click reaches the
        // text box or anything underneath.
        _chev.MouseLeftButtonDown += (_, e) => e.Handled = true;
        // Toggling the list stops the countdown and returns focus to the field so keys keep
        // working.
        _chev.MouseLeftButtonUp += (_, e) => { e.Handled = true; _life.Stop(); _listOpen = !_listOpen; Refill(); _box.Focus(); };
        var push = new DockPanel();
        DockPanel.SetDock(link, Dock.Left); DockPanel.SetDock(_chev, Dock.Right);
        push.Children.Add(link); push.Children.Add(_chev); push.Children.Add(_box);
        // The field sits in its own bright bordered box, so the field you're typing into is unmistakable at a glance.
        var pushBox = new Border
        {
            CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 2, 8, 2), BorderThickness = new Thickness(1.8),
            Child = push,
            Background = new LinearGradientBrush(new GradientStopCollection
            {
                new((Color)ColorConverter.ConvertFromString("#2A3A6A")!, 0),
                new((Color)ColorConverter.ConvertFromString("#1E2A48")!, 0.6),
                new((Color)ColorConverter.ConvertFromString("#2C2454")!, 1),
            }, 90),
        };
        pushBox.BorderBrush = new LinearGradientBrush(new GradientStopCollection
        {
            new((Color)ColorConverter.ConvertFromString("#9CC5FF")!, 0), new((Color)ColorConverter.ConvertFromString("#5B3FE0")!, 0.5), new((Color)ColorConverter.ConvertFromString("#FFB347")!, 1),
        }, 0);
        stack.Children.Add(pushBox);

        _hint.FontSize = 11; _hint.Foreground = B("#B9C4D4"); _hint.Margin = new Thickness(4, 7, 4, 0); _hint.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(_hint);

        _listCard = new Border
        {
            Margin = new Thickness(0, 10, 0, 0), CornerRadius = new CornerRadius(10), Padding = new Thickness(6),
            Visibility = Visibility.Collapsed, Background = B("#14FFFFFF"), BorderBrush = B("#2A3A66"), BorderThickness = new Thickness(1),
            Child = new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 300 },
        };
        stack.Children.Add(_listCard);

        var grid = new UniformGrid { Columns = 2, Margin = new Thickness(0, 12, 0, 0) };
        var ok = RouteToast.Btn3D(RouteToast.V("#7C3AED", "#2A6BE0"), RouteToast.B("#251B54"), new TextBlock { Text = "OK", FontSize = 14, FontWeight = FontWeights.Black, Foreground = Brushes.White }, new Thickness(12, 8, 12, 9), HorizontalAlignment.Center);
        ok.Margin = new Thickness(0, 0, 6, 0); ok.ToolTip = "Send it where the field says (Enter)";
        ok.Click += (_, _) => Commit();
        var cancel = RouteToast.Btn3D(RouteToast.V("#8E1F1A", "#6E1512"), RouteToast.B("#3A0E0C"), new TextBlock { Text = "CANCEL", FontSize = 14, FontWeight = FontWeights.Black, Foreground = Brushes.White }, new Thickness(12, 8, 12, 9), HorizontalAlignment.Center);
        cancel.Margin = new Thickness(6, 0, 0, 0); cancel.ToolTip = "Cancel this capture — it is thrown away, nothing is kept";
        _cancelBtn = cancel;
        // Answer runs before discard, so the timer cannot fire a keep for the same capture.
        cancel.Click += (_, _) => { Answer(); _discard?.Invoke(); Done(); };
        grid.Children.Add(ok); grid.Children.Add(cancel);
        stack.Children.Add(grid);

        stack.Children.Add(_hintText = new TextBlock
        {
            Text = "type a new name and OK creates that chain  ·  Esc keeps the capture where it is",
            FontSize = 10, Foreground = B("#8A93A3"), Margin = new Thickness(4, 10, 4, 0), TextWrapping = TextWrapping.Wrap,
        });

        var card = new Border
        {
            Child = stack,
            CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1.6), Margin = new Thickness(14),
            Background = new LinearGradientBrush(new GradientStopCollection
                { new(Color.FromRgb(0x1E, 0x2A, 0x48), 0), new(Color.FromRgb(0x2A, 0x24, 0x54), 0.7), new(Color.FromRgb(0x3A, 0x2A, 0x5E), 1) },
                new Point(0, 0), new Point(1, 1)),
            BorderBrush = new LinearGradientBrush(Color.FromRgb(0x9C, 0xC5, 0xFF), Color.FromRgb(0xFF, 0x9A, 0x5C), 0),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, BlurRadius = 24, ShadowDepth = 4, Opacity = 0.55 },
        };
        Content = card;

        // The timeout counts as an answer: when nothing was chosen yet the capture is kept, and
        // _answered stops a second keep.
        _life.Tick += (_, _) => { _life.Stop(); if (!_answered) { _answered = true; _keep?.Invoke(); } Done(); };
        MouseEnter += (_, _) => _life.Stop();
        // The countdown runs only while the card is up, unanswered and not focused; ShowAt starts
        // it and any key or chevron click stops it, while hovering the card pauses it.
        Deactivated += (_, _) => { if (IsVisible && !_answered) _life.Start(); };
        // Excluding the window from capture must happen once the native handle exists; any failure
        // is ignored so the card still shows.
        SourceInitialized += (_, _) => { try { Interop.ExcludeFromCapture(new System.Windows.Interop.WindowInteropHelper(this).Handle); } catch { } };
        // The window is never really closed, only hidden, so the same instance can be summoned
        // again for the next capture.
        Closing += (_, e) => { e.Cancel = true; Done(); };
    }

    /// <summary>Hand the card the chain list and the history; the list is redrawn now only while the card is hidden.</summary>
    public void Warm(List<(long Id, string Title)> all, List<(long Id, string Title, string Sub)> history)
    { _all = all; _history = history; if (!IsVisible) { _listOpen = false; Refill(); } }

    /// <summary>Arm the card for one capture. moveMode (cut → paste) and copyMode (copy → paste) drop their words into
    /// the cancel tooltip and the hint — in the same register as "keep", never a command-sounding sentence —
    /// so the dialog tells the truth about which trigger summoned it.</summary>
    public void Prepare(long defaultId, string defaultTitle, Action<long, string> send, Func<string, long> create, Action discard, Action keep,
        long hereId = 0, bool moveMode = false, bool copyMode = false)
    {
        // A positive hereId is used as given, a negative one becomes -1, and zero falls back to
        // defaultId. With hereId 0 the default chain counts as "here", so picking it keeps the
        // capture instead of sending it.
        _defaultId = defaultId; _defaultTitle = defaultTitle; _hereId = hereId > 0 ? hereId : hereId < 0 ? -1 : defaultId;
        if (_cancelBtn is not null) _cancelBtn.ToolTip = copyMode ? "Cancel — nothing is copied"
            : moveMode ? "Cancel — nothing moves" : "Cancel this capture — it is thrown away, nothing is kept";
        if (_hintText is not null) _hintText.Text = copyMode
            ? "pick the chain to copy them into — they stay where they are too  ·  a new name and OK creates that chain  ·  Esc copies nothing"
            : moveMode
                ? "pick the chain to move them into  ·  a new name and OK creates that chain  ·  Esc or CANCEL moves nothing"
                : "type a new name and OK creates that chain  ·  Esc keeps the capture where it is";
        _send = send; _create = create; _discard = discard; _keep = keep;
        // Every card summon starts unanswered, with the list closed and no row selected.
        _answered = false; _listOpen = false; _sel = -1;
        // The field starts with the default title, so Enter with no change commits the default and
        // the list shows the history.
        _box.Text = defaultTitle; Refill();
    }

    private TextBlock _hintText;

    private Border _listCard; private Border _chev; private bool _listOpen;
    private System.Windows.FrameworkElement? _cancelBtn;

    /// <summary>Show the card faded in over the spot: placed once right after Show and again once it is laid out.</summary>
    public void ShowAt(Rect spot, System.Drawing.Rectangle? screenPx)
    {
        // Fade in — the assist cards are part of the app's own visual language, never a raw pop.
        Opacity = 0;
        Show();
        Place(spot, screenPx);
        // The second Place runs at Loaded priority, after SizeToContent has measured the card,
        // since the first one uses an unmeasured size.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            Place(spot, screenPx);
            BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120))
            { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
            Activate();
            // Focus and select all, so the first keystroke replaces the default title instead of
            // appending to it.
            _box.Focus();
            _box.SelectAll();
            _life.Start();
            // Once per summon, when the dispatcher is idle, the card renders itself to a PNG for visual checks.
            Dispatcher.BeginInvoke(new Action(SelfRender), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }), DispatcherPriority.Loaded);
    }

    /// <summary>Center the card on the spot: on the given screen-pixel rect when there is one, otherwise on the
    /// spot in DIPs, pulled back inside the work area with an 8-pixel margin.</summary>
    private void Place(Rect spot, System.Drawing.Rectangle? screenPx)
    {
        try
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var px = Interop.GetWindowRectPx(hwnd);
            // Centers in physical pixels from the window's own pixel rect, so it needs no DIP
            // conversion on a scaled screen.
            if (screenPx is { } s) Interop.MoveWindowPx(hwnd, s.Left + (s.Width - px.Width) / 2, s.Top + (s.Height - px.Height) / 2);
            else
            {
                var area = SystemParameters.WorkArea;
                // The Max keeps the upper bound at or above the lower one, so a card wider than
                // the work area is pinned to its left edge plus 8 and Clamp does not throw.
                Left = Math.Clamp(spot.Left + (spot.Width - ActualWidth) / 2, area.Left + 8, Math.Max(area.Left + 8, area.Right - ActualWidth - 8));
                Top = Math.Clamp(spot.Top + (spot.Height - ActualHeight) / 2, area.Top + 8, Math.Max(area.Top + 8, area.Bottom - ActualHeight - 8));
            }
        }
        catch { }
    }
    private void Refill()
    {
        // Row indices are rebuilt from zero here, so any selection or hover from the old list
        // would point at the wrong row and is reset.
        _rows.Children.Clear(); _shown.Clear(); _sel = -1; _hover = -1;
        string q = _box.Text.Trim();
        // Text that still equals the default title, in any case, counts as no filter, so the armed
        // card shows the history rather than a one-line match on its own default.
        bool filtering = q.Length > 0 && !q.Equals(_defaultTitle, StringComparison.OrdinalIgnoreCase);
        // The lookbehind makes a hit count only where the typed text starts a word: "port" against
        // "Import" is not a word start, against "Port notes" it is. Escape keeps regex characters
        // in a chain name literal.
        Regex? wordStart = filtering ? new Regex(@"(?<![\p{L}\p{N}])" + Regex.Escape(q), RegexOptions.IgnoreCase) : null;
        IEnumerable<(long Id, string Title, string Sub)> rows = !filtering
            ? _history
            : _all.Where(c => c.Title.Contains(q, StringComparison.OrdinalIgnoreCase)).OrderBy(c => wordStart!.IsMatch(c.Title) ? 0 : 1).Take(8).Select(c => (c.Id, c.Title, ""));
        // _shown and _rows are filled together, so a row's index into _rows is also its index into
        // _shown.
        foreach (var (id, title, sub) in rows) { _shown.Add((id, title)); _rows.Children.Add(Row(title, sub, _shown.Count - 1)); }
        // The list stays hidden when it is closed or when nothing matches, but _shown is still
        // filled, so Enter on an arrowed row works only after Arrow opened the list.
        _listCard.Visibility = _listOpen && _rows.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        Paint();
    }

    // Click-to-pick — identical to arrowing to the row and pressing Enter: it SENDS.
    // Mouse-down is consumed too, so neither phase of the click reaches anything under the card.
    private Border Row(string title, string sub, int index)
    {
        var line = new DockPanel();
        if (sub.Length > 0)
        {
            var sc = new TextBlock { Text = sub, FontSize = 10, Foreground = B("#8FA2BE"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            DockPanel.SetDock(sc, Dock.Right); line.Children.Add(sc);
        }
        line.Children.Add(new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
        var card = new Border { Child = line, CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 1, 0, 1), Background = Brushes.Transparent, Cursor = Cursors.Hand, Tag = index };
        card.MouseEnter += (_, _) => { _hover = index; Paint(); };
        card.MouseLeave += (_, _) => { if (_hover == index) { _hover = -1; Paint(); } };
        card.MouseLeftButtonDown += (_, e) => { e.Handled = true; };
        // The index is fixed when the row is built; Choose checks it against _shown again in case
        // the list changed.
        card.MouseLeftButtonUp += (_, e) => { e.Handled = true; if (index < _shown.Count) Log.Write("[route] row clicked → \"" + _shown[index].Title + "\""); Choose(index); };
        return card;
    }

    private void Paint()
    {
        for (int i = 0; i < _rows.Children.Count; i++)
            if (_rows.Children[i] is Border b)
                b.Background = i == _sel ? B("#2EFFFFFF") : i == _hover ? B("#1CFFFFFF") : Brushes.Transparent;
        string q = _box.Text.Trim();
        // The hint says exactly what the pressed key will do NOW. Hover leads: it is what a click would do.
        if (_hover >= 0 && _hover < _shown.Count && _hover != _sel) { _hint.Text = $"Click  →  send to “{_shown[_hover].Title}”"; return; }
        if (_sel >= 0 && _sel < _shown.Count) { _hint.Text = $"Enter  →  send to “{_shown[_sel].Title}”"; return; }
        // An empty field is committed as the default, so the hint says it stays.
        if (q.Length == 0) _hint.Text = "Enter keeps it in the builder";
        else if (q.Equals(_defaultTitle, StringComparison.OrdinalIgnoreCase)) _hint.Text = _defaultId == _hereId ? $"Enter  →  keep it in “{MainWindow.ChainDisplayName(_defaultTitle)}”" : $"Enter  →  send to “{MainWindow.ChainDisplayName(_defaultTitle)}”";
        else if (Exact(q) is { } hit) _hint.Text = $"Enter  →  send to “{hit.Title}”";
        else _hint.Text = $"Enter  →  ✚ create “{q}” and send it there";
    }

    // Exact match only — a partial word must never route a capture by accident; the list shows the choices.
    private (long Id, string Title)? Exact(string q)
    {
        // A full title match wins over a display-name match, and within each pass the first chain
        // in _all wins when names repeat.
        foreach (var c in _all) if (c.Title.Equals(q, StringComparison.OrdinalIgnoreCase)) return c;
        foreach (var c in _all) if (MainWindow.ChainDisplayName(c.Title).Equals(q, StringComparison.OrdinalIgnoreCase)) return c;
        return null;
    }

    private void Box_Key(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Any key in the field, even one that does nothing here, stops the countdown.
        _life.Stop();
        switch (e.Key)
        {
            // Escape keeps the capture; Answer marks the card answered first so the timeout cannot
            // add a second keep.
            case Key.Escape: e.Handled = true; Answer(); _keep?.Invoke(); Done(); break;
            case Key.Down: e.Handled = true; Arrow(1); break;
            case Key.Up: e.Handled = true; Arrow(-1); break;
            case Key.Enter: e.Handled = true; Commit(); break;
        }
    }

    private void Arrow(int step)
    {
        if (step > 0 && !_listOpen) { _listOpen = true; Refill(); }
        if (_shown.Count == 0) return;
        // Down wraps from the last row to the first; Up from nothing selected (-1) or the first
        // row goes to the last. With 3 rows, Up from -1 lands on 2, Down from 2 lands on 0.
        _sel = step > 0 ? (_sel + 1) % _shown.Count : _sel <= 0 ? _shown.Count - 1 : _sel - 1;
        Paint();
    }

    private void Commit()
    {
        if (_sel >= 0 && _sel < _shown.Count) { Log.Write("[route] OK → the arrowed row \"" + _shown[_sel].Title + "\""); Choose(_sel); return; }
        var q = _box.Text.Trim();
        // An empty field or the default title, in any case, goes through Go, so the default is
        // kept rather than sent when it is also the current container.
        if (q.Length == 0 || q.Equals(_defaultTitle, StringComparison.OrdinalIgnoreCase)) { Log.Write("[route] OK → the default \"" + _defaultTitle + "\""); Go(_defaultId, _defaultTitle); return; }
        // An exact name match sends directly and never keeps, even if that chain is the current
        // container.
        if (Exact(q) is { } hit) { Log.Write("[route] OK → the chain named \"" + hit.Title + "\""); Answer(); _send?.Invoke(hit.Id, hit.Title); Done(); return; }
        Log.Write("[route] OK → a new chain \"" + q + "\"");
        Answer();
        // A create that returns 0 or less sends nothing; the card still closes. A thrown create is
        // logged and the card closes as well, so the capture gets no send, keep or discard call.
        try { var id = _create?.Invoke(q) ?? 0; if (id > 0) _send?.Invoke(id, q); }
        catch (Exception ex) { Log.Write("route create: " + ex.Message); }
        Done();
    }

    private void Choose(int index)
    {
        if (index < 0 || index >= _shown.Count) return;
        (long Id, string Title) choice = _shown[index];
        var id = choice.Id; var title = choice.Title;
        Go(id, title);
    }

    /// <summary>Keep it where it already is when asked for its own container, otherwise send it there.</summary>
    private void Go(long id, string title) { Answer(); if (id == _hereId) _keep?.Invoke(); else _send?.Invoke(id, title); Done(); }

    /// <summary>Development run: pointer-driven rows must drive the card the same way keys do — hover leads Enter,
    /// and clicks return the row through the one send path. Every answer is stubbed to report what it would do;
    /// a card that is up for a real capture is left alone.</summary>
    internal System.Collections.Generic.List<string> DevHoverTest(long defId, string defTitle, string typed)
    {
        var reports = new System.Collections.Generic.List<string>();
        // Prepare and Refill would overwrite the live capture's callbacks and field, so the test
        // runs only while the card is hidden.
        if (IsVisible) { reports.Add("the card is up for a real capture — not touched"); return reports; }
        string got = "";
        void Fresh(string s)
        {
            got = "";
            // Create returns 0 so that no send follows it, and each answer only records what it
            // would do.
            Prepare(defId, defTitle, (_, t) => got = $"send to \"{t}\"", n => { got = $"create \"{n}\""; return 0L; }, () => got = "discard", () => got = "keep");
            _box.Text = s;
            _listOpen = s.Trim().Length > 0;
            Refill();
        }
        void RaiseRow(int i, RoutedEvent ev)
        {
            if (i >= _rows.Children.Count || _rows.Children[i] is not Border row) return;
            RoutedEventArgs args = ev == UIElement.MouseLeftButtonUpEvent
                ? new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
                : new MouseEventArgs(Mouse.PrimaryDevice, 0);
            args.RoutedEvent = ev;
            row.RaiseEvent(args);
        }
        Fresh(typed);
        if (_shown.Count == 0) { reports.Add($"\"{typed}\" lists no chains — nothing to hover"); return reports; }
        var first = _shown[0].Title;
        reports.Add($"\"{typed}\" lists {_shown.Count}: {string.Join(" · ", _shown.Select(s => s.Title))}");

        RaiseRow(0, Mouse.MouseEnterEvent);
        var hinted = _hint.Text;
        RaiseRow(0, Mouse.MouseLeaveEvent);
        var cleared = _hint.Text;
        Commit();
        reports.Add($"crossed \"{first}\" then OK → {got}   (hint on the row: {hinted} · after: {cleared})");

        Fresh(typed);
        RaiseRow(0, Mouse.MouseEnterEvent);
        Commit();
        reports.Add($"resting on \"{first}\", Enter → {got}");

        Fresh(typed);
        // Hovering first sets _hover, the way a real pointer would before the click.
        RaiseRow(0, Mouse.MouseEnterEvent);   // a click under a drifted pointer must still land on THIS row
        RaiseRow(0, UIElement.MouseLeftButtonUpEvent);
        reports.Add($"clicked \"{first}\" → {got}");

        Fresh(typed);
        Arrow(1); Commit();
        reports.Add($"↓ then Enter → {got}");
        return reports;
    }

    private Action? _keep;
    private void Answer() { _answered = true; _life.Stop(); }
    // The snapshot for the builder — taken once per summon, when the dispatcher is idle after it opens,
    // written to %LOCALAPPDATA%\TotalRecall\route_pick_render.png.
    private void SelfRender()
    {
        try
        {
            // A card not yet laid out has no useful size, and a zero-size bitmap would be
            // rejected.
            if (Content is not FrameworkElement fe || fe.ActualWidth < 10) return;
            // The size truncates to whole pixels at 96 DPI, unlike Snapshot, which rounds up at
            // 1.5×.
            var rtb = new RenderTargetBitmap((int)fe.ActualWidth, (int)fe.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(fe);
            var png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(rtb));
            var p = System.IO.Path.Combine(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TotalRecall"), "route_pick_render.png");
            using var f = File.Create(p); png.Save(f);
        }
        catch { }
    }

    private Action? _discard;
    /// <summary>
    /// Clearing the animation lets the next ShowAt set Opacity to 0 again; a running or held
    /// animation would override it.
    /// </summary>
    private void Done() { _life.Stop(); try { BeginAnimation(OpacityProperty, null); Hide(); } catch { } }  // clearing the fade lets the next summon's Opacity take effect
}
