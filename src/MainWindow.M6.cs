using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Recall;

// Members parts 2–20 call that no file wrote: small helpers worked out from their callers.
public partial class MainWindow
{
    // ── Memory Day calendar ──────────────────────────────────────
    static Color CalC(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    static T CalFrozen<T>(T f) where T : Freezable { if (f.CanFreeze) f.Freeze(); return f; }

    /// <summary>A button template that draws only its content: the calendar's cells and arrows
    /// paint their own faces.</summary>
    static ControlTemplate CalBare()
    {
        var t = new ControlTemplate(typeof(Button));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        t.VisualTree = cp;
        return t;
    }

    void HideTooltip() => CloseOpenToolTips();

    // ── the capture column ───────────────────────────────────────
    /// <summary>The capture column shows unless the user switched it off (its toggle in 58).</summary>
    bool CaptureColumnShown => _store.GetSetting("ui:captureColumn") != "0";

    void PlaceCaptureColumn(bool show)
    {
        CaptureGutterRows.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The stage title's lead room: with the capture column hidden the title starts at the edge.</summary>
    void RefreshStageTitleLead() => StageHeadHome.Margin = new Thickness(CaptureColumnShown ? 0 : 8, 0, 0, 0);

    /// <summary>The bullseye behind the CAPTURE button pulses while its menu is open.</summary>
    void PulseBullseye(bool on)
    {
        foreach (var dp in new[] { ScaleTransform.ScaleXProperty, ScaleTransform.ScaleYProperty })
            CaptureTargetScale.BeginAnimation(dp, on
                ? new DoubleAnimation(1, 1.12, TimeSpan.FromMilliseconds(650)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever }
                : null);
    }

    Task<string?> AskGrabKindAsync(string title, (string value, string dot, string name, string count, Color border)[] options)
    {
        var ask = new GrabAsk(title, options) { Owner = IsVisible ? this : null };
        ask.ShowDialog();
        return Task.FromResult(ask.Picked);
    }

    async Task CaptureVoiceNote()
    {
        var rec = new VoiceNoteRecorder { Owner = IsVisible ? this : null };
        rec.ShowDialog();
        await Task.CompletedTask;
    }

    Task YouTubeGrabAsync() => CaptureYouTubeAsync();

    // ── ALERT lamp ───────────────────────────────────────────────
    /// <summary>Springy scale animations for the ALERT face.</summary>
    static class NullTickr
    {
        internal static DoubleAnimation Spring(double to, double secs, double overshoot) =>
            new(to, TimeSpan.FromSeconds(secs)) { EasingFunction = new BackEase { Amplitude = overshoot, EasingMode = EasingMode.EaseOut } };
    }

    // ── peek rail ────────────────────────────────────────────────
    /// <summary>A remembered tile still stands on screen (and, when given, still shows that block).</summary>
    static bool StillLive(FrameworkElement? fe, BlockVM? vm) =>
        fe != null && fe.IsLoaded && PresentationSource.FromVisual(fe) != null
        && (vm == null || ReferenceEquals(fe.DataContext, vm));

    static string Verdict(bool taken) => taken ? "takes it" : "refuses";

    // ── lanes and tours ──────────────────────────────────────────
    /// <summary>A lane arrow gives a small nudge once, so the user sees the lane scrolls.</summary>
    void StartLaneNudge()
    {
        if (_store.GetSetting("ui:laneNudged") == "1") return;
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            if (LaneRightNudge == null || LaneRight.Visibility != Visibility.Visible) return;
            LaneRightNudge.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(0, 6, TimeSpan.FromMilliseconds(260)) { AutoReverse = true, RepeatBehavior = new RepeatBehavior(3) });
            _store.SetSetting("ui:laneNudged", "1");
        };
        t.Start();
    }

    FrameworkElement? CaptureRowEl(string kind) =>
        CaptureGutterRows.Children.OfType<FrameworkElement>().FirstOrDefault(r => (r.Tag as string) == kind || r.Uid == "cap-" + kind);

    void ShowTileBig(FrameworkElement tile)
    {
        if (tile?.DataContext is BlockVM vm) OpenBlockTile(vm, tile);
    }

    bool SearchSettled(TourCtx t) => ActiveHost.Content is ChainVM { IsSearch: true };

    async void DropTileOnRail(BlockVM vm, LearnTarget target)
    {
        var chainId = (target.Find() as FrameworkElement)?.DataContext is ChainVM c ? c.ChainId : ActiveDropChainId();
        if (chainId <= 0 || vm.Source.Id <= 0) return;
        _store.AddBlocksToChain(chainId, new[] { vm.Source.Id });
        RefreshChainIfShown(chainId);
        await Task.CompletedTask;
    }

    /// <summary>Someone is at the PC: the mouse or keyboard moved in the last minute.</summary>
    static bool HandsOn() => Interop.IdleSeconds() < 60;

    // ── move hint ────────────────────────────────────────────────
    static FrameworkElement MoveHintStep(string n, string text)
    {
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        var num = new Border
        {
            Width = 18, Height = 18, CornerRadius = new CornerRadius(9), Margin = new Thickness(0, 0, 7, 0),
            Background = Ui.Brush("#2D6CDF"), VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock { Text = n, FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        row.Children.Add(num);
        row.Children.Add(new TextBlock { Text = text, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Foreground = Ui.Brush("#2C2C2A") });
        return row;
    }

    /// <summary>Runs a dev step once the panel has landed and laid out the host; its answer goes to the log.</summary>
    void AfterLanding(FrameworkElement host, string what, Func<string> act)
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SlideInMs() + 200) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            host.UpdateLayout();
            try { Log.Write($"[dev] {what}: " + act()); } catch (Exception ex) { Log.Write($"[dev] {what}: " + ex.Message); }
        };
        t.Start();
    }

    static int SlideInMs() => 450;

    // ── Librarian ────────────────────────────────────────────────
    /// <summary>A suggestion whose blocks an existing chain already mostly holds: that chain and how much it overlaps.</summary>
    (Chain twin, string overlap)? FindTwinChain(ChainSuggestion s, string name)
    {
        if (s.BlockIds.Count == 0) return null;
        var want = s.BlockIds.ToHashSet();
        (Chain c, int n)? best = null;
        foreach (var c in _store.GetChains())
        {
            if (c.Title.Equals(name, StringComparison.OrdinalIgnoreCase)) return (c, "has the same name");
            int n = _store.GetBlocks(c.Id).Count(b => want.Contains(b.Id));
            if (n * 2 >= want.Count && (best == null || n > best.Value.n)) best = (c, n);
        }
        return best is { } b ? (b.c, $"already holds {b.n} of these {want.Count} blocks") : null;
    }

    void RetireSuggestionRow(ChainSuggestion s, FrameworkElement card, Action then)
    {
        _rowByKey.TryGetValue(s.Key, out var row);
        var el = (FrameworkElement?)row ?? card;
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(220));
        fade.Completed += (_, _) =>
        {
            if (el.Parent is Panel p) p.Children.Remove(el);
            _rowByKey.Remove(s.Key);
            then();
        };
        el.BeginAnimation(OpacityProperty, fade);
    }

    void BornLoadIntoPrimary(long chainId, string name)
    {
        RemoveBornStrip(); ShowLibrarianPage(false);
        ActivateChainById(chainId);
        Status.Text = $"⬆ “{Squash(name, 40)}” is in the 1st.";
    }

    void BornLoadIntoSecondary(long chainId, string name)
    {
        RemoveBornStrip(); ShowLibrarianPage(false);
        OpenSecondChain(chainId, 0L, false);
        Status.Text = $"⬇ “{Squash(name, 40)}” is on the 2nd.";
    }

    void BornBackToMain() { RemoveBornStrip(); ShowLibrarianPage(false); }

    /// <summary>The pull tab's width in device pixels, where the Librarian card docks beside it.</summary>
    int PullTab_TabWPx() => (int)Math.Round(PullTab.WindowW * (_pullTab?.MonScale ?? 1));

    /// <summary>A lesson undone may leave its chain empty; an empty chain the Librarian made goes a little later.</summary>
    void LibDropIfEmptyLater(long chainId, Task after)
    {
        if (chainId <= 0) return;
        _ = after.ContinueWith(_ => Dispatcher.BeginInvoke(() =>
        {
            try
            {
                if (_store.GetChain(chainId) is { } c && _store.GetBlocks(chainId).Count == 0)
                { _store.DeleteChain(chainId); Log.Write($"[lib-teach] empty chain \"{c.Title}\" dropped"); RefreshChainIfShown(chainId); }
            }
            catch (Exception ex) { Log.Write("[lib-teach] drop empty: " + ex.Message); }
        }), TaskScheduler.Default);
    }

    LibDeleting? _libDeleting;

    /// <summary>The card's 🗑: the picture's block goes to the trash at once; undo while the card is open brings it back.</summary>
    bool LibDeleteForGood(LibThought t)
    {
        try
        {
            LibDeleteFinal();
            _libDeleting = new LibDeleting { T = t, Trash = _store.SoftDelete(new[] { t.BlockId }) };
            RefreshChainIfShown(t.YourChainId);
            Log.Write($"[librarian-feed] block {t.BlockId} to the trash");
            return true;
        }
        catch (Exception ex) { Log.Write("[librarian-feed] delete: " + ex.Message); return false; }
    }

    bool LibDeleteUndo(LibThought t)
    {
        if (_libDeleting is not { Trash: { } trash } d || d.T?.BlockId != t.BlockId) return false;
        _store.Restore(trash);
        _libDeleting = null;
        RefreshChainIfShown(t.YourChainId);
        Log.Write($"[librarian-feed] block {t.BlockId} back from the trash");
        return true;
    }

    void LibDeleteFinal() { _libDeleting?.Timer?.Stop(); _libDeleting = null; }

    // ── music face ───────────────────────────────────────────────
    Button PlayerBtn(string glyph, double size, string tip, Action click, double box)
    {
        var b = new Button
        {
            Content = new TextBlock { Text = glyph, FontSize = size, FontFamily = Ui.EmojiFont, Foreground = Ui.Brush("#F0F0F4") },
            Width = size * box, Height = size * box, ToolTip = tip, Cursor = Cursors.Hand, Focusable = false,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Template = CalBare(),
        };
        b.Click += (_, e) => { e.Handled = true; click(); };
        return b;
    }

    FrameworkElement PlayBigBtn(double k)
    {
        var b = PlayerBtn(_musicPlayGlyph?.Text == "⏸" ? "⏸" : "▶", 22 * k, "Play / pause", ToggleMusic, 2.1);
        _musicPlayGlyph = (TextBlock)b.Content;
        return b;
    }

    Button HeaderPill(string text, string tip, double k, Action click)
    {
        var b = new Button
        {
            Content = new TextBlock { Text = text, FontSize = FontK(11, k), FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#F0F0F4") },
            ToolTip = tip, Cursor = Cursors.Hand, Focusable = false, Padding = new Thickness(10 * k, 3 * k, 10 * k, 4 * k),
            Background = Ui.Brush("#33FFFFFF"), BorderThickness = new Thickness(0), Margin = new Thickness(4 * k, 0, 0, 0),
        };
        b.Click += (_, e) => { e.Handled = true; click(); };
        return b;
    }

    void PlayNextTrack() => NextTrack(false);
    void StopMusicChain() => StopMusic(true);

    void ToggleMusicShuffle()
    {
        _musicShuffle = !_musicShuffle;
        _store.SetSetting("music:shuffle", _musicShuffle ? "1" : "0");
        PaintModeBtns();
    }

    void ToggleMusicRepeat()
    {
        _musicRepeat = !_musicRepeat;
        _store.SetSetting("music:repeat", _musicRepeat ? "1" : "0");
        PaintModeBtns();
    }

    void PaintModeBtns()
    {
        if (_musicShuffleBtn != null) _musicShuffleBtn.Opacity = _musicShuffle ? 1 : ScoutFloor;
        if (_musicRepeatBtn != null) _musicRepeatBtn.Opacity = _musicRepeat ? 1 : ScoutFloor;
    }

    void MusicSeekDragStarted(object s, DragStartedEventArgs e) => _musicSeekDrag = true;

    void MusicSeekDragCompleted(object s, DragCompletedEventArgs e)
    {
        _musicSeekDrag = false;
        if (_music is not null && _musicSeek is not null) _music.Position = TimeSpan.FromSeconds(_musicSeek.Value);
    }

    void MusicSeekPreviewMouseUp(object s, MouseButtonEventArgs e)
    {
        if (_musicSeekDrag || _music is null || _musicSeek is null) return;
        _music.Position = TimeSpan.FromSeconds(_musicSeek.Value);
    }

    void MusicVolumeWheel(object s, MouseWheelEventArgs e)
    {
        e.Handled = true;
        if (_musicVol != null) _musicVol.Value = Math.Clamp(_musicVol.Value + (e.Delta > 0 ? 0.05 : -0.05), 0, 1);
    }

    void ToggleMusicMute(ref double lastVol)
    {
        if (_musicVol == null) return;
        if (_musicVol.Value > 0.001) { lastVol = _musicVol.Value; _musicVol.Value = 0; }
        else _musicVol.Value = lastVol > 0.001 ? lastVol : 0.85;
    }

    double MusicVolumeNow() => _musicVol?.Value ?? (double.TryParse(_store.GetSetting("musicVolume"), out var v) ? Math.Clamp(v, 0, 1) : 0.85);

    void MvVolume(double v) { if (_mvWeb != null) MvJs($"setVol({(int)Math.Round(v * 100)})"); }

    /// <summary>The music video's size and top in the art column: 16:9, as wide as the column allows.</summary>
    static (double w, double h, double top) MvPlace(double colW, double h)
    {
        double w = Math.Max(120, colW - 12), ph = w * 9 / 16;
        if (ph > h * 0.8) { ph = h * 0.8; w = ph * 16 / 9; }
        return (w, ph, Math.Max(0, (h - ph) / 2));
    }

    /// <summary>The list bar rides above the video when the video starts high, else under the header.</summary>
    void SeatListBar(bool videoAboveBar)
    {
        if (_musicListBar != null) Panel.SetZIndex(_musicListBar, videoAboveBar ? 10 : 0);
    }

    static readonly Regex ProvisionalList = new(@"^🎵 Music · [A-Z][a-z]{2} \d{1,2}( \(\d+\))?$");
    static bool IsProvisionalListName(string? title) => title != null && ProvisionalList.IsMatch(title.Trim());

    void MusicFaceMouseDown(FrameworkElement root, MouseButtonEventArgs e, ref Point downAt, ref bool downSeen)
    {
        downAt = e.GetPosition(root);
        downSeen = !OverSlider(e.OriginalSource as DependencyObject);
    }

    /// <summary>A plain click on the face (no drag, not on a slider) plays or pauses.</summary>
    void MusicFaceMouseUp(FrameworkElement root, MouseButtonEventArgs e, ref Point downAt, ref bool downSeen)
    {
        if (!downSeen) return;
        downSeen = false;
        var p = e.GetPosition(root);
        if (Math.Abs(p.X - downAt.X) > 6 || Math.Abs(p.Y - downAt.Y) > 6 || e.Handled) return;
        if (e.OriginalSource is DependencyObject d && (OverSlider(d) || FindParent<ButtonBase>(d) != null)) return;
        ToggleMusic();
    }

    static T? FindParent<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d != null && d is not T) d = d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        return d as T;
    }

    void MusicQueueDropped(object s, DragEventArgs ev)
    {
        if (ev.Data.GetDataPresent("trackReorder")) return;
        var songs = DraggedSongs(ev.Data);
        if (songs.Count == 0 || _musicBlock == null) return;
        ev.Handled = true;
        int n = MergeSongsIntoPlaylist(_musicBlock, songs);
        Status.Text = $"🎵 +{n} → \"{Trunc(ChainDisplayName(_musicBlock.Title), 40)}\"";
    }

    // ── twins of a music list ────────────────────────────────────
    string TwinLanded(Block twin, bool one) =>
        $"→ \"{Trunc(ChainDisplayName(twin.Title), 40)}\"" + (one ? "" : " · its own list");

    string TwinSaid(Block home, Block twin, int asked, int stayed, string landed)
    {
        int moved = asked - stayed;
        return $"🎵 {moved} song{(moved == 1 ? "" : "s")} by {ChainDisplayName(home.Title)} {landed}"
            + (stayed > 0 ? $" · {stayed} stayed here" : "");
    }

    // ── the second lane: lists laid on a lane ────────────────────
    /// <summary>Other open lists on the lane whose laid rows show any of these songs.</summary>
    List<BlockVM> HoldersOf(ChainVM lane, BlockVM tile, HashSet<long> ids) =>
        lane.Blocks.Where(h => h.IsPlaylist && h.ListOpen && !ReferenceEquals(h, tile)
            && lane.Blocks.Any(b => b.GroupId == h.Source.Id && !b.IsPlaylist && ids.Contains(b.Source.Id))).ToList();

    void FoldHolder(ChainVM lane, BlockVM holder, bool remember)
    {
        var tucked = FoldList(lane, holder);
        if (!remember || lane.ChainId <= 0) return;
        _openLists.Remove((lane.ChainId, holder.Source.Id));
        _tuckedLists[(lane.ChainId, holder.Source.Id)] = tucked;
    }

    /// <summary>Takes a free tile off its place for a list, keeping where it stood and how it was dressed.</summary>
    Gathered Lift(ChainVM lane, BlockVM vm)
    {
        if (vm.GroupId > 0) _tookFrom.Add(vm.GroupId);
        return new Gathered(vm, lane.Blocks.IndexOf(vm), vm.GroupId, vm.GroupCore, vm.GroupHalo, vm.GroupEdge, vm.Tucked);
    }

    /// <summary>Returns gathered tiles to the places they were lifted from, dressed as they were.</summary>
    static void PutBack(ChainVM lane, List<Gathered> put)
    {
        foreach (var g in put.OrderBy(g => g.At))
        {
            var vm = g.Vm;
            vm.GroupId = g.Group; vm.GroupCore = g.Core; vm.GroupHalo = g.Halo; vm.GroupEdge = g.Edge; vm.Tucked = g.Tucked;
            vm.ExpandedFrom = 0;
            if (lane.Blocks.Contains(vm)) continue;
            lane.Blocks.Insert(Math.Clamp(g.At, 0, lane.Blocks.Count), vm);
        }
    }

    List<long> TookFrom() => _tookFrom.OrderBy(x => x).ToList();
}
