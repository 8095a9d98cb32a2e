using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Recall;

// The Reminders hub: one place to see what's scheduled and act on it, with a
// proper thumbnail preview.
public partial class RemindersHub : Window
{
    readonly Store _store;
    readonly Action _onChanged;
    Popup? _zoom;                  // built lazily; its Child is the image
    Image? _zoomImg;
    string? _hoverPath;            // the hovered thumbnail's path — zoom is only valid while it still matches
    readonly Dictionary<string, BitmapSource> _big = [];   // hi-res zoom decodes, cached this dialog lifetime
    double _zoomScale = 1.0;       // wheel-to-enlarge factor, kept between 1.0 and 2.2

    public RemindersHub(Store store, Action onChanged)
    {
        InitializeComponent();
        _store = store;
        _onChanged = onChanged;
        // The popup has StaysOpen set, so nothing dismisses it automatically. Deactivating or
        // closing the hub has to close it, or it would float over other windows.
        Deactivated += (_, _) => { _hoverPath = null; CloseZoom(); };
        Closed += (_, _) => { _hoverPath = null; CloseZoom(); };
        LoadRows();
    }

    void LoadRows()
    {
        _hoverPath = null;        // rows rebuild under a possibly fixed cursor — never zoom a stale path
        CloseZoom();
        List.Children.Clear();
        var now = DateTime.UtcNow;
        var pending = _store.GetPendingReminders();   // soonest first
        // The overdue count uses a single "now" captured once, so every row in one rebuild is
        // judged against the same instant.
        int overdue = pending.Count(r => r.DueUtc <= now);

        SubHeader.Text = pending.Count == 0 ? "Nothing scheduled"
            : $"{pending.Count} scheduled · soonest first";
        CancelAllBtn.IsEnabled = pending.Count > 0;
        OverdueBadge.Visibility = overdue > 0 ? Visibility.Visible : Visibility.Collapsed;
        OverdueText.Text = overdue > 0 ? $"⚠  {overdue} overdue" : "";

        if (pending.Count == 0)
        {
            List.Children.Add(new TextBlock
            {
                Text = "🌙  No reminders scheduled.\nRight-click a block → \"Set reminder\" to add one.",
                TextAlignment = TextAlignment.Center, FontSize = 13.5,
                Foreground = Brush("#7E92B0"), Margin = new Thickness(0, 60, 0, 0), TextWrapping = TextWrapping.Wrap
            });
            return;
        }
        foreach (var rem in pending)
        {
            var block = _store.GetBlock(rem.BlockId);
            List.Children.Add(BuildRow(rem, block));
        }
    }

    Border BuildRow(Reminder rem, Block? block)
    {
        // The block title wins. Without a block the message is used, and a blank message shows
        // "Reminder".
        var name = block?.Title ?? (string.IsNullOrWhiteSpace(rem.Message) ? "Reminder" : rem.Message);
        var (when, urgency) = Due(rem.DueUtc);
        // A reminder due exactly now counts as overdue, the same rule used for the header count.
        var overdue = rem.DueUtc <= DateTime.UtcNow;
        // The two-hour threshold matches the amber cutoff in Due, so the stripe and the time text
        // agree.
        var dueSoon = !overdue && (rem.DueUtc - DateTime.UtcNow).TotalHours < 2;

        var card = new Border
        {
            Background = Brush("#121A28"), BorderBrush = Brush("#2B3B54"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(13), Padding = new Thickness(13, 13, 14, 13), Margin = new Thickness(0, 0, 0, 10),
            Effect = new DropShadowEffect { Color = Colors.Black, Opacity = 0.3, BlurRadius = 12, ShadowDepth = 3 }
        };
        card.MouseEnter += (_, _) => card.BorderBrush = Brush(overdue ? "#E5533D" : "#5A9BE8");
        card.MouseLeave += (_, _) => card.BorderBrush = Brush("#2B3B54");

        var outer = new DockPanel();

        // Urgency accent stripe.
        var stripe = new Border
        {
            Width = 5, CornerRadius = new CornerRadius(2.5), Margin = new Thickness(0, 2, 11, 2),
            Background = Brush(overdue ? "#E5533D" : dueSoon ? "#E8C86A" : "#2D6CDF")
        };
        DockPanel.SetDock(stripe, Dock.Left);
        outer.Children.Add(stripe);

        // The host screenshot. Dock.Left + vertical-align-top keeps it beside the info AND big —
        // DockPanel defaults children to full height, so the fixed height only holds if the tile
        // opts out of the stretch.
        outer.Children.Add(BuildThumb(block));

        var mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        mid.Children.Add(new TextBlock { Text = name, FontSize = 14.5, FontWeight = FontWeights.SemiBold, Foreground = Brush("#E8EDF4"), TextTrimming = TextTrimming.CharacterEllipsis });

        var meta = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };
        meta.Children.Add(new TextBlock { Text = when, FontSize = 12.5, Foreground = Brush(urgency), VerticalAlignment = VerticalAlignment.Center });
        meta.Children.Add(Chip(rem.Mode == ReminderMode.Aggressive ? "Pop-up" : "Subtle",
            rem.Mode == ReminderMode.Aggressive ? "#3A2417" : "#1B2A44", rem.Mode == ReminderMode.Aggressive ? "#F09B6A" : "#8FB7E8"));
        if (rem.Repeat != ReminderRepeat.Once)
            meta.Children.Add(Chip(rem.Repeat == ReminderRepeat.Daily ? "Daily" : "Weekly", "#12352A", "#4ED39B"));
        mid.Children.Add(meta);

        var actions = new DockPanel { Margin = new Thickness(0, 11, 0, 0), LastChildFill = false };
        if (block != null)
        {
            // The cross-link, docked hard to the right edge of the action bar: the chain this reminder's
            // block lives on — clicking jumps the ACTIVE stage there.
            var chainId = _store.PrimaryChainForBlock(block.Id);
            // Only a positive id is looked up. A missing chain or a missing title hides the link
            // entirely.
            var chainName = chainId > 0 ? _store.GetChain(chainId)?.Title : null;
            if (chainName != null)
            {
                var chainLink = new TextBlock
                {
                    Text = "⛓ " + chainName, FontSize = 11.5, Foreground = Brush("#41506A"),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 2, 0),
                    Cursor = Cursors.Hand, MaxWidth = 150, TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = "Open \"" + chainName + "\" on the ACTIVE stage"
                };
                chainLink.MouseEnter += (_, _) => chainLink.Foreground = Brush("#8FB7E8");
                chainLink.MouseLeave += (_, _) => chainLink.Foreground = Brush("#41506A");
                chainLink.MouseLeftButtonUp += (_, ev) =>
                {
                    // Marked handled so the click does not also reach the card underneath. The hub
                    // closes after handing the chain to the owner window.
                    ev.Handled = true;
                    (Owner as MainWindow)?.ActivateChainById(chainId);
                    Close();
                };
                // The link is docked right and LastChildFill is off, so the buttons added after it
                // stack from the left and do not stretch.
                DockPanel.SetDock(chainLink, Dock.Right);
                actions.Children.Add(chainLink);
            }
        }
        if (block != null) actions.Children.Add(Action("▸ Open", "#5A9BE8", () => BlockOpener.Open(block)));
        actions.Children.Add(Action("⏰ Reset", "#4ED39B", () => ResetReminder(rem, block)));
        actions.Children.Add(Action("💤 1h", "#9B99E8", () => Snooze(rem.Id, TimeSpan.FromHours(1))));
        actions.Children.Add(Action("💤 Tomorrow", "#9B99E8", () => Snooze(rem.Id, TimeSpan.FromDays(1))));
        actions.Children.Add(Action("✕ Dismiss", "#F09B6A", () => { _store.MarkReminderDone(rem.Id); Changed(); }));
        mid.Children.Add(actions);

        outer.Children.Add(mid);
        card.Child = outer;
        return card;
    }

    /// Reset the schedule in place: cancel this row's reminder and re-run the ReminderDialog. Every
    /// due time the dialog returns becomes its own armed reminder.
    void ResetReminder(Reminder rem, Block? block)
    {
        var dlg = new ReminderDialog(1, rem) { Owner = this };
        if (dlg.ShowDialog() != true) return;               // cancelled — nothing changed
        if (dlg.RemoveRequested) { _store.MarkReminderDone(rem.Id); Changed(); return; }   // Remove All

        // The old reminder is retired only after the dialog is confirmed. A cancelled dialog
        // returns earlier and leaves it untouched.
        _store.MarkReminderDone(rem.Id);
        // An empty DueList falls back to the dialog's single DueUtc, so a confirmed dialog always
        // yields at least one new reminder.
        foreach (var due in dlg.DueList.Count > 0 ? dlg.DueList : [dlg.DueUtc])
            _store.AddReminder(rem.BlockId, due, dlg.Mode, string.IsNullOrWhiteSpace(rem.Message) ? block?.Title ?? "" : rem.Message,
                dlg.Repeat, dlg.EveryMinutes, 0, dlg.Times);
        Changed();
    }

    /// The host screenshot for a reminder row: a 300×380 tile that the row grows with. Decoded off
    /// the UI thread and scaled to fit; blocks without a screenshot fall back to a kind glyph.
    /// Hovering zooms the full picture; clicking the tile jumps straight to the block's entry.
    Border BuildThumb(Block? block)
    {
        var tile = new Border
        {
            // 300×380 until the decode lands; then the width follows the image's own aspect.
            Width = 300, Height = 380, CornerRadius = new CornerRadius(11),
            Background = Brush("#1B2536"), BorderBrush = Brush("#2B3B54"), BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 13, 0), VerticalAlignment = VerticalAlignment.Top,
            SnapsToDevicePixels = true
        };
        DockPanel.SetDock(tile, Dock.Left);
        var path = MainWindow.FacePathOf(block);
        if (string.IsNullOrEmpty(path)) { tile.Child = new TextBlock { Text = Glyph(block), FontSize = 24, Opacity = 0.55, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }; return tile; }

        // Decode OFF the UI thread and size the tile's width from the image itself.
        var ui = TaskScheduler.FromCurrentSynchronizationContext();
        _ = Task.Run(() => ShotCrypto.LoadBitmap(path, 1100)).ContinueWith(t =>
        {
            // A null decode leaves the 300×380 placeholder tile and its plain background in place.
            if (t.Result == null) return;
            // Width follows the image's aspect at the fixed 380 height. A 1600×1200 shot gives
            // 506.7 and a 400×1200 one gives 126.7, which is clamped up to 220. Math.Max(1, …)
            // keeps a zero-height result from dividing by zero.
            tile.Width = Math.Clamp(380.0 * t.Result.PixelWidth / Math.Max(1, t.Result.PixelHeight), 220, 600);
            tile.Background = new ImageBrush(t.Result) { Stretch = Stretch.Uniform, AlignmentY = AlignmentY.Top };
        }, ui);
        tile.Cursor = Cursors.Hand;
        tile.MouseEnter += (_, _) => Zoom(path, block?.Title);
        // Moving back onto the tile after the zoom was dropped re-shows it.
        tile.MouseMove += (_, _) => { if (_hoverPath != path) Zoom(path, block?.Title); };
        // Leaving the TILE always dismisses the zoom.
        tile.MouseLeave += (_, _) => { _hoverPath = null; CloseZoom(); };
        // Wheel over the hovered screenshot scales the zoom up to 2.2× — only while the zoom is open —
        // and we swallow the event so the Scroller doesn't scroll underneath.
        tile.PreviewMouseWheel += (_, e) =>
        {
            // The event is marked handled before the open check, so wheeling over a tile never
            // scrolls the list, even when no zoom is showing.
            e.Handled = true;
            if (_zoomImg == null || _zoom is not { IsOpen: true }) return;
            // Each notch multiplies or divides by 1.2, clamped to [1.0, 2.2]. Going up from 1.0
            // runs 1.2, 1.44, 1.728, 2.07, and the next notch (2.49) is capped at 2.2, so five
            // notches reach the limit. Going down never drops below 1×.
            _zoomScale = Math.Clamp(_zoomScale * (e.Delta > 0 ? 1.2 : 1 / 1.2), 1.0, 2.2);
            _zoomImg.MaxWidth = 640 * _zoomScale;
            _zoomImg.MaxHeight = 500 * _zoomScale;
        };
        // The zoom is closed before the block opens, so it does not linger over whatever opens
        // next.
        if (block != null) tile.MouseLeftButtonUp += (_, _) => { CloseZoom(); BlockOpener.Open(block); };
        return tile;
    }

    /// Row glyph when no screenshot exists: the block's actual kind, not a flat 🔗 for everything.
    static string Glyph(Block? b)
    {
        if (b == null) return "⏰";
        var target = b.Target ?? "";
        // The http check runs before the empty check and before the extension lookup, so web
        // targets never reach KindOf.
        if (target.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return "🔗";
        if (target == "") return "🧩";
        // The extension is lowercased before lookup, so ".PNG" and ".png" map to the same kind.
        return ScanIndex.KindEmoji(ScanIndex.KindOf(Path.GetExtension(target).ToLowerInvariant()));
    }

    /// Show the full screenshot next to the cursor. Opens at once from the hi-res cache; otherwise
    /// the hi-res decode runs off-thread and opens only if the cursor still rests on that tile.
    void Zoom(string path, string? title)
    {
        _hoverPath = path;
        EnsureZoom();
        // Fresh hover starts at 1× no matter how far a previous screenshot was scaled.
        _zoomScale = 1.0;
        _zoomImg!.MaxWidth = 640;
        _zoomImg.MaxHeight = 500;
        Log.Write($"Reminders: zoom on \"{title ?? "?"}\"");

        if (_big.TryGetValue(path, out var view)) { OpenZoom(view); return; }

        var ui = TaskScheduler.FromCurrentSynchronizationContext();
        _ = Task.Run(() => ShotCrypto.LoadBitmapMax(path, 1400)).ContinueWith(t =>
        {
            if (t.Result == null) { Log.Write($"Reminders: zoom decode failed — {Path.GetFileName(path)}"); return; }
            // The cache is keyed by path and is filled even when the zoom is not opened, so a
            // later hover on the same tile opens immediately.
            _big[path] = t.Result;
            // The decode may finish after the cursor has left or moved to another tile. The result
            // is still cached, but the popup opens only for the tile still hovered.
            if (_hoverPath == path) OpenZoom(t.Result);    // only if the cursor still rests on this tile
        }, ui);
    }

    void OpenZoom(BitmapSource src)
    {
        _zoomImg!.Source = src;
        // The source is set before opening so the popup never shows the previous screenshot.
        _zoom!.IsOpen = true;
    }

    void CloseZoom() { if (_zoom != null) _zoom.IsOpen = false; }

    void EnsureZoom()
    {
        if (_zoom != null) return;
        _zoomImg = new Image { Stretch = Stretch.Uniform, MaxWidth = 640, MaxHeight = 500 };
        // Placement follows the mouse with a small offset so the enlarged image sits beside the
        // cursor rather than under it.
        _zoom = new Popup
        {
            AllowsTransparency = true, StaysOpen = true,
            Placement = PlacementMode.Mouse,
            HorizontalOffset = 18, VerticalOffset = 12,
            PopupAnimation = PopupAnimation.Fade,
            Child = new Border
            {
                Background = Brush("#121A28"), BorderBrush = Brush("#2B3B54"), BorderThickness = new Thickness(1.2),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(6), Margin = new Thickness(0, 0, 22, 22),
                Effect = new DropShadowEffect { Color = Colors.Black, Opacity = 0.45, BlurRadius = 22, ShadowDepth = 6 },
                Child = _zoomImg
            }
        };
    }

    // Any real scroll means the cursor no longer rests on the tile it was showing — drop the zoom
    // instead of letting it cover the hub as it moves underneath a fixed cursor.
    void Scroller_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (e.VerticalChange != 0) { _hoverPath = null; CloseZoom(); }
    }

    void Snooze(long id, TimeSpan by)
    {
        // Snoozing counts from the current time, not from the original due time, so an overdue
        // reminder snoozed 1h fires an hour from now.
        _store.SnoozeReminder(id, DateTime.UtcNow.Add(by));
        Changed();
    }

    void Changed()
    {
        // The rows rebuild first, then the owner is notified, so both views reflect the same store
        // state.
        LoadRows();
        _onChanged();
    }

    void CancelAll_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is cancelled unless the confirmation returns true.
        if (!ConfirmDialog.Ask(this, "Cancel all reminders?", "Every scheduled reminder will be cancelled. Your blocks are not affected.",
                "Cancel all", "🔕", destructive: true))
            return;
        _store.CancelAllReminders();
        Changed();
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();

    Button Action(string text, string color, Action onClick)
    {
        var b = Ui.Btn(text, "#1B2536", color, onClick);
        b.FontSize = 12;
        b.Margin = new Thickness(0, 0, 8, 0);
        return b;
    }

    static Border Chip(string text, string bg, string fg)
    {
        return new Border
        {
            Background = Brush(bg), CornerRadius = new CornerRadius(7), Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Brush(fg) }
        };
    }

    /// "Thu 8:00 AM · in 2h" plus an urgency color: overdue orange, due-soon amber, otherwise muted.
    static (string Text, string Color) Due(DateTime dueUtc)
    {
        var local = dueUtc.ToLocalTime();
        var until = dueUtc - DateTime.UtcNow;
        // Values are truncated, not rounded. 90 minutes shows "in 1h", 25 hours shows "in 1d", and
        // 30 seconds shows "in 1 min" because of Math.Max(1, …).
        string rel = until.TotalSeconds < 0 ? "overdue"
            : until.TotalMinutes < 60 ? $"in {Math.Max(1, (int)until.TotalMinutes)} min"
            : until.TotalHours < 24 ? $"in {(int)until.TotalHours}h"
            : $"in {(int)until.TotalDays}d";
        // Overdue and due-soon use the same zero and two-hour boundaries as the row's stripe.
        string color = until.TotalSeconds < 0 ? "#F09B6A" : until.TotalHours < 2 ? "#E8C86A" : "#7E92B0";
        return ($"{local:ddd MMM d · h:mm tt}   ·   {rel}", color);
    }

    static System.Windows.Media.SolidColorBrush Brush(string hex) => Ui.Brush(hex);
}
