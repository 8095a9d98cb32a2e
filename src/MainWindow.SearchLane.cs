using System.IO;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace Recall;

// Search lane pieces (disk files, file lists, chain tiles) and the money ledger.
public partial class MainWindow
{
    /// <summary>The CLIP model files: the onnx models sit under onnx/, the tokenizer at the repo root
    /// — the fetch tries the first base, then the second.</summary>
    private const string ModelBase = "https://huggingface.co/Xenova/clip-vit-base-patch32/resolve/main/onnx/";
    private const string ModelBaseFallback = "https://huggingface.co/Xenova/clip-vit-base-patch32/resolve/main/";

    /// <summary>Files on disk (the machine index) whose name or words match the search; off the UI thread.</summary>
    private List<Store.ScanFile> ScanDiskFiles(string? query)
    {
        if (string.IsNullOrWhiteSpace(query)) return new();
        try { return BgStore.Use(s => ScanIndex.Search(s, _embed, query, 40).Select(h => h.Hit).ToList()); }
        catch (Exception ex) { Log.Write("[search] disk scan: " + ex.Message); return new(); }
    }

    /// <summary>How many indexed files a "list my …" ask covers, counted off the UI thread; null when the query asks for no list.</summary>
    private Task<int>? StartFileListCount(FileListIntent.Ask? ask)
    {
        if (ask == null) return null;
        return Task.Run(() => BgStore.Use(s =>
        {
            s.ScanByExtensions(ask.Exts, ask.When != null ? ToFt(ask.When.From) : 0, ask.When != null ? ToFt(ask.When.To) : 0,
                ask.Subject, 1, out int count);
            return count;
        }));
    }

    /// <summary>The "📄 N files" tile at the lane's head: clicking it builds the list as a chain.</summary>
    private void AppendFileListTile(ChainVM lane, FileListIntent.Ask ask, int count)
    {
        if (count <= 0) return;
        var b = new Block
        {
            Id = ChainHitIdBase, Title = ask.ChainTitle, Proc = "__chainhit__", AppName = "Files", ExePath = null,
            WindowTitle = $"{count:N0} FILE{(count == 1 ? "" : "S")}", Target = Block.FileListTarget, ScreenshotPath = null,
            OcrText = "", Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow,
        };
        lane.Blocks.Insert(0, new BlockVM(b) { MatchWhy = $"{ask.Emoji} {count:N0} file(s) on this PC match — click to list them as a chain." });
    }

    /// <summary>Chain tiles the user laid open stay open when the search lane is rebuilt.</summary>
    private void ApplyOpenChainTiles(ChainVM lane)
    {
        if (_openChainTiles.Count == 0) return;
        foreach (var hit in lane.Blocks.Where(b => b.IsChainHit && !b.IsChainMore && !b.IsFileListTile && _openChainTiles.Contains(b.Source.Id)).ToList())
            if (LayOpenChainTile(lane, hit, out _, out _, false) == 0) _openChainTiles.Remove(hit.Source.Id);
    }

    /// <summary>The chains whose names carry the query, best first: a few, or all with <paramref name="more"/>;
    /// <paramref name="rest"/> is how many wait behind the more tile.</summary>
    private List<Chain> ChainTilesFor(string query, bool more, out int rest, IReadOnlyDictionary<long, int>? evidence)
    {
        var all = NominatedChains(query, evidence);
        int take = more ? all.Count : Math.Min(all.Count, 3);
        rest = all.Count - take;
        return all.Take(take).ToList();
    }

    private BlockVM ChainMoreTile(string query, int rest) => new(new Block
    {
        Id = ChainHitIdBase + 1, Title = $"+{rest} more chain{(rest == 1 ? "" : "s")}", Proc = "__chainhit__", AppName = "Chain",
        ExePath = null, WindowTitle = "MORE", Target = Block.ChainMoreTarget, ScreenshotPath = null, OcrText = "",
        Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow,
    })
    { MatchWhy = $"⛓ {rest} more chain{(rest == 1 ? "" : "s")} named with \"{query}\" — click to show them." };

    /// <summary>"list my photos from July" etc.: the files become a chain on the 1st rail.</summary>
    private bool TryBuildFileListChain(string q)
    {
        var ask = FileListIntent.Parse(q, null);
        if (ask == null) return false;
        var files = _store.ScanByExtensions(ask.Exts, ask.When != null ? ToFt(ask.When.From) : 0, ask.When != null ? ToFt(ask.When.To) : 0,
            ask.Subject, FileListMax, out int count).Where(f => File.Exists(f.Path)).ToList();
        if (files.Count == 0) { Status.Text = $"{ask.Emoji} No {ask.Label.ToLowerInvariant()} found for that."; return true; }
        BuildChainFromFiles(ask.ChainTitle, ask.Emoji, ask.Label.ToLowerInvariant(), files);
        if (count > files.Count) Status.Text += $" (the first {files.Count} of {count:N0})";
        return true;
    }

    /// <summary>Files become blocks of a chain of that title (made if new), shown on the 1st rail.</summary>
    private void BuildChainFromFiles(string title, string emoji, string words, List<Store.ScanFile> files)
    {
        long cid = _store.GetOrCreateChainByTitle(title);
        var have = _store.GetBlocks(cid).Select(b => b.Target).ToHashSet(StringComparer.OrdinalIgnoreCase);
        int added = 0;
        foreach (var f in files)
        {
            if (have.Contains(f.Path)) continue;
            _store.AddBlock(new Block
            {
                Title = f.Name,
                AppName = f.Kind switch { "video" => "Video", "audio" => "Music", "photo" => "Image", _ => "File" },
                Proc = "", ExePath = null, WindowTitle = f.Path, Target = f.Path, ScreenshotPath = null,
                OcrText = f.Name + " " + words, Hwnd = IntPtr.Zero, CreatedUtc = f.MtimeUtc,
            }, cid);
            added++;
        }
        Reload(false);
        ShowTopicChain(cid, title);
        Status.Text = $"{emoji} “{ChainDisplayName(title)}” — {files.Count} file{(files.Count == 1 ? "" : "s")}{(added < files.Count ? $" ({added} new)" : "")}.";
    }

    // ── the money ledger ──

    /// <summary>The amount a receipt or statement's words show: a "total" amount wins, else the largest.</summary>
    private static double? MoneyOf(string text)
    {
        double best = 0; bool any = false;
        foreach (Match m in LibMoney.Matches(text ?? ""))
        {
            if (!double.TryParse(m.Groups[1].Value.Replace(",", "") + "." + m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) continue;
            int from = Math.Max(0, m.Index - 40);
            bool isTotal = text!.Substring(from, m.Index - from).Contains("total", StringComparison.OrdinalIgnoreCase);
            if (isTotal) return v;
            if (v > best) { best = v; any = true; }
        }
        return any ? best : null;
    }

    /// <summary>Money questions ("how much did I spend on…"): every block in scope (the given
    /// results, else a search for the question's other words) is read for its amount, and the
    /// total, the biggest and the earliest are answered with the blocks as citations.</summary>
    private void RunMoneyLedger(string question, List<(Block b, string? chains, string? digest)>? scope)
    {
        List<Block> blocks;
        if (scope != null) blocks = scope.Select(x => x.b).ToList();
        else
        {
            string rest = MoneyWords.Replace(question, " ");
            rest = Regex.Replace(rest, @"\b(what|did|i|my|on|in|for|the|a|an|how|was|were|much|many|me)\b", " ", RegexOptions.IgnoreCase).Trim();
            blocks = rest.Length > 0 ? HybridSearch(rest) : new List<Block>();
        }
        var priced = blocks.Select(b => (b, amount: MoneyOf(b.OcrText ?? ""))).Where(x => x.amount is > 0).Select(x => (x.b, amount: x.amount!.Value)).ToList();
        AskPanel.Visibility = Visibility.Visible;
        AskThinking.Visibility = Visibility.Collapsed;
        AskCites.Children.Clear();
        AskModelTag.Text = $"money ledger · local · {blocks.Count} read";
        if (priced.Count == 0)
        {
            AskAnswer.Text = blocks.Count == 0 ? "Nothing in your memory matches that." : $"None of the {blocks.Count} matching blocks shows an amount.";
            AskAnswer.Visibility = Visibility.Visible;
            return;
        }
        double total = priced.Sum(x => x.amount);
        var biggest = priced.MaxBy(x => x.amount);
        var earliest = priced.MinBy(x => x.b.CreatedUtc);
        var sb = new StringBuilder();
        sb.AppendLine($"Total: ${total:N2} across {priced.Count} receipt{(priced.Count == 1 ? "" : "s")}.");
        sb.AppendLine($"Biggest: ${biggest.amount:N2} — {Trunc(biggest.b.Title ?? "", 50)}.");
        sb.Append($"Earliest: {earliest.b.CreatedUtc.ToLocalTime():MMM d, yyyy} — ${earliest.amount:N2}.");
        if (_askScopeNote != null) sb.Append("\n" + _askScopeNote);
        AskAnswer.Text = sb.ToString();
        AskAnswer.Visibility = Visibility.Visible;
        foreach (var (b, _) in priced.OrderByDescending(x => x.amount).Take(12)) AskCites.Children.Add(MakeCiteChip(b));
        try { _store.LogAsk(question, AskAnswer.Text, null); } catch { }
        Log.Write($"[money] \"{question}\" → ${total:N2} over {priced.Count} of {blocks.Count} block(s)");
    }
}
