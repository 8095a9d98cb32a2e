using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Recall;

// The VLC tile's controls and the five tour steps.
public partial class MainWindow
{
    private TextBlock? _vlcTime;

    /// <summary>The VLC tile's bar: play/pause, time, pop out, stop — shown while the mouse is over the tile.</summary>
    private void BuildVlcBar()
    {
        _vlcGlyph = new TextBlock { Text = "⏸", FontSize = 14, Foreground = Brushes.White, Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), ToolTip = "Play / pause" };
        _vlcGlyph.MouseLeftButtonUp += (_, e) => { e.Handled = true; ToggleVlc(); };
        _vlcTime = new TextBlock { Text = "0:00", FontSize = 10.5, Foreground = Ui.Brush("#C9D6EA"), VerticalAlignment = VerticalAlignment.Center };
        var close = new TextBlock { Text = "✕", FontSize = 13, Foreground = Ui.Brush("#F2B8B0"), Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), ToolTip = "Stop and take it off the strip" };
        close.MouseLeftButtonUp += (_, e) => { e.Handled = true; StopVlcVideo(true); };
        var pop = new TextBlock { Text = "⧉", FontSize = 13, Foreground = Ui.Brush("#BCD2F2"), Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0),
            ToolTip = "Float the movie in its own window — it keeps playing even when ZalveMex hides" };
        pop.MouseLeftButtonUp += (_, e) => { e.Handled = true; PopOutVlcVideo(); };
        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        bar.Children.Add(_vlcGlyph); bar.Children.Add(_vlcTime); bar.Children.Add(pop); bar.Children.Add(close);
        _vlcBar = new Border { Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Bottom,
            Background = Ui.Brush("#CC0B111C"), CornerRadius = new CornerRadius(9), Margin = new Thickness(7),
            Padding = new Thickness(10, 6, 10, 6), Child = bar };
    }

    private void ToggleVlc()
    {
        var p = _vlcPlay;
        if (p == null) return;
        if (p.IsPlaying) { p.Pause(); if (_vlcGlyph != null) _vlcGlyph.Text = "▶"; }
        else { p.Play(); if (_vlcGlyph != null) _vlcGlyph.Text = "⏸"; }
    }

    private void VlcTick(object? sender, EventArgs e)
    {
        var p = _vlcPlay;
        if (p == null) { _vlcTick?.Stop(); return; }
        if (_vlcTime != null)
            _vlcTime.Text = Clock(p.Position) + (p.Duration is { } d ? " / " + Clock(d) : "");
    }

    /// <summary>Stops the VLC tile; with <paramref name="save"/> the place is kept to resume from.</summary>
    private void StopVlcVideo(bool save)
    {
        _vlcTick?.Stop();
        var p = _vlcPlay; var vm = _vlcVm;
        _vlcPlay = null; _vlcVm = null;
        if (p != null)
        {
            try { if (save && vm != null) SavePos(vm.Source.Id, p.Position, false); } catch { }
            try { p.Dispose(); } catch { }
        }
        if (_vlcTile != null)
        {
            ViewedStrip.Children.Remove(_vlcTile);
            UpdateViewedArrows();
        }
        _vlcTile = null; _vlcBar = null; _vlcGlyph = null; _vlcTime = null;
    }

    // ── tour steps ──

    async Task TourMakeChain(TourCtx t)
    {
        await t.Show(SecondHost, "Your 2nd rail: the build bench", "A new chain starts here. Its title asks for a name — type it and press Enter.", 0.5, 0.3);
        var tile = RailTiles(ActiveHost, TourSafeTile, 8).FirstOrDefault();
        if (tile != null)
            await t.Show(tile, "Fill it by dragging", "Drag any tile from the 1st rail onto the 2nd — it joins the chain, and stays where it was too.", 0.5, 0.5, 2600);
        await t.Say("Or drop it in", "Files from Explorer, a picture or a link with Ctrl+V — whatever lands on the 2nd rail joins its chain.");
    }

    async Task TourBlockMenu(TourCtx t)
    {
        var tile = RailTiles(ActiveHost, TourSafeTile, 8).FirstOrDefault();
        if (tile?.Tag is not BlockVM vm) { await t.Say("Tick a tile", "Every tile has a tick in its corner — tick one or more, and the Block Menu appears for them."); return; }
        TourTick(vm, true);
        t.OnUndo("tick", () => TourTick(vm, false));
        await t.Show(tile, "Tick a tile", "The tick in its corner picks it. Tick as many as you like, on either rail.", 0.5, 0.5, 2200);
        await t.Say("The Block Menu", "For what you ticked: remind me, keywords, send to — phone, email, an AI, another chain — or delete.");
        TourTick(vm, false);
    }

    async Task TourHistory(TourCtx t)
    {
        await t.Show(ViewedScroll, "Your Working History", "Everything you opened, newest first — files, sites, videos, programs.", 0.5, 0.5);
        await t.Say("Filter it", "The chips above it show one kind at a time; the calendar picks a day.");
    }

    async Task TourMusic(TourCtx t)
    {
        await t.Say("Your music chains", "Tick songs on any rail and press ▶ — they become a music chain on the player.");
        await t.Say("Expand, collapse, combine", "Click a music chain's card to open its songs in place, click again to fold them; drop one music chain on another to make a new one from both.");
    }

    async Task TourAsk(TourCtx t)
    {
        await t.Show(SearchCapsule(), "Ask your memory", "Type a whole question here and press Enter — “what did I spend on flights?”, “when did I save that recipe?”", 0.35);
        await t.Say("It answers from your own things", "The answer comes from what you saved, with the blocks it used — nothing leaves this PC unless you choose an outside AI.");
    }
}
