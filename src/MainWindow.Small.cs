using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Recall;

// Small MainWindow helpers.
public partial class MainWindow
{
    // ── chains ──

    /// <summary>A chain's name as shown to the user: the words of its title without the symbols in
    /// front (the same reading ChainVM.PlainTitle gives a rail's name).</summary>
    internal static string ChainDisplayName(string? title)
    {
        string t = (title ?? "").Trim();
        int i = 0;
        while (i < t.Length && !char.IsLetterOrDigit(t, i)) i += char.IsSurrogatePair(t, i) ? 2 : 1;
        string plain = t[i..].Trim();
        return plain.Length > 0 ? plain : t;
    }

    /// <summary>The chain the next drop / capture lands in: the chain on the 2nd stage, else the
    /// first rail's chain, else the Captures chain.</summary>
    private long ActiveDropChainId()
    {
        if (_secondChainId > 0 && _store.GetChain(_secondChainId) != null) return _secondChainId;
        long first = _chains.FirstOrDefault(c => c.IsActive && c.ChainId > 0)?.ChainId ?? 0;
        if (first > 0) return first;
        return _store.GetOrCreateCapturesChain().Id;
    }

    /// <summary>The name of the chain captures go to now (what the phone and the browser are told).</summary>
    private string _activeChainName() =>
        ChainDisplayName(_store.GetChain(ActiveDropChainId())?.Title ?? "ZalveMex");

    /// <summary>The music list that owns a chain (the list block in it whose home chain it is), or null.</summary>
    internal Block? ListOwningChain(long chainId)
    {
        if (chainId <= 0) return null;
        return _store.GetBlocks(chainId).FirstOrDefault(b => b.Proc == PlaylistProc && !_store.IsTrashed(b.Id) && ChainOfList(b) == chainId);
    }

    private bool IsMusicListChain(long chainId) =>
        ListOwningChain(chainId) is { } l && PlaylistKind(l.Id) == "music";

    /// <summary>Captures can land in topic chains and the day's chain — not in mail, search or
    /// music list chains.</summary>
    private bool CanHoldCaptures(Chain c) =>
        c.Kind is ChainKind.Topic or ChainKind.Daily && c.Title != MusicListsChain && !IsMusicListChain(c.Id);

    private void LoadChainTileOnSecond(long chainId)
    {
        var c = _store.GetChain(chainId);
        if (c == null) { Status.Text = "That chain is gone."; return; }
        OpenSecondChain(chainId);
        Status.Text = $"⛓ “{ChainDisplayName(c.Title)}” is on the 2nd.";
    }

    /// <summary>The player takes up a chain's own music list, mounted but not playing.</summary>
    private void PlayerFollowsListChain(long chainId)
    {
        var list = _mix != null && !_mix.Gone && _mix.Chain == chainId ? _mix.List : ListOwningChain(chainId);
        if (list == null || PlayerIsPlaying()) return;
        var tracks = ReadPlaylist(list).Item1;
        if (tracks.Count == 0) return;
        MountMusicPlayer(list, tracks, 0, TimeSpan.Zero, false);
        Log.Write($"[music] the player follows chain {chainId} → \"{list.Title}\" ({tracks.Count} tracks)");
    }

    /// <summary>True while any player is sounding (the music face shows ⏸ while it plays).</summary>
    private bool PlayerIsPlaying() =>
        _musicPlayGlyph?.Text == "⏸" || _playingVm != null || _vlcPlay != null || _streamTile != null;

    private static bool IsYouTubeTrack(Block b) =>
        (b.Target ?? "").Contains("youtube.com/watch", StringComparison.OrdinalIgnoreCase)
        || (b.Target ?? "").Contains("youtu.be/", StringComparison.OrdinalIgnoreCase);

    // ── captures ──

    private static string CaptureTitle(Block b, int max)
    {
        string t = (b.Title ?? "").Trim();
        return t.Length <= max ? t : t[..max].TrimEnd() + "…";
    }

    /// <summary>"captured 3:14 PM · example.com · 1.5 MB" — the empty parts left out.</summary>
    private static string CaptureDetails(Block b, params string[] parts) =>
        string.Join(" · ", new[] { $"captured {b.CreatedUtc.ToLocalTime():h:mm tt}" }.Concat(parts.Where(p => !string.IsNullOrWhiteSpace(p))));

    private static bool IsReminderFor(Reminder r, Block b) => !r.Done && r.BlockId == b.Id;

    /// <summary>The chain name captures landed in, shown as a short beacon over the panel.</summary>
    private void LandedBeacon(string chainName, bool withSound = true)
    {
        try { if (withSound) CaptureSound.Play(); } catch { }
        ShowTabBeacon("✓ " + (chainName.Length > 22 ? chainName[..21] + "…" : chainName), true, 0);
    }

    private static string SanitizeFileName(string name)
    {
        var bad = Path.GetInvalidFileNameChars().ToHashSet();
        var t = new string((name ?? "").Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        if (t.Length > 120) t = t[..120];
        return t.Length == 0 ? "file" : t;
    }

    /// <summary>A block for a file copied into the vault: its kind from the extension, its
    /// words from the name.</summary>
    private static Block BuildImportedBlock(string title, string path, string original) => new()
    {
        Title = title,
        AppName = KindOfFile(path) switch { "image" => "Image", "video" => "Video", "audio" => "Music", "pdf" => "PDF", _ => "File" },
        Proc = "", ExePath = null, WindowTitle = original, Target = path, ScreenshotPath = null,
        OcrText = Path.GetFileNameWithoutExtension(title) + " " + KindKeywords(path),
        Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow,
    };

    /// <summary>Files dropped or pasted onto a chain: each is copied into the vault and becomes a
    /// block; returns how many were added.</summary>
    private int ImportFiles(IEnumerable<string> paths, long chainId)
    {
        if (chainId <= 0) { Status.Text = "Pick a real chain for the files."; return 0; }
        int n = 0;
        foreach (var p in paths.Where(File.Exists))
        {
            try
            {
                string dest = _store.ImportFileCopy(p);
                var b = _store.AddBlock(BuildImportedBlock(Path.GetFileName(p), dest, p), chainId);
                if (b.Id <= 0) continue;
                n++;
                IndexOcrInBackground(b);
                ReadImportedPdfInBackground(b, dest);
            }
            catch (Exception ex) { Log.Write("ImportFiles " + p + ": " + ex.Message); }
        }
        if (n == 0) { Status.Text = "Nothing to import there."; return 0; }
        Reload(false);
        try { CaptureSound.Play(); } catch { }
        Status.Text = $"Added {n} file{(n == 1 ? "" : "s")} to the chain.";
        return n;
    }

    /// <summary>Reads a new picture block's words off the UI thread, then gives it its embedding.</summary>
    private void IndexOcrInBackground(Block b)
    {
        string? path = b.ScreenshotPath is { Length: > 0 } s && File.Exists(s) ? s
                     : KindOfFile(b.Target ?? "") == "image" && File.Exists(b.Target) ? b.Target : null;
        if (path == null || b.Id <= 0) { if (b.Id > 0) EmbedInBackground(b.Id, b.Title + " " + b.OcrText); return; }
        long id = b.Id; string app = b.AppName ?? "";
        _ = Task.Run(async () =>
        {
            try
            {
                var text = await OcrService.ReadAsync(path, OcrService.BrowserCrop(app));
                if (string.IsNullOrWhiteSpace(text)) return;
                string all = (b.OcrText ?? "") + "\n" + text;
                BgStore.Use(s => s.UpdateOcr(id, all));
                EmbedInBackground(id, b.Title + " " + all);
            }
            catch (Exception ex) { Log.Write("IndexOcrInBackground: " + ex.Message); }
        });
    }

    // ── JSON bits (phone and peer bodies) ──

    private static string S(JsonElement o, string k) =>
        o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static string? Str(JsonElement o, string k) =>
        o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    // ── favourites ──

    private void LoadFavourites()
    {
        _favs = (_store.GetSetting("favourites") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => long.TryParse(s, out var id) ? id : 0).Where(id => id > 0 && _store.GetChain(id) != null).Distinct().ToList();
    }

    private void SaveFavourites() => _store.SetSetting("favourites", string.Join(",", _favs));

    /// <summary>The favourites shelf: one pill per favourite chain, in the order they were made
    /// favourites; a click opens the chain.</summary>
    private void BuildFavShelf()
    {
        FavStrip.Children.Clear();
        foreach (var id in _favs.ToList())
        {
            var c = _store.GetChain(id);
            if (c == null) { _favs.Remove(id); continue; }
            var pill = new Button
            {
                Content = "★ " + Trunc(ChainDisplayName(c.Title), 22), Margin = new Thickness(0, 0, 6, 0),
                Padding = new Thickness(10, 2, 10, 2), Cursor = Cursors.Hand, ToolTip = c.Title,
            };
            long cid = c.Id; string title = c.Title;
            pill.Click += (_, _) => ShowTopicChain(cid, title);
            FavStrip.Children.Add(pill);
        }
        FavShelf.Visibility = _favs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── music helpers ──

    /// <summary>(title, artist, album) of a song for the phone and for art lookups: embedded tags
    /// first (in the block's words), then the file name, then the folder.</summary>
    private static (string Title, string Artist, string Album) PhoneSongParts(string title, string path, string tag)
    {
        var (artist, shown, album) = SongParts(tag, string.IsNullOrEmpty(path) ? title : Path.GetFileName(path), path);
        return (shown.Length > 0 ? shown : title, artist, album);
    }

    // ── threads ──

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
}
