/*
 * Manages two kinds of unsaved music list: a "fresh" list that starts empty when the 2nd is
 * cleared, and a "mix" that collects the songs of a chain played from the 2nd. Each is a MixState
 * held in _fresh or _mix. Each also has a setting (MusicFreshKey or MusicMixKey) holding
 * "listId,chainId,fromId[,fresh]", which CleanLeftoverMix uses at the next start to keep or remove
 * what is left. Song clicks on either stage find a music list and pass it to PlayListFromSong,
 * which jumps within the mounted list or mounts a new one. When the fresh list mounts,
 * MixAfterMount turns it into the mix and moves its setting to the mix key. KeepFilledNewList
 * renames a list and files it on the music collection, while DropMixRecords deletes the block,
 * sometimes its chain, and the settings that point at them.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Speech.Recognition;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using QRCoder;
using System.Text.Json;
using WinRT.Interop;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using FlowDirection = System.Windows.FlowDirection;
using Image = System.Windows.Controls.Image;
using Key = System.Windows.Input.Key;
using ListBox = System.Windows.Controls.ListBox;
using Mouse = System.Windows.Input.Mouse;
using MessageBox = System.Windows.MessageBox;
using MouseButton = System.Windows.Input.MouseButton;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Rectangle = System.Windows.Shapes.Rectangle;
using RichTextBox = System.Windows.Controls.RichTextBox;
using Screen = System.Windows.Forms.Screen;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;
using UserControl = System.Windows.Controls.UserControl;
using Window = System.Windows.Window;

namespace Recall;

public partial class MainWindow : Window
{
    /// <summary>Clearing the 2nd starts a FRESH list: a new "🎵 New chain" with an empty
    /// music block, opened on the 2nd and waiting for songs to land.</summary>
    private void StartFreshList(Block cleared)
    {
        // Only one fresh list is tracked at a time, so an earlier one goes to DiscardMixState
        // before its replacement is made.
        if (_fresh != null)
            DiscardMixState(_fresh, "a newer one replaced it", false, false);
        try
        {
            string title = "🎵 New chain";
            // If the default title is taken, UniqueChainTitle's result is used, and both the chain
            // and the block below get that same title.
            if (_store.FindChainByTitle(title).HasValue)
                title = UniqueChainTitle(title);
            Chain chain = _store.CreateChain(title, ChainKind.Topic);
            // The list is an ordinary block marked with PlaylistProc. Its OcrText gives it
            // searchable words, for example "music list new New chain" once the emoji is stripped
            // and trimmed.
            Block list = _store.AddBlock(new Block
            {
                Title = title,
                AppName = "Playlist",
                Proc = PlaylistProc,
                OcrText = "music list new " + title.Replace("🎵", "").Trim(),
                CreatedUtc = DateTime.UtcNow
            }, chain.Id);
            // An id of zero or less means AddBlock did not write the block, so the cleared list's
            // rail is shown again instead of opening an empty 2nd.
            if (list.Id <= 0)
            {
                Log.Write("[mix] the new list's block wasn't written");
                ShowClearedRail(cleared != null ? ChainOfList(cleared) : 0L, cleared != null ? ListName(cleared.Title) : "");
                return;
            }
            // The meta marks the block as a music playlist with an empty track list; songs are
            // added to it later.
            _store.SetMeta(list.Id, "@plkind=music\n@tracks=");
            _store.SetSetting(MusicChainKey(list.Id), chain.Id.ToString());
            // The record reads "list,chain,from", for example "41,7,12", or "41,7,0" when no list
            // was cleared; CleanLeftoverMix reads it at startup.
            _store.SetSetting(MusicFreshKey, $"{list.Id},{chain.Id},{cleared?.Id ?? 0L}");
            // Dismissed stays true so no naming offer shows until songs land. AwaitingSongs is the
            // flag MixSongsLanded and MixAfterMount look for. The suggested name is the day in
            // "MMM d" form, and SuggestedDefault marks it as not chosen by the user.
            _fresh = new MixState
            {
                List = _store.GetBlock(list.Id) ?? list,
                Chain = chain.Id,
                From = cleared?.Id ?? 0L,
                Fresh = true,
                AwaitingSongs = true,
                Dismissed = true,
                Suggested = $"Music · {DateTime.Now:MMM d}",
                SuggestedDefault = true,
                Key = MusicFreshKey
            };
            OpenSecondChain(chain.Id, 0L, false);
            // playingOn names another list that is still mounted, if there is one; it only feeds
            // the log and status text.
            string playingOn = _music != null && _musicBlock != null && _musicBlock.Id != list.Id ? ListName(_musicBlock.Title) : "";
            Log.Write($"[mix] 🧹 {(cleared != null ? "CLEAR on \"" + cleared.Title + "\"" : "music dropped on the cleared 2nd")} → a new list {list.Id} / chain {chain.Id} waits on the 2nd{(playingOn.Length > 0 ? " (\"" + playingOn + "\" plays on)" : "")}");
            Status.Text = "🎵 Cleared — a new chain is ready on the 2nd: drop music chains or songs on it, or tick songs."
                + (playingOn.Length > 0 ? " \"" + Trunc(playingOn, 40) + "\" keeps playing until they land." : "");
        }
        catch (Exception ex)
        {
            Log.Write("[mix] new list: " + ex.Message);
        }
    }

    /// <summary>The first songs reached the mix's list: stop waiting and ask for a name.</summary>
    private void MixSongsLanded(Block pl)
    {
        // Only the current mix reacts, and only while it is still waiting for its first songs;
        // later arrivals change nothing.
        if (_mix == null || _mix.List.Id != pl.Id || !_mix.AwaitingSongs)
            return;
        _mix.AwaitingSongs = false;
        _mix.Dismissed = false;
        // ShowMixAsk is posted at Loaded priority so it runs after the work queued now.
        // AskNameInTitle runs at once and clears Dismissed on whichever state holds the chain.
        Dispatcher.BeginInvoke(new Action(() => ShowMixAsk(true)), DispatcherPriority.Loaded);
        AskNameInTitle(_mix.Chain);
    }

    /// <summary>
    /// Called when the 2nd changes chain; staying on the fresh list's own chain keeps everything as
    /// it is.
    /// </summary>
    private void FreshOnStageChange(long toChainId)
    {
        if (_fresh == null || toChainId == _fresh.Chain)
            return;
        // A fresh list that already has songs is kept when the 2nd leaves it; an empty one is
        // discarded.
        if (KeepFreshIfFilled("the 2nd moved on"))
            return;
        DiscardMixState(_fresh, "the 2nd moved on before anything was added", false, false);
    }

    /// <summary>
    /// Returns true only when the fresh list has songs and was handed to KeepMixState; otherwise
    /// nothing changes.
    /// </summary>
    private bool KeepFreshIfFilled(string why)
    {
        if (_fresh == null || !FilledNewList(_fresh))
            return false;
        KeepMixState(_fresh, why);
        return true;
    }

    /// <summary>Keeps a new list that got songs: it joins 🎼 Music Chains and its chain and
    /// block take the given name, or "Music · date" when none was given.</summary>
    private void KeepFilledNewList(long blockId, long chainId, string name, string why, bool live = false)
    {
        try
        {
            Block block = _store.GetBlock(blockId);
            if (block == null)
                return;
            // The collection chain is fetched or created by title, and the block joins it only if
            // not already there, so keeping a list twice adds no duplicate.
            long collection = _store.GetOrCreateChainByTitle(MusicListsChain);
            if (collection > 0 && !_store.IsInChain(collection, blockId))
                _store.AddExistingToChain(collection, blockId);

            // For example, "🎵 Road trip" becomes bare "Road trip" and then title "🎵 Road trip". An
            // empty name gives "🎵 Music · " plus the block's local creation day.
            string bare = name.Replace("🎵", "").Trim();
            string title = "🎵 " + (string.IsNullOrEmpty(bare) ? $"Music · {block.CreatedUtc.ToLocalTime():MMM d}" : bare);
            long? taken = _store.FindChainByTitle(title);
            // A title already held by this same chain is fine; one held by a different chain is
            // replaced by UniqueChainTitle's result.
            if (taken.HasValue && taken.GetValueOrDefault() != chainId)
                title = UniqueChainTitle(title);
            // The chain and its portal titles are renamed only while the chain still exists; the
            // block's title is updated either way.
            if (chainId > 0 && _store.GetChain(chainId) != null)
            {
                _store.RenameChain(chainId, title);
                _store.UpdatePortalTitles(chainId, title);
            }
            _store.UpdateTitle(blockId, title);
            // When this list is the one mounted, the in-memory block is renamed and the name
            // repainted, so the player shows the new name without remounting.
            if (_musicBlock?.Id == blockId)
            {
                _musicBlock.Title = title;
                PaintMusicName();
            }
            Log.Write($"[mix] the new list {blockId} held {PlaylistTrackIds(blockId).Count} song(s) — kept as \"{title}\" ({why}), on {MusicListsChain}");

            // CleanLeftoverMix passes false, since at startup there are no tiles or bars to
            // refresh.
            if (live)
            {
                Block fresh = _store.GetBlock(blockId) ?? block;
                // Matching tiles are collected with ToList before Children changes, because
                // changing a collection while enumerating it throws. The music tile itself is left
                // out.
                var tiles = ViewedStrip.Children.OfType<FrameworkElement>()
                    .Where(f => f.Tag is Block t && t.Id == blockId && !ReferenceEquals(f, _musicTile))
                    .ToList();
                foreach (FrameworkElement tile in tiles)
                {
                    // Each tile is replaced at the same index by a rest tile built from the
                    // reloaded block, so the strip keeps its order.
                    int at = ViewedStrip.Children.IndexOf(tile);
                    ViewedStrip.Children.RemoveAt(at);
                    ViewedStrip.Children.Insert(at, MakePlaylistRestTile(fresh, ViewedTileHeight()));
                }
                Status.Text = "🎵 Your new chain is kept as \"" + Trunc(ListName(title), 40) + "\" — with your others on 🎼 Music Chains; rename it any time.";
                // Reload and the bar repaints are posted at Background priority, so they run after
                // the current handler returns.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Reload(false);
                    BuildTopicBar();
                    PaintMusicTrailBtns();
                }), DispatcherPriority.Background);
            }
        }
        catch (Exception ex)
        {
            Log.Write("[mix] keep new list: " + ex.Message);
        }
    }

    /// <summary>Removes an unsaved mix: its block, its chain when that holds nothing but the
    /// mix's songs, and every setting that points at them. True when the chain went.</summary>
    private bool DropMixRecords(long blockId, long chainId, long fromId)
    {
        bool chainDropped = false;
        if (chainId > 0)
        {
            Chain chain = _store.GetChain(chainId);
            // The chain counts as the mix's if it holds the block. It also counts if the block's
            // music-chain setting points at it and its title starts with 🎵.
            if (chain != null
                && (_store.IsInChain(chainId, blockId)
                    || (_store.GetSetting(MusicChainKey(blockId)) == chainId.ToString() && chain.Title.StartsWith("🎵"))))
            {
                // mine is the list's track ids plus the list itself. others counts the remaining
                // non-playlist blocks. For example, a chain holding list 41, tracked songs 5 and
                // 6, and note 9 gives others = 1, so the chain stays.
                HashSet<long> mine = PlaylistTrackIds(blockId).ToHashSet();
                mine.Add(blockId);
                int others = _store.GetBlocks(chainId).Count(b => !mine.Contains(b.Id) && b.Proc != PlaylistProc);
                if (others > 0)
                {
                    Log.Write($"[mix] chain {chainId} \"{chain.Title}\" also holds {others} block(s) that aren't the mix's songs — it stays");
                }
                else
                {
                    // Before the chain is deleted, the pin, favourites, history entries and tucked
                    // chip that name it are cleared, so none point to a chain that no longer
                    // exists.
                    if (_pinnedChainId == chainId || _store.GetSetting("pinnedChainId") == chainId.ToString())
                    {
                        _pinnedChainId = 0;
                        _store.SetSetting("pinnedChainId", "0");
                    }
                    if (_favs.Remove(chainId))
                    {
                        SaveFavourites();
                        BuildFavShelf();
                    }
                    _history.RemoveAll(h => h is ChainHist ch && ch.Id == chainId);
                    if (_tuckedChainId == chainId)
                    {
                        _tuckedChainId = 0;
                        _tuckedName = "";
                        ShowReopenChip(false);
                    }
                    _store.DeletePortalsTo(chainId);
                    _store.DeleteChain(chainId);
                    chainDropped = true;
                }
            }
        }
        // The block is deleted whether or not its chain was.
        if (_store.GetBlock(blockId) != null)
            _store.DeleteBlocks(new List<long> { blockId });
        _store.SetSetting(MusicChainKey(blockId), "");
        // If the current-music setting named this block, it moves to the mounted list when that is
        // a different one, otherwise to fromId (which may be 0).
        if (_store.GetSetting(MusicCurrentKey) == blockId.ToString())
            _store.SetSetting(MusicCurrentKey, _musicBlock != null && _musicBlock.Id != blockId ? _musicBlock.Id.ToString() : fromId.ToString());
        // If the stage last showed this chain, it falls back to the chain of the list the mix came
        // from, or to empty when there is none.
        if (_store.GetSetting("stage:last") == chainId.ToString())
        {
            Block from = _store.GetBlock(fromId);
            long fromChain = from != null ? ChainOfList(from) : 0L;
            _store.SetSetting("stage:last", fromChain > 0 ? fromChain.ToString() : "");
        }
        return chainDropped;
    }

    /// <summary>At startup: mixes and new lists left unsaved last time are cleared away.</summary>
    private void CleanLeftoverMix()
    {
        // Both records are handled the same way, each in its own try, so a failure on one does not
        // skip the other.
        foreach (string key in new[] { MusicMixKey, MusicFreshKey })
        {
            try
            {
                // For example, "41,7,12,fresh" gives blockId 41, chainId 7 and fromId 12, with
                // "fresh" in parts[3]. Fewer than three parts or a non-positive block id means
                // there is no record. A chain or from id that fails to parse is left as 0.
                string[] parts = (_store.GetSetting(key) ?? "").Split(',');
                if (parts.Length < 3 || !long.TryParse(parts[0], out long blockId) || blockId <= 0)
                    continue;
                long.TryParse(parts[1], out long chainId);
                long.TryParse(parts[2], out long fromId);
                // The setting is emptied before anything else, so the record is handled only once
                // even if a later step throws.
                _store.SetSetting(key, "");
                long collection = _store.GetOrCreateChainByTitle(MusicListsChain);
                // A block already on the music collection was kept earlier, so it is left alone.
                if (_store.IsInChain(collection, blockId))
                    continue;
                // A list is kept under its default name only when KeepUnnamedNewChains is set, it
                // is a fresh list (by key, or by the "fresh" marker MixAfterMount writes), and it
                // still has songs. Everything else is dropped.
                if (KeepUnnamedNewChains
                    && (key == MusicFreshKey || (parts.Length > 3 && parts[3] == "fresh"))
                    && _store.GetBlock(blockId) != null && PlaylistTrackIds(blockId).Count > 0)
                {
                    KeepFilledNewList(blockId, chainId, "", "ZalveMex restarted", false);
                    continue;
                }
                DropMixRecords(blockId, chainId, fromId);
                Log.Write($"[mix] an unsaved {(key == MusicFreshKey ? "new list" : "mix")} ({blockId}, chain {chainId}) left from last time — cleared");
            }
            catch (Exception ex)
            {
                Log.Write("[mix] leftover: " + ex.Message);
            }
        }
    }

    /// <summary>A song clicked on the 2nd plays from the list behind the 2nd's chain —
    /// the mix, the fresh list, the chain's own list, or a new unsaved one.</summary>
    private bool PlaySongOnSecond(BlockVM vm)
    {
        // Returning false means this method did not take the click: only playable song tiles on
        // the 2nd with real ids, not chain or YouTube hits, are handled.
        if (!vm.OnSecondStage || vm.Source.Id <= 0 || vm.IsChainHit || vm.IsYouTubeHit || !IsPlayableSong(vm.Source))
            return false;
        // The 2nd must show a chain rather than a playlist, and the host's ChainVM must be that
        // same chain.
        if (_secondPlaylistId > 0 || _secondChainId <= 0 || SecondHost.Content is not ChainVM stage || stage.ChainId != _secondChainId)
            return false;
        try
        {
            long cid = _secondChainId;
            Block song = vm.Source;
            // The list is chosen in this order: a live mix that is this chain or plays it, then
            // the fresh list on this chain, then the list that owns the chain.
            Block list = _mix != null && !_mix.Gone && (_mix.Chain == cid || _mix.PlaysChain == cid) ? _mix.List
                : _fresh != null && _fresh.Chain == cid ? _fresh.List
                : ListOwningChain(cid);
            // A list that is not a music list declines the click rather than playing from it.
            if (list != null && PlaylistKind(list.Id) != "music")
                return false;
            bool justPlayed = list == null;
            // With no list, the chain's songs become a new unsaved mix, and justPlayed records
            // that for the messages below.
            if (list == null)
                list = StartChainPlay(cid, stage);
            if (list == null)
                return false;
            // When the mounted mix is already playing this chain, the queue is synced with the
            // stage first, so songs that just landed are on it.
            if (_mix?.List.Id == list.Id && _mix.PlaysChain == cid && _musicBlock?.Id == list.Id)
                ChainPlayFollows(stage);
            if (!PlaylistTrackIds(list.Id).Contains(song.Id))
                AddSongsToPlayer(new List<Block> { song }, "clicked", list, true);
            PlayListFromSong(list, song);
            // The count comes from the in-memory tracks when this list is mounted, and from the
            // stored ids otherwise.
            int count = _musicBlock?.Id == list.Id ? _musicTracks.Count : PlaylistTrackIds(list.Id).Count;
            bool sounds = Current()?.Id == song.Id && CanPlayNow(song);
            Log.Write($"[music] ▶ song {song.Id} clicked on the 2nd (chain {cid}) → \"{list.Title}\" on the player, {count} song(s){(justPlayed ? ", the chain just played — unsaved" : "")}{(sounds ? "" : " — it can't sound (LoadTrack said why)")}");
            // A song that cannot sound still counts as handled: true is returned and the status
            // line is left as it is.
            if (!sounds)
                return true;
            // For example, a count of 1 reads "1 song is" and 3 reads "3 songs are".
            string tail = justPlayed
                ? $"the 2nd's {count} song{(count == 1 ? " is" : "s are")} on the player as \"{Trunc(ListName(list.Title), 40)}\" (not saved — click its name on the player to keep it as a chain)."
                : $"playing \"{Trunc(ListName(list.Title), 40)}\" from here · {count} song{(count == 1 ? "" : "s")}.";
            Status.Text = "▶ \"" + Trunc(CleanSong(song.Title), 40) + "\" — " + tail;
            return true;
        }
        catch (Exception ex)
        {
            Log.Write("[music] song on the 2nd: " + ex.Message);
            return false;
        }
    }

    /// <summary>A song clicked on the 1st, when the 1st shows a list's own chain, plays
    /// from that list.</summary>
    private bool PlaySongOnListChain(BlockVM vm)
    {
        if (vm.OnSecondStage || vm.Source.Id <= 0 || vm.IsChainHit || vm.IsYouTubeHit || !IsPlayableSong(vm.Source))
            return false;
        // Only the first ChainVM counts as the 1st. Search results and entries without a chain id
        // are excluded, and the clicked tile must be one of its blocks.
        ChainVM first = _chains.FirstOrDefault();
        if (first == null || first.IsSearch || first.ChainId <= 0 || !first.Blocks.Contains(vm))
            return false;
        try
        {
            long cid = first.ChainId;
            // Unlike the 2nd, only a mix made from this chain is matched, and no new list is
            // created: without an owning music list the click is declined.
            Block list = _mix != null && !_mix.Gone && _mix.Chain == cid ? _mix.List : ListOwningChain(cid);
            if (list == null || PlaylistKind(list.Id) != "music")
                return false;
            Block song = vm.Source;
            if (!PlaylistTrackIds(list.Id).Contains(song.Id))
                AddSongsToPlayer(new List<Block> { song }, "clicked", list, true);
            PlayListFromSong(list, song);
            int count = _musicBlock?.Id == list.Id ? _musicTracks.Count : PlaylistTrackIds(list.Id).Count;
            bool sounds = Current()?.Id == song.Id && CanPlayNow(song);
            Log.Write($"[music] ▶ song {song.Id} clicked on list chain {cid} (1st) → \"{list.Title}\" on the player from it, {count} song(s){(sounds ? "" : " — it can't sound (LoadTrack said why)")}");
            if (sounds)
                Status.Text = $"▶ \"{Trunc(CleanSong(song.Title), 40)}\" — playing \"{Trunc(ListName(list.Title), 40)}\" from here · {count} song{(count == 1 ? "" : "s")}.";
            return true;
        }
        catch (Exception ex)
        {
            Log.Write("[music] song on a list chain: " + ex.Message);
            return false;
        }
    }

    /// <summary>Plays <paramref name="song"/> from <paramref name="pl"/>: on the mounted list it
    /// jumps to (or toggles) that row, otherwise the list is mounted starting there.</summary>
    private void PlayListFromSong(Block pl, Block song)
    {
        if (_musicBlock?.Id == pl.Id && _music != null)
        {
            // A song missing from the mounted tracks triggers a resync from the store and a second
            // search. If it is still missing, idx stays -1, neither branch runs, and the strip is
            // only scrolled.
            int idx = _musicTracks.FindIndex(t => t.Id == song.Id);
            if (idx < 0)
            {
                SyncMountedPlaylist(pl.Id);
                idx = _musicTracks.FindIndex(t => t.Id == song.Id);
            }
            // Clicking the current song never restarts it: when the play glyph is not the pause
            // sign it is toggled to resume, and a song already playing keeps playing.
            if (idx == _musicIdx && Current()?.Id == song.Id)
            {
                if (_musicPlayGlyph?.Text != "⏸")
                    ToggleMusic();
            }
            else if (idx >= 0)
            {
                LoadTrack(idx, true);
            }
            ViewedScroll.ScrollToHorizontalOffset(0d);
            return;
        }
        List<Block> tracks = ReadPlaylist(pl).Item1;
        // FindIndex gives -1 for a song not on the list, and Math.Max turns that into 0, so
        // playback starts from the first track. true is passed where PlayerFollowsSecond passes
        // false for a paused mount.
        MountMusicPlayer(pl, tracks, Math.Max(0, tracks.FindIndex(t => t.Id == song.Id)), TimeSpan.Zero, true);
    }

    /// <summary>While nothing plays, the player picks up the songs of the chain on the 2nd,
    /// mounted but paused.</summary>
    private void PlayerFollowsSecond()
    {
        try
        {
            long cid = _secondChainId;
            // The 2nd must show the chain itself, not a playlist, and must not be veiled.
            if (cid <= 0 || _secondPlaylistId > 0 || _stageVeiled || SecondHost.Content is not ChainVM stage || stage.ChainId != cid)
                return;
            if (IsFresh(cid))
                return;
            // Anything already playing or mounted (music, a stream tile, a playing or VLC item)
            // leaves the player as it is.
            if (_music != null || _streamTile != null || _playingVm != null || _vlcVm != null)
                return;
            // _playerFollowedChain remembers the last chain followed, so repeated calls for the
            // same chain mount nothing new.
            if (cid == _playerFollowedChain)
                return;
            // An unsaved mix that is not mounted keeps the player empty, because StartChainPlay
            // would discard that mix to make its own.
            if (_mix != null && !_mix.Gone && !_mix.Mounted)
            {
                Log.Write($"[music] the 2nd (chain {cid}) — the player stays empty: the unsaved \"{_mix.Suggested}\" waits on the {(_chains.FirstOrDefault()?.ChainId == _mix.Chain ? "1st" : "rails")} for a song click");
                return;
            }
            if ((_mix != null && _mix.Chain == cid) || ListOwningChain(cid) != null)
            {
                _playerFollowedChain = cid;
                PlayerFollowsListChain(cid);
                return;
            }
            // At least one top-level, non-YouTube playable song is needed. Without one,
            // _playerFollowedChain stays unset, so a later call can try again once songs arrive.
            if (!stage.Blocks.Any(b => b.Source.Id > 0 && b.ExpandedFrom == 0 && !b.IsYouTubeHit && !IsYouTubeTrack(b.Source) && IsPlayableSong(b.Source)))
                return;
            // The chain is marked as followed before StartChainPlay, so a failure there is not
            // retried for the same chain.
            _playerFollowedChain = cid;
            Block list = StartChainPlay(cid, stage);
            if (list == null)
                return;
            List<Block> tracks = ReadPlaylist(list).Item1;
            MountMusicPlayer(list, tracks, 0, TimeSpan.Zero, false);
            Log.Write($"[music] the 2nd (chain {cid}) holds {tracks.Count} song(s) → on the player, paused, as \"{list.Title}\"");
        }
        catch (Exception ex)
        {
            Log.Write("[music] player follows the 2nd: " + ex.Message);
        }
    }

    /// <summary>Puts a chain's playable songs, in order and once each, into a new unsaved
    /// music list that becomes the current mix. Null when there is nothing to play.</summary>
    private Block? StartChainPlay(long cid, ChainVM st)
    {
        // ExpandedFrom == 0 keeps only top-level tiles, and grouping by id keeps the first of each
        // in stage order, so tiles 5, 6, 5 give songs 5 and 6.
        List<Block> songs = st.Blocks
            .Where(v => v.ExpandedFrom == 0)
            .Select(v => v.Source)
            .Where(b => b.Id > 0 && IsPlayableSong(b))
            .GroupBy(b => b.Id)
            .Select(g => g.First())
            .ToList();
        if (songs.Count == 0)
            return null;
        string name = ListName(_store.GetChain(cid)?.Title ?? "");
        if (name.Length == 0)
            name = "Music";
        // The current mix is discarded outside the try, so it is gone even when creating the new
        // list fails.
        DiscardMixForReplacement("the 2nd's songs went on the player");
        try
        {
            string title = "🎵 " + name;
            // The chain takes a unique title when the plain one is taken, while the block keeps
            // the plain "🎵 " + name.
            Chain chain = _store.CreateChain(_store.FindChainByTitle(title).HasValue ? UniqueChainTitle(title) : title, ChainKind.Topic);
            Block list = _store.AddBlock(new Block
            {
                Title = title,
                AppName = "Playlist",
                Proc = PlaylistProc,
                OcrText = "music list playing " + name,
                CreatedUtc = DateTime.UtcNow
            }, chain.Id);
            if (list.Id <= 0)
            {
                Log.Write("[mix] the played chain's block wasn't written");
                return null;
            }
            List<long> ids = songs.Select(s => s.Id).ToList();
            // Track ids are stored comma-separated in stage order, for example "@tracks=5,6".
            _store.SetMeta(list.Id, "@plkind=music\n@tracks=" + string.Join(",", ids));
            _store.SetSetting(MusicChainKey(list.Id), chain.Id.ToString());
            // The record has from 0 and no "fresh" marker, so at startup CleanLeftoverMix drops
            // this list unless it was kept on the collection.
            _store.SetSetting(MusicMixKey, $"{list.Id},{chain.Id},0");
            // PlaysChain ties the mix to the played chain, so IsUnsavedChain and SaveOfferedFor
            // skip it. FromSecond holds the ids that chain contributed, which ChainPlayFollows
            // compares against.
            _mix = new MixState
            {
                List = _store.GetBlock(list.Id) ?? list,
                Chain = chain.Id,
                PlaysChain = cid,
                Suggested = name,
                Dismissed = true
            };
            _mix.FromSecond.UnionWith(ids);
            _mixTyped = false;
            Log.Write($"[mix] ▶ chain {cid} \"{name}\" just played — {ids.Count} song(s) → unsaved list {list.Id} / chain {chain.Id}");
            return _mix.List;
        }
        catch (Exception ex)
        {
            Log.Write("[mix] play the 2nd: " + ex.Message);
            return null;
        }
    }

    /// <summary>While the mounted mix plays a chain, songs that land on that chain join the
    /// queue and songs that left it (and were put there by it) leave the queue.</summary>
    private void ChainPlayFollows(ChainVM st)
    {
        MixState m = _mix;
        // Runs only while this mix is the mounted list, the stage shows the chain it plays, and
        // the stage is not veiled.
        if (m == null || m.Gone || m.PlaysChain <= 0 || st.ChainId != m.PlaysChain || _musicBlock?.Id != m.List.Id || _stageVeiled)
            return;
        try
        {
            List<Block> songs = st.Blocks
                .Where(v => v.ExpandedFrom == 0)
                .Select(v => v.Source)
                .Where(b => b.Id > 0 && IsPlayableSong(b))
                .GroupBy(b => b.Id)
                .Select(g => g.First())
                .ToList();
            HashSet<long> queue = PlaylistTrackIds(m.List.Id).ToHashSet();
            // added holds songs on the stage that the chain had not contributed before and that
            // are not already queued.
            List<Block> added = songs.Where(s => !m.FromSecond.Contains(s.Id) && !queue.Contains(s.Id)).ToList();
            HashSet<long> here = songs.Select(s => s.Id).ToHashSet();
            // gone holds contributed ids still queued but no longer on the stage nor in the
            // chain's store. Songs queued another way are never removed. For example, FromSecond
            // {5,6}, queue {5,6,8} and stage {5,9} give added [9] and gone [6].
            List<long> gone = m.FromSecond.Where(id => queue.Contains(id) && !here.Contains(id) && !_store.IsInChain(m.PlaysChain, id)).ToList();
            if (added.Count > 0)
            {
                m.FromSecond.UnionWith(added.Select(s => s.Id));
                AddSongsToPlayer(added, "landed on the 2nd", m.List, true);
            }
            if (gone.Count > 0)
            {
                m.FromSecond.ExceptWith(gone);
                RemoveSongsFromPlayer(gone);
            }
        }
        catch (Exception ex)
        {
            Log.Write("[mix] the 2nd → the queue: " + ex.Message);
        }
    }

    /// <summary>After a list mounts: a fresh list becomes the mix, the mix's own list is
    /// marked mounted, and any other list going on the player drops the mix.</summary>
    private void MixAfterMount(Block pl)
    {
        // When the fresh list mounts it becomes the mix, and its record moves from the fresh key
        // to the mix key with the "fresh" marker, so startup still treats it as a new list.
        if (_fresh != null && pl.Id == _fresh.List.Id)
        {
            MixState before = _mix;
            _mix = _fresh;
            _fresh = null;
            _mix.Mounted = true;
            _store.SetSetting(MusicFreshKey, "");
            _mix.Key = MusicMixKey;
            _store.SetSetting(MusicMixKey, $"{_mix.List.Id},{_mix.Chain},{_mix.From},fresh");
            // The previous mix is discarded later, at Background priority, after this mount
            // finishes.
            if (before != null && !ReferenceEquals(before, _mix))
                Dispatcher.BeginInvoke(new Action(() => DiscardMixState(before, "the new chain took the player", false, false)), DispatcherPriority.Background);
            Log.Write($"[mix] the new list {pl.Id} is on the player now");
            // A fresh list that mounts with songs already on it gets the same naming offer as
            // MixSongsLanded gives.
            if (PlaylistTrackIds(pl.Id).Count > 0 && _mix.AwaitingSongs)
            {
                _mix.AwaitingSongs = false;
                _mix.Dismissed = false;
                Dispatcher.BeginInvoke(new Action(() => ShowMixAsk(true)), DispatcherPriority.Loaded);
                AskNameInTitle(_mix.Chain);
            }
            return;
        }
        if (_mix == null)
            return;
        // Remounting the mix's own list shows the ask again, unless it was dismissed or is still
        // waiting for songs.
        if (pl.Id == _mix.List.Id)
        {
            _mix.Mounted = true;
            if (!_mix.Dismissed && !_mix.AwaitingSongs)
                Dispatcher.BeginInvoke(new Action(() => ShowMixAsk(true)), DispatcherPriority.Loaded);
            return;
        }
        // Any other list dismisses the mix later. The check is repeated when the call runs, so a
        // mix mounted in the meantime is kept.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_mix == null || _musicBlock?.Id == _mix.List.Id)
                return;
            DiscardMix("\"" + pl.Title + "\" went on the player");
        }), DispatcherPriority.Background);
    }

    private void MixOnStop()
    {
        // Stopping the player while the mix is mounted closes its naming ask.
        if (_mix != null && _musicBlock?.Id == _mix.List.Id)
            CloseMixAsk(true);
    }

    /// <summary>True for a chain that is only an unsaved list: the mix (not one playing a
    /// chain), the fresh list, or the stage draft.</summary>
    private bool IsUnsavedChain(long chainId)
    {
        if (chainId <= 0)
            return false;
        // The fields are read into locals once. A mix that plays a chain is not counted, because
        // it stands in for that chain.
        MixState mix = _mix;
        if (mix != null && !mix.Gone && mix.PlaysChain == 0 && mix.Chain == chainId)
            return true;
        MixState fresh = _fresh;
        if (fresh != null && !fresh.Gone && fresh.Chain == chainId)
            return true;
        return IsDraftChain(chainId);
    }

    /// <summary>True when the chain's unsaved list has songs and the save offer still stands.</summary>
    private bool SaveOfferedFor(long chainId)
    {
        MixState mix = _mix;
        // The offer stands only while it has not been dismissed and the list has at least one
        // track; for the stage draft, Dirty decides.
        if (mix != null && !mix.Gone && mix.PlaysChain == 0 && mix.Chain == chainId && !mix.Dismissed && PlaylistTrackIds(mix.List.Id).Count > 0)
            return true;
        MixState fresh = _fresh;
        if (fresh != null && !fresh.Gone && fresh.Chain == chainId && !fresh.Dismissed && PlaylistTrackIds(fresh.List.Id).Count > 0)
            return true;
        return IsDraftChain(chainId) && _draft.Dirty;
    }

    private void AskNameInTitle(long chainId)
    {
        // Only unsaved chains are asked for a name. Dismissed is cleared on whichever state holds
        // the chain, and the stage is told if it shows that chain.
        if (!IsUnsavedChain(chainId))
            return;
        MixState mix = _mix;
        if (mix != null && mix.Chain == chainId)
            mix.Dismissed = false;
        MixState fresh = _fresh;
        if (fresh != null && fresh.Chain == chainId)
            fresh.Dismissed = false;
        if (SecondHost.Content is ChainVM stage && stage.ChainId == chainId)
            stage.NotifyNaming();
    }

    /// <summary>The name offered for an unsaved chain: the draft's suggestion, the mix's or
    /// fresh list's chosen name, else the chain's own title.</summary>
    private string UnsavedName(long chainId)
    {
        // The draft wins first. The mix's suggestion is used only if it is not the default date
        // name, while the fresh list's suggestion is used even when it is the default.
        if (IsDraftChain(chainId))
            return DraftSuggestedName();
        MixState mix = _mix;
        if (mix != null && !mix.Gone && mix.Chain == chainId && mix.Suggested.Length > 0 && !mix.SuggestedDefault)
            return mix.Suggested;
        MixState fresh = _fresh;
        if (fresh != null && !fresh.Gone && fresh.Chain == chainId && fresh.Suggested.Length > 0)
            return fresh.Suggested;
        return ListName(_store.GetChain(chainId)?.Title ?? "");
    }
}
