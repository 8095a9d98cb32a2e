/*
 * Handles the music side of the window. Ticks on song rows are gathered by id and flushed in one
 * batch by a short background timer, which routes the added songs to a pending ask, a fresh mix or
 * the current music list, and removes unticked songs from that list. A music list is a playlist
 * block plus its own chain, linked by a per-block setting, and adding or removing songs rewrites
 * the block's track order and mirrors the change on that chain. Renaming keeps the block, its
 * chain, portal titles and the visible tiles in step. Shared state includes `_musicTickPending`,
 * `_musicTickMuted`, the mounted player (`_musicBlock` and `_music`), `_fresh` and `_musicAsk`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Recall;

public partial class MainWindow
{
    /// <summary>
    /// Debounces ticks: each call records only the latest state per song id and restarts a 90 ms
    /// timer, so several ticks become one flush 90 ms after the last one. Ticking then unticking
    /// the same song inside that window leaves only the untick. YouTube hits take their own path,
    /// while chain hits and unsaved blocks (id 0 or less) are ignored.
    /// </summary>
    private void OnMusicTick(BlockVM vm, bool on)
    {
        // Set while `ClearTicksQuietly` unselects rows, so those programmatic unticks do not queue
        // removals.
        if (_musicTickMuted) return;
        if (vm.IsYouTubeHit)
        {
            OnYtResultTicked(vm, on);
            return;
        }
        if (vm.Source.Id <= 0 || vm.IsChainHit) return;
        if (!IsPlayableSong(vm.Source)) return;

        _musicTickPending[vm.Source.Id] = on;
        if (_musicTickFlush == null)
        {
            // Created once on first use and reused; Background priority lets pending UI work run
            // before the flush.
            _musicTickFlush = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(90) };
            _musicTickFlush.Tick += (_, _) =>
            {
                // Stopping first makes each timer run fire only once per burst of ticks.
                _musicTickFlush.Stop();
                FlushMusicTicks();
            };
        }
        // Stop then Start resets the countdown, which is what makes this a debounce rather than a
        // fixed period.
        _musicTickFlush.Stop();
        _musicTickFlush.Start();
    }

    /// <summary>
    /// Applies one batch of queued ticks. Ticked songs are added, in this order of preference: to
    /// an open ask, then to the fresh mix, then, if the target is unclear, into a new ask;
    /// otherwise they go to the current list. Unticked ids are removed from the current list.
    /// </summary>
    private void FlushMusicTicks()
    {
        if (_musicTickPending.Count == 0) return;
        // The queue is copied and cleared before anything else, so ticks arriving during the flush
        // start a new batch.
        var ticks = _musicTickPending.ToList();
        _musicTickPending.Clear();
        try
        {
            // Blocks are read back from the store and passed through `IsPlayableSong` again before
            // being added.
            var added = ticks.Where(kv => kv.Value)
                             .Select(kv => _store.GetBlock(kv.Key))
                             .Where(b => IsPlayableSong(b))
                             .ToList();
            var removed = ticks.Where(kv => !kv.Value).Select(kv => kv.Key).ToList();

            if (_musicAsk != null)
            {
                MusicAskTicks(added, removed);
                return;
            }
            // Only fires when something was added; a batch holding only unticks while a mix is
            // open falls through to plain removal below.
            if (_fresh != null && added.Count > 0)
            {
                AddSongsToPlayer(added, "ticked", _fresh.List, true);
                if (removed.Count > 0) RemoveSongsFromPlayer(removed);
                return;
            }
            if (added.Count > 0)
            {
                Block unclear = MusicTargetUnclear();
                if (unclear != null)
                {
                    // The ask receives distinct ids only.
                    OpenMusicAsk(unclear, added.Select(a => a.Id).Distinct().ToList());
                    if (removed.Count > 0) RemoveSongsFromPlayer(removed);
                    return;
                }
            }
            if (added.Count > 0) AddSongsToPlayer(added, "ticked", null, true);
            if (removed.Count > 0) RemoveSongsFromPlayer(removed);
        }
        catch (Exception ex)
        {
            // The batch was already cleared, so after a failure these ticks are logged and not
            // retried.
            Log.Write("[music] tick flush: " + ex.Message);
        }
    }

    private void ClearTicksQuietly()
    {
        // The `finally` clears the mute even if unselecting throws, so later ticks are not
        // silently dropped.
        _musicTickMuted = true;
        try
        {
            foreach (var vm in _chains.SelectMany(c => c.FilteredBlocks))
                vm.IsSelected = false;
            if (SecondHost.Content is ChainVM second)
            {
                foreach (var vm in second.Blocks)
                    vm.IsSelected = false;
            }
            UpdateSelectionBar();
        }
        finally
        {
            _musicTickMuted = false;
        }
    }

    /// <summary>
    /// Returns the mounted list if the store still has it as a playlist, otherwise the list saved
    /// under `MusicCurrentKey`. Returns null if neither exists, which makes callers start a new
    /// list.
    /// </summary>
    private Block CurrentMusicList()
    {
        if (_musicBlock != null)
        {
            var shown = _store.GetBlock(_musicBlock.Id);
            if (shown != null && shown.Proc == PlaylistProc) return shown;
        }
        if (long.TryParse(_store.GetSetting(MusicCurrentKey), out long id))
        {
            var saved = _store.GetBlock(id);
            if (saved != null && saved.Proc == PlaylistProc) return saved;
        }
        return null;
    }

    /// <summary>
    /// Returns 0 when the link setting is missing, not a number, 0 or less, or points at a chain
    /// that no longer exists.
    /// </summary>
    private long ChainOfList(Block pl)
    {
        if (!long.TryParse(_store.GetSetting(MusicChainKey(pl.Id)), out long cid) || cid <= 0 || _store.GetChain(cid) == null)
            return 0;
        return cid;
    }

    /// <summary>
    /// Makes the new list current and flags it as still needing a name.
    /// </summary>
    private Block StartNewMusicList()
    {
        var pl = CreateMusicListRecords($"🎵 Music · {DateTime.Now:MMM d}");
        if (pl == null) return null;
        _store.SetSetting(MusicCurrentKey, pl.Id.ToString());
        _musicNamePending = true;
        return pl;
    }

    /// <summary>
    /// Creates a Topic chain and a Playlist block sharing one title, marks the block's meta as a
    /// music list with no tracks, and stores the block-to-chain link. Returns null if any step
    /// before the link fails. If the title is already used by another chain, a unique variant is
    /// used instead.
    /// </summary>
    private Block CreateMusicListRecords(string title)
    {
        try
        {
            if (_store.FindChainByTitle(title).HasValue)
                title = UniqueChainTitle(title);
            var chain = _store.CreateChain(title, ChainKind.Topic);
            var block = _store.AddBlock(new Block
            {
                Title = title,
                AppName = "Playlist",
                Proc = PlaylistProc,
                OcrText = "music list " + title.Replace("🎵", "").Trim(),
                CreatedUtc = DateTime.UtcNow
            }, chain.Id);
            // A block id of 0 or less means the store did not write it, so no meta or link is
            // made.
            if (block.Id <= 0)
            {
                Log.Write("[music] new list: the block wasn't written");
                return null;
            }
            _store.SetMeta(block.Id, "@plkind=music\n@tracks=");
            try
            {
                long registry = _store.GetOrCreateChainByTitle(MusicListsChain);
                // Skipped when the registry is the list's own chain, so the block is not added to
                // it twice.
                if (registry > 0 && registry != chain.Id)
                    _store.AddExistingToChain(registry, block.Id);
            }
            catch (Exception ex)
            {
                Log.Write("[music] registry: " + ex.Message);
            }
            _store.SetSetting(MusicChainKey(block.Id), chain.Id.ToString());
            Log.Write($"[music] new list \"{title}\" — chain {chain.Id}, player block {block.Id}");
            return _store.GetBlock(block.Id) ?? block;
        }
        catch (Exception ex)
        {
            Log.Write("[music] new list: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Adds songs to `into`, else the current list, else a brand-new list. By-hand additions may
    /// first be routed to an artist twin list, in which case the songs that stay are added by a
    /// recursive call and the method returns true. Otherwise the result is false, whether or not
    /// anything was added.
    /// </summary>
    private bool AddSongsToPlayer(List<Block> songs, string how, Block into = null, bool show = true)
    {
        // Dropped songs are first taken out of any pending ask.
        if (how == "dropped")
            MusicAskForget(songs.Select(s => s.Id));

        Block pl = into ?? CurrentMusicList() ?? StartNewMusicList();
        if (pl == null) return false;

        bool byHand = how == "ticked" || how == "dropped" || how == "from lists" || how == "YouTube dropped on its chain" || how == PhoneHow;
        if (byHand && ArtistGate(pl.Title, songs) != null)
        {
            var home = ArtistHomeOfList(pl);
            if (home != null && RouteToTwin(home, songs, how, out List<Block> stay, out Block twin))
            {
                if (stay.Count > 0) AddSongsToPlayer(stay, how, pl, show);
                if (twin != null)
                    Status.Text = (how == PhoneHow ? "📱 " : "") + TwinSaid(home, twin, songs.Count, stay.Count, how == PhoneHow ? "" : TwinLanded(twin, false));
                return true;
            }
        }

        var ids = PlaylistTrackIds(pl.Id);
        // Drops unsaved songs, songs already in the list and duplicate ids. For example, a list
        // [4,7] given songs [7,9,9,0] gets fresh [9] and becomes [4,7,9].
        var fresh = songs.Where(s => s.Id > 0 && !ids.Contains(s.Id))
                         .GroupBy(s => s.Id)
                         .Select(g => g.First())
                         .ToList();
        // Nothing new: the player is still shown, and only a drop reports that the songs were
        // already there.
        if (fresh.Count == 0)
        {
            if (show) EnsurePlayerShows(pl);
            if (how == "dropped")
                Status.Text = "🎵 Already in \"" + Trunc(ChainDisplayName(pl.Title), 40) + "\".";
            return false;
        }

        bool wasEmpty = ids.Count == 0;
        ids.AddRange(fresh.Select(s => s.Id));
        WritePlaylistOrder(pl, ids);
        // If the mounted player was showing this list while it was empty, track 0 is loaded now
        // that it has songs.
        if (wasEmpty && _musicBlock?.Id == pl.Id && _music != null)
            LoadTrack(0, false);

        // Mirrors the additions on the list's chain, skipping songs already in it.
        long cid = ChainOfList(pl);
        if (cid > 0)
        {
            foreach (var s in fresh)
            {
                if (!_store.IsInChain(cid, s.Id))
                    _store.AddExistingToChain(cid, s.Id);
            }
            RefreshChainIfShown(cid);
        }

        if (show) EnsurePlayerShows(pl);
        // Phone additions skip the mix bookkeeping, the touch time and the burst follow.
        if (how != PhoneHow)
        {
            MixSongsLanded(pl);
            _musicTouchedAt = DateTime.Now;
            MusicBurstFollow(fresh.Select(s => s.Id));
        }

        if (_musicBlock?.Id == pl.Id)
        {
            PulseMusicTile();
            // First song and count are taken before the deferred call, which runs at Loaded
            // priority after layout.
            Block firstIn = fresh[0];
            int nIn = fresh.Count;
            Dispatcher.BeginInvoke(new Action(() => RadioPulse(SongParts(firstIn.Title).Item1, nIn)), DispatcherPriority.Loaded);
        }

        var drives = fresh.Select(OfflineDriveName).OfType<string>().Distinct().ToList();
        // Counts songs on unplugged drives. For example, 2 songs on drives E and F give the suffix
        // " — 2 are on E / F, not plugged in: they play once it's connected."
        int offline = fresh.Count(s => OfflineDriveName(s) != null);
        Log.Write($"[music] +{fresh.Count} {how} → \"{pl.Title}\" — {ids.Count} song(s){(offline > 0 ? $", {offline} on unplugged {string.Join("/", drives)}" : "")}");
        string said = $"{(how == PhoneHow ? "📱" : "🎵")} +{fresh.Count} → \"{Trunc(ChainDisplayName(pl.Title), 40)}\" · {ids.Count} song{(ids.Count == 1 ? "" : "s")}";
        string unplugged = offline <= 0
            ? ""
            : $" — {offline} {(offline == 1 ? "is" : "are")} on {string.Join(" / ", drives)}, not plugged in: {(offline == 1 ? "it plays" : "they play")} once it's connected.";
        Status.Text = said + unplugged;
        return false;
    }

    /// <summary>
    /// Removes only ids actually in the current list, after first unticking them from twin lists
    /// even when there is no current list.
    /// </summary>
    private void RemoveSongsFromPlayer(List<long> outIds)
    {
        UntickFromTwins(outIds);
        var pl = CurrentMusicList();
        if (pl == null) return;

        var ids = PlaylistTrackIds(pl.Id);
        var gone = outIds.Where(ids.Contains).Distinct().ToList();
        if (gone.Count == 0) return;

        // When this list is mounted, tracks are removed through the player one by one. The stored
        // order is then read again and any of the removed ids still left in it are stripped and
        // rewritten.
        if (_musicBlock?.Id == pl.Id && _music != null)
        {
            foreach (long id in gone)
            {
                int at = _musicTracks.FindIndex(t => t.Id == id);
                if (at >= 0) RemoveTrackAt(at);
                // If a removal leaves no player, the loop stops and the re-read below cleans the
                // stored order.
                if (_music == null) break;
            }
            var left = PlaylistTrackIds(pl.Id);
            if (left.Any(gone.Contains))
            {
                left.RemoveAll(gone.Contains);
                WritePlaylistOrder(pl, left);
            }
        }
        else
        {
            ids.RemoveAll(gone.Contains);
            WritePlaylistOrder(pl, ids);
        }

        // The chain and any view of it are updated to match the removal.
        long cid = ChainOfList(pl);
        if (cid > 0)
        {
            _store.RemoveBlocksFromChain(cid, gone);
            RefreshChainIfShown(cid);
        }
        MusicBurstForget(gone);
        Log.Write($"[music] −{gone.Count} unticked ← \"{pl.Title}\"");
        Status.Text = $"🎵 −{gone.Count} from \"{Trunc(ChainDisplayName(pl.Title), 40)}\"";
    }

    private void EnsurePlayerShows(Block pl)
    {
        // Does nothing if this list is already mounted; otherwise the saved tracks, index and
        // position are restored.
        if (_musicBlock?.Id == pl.Id && _music != null) return;
        var (tracks, index, position) = ReadPlaylist(pl);
        MountMusicPlayer(pl, tracks, index, position, false);
    }

    private void NewMusicList()
    {
        var pl = StartNewMusicList();
        if (pl == null)
        {
            Status.Text = "🎵 Couldn't start a new chain — see the log.";
            return;
        }
        // Clears earlier rail selections without queuing removals, so they do not carry over into
        // the new list.
        ClearTicksQuietly();
        MountMusicPlayer(pl, new List<Block>(), 0, TimeSpan.Zero, false);
        Status.Text = "🎵 New music chain — name it, then tick songs on either rail (or drag them onto the player).";
    }

    /// <summary>
    /// Gives the list "🎵 " plus the trimmed name; a name that is blank once the emoji is removed is
    /// ignored. The chain gets a unique variant if another chain already holds the title. The
    /// block, the in-memory copies, the portal titles and the tiles all take the new title, and
    /// failures are only logged.
    /// </summary>
    private void RenameMusicList(Block pl, string name)
    {
        name = name.Replace("🎵", "").Trim();
        if (name.Length == 0) return;
        string title = "🎵 " + name;
        try
        {
            long cid = ChainOfList(pl);
            if (cid > 0)
            {
                var existing = _store.FindChainByTitle(title);
                if (existing.HasValue && existing.GetValueOrDefault() != cid)
                    title = UniqueChainTitle(title);
                _store.RenameChain(cid, title);
            }
            if (cid > 0)
                _store.UpdatePortalTitles(cid, title);
            _store.UpdateTitle(pl.Id, title);
            pl.Title = title;
            if (_musicBlock?.Id == pl.Id)
                _musicBlock.Title = title;
            if (_musicFloat != null && _musicBlock?.Id == pl.Id)
                _musicFloat.Title = title;
            PaintMusicName();

            // Rest tiles for this list are rebuilt at their own index, so strip order is kept; the
            // live player tile is left alone.
            foreach (var tile in ViewedStrip.Children.OfType<FrameworkElement>()
                         .Where(f => f.Tag is Block tb && tb.Id == pl.Id && !ReferenceEquals(f, _musicTile))
                         .ToList())
            {
                int at = ViewedStrip.Children.IndexOf(tile);
                ViewedStrip.Children.RemoveAt(at);
                ViewedStrip.Children.Insert(at, MakePlaylistRestTile(pl, ViewedTileHeight()));
            }

            if (cid > 0)
            {
                var chain = _store.GetChain(cid);
                if (chain != null)
                {
                    // Chain trail tiles are found by a Uid of the form "chain:" plus the chain id,
                    // and rebuilt in place the same way.
                    foreach (var tile in ViewedStrip.Children.OfType<FrameworkElement>()
                                 .Where(f => f.Uid == "chain:" + cid)
                                 .ToList())
                    {
                        int at = ViewedStrip.Children.IndexOf(tile);
                        ViewedStrip.Children.RemoveAt(at);
                        ViewedStrip.Children.Insert(at, MakeChainTrailTile(cid, chain, ViewedTileHeight()));
                    }
                }
            }

            if (_musicTile != null && _musicBlock?.Id == pl.Id)
                _musicTile.ToolTip = title + " — tick songs on either rail or drag them here · click a song to jump to it";

            PaintMusicTrailBtns();
            BuildTopicBar();
            ScheduleGalleryWarm();
            Reload(false);
            RefreshSecondChain();
            if (cid > 0 && cid == _secondChainId)
                LabelStageClear();

            Log.Write($"[music] list named \"{title}\" (block {pl.Id}, chain {cid})");
            // The status uses the bare name even when the chain got a unique variant.
            Status.Text = PlaylistTrackIds(pl.Id).Count == 0
                ? "🎵 \"" + name + "\" — tick songs on either rail to fill it."
                : "🎵 Renamed \"" + name + "\" — the player, its tile and its chain all say so.";
        }
        catch (Exception ex)
        {
            Log.Write("[music] rename: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns false only when `list` is not a music playlist. True means the rename was handled,
    /// including a blank name, which changes nothing.
    /// </summary>
    private bool RenameListFrom(Block list, string name)
    {
        if (list == null || list.Proc != PlaylistProc || PlaylistKind(list.Id) != "music") return false;
        if (name.Replace("🎵", "").Trim().Length == 0) return true;

        Log.Write($"[music] ✎ list {list.Id} \"{list.Title}\" renamed by hand → \"{name}\"");
        // Naming the fresh mix by hand keeps it: it is detached from `_fresh`, marked gone,
        // cleared from the saved setting and filed on the registry before the rename.
        if (_fresh != null && _fresh.List.Id == list.Id)
        {
            MixState mix = _fresh;
            _fresh = null;
            mix.Gone = true;
            _store.SetSetting(MusicFreshKey, "");
            long registry = _store.GetOrCreateChainByTitle(MusicListsChain);
            if (registry > 0 && !_store.IsInChain(registry, list.Id))
                _store.AddExistingToChain(registry, list.Id);
            RenameMusicList(_store.GetBlock(list.Id) ?? list, name);
            Log.Write($"[mix] the new list {list.Id} named by hand — kept, on {MusicListsChain}");
            return true;
        }

        if (IsMix(list.Id))
            SaveMix(name);
        else
            RenameMusicList(list, name);
        return true;
    }

    /// <summary>
    /// Counts registry music lists whose chain title differs from the list's own, and renames those
    /// chains when `fix` is true. Returns 0 when there is no registry, and a partial count if an
    /// exception stops the scan.
    /// </summary>
    private int SyncListChainNames(bool fix)
    {
        // Compares titles without the emoji and a trailing number, so "🎵 Road Trip 2" and "road
        // trip" count as the same.
        static string Core(string t) => Regex.Replace(t.Replace("🎵", "").Trim(), "\\s+\\d+$", "").Trim();

        int mismatched = 0;
        try
        {
            var registry = _store.FindChainByTitle(MusicListsChain);
            if (!registry.HasValue) return 0;

            foreach (var list in _store.GetBlocks(registry.GetValueOrDefault())
                         .Where(b => b.Proc == PlaylistProc && PlaylistKind(b.Id) == "music"))
            {
                long cid = ChainOfList(list);
                if (cid <= 0) continue;
                var chain = _store.GetChain(cid);
                if (chain != null && !string.Equals(Core(chain.Title), Core(list.Title), StringComparison.OrdinalIgnoreCase))
                {
                    mismatched++;
                    Log.Write($"[music] list {list.Id} \"{list.Title}\" — its chain {cid} says \"{chain.Title}\"{(fix ? " → renamed to the list's name" : " (dev:listnames fix renames it)")}");
                    if (fix)
                        RenameMusicList(list, ListName(list.Title));
                }
            }
            Log.Write($"[music] list names: {mismatched} list(s) whose chain had another name{(fix ? " — fixed" : "")}");
        }
        catch (Exception ex)
        {
            Log.Write("[music] list names: " + ex.Message);
        }
        return mismatched;
    }

    private void OpenListInPlayer(Block pl)
    {
        // While an ask is open, choosing a music list answers the ask instead of mounting the
        // list.
        if (_musicAsk != null && PlaylistKind(pl.Id) == "music")
        {
            MusicAskAnswer(pl, false);
            return;
        }
        _store.SetSetting(MusicCurrentKey, pl.Id.ToString());
        EnsurePlayerShows(pl);
        // Scrolls the strip back to its start.
        ViewedScroll.ScrollToHorizontalOffset(0);
        Status.Text = "🎵 \"" + Trunc(ChainDisplayName(pl.Title), 40) + "\" is on the player — ▶ to play, tick songs to add.";
    }

    /// <summary>
    /// One-time rename of the two registry chains, guarded by a setting. The setting is written
    /// only when both renames either succeed or have nothing to do, so a name clash or an error
    /// makes it retry on the next call.
    /// </summary>
    private void RenameMusicRegistries()
    {
        if (_store.GetSetting("music:registriesRenamed") == "1") return;

        bool allDone = true;
        foreach (var (oldTitle, newTitle) in new[]
                 {
                     ("🎼 Created Music Lists", MusicListsChain),
                     ("🎼 Playlist Library", PlaylistLibraryChain)
                 })
        {
            try
            {
                var found = _store.FindChainByTitle(oldTitle);
                if (!found.HasValue) continue;
                long oldId = found.GetValueOrDefault();
                // Skipped unless the found chain's title matches the old title exactly.
                if (_store.GetChain(oldId)?.Title != oldTitle) continue;

                var taken = _store.FindChainByTitle(newTitle);
                if (taken.HasValue && taken.GetValueOrDefault() != oldId)
                {
                    Log.Write($"[music] registry \"{oldTitle}\" ({oldId}) kept its name — \"{newTitle}\" is chain {taken.GetValueOrDefault()}");
                    allDone = false;
                    continue;
                }
                _store.RenameChain(oldId, newTitle);
                _store.UpdatePortalTitles(oldId, newTitle);
                Log.Write($"[music] registry chain {oldId} \"{oldTitle}\" → \"{newTitle}\"");
            }
            catch (Exception ex)
            {
                Log.Write("[music] registry rename: " + ex.Message);
                allDone = false;
            }
        }
        if (allDone)
            _store.SetSetting("music:registriesRenamed", "1");
    }

    /// <summary>
    /// True only for a playlist block viewed on the chain whose title is the music lists registry.
    /// </summary>
    private bool IsListOnRegistry(Block b, long chainShown)
    {
        if (b.Proc == PlaylistProc && chainShown > 0)
            return _store.GetChain(chainShown)?.Title == MusicListsChain;
        return false;
    }
}
