using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Recall;

public partial class MainWindow
{
    // ------------------------------------------------------------------
    // THE BENCH — a playlist rail you USE like a chain rail. Dragging a
    // tile onto another sets the play order.
    // ------------------------------------------------------------------

    /// <summary>Move a dragged track in the playlist order. Dropped on the
    /// right half of a tile it lands after that tile, on the left half
    /// before it; dropped off any tile it goes to the end.</summary>
    /// <returns>False only when the dragged block isn't a track of this
    /// playlist.</returns>
    private bool TryReorderBench(Block pl, long draggedId, DependencyObject dropTarget, DragEventArgs at = null)
    {
        // Returns false only here, when the dragged id isn't in the playlist; every later early
        // exit returns true so the drop counts as handled.
        List<long> order = PlaylistTrackIds(pl.Id);
        int from = order.IndexOf(draggedId);
        if (from < 0) return false;

        FrameworkElement tile = FindTile(dropTarget);
        var onto = tile?.Tag as BlockVM;
        // Dropping a tile on itself is a handled no-op, so nothing is written or reloaded.
        if (onto != null && onto.Source.Id == draggedId) return true;
        // Without drag event args, or off any tile, the drop always counts as the left half, so it
        // lands before the tile.
        bool after = tile != null && at != null && at.GetPosition(tile).X > tile.ActualWidth / 2;

        // The dragged id is removed before the target index is looked up, so indexes count from
        // the shortened list. Example: [A,B,C,D], A dragged onto the right half of C gives [B,C,D]
        // with C at 1, so to = 2 and the result is [B,C,A,D].
        order.RemoveAt(from);
        int ontoIndex = onto == null ? -1 : order.IndexOf(onto.Source.Id);
        // The target tile isn't a track of this playlist, so the order is left untouched.
        if (onto != null && ontoIndex < 0) return true;

        // With no target tile the track goes to the end; order.Count is the end slot because the
        // dragged id is already removed.
        int to = onto == null ? order.Count : ontoIndex + (after ? 1 : 0);
        to = Math.Clamp(to, 0, order.Count);
        // Same slot as before, for example B dropped on the left half of C in [A,B,C]: nothing
        // changes, so nothing is stored or logged.
        if (to == from) return true;

        order.Insert(to, draggedId);
        // Slots are logged 1-based.
        Log.Write($"[bench] reorder \"{Trunc(pl.Title, 40)}\": track {draggedId} slot {from + 1} → {to + 1}");
        WritePlaylistOrder(pl, order);
        BenchSay("🎛 Reordered — ",
                 "\"" + Trunc(_store.GetBlock(draggedId)?.Title ?? "that track", 40) + "\" moved.");
        // Reload runs after the write, so the rebuilt view reads the new order from the store.
        Reload(false);
        return true;
    }

    /// <summary>Store the new order in the playlist's "@tracks=" line, settle
    /// its title to the base title, flag it for the phone when it was pushed
    /// there, and bring the mounted copy and the list tiles up to date.</summary>
    private void WritePlaylistOrder(Block pl, List<long> ids)
    {
        // Only the "@tracks=" meta line is rewritten, as comma-separated ids.
        MetaUpsertLine(pl.Id, "@tracks=", string.Join(",", ids));
        string baseTitle = PlaylistBaseTitle(pl.Title);
        // The store and the in-memory block are both set to the base title, so the two agree.
        if (baseTitle != pl.Title)
        {
            _store.UpdateTitle(pl.Id, baseTitle);
            pl.Title = baseTitle;
        }
        // Only a playlist that has a push stamp is flagged for the phone; one never pushed stays
        // unflagged.
        if (PhonePushStamp(pl.Id) > 0)
            MarkForPhone(pl.Id);
        // The mounted copy is synced before the list tiles are refreshed.
        SyncMountedPlaylistOrder(pl.Id);
        RefreshListTiles(pl.Id);
    }

    /// <summary>The chains holding audio, hoisted to the top of the rail;
    /// an empty set when the store can't say.</summary>
    private HashSet<long> ChainsHoldingAudio()
    {
        try
        {
            HashSet<long> ids = _store.ChainsWithAudio();
            Log.Write($"[music] {ids.Count} chain(s) holding audio hoisted to the top of the rail");
            return ids;
        }
        catch (Exception ex)
        {
            // A store failure is only logged; callers get an empty set and nothing is hoisted.
            Log.Write("audio rail: " + ex.Message);
            return new HashSet<long>();
        }
    }

    /// <summary>The categories a bench of this kind shows; null = all.</summary>
    private static string[] BenchFilterFor(string kind) => kind switch
    {
        "movie" => new[] { "Videos", "Chains" },
        "any" => null,
        _ => new[] { "Audio", "Chains" },
    };

    /// <summary>Filter the active chain rail (or the first one) to the given
    /// categories, remembering it so the filter can be released later.</summary>
    private void ApplyBenchFilter(string[] categories)
    {
        ChainVM vm = _chains.FirstOrDefault(c => c.IsActive) ?? _chains.FirstOrDefault();
        if (vm == null) return;
        vm.SetOnlyFilter(categories);
        // Only a real chain with a non-null filter is remembered; clearing or an unsaved rail (id
        // 0) isn't tracked.
        if (categories != null && vm.ChainId > 0)
            _benchFiltered.Add(vm.ChainId);
    }

    /// <summary>Lift every filter a bench put on a rail; a chain that is no
    /// longer open has its persisted filter forgotten instead.</summary>
    private void ReleaseBenchFilters()
    {
        foreach (long id in _benchFiltered)
        {
            ChainVM open = _chains.FirstOrDefault(c => c.ChainId == id);
            if (open != null) open.SetOnlyFilter(null);
            else ChainVM.ForgetPersistedFilter(id);
        }
        _benchFiltered.Clear();
        // The active rail (or the first) is cleared as well, even if no id was recorded for it.
        ChainVM vm = _chains.FirstOrDefault(c => c.IsActive) ?? _chains.FirstOrDefault();
        vm?.SetOnlyFilter(null);
    }

    // ------------------------------------------------------------------
    // THE SECOND STAGE — a chain rail below the main one.
    // ------------------------------------------------------------------

    /// <summary>Show a chain on the second stage. When the stage is already
    /// up it is swapped in place with a short dip; otherwise it slides open
    /// behind a sweeping seam and its close and pin chips fade in last.</summary>
    private void RevealSecondStage(ChainVM vm)
    {
        PaintReminderDues(vm.Blocks, null);

        // All three checks must pass to count as up; a stage still folding or fading falls through
        // to the full slide-open.
        bool alreadyUp = SecondChainWrap.Visibility == Visibility.Visible
                         && SecondFrame.Opacity > 0.5
                         && SecondFrame.MaxHeight > 100;
        if (alreadyUp)
        {
            // Clears any running height animation so the plain 360 value takes effect; otherwise
            // the animated value would win.
            SecondFrame.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
            SecondFrame.MaxHeight = 360;
            var dip = new DoubleAnimation(1, 0.35, TimeSpan.FromMilliseconds(130)) { AutoReverse = true };
            // Reasserts full opacity after the dip, since the finished animation keeps holding its
            // last value.
            dip.Completed += (_, _) => SecondFrame.Opacity = 1;
            // Content is swapped while the dip starts, so the change shows at the dim point.
            SecondHost.Content = vm;
            SecondFrame.BeginAnimation(UIElement.OpacityProperty, dip);

            SecondSeam.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(100)));
            // The seam sweeps at least 900 px, or the full width of ActiveBox when that is wider.
            double sweepTo = Math.Max(900, ActiveBox.ActualWidth);
            SecondSeamT.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(-280, sweepTo, TimeSpan.FromMilliseconds(460))
                { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut } });
            // Compose queues the fade-out after the fade-in instead of replacing it; BeginTime 460
            // matches the sweep length.
            SecondSeam.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(260)) { BeginTime = TimeSpan.FromMilliseconds(460) },
                HandoffBehavior.Compose);
            Log.Write("[second] stage swapped in place (\"" + vm.Name + "\")");
            return;
        }

        ShowReopenChip(false);
        SecondHost.Content = vm;
        SecondChainWrap.Visibility = Visibility.Visible;

        SecondSeam.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120)));
        double seamTo = Math.Max(900, ActiveBox.ActualWidth);
        SecondSeamT.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(-280, seamTo, TimeSpan.FromMilliseconds(520))
            { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut } });
        // The fade-out starts at 520 ms, when the 520 ms sweep ends.
        SecondSeam.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(300)) { BeginTime = TimeSpan.FromMilliseconds(520) },
            HandoffBehavior.Compose);

        // Height opens from 0 to 360 between 180 and 880 ms; opacity and slide start at 430 ms,
        // partway through.
        SecondFrame.BeginAnimation(FrameworkElement.MaxHeightProperty,
            new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(700))
            {
                BeginTime = TimeSpan.FromMilliseconds(180),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
            });
        SecondFrame.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(320)) { BeginTime = TimeSpan.FromMilliseconds(430) });
        SecondSlideT.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(16, 0, TimeSpan.FromMilliseconds(420))
            {
                BeginTime = TimeSpan.FromMilliseconds(430),
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.45 },
            });

        // The chips fade in at 820 ms, near the end of the open.
        SecondCloseBtn.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)) { BeginTime = TimeSpan.FromMilliseconds(820) });
        SecondPinBtn.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)) { BeginTime = TimeSpan.FromMilliseconds(820) });
        ShowStageNav(true);
        Log.Write("[second] stage revealed (\"" + vm.Name + "\")");
    }

    /// <summary>Fold the second stage away, remembering what it held so the
    /// reopen chip can bring it back. A pinned stage only pulses its pin
    /// unless <paramref name="force"/> is set; an unsaved draft may veto.</summary>
    public void CloseSecondChain(bool force = false)
    {
        // Nothing to do when the stage is neither open nor visible.
        if (!SecondChainOpen && SecondChainWrap.Visibility != Visibility.Visible) return;
        if (_secondPinned && !force)
        {
            PulsePin();
            return;
        }
        // Runs before any state is touched, so a vetoed close leaves everything as it was.
        if (!ConfirmLeaveDraft(0L, out _)) return;

        // Bumping the generation lets show work started earlier see it is stale.
        _showGen++;
        ClearShowProps();
        _stageVeiled = false;
        DiscardUnnamedPlaylist();
        ClearTwins();
        _stageHeightLock = 0;
        SecondFrame.MinHeight = 0;

        // The chain id wins over the playlist id for the log and the check.
        long wasId = _secondChainId > 0 ? _secondChainId : _secondPlaylistId;
        if (wasId > 0)
        {
            _tuckedChainId = _secondChainId;
            _tuckedPlaylistId = _secondPlaylistId;
            _tuckedFocusId = _secondFocusId;
            Chain chain = _secondChainId > 0 ? _store.GetChain(_secondChainId) : null;
            if (chain != null)
                _tuckedName = ChainDisplayName(chain.Title);
            else
                _tuckedName = SecondHost.Content is ChainVM shown ? ChainDisplayName(shown.Name) : "";
        }
        else
        {
            _tuckedChainId = 0;
            _tuckedPlaylistId = 0;
            _tuckedFocusId = 0;
            _tuckedName = "";
            ShowReopenChip(false);
        }

        // Bench filters and the audio-only rail belong to a playlist bench, so they are released
        // only when one was shown.
        if (_secondPlaylistId > 0)
        {
            ReleaseBenchFilters();
            if (_railAudioOnly != null)
            {
                _railAudioOnly = null;
                BuildTopicBar();
            }
        }
        _secondChainId = 0;
        _secondPlaylistId = 0;
        StageEmptyPanel.Visibility = Visibility.Collapsed;
        LabelStageClear();
        SlotStageHead();

        // Fades start from the current opacity, so a close partway through an open doesn't jump.
        SecondCloseBtn.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(SecondCloseBtn.Opacity, 0, TimeSpan.FromMilliseconds(120)));
        SecondPinBtn.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(SecondPinBtn.Opacity, 0, TimeSpan.FromMilliseconds(120)));
        ShowStageNav(false);
        _secondPinned = false;
        SecondPinBtn.IsChecked = false;

        SecondFrame.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(SecondFrame.Opacity, 0, TimeSpan.FromMilliseconds(220)));
        // Folds from the height actually shown rather than from 360.
        var fold = new DoubleAnimation(SecondFrame.ActualHeight, 0, TimeSpan.FromMilliseconds(380))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
        };
        fold.Completed += (_, _) =>
        {
            // A reopen during the fold must keep its content and visibility.
            if (SecondChainOpen) return;   // something reopened it meanwhile
            SecondChainWrap.Visibility = Visibility.Collapsed;
            SecondHost.Content = null;
            ShowReopenChip(true);
            // After the fold, the always-open rule may put the last stage chain straight back.
            EnsureSecondStage();
        };
        SecondFrame.BeginAnimation(FrameworkElement.MaxHeightProperty, fold);
        Log.Write($"[second] closed (was chain {wasId})");
    }

    private void CloseSecondChain_Click(object sender, RoutedEventArgs e)
    {
        CloseSecondChain(true);
    }

    private void SecondPin_Click(object sender, RoutedEventArgs e)
    {
        // A null IsChecked counts as unpinned.
        _secondPinned = SecondPinBtn.IsChecked.GetValueOrDefault();
        ShowUpperInstructions(_secondPinned ? "📌 Pinned — " : "📌 Unpinned — ",
            _secondPinned
                ? "the second chain stays open until you tuck it away."
                : "the second chain folds away again when something needs the room.",
            false);
        Log.Write("[second] pin " + (_secondPinned ? "ON" : "OFF"));
    }

    /// <summary>A quick swell of the pin chip, telling why the stage didn't fold.</summary>
    private void PulsePin()
    {
        // A fresh transform each time, so repeated pulses don't stack scales.
        var scale = new ScaleTransform(1, 1);
        // Centre origin makes the swell grow evenly around the chip's middle.
        SecondPinBtn.RenderTransformOrigin = new Point(0.5, 0.5);
        SecondPinBtn.RenderTransform = scale;
        var swell = new DoubleAnimation(1, 1.45, TimeSpan.FromMilliseconds(140))
        {
            AutoReverse = true,
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, swell);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, swell);
        ShowUpperInstructions("📌 The second chain is pinned — ", "click the pin to let it fold away.", false);
    }

    /// <summary>The clear button names the chain it would clear.</summary>
    private void LabelStageClear()
    {
        try
        {
            Chain chain = _secondChainId > 0 ? _store.GetChain(_secondChainId) : null;
            string name = chain != null ? ChainDisplayName(chain.Title) : "";
            StageClearBtn.Content = name.Length == 0 ? "✕ CLEAR" : "✕ CLEAR " + name;
        }
        catch { }
    }

    /// <summary>The stage is always open: when nothing is on it (and the user
    /// didn't clear it, nor is a playlist waiting for its name) it takes the
    /// last stage chain.</summary>
    private void EnsureSecondStage()
    {
        // Guards against re-entry, since opening a chain can call back in here.
        if (_ensuringStage) return;
        if (_stageUserCleared) return;
        _ensuringStage = true;
        try
        {
            // Returns inside try, so the finally still resets the guard.
            if (SecondChainOpen || _namingPlaylistId > 0) return;
            long chainId = LastStageChainId();
            if (chainId > 0)
            {
                OpenSecondChain(chainId, 0L, false);
                _stageAutoAt = DateTime.Now;
                Log.Write($"[second] always-open: stage takes chain {chainId}");
            }
        }
        catch (Exception ex) { Log.Write("EnsureSecondStage: " + ex.Message); }
        finally { _ensuringStage = false; }
    }

    /// <summary>The reopen chip is kept hidden whichever way it is asked.</summary>
    private void ShowReopenChip(bool show)
    {
        // Whatever show asks for, a visible chip is hidden.
        if (SecondReopenBtn.Visibility == Visibility.Visible)
        {
            SecondReopenBtn.Opacity = 0;
            SecondReopenBtn.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Bring back what the stage held before it was tucked away —
    /// a playlist bench or a chain — else the last stage chain.</summary>
    private void ReopenSecondChain_Click(object sender, RoutedEventArgs e)
    {
        long chainId = _tuckedChainId;
        long playlistId = _tuckedPlaylistId;
        long focusId = _tuckedFocusId;
        // Tucked ids are cleared up front, so a second click falls back to the last stage chain;
        // the focus id is left as it was.
        _tuckedChainId = 0;
        _tuckedPlaylistId = 0;

        if (playlistId > 0)
        {
            Block pl = _store.GetBlock(playlistId);
            if (pl != null)
            {
                OpenPlaylistBench(pl);
                return;
            }
            // A tucked playlist that is gone doesn't fall back to a chain.
            Status.Text = "🎛 That chain isn't here anymore.";
            return;
        }
        if (chainId <= 0) chainId = LastStageChainId();
        if (chainId > 0)
        {
            OpenSecondChain(chainId, focusId, false);
            return;
        }
        Status.Text = "⛓⛓ Open a chain first — then this arrow keeps a second one below it.";
    }

    /// <summary>Rebuild the stage from the store. A bench is rebuilt with its
    /// kind's filter; a chain only replaces the shown one when its signature
    /// changed. The stage closes when what it showed is gone.</summary>
    private void RefreshSecondChain()
    {
        if (!SecondChainOpen) return;

        if (_secondPlaylistId > 0)
        {
            Block pl = _store.GetBlock(_secondPlaylistId);
            // The stage closes when the block is gone or is no longer a playlist.
            if (pl == null || pl.Proc != PlaylistProc)
            {
                CloseSecondChain(true);
                return;
            }
            string kind = PlaylistKind(pl.Id);
            SecondHost.Content = BuildBenchVM(pl, kind);
            ApplyBenchFilter(BenchFilterFor(kind));
            return;
        }

        RefreshDraftDirty();
        // A draft with a base takes its base chain's accent colour.
        long accentId = IsDraftChain(_secondChainId) && _draft.Base > 0 ? _draft.Base : _secondChainId;
        ChainVM vm = BuildChainVM(_secondChainId, ChainAccentHex(accentId), _secondFocusId);
        if (vm == null)
        {
            CloseSecondChain(true);
            return;
        }
        foreach (BlockVM b in vm.Blocks) b.OnSecondStage = true;
        vm.IsStage = true;
        ApplyOpenStageTiles(vm);
        PutDraftFrontFirst(vm);
        // A veiled stage keeps the chain but shows no blocks.
        if (_stageVeiled) vm.Blocks.Clear();
        PaintReminderDues(vm.Blocks, null);

        string sig = StageSignature(vm);
        // An unchanged signature for the same chain skips the swap, so the shown rail isn't
        // replaced.
        if (sig == _stageSig && SecondHost.Content is ChainVM shown && shown.ChainId == vm.ChainId)
            return;
        _stageSig = sig;
        SecondHost.Content = vm;
        ChainPlayFollows(vm);
    }

    /// <summary>The user cleared the stage: it stays open and empty, offering
    /// to bring back the chain that was on it.</summary>
    private void ShowClearedRail(long fromId, string fromName)
    {
        FreshOnStageChange(0L);
        _clearedFromId = fromId;
        // Set so that EnsureSecondStage won't refill the rail.
        _stageUserCleared = true;
        ClearTwins();
        ClearShowProps();
        _secondChainId = 0;
        _secondPlaylistId = 0;

        // A blank one-space name and empty block list give an empty rail that still renders as a
        // stage.
        ChainVM empty = ChainVM.CategoryChain(" ", "#7E57C2", new List<Block>(), 0L);
        empty.IsStage = true;
        SecondHost.Content = empty;
        // Null forces the next refresh to replace this rail.
        _stageSig = null;
        LabelStageClear();
        LabelBringBack(fromName);
        // Bring back is offered only when there was a chain to return to.
        StageBringBackBtn.Visibility = fromId > 0 ? Visibility.Visible : Visibility.Collapsed;
        StageEmptyPanel.Visibility = Visibility.Visible;
        Log.Write($"[stage] rail cleared — open and empty; \"Bring back {fromName}\" offered (chain {fromId})");
    }

    private void LabelBringBack(string name)
    {
        StageBringBackBtn.Content = "↩  Back";
        StageBringBackBtn.ToolTip = string.IsNullOrWhiteSpace(name)
            ? "Bring back the chain that was here"
            : "Bring back “" + name + "” — every block as it was";
    }

    private void StageBringBack_Click(object sender, RoutedEventArgs e)
    {
        // The chain must still be in the store.
        if (_clearedFromId > 0 && _store.GetChain(_clearedFromId) != null)
        {
            OpenSecondChain(_clearedFromId, 0L, false);
            return;
        }
        Status.Text = "That chain isn't here anymore — ⛓ Load a chain instead.";
    }

    private void StageLoadChain_Click(object sender, RoutedEventArgs e)
    {
        OpenChainPick(true);
    }

    /// <summary>What the stage shows, as one string: the chain and, per
    /// block, what a tile paints from.</summary>
    private static string StageSignature(ChainVM vm)
    {
        var sb = new StringBuilder(vm.Blocks.Count * 48);
        sb.Append(vm.ChainId).Append('|').Append(vm.Name).Append('|');
        foreach (BlockVM b in vm.Blocks)
        {
            // Only OCR text length goes in, keeping the string short; a same-length text change
            // won't count as a change.
            sb.Append(b.Source.Id).Append(':')
              .Append(b.Source.Title).Append(':')
              .Append(b.Source.ScreenshotPath).Append(':')
              .Append(b.Source.Target).Append(':')
              .Append(b.Source.OcrText?.Length ?? 0).Append(':')
              .Append(b.ReminderVis).Append(';');
        }
        return sb.ToString();
    }

    /// <summary>Tick every tickable block on a rail — or untick them all when
    /// all were ticked. The music tick stays muted while ticks are painted.</summary>
    private void SelectAllRail_Click(object sender, RoutedEventArgs e)
    {
        // Handled so the click doesn't reach the tile or rail underneath.
        e.Handled = true;
        if ((sender as FrameworkElement)?.Tag is not ChainVM vm) return;
        List<BlockVM> tickable = vm.Tickable();
        if (tickable.Count == 0) return;

        // If any tickable block is unticked, all get ticked; only a fully ticked rail is cleared.
        bool allTicked = tickable.All(b => b.IsSelected);
        var sw = Stopwatch.StartNew();
        // The flags are reset in finally, so a throwing setter can't leave them on.
        _musicTickMuted = true;
        _bulkTicking = true;
        try
        {
            foreach (BlockVM b in tickable) b.IsSelected = !allTicked;
        }
        finally
        {
            _musicTickMuted = false;
            _bulkTicking = false;
        }

        // The count and bars are updated once after the loop, covering both rails.
        BlockVM.SetSelectionCount(SelectedCountBothRails());
        UpdateSelectionBar();
        RefreshSelectAlls();
        bool onSecond = SecondHost.Content == vm;
        string rail = onSecond ? "2nd" : "1st";
        Log.Write($"[select] {(allTicked ? "cleared" : "all ticked")} — {tickable.Count} on the {rail} (\"{vm.Name}\") in {sw.ElapsedMilliseconds} ms");
        Status.Text = allTicked
            ? $"☐ Unticked all {tickable.Count} on the {rail} rail."
            : $"☑ All {tickable.Count} ticked on the {rail} rail — the Block Menu works on all of them.";
    }
}
