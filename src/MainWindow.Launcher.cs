using System.Text.Json;
using System.Net;
using System.Text;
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

// Small MainWindow helpers.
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

    /// <summary>Shows or hides the capture column, clear of the pull tab's room at the left edge;
    /// the last choice is kept so a change of the tab's room re-places it the same way.</summary>
    void PlaceCaptureColumn(bool show)
    {
        _lastFullList = show;
        CaptureGutterRows.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        CaptureGutterRows.Margin = CaptureHeadRow.Margin = new Thickness(_tabRoom, 0, 0, 0);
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

    /// <summary>Voice: the microphone records while the recorder panel shows; Stop &amp; Save keeps
    /// the recording as a block in the chain being built, Discard throws it away.</summary>
    async Task CaptureVoiceNote()
    {
        var dir = Path.Combine(Path.GetTempPath(), "zalvemex-voice-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(dir);
        var tap = new AudioTap();
        tap.Start(dir, micOnly: true);
        var rec = new VoiceNoteRecorder();
        if (IsVisible) rec.Owner = this;
        bool keep = rec.ShowDialog() == true;
        tap.Stop();
        try
        {
            var wav = tap.MicWavPath;
            if (!keep) { Status.Text = "🎙 Voice note discarded."; return; }
            if (wav == null || !File.Exists(wav)) { Status.Text = "🎙 No microphone answered — nothing was recorded."; return; }
            var name = $"Voice note {DateTime.Now:yyyy-MM-dd HH.mm}.wav";
            var dest = await Task.Run(() => _store.ImportFileCopy(wav));
            var b = _store.AddBlock(BuildImportedBlock(name, dest, name), ActiveDropChainId());
            CaptureSound.Play();
            Reload(false);
            Status.Text = $"🎙 Voice note ({rec.Elapsed:m\\:ss}) kept.";
            IndexOcrInBackground(b);
        }
        catch (Exception ex) { Log.Write("[voice] " + ex.Message); Status.Text = "🎙 The voice note couldn't be kept."; }
        finally { try { Directory.Delete(dir, true); } catch { } }
    }

    // ── ALERT lamp ───────────────────────────────────────────────
    /// <summary>Springy scale animations for the ALERT face: to a value, with a damping ratio
    /// (below 1 it overshoots), over so many seconds.</summary>
    static class NullTickr
    {
        internal static DoubleAnimation Spring(double to, double damping, double seconds) =>
            new(to, TimeSpan.FromSeconds(seconds)) { EasingFunction = new BackEase { Amplitude = 1 - damping, EasingMode = EasingMode.EaseOut } };
    }

    // ── peek rail ────────────────────────────────────────────────
    /// <summary>A remembered tile still stands on screen (and, when given, is still that block's tile —
    /// tiles are Borders tagged with their BlockVM).</summary>
    static bool StillLive(FrameworkElement? fe, BlockVM? vm) =>
        fe != null && fe.IsLoaded && PresentationSource.FromVisual(fe) != null
        && (vm == null || ReferenceEquals(fe.Tag, vm) || ReferenceEquals(fe.DataContext, vm));

    static string Verdict(bool taken) => taken ? "takes it" : "refuses";

    // ── lanes and tours ──────────────────────────────────────────
    /// <summary>The lane arrows' glyphs lean gently the way they scroll, so an arrow reads as
    /// "more this way".</summary>
    void StartLaneNudge()
    {
        var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
        foreach (var (nudge, dir) in new[] { (LaneLeftNudge, -1.0), (LaneRightNudge, 1.0), (LaneLeft2Nudge, -1.0), (LaneRight2Nudge, 1.0) })
            nudge.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, 3 * dir, TimeSpan.FromMilliseconds(900))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease });
    }

    /// <summary>The capture column's chip a tour word names ("application" is the program chip),
    /// found by the label it shows.</summary>
    FrameworkElement? CaptureRowEl(string word)
    {
        var want = word == "application" ? "program" : word;
        static IEnumerable<string> Texts(object o) => o switch
        {
            TextBlock t => new[] { t.Text },
            Decorator d when d.Child != null => Texts(d.Child),
            Panel p => p.Children.Cast<object>().SelectMany(Texts),
            _ => Array.Empty<string>(),
        };
        return CaptureGutterRows.Children.OfType<FrameworkElement>()
            .FirstOrDefault(c => Texts(c).Any(t => t.Contains(want, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>A tour's click on a tile shows it big: the hover preview, for that tile.</summary>
    void ShowTileBig(FrameworkElement tile)
    {
        if ((tile?.Tag ?? tile?.DataContext) is not BlockVM vm) return;
        // The tour's hover gate is opened only for this one ShowHover call, as TourSearch does.
        _hoverVm = vm; _hoverTile = tile; _tourHoverAllowed = true;
        try { ShowHover(); } finally { _tourHoverAllowed = false; }
    }

    /// <summary>The typed search has landed on the 1st rail (as TourSearch waits for it).</summary>
    bool SearchSettled(TourCtx t) => FirstVm is { IsSearch: true, Blocks.Count: > 0 };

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

    /// <summary>Runs a dev step once the panel has landed (the slide's generation is the landed
    /// one) and the host is laid out — or after five seconds; its answer goes to the log.</summary>
    void AfterLanding(FrameworkElement host, string what, Func<string> act)
    {
        var until = DateTime.UtcNow.AddSeconds(5);
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        t.Tick += (_, _) =>
        {
            if ((_landedGen != _slideGen || !host.IsLoaded || host.ActualWidth < 1) && DateTime.UtcNow < until) return;
            t.Stop();
            host.UpdateLayout();
            try { Log.Write($"[dev] {what}: " + act()); } catch (Exception ex) { Log.Write($"[dev] {what}: " + ex.Message); }
        };
        t.Start();
    }

    // ── Librarian ────────────────────────────────────────────────
    /// <summary>A suggestion whose blocks an existing chain already mostly holds: that chain and how much it overlaps.</summary>
    (Chain twin, string overlap)? FindTwinChain(ChainSuggestion s, string name)
    {
        if (_store.FindChainByTitle(name) is long same && _store.GetChain(same) is { } named) return (named, "has the same name");
        if (s.BlockIds.Count == 0) return null;
        // The chain holding the most of these blocks is a twin once it holds at least half of them.
        var best = s.BlockIds.Distinct().SelectMany(id => _store.ChainSpotsOf(id).Select(c => c.Item1).Distinct())
            .GroupBy(c => c).Select(g => (Id: g.Key, N: g.Count())).OrderByDescending(x => x.N).FirstOrDefault();
        if (best.N * 2 < s.BlockIds.Count || _store.GetChain(best.Id) is not { } twin) return null;
        return (twin, $"already holds {best.N} of these {s.BlockIds.Count} blocks");
    }

    void RetireSuggestionRow(ChainSuggestion s, FrameworkElement card, Action then)
    {
        _rowByKey.TryGetValue(s.Key, out var row);
        var el = (FrameworkElement?)row ?? card;
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(220));
        fade.Completed += (_, _) =>
        {
            if (el.Parent is Panel p) p.Children.Remove(el);
            ClearRail(s.Key);
            then();
        };
        el.BeginAnimation(OpacityProperty, fade);
    }

    // The born strip's three ways on, as 72's BornStrip does them.
    void BornLoadIntoPrimary(long chainId, string name) => new BornStrip { owner = this, chainId = chainId, name = name }.OpenInFirst();
    void BornLoadIntoSecondary(long chainId, string name) => new BornStrip { owner = this, chainId = chainId, name = name }.OpenInSecond();
    void BornBackToMain() => new BornStrip { owner = this }.Dismiss();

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

    /// <summary>A pill in the music face's head (a Border, like the classic face's pop-out).</summary>
    Border HeaderPill(string text, string tip, double k, Action click)
    {
        var b = new Border
        {
            Child = new TextBlock { Text = text, FontSize = FontK(11, k), FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#F5B285") },
            ToolTip = tip, Cursor = Cursors.Hand, Padding = new Thickness(10 * k, 3 * k, 10 * k, 4 * k), CornerRadius = new CornerRadius(10 * k),
            Background = Ui.Brush("#CC1A1F29"), BorderBrush = Ui.Brush("#5A3A22"), BorderThickness = new Thickness(1), Margin = new Thickness(4 * k, 0, 0, 0),
        };
        b.MouseEnter += (_, _) => { b.Background = Ui.Brush("#7A3E18"); b.BorderBrush = Ui.Brush("#E1662B"); };
        b.MouseLeave += (_, _) => { b.Background = Ui.Brush("#CC1A1F29"); b.BorderBrush = Ui.Brush("#5A3A22"); };
        b.PreviewMouseLeftButtonDown += (_, e) => e.Handled = true;
        b.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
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

    string TwinSaid(ArtistHome home, Block twin, int asked, int stayed, string landed)
    {
        int moved = asked - stayed;
        return $"🎵 {moved} song{(moved == 1 ? "" : "s")} by other artists left \"{Trunc(home.Name, 30)}\" {landed}"
            + (stayed > 0 ? $" · {stayed} by {home.Artist} stayed" : "");
    }

    /// <summary>Songs by other artists dropped on an artist's list go to its mixed twin; the
    /// artist's own stay. True when any went to the twin.</summary>
    bool RouteToTwin(ArtistHome home, List<Block> songs, string how, out List<Block> stay, out Block twin)
    {
        stay = songs.Where(s => !ByOtherArtist(s, home.Artist)).ToList();
        var others = songs.Where(s => ByOtherArtist(s, home.Artist)).ToList();
        twin = null;
        if (others.Count == 0) return false;
        twin = TwinOf(home) ?? MakeTwin(home, others);
        if (twin == null) { stay = songs; return false; }
        AddSongsToPlayer(others, "split off", twin, false);
        RefreshTwinName(twin);
        twin = _store.GetBlock(twin.Id) ?? twin;
        Log.Write($"[music] {others.Count} song(s) {how} → \"{home.Name}\"'s mixed twin {twin.Id}");
        return true;
    }

    /// <summary>Unticked songs leave the current list's mixed twin too.</summary>
    void UntickFromTwins(List<long> outIds)
    {
        if (CurrentMusicList() is not { } pl || ArtistHomeOfList(pl) is not { } home || TwinOf(home) is not { } twin) return;
        var ids = PlaylistTrackIds(twin.Id);
        foreach (var id in outIds.Where(ids.Contains).Distinct().ToList()) TakeSongFromList(twin, id);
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

// The learn editor (user-written tours): the panel OpenLearnEditor builds around the LearnEditor
// state that TutorialSpeech.cs and 72 hold, and the tour block it saves into the help chain.
public partial class MainWindow
{
    void OpenLearnEditor(Block? edit)
    {
        if (_learnEditor != null) CloseLearnEditor(false, true);
        var d = edit != null ? (edit.Title ?? "", edit.OcrText ?? "", edit.Id) : _learnDraft ?? ("", "", 0L);
        var ed = new LearnEditor
        {
            owner = this, editId = d.Item3,
            nameBox = new TextBox { Text = d.Item1, FontSize = 15, FontWeight = FontWeights.SemiBold, MaxLength = 60 },
            scriptBox = new TextBox { Text = d.Item2, FontSize = 13.5, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MinHeight = 220, MaxHeight = 320, FontFamily = new FontFamily("Consolas") },
            namePh = new TextBlock { Text = "Name your tour…", IsHitTestVisible = false, Foreground = Ui.Brush("#7D8BA6"), Margin = new Thickness(6, 3, 0, 0), FontSize = 15 },
            scriptPh = new TextBlock { Text = "One step per line — say …, point at …, click …, type \"…\" into …", IsHitTestVisible = false,
                Foreground = Ui.Brush("#7D8BA6"), Margin = new Thickness(6, 3, 0, 0), TextWrapping = TextWrapping.Wrap },
            rows = new StackPanel(),
            verdict = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 8), TextWrapping = TextWrapping.Wrap },
            reread = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) },
        };
        Border Act(string text, string bg, MouseButtonEventHandler click)
        {
            var b = new Border { CornerRadius = new CornerRadius(10), Background = Ui.Brush(bg), Padding = new Thickness(14, 6, 14, 7),
                Margin = new Thickness(0, 0, 8, 0), Cursor = Cursors.Hand,
                Child = new TextBlock { Text = text, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brushes.White } };
            b.MouseLeftButtonUp += click;
            return b;
        }
        ed.saveBtn = LearnPill("💾 Save", "#2D6CDF", "#FFFFFF", "Keep it on the SHOW ME shelf");
        ed.saveBtn.MouseLeftButtonUp += ed.OnSave;
        ed.tryBtn = LearnPill("▶ Try it", "#43B02A", "#FFFFFF", "Play the tour now");
        ed.tryBtn.MouseLeftButtonUp += ed.OnTryIt;
        ed.nameBox.TextChanged += ed.OnNameChanged;
        ed.scriptBox.TextChanged += ed.OnScriptChanged;
        ed.reread.Tick += ed.OnRereadTick;

        var left = new StackPanel { Width = 420, Margin = new Thickness(0, 0, 16, 0) };
        left.Children.Add(new TextBlock { Text = "✏ Write a tour", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 8) });
        left.Children.Add(new Grid { Children = { ed.nameBox, ed.namePh } });
        left.Children.Add(new Border { Height = 8 });
        left.Children.Add(new Grid { Children = { ed.scriptBox, ed.scriptPh } });
        // Fill-in chips: a step's words, then what ZalveMex can point at, put in at the caret.
        var chips = new WrapPanel { Margin = new Thickness(0, 8, 0, 0), MaxWidth = 420 };
        chips.Children.Add(LearnChip("💬 say …", "#24304A", "#E8EDF4", ed.InsertLineAction("say ", 0)));
        chips.Children.Add(LearnChip("👉 point at …", "#24304A", "#E8EDF4", ed.InsertLineAction("point at  — ", 3)));
        chips.Children.Add(LearnChip("🖱 click …", "#24304A", "#E8EDF4", ed.InsertLineAction("click  — ", 3)));
        chips.Children.Add(LearnChip("⌨ type into search", "#24304A", "#E8EDF4", ed.InsertLineAction("type \"\" into search — ", 16)));
        foreach (var t in LearnTargets().Where(t => t.Aliases.Length > 0).Take(12))
            chips.Children.Add(LearnChip(t.Name, "#1B3A2A", "#D6F5E0", ed.PointAtAction(t.Aliases[0])));
        left.Children.Add(chips);
        var acts = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        acts.Children.Add(ed.saveBtn);
        acts.Children.Add(ed.tryBtn);
        acts.Children.Add(Act("🎯 Pick", "#8A5CF6", ed.OnPick));
        acts.Children.Add(Act("Example", "#3A4660", ed.OnExample));
        acts.Children.Add(Act("Cancel", "#3A4660", ed.OnCancel));
        left.Children.Add(acts);
        var right = new StackPanel { Width = 380 };
        right.Children.Add(new TextBlock { Text = "HOW ZALVEMEX READS IT", FontSize = 11.5, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#8391AE") });
        right.Children.Add(ed.verdict);
        right.Children.Add(new ScrollViewer { Content = ed.rows, MaxHeight = 330, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var panel = new Border
        {
            CornerRadius = new CornerRadius(18), Background = Ui.Brush("#F0141A2A"), Padding = new Thickness(22, 18, 22, 18),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Opacity = 0,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 30, ShadowDepth = 6, Opacity = 0.45 },
            Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { left, right } },
        };
        panel.KeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; CloseLearnEditor(true, true); } };
        Panel.SetZIndex(panel, 4980);
        _learnEditor = panel;
        RootGrid.Children.Add(panel);
        panel.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        ed.Reread();
        Dispatcher.BeginInvoke(ed.FocusFirstEmpty, DispatcherPriority.Input);
        Log.Write($"[learn] editor open{(d.Item3 > 0 ? " on tour " + d.Item3 : "")}");
    }

    /// <summary>Takes the editor away; the draft stays for the next open unless keepDraft is false.</summary>
    void CloseLearnEditor(bool animate, bool keepDraft)
    {
        var panel = _learnEditor;
        _learnEditor = null;
        if (!keepDraft) _learnDraft = null;
        if (panel == null) return;
        if (!animate) { RootGrid.Children.Remove(panel); return; }
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(150));
        fade.Completed += (_, _) => RootGrid.Children.Remove(panel);
        panel.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>A written tour is a block in the help chain: its name the title, its script the text.</summary>
    void SaveLearnBlock(string name, string script, long editId)
    {
        long chain = HelpChainId();
        if (chain <= 0) { Status.Text = "📖 The Help Center's chain isn't there — the tour can't be kept."; return; }
        if (editId > 0 && _store.GetBlock(editId) != null)
        {
            _store.UpdateTitle(editId, name);
            _store.UpdateOcr(editId, script);
        }
        else
        {
            var b = _store.AddBlock(new Block
            {
                Title = name, OcrText = script, Proc = LearnProc, AppName = "Tour", WindowTitle = name, CreatedUtc = DateTime.UtcNow,
            }, chain);
            editId = b.Id;
        }
        Log.Write($"[learn] tour \"{name}\" saved (block {editId})");
        CloseLearnEditor(true, false);
        RefreshHelpCenter();
        Status.Text = $"📖 “{Trunc(name, 40)}” is on the SHOW ME shelf.";
    }
}

public partial class MainWindow
{
    /// <summary>A chain on the Working History trail: its name and size in its accent; a click
    /// loads it into the 1st, the ✕ hides it from the trail.</summary>
    FrameworkElement MakeChainTrailTile(long cid, Chain chain, double height)
    {
        var accent = Ui.Brush(ChainAccentHex(cid));
        int n = _store.CountBlocksIn(new[] { cid }).TryGetValue(cid, out var c) ? c : 0;
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 14, 0) };
        stack.Children.Add(new TextBlock { Text = "⛓", FontSize = Math.Max(24, height * 0.2), Foreground = accent, HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(new TextBlock
        {
            Text = ChainDisplayName(chain.Title), FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#E8EDF4"),
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxHeight = 54, TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 8, 0, 0),
        });
        stack.Children.Add(new TextBlock { Text = $"{n:N0} block{(n == 1 ? "" : "s")} · click to open", FontSize = 11, Foreground = Ui.Brush("#F5B285"),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) });
        var inner = new Grid { Height = height };
        inner.Children.Add(stack);
        var tile = new Border
        {
            Width = height * 16.0 / 9.0, Margin = new Thickness(0, 0, 10, 0), CornerRadius = new CornerRadius(12), Background = Ui.Brush("#14161C"),
            BorderBrush = accent, BorderThickness = new Thickness(1.2), Padding = new Thickness(2), Cursor = Cursors.Hand,
            ToolTip = chain.Title + " — click to open it in the 1st", Child = inner, Uid = "chain:" + cid,
        };
        var xBtn = new Border
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(12), Background = Ui.Brush("#CC1A1F29"), BorderBrush = Ui.Brush("#55FFFFFF"),
            BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 6, 0), Cursor = Cursors.Hand, Visibility = Visibility.Collapsed, ToolTip = "Hide this chain from Working History",
            Child = new TextBlock { Text = "✕", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#E8EDF4"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        xBtn.MouseLeftButtonUp += (_, ev) => { ev.Handled = true; _trailChainsDismissed.Add(cid); ViewedStrip.Children.Remove(tile); UpdateViewedArrows(); };
        inner.Children.Add(xBtn);
        tile.MouseEnter += (_, _) => { tile.BorderThickness = new Thickness(2); xBtn.Visibility = Visibility.Visible; };
        tile.MouseLeave += (_, _) => { tile.BorderThickness = new Thickness(1.2); xBtn.Visibility = Visibility.Collapsed; };
        tile.MouseLeftButtonUp += (_, ev) => { ev.Handled = true; ActivateChainById(cid); };
        return tile;
    }
}

public partial class MainWindow
{
    /// <summary>Draws a picture for a freshly imported block off the UI thread; the block gets it when it's done.</summary>
    void ThumbnailInBackground(Block block, string path)
    {
        long id = block.Id;
        _ = Task.Run(async () =>
        {
            try
            {
                string? thumb = await ThumbGen.GenerateAsync(path, _store.ShotsDir, 640);
                if (thumb == null) return;
                await Dispatcher.InvokeAsync(() => { block.ScreenshotPath = thumb; _store.UpdateScreenshotPath(id, thumb); });
            }
            catch (Exception ex) { Log.Write("[thumb] " + ex.Message); }
        });
    }

    /// <summary>A help video plays in its own floating window.</summary>
    void PlayHelpVideo(Block b)
    {
        var path = HelpVideoPath(b);
        if (path == null) { Status.Text = $"📖 “{Trunc(b.Title ?? "", 40)}” — its video file isn't here."; return; }
        CloseHelpPlayer(true);
        var fv = new FloatingVideo(path, TimeSpan.Zero, true, b.Title ?? Path.GetFileNameWithoutExtension(path));
        _helpPlayer = fv;
        fv.Closed += (_, _) => { if (_helpPlayer == fv) _helpPlayer = null; };
        fv.Show();
        _store.SetSetting("help:watched:" + b.Id, "1");   // the shelf's ✓ watched
        Log.Write("[help] ▶ " + path);
    }

    /// <summary>The music face's top bar: the list's name (click to rename) and the way to every
    /// list (EnsureMusicTrailBtns adds back/forward through the chains played).</summary>
    FrameworkElement BuildListBar(double k, double bar)
    {
        var dock = new DockPanel { LastChildFill = true, Height = bar, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(6 * k, 4 * k, 6 * k, 0) };
        Grid.SetColumnSpan(dock, 4);
        var lists = HeaderPill("☰ LISTS", "Every music list", k, () => ShowAllMusicLists());
        DockPanel.SetDock(lists, Dock.Right);
        dock.Children.Add(lists);
        var nameText = new TextBlock
        {
            FontSize = FontK(16, k), FontWeight = FontWeights.Bold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(10 * k, 0, 0, 0), Cursor = Cursors.IBeam,
            ToolTip = "Click to rename the list",
        };
        var nameBox = new TextBox { FontSize = FontK(15, k), Visibility = Visibility.Hidden, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10 * k, 0, 0, 0), MaxLength = 60 };
        void Commit()
        {
            if (nameBox.Visibility != Visibility.Visible) return;
            nameBox.Visibility = Visibility.Hidden; nameText.Visibility = Visibility.Visible;
            if (_musicBlock is { } pl && nameBox.Text.Trim() != ListName(pl.Title)) RenameListFrom(pl, nameBox.Text.Trim());
            PaintMusicName();
        }
        nameText.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            if (_musicBlock == null) return;
            nameBox.Text = ListName(_musicBlock.Title);
            nameText.Visibility = Visibility.Hidden; nameBox.Visibility = Visibility.Visible;
            nameBox.Focus(); nameBox.SelectAll();
        };
        nameBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; Commit(); }
            else if (e.Key == Key.Escape) { e.Handled = true; nameBox.Visibility = Visibility.Hidden; nameText.Visibility = Visibility.Visible; }
        };
        nameBox.LostKeyboardFocus += (_, _) => Commit();
        _musicNameText = nameText; _musicNameBox = nameBox;
        dock.Children.Add(new Grid { Children = { nameText, nameBox } });
        var barBorder = new Border { Child = dock, VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumnSpan(barBorder, 4);
        _musicListBar = barBorder;
        PaintMusicTrailBtns();
        return barBorder;
    }

    /// <summary>The player's list name and song count, as the list now stands.</summary>
    void PaintMusicName()
    {
        if (_musicBlock is not { } pl) return;
        if (_musicNameText != null && _musicNameBox?.Visibility != Visibility.Visible)
        {
            _musicNameText.Text = ListName(pl.Title);
            _musicNameText.Visibility = Visibility.Visible;
        }
        if (_musicCountText != null)
        {
            int n = PlaylistTrackIds(pl.Id).Count;
            _musicCountText.Text = $"{n} song{(n == 1 ? "" : "s")}";
        }
    }
}

public partial class MainWindow
{
    /// <summary>Marks runs of tiles from the same chain on a lane, so a run shares one underline
    /// and its first tile carries the chain's label.</summary>
    static void MarkChainRuns(ChainVM vm)
    {
        var tiles = vm.FilteredBlocks;
        static long Key(BlockVM b) => b.ChainAccent == null ? 0 : b.HomeChainId;
        for (int i = 0; i < tiles.Count; i++)
        {
            var b = tiles[i];
            long k = Key(b);
            b.LanePos = i;
            b.LaneFirst = i == 0;
            b.ChainRunStart = k != 0 && (i == 0 || Key(tiles[i - 1]) != k);
            b.ChainRunEnd = k != 0 && (i == tiles.Count - 1 || Key(tiles[i + 1]) != k);
        }
    }

    /// <summary>dev:twins — lists old blocks whose file moved to where a newer block already
    /// points (twins.html in the data folder); nothing is changed.</summary>
    private async Task<(int Pairs, int WithMachine)> TwinReportAsync()
    {
        var moves = (await FindMovedFilesAsync()).Moved;
        var holders = moves.Count == 0
            ? new Dictionary<string, List<long>>(StringComparer.OrdinalIgnoreCase)
            : await OffUi(s => s.BlockIdsForTargets(moves.Select(m => m.NewPath)));
        var pairs = moves.Where(m => holders.TryGetValue(m.NewPath, out var held) && held.Any(i => i != m.Id))
            .Select(m => (OldId: m.Id, m.OldPath, m.NewPath, NewId: holders[m.NewPath].First(i => i != m.Id))).ToList();
        var reminders = _store.GetPendingReminders().Select(r => r.BlockId).ToHashSet();
        var sb = new StringBuilder("<!doctype html><meta charset=utf-8><title>ZalveMex twins</title><h1>Old blocks whose photo moved</h1><table border=1 cellpadding=4>"
            + "<tr><th>old block</th><th>old path</th><th>newer block</th><th>new path</th><th>carries</th></tr>");
        int withMachine = 0;
        foreach (var p in pairs)
        {
            var chains = _store.ChainSpotsOf(p.OldId);
            var carries = new List<string>();
            if (chains.Count > 0) carries.Add($"{chains.Count} chain spot(s)");
            if (reminders.Contains(p.OldId)) carries.Add("reminder");
            if (carries.Count > 0) withMachine++;
            sb.Append($"<tr><td>{p.OldId}</td><td>{WebUtility.HtmlEncode(p.OldPath)}</td><td>{p.NewId}</td><td>{WebUtility.HtmlEncode(p.NewPath)}</td><td>{string.Join(", ", carries)}</td></tr>");
        }
        sb.Append("</table>");
        await File.WriteAllTextAsync(Path.Combine(_store.DataDir, "twins.html"), sb.ToString());
        Log.Write($"[twins] {pairs.Count} old duplicate block(s), {withMachine} carry something — twins.html");
        return (pairs.Count, withMachine);
    }

    /// <summary>dev:picaudit — which blocks show a picture, by kind of target; the full table goes to picaudit.txt.</summary>
    private async Task<string> PictureAuditCoreAsync()
    {
        var rows = await OffUi(s => s.AllFaces());
        var byKind = await Task.Run(() => rows.GroupBy(r => FaceKind(r.Item4)).Select(g =>
        {
            int shown = g.Count(r => (!string.IsNullOrWhiteSpace(r.Item5) && SafeExists(r.Item5))
                                     || (ReadablePhoto(r.Item4 ?? "") && SafeExists(r.Item4)));
            return (Kind: g.Key, All: g.Count(), Shown: shown);
        }).OrderByDescending(x => x.All).ToList());
        int all = byKind.Sum(x => x.All), shownAll = byKind.Sum(x => x.Shown);
        var sb = new StringBuilder($"{shownAll:N0} of {all:N0} blocks show their picture ({all - shownAll:N0} without)\n");
        foreach (var (kind, n, shown) in byKind) sb.AppendLine($"  {kind,-12} {shown,7:N0} / {n,7:N0}");
        var text = sb.ToString();
        await File.WriteAllTextAsync(Path.Combine(_store.DataDir, "picaudit.txt"), text);
        Log.Write("[picaudit] " + text.Replace("\n", " · "));
        return text;
    }

    /// <summary>The reminder's words. Returns the text and whether to save it with no time;
    /// empty text when the user backed out.</summary>
    (string typed, bool noTime) AskReminderText(string prefill)
    {
        var box = new TextBox { Text = prefill, FontSize = 15, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90, MaxLength = 2000 };
        var w = new Window
        {
            Title = "Reminder", Width = 460, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, Topmost = true,
            WindowStartupLocation = IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.Manual,
        };
        if (IsVisible) w.Owner = this; else w.Loaded += (_, _) => CenterOnCursorMonitor(w);
        bool noTime = false;
        Button B(string text, bool ok, bool bare)
        {
            var b = new Button { Content = text, Padding = new Thickness(14, 5, 14, 6), Margin = new Thickness(8, 0, 0, 0), IsDefault = ok && !bare, IsCancel = !ok };
            b.Click += (_, _) => { noTime = bare; w.DialogResult = ok; };
            return b;
        }
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        var cancel = B("Cancel", false, false);
        buttons.Children.Add(cancel);
        buttons.Children.Add(B("Save with no time", true, true));
        buttons.Children.Add(B("Pick a time →", true, false));
        var capture = ReminderCaptureRow(w, box, cancel, out var cap);
        w.Content = new StackPanel
        {
            Margin = new Thickness(18),
            Children = { new TextBlock { Text = "⏰ What should I remind you about?", FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) }, box, capture, buttons },
        };
        w.Loaded += (_, _) => { box.Focus(); box.CaretIndex = box.Text.Length; };
        if (w.ShowDialog() == true) return (box.Text.Trim(), noTime);
        // Cancel after a captured box keeps it, as a note with no time.
        return cap.boxCaptured ? (box.Text.Trim(), true) : ("", false);
    }
}

// The intro film's props (MakeIndexFilm in 15.xaml.cs and the promo films in xaml.Film.cs).
public partial class MainWindow
{
    /// <summary>The app's header as the films show it: the mark and the name on a white bar.</summary>
    static FrameworkElement FilmHeaderBar()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(28, 0, 0, 0) };
        row.Children.Add(new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/zalvemex-256.png")), Width = 44, Height = 44 });
        row.Children.Add(new TextBlock { Text = "ZalveMex", FontFamily = new FontFamily("Bahnschrift"), FontSize = 30, FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("#2C2C2A"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) });
        return new Border
        {
            Width = 1920, Height = 72, Background = Brushes.White, BorderBrush = Ui.Brush("#E2DED3"), BorderThickness = new Thickness(0, 0, 0, 1.5),
            Child = row,
        };
    }

    static Border FilmChip(string text, string bg, string fg) => new()
    {
        CornerRadius = new CornerRadius(14), Background = Ui.Brush(bg), Padding = new Thickness(18, 8, 18, 9),
        BorderBrush = Ui.Brush("#D6DAE2"), BorderThickness = new Thickness(1.5),
        Child = new TextBlock { Text = text, FontFamily = new FontFamily("Segoe UI"), FontSize = 24, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush(fg) },
    };

    /// <summary>A lane of real block cards (the app's own BlockTemplate), side by side, scaled for 1080p.</summary>
    ItemsControl FilmLane(IEnumerable<BlockVM> tiles, double scale)
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var container = new Style(typeof(ContentPresenter));
        container.Setters.Add(new Setter(Panel.ZIndexProperty, new System.Windows.Data.Binding("LaneZ")));
        return new ItemsControl
        {
            ItemTemplate = (DataTemplate)FindResource("BlockTemplate"),
            ItemsPanel = new ItemsPanelTemplate(panel),
            ItemContainerStyle = container,
            ItemsSource = tiles.ToList(),
            LayoutTransform = new ScaleTransform(scale, scale),
        };
    }

    /// <summary>A file of the disk run a search finds, with why it was found.</summary>
    static BlockVM FilmRunCard(string path, string why) => new(new Block
    {
        Id = -951000 - Math.Abs(path.GetHashCode() % 999), Title = Path.GetFileName(path), AppName = "File", Proc = DiskFileProc,
        Target = path, WindowTitle = path, OcrText = "", CreatedUtc = DateTime.UtcNow.AddMonths(-7),
    })
    { HomeChainTitle = DiskRunCaption, HomeChainId = -1, ChainAccent = DiskRunBrush, MatchWhy = "📁 on your disk — " + why };

    static string NameOf(string path) => Path.GetFileNameWithoutExtension(path);

    /// <summary>The demo folder the intro film browses: real files under real folder names, keyed
    /// by a short name. PDFs carry their words; pictures come from the demo chains beside the
    /// build, or are blank when there are none.</summary>
    static Dictionary<string, string> MakeFilmDemo(string demo)
    {
        var files = new Dictionary<string, string>();
        string Put(string key, string folder, string name, Action<string> make)
        {
            var dir = Path.Combine(demo, folder);
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, name);
            if (!File.Exists(path)) make(path);
            return files[key] = path;
        }
        Action<string> Pdf(string text) => p => TextPdf.Create(text, p);
        Action<string> Pic(string demoFolder) => p =>
        {
            var from = DemoPictures(demoFolder).FirstOrDefault();
            if (from != null) File.Copy(from, p); else File.WriteAllBytes(p, BlankPicture());
        };
        Action<string> Plain(string text) => p => File.WriteAllText(p, text);
        Put("recipe", "Documents", "Grandma's lasagna recipe.pdf", Pdf("Grandma's lasagna\n\nLasagna noodles, ricotta, mozzarella, parmesan, tomato sauce, minced beef.\nLayer, bake 45 minutes at 190 °C."));
        Put("budget", "Documents", "Family budget.xlsx", Plain("budget"));
        Put("speech", "Documents", "Wedding speech.docx", Plain("speech"));
        Put("manual", "Documents", "Dishwasher manual.pdf", Pdf("Dishwasher manual\n\nLoading, programmes, cleaning the filter."));
        Put("tax", "Documents", "Tax return.pdf", Pdf("Tax return\n\nIncome, deductions, refund."));
        Put("lasagnaPic", "Pictures", "Lasagna night.jpg", Pic("lasagna-night"));
        Put("lakePic", "Pictures", "Lake at sunset.jpg", Pic("fishing-trip"));
        Put("soccerPic", "Pictures", "Soccer final.jpg", Pic("cabin-build"));
        Put("song", "Music", "Summer song.mp3", Plain(""));
        Put("video", "Videos", "Birthday party.mp4", Plain(""));
        Put("receipt", "Downloads", "Grocery receipt.pdf", Pdf("Grocery receipt\n\nLasagna noodles 2.49\nRicotta 3.10\nTomatoes 1.80\nTotal 7.39"));
        Directory.CreateDirectory(Path.Combine(demo, "My Passport"));
        return files;
    }

    /// <summary>A blank 640×480 picture (missing art).</summary>
    static byte[] BlankPicture()
    {
        var bmp = System.Windows.Media.Imaging.BitmapSource.Create(640, 480, 96, 96, PixelFormats.Gray8, null, Enumerable.Repeat((byte)0xE8, 640 * 480).ToArray(), 640);
        var enc = new System.Windows.Media.Imaging.JpegBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }
}

// The capture kinds the CAPTURE menu, the gutter chips and the ring start (RunCaptureKind).
public partial class MainWindow
{
    /// <summary>Program: click a window and it is photographed with its address or file.
    /// File: the finder (<see cref="GrabFilesAsync"/>) — click files in Explorer or on the desktop.</summary>
    private async Task PointGrab(string kind)
    {
        if (kind == "file") { await GrabFilesAsync(); return; }
        const string what = "PROGRAM";
        var step = StepAsideForCapture(what);
        try
        {
            var tag = new CursorTag("Click the Program ", "you want Captured", "right-click cancels");
            tag.Show();
            int x, y;
            try { (x, y) = await GlobalMouseHook.NextClickAsync(OverHideCorner); }
            finally { tag.Close(); }
            if (x == int.MinValue) { Status.Text = "Program capture cancelled."; return; }
            await Task.Delay(80);
            var root = Interop.RootWindowFromPoint(x, y);
            if (root != IntPtr.Zero && Interop.GetWindowPid(root) == _ourPid) root = Interop.TopOtherAppWindowAt(x, y);
            if (root == IntPtr.Zero) { Status.Text = "Nothing there to capture."; return; }
            _lastClipScreenPx = Interop.MonitorBoundsAt(x, y, false);
            long chain = ActiveDropChainId();
            // The program's window is photographed as it stands.
            Interop.ForceForeground(root);
            await Task.Delay(250);
            var cur = Interop.Describe(root);
            var block = cur == null ? null : _capture.CaptureForeground(chain, cur, null);
            if (block == null) { Status.Text = "Couldn't photograph that window."; return; }
            CaptureSound.Play();
            Reload(false);
            Status.Text = $"✓ {cur!.WindowTitle} → \"{_store.GetChain(chain)?.Title ?? "chain"}\"";
            IndexOcrInBackground(block);
            ResolveTargetInBackground(block);
        }
        catch (Exception ex) { Log.Write($"PointGrab {kind}: " + ex.Message); }
        finally { AfterCaptureStep(step, what); }
    }

    static readonly Regex EmailAddress = new(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}");

    /// <summary>Click on an e-mail address anywhere on screen: the text around the click is read
    /// and the address kept as a note block (and copied).</summary>
    private async Task GrabEmailAddressAsync()
    {
        var step = StepAsideForCapture("ADDRESS");
        try
        {
            var tag = new CursorTag("Click the Address ", "you want Kept", "right-click cancels");
            tag.Show();
            int x, y;
            try { (x, y) = await GlobalMouseHook.NextClickAsync(OverHideCorner); }
            finally { tag.Close(); }
            if (x == int.MinValue) { Status.Text = "Address grab cancelled."; return; }
            await Task.Delay(80);
            var area = System.Drawing.Rectangle.Intersect(new System.Drawing.Rectangle(x - 320, y - 40, 640, 80), Interop.MonitorBoundsAt(x, y, false));
            using var bmp = Interop.CaptureBounds(area);
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            var (text, _) = await OcrService.ReadBytesAsync(ms.ToArray(), 0);
            // The address nearest the click's column wins when the strip holds several.
            var addr = EmailAddress.Matches(text ?? "").Select(m => m.Value.TrimEnd('.')).FirstOrDefault();
            if (addr == null) { Status.Text = "📇 No e-mail address there — click right on it."; return; }
            try { Clipboard.SetText(addr); } catch { }
            var id = SaveIdeaNote(addr, "📇");
            Status.Text = id > 0 ? $"📇 {addr} kept (and copied)." : $"📇 {addr} copied.";
            Log.Write($"[grab] address {addr} → block {id}");
        }
        catch (Exception ex) { Log.Write("GrabEmailAddress: " + ex.Message); }
        finally { AfterCaptureStep(step, "ADDRESS"); }
    }

    /// <summary>Interval: a shot every secs seconds into the chain being built, until ⏹.</summary>
    private void StartIntervalShots(int secs)
    {
        secs = Math.Max(1, secs);
        _store.SetSetting("orbIntervalSecs", secs.ToString());
        CaptureIntervalBox.Text = secs.ToString();   // ApplyCaptureInterval times the shots from the box, in seconds
        CaptureIntervalUnit.SelectedIndex = 0;
        _autoCapture = true;
        _store.SetSetting("autoCapture", "1");
        if (_chains.Count > 0) _chains[0].IsRecording = true;
        ApplyCaptureInterval();
        UpdateRecordButton();
        SetGutterStop(true);
        Status.Text = $"⏺ A shot every {secs} s into \"{_store.GetChain(ActiveDropChainId())?.Title ?? "chain"}\" — ⏹ Stop ends it.";
        Log.Write($"[capture] interval shots every {secs} s");
    }

    /// <summary>Site watching: every website opened from now on is captured with its link, until ⏹.</summary>
    private void StartSiteWatch()
    {
        _siteWatchChainId = ActiveDropChainId();
        _siteSeen.Clear();
        _sitePendingUrl = null;
        _siteWatch = true;
        _store.SetSetting("siteWatch:used", "1");   // the usage check-in's siteWatch flag
        UpdateRecordButton();
        SetGutterStop(true);
        Status.Text = $"🌐 Site watching — each site you open lands in \"{_store.GetChain(_siteWatchChainId)?.Title ?? "chain"}\". ⏹ Stop ends it.";
        Log.Write("SiteWatch: ON");
        var watch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        watch.Tick += async (_, _) =>
        {
            if (!_siteWatch) { watch.Stop(); return; }
            try { await SiteWatchTick(); } catch (Exception ex) { Log.Write("SiteWatch: " + ex.Message); }
        };
        watch.Start();
    }

    bool _siteWatchBusy;

    /// <summary>One look at the browser in front: a site not yet kept is photographed (page only,
    /// when its rect is known) with its link, once its address has held still for one tick.</summary>
    async Task SiteWatchTick()
    {
        if (_siteWatchBusy) return;
        var cur = Interop.GetForeground();
        if (cur == null || Interop.GetWindowPid(cur.Hwnd) == _ourPid || !UrlGrabber.IsBrowser(cur.ProcessName)) return;
        _siteWatchBusy = true;
        try
        {
            var url = await Task.Run(() => UrlOf(cur));
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var u) || !u.Scheme.StartsWith("http")) return;
            var host = u.Host.Replace("www.", "");
            if (_siteSeen.Contains(host)) return;
            // The address must be the same on two ticks running, so a page still loading isn't kept.
            if (_sitePendingUrl != url) { _sitePendingUrl = url; return; }
            _sitePendingUrl = null;
            var pageRect = await Task.Run(() => PageRectFor(cur, Interop.GetRect(cur.Hwnd)));
            var block = _capture.CaptureForeground(_siteWatchChainId, cur, pageRect);
            if (block == null) return;
            _store.UpdateTarget(block.Id, url);
            block.Target = url;
            _store.UpdateOcr(block.Id, (block.OcrText + " " + url).Trim());
            _siteSeen.Add(host);
            CaptureSound.Play();
            Reload(false);
            Status.Text = $"🌐 {host} kept — {_siteSeen.Count} site(s) so far. ⏹ Stop ends watching.";
            Log.Write($"SiteWatch: {url} → block {block.Id}");
            IndexOcrInBackground(block);
        }
        finally { _siteWatchBusy = false; }
    }

    /// <summary>Video: records a screen (asked when there are several) with its sound until ⏹;
    /// StopOngoingCapture saves it into the chain.</summary>
    private void StartScreenRecording()
    {
        if (_screenRec != null) { StopOngoingCapture(); return; }
        if (!VideoKit.Available) { Status.Text = "🎥 Screen recording needs ffmpeg — it isn't on this PC."; return; }
        var mons = Interop.AllMonitors();
        var here = Interop.MonitorBoundsFor(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        System.Drawing.Rectangle r = mons.Count > 0 ? mons[0].Item1 : here;
        if (mons.Count > 1)
        {
            var pick = new ScreenPickDialog(mons.Select(m => (m.Item1, m.Item2)).ToList(), here);
            pick.ShowDialog();
            if (pick.Picked is not { } picked) { Status.Text = "🎥 Recording cancelled."; return; }
            r = picked;
        }
        var dir = Path.Combine(Path.GetTempPath(), "zalvemex-rec-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "screen.mp4");
        var psi = new System.Diagnostics.ProcessStartInfo(VideoKit.FfmpegPath,
            $"-y -f gdigrab -framerate 30 -offset_x {r.X} -offset_y {r.Y} -video_size {r.Width}x{r.Height} -draw_mouse 1 -i desktop " +
            $"-vf \"scale=trunc(iw/2)*2:trunc(ih/2)*2\" -c:v libx264 -preset veryfast -pix_fmt yuv420p \"{file}\"")
        { UseShellExecute = false, RedirectStandardInput = true, CreateNoWindow = true };
        try
        {
            _screenRec = System.Diagnostics.Process.Start(psi);
            _screenRecFile = file;
            _audioTap = new AudioTap();
            _audioTap.Start(dir);
            _recBorder = new RecordBorder(r);
            _recBorder.Show();
            // The on-screen ⏹ STOP (never in the take) and what was playing when the recording began.
            _recStop = new StopOverlay(r, 0, null);
            _recStop.StopRequested += StopOngoingCapture;
            _recStop.Show();
            _ = Task.Run(ProtectedStreamInView).ContinueWith(t => Dispatcher.BeginInvoke(() => { if (_screenRec != null && t.IsCompletedSuccessfully) _recWatching = t.Result; }));
            UpdateRecordButton();
            SetGutterStop(true);
            Status.Text = "🎥 Recording the screen with its sound — ⏹ Stop saves it into the chain.";
            Log.Write($"[rec] recording {r.Width}x{r.Height} at {r.X},{r.Y} → {file}");
        }
        catch (Exception ex) { Log.Write("[rec] start: " + ex.Message); Status.Text = "🎥 The recording couldn't start."; }
    }

    /// <summary>ZalveMex Capture: the badge rides the pointer; right-click anywhere for the ring
    /// of capture kinds (the right-click claim is installed on the badge's own thread).</summary>
    private void StartZalveMexCapture()
    {
        if (_llBadge != null) { StopZalveMexCapture("pointer chip"); return; }
        _llBadge = ZalveMexBadge.Spawn(false, hwnd => RightClickClaim.Install(hwnd, (x, y) => Dispatcher.BeginInvoke(() => OpenZalveMexRing(x, y))));
        SystemCursorSkin.Apply();
        _llBadge.Says("ZalveMex Capture", " — right-click anywhere for the ring");
        UpdateRecordButton();
        Status.Text = "🎯 ZalveMex Capture is riding your pointer — right-click anywhere for the ring.";
        Log.Write("[badge] ZalveMex Capture on");
    }

    ZalveMexRing? _llRing;

    void OpenZalveMexRing(int x, int y)
    {
        if (_llBadge == null || _llCapturing) return;
        _llRing?.Dismiss();
        _llBadge.Freeze(true);
        var set = _store.GetSetting("ring:lastKind") ?? "screen";
        _llRing = new ZalveMexRing(x, y, set,
            kind => { _llRing = null; _llBadge?.Freeze(false); _store.SetSetting("ring:lastKind", kind); _ = RingCaptureAsync(x, y, kind); },
            () => { _llRing = null; _llBadge?.Freeze(false); },
            () => { _llRing = null; StopZalveMexCapture("ring → Exit"); });
        _llRing.Show();
    }
}

public partial class MainWindow
{
}

public partial class MainWindow
{
    /// <summary>🗑 on a Librarian suggestion: it leaves the page and is never suggested again;
    /// the blocks are untouched. Undo brings it back.</summary>
    void DismissSuggestion(ChainSuggestion s, FrameworkElement card)
    {
        _libSuggestions.Remove(s);
        _libCards.Remove(s.Key);
        var no = DismissedKeys(); no.Add(s.Key);
        _store.SetSetting(LibNoKey, string.Join(",", no));
        _store.SetSetting(LibCacheKey, System.Text.Json.JsonSerializer.Serialize(_libSuggestions));
        Log.Write($"[librarian] dismissed \"{s.Name}\" ({s.BlockIds.Count} blocks) — won't be suggested again");
        RetireSuggestionRow(s, card, () =>
        {
            PaintSuggestBar();
            if (_libSuggestions.Count == 0) PaintLibrarianPage();
        });
        Status.Text = $"📚 “{Squash(s.Name, 40)}” won't be suggested again — your blocks are untouched.";
        ShowUndoFor($"“{Squash(s.Name, 22)}” dismissed", () =>
        {
            var back = DismissedKeys(); back.Remove(s.Key);
            _store.SetSetting(LibNoKey, string.Join(",", back));
            if (!_libSuggestions.Any(x => x.Key == s.Key)) _libSuggestions.Add(s);
            _store.SetSetting(LibCacheKey, System.Text.Json.JsonSerializer.Serialize(_libSuggestions));
            PaintSuggestBar();
            PaintLibrarianPage();
        });
    }

    /// <summary>The bullseye's hover menu opens under the CAPTURE head: its tiles are built fresh
    /// (Pro can change) and fly in one after another.</summary>
    void OpenCaptureMenu()
    {
        _captureMenuOverBtn = true;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        if (!CaptureMenu.IsOpen)
        {
            CaptureMenuList.Children.Clear();
            _captureTiles.Clear();
            BuildCaptureMenuRows();
            CaptureMenu.PlacementTarget = CaptureHeadBtn;
            CaptureMenu.Placement = PlacementMode.Bottom;
            CaptureMenu.IsOpen = true;
            for (int i = 0; i < _captureTiles.Count; i++)
            {
                var tile = _captureTiles[i];
                var at = TimeSpan.FromMilliseconds(40 + i * 22);
                tile.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)) { BeginTime = at });
                if (tile.RenderTransform is TransformGroup g && g.Children.OfType<TranslateTransform>().FirstOrDefault() is { } slide)
                    slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(14, 0, TimeSpan.FromMilliseconds(220)) { BeginTime = at, EasingFunction = ease });
            }
            CaptureMenuRule.BeginAnimation(WidthProperty, new DoubleAnimation(0, 44, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
            PulseBullseye(true);
        }
        CaptureArrowSpin.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(180, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
        CaptureMenuCard.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(140)));
        CaptureMenuSlide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(160)) { EasingFunction = ease });
    }

    /// <summary>The capture launcher: hovering the CAPTURE head opens the bullseye menu, leaving
    /// head and card closes it; the gutter's chips are built.</summary>
    void WireCaptureLauncher()
    {
        CaptureHeadBtn.MouseEnter += (_, _) => OpenCaptureMenu();
        CaptureHeadBtn.MouseLeave += (_, _) =>
        {
            _captureMenuOverBtn = false;
            // A short grace lets the pointer travel from the head onto the card.
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
            t.Tick += (_, _) => { t.Stop(); if (!_captureMenuOverBtn && !_captureMenuOverCard) CloseCaptureMenu(); };
            t.Start();
        };
        CaptureHeadBtn.MouseLeftButtonUp += (_, e) => { e.Handled = true; if (CaptureMenu.IsOpen) CloseCaptureMenu(); else OpenCaptureMenu(); };
        BuildCaptureGutter();
    }

    /// <summary>What starts once the window is built (the constructor calls this after
    /// InitializeComponent): the lane arrows, the chain chooser's chip, the cleared second lane's
    /// drop and the peek's redraws, the capture launcher, the Librarian's first run and beacon,
    /// the music filer, the one-time repairs and the first-run demo chains.</summary>
    void StartWindowParts()
    {
        WireLaneArrows();
        WireChainPick();
        ActiveHost.LayoutUpdated += (_, _) => SlotChainPickIfDetached();
        WireClearedStageDrop();
        // Sub-chain rails scrolling sideways move the peek's line with them.
        ActiveHost.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, e) => SubChainScroll_Changed(e.OriginalSource, e)));
        WireCaptureLauncher();
        ScheduleLibrarian();
        StartLibBeacon();
        ScheduleMusicFiler();
        RenameMusicRegistries();
        RebaseAfterRestoreIfNeeded();
        SeedDemoChainsOnce();
        // Disk tiles that came with no picture get one drawn from the file.
        BlockVM.DiskPreview = DiskPreviewAsync;
    }
}

public partial class MainWindow
{
    /// <summary>The music face's volume slider moved: the player (and a music video) follow, the
    /// glyph and percentage repaint, the level is kept; a level above mute is remembered for unmute.</summary>
    void MusicVolumeChanged(double v, TextBlock volGlyph, TextBlock volPct, ref double lastVol)
    {
        if (_music is not null) _music.Volume = v;
        MvVolume(v);
        volPct.Text = $"{(int)(v * 100)}";
        volGlyph.Text = v <= 0.001 ? "🔇" : v < 0.45 ? "🔉" : "🔊";
        if (v > 0.001) lastVol = v;
        try { _store.SetSetting("musicVolume", v.ToString("0.##")); } catch { }
    }
}

public partial class MainWindow
{
    /// <summary>The live picture librarian: pictures the picture pass has just looked at are read
    /// (LibRead), filed onto their shelf (LibFile), logged for the replay and handed to the open
    /// card; the tab counts what you haven't seen. Runs on the picture worker's thread.</summary>
    void LibLiveSee(IReadOnlyCollection<long> ids)
    {
        var clip = _clip;
        if (ids.Count == 0 || clip == null) return;
        var labels = LibLabelVectors(clip);
        if (labels == null) return;
        _libLiveWorking = true;
        Dispatcher.BeginInvoke(PaintLibTab);
        int read = 0;
        try
        {
            foreach (var b in BgStore.Use(s => s.GetBlocksByIds(ids.ToList())))
            {
                LibThought t;
                try { t = LibRead(b, labels); }
                catch (Exception ex) { Log.Write($"[librarian-live] block {b.Id}: " + ex.Message); continue; }
                if (t == null) continue;
                LibFile(t);
                try { BgStore.Use(s => s.AddLibLog(JsonSerializer.Serialize(t), LibEmbedBudget)); } catch { }
                if (_libFeedLive) _libLiveQueue.Enqueue(t);
                else _libUnseen++;
                read++;
            }
        }
        finally
        {
            _libLiveWorking = false;
            if (read > 0) Log.Write($"[librarian-live] {read} picture(s) read");
            Dispatcher.BeginInvoke(PaintLibTab);
        }
    }
}
