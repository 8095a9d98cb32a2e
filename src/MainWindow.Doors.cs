using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Recall;

// The remaining doors of the tile, list, digest and dev parts.
public partial class MainWindow
{
    /// <summary>A search lane regrouped: blocks of the same home chain sit together, each group
    /// where its first block stood; blocks with no home chain keep their own places.</summary>
    private static List<BlockVM> RegroupLane(IEnumerable<BlockVM> blocks)
    {
        var list = blocks.ToList();
        var groups = new Dictionary<long, List<BlockVM>>();
        var order = new List<object>();
        foreach (var b in list)
        {
            if (b.HomeChainId <= 0 || b.IsStructural) { order.Add(b); continue; }
            if (!groups.TryGetValue(b.HomeChainId, out var g)) { groups[b.HomeChainId] = g = new(); order.Add(g); }
            g.Add(b);
        }
        return order.SelectMany(o => o as List<BlockVM> ?? new List<BlockVM> { (BlockVM)o }).ToList();
    }

    /// <summary>A music list opens on the rails: its own chain on the 2nd, recorded on the list trail.</summary>
    private void OpenListOnRails(Block pl)
    {
        long cid = ChainOfList(pl);
        if (cid <= 0) { Status.Text = "🎵 \"" + Trunc(ListName(pl.Title), 40) + "\" has no chain of its own yet."; return; }
        OpenSecondChain(cid, 0, false);
        MusicTrailRecord(pl.Id);
        PaintMusicTrailBtns();
        ShowUpperInstructions("🎵 On the 2nd:  ", ListName(pl.Title), false);
        Log.Write($"[music] list {pl.Id} \"{pl.Title}\" → the rails (chain {cid})");
    }

    /// <summary>Runs a script in the YouTube player page on the strip; "" when none is up.</summary>
    private async Task<string> YtRun(string js)
        => _streamWeb?.CoreWebView2 != null ? await _streamWeb.ExecuteScriptAsync(js) : "";

    /// <summary>Once: music lists that were taken off the music chains' chain come back on it.</summary>
    private void RestoreListsTakenOffOnce()
    {
        if (_store.GetSetting("music:listsBackOnce") == "1") return;
        try
        {
            long chain = _store.GetOrCreateChainByTitle(MusicListsChain);
            int n = 0;
            foreach (var b in _store.BlocksByProc(PlaylistProc))
                if (PlaylistKind(b.Id) == "music" && !_store.IsTrashed(b.Id) && !_store.IsInChain(chain, b.Id))
                { _store.AddExistingToChain(chain, b.Id); n++; }
            _store.SetSetting("music:listsBackOnce", "1");
            if (n > 0) Log.Write($"[music] {n} list(s) taken off earlier are back on {MusicListsChain}");
        }
        catch (Exception ex) { Log.Write("[music] lists back: " + ex.Message); }
    }

    /// <summary>Songs dropped on an artist's home: another artist's songs go to the home's mixed
    /// twin (RouteToTwin), the artist's own stay; false when the chain is no artist's home or
    /// every song is its own, so the ordinary drop takes them.</summary>
    private bool TryDropOnArtist(ChainVM vm, List<Block> incoming, DragEventArgs e)
    {
        if (ArtistHomeOfChain(vm) is not { } home) return false;
        var songs = incoming.Where(IsPlayableSong).ToList();
        if (songs.Count == 0 || !RouteToTwin(home, songs, "dropped", out var stay, out var twin)) return false;
        if (stay.Count > 0)
        {
            if (home.List != null) AddSongsToPlayer(stay, "dropped", home.List, false);
            else foreach (var s in stay) _store.AddExistingToChain(home.Chain, s.Id);
        }
        if (twin != null) Status.Text = TwinSaid(home, twin, songs.Count, stay.Count, TwinLanded(twin, true));
        Reload(false);
        e.Handled = true;
        return true;
    }

    /// <summary>Photo captions read in the library reach the blocks that show those photos
    /// (once per session, for captions read before the blocks existed).</summary>
    private async Task BridgeSeenCaptionsAsync()
    {
        try
        {
            var todo = await OffUi(s => s.SeenCaptionBacklog());
            foreach (var (id, body, caption) in todo)
            {
                var see = caption.StartsWith("👁 ") ? caption[2..].Trim() : caption;
                int cut = see.IndexOf("  ·  txt:", StringComparison.Ordinal);
                if (cut >= 0) see = see[..cut];
                _store.AppendOcrBody(id, body, " [seen: " + see + "]");
            }
            if (todo.Count > 0) Log.Write($"Deep Look: {todo.Count} block(s) took their photo's caption");
        }
        catch (Exception ex) { Log.Write("Deep Look bridge: " + ex.Message); }
    }

    /// <summary>The folder a captured file sits in, for the usage report's tally.</summary>
    private static string JunkFolder(string path)
        => string.IsNullOrEmpty(path) ? "(none)" : Path.GetDirectoryName(path) is { Length: > 0 } d ? d : "(root)";

    /// <summary>Windows can't play this video: offer to fetch the VLC engine, then play it in the block.</summary>
    private void OfferVlcEngine(BlockVM vm)
    {
        if (MessageBox.Show(this, "Windows can't play this video by itself. Download the free VLC engine (about 40 MB) and play it here?",
                "Play with VLC", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            SuggestVlc(vm.Source.Title);
            return;
        }
        Status.Text = "⬇ Fetching the VLC engine…";
        _ = Task.Run(async () =>
        {
            bool ok = await VlcEngine.DownloadAsync(p => Dispatcher.BeginInvoke(() => Status.Text = "⬇ VLC engine: " + p));
            await Dispatcher.InvokeAsync(() =>
            {
                if (ok && VlcEngine.Available && PlayInBlockVlc(vm)) Status.Text = "▶ Playing with VLC.";
                else { Status.Text = "⚠ The VLC engine couldn't be fetched."; SuggestVlc(vm.Source.Title); }
            });
        });
    }

    /// <summary>A tile's preview changed on disk: the lanes show it on their next quiet moment.</summary>
    private void RequestFeedReload() => Dispatcher.BeginInvoke(() => Reload(false), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

    /// <summary>The "MORE CHAINS" tile: every chain with these words is laid out.</summary>
    private void OpenChainMoreTile()
    {
        _moreChainsFor = _transientSearch;
        Reload(false);
        Status.Text = "⛓ Every chain with these words is laid out.";
    }

    /// <summary>"Make a chain" from a listing ask (e.g. "excel files from last week"): the
    /// indexed files that fit become a chain of their own, opened at once.</summary>
    private void MakeFileListChain(FileListIntent.Ask ask, string query)
    {
        try
        {
            long from = ask.When is { } w ? w.From.ToUniversalTime().ToFileTimeUtc() : 0;
            long to = ask.When is { } w2 ? w2.To.ToUniversalTime().ToFileTimeUtc() : 0;
            var files = _store.ScanByExtensions(ask.Exts, from, to, ask.Subject, 500, out int count);
            if (files.Count == 0) { Status.Text = $"📊 No {ask.Label.ToLowerInvariant()} fit “{query}”."; return; }
            long cid = _store.GetOrCreateChainByTitle(ask.ChainTitle);
            var have = _store.GetBlocks(cid).Select(b => b.Target ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
            int added = 0;
            foreach (var f in files)
                if (have.Add(f.Path))
                {
                    _store.AddBlock(new Block { Title = f.Name, AppName = "File", Target = f.Path, WindowTitle = f.Path, OcrText = f.Name, CreatedUtc = f.MtimeUtc }, cid);
                    added++;
                }
            Reload(false);
            ActivateChainById(cid);
            Status.Text = $"📊 “{ask.ChainTitle}” — {added} new of {count} file(s){(count > files.Count ? $" (the newest {files.Count})" : "")}.";
            Log.Write($"[files] \"{query}\" → chain {cid} \"{ask.ChainTitle}\": {added} added, {count} matched");
        }
        catch (Exception ex) { Log.Write("[files] make chain: " + ex.Message); }
    }

    /// <summary>A chain's portal tile on the stage laid open: that chain's blocks follow it.
    /// <paramref name="rw"/> = blocks laid, <paramref name="rh"/> = blocks already on the lane.</summary>
    private int LayOpenChainTile(ChainVM vm, BlockVM portal, out int rw, out int rh, bool remember)
    {
        rw = rh = 0;
        long chainId = portal.PortalChainId;
        if (chainId <= 0) return 0;
        long key = ChainDrill.Key(chainId);
        if (vm.Blocks.Any(b => b.ExpandedFrom == key)) { portal.ListOpen = true; return vm.Blocks.Count(b => b.ExpandedFrom == key); }
        var have = vm.Blocks.Select(b => b.Source.Id).ToHashSet();
        var all = _store.GetBlocks(chainId).Where(b => b.Proc != Block.PortalProc).ToList();
        var rows = all.Where(b => have.Add(b.Id)).Select(b => new BlockVM(b) { ExpandedFrom = key, OnSecondStage = portal.OnSecondStage }).ToList();
        rh = all.Count - rows.Count;
        int at = vm.Blocks.IndexOf(portal);
        if (at < 0 || rows.Count == 0) return 0;
        vm.Blocks.InsertRange(at + 1, rows);
        portal.ListOpen = true;
        if (remember) _openStageTiles.Add(portal.Source.Id);
        rw = rows.Count;
        return rows.Count;
    }
}
