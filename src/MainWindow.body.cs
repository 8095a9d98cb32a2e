/*
 * Handles the main window's settings cards, chain drag-and-drop, rail pointer and one local API
 * call, all backed by the shared `_store` settings and chain data. Watched folders live in the
 * `scanDirs` setting as one semicolon-joined string; each change rewrites it, re-applies the roots
 * and rebuilds the locations card. The backup card reads `backup_mirror_root` and
 * `backup_mirror_on`, and mirror runs go through `MirrorBackup`. A restore schedules a snapshot
 * swap, starts a delayed relaunch and shuts the app down. The rail pointer keeps `_pointedChainId`
 * and `_pointerSticky` between calls so that later targets glide instead of snapping.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Wpf = System.Windows.Controls;
using WpfCursors = System.Windows.Input.Cursors;
using WpfMouse = System.Windows.Input.Mouse;
using WpfDragDropEffects = System.Windows.DragDropEffects;
using DrawPoint = System.Drawing.Point;
using WpfPoint = System.Windows.Point;
using WpfButton = System.Windows.Controls.Button;
using WpfClipboard = System.Windows.Clipboard;
using WpfBorder = System.Windows.Controls.Border;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfEnter = System.Windows.Input.Key;
using WpfImageSource = System.Windows.Media.ImageSource;
using WpfEasingMode = System.Windows.Media.Animation.EasingMode;
using WpfMediaBrush = System.Windows.Media.Brush;
using WpfThickness = System.Windows.Thickness;
using WpfMessageBox = System.Windows.MessageBox;

namespace Recall;

public partial class MainWindow
{
    // ── Locations (one-click Add Folder) ──

    private void AddLocation_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling the folder picker returns before any setting is touched.
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Pick a folder to index and watch" };
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }

        // A missing setting becomes an empty list, and empty or blank entries are dropped, so "a;
        // ;b" yields [a, b]. The duplicate check ignores case: adding C:\Docs when c:\docs is
        // listed leaves the list as it is, but the setting is still rewritten and the roots
        // re-applied.
        var dirs = (_store.GetSetting("scanDirs") ?? "")
            .Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
        if (!dirs.Contains(dlg.FolderName, StringComparer.OrdinalIgnoreCase))
        {
            dirs.Add(dlg.FolderName);
        }

        // The list is saved before `ApplyCloudRoots` and the card refresh run. The remove handler
        // follows the same order but passes false.
        _store.SetSetting("scanDirs", string.Join(";", dirs));
        ApplyCloudRoots(true);
        RefreshLocationsCard();
        Status.Text = $"📂 Indexing and watching {dlg.FolderName}…";
    }

    private void RemoveLocation_Click(object sender, RoutedEventArgs e)
    {
        // The folder path travels in the clicked element's `Tag`. A sender without a string tag
        // does nothing.
        if ((sender as FrameworkElement)?.Tag is not string path)
        {
            return;
        }

        // Every entry equal to the path, ignoring case, is removed. If the path isn't listed, the
        // same list is written back.
        var dirs = (_store.GetSetting("scanDirs") ?? "").Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(d => !string.Equals(d, path, StringComparison.OrdinalIgnoreCase)).ToList();
        _store.SetSetting("scanDirs", string.Join(";", dirs));
        ApplyCloudRoots(false);
        RefreshLocationsCard();
        Status.Text = "📂 Stopped watching that folder — its already-indexed files stay searchable.";
    }

    private void Ctx_Keywords(object sender, RoutedEventArgs e)
    {
        // `CtxVm` resolves the block behind the context-menu sender. No block means no action.
        var vm = CtxVm(sender);
        if (vm == null) return;
        var dlg = new NameDialog("Add searchable keywords (comma or space separated)", "") { Owner = this };
        // Cancelling or entering only whitespace leaves the block unchanged.
        if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.Value)) return;
        var keywords = dlg.Value.Trim();
        // The stored OCR text is replaced with what `Store.ComposeOcr` builds from the current OCR
        // text plus the new keywords. This is saved before the embedding step, so the keywords
        // persist even if embedding fails.
        _store.UpdateOcr(vm.Source.Id, Store.ComposeOcr(vm.Source.OcrText, keywords));
        try
        {
            // The embedding is recomputed from the title and keywords only when the embedder is
            // available. A null vector keeps the old embedding, and exceptions are only logged.
            if (_embed.Available)
            {
                var v = _embed.Embed(vm.Source.Title + "  " + keywords);
                if (v != null)
                {
                    _store.SetEmbedding(vm.Source.Id, v);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Write("keyword embed: " + ex.Message);
        }
        // The status quotes the title cut to 40 characters by `Trunc`.
        Status.Text = $"🏷 \"{keywords}\" now finds \"{Trunc(vm.Source.Title, 40)}\".";
    }

    private void RefreshBackupCard()
    {
        // A blank root shows the hint text instead of a path.
        var root = _store.GetSetting("backup_mirror_root");
        MirrorPathText.Text = string.IsNullOrWhiteSpace(root)
            ? "not set — … picks an external drive or cloud folder"
            : root;
        // The switch shows on only when the flag is "1" and a root is set, so a leftover "1" with
        // no destination displays as off.
        MirrorToggle.IsChecked = _store.GetSetting("backup_mirror_on") == "1" && !string.IsNullOrWhiteSpace(root);
        var last = MirrorBackup.LastMirrorTime(root);
        // Status precedence: a run in progress, then the last mirror time, then "no mirror yet"
        // when there's no root, otherwise "never mirrored".
        MirrorStatusText.Text = MirrorBackup.IsRunning ? "mirroring now…"
            : last.HasValue ? $"✓ last mirrored {last:MMM d, h:mm tt}"
            : string.IsNullOrWhiteSpace(root) ? "no mirror yet" : "never mirrored — flip the switch";
    }

    private void MirrorBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Pick the backup destination — an external drive or a cloud-synced folder" };
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }

        // The chosen folder is saved as the destination straight away, whether or not mirroring is
        // on.
        _store.SetSetting("backup_mirror_root", dlg.FolderName);
        RefreshBackupCard();

        // Picking a destination DOESN'T turn the mirror on unless it was already on.
        // But if it was already on, the new location activates immediately.
        if (_store.GetSetting("backup_mirror_on") == "1")
        {
            // Like every manual trigger in this file, it calls `RunIfDue` with `force: true`.
            MirrorBackup.RunIfDue(_store, force: true);
        }
    }

    private void MirrorToggle_Changed(object sender, RoutedEventArgs e)
    {
        // `_settingsInit` suppresses the handler while the card is being set up, so a programmatic
        // `IsChecked` change doesn't save a setting or start a mirror.
        if (_settingsInit)
        {
            return;
        }

        var on = MirrorToggle.IsChecked == true;
        if (on && string.IsNullOrWhiteSpace(_store.GetSetting("backup_mirror_root")))
        {
            // Turning it on with nowhere to go → ask for a location first, and turn the
            // switch back off if they cancel — never a mirror to an invisible default.
            MirrorBrowse_Click(sender, e);
            // The setting is re-read after the picker closes. If it's still blank the user
            // cancelled, so the switch is reset and the on flag is never written.
            if (string.IsNullOrWhiteSpace(_store.GetSetting("backup_mirror_root")))
            {
                MirrorToggle.IsChecked = false;
                return;
            }
        }

        // The flag is stored as "1" or "0", the values every reader in this file compares against.
        _store.SetSetting("backup_mirror_on", on ? "1" : "0");
        if (on)
        {
            // Don't wait for the scheduled tick — mirror NOW.
            MirrorStatusText.Text = "mirroring now…";
            MirrorBackup.RunIfDue(_store, force: true);
        }
        else
        {
            // Off = stop. It does NOT delete the mirror — "off" must never mean "destructive".
            RefreshBackupCard();
        }
    }

    private void MirrorNow_Click(object sender, RoutedEventArgs e)
    {
        // A manual run is refused while the saved flag isn't "1", whatever the switch currently
        // shows.
        if (_store.GetSetting("backup_mirror_on") != "1")
        {
            Status.Text = "💾 Flip the mirror switch on first.";
            return;
        }
        MirrorStatusText.Text = "mirroring now…";
        MirrorBackup.RunIfDue(_store, force: true);
    }

    private void RestoreSnapshot_Click(object sender, RoutedEventArgs e)
    {
        // Snapshots are collected from two places: the data directory's autobackups folder and the
        // autobackups folder under the mirror's backup directory. Only files matching
        // vault-*.trauto count, and a missing folder is skipped.
        var files = new List<FileInfo>();
        var localAuto = Path.Combine(_store.DataDir, "autobackups");
        if (Directory.Exists(localAuto))
        {
            files.AddRange(new DirectoryInfo(localAuto).EnumerateFiles("vault-*.trauto"));
        }

        var mirror = _store.GetSetting("backup_mirror_root");
        if (!string.IsNullOrWhiteSpace(mirror))
        {
            var dest = Path.Combine(mirror, "TotalRecall Backup", "autobackups");
            if (Directory.Exists(dest))
            {
                files.AddRange(new DirectoryInfo(dest).EnumerateFiles("vault-*.trauto"));
            }
        }

        // With no snapshots in either place, no dialog opens.
        if (files.Count == 0)
        {
            Status.Text = "💾 No snapshots found yet.";
            return;
        }

        var list = new Wpf.ListBox { Margin = new WpfThickness(12), MinWidth = 380, MaxHeight = 260 };
        // Newest first by UTC write time; the label shows local time. The size is bytes ÷ 1024 ÷
        // 1024 to one decimal, so 5,242,880 bytes shows as 5.0 MB. Paths starting with the data
        // directory are labelled "this PC" and everything else "mirror".
        foreach (var f in files.OrderByDescending(f => f.LastWriteTimeUtc))
        {
            list.Items.Add(new ListBoxItem
            {
                Content = $"{f.LastWriteTime:ddd MMM d, h:mm tt}  ·  {f.Length / 1024d / 1024d:F1} MB  ·  "
                    + (f.FullName.StartsWith(_store.DataDir) ? "this PC" : "mirror"),
                Tag = f.FullName,
            });
        }
        // The newest snapshot is preselected, so the button works without choosing one first.
        list.SelectedIndex = 0;

        var go = new WpfButton { Content = "⏪ RESTORE THIS SNAPSHOT", Margin = new WpfThickness(12, 0, 12, 12),
            Padding = new WpfThickness(12, 6, 12, 6) };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = "Your vault as of…  (media is untouched; a pre-restore copy of today is kept)",
            Margin = new WpfThickness(12, 12, 12, 0), FontWeight = System.Windows.FontWeights.SemiBold,
        });
        panel.Children.Add(list);
        panel.Children.Add(go);
        var win = new System.Windows.Window
        {
            Title = "Restore vault", Content = panel, Owner = this,
            SizeToContent = System.Windows.SizeToContent.WidthAndHeight,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            ResizeMode = System.Windows.ResizeMode.NoResize,
        };
        go.Click += (_, _) =>
        {
            // Acts only when the selection is a `ListBoxItem` whose `Tag` holds a path string.
            if (list.SelectedItem is not ListBoxItem { Tag: string snapPath })
            {
                return;
            }

            var ok = WpfMessageBox.Show(win,
                "Replace your current vault with this snapshot?\n\n"
                + "ZalveMex restarts to do the swap. Today's vault is kept as a pre-restore "
                + "copy, so this is reversible.",
                "Restore vault", System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Warning);
            if (ok != System.Windows.MessageBoxResult.OK)
            {
                return;
            }

            // The restore is recorded before the dialog closes and the relaunch is queued.
            MirrorBackup.ScheduleRestore(snapPath);
            win.Close();

            // Restart via a detached cmd that waits out our file locks — we're going down
            // NOW, and the swap happens on exit, not while anything holds the vault open.
            var cmd = "timeout /t 3 /nobreak >nul & start \"\" \"" + Environment.ProcessPath + "\"";
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c " + cmd)
            {
                CreateNoWindow = true, UseShellExecute = false,
            });
            System.Windows.Application.Current.Shutdown();
        };
        // The dialog is modal, which is why the Click handler is attached before this call.
        win.ShowDialog();
    }

    private void WireChainDropTargets()
    {
        // Only drags carrying a "chainId" format get the Copy cursor and are marked handled; any
        // other drag passes through untouched.
        void Accept(object s, System.Windows.DragEventArgs ev)
        {
            if (!ev.Data.GetDataPresent("chainId"))
            {
                return;
            }

            ev.Effects = WpfDragDropEffects.Copy;
            ev.Handled = true;
        }

        ActiveBox.AllowDrop = true;
        ActiveBox.PreviewDragOver += Accept;
        ActiveBox.PreviewDrop += (_, ev) =>
        {
            // The id must arrive as a boxed long; anything else is ignored.
            if (ev.Data.GetData("chainId") is not long id)
            {
                return;
            }

            // Drops inside `SecondChainWrap` are left unhandled here so that the secondary
            // wrapper's own handlers receive them.
            if (IsWithin(ev.OriginalSource as DependencyObject, SecondChainWrap))
            {
                return;
            }

            // Claimed HERE: otherwise it bubbles to the SECONDARY wrapper's handler too.
            ev.Handled = true;
            Activate(new ChainHist(id));

            // Arrived via the STAGE (the playing slot) → the stage empties: it just
            // became the ACTIVE chain instead.
            if (ev.Data.GetDataPresent("fromStageTitle"))
            {
                // A missing chain falls back to an empty title when building the display name.
                ShowClearedRail(id, ChainDisplayName(_store.GetChain(id)?.Title ?? ""));
                Log.Write($"[stage] \"{_store.GetChain(id)?.Title}\" dragged UP from the stage → now ACTIVE; stage cleared to empty");
            }

            Status.Text = $"⛓ \"{_store.GetChain(id)?.Title}\" is now ACTIVE.";
        };

        // → dropping a chain onto the ACCORDION loads it as the secondary chain.
        ChainList.AllowDrop = true;
        ChainList.PreviewDragOver += Accept;
        ChainList.PreviewDrop += (_, ev) =>
        {
            if (ev.Data.GetData("chainId") is not long id)
            {
                return;
            }

            // Dropping on the list claims the event, turns the glow off and opens the chain as the
            // secondary one instead of activating it.
            ev.Handled = true;
            SetAccordionGlow(false);
            LoadChainSecondary(id);
        };

        // One reactive glow, whole window — it lights when a chain is dragged anywhere in it.
        AllowDrop = true;
        // The window-level handlers only drive visuals: the glow turns on for chain drags, and
        // leaving or dropping anywhere clears both the glow and the row highlight.
        PreviewDragOver += (_, ev) =>
        {
            if (ev.Data.GetDataPresent("chainId"))
            {
                SetAccordionGlow(true);
            }
        };
        PreviewDragLeave += (_, _) =>
        {
            SetAccordionGlow(false);
            HighlightRailRow(null);
        };
        PreviewDrop += (_, _) =>
        {
            SetAccordionGlow(false);
            HighlightRailRow(null);
        };
    }

    private void ShowSourceVerdict(IReadOnlyList<Block> sources, string blockWord = " Source Block")
    {
        try
        {
        // Only chains that pass `RoutableChain` count. `_searchRailIds` is cleared and refilled
        // from them, so ids from an earlier search don't remain.
        var affected = _store.ChainsForBlocks(sources.Select(b => b.Id).ToList())
            .Where(t => RoutableChain(t.chain.Title)).ToList();
        _searchRailIds.Clear();
        foreach (var (chain, _) in affected)
        {
            _searchRailIds.Add(chain.Id);
        }

        if (sources.Count > 0)
        {
            // With the default word and 3 sources in 1 chain, the text is "3 SOURCE BLOCKS FOUND
            // IN 1 CHAIN". With 1 source in no chain it is "1 SOURCE BLOCK FOUND". `Spaced` then
            // formats the result.
            var word = blockWord.Trim().ToUpperInvariant();
            _searchBanner = Spaced(
                $"{sources.Count} {word}{(sources.Count == 1 ? "" : "S")} FOUND"
                + (affected.Count > 0 ? $" IN {affected.Count} CHAIN{(affected.Count == 1 ? "" : "S")}" : ""));

            // Put the verdict ON the chain itself: the ACTIVE chain, else the first one.
            var home = _chains.FirstOrDefault(c => c.IsActive) ?? _chains.FirstOrDefault();
            home?.SetBanner(_searchBanner);
        }
        else
        {
            // With no sources the banner is cleared, but the rail is still rebuilt with the
            // now-empty id set.
            _searchBanner = null;
        }

        BuildTopicBar();
        }
        catch (Exception ex)
        {
            // A failure is only logged, so the ids and banner may be left partly updated.
            Log.Write("SourceVerdict: " + ex.Message);
        }
    }

    /// <summary>ZalveMex chains get reverse hyperlinks: clicking a part's underlined
    /// chain name opens THAT block's own chain in the bench slot beside the drawer.</summary>
    private void ChainUnderline_Click(object sender, MouseButtonEventArgs e)
    {
        // The sender must carry a `BlockVM` with a positive home chain; otherwise the click falls
        // through unhandled.
        if (sender is not FrameworkElement { DataContext: BlockVM vm } || vm.HomeChainId <= 0)
        {
            return;
        }

        e.Handled = true;
        // Blocks that belong to any search chain open the preview in place instead of moving to
        // the bench.
        if (_chains.Any(c => c.IsSearch && c.Blocks.Contains(vm)))
        {
            // a part of a search chain: its PREVIEW POPOVER, in place.
            HideHover();
            TogglePeek(vm);
            return;
        }

        // an AUTHORED chain → its own bench chain
        if (_secondPlaylistId > 0)
        {
            ReleaseBenchFilters();          // its filter hit-list is now orphaned
            if (_railAudioOnly != null)     // …and so is its 🔊 Audio-only rail scope
            {
                _railAudioOnly = null;
                BuildTopicBar();
            }

            _secondPlaylistId = 0;
        }
        // When no enclosing tile is found, the clicked element itself is the animation source.
        StageShow(FindTile((FrameworkElement)sender) ?? (FrameworkElement)sender, vm, vm.HomeChainId);   // the show: the block's tile rides into its chain
    }

    /// <summary>Gently point the • at a chain's rail row. sticky = destination marker
    /// (arrival drop target) vs the transient hover on the home button.</summary>
    private void PointAtChain(long chainId, bool sticky = true, bool flash = true)
    {
        try
        {
            // the HOVER queue fires these as fast as the pointer crosses rows —
            // restating an already-shown pointer would cut an in-flight glide.
            // Sticky calls always re-run: a re-open may legitimately need to snap.
            if (!sticky && _pointedChainId == chainId
                && ChainPointLayer.Visibility == Visibility.Visible)
            {
                return;
            }

            // If the row can't be found or made, or isn't visible, the pointer hides instead of
            // pointing at a stale spot.
            var btn = EnsureChainInRail(chainId);
            if (btn == null || !btn.IsVisible)
            {
                HideChainPointer();
                return;
            }

            // a retarget into an already-visible pointer GLIDES instead of re-snapping.
            bool gliding = ChainPointLayer.Visibility == Visibility.Visible
                && _pointedChainId != 0;
            _pointedChainId = chainId;
            _pointerSticky = sticky;
            ChainPointLayer.Visibility = Visibility.Visible;
            ChainPointArrow.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            var fromPt = btn.TranslatePoint(new WpfPoint(0, btn.ActualHeight / 2), ChainPointLayer);
            // Tip sits just LEFT of the button (the rotated head points right).
            double left = fromPt.X - ChainPointArrow.Width - 1;
            double top = fromPt.Y - ChainPointArrow.Height / 2;

            if (gliding)
            {
                // glide: 160ms, ease out
                var ease = new QuadraticEase { EasingMode = WpfEasingMode.EaseOut };
                var dur = TimeSpan.FromMilliseconds(160);
                ChainPointArrow.BeginAnimation(Canvas.LeftProperty,
                    new DoubleAnimation(left, dur) { EasingFunction = ease });
                ChainPointArrow.BeginAnimation(Canvas.TopProperty,
                    new DoubleAnimation(top, dur) { EasingFunction = ease });
            }
            else
            {
                // Running position animations are cleared first because an active animation
                // overrides the locally set `Canvas.Left`/`Canvas.Top`.
                ChainPointArrow.BeginAnimation(Canvas.LeftProperty, null);
                ChainPointArrow.BeginAnimation(Canvas.TopProperty, null);
                Canvas.SetLeft(ChainPointArrow, left);
                Canvas.SetTop(ChainPointArrow, top);
                ChainPointArrow.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
            }

            // Without a flash, any pulse still running is stopped and the scale reset to 1, so the
            // arrow never stays half-scaled.
            if (!flash)
            {
                ChainPointScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                ChainPointScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                ChainPointScale.ScaleX = ChainPointScale.ScaleY = 1;
                return;
            }
            // Each pulse grows from 0.72 to 1.16 in 190ms and shrinks back. Five repeats take
            // about 1.9s, then `FillBehavior.Stop` returns the scale to its base value.
            var firstPulse = new DoubleAnimation(0.72, 1.16, TimeSpan.FromMilliseconds(190))
            {
                AutoReverse = true,
                RepeatBehavior = new System.Windows.Media.Animation.RepeatBehavior(5.0),
                FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop,
                EasingFunction = new QuadraticEase { EasingMode = WpfEasingMode.EaseInOut },
            };
            ChainPointScale.BeginAnimation(ScaleTransform.ScaleXProperty, firstPulse);
            ChainPointScale.BeginAnimation(ScaleTransform.ScaleYProperty, firstPulse);
        }
        catch (Exception ex)
        {
            Log.Write("PointAtChain: " + ex.Message);
        }
    }

    private WpfButton? EnsureChainInRail(long chainId)
    {
        // A rail row is found through its `Tag` holding the chain id.
        var btn = _railBase.Keys.FirstOrDefault(b => b.Tag is long t && t == chainId);
        if (btn == null)
        {
            // No guest row is made for a non-positive id, an unknown chain, or Style and Mail
            // chains; the caller then hides the pointer.
            if (chainId <= 0 || _store.GetChain(chainId) is not { } chain || chain.Kind is ChainKind.Style or ChainKind.Mail)
            {
                return null;
            }

            // A cataloged chain is normally filtered out of the rail. When the pointer targets
            // a part's home chain, create a temporary neutral row for that exact destination.
            btn = BuildRailRow(chain, ActiveChainId(), null);
            btn.Opacity = 0.92;
            btn.ToolTip = $"\"{chain.Title}\" — shown because you're hovering a block from it";
            // The guest row goes at the middle of the bar: with 7 children it lands at index 3. It
            // isn't removed here.
            int mid = Math.Max(0, TopicBar.Children.Count / 2);
            TopicBar.Children.Insert(mid, btn);
            Log.Write($"[rail] guest row for chain {chainId} \"{chain.Title}\" inserted at {mid}");
            // Forcing layout gives the new row a real position before the caller translates its
            // coordinates.
            TopicBar.UpdateLayout();
        }

        btn.BringIntoView();
        return btn;
    }

    private void PointAtActiveChain()
    {
        // The pointer falls back to the active chain only while the deck is out and nothing is
        // being pointed at. That call is non-sticky and doesn't pulse.
        if (!_slidOut || _pointerSticky || _pointedChainId != 0)
        {
            return;
        }

        long active = ActiveChainId();
        if (active > 0)
        {
            PointAtChain(active, sticky: false, flash: false);
        }
    }

    private void HideChainPointer()
    {
        // The target state is reset even when the layer is already hidden, so the next
        // `PointAtChain` snaps rather than glides.
        _pointedChainId = 0;
        _pointerSticky = false;
        if (ChainPointLayer.Visibility != Visibility.Visible)
        {
            return;
        }

        // All five animations are cleared so none of their values carry over to the next show.
        ChainPointScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        ChainPointScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        ChainPointArrow.BeginAnimation(OpacityProperty, null);
        ChainPointArrow.BeginAnimation(Canvas.LeftProperty, null);
        ChainPointArrow.BeginAnimation(Canvas.TopProperty, null);
        ChainPointLayer.Visibility = Visibility.Collapsed;
    }

    private string ApiActivateChain(string body)
    {
        try
        {
            // The body must be JSON with a string "chain" property. Malformed JSON or a non-string
            // value throws and ends in the catch, which returns {"ok":false}.
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var name = doc.RootElement.TryGetProperty("chain", out var v) ? v.GetString() : null;
            if (string.IsNullOrWhiteSpace(name))
            {
                return "{\"ok\":false,\"error\":\"no chain\"}";
            }

            // The chain is looked up by the given name through `FindChainLoose`.
            var chain = FindChainLoose(name);
            if (chain == null)
            {
                return "{\"ok\":false,\"error\":\"no such chain\"}";
            }

            // Activation happens before the window is shown, so the deck opens on the requested
            // chain.
            Activate(new ChainHist(chain.Id));
            if (!_slidOut)
            {
                // An explicit activate slides the deck out.
                SlideOut();
            }
            else
            {
                try
                {
                    // If the deck is already out, the window is forced to the foreground and
                    // activated instead; failures there are ignored and still answer ok.
                    var edge = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                    Interop.ForceForeground(edge);
                    Activate();
                }
                catch
                {
                }
            }
            // The title is JSON-serialized so quotes or backslashes in it can't break the reply.
            return $"{{\"ok\":true,\"chain\":{System.Text.Json.JsonSerializer.Serialize(chain.Title)}}}";
        }
        catch (Exception ex)
        {
            Log.Write("ApiActivateChain: " + ex.Message);
            return "{\"ok\":false}";
        }
    }
}
