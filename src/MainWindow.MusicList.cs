using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Recall;

/// <summary>Music lists: dropping songs and lists onto chains, the
/// player's trail of lists, and the unsaved mix built on the player.</summary>
public partial class MainWindow
{
    bool TryDropListsOnStage(ChainVM vm, long bid, long[] group, DragEventArgs e)
    {
        // A drag that started on this same chain is not a drop onto it; a chain with no saved id
        // (zero or below) takes no list drop.
        if (vm.ChainId <= 0 || _dragSourceChainId == vm.ChainId) return false;
        // The music chains chain itself holds the lists and is never written into by a drop.
        if (_store.GetChain(vm.ChainId)?.Title == MusicListsChain)
            return false;
        // What came in: the dragged group, or the one block.
        var incoming = (group is { Length: > 1 } ? group : new[] { bid })
            .Select(_store.GetBlock).OfType<Block>().ToList();
        // Ids that no longer resolve to a block are dropped; if none resolve, the drop is left to
        // other handlers.
        if (incoming.Count == 0) return false;
        // Unless music lists land on the 2nd, the drop may be an artist
        // drop first.
        if (!(vm.IsStage && incoming.Any(b =>
                b.Proc == PlaylistProc && PlaylistKind(b.Id) == "music"))
            && TryDropOnArtist(vm, incoming, e))
            return true;
        // Past the artist check, only the 2nd or a chain that holds a music list takes the drop;
        // anything else falls through to the general drop.
        if (!vm.IsStage && !IsMusicListChain(vm.ChainId))
            return false;
        // home is the list this chain owns, if any; when it is a music list the drop goes into the
        // player's list rather than the chain's order.
        var home = ListOwningChain(vm.ChainId);
        bool intoPlayer = home != null && PlaylistKind(home.Id) == "music";
        // The chain's own list is never counted as a new list, so dropping it back on itself adds
        // nothing.
        var newLists = incoming
            .Where(b => b.Proc == PlaylistProc && b.Id != home?.Id).ToList();
        if (newLists.Count == 0)
        {
            // With no new lists, only loose songs into the player's list are handled here.
            if (!intoPlayer) return false;
            // The same list again: answered where it's asked.
            if (incoming.All(b => b.Id == home!.Id))
            {
                Status.Text = $"🎵 That's \"{Trunc(ListName(home!.Title), 40)}\" — its songs are already here.";
                return true;
            }
            // Other blocks with no playable song among them are left to the general drop.
            if (!incoming.Any(b => b.Id != home!.Id && IsPlayableSong(b))) return false;
        }
        // What's dropped here, expanded into songs: a list contributes
        // ITS songs (never itself — a list doesn't go in another list).
        var seen = new HashSet<long>();
        var songs = new List<Block>();
        foreach (var b in incoming)
        {
            if (b.Id == home?.Id) continue;
            if (b.Proc == PlaylistProc)
            {
                foreach (long tid in PlaylistTrackIds(b.Id))
                    if (seen.Add(tid) && _store.GetBlock(tid) is { Proc: not PlaylistProc } t)
                        songs.Add(t);
            }
            else if (seen.Add(b.Id)) songs.Add(b);
        }
        // Status wording: one song or list is named in quotes, more are counted; for example two
        // lists read "2 chains".
        string what = newLists.Count == 0 ? (songs.Count == 1
            ? "\"" + Trunc(songs[0].Title, 40) + "\""
            : $"those {songs.Count}")
            : newLists.Count == 1 ? "\"" + Trunc(ListName(newLists[0].Title), 40) + "\""
            : $"{newLists.Count} chains";
        ClearTicksQuietly();

        if (intoPlayer)
        {
            // Into the music list the chain holds: its playable songs
            // join that list and the player's queue.
            var playable = songs.Where(IsPlayableSong).ToList();
            // Songs that aren't playable are counted so the status can say how many were left out.
            int skippedNotSongs = songs.Count - playable.Count;
            if (playable.Count == 0)
            {
                Status.Text = $"🎵 {what} has no songs to add.";
                return true;
            }
            // On the fresh 2nd, music lists alone into an empty list:
            // they're dealt in as the new list.
            if (IsFresh(vm.ChainId)
                && PlaylistTrackIds(home!.Id).Count == 0 && newLists.Count > 0
                && newLists.Count == incoming.Count
                && newLists.All(l => PlaylistKind(l.Id) == "music"))
            {
                DropListsOnClearSecond(newLists);
                return true;
            }
            // Music lists dropped on a non-empty list that isn't already a mix start a new unsaved
            // mix; the playing list itself is not changed.
            if (newLists.Count > 0 && !IsMix(home!.Id)
                && newLists.All(l => PlaylistKind(l.Id) == "music")
                && PlaylistTrackIds(home.Id).Count > 0)
            {
                StartMix(home, playable, newLists);
                return true;
            }
            // keep means the current sound goes on; the list is only opened in the player when it
            // isn't already the one loaded.
            bool keep = KeepPlayerFor(home!);
            if (!keep && (_musicBlock?.Id != home!.Id || _music == null)) OpenListInPlayer(home!);
            _store.SetSetting(MusicCurrentKey, home!.Id.ToString());
            // Taken before adding so the count of new songs excludes ones already in the list; for
            // example 5 playable with 2 present gives 3 added.
            var before = PlaylistTrackIds(home.Id).ToHashSet();
            AddSongsToPlayer(playable, newLists.Count > 0 ? "from a dropped list" : "dropped on its chain", home, !keep);
            int added = playable.Count(s => !before.Contains(s.Id));
            Log.Write($"[music] 🎼 drop on list chain {vm.ChainId}: {newLists.Count} list(s) [{string.Join(",", newLists.Select(l => l.Id))}] + {incoming.Count - newLists.Count} block(s) → \"{home.Title}\" — {playable.Count} song(s), {added} new, {skippedNotSongs} not songs");
            Status.Text = (added != 0
                ? $"🎵 +{added} song{(added == 1 ? "" : "s")} from {what} → \"{Trunc(ListName(home.Title), 40)}\" — on the {(vm.IsStage ? "2nd" : "1st")}"
                    + (keep ? "" : " and on the player")
                    + (added < playable.Count ? $" ({playable.Count - added} already there)." : ".")
                    + (keep ? " \"" + Trunc(SoundingName(), 40) + "\" keeps playing." : "")
                : $"🎵 Every song from {what} is already in \"{Trunc(ListName(home.Title), 40)}\".")
                + (skippedNotSongs > 0 ? $" {skippedNotSongs} that {(skippedNotSongs == 1 ? "isn't a song was" : "aren't songs were")} left out." : "");
            // Dropped lists join the chain of the list too; nothing is
            // deleted.
            if (newLists.Count > 0)
            {
                // A chain id of zero or below means the list has no chain to record the dropped
                // lists in.
                long chainId = ChainOfList(home);
                if (chainId > 0)
                {
                    foreach (var l in newLists)
                        if (!_store.IsInChain(chainId, l.Id))
                            _store.AddExistingToChain(chainId, l.Id);
                    RefreshChainIfShown(chainId);
                }
            }
            // A mix that gained songs follows with its name.
            if (IsMix(home.Id) && added > 0) MixGrew(newLists);
            return true;
        }

        // A saved chain on the 2nd is not written into; only unsaved chains there take the songs
        // directly.
        if (vm.IsStage && !IsUnsavedChain(vm.ChainId))
        {
            // A saved chain on the 2nd isn't written into: the drop
            // lands on the stage's front instead.
            var lcaptured = (group is { Length: > 1 } ? group : new[] { bid })
                .ToArray();
            Log.Write($"[music] 🎼 list drop on the 2nd's saved chain {vm.ChainId} \"{vm.Title}\" — not written into it; → the draft's front");
            if (!LandOnStageFront(lcaptured))
                Status.Text = $"✎ \"{Trunc(vm.Title, 40)}\" wasn't changed — load it on the 2nd again, then drop {what} there.";
            return true;
        }

        // Any other list chain: the dropped lists and their songs are
        // written into its order.
        var already = _store.GetChainOrder(vm.ChainId).ToHashSet();
        // New list tiles go first, then their songs; ids already in the chain and repeats are
        // dropped so the order holds each id once.
        var add = newLists
            .Select(l => l.Id).Concat(songs.Select(s => s.Id))
            .Distinct().Where(id => !already.Contains(id)).ToArray();
        if (add.Length == 0)
        {
            Status.Text = songs.Count == 0
                ? $"🎵 {what} is empty — nothing to add."
                : $"🎵 Everything from {what} is already in \"{vm.Title}\".";
            return true;
        }
        // Order is set once with the whole group placed at the drop point.
        _store.SetChainOrder(vm.ChainId, GroupDropOrder(vm, add, e));
        RefreshChainIfShown(vm.ChainId);
        // Counts only songs; the list tiles are reported separately.
        int songsAdded = songs.Count(s => !already.Contains(s.Id));
        Log.Write($"[music] 🎼 list drop: {newLists.Count} list(s) [{string.Join(",", newLists.Select(l => l.Id))}] → chain {vm.ChainId} \"{vm.Title}\" — {songsAdded} new of {songs.Count} (+ the list tile{(newLists.Count == 1 ? "" : "s")})");
        Status.Text = $"🎵 {what} → \"{vm.Title}\" — {songsAdded} song{(songsAdded == 1 ? "" : "s")} beside {(newLists.Count == 1 ? "its chain's tile" : "their chains' tiles")}"
            + (songsAdded < songs.Count ? $" ({songs.Count - songsAdded} already there)." : ".");
        return true;
    }

    /// <summary>
    /// Order matters: the chains reload before the 2nd, topic bar and trail buttons are repainted
    /// from them.
    /// </summary>
    void AfterListsChanged()
    {
        Reload(false);
        RefreshSecondChain();
        BuildTopicBar();
        ScheduleGalleryWarm();
        PaintMusicTrailBtns();
        RefreshViewedTrail();
    }

    // — The music player —

    List<long> MusicTrail()
    {
        // The trail is read from settings once and then kept in memory; unparseable or
        // non-positive ids are discarded.
        if (_musicTrail is not null) return _musicTrail;
        _musicTrail = (_store.GetSetting(MusicTrailKey) ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => long.TryParse(s, out var v) ? v : 0L)
            .Where(id => id > 0).ToList();
        // Starting position is the newest step; on an empty trail this is -1.
        _musicTrailAt = _musicTrail.Count - 1;
        return _musicTrail;
    }
    void SaveMusicTrail()
    { try { _store.SetSetting(MusicTrailKey, string.Join(",", MusicTrail())); } catch { } }

    /// <summary>A list starting on the player becomes the latest trail
    /// step. The trail follows LISTS only.</summary>
    void MusicTrailRecord(long plId)
    {
        // Steps taken by ◀/▶ themselves set _musicTrailNav and are not recorded again.
        if (_musicTrailNav || plId <= 0) return;
        var trail = MusicTrail();
        // Replaying the current step adds nothing.
        if (_musicTrailAt >= 0 && _musicTrailAt < trail.Count && trail[_musicTrailAt] == plId) return;
        // Like browser history: recording after stepping back cuts off the forward steps.
        if (_musicTrailAt >= 0 && _musicTrailAt < trail.Count - 1)
            trail.RemoveRange(_musicTrailAt + 1, trail.Count - _musicTrailAt - 1);
        // A list appears once; replaying an older list moves it to the end.
        trail.Remove(plId);
        trail.Add(plId);
        // The trail keeps at most the 30 latest steps; the oldest go first.
        if (trail.Count > 30) trail.RemoveRange(0, trail.Count - 30);
        _musicTrailAt = trail.Count - 1;
        SaveMusicTrail();
    }

    /// <summary>The trail step if it's still there: a music LIST block,
    /// in the 🎼 Music Chains chain.</summary>
    Block? LiveList(long id)
    {
        try
        {
            // A step counts only while it is a list block still in the music chains chain; any
            // store error counts as gone.
            long chain = _store.GetOrCreateChainByTitle(MusicListsChain);
            var b = _store.GetBlock(id);
            return b is { Proc: PlaylistProc } && _store.IsInChain(chain, id) ? b : null;
        }
        catch { return null; }
    }

    int MusicTrailNext(int dir)
    {
        var trail = MusicTrail();
        // Walks in dir (-1 back, 1 forward) past dead steps to the nearest live one; -1 when none
        // is left.
        for (int i = _musicTrailAt + dir; i >= 0 && i < trail.Count; i += dir)
            if (LiveList(trail[i]) is not null) return i;
        return -1;
    }

    /// <summary>◀ / ▶ — through the player's trail of lists.</summary>
    void MusicTrailStep(int dir)
    {
        int i = MusicTrailNext(dir);
        if (i < 0) return;
        var b = LiveList(MusicTrail()[i]);
        if (b is null) return;
        _musicTrailAt = i;
        _musicTrailNav = true;
        // The flag is cleared in finally so a failed open can't stop later plays being recorded.
        try { OpenListInPlayer(b); } finally { _musicTrailNav = false; }
        SaveMusicTrail();
        PaintMusicTrailBtns();
        Log.Write($"[music] {(dir < 0 ? "◀" : "▶")} trail → \"{b.Title}\" ({i + 1}/{MusicTrail().Count})");
    }

    void PaintMusicTrailBtns() { EnsureMusicTrailBtns(); det(_musicBackBtn, -1, "Back to the chain before"); det(_musicFwdBtn, 1, "Forward to the next chain"); }

    /// <summary>The player's ◀ ▶ along the list trail sit beside its pop-out pill, put back when
    /// the player's head is rebuilt.</summary>
    void EnsureMusicTrailBtns()
    {
        if (_musicPopBtn?.Parent is not System.Windows.Controls.DockPanel head) return;
        if (_musicBackBtn?.Parent == head && _musicFwdBtn?.Parent == head) return;
        System.Windows.Controls.Button Make(string glyph, int dir)
        {
            var b = new System.Windows.Controls.Button
            {
                Content = glyph, Focusable = false, Cursor = System.Windows.Input.Cursors.Hand, Padding = new Thickness(8, 2, 8, 3), Margin = new Thickness(4, 0, 0, 0),
                Background = Ui.Brush("#33FFFFFF"), Foreground = Ui.Brush("#F0F0F4"), BorderThickness = new Thickness(0), FontWeight = FontWeights.Bold
            };
            b.Click += (_, e) => { e.Handled = true; MusicTrailStep(dir); };
            System.Windows.Controls.DockPanel.SetDock(b, System.Windows.Controls.Dock.Right);
            return b;
        }
        (_musicBackBtn?.Parent as System.Windows.Controls.Panel)?.Children.Remove(_musicBackBtn);
        (_musicFwdBtn?.Parent as System.Windows.Controls.Panel)?.Children.Remove(_musicFwdBtn);
        _musicFwdBtn = Make("▶", 1);
        _musicBackBtn = Make("◀", -1);
        int at = head.Children.IndexOf(_musicPopBtn) + 1;
        head.Children.Insert(at, _musicFwdBtn);
        head.Children.Insert(at + 1, _musicBackBtn);
    }

    // — Mix-up of two lists on the player —

    bool IsMix(long plId) => _mix is not null && _mix.List.Id == plId;

    /// <summary>A superseded or removed temporary is not a surviving
    /// chain: drop its player-loop key (block IDs can be reused).</summary>
    void ForgetMixKey(MixState m)
    {
        // The key is only cleared when it still begins with this mix's id, so a reused id's key
        // set by another list survives.
        if ((_store.GetSetting(m.Key) ?? "").StartsWith(m.List.Id + ",", StringComparison.Ordinal))
            _store.SetSetting(m.Key, "");
    }

    /// <summary>Lists dropped onto the playing list: a new, unsaved mix
    /// of its songs and theirs, in a chain of its own shown on the 2nd.
    /// Nothing is saved until it is named.</summary>
    void StartMix(Block from, List<Block> songs, List<Block> lists)
    {
        var tracks = PlaylistTrackIds(from.Id);
        var merged = new List<long>(tracks);
        // Songs already in the playing list keep their place; new ones are appended in drop order.
        foreach (var s in songs) if (!merged.Contains(s.Id)) merged.Add(s.Id);
        string fromName = ListName(from.Title);
        string addName = string.Join(" + ", lists.Select(l => ListName(l.Title)));
        // No new song means no mix is made.
        if (merged.Count == tracks.Count)
        {
            Status.Text = $"🎵 Every song from \"{Trunc(addName, 40)}\" is already in \"{Trunc(fromName, 40)}\" — nothing new to add."; return;
        }
        bool intoPlay = PlayerIsPlaying();
        // An unsaved mix that's playing right now isn't replaced.
        if (intoPlay && _mix is { Gone: false } open && _musicBlock?.Id == open.List.Id)
        {
            Log.Write($"[mix] \"{addName}\" onto \"{fromName}\" — not mixed: the unsaved \"{open.Suggested}\" is playing");
            Status.Text = $"🎵 \"{Trunc(open.Suggested, 40)}\" is playing and isn't saved yet — click its name on the player to keep it (or pause it), then drop \"{Trunc(addName, 40)}\" again.";
            return;
        }
        // Any older mix ends before the new one is built, so only one mix exists at a time.
        DiscardMixForReplacement("a new mix replaced it");
        try
        {
            string title = fromName + " + " + addName;
            string mixTitle = "🎵 " + title;
            // Chain titles are kept unique; a repeat gets a unique variant.
            if (_store.FindChainByTitle(mixTitle) is not null)
                mixTitle = UniqueChainTitle(mixTitle);
            var chain = _store.CreateChain(mixTitle, ChainKind.Topic);
            var pl = _store.AddBlock(new Block
            {
                Title = mixTitle, AppName = "Playlist", Proc = PlaylistProc,
                OcrText = "music list mix " + title,
                CreatedUtc = DateTime.UtcNow,
            }, chain.Id);
            // A block id of zero or below means the write failed; nothing else is created.
            if (pl.Id <= 0) { Log.Write("[mix] the mix block wasn't written"); return; }
            _store.SetMeta(pl.Id, "@plkind=music\n@tracks=" + string.Join(",", merged));
            foreach (long id in merged)
                if (!_store.IsInChain(chain.Id, id))
                    _store.AddExistingToChain(chain.Id, id);
            // The source list and the dropped lists join the mix's chain as tiles beside the
            // songs.
            foreach (var l in lists.Prepend(from))
                if (!_store.IsInChain(chain.Id, l.Id))
                    _store.AddExistingToChain(chain.Id, l.Id);
            _store.SetSetting(MusicChainKey(pl.Id), chain.Id.ToString());
            // Stored as "mixId,chainId,fromId".
            _store.SetSetting(MusicMixKey, $"{pl.Id},{chain.Id},{from.Id}");
            _mix = new MixState { List = _store.GetBlock(pl.Id) ?? pl,
                Chain = chain.Id, From = from.Id, Suggested = title };
            _mixTyped = false;
            int gained = merged.Count - tracks.Count;
            Log.Write($"[mix] \"{fromName}\" ({tracks.Count}) + [{string.Join(",", lists.Select(l => l.Id))}] → mix {pl.Id} / chain {chain.Id}: {merged.Count} song(s), {gained} new — unsaved");

            // The mix lives on the 2nd from its first move; the 1st
            // stays where it was.
            long was = _secondChainId;
            string via = "2nd";
            OpenSecondChain(chain.Id, 0, false);
            Log.Write($"[mix] mix chain {chain.Id} → the 2nd (it held chain {was}; the 1st untouched)");
            string askHow = "Save as… is on the 2nd's title — or leave it: it all plays, nothing is kept.";
            string cur = intoPlay ? SoundingName() : "";
            // The player is only handed over when it was playing the list the mix grew from; the
            // current song then keeps sounding.
            if (intoPlay && _mix is { } started && _musicBlock?.Id == from.Id
                && HandPlayerTo(started.List))
            {
                started.Mounted = true;
                Status.Text = $"🎵 \"{Trunc(cur, 40)}\" keeps playing — {gained} song{(gained == 1 ? "" : "s")} from \"{Trunc(addName, 40)}\" join the player's queue. "
                    + askHow;
            }
            else
            {
                if (intoPlay)
                    Log.Write($"[mix] the player keeps playing \"{cur}\" — the mix waits on the {via} for a song click");
                else
                {
                    EnsurePlayerShows(_mix.List);
                    ViewedScroll.ScrollToHorizontalOffset(0);
                }
                Status.Text = (intoPlay
                    ? $"🎵 \"{Trunc(fromName, 40)}\" + {gained} song{(gained == 1 ? "" : "s")} from \"{Trunc(addName, 40)}\" — on the {via}; click a song there to play them, " +
                        $"\"{Trunc(cur, 40)}\" keeps playing until you do. "
                    : $"🎵 \"{Trunc(fromName, 40)}\" + {gained} song{(gained == 1 ? "" : "s")} from \"{Trunc(addName, 40)}\" — on the {via} and the player. ")
                    + askHow;
            }
        }
        catch (Exception ex)
        { Log.Write("[mix] start: " + ex.Message); Status.Text = "🎵 Couldn't make the mix — see the log."; }
    }

    void MixGrew(List<Block> lists)
    {
        if (_mix is null || lists.Count == 0) return;
        string add = string.Join(" + ", lists.Select(l => ListName(l.Title)));
        // The suggestion follows the music: the default gives way to the
        // added lists, later ones are appended; the box follows until
        // something is typed.
        _mix.Suggested = _mix.SuggestedDefault ? add : _mix.Suggested + " + " + add;
        _mix.SuggestedDefault = false;
        // Once the user has typed a name, the box is left alone.
        if (!_mixTyped && _mixBox is not null)
        {
            _mixBox.Text = _mix.Suggested;
            _mixBox.SelectAll();
        }
        _mix.Dismissed = false; // the music changed: its question comes back once
        if (_musicBlock?.Id == _mix.List.Id) ShowMixAsk(_mixPop?.IsOpen != true);
        // The mix's OWN page keeps its name current.
        try
        {
            string title = "🎵 " + _mix.Suggested;
            // Another chain with the same title forces a unique one; the mix's own chain may keep
            // its title.
            if (_store.FindChainByTitle(title) is { } dup && dup != _mix.Chain)
                title = UniqueChainTitle(title);
            _store.RenameChain(_mix.Chain, title);
            _store.UpdateTitle(_mix.List.Id, title);
            _mix.List.Title = title;
            if (_musicBlock?.Id == _mix.List.Id)
            {
                _musicBlock.Title = title;
                PaintMusicName();
            }
            RefreshSecondChain();
        }
        catch (Exception ex) { Log.Write("[mix] grow name: " + ex.Message); }
        AskNameInTitle(_mix.Chain);
    }

    /// <summary>SAVE: the mix becomes YOUR list — named by the title and
    /// put with the others in the music chains; none of the old chains
    /// changes.</summary>
    void SaveMix(string name)
    {
        var m = _mix;
        if (m is null) return;
        // The music mark is stripped so the saved name doesn't carry it twice; a blank name falls
        // back to the suggestion.
        name = name.Replace("🎵", "").Trim();
        if (name.Length == 0) name = m.Suggested;
        try
        {
            // _mix is cleared first so the mix is no longer treated as unsaved once saving begins.
            _mix = null;
            ForgetMixKey(m);
            long musicChain = _store.GetOrCreateChainByTitle(MusicListsChain);
            if (musicChain > 0 && !_store.IsInChain(musicChain, m.List.Id))
                _store.AddExistingToChain(musicChain, m.List.Id);
            var fresh = _store.GetBlock(m.List.Id) ?? m.List;
            // A saved played chain also gets every song of the list written into its chain.
            if (m.PlaysChain > 0)
                // A played chain saved: every song of the list joins the
                // new chain too.
                foreach (long id in PlaylistTrackIds(fresh.Id))
                    if (!_store.IsInChain(m.Chain, id))
                        _store.AddExistingToChain(m.Chain, id);
            RenameMusicList(fresh, name);
            MusicTrailRecord(fresh.Id);
            PaintMusicTrailBtns();
            CloseMixAsk(false);
            string was = m.PlaysChain > 0
                ? ListName(_store.GetChain(m.PlaysChain)?.Title ?? "the chain")
                : _store.GetBlock(m.From) is { } source ? ListName(source.Title) : "the chain";
            Log.Write($"[mix] saved as a new list \"{name}\" (block {fresh.Id}, chain {m.Chain}{(m.Fresh ? ", born from a CLEAR" : m.PlaysChain > 0 ? $", the songs of chain {m.PlaysChain}" : "")})");
            Status.Text = m.Fresh
                ? $"🎵 Saved — \"{Trunc(name, 40)}\" is a new chain, with your others in {MusicListsChain}."
                : $"🎵 Saved — \"{Trunc(name, 40)}\" is a new chain, with your others in {MusicListsChain}. \"{Trunc(was, 40)}\" is as it was.";
        }
        catch (Exception ex) { Log.Write("[mix] save: " + ex.Message); Status.Text = "🎵 Couldn't save the mix — see the log."; }
    }

    /// <summary>"▶" in the ask — PLAY THE MIX as it stands; it stays
    /// unsaved.</summary>
    void PlayMix()
    {
        var m = _mix;
        if (m is null) return;
        m.Dismissed = true; // you play it where it is — from here on it's
        CloseMixAsk(false); // just the list; no SAVE question again
        // Same list loaded: only resume if not already playing. Another list loaded: mount the mix
        // from its first song.
        if (_musicBlock?.Id == m.List.Id && _music is not null)
        { if (_musicPlayGlyph?.Text != "⏸") ToggleMusic(); }
        else if (_musicBlock?.Id != m.List.Id)
        {
            var (songs, _, _) = ReadPlaylist(m.List);
            if (songs.Count > 0) MountMusicPlayer(m.List, songs, 0, TimeSpan.Zero, true);
        }
        string subject = m.Fresh ? "the new chain"
            : m.PlaysChain > 0 ? $"\"{Trunc(m.Suggested, 40)}\"" : "the new chain";
        Log.Write($"[mix] just play — {(m.Fresh ? "new list" : m.PlaysChain > 0 ? "played chain" : "mix")} {m.List.Id} plays unsaved");
        Status.Text = m.Fresh
            ? $"🎵 Playing {subject} — it keeps its songs under \"{Trunc(m.Suggested, 40)}\" until you name it (click its name)."
            : $"🎵 Playing {subject} — it isn't saved: it goes when another chain goes on the player. Click its name to keep it.";
    }

    /// <summary>Ends the unsaved mix, if there is one. Safe to call when
    /// there's no mix.</summary>
    void DiscardMix(string why) => DiscardMixState(_mix, why);

    /// <summary>
    /// A fresh list with songs is kept instead of discarded, but only while KeepUnnamedNewChains is
    /// set.
    /// </summary>
    bool FilledNewList(MixState? m) =>
        KeepUnnamedNewChains && m is { Fresh: true, Gone: false }
        && PlaylistTrackIds(m.List.Id).Count > 0;

    void KeepMixState(MixState m, string why)
    {
        m.Gone = true;
        if (ReferenceEquals(_mix, m)) { _mix = null; CloseMixAsk(true); }
        if (ReferenceEquals(_fresh, m)) _fresh = null;
        ForgetMixKey(m);
        KeepFilledNewList(m.List.Id, m.Chain, m.SuggestedDefault ? "" : m.Suggested, why, true);
    }

    /// <summary>End the mix being replaced: a filled new list is kept,
    /// anything else is discarded, and the player lets go of it.</summary>
    void DiscardMixForReplacement(string why)
    {
        var m = _mix;
        if (m is null) return;
        // A kept list still lets go of the player, with a different stop flag than a discard.
        if (FilledNewList(m)) { KeepMixState(m, why); if (_musicBlock?.Id == m.List.Id) StopMusic(true); return; }
        if (_musicBlock?.Id == m.List.Id) StopMusic(false);
        DiscardMixState(m, why, true, false);
    }

    void DiscardMixState(MixState? m, string why, bool restoreStage = true, bool explicitDelete = false)
    {
        // Gone makes repeat calls do nothing.
        if (m is null || m.Gone) return;
        // An explicit delete discards even a filled new list.
        if (!explicitDelete && FilledNewList(m)) { KeepMixState(m, why); return; }
        m.Gone = true;
        if (_musicBlock?.Id == m.List.Id) StopMusic(false);
        if (ReferenceEquals(_mix, m)) { _mix = null; CloseMixAsk(true); }
        if (ReferenceEquals(_fresh, m)) _fresh = null;
        try
        {
            ForgetMixKey(m);
            // Both read before the records go, since the removal changes what they would show.
            bool wasOnSecond = _secondChainId == m.Chain;
            bool mixIsTop = _chains.FirstOrDefault()?.ChainId == m.Chain;
            // clean is false when the chain is kept because it is no longer the mix's own.
            bool clean = DropMixRecords(m.List.Id, m.Chain, m.From);
            if (clean && _clearedFromId == m.Chain && _secondChainId <= 0
                && StageEmptyPanel.Visibility == Visibility.Visible)
            {
                // The unsaved first list is gone: the bring-back control
                // points at the chain it came from, if any.
                long restoredFrom = _store.GetBlock(m.From) is { } source
                    ? ChainOfList(source) : 0;
                _clearedFromId = restoredFrom;
                LabelBringBack(restoredFrom > 0
                    ? ChainDisplayName(_store.GetChain(restoredFrom)?.Title ?? "") : "");
                StageBringBackBtn.Visibility = restoredFrom > 0
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            // its 2nd tile, if the 2nd held one
            foreach (var fe in ViewedStrip.Children.OfType<FrameworkElement>()
                         .Where(f => f.Tag is Block b && b.Id == m.List.Id).ToList())
                ViewedStrip.Children.Remove(fe);
            // THE MIX LEAVES THE MUSIC TRAIL: it was a step on ◀/▶ —
            // once the mix is dead, its step goes too.
            var trail = MusicTrail();
            // The trail position is clamped so it never points past the end after the removal.
            if (trail.Remove(m.List.Id)) { _musicTrailAt = Math.Min(_musicTrailAt, trail.Count - 1); SaveMusicTrail(); }
            _history.RemoveAll(h => h is ChainHist ch && ch.Id == m.Chain);
            if (mixIsTop) Reload(false);
            // The 2nd falls back to the source list's chain, or to the cleared rail for a fresh
            // list or when no chain is found.
            if (wasOnSecond && restoreStage)
            {
                // restore the 2nd: the chain of the list the mix came
                // from — or the cleared rail
                var back = _store.GetBlock(m.From);
                long chain = back != null ? ChainOfList(back) : 0;
                if (m.Fresh)
                    ShowClearedRail(chain,
                        back != null ? ChainDisplayName(_store.GetChain(chain)?.Title ?? back.Title) : "");
                else if (chain > 0)
                    OpenSecondChain(chain, 0, false);
                else ShowClearedRail(0, ""); // back to before
            }
            PaintMusicTrailBtns();
            Log.Write($"[mix] unsaved {(m.Fresh ? "new list" : "mix")} {m.List.Id} ended ({why}) — " +
                (clean ? $"block + chain {m.Chain} gone" : $"block gone; chain {m.Chain} KEPT (not the mix's own any more)") + ", the lists untouched");
        }
        catch (Exception ex) { Log.Write("[mix] discard: " + ex.Message); }
    }

    /// <summary>Is <paramref name="chainId"/> the 1st's fresh work (a
    /// mix built from an emptied first) — still unnamed?</summary>
    bool IsFresh(long chainId) => _fresh is not null && _fresh.Chain == chainId;
}
