using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace Recall;

public partial class MainWindow : Window
{
    // "Suggested topics" — the page asks the model to sort the recent blocks into
    // named topics it finds, you fold each into a chain or let it go.

    // A half-size card row for one suggestion — its blocks laid out side by side in a
    // rail of their own, with a head line and a per-rail put-back button.
    private System.Windows.Controls.Border BuildRailShell(ChainSuggestion s, string name, SolidColorBrush accent,
        int delayMs)
    {
        // Every part of a rail is keyed by the suggestion's Key, not by its name:
        // two different suggestions can carry the same name.
        if (string.IsNullOrWhiteSpace(name)) name = s.Name;
        var items = new System.Collections.ObjectModel.ObservableCollection<BlockVM>();
        _railItems[s.Key] = items;
        _railNames[s.Key] = name;
        var head = new System.Windows.Controls.TextBlock
        {
            FontSize = 12.5,
            Foreground = Ui.Brush("#5A5A55"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        _railHeads[s.Key] = head;
        // Per-topic put-back button: when you've left blocks out of a suggestion, ↶ re-adds
        // them without clearing the page — refreshing the suggestion would drop the topic and
        // forget the left-out list anyway. Hidden until there's something to put back.
        var putBack = PillButton("", Ui.Brush("#FFF4E5"), Ui.Brush("#9A4A0B"));
        putBack.Margin = new Thickness(14, 0, 0, 0);
        putBack.ToolTip = "Return every block you left out of this suggestion";
        putBack.Click += (_, _) => LibRailPutBack(s);
        _railPutBacks[s.Key] = putBack;
        var bar = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6)
        };
        bar.Children.Add(head);
        bar.Children.Add(putBack);
        var itemsControl = new System.Windows.Controls.ItemsControl
        {
            ItemsSource = items,
            ItemTemplate = (System.Windows.DataTemplate)FindResource("BlockTemplate"),
            Margin = new Thickness(0, 8, 0, 0)
        };
        // The mini-card row is a HORIZONTAL StackPanel of template cards, wrapped in its own
        // ScrollViewer so the wheel scrolls THIS rail sideways only (never the page, never a
        // sibling rail).
        var rowTemplate = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.StackPanel));
        rowTemplate.SetValue(System.Windows.Controls.StackPanel.OrientationProperty,
            System.Windows.Controls.Orientation.Horizontal);
        itemsControl.ItemsPanel = new System.Windows.Controls.ItemsPanelTemplate(rowTemplate);
        var scroll = new System.Windows.Controls.ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = itemsControl
        };
        scroll.PanningMode = System.Windows.Controls.PanningMode.HorizontalOnly;
        scroll.PreviewMouseWheel += (_, e) =>
        {
            // WPF reports the wheel Delta in multiples of 120 per notch, so each notch moves the
            // rail 120 units sideways. Handled stops the page or a parent from also scrolling.
            scroll.ScrollToHorizontalOffset(scroll.HorizontalOffset - e.Delta);
            e.Handled = true;
        };
        var glow = accent.Color;
        var border = new System.Windows.Controls.Border
        {
            CornerRadius = new CornerRadius(14),
            Background = Ui.Brush("#F7F6F1"),
            BorderBrush = accent,
            BorderThickness = new Thickness(1.6),
            Padding = new Thickness(14, LaneArrowGap, 14, 8),
            Opacity = 0,
            SnapsToDevicePixels = true,
            // The rail takes its natural height — the head row + template cards is what's there
            // — but STRETCHES the full width of its column.
            VerticalAlignment = VerticalAlignment.Top,
            RenderTransform = new System.Windows.Media.TranslateTransform(14, 0),
            Child = new System.Windows.Controls.StackPanel { Children = { bar, scroll } },
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = glow, BlurRadius = 16, ShadowDepth = 0, Opacity = 0.22
            }
        };
        _railBorders[s.Key] = border;
        // Called before _railPutBacks would show a count. The button starts hidden unless LeftOut
        // already holds ids.
        PaintRailHead(s); // shows the placeholder count until populated
        // The shell only RESERVES the rail's place — an empty card fading and sliding in
        // after delayMs. Its blocks are added later (PopulateRail).
        var ease = new System.Windows.Media.Animation.CubicEase
            { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        var delay = System.TimeSpan.FromMilliseconds(delayMs);
        // Both animations share the same BeginTime, so the fade and the 14-unit slide start
        // together. Staggering delayMs across rails gives the cascading entrance.
        border.BeginAnimation(UIElement.OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, System.TimeSpan.FromMilliseconds(260))
                { BeginTime = delay });
        ((System.Windows.Media.TranslateTransform)border.RenderTransform).BeginAnimation(
            System.Windows.Media.TranslateTransform.XProperty,
            new System.Windows.Media.Animation.DoubleAnimation(14, 0, System.TimeSpan.FromMilliseconds(320))
                { BeginTime = delay, EasingFunction = ease });
        return border;
    }

    /// <summary>Hand a rail its (still-live) blocks, newest first. Runs once per rail;
    /// blocks the user threw away by the time we get here are skipped (IsTrashed).</summary>
    private void PopulateRail(ChainSuggestion s)
    {
        if (!_railItems.TryGetValue(s.Key, out var items)) return; // cleared since
        // The Add on the _railDone set acts as the once-only gate. ClearRail removes the key
        // again, so a rebuilt rail with the same Key populates afresh.
        if (!_railDone.Add(s.Key)) return; // already populated
        items.Clear();
        // Ids that are trashed, or for which GetBlock returns null, are dropped silently. Sorting
        // by CreatedUtc descending ignores the model's own order of BlockIds.
        foreach (var b in s.BlockIds.Where(id => !_store.IsTrashed(id)).Select(_store.GetBlock).Where(b => b != null)
                     .OrderByDescending(b => b.CreatedUtc))
        {
            var vm = new BlockVM(b) { OnSecondStage = true, SingleClickOpens = true, InLibPreview = true };
            items.Add(vm);
            // the rail's own suggestion Key (the model's names can repeat)
            _vmKey[vm] = s.Key;
        }

        PaintRailHead(s);
    }

    /// <summary>Populate the rails that haven't had their blocks yet, once the dispatcher
    /// gets to background work — so the page shows first and the blocks follow.</summary>
    private void PopulateRailsSoon()
    {
        // The pending keys are captured now, but each is re-checked when the dispatcher runs. A
        // rail cleared in between is skipped, and a suggestion no longer in _libSuggestions is
        // ignored.
        var keys = _libSuggestions.Select(x => x.Key).Where(k => !_railDone.Contains(k)).ToList();
        // Background priority lets layout and render of the shells run first, so the page appears
        // before the cards arrive.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            foreach (var key in keys)
            {
                if (!_railItems.ContainsKey(key)) continue;
                var sug = _libSuggestions.FirstOrDefault(x => x.Key == key);
                if (sug != null) PopulateRail(sug);
            }
        }), DispatcherPriority.Background);
    }

    /// <summary>Repaint a suggestion's head — its name and how many blocks would go in —
    /// and show the per-rail put-back button only when blocks were left out.</summary>
    private void PaintRailHead(ChainSuggestion s)
    {
        if (!_railHeads.TryGetValue(s.Key, out var head)) return;
        var name = _railNames.TryGetValue(s.Key, out var n) ? n : s.Name;
        head.Inlines.Clear();
        head.Inlines.Add(new System.Windows.Documents.Run("👁  " + name)
        {
            FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#2C2C2A")
        });

        head.Inlines.Add(new System.Windows.Documents.Run(
            $"   ·   {s.BlockIds.Count} block{(s.BlockIds.Count == 1 ? "" : "s")} would go in"));
        // The put-back button is shown only when LeftOut is non-empty. The label text is updated
        // even while hidden.
        if (_railPutBacks.TryGetValue(s.Key, out var pb))
        {
            pb.Content = $"↶  Put back {s.LeftOut.Count}";
            pb.Visibility = s.LeftOut.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>Re-add every block a suggestion had you leave out, straight back into its
    /// suggestion rail — the per-topic half of "Put back all", without doing a refresh
    /// (which would drop the topic and forget the left-out list).</summary>
    private void LibRailPutBack(ChainSuggestion s)
    {
        // Ids already back in BlockIds are skipped so a put-back never duplicates a block. LeftOut
        // is cleared whatever the result, so pressing twice returns nothing the second time.
        var back = s.LeftOut.Where(id => !s.BlockIds.Contains(id)).ToList();
        s.LeftOut.Clear();
        s.BlockIds.AddRange(back);
        if (_railItems.TryGetValue(s.Key, out var items))
            foreach (var b in back.Where(id => !_store.IsTrashed(id))
                         .Select(_store.GetBlock).Where(b => b != null))
            {
                var vm = new BlockVM(b) { OnSecondStage = true, SingleClickOpens = true, InLibPreview = true };
                items.Add(vm);
                // key by the suggestion being put back into (the model repeats names)
                _vmKey[vm] = s.Key;
            }

        // Recorded so the dev put-back targets the rail last touched.
        _libLastRailKey = s.Key;
        AfterLibRailChange(s);
        Status.Text = $"📚 {back.Count} block{(back.Count == 1 ? "" : "s")} back in \"{_railNames.GetValueOrDefault(s.Key, s.Name)}\".";
        Log.Write(
            $"[librarian] put back {back.Count} into \"{s.Name}\": {string.Join(",", back)}");
    }

    /// <summary>Dev control: marks the listed block ids as left out of a rail, so its
    /// ↶ Put back can return them. Targets the last rail you ↶-ed into, else the topmost.</summary>
    private string LibDevPutBack(string arg)
    {
        // Falls back to the topmost suggestion when the remembered key no longer exists.
        var t = _libSuggestions.FirstOrDefault(x => x.Key == _libLastRailKey)
            ?? _libSuggestions.FirstOrDefault();
        if (t == null) return "dev:libputback — no suggestions on the page.";
        var n = 0;
        foreach (var piece in arg.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            if (long.TryParse(piece, out var id) && !t.BlockIds.Contains(id) && !t.LeftOut.Contains(id))
            {
                t.LeftOut.Add(id);
                n++;
            }
        AfterLibRailChange(t);
        return $"📚 {n} block(s) ready to ↶ Put back into \"{t.Name}\".";
    }

    private void ClearRail(string key)
    {
        if (_railItems.TryGetValue(key, out var r))
        {
            // Each card's key entry must be dropped before the collection is cleared, otherwise
            // _vmKey keeps stale card-to-key links.
            foreach (var vm in r.ToList()) _vmKey.Remove(vm);
            r.Clear();
        }

        _railItems.Remove(key);
        _railBorders.Remove(key);
        _railHeads.Remove(key);
        _railPutBacks.Remove(key);
        _railNames.Remove(key);
        _rowByKey.Remove(key);
        _railDone.Remove(key);
    }

    private void ClearAllRails()
    {
        _railItems.Clear();
        _railBorders.Clear();
        _railHeads.Clear();
        _railPutBacks.Clear();
        _railNames.Clear();
        _rowByKey.Clear();
        _railDone.Clear();
        // Unlike ClearRail, this does not clear the individual collections. Cards still bound to
        // those collections keep them until the visuals go.
        _vmKey.Clear();
    }

    /// <summary>Drop one block from its suggestion: out of the suggestion.BlockIds, out of
    /// its rail, and parked in LeftOut so the ↶ per-rail put-back button can restore it.</summary>
    private void LibRailRemove(BlockVM vm)
    {
        var s = SugOf(vm);
        if (s == null || !_railItems.TryGetValue(s.Key, out var items)) return;
        var id = vm.Source.Id;
        var idIdx = s.BlockIds.IndexOf(id);
        var railIdx = items.IndexOf(vm);
        // A card whose id is no longer in BlockIds (already dropped elsewhere) is left alone. This
        // keeps LeftOut from gaining ids the suggestion no longer claims.
        if (idIdx < 0) return;

        HideHover();
        s.BlockIds.RemoveAt(idIdx);
        if (!s.LeftOut.Contains(id)) s.LeftOut.Add(id);
        if (railIdx >= 0)
        {
            items.RemoveAt(railIdx);
            _vmKey.Remove(vm);
        }

        _libLastRailKey = s.Key;
        AfterLibRailChange(s);
        Status.Text = $"📚 \"{Trunc(vm.Source.Title, 40)}\" left out of this suggestion — the block itself is untouched.";
        Log.Write($"[librarian] block {id} dropped from suggestion \"{s.Name}\"");
        ShowUndoFor($"Left out {Trunc(vm.Source.Title, 40)}", () =>
        {
            // Guards against a double undo, or a put-back that already restored this id. Without
            // it the id would appear twice in BlockIds.
            if (s.BlockIds.Contains(id)) return;
            s.LeftOut.Remove(id);
            // Clamped with Math.Min because the list may have shrunk since the removal, say from a
            // LibRailDrop. An index past the end would throw, so the block goes last instead.
            s.BlockIds.Insert(Math.Min(idIdx, s.BlockIds.Count), id);
            if (railIdx >= 0)
            {
                items.Insert(Math.Min(railIdx, items.Count), vm);
                _vmKey[vm] = s.Key;
            }

            AfterLibRailChange(s);
            Status.Text = $"📚 \"{Trunc(vm.Source.Title, 40)}\" is back in the suggestion.";
        });
    }

    /// <summary>The ticked rail cards backed by a saved block - the bulk-action selection.</summary>
    private List<BlockVM> LibTicked()
        => AllRailItems.Where(b => b.IsSelected && b.Source.Id > 0).ToList();

    /// <summary>Drop a SET of ticked rail cards - one Status line and one undo that puts
    /// them all back (reverse order keeps the insert indices true).</summary>
    private void LibRailRemoveMany(List<BlockVM> vms)
    {
        if (vms.Count == 0) return;
        HideHover();
        var put = vms.Select(v => (vm: v, s: SugOf(v)))
            .Where(x => x.s != null && _railItems.ContainsKey(x.s.Key))
            .Select(x => (x.vm, x.s, id: x.vm.Source.Id,
                idIdx: x.s!.BlockIds.IndexOf(x.vm.Source.Id),
                railIdx: _railItems[x.s.Key].IndexOf(x.vm)))
            .Where(x => x.idIdx >= 0)
            .OrderByDescending(x => x.idIdx)
            .ToList();
        if (put.Count == 0) return;
        foreach (var p in put)
        {
            p.s.BlockIds.Remove(p.id);
            if (!p.s.LeftOut.Contains(p.id)) p.s.LeftOut.Add(p.id);
            if (_railItems.TryGetValue(p.s.Key, out var items))
                items.Remove(p.vm);
            // Runs even when the rail was gone, so _vmKey never holds a card that is no longer
            // shown.
            _vmKey.Remove(p.vm);
            p.vm.IsSelected = false;
        }

        // Distinct ensures each touched suggestion repaints and re-caches once, not once per
        // block.
        foreach (var s in put.Select(x => x.s).Distinct())
            AfterLibRailChange(s);
        Status.Text = $"📚 {put.Count} block{(put.Count == 1 ? "" : "s")} left out of the suggestion" +
                      $"{(put.Select(x => x.s).Distinct().Count() == 1 ? "" : "s")} — the blocks themselves are untouched.";
        Log.Write(
            $"[librarian] {put.Count} ticked block(s) dropped: [{string.Join(",", put.Select(x => x.id))}]");
        ShowUndoFor($"Left out {put.Count} block{(put.Count == 1 ? "" : "s")}", () =>
        {
            // Re-insert in ascending original index, the reverse of the removal order. Each block
            // then lands where it sat before, as its lower neighbours are back first. Example:
            // blocks removed from index 4 then 1 come back to 1, then 4.
            foreach (var p in put.OrderBy(x => x.idIdx))
            {
                if (p.s.BlockIds.Contains(p.id)) continue;
                p.s.LeftOut.Remove(p.id);
                p.s.BlockIds.Insert(Math.Min(p.idIdx, p.s.BlockIds.Count), p.id);
                if (p.railIdx >= 0 && _railItems.TryGetValue(p.s.Key, out var items))
                {
                    items.Insert(Math.Min(p.railIdx, items.Count), p.vm);
                    _vmKey[p.vm] = p.s.Key;
                }
            }

            foreach (var s in put.Select(x => x.s).Distinct()) AfterLibRailChange(s);
            Status.Text = $"📚 {put.Count} block{(put.Count == 1 ? "" : "s")} back in the suggestion.";
        });
    }

    /// <summary>Pull the given blocks out of every suggestion — its BlockIds and its
    /// rail — so they don't linger on the page or come back with the cached snapshot.</summary>
    private void LibRailDrop(IReadOnlyCollection<long> ids)
    {
        if (ids.Count == 0) return;
        var set = new HashSet<long>(ids);
        foreach (var s in _libSuggestions.ToList())
        {
            var before = s.BlockIds.Count;
            // The cards are removed by id match rather than by reference. A block with more than
            // one card instance leaves every rail.
            s.BlockIds.RemoveAll(set.Contains);
            if (_railItems.TryGetValue(s.Key, out var items))
            {
                foreach (var v in items.Where(v => set.Contains(v.Source.Id)).ToList())
                {
                    items.Remove(v);
                    _vmKey.Remove(v);
                }
            }

            // Only suggestions that actually lost an id repaint and rewrite the cache.
            if (s.BlockIds.Count != before) AfterLibRailChange(s);
        }
    }

    // One place to refresh a suggestion's UI after its BlockIds changed — its rail head,
    // its badge count, and the cached snapshot — so every pull-out keeps the page honest.
    private void AfterLibRailChange(ChainSuggestion s)
    {
        if (_countLabels.TryGetValue(s.Key, out var lab))
            lab.Text = $"{s.BlockIds.Count} blocks";
        PaintRailHead(s);
        try
        {
            // The whole suggestion list is re-serialized on every change so the cached snapshot
            // matches what is on the page. A failed write is only logged, and the page stays as it
            // is.
            _store.SetSetting(LibCacheKey, JsonSerializer.Serialize(_libSuggestions));
        }
        catch (Exception e)
        {
            Log.Write("librarian cache: " + e.Message);
        }
    }

    /// <summary>A slow breathing scale and glow on one button - "press here next".
    /// Only one button pulses at a time; null stops the pulse.</summary>
    private void PulseCreate(System.Windows.Controls.Button b)
    {
        var prev = _pulsingCreate;
        // The previous button's scale animations are cleared and the scale is reset to 1. Without
        // this an old button keeps breathing next to the new one.
        if (prev != null && prev.RenderTransform is ScaleTransform pst)
        {
            pst.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            pst.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            pst.ScaleX = pst.ScaleY = 1;
            prev.Effect = null;
        }

        _pulsingCreate = b;
        if (b == null) return;
        b.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
        var st = new ScaleTransform(1, 1);
        b.RenderTransform = st;
        var anim = new System.Windows.Media.Animation.DoubleAnimation(1, 1.09, System.TimeSpan.FromMilliseconds(750))
        {
            AutoReverse = true,
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
            EasingFunction = new System.Windows.Media.Animation.SineEase
                { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
        };
        st.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        st.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
        b.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = ((System.Windows.Media.SolidColorBrush)b.Background).Color,
            BlurRadius = 18, ShadowDepth = 0, Opacity = 0.7
        };
    }

    // A chain title not yet taken: "name 2", "name 3", … else stamped with the time.
    private string UniqueChainTitle(string name)
    {
        // Tries suffixes from 2 to 99. If all are taken, the month-day-hour-minute stamp can still
        // collide within the same minute.
        for (int i = 2; i < 100; i++)
        {
            var title = $"{name} {i}";
            if (!_store.FindChainByTitle(title).HasValue) return title;
        }

        return $"{name} {DateTime.Now:MMdd-HHmm}";
    }

    // Keep a short history of accepted suggestions (newest first, at most 60 lines).
    private void RecordLibAccept(long chainId, string name, bool intoExisting, List<long> ids)
    {
        try
        {
            var lines = (_store.GetSetting("lib:accepts") ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .ToList();
            lines.Insert(0,
                $"{DateTime.Now:yyyy-MM-dd HH:mm}|{chainId}|{(intoExisting ? "existing" : "new")}|{string.Join(",", ids)}");
            // Newest first, so keeping the first 60 drops the oldest entries.
            _store.SetSetting("lib:accepts", string.Join("\n", lines.Take(60)));
        }
        catch (Exception e)
        {
            Log.Write("lib accept record: " + e.Message);
        }
    }

    // Take an accepted suggestion's blocks back out of its chain; a chain that was made
    // for it and is now empty goes too.
    private void UndoLibAccept(long chainId, string name, bool intoExisting, List<long> ids)
    {
        try
        {
            _store.RemoveBlocksFromChain(chainId, ids);
            var chainRemoved = false;
            // Only a chain created for this suggestion is deleted, and only if it ended up empty.
            // An existing chain is never deleted here, even when empty.
            if (!intoExisting && _store.GetChainOrder(chainId).Count == 0)
            {
                _store.DeleteChain(chainId);
                chainRemoved = true;
            }

            Log.Write(
                $"[librarian] UNDO accept \"{name}\" (chain {chainId}): {ids.Count} block(s) out{(chainRemoved ? ", chain removed" : "")}");
            RefreshChainIfShown(chainId);
            // The second-stage view is refreshed separately because it may show the same chain.
            if (_secondChainId == chainId) RefreshSecondChain();
            BuildTopicBar();
            Reload(false);
            Status.Text = chainRemoved
                ? $"↶ \"{name}\" undone — nothing was changed."
                : $"↶ Took the {ids.Count} block(s) back out of \"{name}\".";
        }
        catch (Exception e)
        {
            Log.Write("lib accept undo: " + e.Message);
        }
    }
}
