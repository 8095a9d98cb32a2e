using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Recall;

// The waiting list's card (MainWindow.Waiting.cs keeps the list, its store format and the big
// clock's picture; this is the window the tab's orb opens) and the Smart Chains rows.
public partial class MainWindow
{
    /// <summary>Opens (or brings forward) the card listing what is waiting.</summary>
    void ShowWaitingCard()
    {
        LoadWaiting();
        if (_waitCard is not null) { _waitCard.Activate(); FillWaitingCard(); return; }
        var head = new DockPanel { Margin = new Thickness(14, 10, 10, 6) };
        var zoom = RemZoomPills(out _);
        DockPanel.SetDock(zoom, Dock.Right);
        head.Children.Add(zoom);
        head.Children.Add(new TextBlock
        {
            Text = "⏰  WAITING FOR YOU", FontSize = 12, FontWeight = FontWeights.Black, Foreground = Ui.Brush("#F5A524"),
            VerticalAlignment = VerticalAlignment.Center
        });
        _waitRows = new StackPanel { Margin = new Thickness(12, 0, 12, 10), LayoutTransform = _remScale };
        _remScale.ScaleX = _remScale.ScaleY = RemZoom;
        _waitScroll = new ScrollViewer { Content = _waitRows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var dock = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        dock.Children.Add(head);
        dock.Children.Add(_waitScroll);
        var win = new Window
        {
            Title = "Waiting — ZalveMex", Width = 460, SizeToContent = SizeToContent.Height, Topmost = true, ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.Manual, ResizeMode = ResizeMode.CanResizeWithGrip,
            Background = Ui.Brush("#121A28"), Foreground = Ui.Brush("#E8EDF4"),
            Content = dock
        };
        (int cx, int cy) = Interop.CursorPos();
        double sc = Interop.MonitorScaleAt(cx, cy);
        win.Left = Math.Max(0, cx / sc - 480);
        win.Top = Math.Max(0, cy / sc - 200);
        win.PreviewMouseWheel += (_, e) =>
        {
            if (Keyboard.Modifiers != ModifierKeys.Control) return;
            e.Handled = true;
            SetRemZoom(RemZoom + (e.Delta > 0 ? RemZoomStep : -RemZoomStep));
        };
        win.Closed += (_, _) => { _waitCard = null; _waitRows = null; _waitScroll = null; _remZoomLabels.Clear(); };
        _waitCard = win;
        FillWaitingCard();
        FitWaitingCard((cx, cy));
        win.Show();
        Dispatcher.BeginInvoke(KeepWaitingCardOnScreen, System.Windows.Threading.DispatcherPriority.Loaded);
        Log.Write($"[waiting] card opened — {_waiting.Count} waiting");
    }

    /// <summary>One row per waiting block: what it is, since when, and its ways out.</summary>
    void FillWaitingCard()
    {
        if (_waitRows is null) return;
        _waitRows.Children.Clear();
        if (_waiting.Count == 0)
        {
            _waitRows.Children.Add(new TextBlock { Text = "Nothing is waiting.", FontSize = 13, Foreground = Ui.Brush("#8FA3BF"), Margin = new Thickness(2, 6, 0, 6) });
            return;
        }
        foreach (var (id, since) in _waiting.ToList())
        {
            var b = _store.GetBlock(id);
            var buttons = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            var row = new StackPanel();
            var title = new TextBlock
            {
                Text = Trunc(b?.Title ?? $"Block {id}", 90), FontSize = 14.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#E8EDF4"),
                TextWrapping = TextWrapping.Wrap, Cursor = b != null ? Cursors.Hand : Cursors.Arrow, ToolTip = b != null ? "Open it" : null
            };
            if (b != null) title.MouseLeftButtonUp += (_, _) => BlockOpener.Open(b);
            row.Children.Add(title);
            row.Children.Add(new TextBlock
            {
                Text = $"rang {since.ToLocalTime():ddd MMM d, h:mm tt}", FontSize = 11.5, Foreground = Ui.Brush("#8FA3BF"), Margin = new Thickness(0, 2, 0, 0)
            });
            Button? again = null;
            again = WaitBtn("⏰ Remind me again", "#F5A524", "#1A1206", () => OpenBigClockMenu(id, again!, FillWaitingCard));
            buttons.Children.Add(again);
            buttons.Children.Add(WaitBtn("✓ Done", "#1E2A3D", "#C9D6EA", () =>
            {
                if (b != null) RetireReminder(b); else _store.CancelRemindersFor(id);
                LeaveWaitingKeepBig(id);
            }));
            buttons.Children.Add(WaitBtn("🗑 Delete", "#1E2A3D", "#FFB4AC", () => ConfirmWaitingDelete(id, buttons)));
            if (b != null) buttons.Children.Add(WaitBtn("🔍 Look", "#1E2A3D", "#C9D6EA", () => ShowWaitingBig(b)));
            row.Children.Add(buttons);
            _waitRows.Children.Add(new Border
            {
                Child = row, Padding = new Thickness(12, 9, 12, 10), Margin = new Thickness(0, 0, 0, 6), CornerRadius = new CornerRadius(10),
                Background = Ui.Brush("#1A2433"), BorderBrush = Ui.Brush("#2B3A52"), BorderThickness = new Thickness(1)
            });
        }
    }

    /// <summary>The big clock's picture of one waiting block: its screenshot, PDF page or
    /// image at the capture's own size, with the − % + zoom (LoadWaitingBigBody).</summary>
    void ShowWaitingBig(Block b)
    {
        if (_waitBig is { } open)
        {
            if (_waitBig.Tag as long? == b.Id) { ClockCard.WakeUp(open); return; }
            SlamClose(open);
        }
        var loading = new TextBlock { Text = "Opening the picture…", FontSize = 13, Foreground = Ui.Brush("#8FA3BF"), TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20) };
        var stage = new Grid();
        var head = new TextBlock { Text = "⏰  " + Trunc(b.Title, 90), FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#E8EDF4"),
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(16, 12, 16, 8), LayoutTransform = _waitBigScale };
        var body = new Grid { Children = { stage, loading } };
        var dock = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        dock.Children.Add(head);
        dock.Children.Add(body);
        var win = new Window
        {
            Title = Trunc(b.Title, 60) + " — ZalveMex", Width = 960, Height = 720, Topmost = true, ShowInTaskbar = false, Tag = b.Id,
            Background = Ui.Brush("#121A28"), Content = dock, WindowStartupLocation = WindowStartupLocation.CenterScreen
        };
        win.Closed += (_, _) => { if (ReferenceEquals(_waitBig, win)) _waitBig = null; };
        _waitBig = win; _waitBigId = b.Id;
        win.Show();
        (int cx, int cy) = Interop.CursorPos();
        double monScale = Interop.MonitorScaleAt(cx, cy);
        var shot = !string.IsNullOrEmpty(b.ScreenshotPath) && File.Exists(b.ScreenshotPath) ? b.ScreenshotPath : null;
        int widthPx = shot != null ? ShotCrypto.LoadBitmap(shot, 0)?.PixelWidth ?? 1600
            : (b.Target ?? "").EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? 1536 : ImageWidthOf(b.Target) ?? 1600;
        LoadWaitingBigBody(b, loading, stage, widthPx, monScale);
        Log.Write($"[waiting] 🔍 big clock for block {b.Id} ({widthPx}px)");
    }

    /// <summary>An image file's pixel width from its header; null when it can't be read.</summary>
    static int? ImageWidthOf(string? path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            using var fs = File.OpenRead(path);
            return System.Windows.Media.Imaging.BitmapFrame.Create(fs, System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation, System.Windows.Media.Imaging.BitmapCacheOption.None).PixelWidth;
        }
        catch { return null; }
    }

    // ── Smart Chains rows ──
    /// <summary>A row of the Smart Chains card: its icon, name, what it is, and what it holds now.</summary>
    private Border FavRow(string glyph, string c1, string c2, string title, string sub, string line, Action open)
    {
        var icon = new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(9), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top,
            Background = new LinearGradientBrush(((SolidColorBrush)Ui.Brush(c1)).Color, ((SolidColorBrush)Ui.Brush(c2)).Color, 45),
            Child = new TextBlock
            {
                Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 16, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            }
        };
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#1C2230") });
        text.Children.Add(new TextBlock { Text = sub, FontSize = 11.5, Foreground = Ui.Brush("#6E7A92") });
        if (!string.IsNullOrEmpty(line))
            text.Children.Add(new TextBlock { Text = line, FontSize = 11.5, Foreground = Ui.Brush(c1), TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) });
        var dock = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        dock.Children.Add(icon);
        dock.Children.Add(text);
        var row = new Border
        {
            Child = dock, Padding = new Thickness(8, 7, 8, 7), Margin = new Thickness(0, 0, 0, 2), CornerRadius = new CornerRadius(10),
            Background = Brushes.Transparent, Cursor = Cursors.Hand
        };
        row.MouseEnter += (_, _) => row.Background = Ui.Brush("#EEF3FC");
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        row.MouseLeftButtonUp += (_, e) => { e.Handled = true; if (_favPopup != null) _favPopup.IsOpen = false; open(); };
        return row;
    }

    /// <summary>A button look with rounded ends: background, rim and padding from the button itself.</summary>
    private static ControlTemplate PillTemplate(double radius)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        return new ControlTemplate(typeof(Button)) { VisualTree = border };
    }
}

/// <summary>The Smart Chains card's rows carry their key, so a tour can point at one by name.</summary>
static class FavLines
{
    public static void AddLine(this StackPanel list, string key, Border row)
    {
        row.Tag = "fav:" + key;
        list.Children.Add(row);
    }
}
