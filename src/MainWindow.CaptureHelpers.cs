using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace Recall;

// The capture helpers (full screen, Get the URL,
// the ZalveMex ring, the YouTube click catcher), the screen recording's finish, the live take's
// landing, the Working History trail's ghost and tag, the hover card's type line, the stream
// player's buttons and messages.
public partial class MainWindow
{
    // ── Gemini / free-AI card (71) ──
    /// <summary>A line in the card's red error text.</summary>
    private void Say(string msg)
    {
        _errText.Text = msg;
        _errText.Visibility = Visibility.Visible;
    }

    // ── chain settings (51) ──
    /// <summary>Saves the search column as a chain of its own, in the order it shows, and opens it.</summary>
    private void MakeChainFromSearch_Click(object sender, RoutedEventArgs e)
    {
        var vm = (sender as FrameworkElement)?.DataContext as ChainVM ?? _chains.FirstOrDefault(c => c.IsSearch);
        if (vm == null || !vm.IsSearch) { Status.Text = "🔎 Search for something first — then save what it found as a chain."; return; }
        var ids = vm.Blocks.Where(b => b.Source.Id > 0 && b.ExpandedFrom == 0).Select(b => b.Source.Id).Distinct().ToList();
        if (ids.Count == 0) { Status.Text = "🔎 Nothing here to keep yet."; return; }
        string name = (_transientSearch ?? vm.Name ?? "").Trim();
        if (name.Length == 0) name = "Search " + DateTime.Now.ToString("MMM d");
        if (_store.FindChainByTitle(name).HasValue) name = UniqueChainTitle(name);
        var chain = _store.CreateChain(name, ChainKind.Topic);
        // Added oldest-last so the chain shows them in the search's order (newest on top).
        for (int i = ids.Count - 1; i >= 0; i--) _store.AddExistingToChain(chain.Id, ids[i]);
        Log.Write($"[chain] search \"{name}\" saved as chain {chain.Id} with {ids.Count} block(s)");
        _transientSearch = null;
        ActivateChainById(chain.Id);
        Status.Text = $"⛓ Saved the search as the chain “{name}” — {ids.Count} block{(ids.Count == 1 ? "" : "s")}.";
    }

    // ── e-mail (52) ──
    /// <summary>Gmail's own search for one message by its Message-ID.</summary>
    private static string GmailDeepLink(string? messageId)
    {
        var id = (messageId ?? "").Trim().Trim('<', '>');
        return id.Length == 0 ? "https://mail.google.com/mail/u/0/#inbox"
            : "https://mail.google.com/mail/u/0/#search/rfc822msgid%3A" + Uri.EscapeDataString(id);
    }

    // ── the video factory's routes on the capture server (53) ──
    /// <summary>/factory/script: a segment's narration written by ScriptGen (Claude with the
    /// Anthropic key, else the extractive draft). Body: {style, title, material, soundbites, context}.</summary>
    private async Task<string> ApiImpl(string route, string body)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var r = doc.RootElement;
            string S(string k) => r.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "" : "";
            switch (route.Trim('/'))
            {
                case "script":
                {
                    string key = _store.GetSetting("anthropicApiKey") ?? "";
                    if (string.IsNullOrWhiteSpace(key)) key = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY") ?? "";
                    var bites = r.TryGetProperty("soundbites", out var sb) && sb.ValueKind == System.Text.Json.JsonValueKind.Array
                        ? sb.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList() : null;
                    var text = await ScriptGen.WriteAsync(key, S("style"), S("title"), S("material"), bites, S("context") is { Length: > 0 } c ? c : null);
                    return System.Text.Json.JsonSerializer.Serialize(new { ok = true, script = text });
                }
                case "status":
                    return await AiStatusJson();
                default:
                    return System.Text.Json.JsonSerializer.Serialize(new { ok = false, error = "unknown route: " + route });
            }
        }
        catch (Exception ex) { return System.Text.Json.JsonSerializer.Serialize(new { ok = false, error = ex.Message }); }
    }

    /// <summary>True when the chain is a music list's own chain.</summary>
    private bool ChainTileIsList(long chainId) => ListOwningChain(chainId) != null;

    // ── the hover card (55) ──
    /// <summary>The file card's type line: the extension and what kind of file it is.</summary>
    private static string FileTypeLabel(string? path)
    {
        var ext = Path.GetExtension(path ?? "").ToLowerInvariant();
        if (ext.Length == 0) return Directory.Exists(path ?? "") ? "Folder" : "File";
        string kind = ScanIndex.KindOf(ext) switch
        {
            "photo" => "picture", "text" => "text file", "document" => "document", "spreadsheet" => "spreadsheet",
            "slides" => "slides", "video" => "video", "audio" => "audio", var k when !string.IsNullOrEmpty(k) => k, _ => "file",
        };
        return ext.TrimStart('.').ToUpperInvariant() + " " + kind;
    }

    /// <summary>Lays the live music face out again at a new height, into the same element.</summary>
    private void RefitMusicPlayer(double h)
    {
        if (_musicTile?.Tag is not Block pl || _musicFace == null || Math.Abs(h - _musicFaceH) < 1) return;
        _musicFaceH = h;
        BuildMusicFace(pl, h, _musicFace);
        _musicTile.Width = MusicTileWidth(h);
    }

    // ── the Working History trail (56) ──
    private DispatcherTimer? _trailTagHide;

    /// <summary>The trail tile's zoomed picture, larger beside the strip, while its wheel zoom is past 1.</summary>
    private void ShowTrailGhost(FrameworkElement frame, Image img, double zoom)
    {
        _trailGhostOwner = frame;
        TrailGhostImg.Source = img.Source;
        TrailGhost.Width = frame.ActualWidth * zoom;
        TrailGhost.Height = frame.ActualHeight * zoom;
        if (TrailGhost.Parent is Canvas host && frame.IsVisible)
        {
            var at = frame.TranslatePoint(new Point(0, 0), host);
            Canvas.SetLeft(TrailGhost, Math.Max(0, at.X - (TrailGhost.Width - frame.ActualWidth) / 2));
            Canvas.SetTop(TrailGhost, Math.Max(0, at.Y - TrailGhost.Height - 8));
        }
        TrailGhost.Visibility = Visibility.Visible;
    }

    private void HideTrailGhost(FrameworkElement frame)
    {
        if (!ReferenceEquals(_trailGhostOwner, frame)) return;
        _trailGhostOwner = null;
        TrailGhost.Visibility = Visibility.Collapsed;
        TrailGhostImg.Source = null;
    }

    /// <summary>The tag over a hovered trail tile: which chain the block lives in.</summary>
    private void ShowTrailProvenance(Block b, FrameworkElement tile)
    {
        _trailTagHide?.Stop();
        long cid = _store.PrimaryChainForBlock(b.Id);
        var chain = cid > 0 ? _store.GetChain(cid) : null;
        TrailFromText.Text = chain != null ? "from  " + ChainDisplayName(chain.Title) : "not in a chain";
        TrailFromPanel.Tag = cid;   // the Open button shows this chain
        if (TrailFromPanel.Parent is Canvas layer && tile.IsVisible)
        {
            var at = tile.TranslatePoint(new Point(0, tile.ActualHeight), layer);
            Canvas.SetLeft(TrailFromPanel, at.X);
            Canvas.SetTop(TrailFromPanel, at.Y - 28);
        }
        TrailFromPanel.Visibility = Visibility.Visible;
        TrailFromPanel.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(120)));
    }

    /// <summary>The tag goes a moment after the pointer leaves, unless the pointer went onto it.</summary>
    private void ScheduleTrailTagHide()
    {
        _trailTagHide ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        _trailTagHide.Stop();
        _trailTagHide.Tick -= TrailTagHide_Tick;
        _trailTagHide.Tick += TrailTagHide_Tick;
        _trailTagHide.Start();
    }

    private void TrailTagHide_Tick(object? s, EventArgs e)
    {
        _trailTagHide?.Stop();
        if (TrailFromPanel.IsMouseOver) return;
        TrailFromPanel.Visibility = Visibility.Collapsed;
    }

    // ── YouTube in search (57) and the stream player (74) ──
    /// <summary>The YouTube video id a block points at, if any.</summary>
    private static string? YouTubeIdOf(Block b) => YouTubeAudio.VideoIdOf(b.Target);

    /// <summary>A small round glyph button for the stream player's bar.</summary>
    private static Border SmallGlyphButton(string glyph, string tip, Action act)
    {
        var b = new Border
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Margin = new Thickness(4, 0, 0, 0),
            Background = Ui.Brush("#22FFFFFF"), Cursor = Cursors.Hand, ToolTip = tip, VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = glyph, FontSize = 11, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        b.MouseEnter += (_, _) => b.Background = Ui.Brush("#44FFFFFF");
        b.MouseLeave += (_, _) => b.Background = Ui.Brush("#22FFFFFF");
        b.MouseLeftButtonUp += (_, e) => { e.Handled = true; act(); };
        return b;
    }

    /// <summary>⏭ / ⏮ on the stream player: YouTube's own next or previous video.</summary>
    private void StreamStep(Block pl, int dir)
    {
        var hooks = new StreamPlayerHooks { owner = this, pl = pl };
        if (dir > 0) hooks.Next(); else hooks.Previous();
    }

    /// <summary>The stream page's messages (its position and now-playing title), handled by
    /// <see cref="StreamPlayerHooks"/>.</summary>
    private void OnStreamMessage(Block pl, CoreWebView2WebMessageReceivedEventArgs e)
        => new StreamPlayerHooks { owner = this, pl = pl }.OnWebMessage(null, e);

    // ── mixed twins of an artist's music list (57) ──
    /// <summary>A new mixed list beside an artist's home, for songs by other artists, linked both ways.</summary>
    private Block? MakeTwin(ArtistHome home, IReadOnlyList<Block> songs)
    {
        var pl = CreateMusicListRecords($"🎵 {home.Name} (Mixed)");
        if (pl == null) return null;
        var mixed = "music list mixed " + home.Name;
        _store.UpdateOcr(pl.Id, mixed);
        pl.OcrText = mixed;
        _store.SetSetting(TwinKey(home.Key), pl.Id.ToString());
        _store.SetSetting(TwinOfKey(pl.Id), home.Key);
        Log.Write($"[music] mixed twin {pl.Id} made for \"{home.Name}\" ({songs.Count} song(s) by others)");
        return pl;
    }

    /// <summary>Names the twin after the other artists it now holds: "Home (Mixed, A, B)".</summary>
    private void RefreshTwinName(Block twin)
    {
        var title = ListName(twin.Title);
        int cut = title.IndexOf(" (Mixed", StringComparison.Ordinal);
        var home = cut > 0 ? title[..cut] : title;
        var ti = System.Globalization.CultureInfo.CurrentCulture.TextInfo;
        var others = PlaylistTrackIds(twin.Id).Select(_store.GetBlock).OfType<Block>()
            .Select(b => SongArtists(b).Artist).Where(a => a.Length > 0).Distinct().Take(3)
            .Select(a => ti.ToTitleCase(a)).ToList();
        var name = $"🎵 {home} (Mixed{(others.Count > 0 ? ", " + string.Join(", ", others) : "")})";
        if (name == twin.Title) return;
        _store.UpdateTitle(twin.Id, name);
        long chain = ChainOfList(twin);
        if (chain > 0) _store.RenameChain(chain, name);
    }

    // ── music art audit (69) ──
    /// <summary>Puts the cover on each block (an encrypted copy per block).</summary>
    private static void WearCover(List<long> ids, byte[] cover, string why, string shots)
    {
        var a = new acm { shots = shots };
        SaveArt(ids, cover, why, ref a);
    }

    private void ReloadAfterArtFix()
    {
        Reload(false);
        Status.Text = "🎵 Music covers checked — the log has the details.";
    }

    // ── delete ticked blocks (72): what the dialog's answer does ──
    private sealed class ano
    {
        public MainWindow lzq = null!;
        public List<BlockVM> firstSel = new(), stageSel = new(), libSel = new();
        public bool libOnly, canRemoveFromChain, alsoDisk;
        public List<long> ids = new(), machineryIds = new(), contentIds = new();
        public long ctxId;
        public string ctxName = "";
        public List<string> diskFiles = new();
        public DeleteScope scope;

        /// <summary>A target that is a file on this machine's disk.</summary>
        internal bool lzr(string? t) =>
            !string.IsNullOrWhiteSpace(t) && !t.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            && Path.IsPathRooted(t) && File.Exists(t);

        /// <summary>Runs once the tiles have gone: off the chain, or out of memory (set aside,
        /// ↶-able), with the disk files to the Recycle Bin when asked.</summary>
        internal void lzs()
        {
            var w = lzq;
            if (scope == DeleteScope.Chain)
            {
                if (ctxId > 0) w._store.RemoveBlocksFromChain(ctxId, ids);
                else if (libOnly) w.LibRailRemoveMany(libSel);
                Log.Write($"[delete] {ids.Count} block(s) taken off \"{ctxName}\" (kept in memory)");
                w.Status.Text = $"Removed {ids.Count} block{(ids.Count == 1 ? "" : "s")} from “{ctxName}” — still in your memory.";
            }
            else if (scope == DeleteScope.Memory)
            {
                if (machineryIds.Count > 0 && ctxId > 0) w._store.RemoveBlocksFromChain(ctxId, machineryIds);
                if (contentIds.Count > 0)
                {
                    w.CommitPendingTrash();
                    w._pendingTrash = w._store.SoftDelete(contentIds);
                    w.DropFromResultView(contentIds);
                    w.ShowUndoBar(contentIds.Count);
                }
                Log.Write($"[delete] {contentIds.Count} block(s) set aside (↶ for a moment), {machineryIds.Count} factory block(s) off the chain only: [{string.Join(",", contentIds)}]");
                if (alsoDisk && diskFiles.Count > 0) w.RecycleDiskFiles(diskFiles);
            }
            w.ClearTicksQuietly();
            w.Reload(false);
        }
    }

    /// <summary>Dev: how the expand coins stand on the panel's own lane for these tiles.</summary>
    private static string CoinProbe(MainWindow w, IList<BlockVM> part)
    {
        var want = new HashSet<BlockVM>(part);
        var sb = new System.Text.StringBuilder();
        void Walk(DependencyObject d)
        {
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++)
            {
                var c = VisualTreeHelper.GetChild(d, i);
                if (c is FrameworkElement fe && fe.DataContext is BlockVM vm && want.Contains(vm)
                    && fe.Name.Contains("Coin", StringComparison.OrdinalIgnoreCase))
                    sb.Append($"{vm.Source.Id}:{(fe.IsVisible ? "shown" : "hidden")} ");
                Walk(c);
            }
        }
        Walk(w);
        return sb.Length > 0 ? sb.ToString().Trim() : "(no coins on screen)";
    }

    /// <summary>The dev chainshot's state: the tiles drawn, and what the off-screen probe saw.</summary>
    private sealed class qn
    {
        public List<BlockVM> part = new();
        public string probe = "";

        /// <summary>The off-screen probe: notes each laid-out coin's visibility before the draw.</summary>
        internal void jvy(Border frame)
        {
            void Walk(DependencyObject d)
            {
                for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++)
                {
                    var c = VisualTreeHelper.GetChild(d, i);
                    if (c is FrameworkElement fe && fe.DataContext is BlockVM vm && fe.Name.Contains("Coin", StringComparison.OrdinalIgnoreCase))
                        probe += $"{vm.Source.Id}:{(fe.Visibility == Visibility.Visible ? "shown" : "hidden")} ";
                    Walk(c);
                }
            }
            Walk(frame);
        }
    }

    // ── captures (73, 74) ──
    /// <summary>True over our own "hide me" corner, whose click goes through to it during a pick.</summary>
    private bool OverHideCorner(int x, int y)
    {
        if (!HideCorner.IsVisible) return false;
        try
        {
            var tl = HideCorner.PointToScreen(new Point(0, 0));
            var br = HideCorner.PointToScreen(new Point(HideCorner.ActualWidth, HideCorner.ActualHeight));
            return x >= tl.X && x <= br.X && y >= tl.Y && y <= br.Y;
        }
        catch { return false; }
    }

    /// <summary>The browser's page area (screen pixels) inside its window, through UI Automation:
    /// the document element's bounds, clipped to the window. Null when it can't be read.</summary>
    private static System.Drawing.Rectangle? PageRectFor(ForegroundInfo fg, System.Drawing.Rectangle window)
    {
        try
        {
            var root = AutomationElement.FromHandle(fg.Hwnd);
            var doc = root?.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document));
            if (doc == null) return null;
            var b = doc.Current.BoundingRectangle;
            if (b.IsEmpty || b.Width < 50 || b.Height < 50) return null;
            var r = System.Drawing.Rectangle.Intersect(window, new System.Drawing.Rectangle((int)b.X, (int)b.Y, (int)b.Width, (int)b.Height));
            return r.Width >= 50 && r.Height >= 50 ? r : null;
        }
        catch (Exception ex) { Log.Write("PageRectFor: " + ex.Message); return null; }
    }

    /// <summary>The address the browser window shows.</summary>
    private static string? UrlOf(ForegroundInfo fg) => UrlGrabber.GetUrl(fg.Hwnd);

    /// <summary>The chains the keyword card offers, the one it lands in first.</summary>
    private List<KeywordDialog.ChainPick> ChainPicks(long chainId)
    {
        var picks = _store.GetTopicChains().Where(c => RoutableChain(c.Title))
            .Select(c => new KeywordDialog.ChainPick(c.Id, c.Title)).ToList();
        if (!picks.Any(p => p.Id == chainId) && _store.GetChain(chainId) is { } cur)
            picks.Insert(0, new KeywordDialog.ChainPick(cur.Id, cur.Title));
        return picks;
    }

    /// <summary>Moves the block when the card put it in another chain.</summary>
    private void RehomeIfMoved(long blockId, long fromChain, long toChain)
    {
        if (toChain <= 0 || toChain == fromChain) return;
        _store.AddExistingToChain(toChain, blockId);
        if (fromChain > 0) _store.RemoveBlocksFromChain(fromChain, new[] { blockId });
        Log.Write($"[capture] block {blockId} moved from chain {fromChain} to {toChain}");
    }

    /// <summary>After a shot of a window, what it showed (a page's address, a file) becomes the
    /// block's target (off the UI thread), so clicking the block opens it.</summary>
    private void ResolveTargetInBackground(Block block)
    {
        if (!string.IsNullOrEmpty(block.Target) || block.Hwnd == 0) return;
        var hwnd = block.Hwnd;
        string proc = block.Proc ?? "", title = block.WindowTitle ?? "";
        _ = Task.Run(() =>
        {
            try
            {
                // A browser gives its page's address, Explorer its selected item, another program
                // the open file its window title names.
                var url = UrlGrabber.IsBrowser(proc) ? UrlGrabber.GetUrl(hwnd)
                    : proc.Equals("explorer", StringComparison.OrdinalIgnoreCase) ? ShellFile.SelectedPath(hwnd)
                    : NativeHandles.GetOpenFiles((int)Interop.GetWindowPid(hwnd)).FirstOrDefault(f => Path.GetFileName(f) is { Length: > 0 } n && title.Contains(n, StringComparison.OrdinalIgnoreCase));
                if (string.IsNullOrEmpty(url)) return;
                BgStore.Use(s => s.UpdateTarget(block.Id, url));
                block.Target = url;
                Log.Write($"[capture] block {block.Id} → {url}");
            }
            catch (Exception ex) { Log.Write("ResolveTarget: " + ex.Message); }
        });
    }

    /// <summary>A web element picked from the ring arrives later through the extension: wait for
    /// it (up to 90 s), then offer "Send to…".</summary>
    private async void AwaitPickedElement(long before)
    {
        for (int i = 0; i < 180; i++)
        {
            await Task.Delay(500);
            if (_store.MaxBlockId() > before) { AskSendTo(before); return; }
        }
        Log.Write("[zalvemex] no element arrived from the page in 90 s");
    }

    /// <summary>Ends ZalveMex Capture: the badge goes and the panel comes back if the capture hid it.</summary>
    private void StopZalveMexCapture(string why)
    {
        var badge = _llBadge;
        _llBadge = null;
        _llAnchor = null;
        RightClickClaim.Release();
        SystemCursorSkin.Restore();
        try { badge?.Close(); } catch (Exception ex) { Log.Write("[zalvemex] badge close: " + ex.Message); }
        if (_llHidGui)
        {
            _llHidGui = false;
            if (!_slidOut) SlideOut(null, false);
        }
        UpdateRecordButton();
        Log.Write($"[zalvemex] capture off ({why})");
    }

    /// <summary>After a ring capture the badge follows the pointer again.</summary>
    private void ZalveMexResume()
    {
        try { _llBadge?.Freeze(false); _llBadge?.Show(); }
        catch (Exception ex) { Log.Write("[zalvemex] resume: " + ex.Message); }
    }

    // ── stopping a capture (76) ──
    private DispatcherTimer? _autoShot;

    /// <summary>The timed captures follow the switch and the interval box: every N seconds (or
    /// minutes) the window in front is photographed into the active chain.</summary>
    private void ApplyCaptureInterval()
    {
        if (!_autoCapture) { _autoShot?.Stop(); UpdateRecordButton(); return; }
        double n = double.TryParse(CaptureIntervalBox.Text, out var v) && v > 0 ? v : 3;
        bool minutes = CaptureIntervalUnit.SelectedIndex == 1
            || ((CaptureIntervalUnit.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "").StartsWith("min", StringComparison.OrdinalIgnoreCase);
        _autoShot ??= new DispatcherTimer();
        _autoShot.Tick -= AutoShot_Tick;
        _autoShot.Tick += AutoShot_Tick;
        _autoShot.Interval = TimeSpan.FromSeconds(Math.Max(1, minutes ? n * 60 : n));
        _autoShot.Start();
        UpdateRecordButton();
    }

    private void AutoShot_Tick(object? s, EventArgs e)
    {
        if (!_autoCapture) { _autoShot?.Stop(); return; }
        var fg = Interop.GetForeground();
        if (fg == null || Interop.GetWindowPid(fg.Hwnd) == _ourPid) return;
        var block = _capture.CaptureForeground(ActiveDropChainId(), fg, null);
        if (block == null) return;
        IndexOcrInBackground(block);
        ResolveTargetInBackground(block);
        Reload(false);
    }

    /// <summary>The record button and the gutter's Stop row follow what is running.</summary>
    private void UpdateRecordButton()
    {
        bool video = _screenRec != null;
        bool any = video || _siteWatch || _autoCapture || _llBadge != null;
        SetGutterStop(video);
        _tab?.SetRecording(any);
        RecordBtn.Content = any ? "⏹ Stop" : "⏺ Record";
        RecordBtn.ToolTip = !any ? "Start capturing"
            : "Stop " + (video ? "the screen recording" : _siteWatch ? "site watching" : _autoCapture ? "the timed captures" : "ZalveMex Capture");
    }

    // Sites whose video Windows keeps out of screen recordings (it comes out black).
    private static readonly string[] ProtectedHosts =
        { "netflix.com", "disneyplus.com", "primevideo.com", "hulu.com", "max.com", "hbomax.com", "tv.apple.com", "paramountplus.com", "peacocktv.com", "crunchyroll.com" };

    /// <summary>A protected streaming page in the browser in front (or the nearest browser): its
    /// address and window title.</summary>
    private (string Url, string Title)? ProtectedStreamInView()
    {
        foreach (var hwnd in new[] { Interop.ForegroundHwnd(), Interop.FindBrowserWindow(0) }.Distinct())
        {
            if (hwnd == 0) continue;
            var url = UrlGrabber.GetUrl(hwnd);
            if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out var u)) continue;
            var host = u.Host.ToLowerInvariant();
            if (ProtectedHosts.Any(h => host == h || host.EndsWith("." + h))
                || host.EndsWith("amazon.com") && u.AbsolutePath.Contains("/gp/video", StringComparison.OrdinalIgnoreCase))
                return (url, Interop.GetTitle(hwnd));
        }
        return null;
    }

    /// <summary>A link block to where the recording was in the protected show (its time in the
    /// link when known), since the video itself comes out black.</summary>
    private void SaveWatchingLink((string Url, string Title) w, long chainId, NowPlaying? now)
    {
        var url = w.Url;
        if (now is { T: > 0 })
            url += (url.Contains('?') ? "&" : "?") + "t=" + now.T;
        string host = Uri.TryCreate(w.Url, UriKind.Absolute, out var u) ? u.Host.Replace("www.", "") : "video";
        string show = now?.Show is { Length: > 0 } s ? s : w.Title;
        var title = "📺 " + show + (now is { T: > 0 } ? $" · at {Clock(TimeSpan.FromSeconds(now.T))}" : "");
        var block = _store.AddBlock(new Block
        {
            Title = title, AppName = host, Proc = "browser", Target = url, WindowTitle = w.Title,
            OcrText = show + " " + host, CreatedUtc = DateTime.UtcNow
        }, chainId);
        Log.Write($"[record] watching link → block {block.Id}: {url}");
    }

    /// <summary>Ends the screen recording (ffmpeg finishes its file), stops the audio tap, and mixes
    /// the system and mic tracks into the video. Returns the finished MP4, or null when nothing was
    /// captured. Every file made on the way is put in <paramref name="tracks"/> for clean-up.</summary>
    private static string? FinishScreenRecording(Process? rec, string? file, AudioTap? tap, List<string> tracks)
    {
        try
        {
            if (rec != null && !rec.HasExited)
            {
                try { rec.StandardInput.Write('q'); rec.StandardInput.Flush(); } catch { }
                if (!rec.WaitForExit(20000)) { rec.Kill(true); rec.WaitForExit(3000); }
            }
        }
        catch (Exception ex) { Log.Write("[record] ffmpeg stop: " + ex.Message); }
        var audio = new List<string>();
        if (tap != null)
        {
            try { audio.AddRange(tap.Stop().Where(p => File.Exists(p) && new FileInfo(p).Length > 44)); }
            catch (Exception ex) { Log.Write("[record] audio stop: " + ex.Message); }
            finally { tap.Dispose(); }
            tracks.AddRange(audio);
        }
        if (file == null || !File.Exists(file) || new FileInfo(file).Length == 0) return null;
        tracks.Add(file);
        var final = Path.Combine(Path.GetTempPath(), $"zalvemex-recording-{DateTime.Now:yyyyMMdd-HHmmss}.mp4");
        if (audio.Count == 0)
        {
            File.Copy(file, final, true);
            return final;
        }
        var args = new System.Text.StringBuilder($"-hide_banner -y -i \"{file}\" ");
        foreach (var a in audio) args.Append($"-i \"{a}\" ");
        args.Append(audio.Count == 1
            ? "-map 0:v -map 1:a "
            : $"-filter_complex \"{string.Concat(Enumerable.Range(1, audio.Count).Select(i => $"[{i}:a]"))}amix=inputs={audio.Count}:duration=longest:normalize=0[a]\" -map 0:v -map \"[a]\" ");
        args.Append($"-c:v copy -c:a aac -b:a 192k -shortest \"{final}\"");
        var psi = new ProcessStartInfo(VideoKit.FfmpegPath, args.ToString()) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode == 0 && File.Exists(final)) return final;
        Log.Write("[record] mixing the sound failed — the video goes without it: " + err.Split('\n').LastOrDefault(l => l.Trim().Length > 0));
        File.Copy(file, final, true);
        return final;
    }

    // ── the live take (75) ──
    /// <summary>The 🎤 slot's settings page; a Record there starts the take.</summary>
    private void OpenLiveConfig(long blockId)
    {
        var dlg = new LiveConfig(_store, blockId) { Owner = this };
        dlg.ShowDialog();
        Reload(false);
        if (dlg.RecordRequested && dlg.RecordSettings is { } s)
            _ = LiveRecordAsync(s, blockId);
    }

    /// <summary>Files the take in the vault beside the slot's other takes, makes it the slot's
    /// active take (its target and poster) and lists it on the slot.</summary>
    private void LandLiveTake(long blockId, string file, double secs)
    {
        var dir = Path.Combine(_store.FilesDir, "live", blockId.ToString());
        Directory.CreateDirectory(dir);
        var dest = Path.Combine(dir, $"take-{DateTime.Now:yyyyMMdd-HHmmss}{Path.GetExtension(file)}");
        File.Move(file, dest);
        var meta = _store.GetMeta(blockId) ?? "";
        meta = (meta.Length > 0 ? meta.TrimEnd('\n') + "\n" : "") + "@take=" + dest;
        _store.SetMeta(blockId, meta);
        int takes = meta.Split('\n').Count(l => l.StartsWith("@take=") && l.Length > 6);
        _store.UpdateTarget(blockId, dest);
        LiveConfig.RefreshLivePoster(_store, blockId, dest);
        LiveConfig.UpdateTileText(_store, blockId, takes);
        Reload(false);
        Status.Text = $"🎤 Take saved ({secs:0} s) — it plays at this spot. {takes} take{(takes == 1 ? "" : "s")} so far.";
        Log.Write($"[live] take {dest} ({secs:0.0} s) → slot {blockId}");
    }

    // ── tours (76, 77) ──
    /// <summary>A capture row's label for the tour's caption: its first words.</summary>
    private static string GutterRowLabel(Border row)
    {
        string? Find(DependencyObject d)
        {
            if (d is TextBlock tb && tb.Text.Trim().Length > 1 && !tb.Text.Any(char.IsSurrogate)) return tb.Text.Trim();
            foreach (var c in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>())
                if (Find(c) is { } t) return t;
            return null;
        }
        return Find(row) ?? "Capture";
    }

    private FrameworkElement? _helpPlayer;

    /// <summary>Closes the Help Center's video player, if one is up.</summary>
    private void CloseHelpPlayer(bool instant)
    {
        var p = _helpPlayer;
        if (p == null) return;
        _helpPlayer = null;
        foreach (var me in Descendants<MediaElement>(p)) { try { me.Stop(); me.Close(); } catch { } }
        void Remove() { if (p.Parent is Panel host) host.Children.Remove(p); }
        if (instant) { Remove(); return; }
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(180));
        fade.Completed += (_, _) => Remove();
        p.BeginAnimation(OpacityProperty, fade);
    }

    // ── the YouTube click catcher (77) ──
    /// <summary>While armed, notes the YouTube link under the pointer (UI Automation) and the
    /// page in front, so a click can be resolved at once inside the mouse hook.</summary>
    private async Task WatchYouTubeHoverAsync(YouTubeGrab grab)
    {
        long lastPage = 0;
        while (grab.Resolving && !grab.Done.Task.IsCompleted)
        {
            try
            {
                var (x, y) = Interop.CursorPos();
                var link = YouTubeLinkAt(x, y);
                if (link != null) { grab.HoverLink = link; grab.Hx = x; grab.Hy = y; grab.HTick = Environment.TickCount64; }
                if (Environment.TickCount64 - lastPage > 800)
                {
                    lastPage = Environment.TickCount64;
                    var fg = Interop.GetForeground();
                    if (fg != null && UrlGrabber.IsBrowser(fg.ProcessName))
                    {
                        grab.PageHwnd = fg.Hwnd;
                        grab.PageTitle = fg.WindowTitle;
                        grab.PageUrl = UrlGrabber.GetUrl(fg.Hwnd);
                    }
                }
            }
            catch (Exception ex) { Log.Write("[ytgrab] hover: " + ex.Message); }
            await Task.Delay(120);
        }
    }

    /// <summary>The YouTube video link (a hyperlink's address) at a screen point, if any.</summary>
    private static string? YouTubeLinkAt(int x, int y)
    {
        var el = AutomationElement.FromPoint(new Point(x, y));
        for (int i = 0; el != null && i < 8; i++, el = TreeWalker.ControlViewWalker.GetParent(el))
        {
            if (el.Current.ControlType != ControlType.Hyperlink) continue;
            if (el.TryGetCurrentPattern(ValuePattern.Pattern, out var vp) && vp is ValuePattern v
                && YouTubeAudio.VideoIdOf(v.Current.Value) != null)
                return v.Current.Value;
        }
        return null;
    }

    /// <summary>A left click while armed: taken (and filed) when it lands on a YouTube video — the
    /// link under it, or the playing page itself; any other click goes through.</summary>
    private bool OnYouTubeGrabClick(YouTubeGrab grab, int x, int y)
    {
        var root = Interop.RootWindowFromPoint(x, y);
        if (root == 0 || Interop.GetWindowPid(root) == _ourPid) return false;
        string? link = null;
        if (grab.HoverLink != null && Environment.TickCount64 - grab.HTick < 1500 && Math.Abs(grab.Hx - x) < 40 && Math.Abs(grab.Hy - y) < 40)
            link = grab.HoverLink;
        if (link == null && root == grab.PageHwnd && grab.PageUrl is { } page && YouTubeAudio.VideoIdOf(page) != null)
            link = page;
        if (link == null) return false;
        Log.Write("[ytgrab] clicked " + link);
        grab.Done.TrySetResult((link, grab.PageTitle ?? ""));
        return true;
    }

    private void OnYouTubeGrabAbort(YouTubeGrab grab)
    {
        Log.Write("[ytgrab] right-click — cancelled");
        grab.Done.TrySetResult(null);
    }

    private void OnYouTubeGrabEscape(YouTubeGrab grab)
    {
        Log.Write("[ytgrab] Escape — cancelled");
        grab.Done.TrySetResult(null);
    }
}
