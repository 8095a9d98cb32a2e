using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Recall;

// The player's smaller moving parts used by MainWindow.Music*.cs, Overlay.Music.cs,
// MainWindow.MusicList.cs and the phone music API.
public partial class MainWindow
{
    /// <summary>A song block's title read as (track, artist): "🎵 Artist — Track" or "Artist - Track";
    /// the tag/filename reading of <see cref="SongParts(string, string, string)"/> does the work
    /// (the ".mp3" keeps a dot in the title from being taken for an extension).</summary>
    internal static (string Track, string Artist) SongParts(string title)
    {
        var t = (title ?? "").Replace("🎵", "").Replace("🎶", "").Trim();
        var (artist, song, _) = SongParts("🎵 " + t, t + ".mp3", "");
        return (song, artist);
    }

    // ── now playing ──
    /// <summary>The player's title and artist lines follow the loaded song.</summary>
    private void PaintNowPlaying(Block track)
    {
        if (_musicNow != null) _musicNow.Text = string.IsNullOrWhiteSpace(track.Title) ? "♪" : ListName(track.Title);
        if (_musicArtist != null) _musicArtist.Text = SongArtists(track).Artist;
        if (_musicFloat != null && _musicBlock != null) _musicFloat.Title = ListName(_musicBlock.Title) + " — " + ListName(track.Title);
        PaintTrackArt(track);
    }

    /// <summary>The song count badge on the player's header.</summary>
    private void PaintMusicCount()
    {
        if (_musicCountText == null) return;
        int n = _musicTracks.Count;
        _musicCountText.Text = $"{n} song{(n == 1 ? "" : "s")}";
    }

    /// <summary>What is sounding now, as the player shows it.</summary>
    private string SoundingName()
    {
        var t = _musicIdx >= 0 && _musicIdx < _musicTracks.Count ? _musicTracks[_musicIdx] : null;
        return t != null ? ListName(t.Title) : _musicBlock != null ? ListName(_musicBlock.Title) : "";
    }

    /// <summary>A drop on a list's chain keeps the player as it is while it sounds something else.</summary>
    private bool KeepPlayerFor(Block home)
        => _music != null && _musicBlock != null && _musicBlock.Id != home.Id && _musicPlayGlyph?.Text == "⏸";

    /// <summary>Unticks a song everywhere without the tick handlers answering it.</summary>
    private void UntickQuietly(long id)
    {
        var lit = _chains.SelectMany(c => c.Blocks).Where(b => b.IsSelected && b.Source.Id == id).ToList();
        if (lit.Count == 0) return;
        _musicTickMuted = true;
        try { foreach (var b in lit) b.IsSelected = false; }
        finally { _musicTickMuted = false; }
        UpdateSelectionBar();
    }

    /// <summary>The ◀ ▶ of the list trail light only when that way leads to a list that is still there.</summary>
    void det(Button? btn, int dir, string tip)
    {
        if (btn is null) return;
        int i = MusicTrailNext(dir);
        btn.IsEnabled = i >= 0;
        btn.Opacity = i >= 0 ? 1 : 0.35;
        btn.ToolTip = i >= 0 && LiveList(MusicTrail()[i]) is { } b ? $"{tip} — “{ListName(b.Title)}”" : tip;
    }

    // ── the YouTube track player (music videos) ──
    /// <summary>Plays a YouTube song in the player's video holder (the page loads on first use).</summary>
    private void PlayVideoTrack(string videoId, bool play, double at)
    {
        _mvActive = true;
        _mvCurrentId = videoId;
        _mvLastTime = at;
        if (_mvHost != null)
            foreach (UIElement c in _mvHost.Children)
                if (!ReferenceEquals(c, _mvWeb)) c.Visibility = Visibility.Hidden;
        if (_mvWeb == null && _mvHost != null)
        {
            _mvWeb = new Microsoft.Web.WebView2.Wpf.WebView2 { DefaultBackgroundColor = System.Drawing.Color.Black };
            _mvHost.Children.Add(_mvWeb);
            _mvReady = false;
            _mvPendingId = videoId; _mvPendingPlay = play;
            _ = InitMusicVideoAsync();
        }
        else if (_mvReady)
            MvJs($"loadVid({System.Text.Json.JsonSerializer.Serialize(videoId)},{(play ? "true" : "false")},{(int)at})");
        else { _mvPendingId = videoId; _mvPendingPlay = play; }
        if (_mvWeb != null) _mvWeb.Visibility = Visibility.Visible;
        Log.Write($"[mv] ▶ {videoId} {(play ? "playing" : "cued")} at {at:0}s");
    }

    /// <summary>Puts the video away (paused) and the disc back.</summary>
    private void HideVideoTrack()
    {
        if (!_mvActive && _mvWeb is not { Visibility: Visibility.Visible }) return;
        MvJs("pauseVid()");
        _mvActive = false;
        if (_mvWeb != null) _mvWeb.Visibility = Visibility.Collapsed;
        if (_mvHost != null)
            foreach (UIElement c in _mvHost.Children)
                if (!ReferenceEquals(c, _mvWeb)) c.Visibility = Visibility.Visible;
    }

    private void MusicVideoPlayPause(bool play) => MvJs(play ? "playVid()" : "pauseVid()");

    /// <summary>Lets go of the video player entirely (its holder is being rebuilt or the player closes).</summary>
    private void DisposeMusicVideo()
    {
        var web = _mvWeb;
        _mvWeb = null;
        _mvReady = false; _mvActive = false; _mvPendingId = null;
        if (web == null) return;
        try { (web.Parent as Panel)?.Children.Remove(web); web.Dispose(); }
        catch (Exception ex) { Log.Write("[mv] dispose: " + ex.Message); }
    }

    /// <summary>Before the player moves between windows: where the video was, when one was showing.</summary>
    private double? MvSuspendForMove()
    {
        if (!_mvActive || _mvCurrentId == null) return null;
        MvJs("pauseVid()");
        return _mvLastTime;
    }

    /// <summary>After the move: the video picks up where it was.</summary>
    private void MvResumeAfterMove(double? at)
    {
        if (at is not double t || _mvCurrentId == null) return;
        PlayVideoTrack(_mvCurrentId, _musicPlayGlyph?.Text == "⏸", t);
    }

    // ── art, lists ──
    private readonly HashSet<long> _artAsked = new();

    /// <summary>Songs without a cover get one: from the web by their title and artist, once per session.</summary>
    private void EnsureTrackArt(IEnumerable<Block> songs)
    {
        var todo = songs.Where(s => s != null && s.Id > 0 && (string.IsNullOrEmpty(s.ScreenshotPath) || !File.Exists(s.ScreenshotPath)) && _artAsked.Add(s.Id)).ToList();
        if (todo.Count == 0) return;
        _ = Task.Run(async () =>
        {
            foreach (var s in todo)
            {
                try
                {
                    var bytes = await FetchSongCover(s, s.Target);
                    if (bytes == null) continue;
                    string file = Path.Combine(_store.ShotsDir, $"thumb_{Guid.NewGuid():N}.png");
                    ShotCrypto.EncryptToFile(bytes, file);
                    await Dispatcher.InvokeAsync(() => _store.UpdateScreenshotPath(s.Id, file));
                    Log.Write($"[musicart] cover found for {s.Id} \"{Trunc(s.Title, 40)}\"");
                }
                catch (Exception ex) { Log.Write("[musicart] " + ex.Message); }
                await Task.Delay(1500);
            }
        });
    }

    /// <summary>Deletes music lists (the songs stay), with ↶ Undo for 20 seconds; asks first when told to.</summary>
    private bool DeleteMusicLists(List<Block> lists, bool ask)
    {
        lists = lists.Where(b => b != null && b.Proc == PlaylistProc).ToList();
        if (lists.Count == 0) return false;
        string what = lists.Count == 1 ? $"“{ListName(lists[0].Title)}”" : $"{lists.Count} music chains";
        if (ask && MessageBox.Show(this, $"Delete {what}? Every song stays on your PC.", "Delete music chain",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return false;
        try
        {
            if (_musicBlock != null && lists.Any(l => l.Id == _musicBlock.Id)) StopMusic(true);
            var ids = lists.Select(l => l.Id).ToList();
            CommitPendingTrash();
            _pendingTrash = _store.SoftDelete(ids);
            ShowUndoBar(ids.Count);
            Reload(false);
            Status.Text = $"🗑 Deleted {what} — every song is still on your PC. ↶ Undo for 20 seconds.";
            Log.Write($"[music] deleted list(s) [{string.Join(",", ids)}]");
            return true;
        }
        catch (Exception ex) { Log.Write("[music] delete lists: " + ex.Message); return false; }
    }
}
