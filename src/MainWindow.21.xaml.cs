using System.Text.RegularExpressions;
using FileInfo = System.IO.FileInfo;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Orientation = System.Windows.Controls.Orientation;
using SWP = SQLitePCL.raw;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ContextMenu = System.Windows.Controls.ContextMenu;
using CornerRadius = System.Windows.CornerRadius;
using DataObject = System.Windows.DataObject;
using DragEventArgs = System.Windows.DragEventArgs;
using DragDropEffects = System.Windows.DragDropEffects;
using Image = System.Windows.Controls.Image;
using Path = System.IO.Path;
using ProgressBar = System.Windows.Controls.ProgressBar;
using SessionEndingEventArgs = Microsoft.Win32.SessionEndingEventArgs;
using SystemParameters = System.Windows.SystemParameters;
using DragDrop = System.Windows.DragDrop;
using Point = System.Windows.Point;
using ToolTip = System.Windows.Controls.ToolTip;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace Recall;

public partial class MainWindow : Window
{
    private string ApiMusic(string route)
    {
        try
        {
            if (route == "lists")
            {
                long MList = _store.GetOrCreateChainByTitle(MusicListsChain);
                var lists = new List<object>();
                foreach (var pl in _store.GetBlocks(MList).Where(b => b.Proc == PlaylistProc))
                {
                    var (tr, _, _) = ReadPlaylist(pl);
                    // Tracks whose files are missing or empty are left out of the phone listing,
                    // so count, bytes and cover describe only files that can be sent.
                    tr = tr.Where(t => SafeFileLen(t.Target) > 0).ToList();
                    long bytes = 0;
                    foreach (var t in tr) bytes += SafeFileLen(t.Target);
                    long pushed = PhonePushStamp(pl.Id);
                    // A playlist with no push stamp but at least one sendable track is marked once
                    // here, so it carries a stamp from then on.
                    if (pushed <= 0 && tr.Count > 0)
                    {
                        MarkForPhone(pl.Id);
                        pushed = PhonePushStamp(pl.Id);
                    }
                    // The cover is the id of the first track that has a screenshot, or 0 when none
                    // has one.
                    long cover = tr.FirstOrDefault(t => !string.IsNullOrEmpty(t.ScreenshotPath))?.Id ?? 0;
                    lists.Add(new { pl.Id, pl.Title, count = tr.Count, bytes, pushed, cover });
                }
                bool serverPro = Pro.IsActive(_store);
                long likedList = LikedList(create: false)?.Id ?? 0;
                Log.Write($"[music] phone asked for lists — {lists.Count} offered (pc pro={serverPro})");
                return System.Text.Json.JsonSerializer.Serialize(new { ok = true, pro = serverPro, liked = likedList, lists });
            }

            // The route "list:12" asks for playlist 12; an unparsable id or a block that is not a
            // playlist falls through to the unknown-route reply.
            if (route.StartsWith("list:") && long.TryParse(route.Substring(5), out var pid))
            {
                var pl = _store.GetBlock(pid);
                if (pl != null && pl.Proc == PlaylistProc)
                {
                    var tr = ReadPlaylist(pl).tracks.Where(t => SafeFileLen(t.Target) > 0).ToList();
                    var liked = LikedTargetsUi();
                    var tracks = tr.Select(t => PhoneTrackJson(t, liked)).ToList();
                    EnsureTrackArt(tr);
                    Log.Write($"[music] phone asked for \"{pl.Title}\" — {tracks.Count} tracks");
                    return System.Text.Json.JsonSerializer.Serialize(new { ok = true, id = pl.Id, title = pl.Title, tracks, order = PlaylistTrackIds(pl.Id) });
                }
            }
            return "{\"ok\":false,\"error\":\"unknown music route\"}";
        }
        catch (Exception ex) { Log.Write("ApiMusic: " + ex.Message); return "{\"ok\":false}"; }
    }

    private static long SafeFileLen(string? path)
    {
        try { return path != null && path.Length > 0 && File.Exists(path) ? new FileInfo(path).Length : 0; }
        catch { return 0; }
    }

    private string? SongPathForPhone(long blockId)
    {
        try
        {
            var b = _store.GetBlock(blockId);
            var p = b?.Target;
            if (p == null || p.Length <= 0 || !File.Exists(p)) return null;
            return IsPlayableSong(b) ? p : null;
        }
        catch { return null; }
    }

    private string? AnyFilePathForPhone(long blockId)
    {
        try
        {
            var p = _store.GetBlock(blockId)?.Target;
            // Paths starting with "http" are refused, so only local files are offered for
            // transfer.
            return p != null && p.Length > 0 && !p.StartsWith("http") && File.Exists(p) ? p : null;
        }
        catch { return null; }
    }

    private void ResumePlaylist(Block pl)
    {
        var (tracks, lastIdx, startAt) = ReadPlaylist(pl);
        if (tracks.Count == 0) { Status.Text = "🎵 This chain's songs are no longer on disk."; return; }
        MountMusicPlayer(pl, tracks, lastIdx, startAt);
    }

    private void SyncMountedPlaylistOrder(long playlistId)
    {
        if (_musicBlock == null || _musicBlock.Id != playlistId || _music == null) return;
        var pl = _store.GetBlock(playlistId);
        if (pl == null) return;
        long playingId = Current()?.Id ?? 0;
        var tracks = ReadPlaylist(pl).tracks;
        _musicTracks = tracks;
        _musicBlock = pl;
        // The playing track is found again by id rather than by index, so a reorder keeps the same
        // song highlighted.
        int idx = playingId == 0 ? 0 : tracks.FindIndex(t => t.Id == playingId);
        // When the playing song has been removed from the list, the queue points at the first
        // track.
        if (idx < 0 && playingId != 0 && tracks.Count > 0)
        {
            _musicIdx = 0;
            BuildQueueRows();
            return;
        }
        _musicIdx = idx < 0 ? 0 : idx;
        BuildQueueRows();
    }

    private void SyncMountedPlaylist(long playlistId)
    {
        if (_musicBlock == null || _musicBlock.Id != playlistId || _music == null) return;
        var pl = _store.GetBlock(playlistId);
        if (pl == null) return;
        var tracks = ReadPlaylist(pl).tracks;
        // Only a change in track count triggers a resync; a pure reorder with the same count is
        // left to SyncMountedPlaylistOrder.
        if (tracks.Count == _musicTracks.Count) return;
        long playingId = Current()?.Id ?? 0;
        _musicTracks = tracks;
        int idx = playingId == 0 ? 0 : tracks.FindIndex(t => t.Id == playingId);
        _musicIdx = idx < 0 ? 0 : idx;
        _musicBlock = pl;
        BuildQueueRows();
        Log.Write($"[music] mounted queue synced — {tracks.Count} track(s) now in \"{pl.Title}\"");
    }

    private (List<Block> tracks, int lastIdx, TimeSpan startAt) ReadPlaylist(Block pl)
    {
        var meta = _store.GetMeta(pl.Id) ?? "";
        var tracks = new List<Block>();
        int lastIdx = 0;
        double startSec = 0;
        foreach (var line in meta.Split('\n'))
        {
            if (line.StartsWith("@tracks="))
            {
                // A track id is kept only when it parses, its block exists with a non-empty
                // target, and that target is on disk, a YouTube track or a playable song; other
                // ids are silently left out of the list.
                foreach (var p in line.Substring(8).Split(',', StringSplitOptions.RemoveEmptyEntries))
                    if (long.TryParse(p, out var tid) && _store.GetBlock(tid) is { Target.Length: > 0 } t
                        && (File.Exists(t.Target) || IsYouTubeTrack(t) || IsPlayableSong(t)))
                        tracks.Add(t);
            }
            else if (line.StartsWith("@track=") && int.TryParse(line.Substring(7), out int li)) lastIdx = li;
            else if (line.StartsWith("@pos=") && double.TryParse(line.Substring(5), out double ps)) startSec = ps;
        }
        // The saved index is clamped into the loaded list, so a stale @track larger than the
        // surviving tracks lands on the last one; an empty list yields 0.
        return (tracks, Math.Clamp(lastIdx, 0, Math.Max(0, tracks.Count - 1)), TimeSpan.FromSeconds(startSec));
    }

    private void PersistTrackList()
    {
        if (_musicBlock == null) return;
        try
        {
            // Blank lines and the old @tracks= line are removed, then the new @tracks= line goes
            // first, so every other meta line is kept in its order.
            var keep = (_store.GetMeta(_musicBlock.Id) ?? "").Split('\n').Where(l => l.Length > 0 && !l.StartsWith("@tracks=")).ToList();
            keep.Insert(0, "@tracks=" + string.Join(",", _musicTracks.Select(t => t.Id)));
            _store.SetMeta(_musicBlock.Id, string.Join("\n", keep));
            RetitleIfAuto(_musicBlock, _musicTracks.Count);
        }
        catch (Exception ex) { Log.Write("PersistTrackList: " + ex.Message); }
    }

    private void RetitleIfAuto(Block pl, int count)
    {
        var baseTitle = PlaylistBaseTitle(pl.Title);
        // When no count suffix is present, the title stays as it is and no store write happens.
        if (baseTitle == pl.Title) return;
        try
        {
            _store.UpdateTitle(pl.Id, baseTitle);
            pl.Title = baseTitle;
        }
        catch { }
    }

    /// <summary>
    /// The pattern strips a trailing count suffix: "Road trip · 12 tracks" becomes "Road trip", and
    /// "Mix · 1 item" becomes "Mix".
    /// </summary>
    internal static string PlaylistBaseTitle(string? title) =>
        Regex.Replace(title ?? "", @"\s*·\s*\d+\s*(item|track)s?$", "");

    private void SaveMusicSpot()
    {
        if (_musicBlock == null || _music == null) return;
        try
        {
            // Only @tracks= and @plkind= lines survive; every other line, including the previous
            // @track= and @pos=, is dropped before the fresh spot is appended.
            var keep = (_store.GetMeta(_musicBlock.Id) ?? "").Split('\n').Where(l => l.StartsWith("@tracks=") || l.StartsWith("@plkind=")).ToList();
            keep.Add($"@track={_musicIdx}");
            // Positions of three seconds or less save no @pos line, so reopening starts the track
            // from the beginning; the seconds are truncated, so 42.9 is stored as 42.
            if (_music.Position.TotalSeconds > 3) keep.Add($"@pos={(int)_music.Position.TotalSeconds}");
            _store.SetMeta(_musicBlock.Id, string.Join("\n", keep));
        }
        catch (Exception ex) { Log.Write("SaveMusicSpot: " + ex.Message); }
    }

    private void MountMusicPlayer(Block pl, List<Block> tracks, int startIdx, TimeSpan startAt, bool autoplay = true)
    {
        var mountSw = System.Diagnostics.Stopwatch.StartNew();
        StopMusic(true);   // only one player owns the speakers
        long tStop = mountSw.ElapsedMilliseconds;
        try { _store.SetSetting(MusicCurrentKey, pl.Id.ToString()); } catch { }
        _musicTouchedAt = DateTime.Now;
        MusicTrailRecord(pl.Id);
        _constellation?.DismissFast();
        StopInlineVideo(true);
        StopVlcVideo(true);
        StopStream();
        _musicBlock = pl;
        _musicTracks = tracks;
        _musicFailed = 0;
        // An empty list gives index 0; otherwise the start index is clamped to a valid track.
        _musicIdx = tracks.Count == 0 ? 0 : Math.Clamp(startIdx, 0, tracks.Count - 1);
        double faceH = ViewedTileHeight();
        _music = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Stop,
            Volume = (double.TryParse(_store.GetSetting("musicVolume"), out var mv)) ? Math.Clamp(mv, 0, 1) : 0.85, Width = 0, Height = 0 };
        _music.MediaEnded += (_, _) => NextTrack(true);
        _music.MediaFailed += (_, ev) =>
        {
            Log.Write($"Music failed on '{Current()?.Title}': {ev.ErrorException?.Message}");
            _musicFailed++;
            Status.Text = $"🎵 Skipped \"{Current()?.Title}\" — Windows can't decode it.";
            NextTrack(true);
        };
        _music.MediaOpened += (_, _) =>
        {
            // The resume position is used once and only when it falls inside the track's length;
            // it is then zeroed so later tracks opened by the same element start at the beginning.
            if (startAt > TimeSpan.Zero && _music.NaturalDuration.HasTimeSpan && startAt < _music.NaturalDuration.TimeSpan)
            { _music.Position = startAt; startAt = TimeSpan.Zero; }
            MusicTick(null, EventArgs.Empty);
        };
        long tPre = mountSw.ElapsedMilliseconds;
        _musicFace = BuildMusicFace(pl, faceH);
        long tFace = mountSw.ElapsedMilliseconds;
        _musicFace.Children.Add(_music);
        _musicFaceH = faceH;
        _musicTile = new Border { Child = _musicFace, Tag = pl, Width = MusicTileWidth(faceH), Margin = new Thickness(0, 0, LaneArrowGap, 0), CornerRadius = new System.Windows.CornerRadius(14),
            Background = Ui.Brush("#140A2C"), BorderBrush = Ui.Brush("#FF3CAC"), BorderThickness = new Thickness(2), Padding = new Thickness(2), ClipToBounds = true,
            ToolTip = $"{pl.Title} — tick songs on either rail or drag them here · click a song to jump to it" };
        WireSongDrop(_musicTile, () => pl, true);
        // Any existing tile for the same playlist is removed first, so the strip never shows it
        // twice next to the player.
        foreach (var e in ViewedStrip.Children.OfType<FrameworkElement>().Where(f => f.Tag is Block tb && tb.Id == pl.Id).ToList()) ViewedStrip.Children.Remove(e);
        ViewedStrip.Children.Insert(0, _musicTile);
        ViewedScroll.ScrollToHorizontalOffset(0);
        UpdateViewedArrows();
        try { _store.LogViewed(pl.Id); } catch { }
        _musicTick ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        // The handler is detached before being attached, because the timer is reused across mounts
        // and a second subscription would make MusicTick run twice per tick.
        _musicTick.Tick -= MusicTick; _musicTick.Tick += MusicTick; _musicTick.Start();
        long tStrip = mountSw.ElapsedMilliseconds;
        LoadTrack(_musicIdx, autoplay);
        long tLoad = mountSw.ElapsedMilliseconds;
        Dispatcher.BeginInvoke(new Action(() =>
            Log.Write($"[perf] player mount \"{pl.Title}\": stop {tStop} · prep {tPre-tStop} · face {tFace-tPre} · strip {tStrip-tFace} · track {tLoad-tStrip} · drawn {mountSw.ElapsedMilliseconds} ms")));
        if (_musicNamePending)
        {
            _musicNamePending = false;
            // Naming waits for the application-idle priority, so the prompt opens after the new
            // tile has been drawn.
            Dispatcher.BeginInvoke(new Action(BeginNameMusicList), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        MixAfterMount(pl);
    }
}
