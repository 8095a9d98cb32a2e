/*
 * Manages the main window's capture chains and its edge controls. It reorders chains through the
 * settings store, including a one-time reorder that a stored flag keeps from running twice. It
 * builds a summary card for new captures, preferring a pending reminder over a card chosen by
 * capture kind. It files on-disk search results as real blocks and moves blocks between chains. It
 * places, tucks and hides the pull tab and floating button on the right monitor and slides the
 * panel out, all sharing the _store, _pullTab, _tabWa and _slidOut state. Cover checks for the
 * edge window reuse a measurement for 150 ms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Rectangle = System.Drawing.Rectangle;

namespace Recall;

public partial class MainWindow
{
    /// <summary>One-time repair: puts the listed captures back at the head of their rails.</summary>
    void RepairPutFirstOnce()
    {
        // Once this setting holds "1", every later call returns at once, so the reorder runs a
        // single time per store.
        const string doneKey = "fix:putfirst-2026-10-07";
        try {
            if (_store.GetSetting(doneKey) == "1") return;
            // Maps a chain id to the block ids to bring to the head of that chain's rail.
            var moved = new Dictionary<long, long[]> {
                [168] = new long[] { 28587, 28588, 28590, 28594, 28596, 28597 },
                [316] = new long[] { 28590, 28593 },
                [493] = new long[] { 28597 },
                [490] = new long[] { 28598, 28599, 28602 },
                [496] = new long[] { 28605, 28606, 28607, 28608, 28609, 28611, 28612, 28613, 28614, 28615, 28616 },
            };
            // Missing chains are skipped. Ids go in highest first; PutFirst reverses them, so the
            // highest id lands last in the order, at the very head.
            foreach (var (chainId, ids) in moved) {
                if (_store.GetChain(chainId) != null)
                    PutFirst(chainId, ids.OrderByDescending(x => x));
            }
            // Set even if some chains were skipped or a PutFirst failed, because PutFirst logs and
            // swallows its own errors.
            _store.SetSetting(doneKey, "1");
            if (SecondChainOpen) {
                RefreshSecondChain();
                ScrollSecondLaneHome(0);
            }
            Log.Write("[order] one-time repair: 2.10.170–174 captures back at the head of their rails");
        } catch (Exception ex) {
            // An exception before SetSetting leaves the flag unset, so the reorder is tried again
            // on the next call.
            Log.Write("RepairPutFirstOnce: " + ex.Message);
        }
    }

    /// <summary>Moves the given blocks to the end of the chain order, which is the head of the rail.</summary>
    void PutFirst(long chainId, IEnumerable<long> ids)
    {
        try {
            // Chain order runs toward the head, so the last element is the first block on the
            // rail.
            var order = _store.GetChainOrder(chainId).ToList();
            // Ids not in the chain are dropped, and duplicates keep their first place.
            var lead = ids.Where(order.Contains).Distinct().ToList();
            // Reversing makes the first id given the last element, that is, the block at the very
            // head.
            lead.Reverse();
            // Skips the write and the log when the tail already matches. Example: order [1,2,3,4]
            // with ids [4,3] gives lead [3,4], which equals the tail, so nothing changes.
            if (lead.Count == 0 || order.Skip(order.Count - lead.Count).SequenceEqual(lead)) return;
            // The remaining blocks keep their relative order ahead of the moved ones.
            var rest = order.Where(x => !lead.Contains(x));
            _store.SetChainOrder(chainId, rest.Concat(lead).ToList());
            Log.Write($"[order] chain {chainId}: {string.Join(",", lead)} moved to the head of the rail");
        } catch (Exception ex) {
            Log.Write("PutFirst: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns null for an empty list and otherwise describes only the first block, noting how many
    /// others came with it.
    /// </summary>
    RoutePick.CaptureSummary? DescribeCapture(List<Block> fresh)
    {
        // Example: 1 gives "st", 22 gives "nd", but 11 to 13 and 111 to 113 give "th" through the
        // modulo-100 check.
        static string Ordinal(int n)
        {
            if (n % 100 is >= 11 and <= 13) return "th";
            return (n % 10) switch {
                1 => "st",
                2 => "nd",
                3 => "rd",
                _ => "th",
            };
        }

        if (fresh.Count == 0) return null;
        Block first = fresh[0];
        string more = fresh.Count > 1 ? $"  (+{fresh.Count - 1} more with it)" : "";
        // A URL is taken from Target, then from WindowTitle, and only if the text starts with
        // "http".
        string url = (first.Target ?? "").StartsWith("http") ? first.Target!
            : (first.WindowTitle ?? "").StartsWith("http") ? first.WindowTitle! : "";
        // Queries a browser window live only when the capture has a window handle and is under 20
        // seconds old; grab errors are ignored.
        if (url.Length == 0 && UrlGrabber.IsBrowser(first.Proc) && first.Hwnd != IntPtr.Zero
            && (DateTime.UtcNow - first.CreatedUtc).TotalSeconds < 20) {
            try {
                url = UrlGrabber.GetUrl(first.Hwnd) ?? "";
            } catch { }
        }
        string host = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host.Replace("www.", "") : "";
        // Treated as a file only when Target names something that exists on disk.
        string? file = !string.IsNullOrWhiteSpace(first.Target) && File.Exists(first.Target) ? first.Target : null;
        string size = "";
        try {
            if (file != null) {
                long n = new FileInfo(file).Length;
                // From 1,048,576 bytes up the size is MB with one decimal (1,572,864 gives "1.5
                // MB"); below that it is whole KB, at least 1 (500 bytes gives "1 KB", 5,000 gives
                // "4 KB").
                size = n >= 1048576 ? $"{n / 1048576.0:0.#} MB" : $"{Math.Max(1L, n / 1024)} KB";
            }
        } catch { }
        ImageSource? shot = null;
        try {
            if (!string.IsNullOrEmpty(first.ScreenshotPath) && File.Exists(first.ScreenshotPath))
                shot = ShotCrypto.LoadBitmap(first.ScreenshotPath, 128);
        } catch { }
        // Phone shares change the card chosen for "PDF" and "Image" captures below.
        bool fromPhone = first.Proc == "phone";

        try {
            // Pending reminders for the first block, earliest due first; the earliest is described
            // and the rest are only counted.
            var due = _store.GetPendingReminders()
                .Where(r => IsReminderFor(r, first))
                .OrderBy(r => r.DueUtc)
                .ToList();
            if (due.Count > 0) {
                Reminder rem = due[0];
                DateTime at = rem.DueUtc.ToLocalTime();
                // Labels the day as today, tomorrow, the weekday name within the next week, or a
                // short weekday-month-day form beyond that.
                string day = at.Date == DateTime.Today ? "today"
                    : at.Date == DateTime.Today.AddDays(1) ? "tomorrow"
                    : (at.Date - DateTime.Today).TotalDays < 7 ? at.ToString("dddd") : at.ToString("ddd, MMM d");
                // The Minutes repeat shows at least 1 minute even if EveryMinutes is zero or
                // negative.
                string repeat = rem.Repeat switch {
                    ReminderRepeat.Daily => ", then every day",
                    ReminderRepeat.Weekly => $", then every {at:dddd}",
                    ReminderRepeat.Weekday => ", then every weekday",
                    ReminderRepeat.Monthly => $", then on the {at.Day}{Ordinal(at.Day)} each month",
                    ReminderRepeat.Hourly => ", then every hour",
                    ReminderRepeat.Minutes => $", then every {Math.Max(1, rem.EveryMinutes)} min",
                    _ => "",
                };
                // An empty reminder message falls back to the capture title, cut to 46 by
                // CaptureTitle.
                string text = (rem.Message.Length > 0 ? rem.Message : CaptureTitle(first, 46)).Trim();
                // Strips leading characters that are not letters, digits or quote marks, so "★ -
                // Call back" becomes "Call back".
                text = Regex.Replace(text, "^[^\\p{L}\\p{N}“\"']+", "");
                // Longer text is cut to 60 characters plus an ellipsis.
                if (text.Length > 60) text = text.Substring(0, 60) + "…";
                string alarm = rem.Mode == ReminderMode.Aggressive ? " with an alarm" : "";
                // Two reminders give "(+1 more time)", three give "(+2 more times)".
                string others = due.Count <= 1 ? "" : $"  (+{due.Count - 1} more time{(due.Count == 2 ? "" : "s")})";
                // Here the capture time takes the details slot, there is no image, and the
                // reminder schedule takes the action slot. The "more with it" note is not added on
                // this path.
                return new RoutePick.CaptureSummary("⏰", "Reminder", "“" + text + "”",
                    $"captured {first.CreatedLocal:h:mm tt}", null,
                    $"reminds you {day} at {at:h:mm tt}{repeat}{alarm}{others}");
            }
        } catch (Exception ex) {
            // A failure here falls through to the kind-based card below, so a summary is still
            // returned.
            Log.Write("describe reminder: " + ex.Message);
        }

        // Stands in for the site name in card text when no host was found.
        string place = host.Length > 0 ? host : "the page";
        (string Icon, string Kind, string What, string Action, string Details) card;
        // Case order matters: guarded cases such as "PDF" from the phone come before their plain
        // case, and "Image" with a host comes before plain "Image", which shares the screen-area
        // card with "Screen clip".
        switch (first.AppName) {
        case "Web grab":
            card = ("🌐", "Web grab", "That section of " + place + ", as it looked", "opens it here, at 100%", CaptureDetails(first, host, size));
            break;
        case "Link":
            card = ("🔗", "Link", "The link to “" + CaptureTitle(first, 46) + "”", "opens the page on " + place, CaptureDetails(first, host));
            break;
        case "PDF" when fromPhone:
            card = ("📱", "Phone text", "The text you shared from your phone", "opens it as a document", CaptureDetails(first, size));
            break;
        case "PDF":
            card = ("📄", "Page text", "The text of the page from " + place, "opens it as a document", CaptureDetails(first, host, size));
            break;
        case "Image" when fromPhone:
            card = ("📱", "Phone photo", "A photo from your phone", "opens the photo", CaptureDetails(first));
            break;
        case "Image" when host.Length > 0:
            card = ("🖼", "Web picture", "A picture from " + host, "opens the picture", CaptureDetails(first, host));
            break;
        case "Image":
        case "Screen clip":
            card = ("⛶", "Screen area", "The area you marked on your screen", "opens the picture", CaptureDetails(first));
            break;
        case "Video":
            card = ("🎬", "Video", CaptureTitle(first, 46).Length > 0 ? "The video “" + CaptureTitle(first, 46) + "”" : "A video", "plays it", CaptureDetails(first, size));
            break;
        case "Voice":
            card = ("🎙", "Voice note", "Your voice note", "plays it", CaptureDetails(first, size));
            break;
        case "Music":
            card = ("🎵", "Song", "The song “" + CaptureTitle(first, 46) + "”", "plays it", CaptureDetails(first, size));
            break;
        case "Note":
            card = ("💡", "Note", "Your note", "opens the note", CaptureDetails(first));
            break;
        case "EMAIL":
            card = ("✉", "Email", "The email “" + CaptureTitle(first, 46) + "”", "opens the email", CaptureDetails(first));
            break;
        // Unknown kinds fall back in this order: an existing file, a screenshot with a known host,
        // a screenshot described by its app name, then a generic card.
        default:
            if (file != null) {
                card = ("📁", "File", "The file " + Path.GetFileName(file), "opens it in its program", CaptureDetails(first, size));
            } else if (shot != null && host.Length > 0) {
                card = ("🖥", "Screen", "A picture of " + host, "opens " + host, CaptureDetails(first));
            } else if (shot != null) {
                bool noApp = string.IsNullOrWhiteSpace(first.AppName);
                card = ("🖥", "Screen", "A picture of " + (noApp ? "your screen" : first.AppName),
                    noApp ? "opens the picture" : "takes you back to " + first.AppName, CaptureDetails(first));
            } else {
                card = ("⛓", string.IsNullOrWhiteSpace(first.AppName) ? "Capture" : first.AppName,
                    CaptureTitle(first, 46).Length > 0 ? "“" + CaptureTitle(first, 46) + "”" : "Your capture",
                    "opens it", CaptureDetails(first));
            }
            break;
        }
        // The "more" suffix joins the description, and the screenshot, if one was loaded, is
        // attached whatever the kind.
        return new RoutePick.CaptureSummary(card.Icon, card.Kind, card.What + more, card.Details, shot, card.Action);
    }

    /// <summary>
    /// Creates the route picker once and reuses it. Each call refreshes it with routable topic
    /// chains and recent history rows.
    /// </summary>
    void PrewarmRouteCard()
    {
        try {
            if (_routeCard == null) _routeCard = new RoutePick();
            var topics = _store.GetTopicChains()
                .Where(c => RoutableChain(c.Title) && CanHoldCaptures(c))
                .Select(c => (c.Id, c.Title))
                .ToList();
            // Up to LibMaxSuggestions history rows, keeping only those whose chain (Item1) still
            // exists and can hold captures.
            var recent = StageHistoryRows(LibMaxSuggestions)
                .Where(r => {
                    var chain = _store.GetChain(r.Item1);
                    return chain != null && CanHoldCaptures(chain);
                })
                .ToList();
            _routeCard.Warm(topics, recent);
        } catch (Exception ex) {
            Log.Write("PrewarmRouteCard: " + ex.Message);
        }
    }

    /// <summary>
    /// Any store error reads as zero, the same as an empty vault.
    /// </summary>
    public long VaultBlockCount()
    {
        try {
            return _store.BlockCount();
        } catch {
            return 0;
        }
    }

    /// <summary>Extra search words for a file, by its kind.</summary>
    internal static string KindKeywords(string path)
    {
        // Null or empty paths get no keywords.
        if (string.IsNullOrEmpty(path)) return "";
        // The extension is lowercased, so "Song.MP3" gives " music song audio track". The leading
        // space lets the result be appended directly, as in OcrText below.
        return Path.GetExtension(path).ToLowerInvariant() switch {
            ".mp3" or ".wav" or ".aac" or ".m4a" or ".ogg" or ".wma" or ".flac" => " music song audio track",
            ".mp4" or ".mov" or ".avi" or ".mkv" or ".webm" or ".wmv" => " movie video film",
            ".jpg" or ".png" or ".gif" or ".bmp" or ".jpeg" or ".heic" or ".webp" => " photo image picture",
            _ => "",
        };
    }

    /// <summary>Turns a search result found on disk into a real block in the chain.</summary>
    long MaterializeDiskTile(long tileId, long chainId)
    {
        // Returns 0 when the tile id is not in _diskTileById, and then no block is created.
        if (!_diskTileById.TryGetValue(tileId, out var tile)) return 0;
        var (path, title) = tile;
        // Path goes into both WindowTitle and Target. OcrText joins the title, the path and the
        // kind words so the new block can be found by search.
        Block b = _store.AddBlock(new Block {
            Title = title,
            AppName = "File",
            Proc = "",
            ExePath = null,
            WindowTitle = path,
            Target = path,
            ScreenshotPath = null,
            OcrText = title + " " + path + KindKeywords(path),
            Hwnd = IntPtr.Zero,
            CreatedUtc = DateTime.UtcNow,
        }, chainId);
        Log.Write($"[search] disk tile filed for real: \"{title}\" → chain {chainId} (block {b.Id})");
        return b.Id;
    }

    /// <summary>
    /// Negative ids are disk search tiles, which become new blocks in the target chain. Other ids
    /// are moved between existing chains, and the view reloads once at the end.
    /// </summary>
    void MoveBlocksTo(IReadOnlyList<long> blockIds, long chainId)
    {
        long dropChain = ActiveDropChainId();
        foreach (long id in blockIds) {
            if (id < 0) {
                MaterializeDiskTile(id, chainId);
                continue;
            }
            long primary = _store.PrimaryChainForBlock(id);
            // The active drop chain counts only when it differs from the target and actually holds
            // the block.
            bool inDrop = dropChain > 0 && dropChain != chainId && _store.IsInChain(dropChain, id);
            // Already in the target as primary and not held by the drop chain means there is
            // nothing to do.
            if (primary == chainId && !inDrop) continue;
            // Example: block 7 with primary chain 3, also held by drop chain 5, moved to chain 9,
            // is removed from 3 and from 5, then added to 9.
            if (primary > 0 && primary != chainId)
                _store.RemoveBlocksFromChain(primary, new[] { id });
            if (inDrop)
                _store.RemoveBlocksFromChain(dropChain, new[] { id });
            // Adds only if missing, so a block is never listed twice in the target.
            if (!_store.IsInChain(chainId, id))
                _store.AddExistingToChain(chainId, id);
        }
        Reload(false);
    }

    nint HomeHwnd()
    {
        // Uses the edge tab's handle when the tab exists and has one; otherwise the main window
        // decides the home monitor.
        nint hwnd = _tab != null ? new WindowInteropHelper(_tab).Handle : IntPtr.Zero;
        return hwnd == IntPtr.Zero ? new WindowInteropHelper(this).Handle : hwnd;
    }

    public Rectangle HomeWorkAreaPx() => Interop.MonitorWorkAreaFor(HomeHwnd());

    Rectangle SummonWorkAreaPx()
    {
        // Prefers the monitor under the visible floating orb. Any error or a missing handle falls
        // back to the home work area.
        try {
            var orb = _float;
            if (orb != null && orb.IsVisible) {
                nint hwnd = new WindowInteropHelper(orb).Handle;
                if (hwnd != IntPtr.Zero) return Interop.MonitorWorkAreaFor(hwnd);
            }
        } catch { }
        return HomeWorkAreaPx();
    }

    void ShowFloatingButton(bool on)
    {
        // Any existing button is closed first, so asking for on again replaces it with a fresh
        // one; close errors are ignored.
        if (_float != null) {
            try {
                _float.Close();
            } catch { }
            _float = null;
        }
        if (on) { _float = new FloatingCapture(this); _float.Show(); }
    }

    public void ToggleFloatingButton()
    {
        // The new state is the opposite of whether a button exists now, and it is stored as "1" or
        // "0" before the button is shown.
        bool on = _float == null;
        _store.SetSetting("floatButton", on ? "1" : "0");
        ShowFloatingButton(on);
        Status.Text = on
            ? "🎈 Floating capture button on — it drifts to empty space and perks up when you're collecting. Click it to capture; drag to park it."
            : "Floating capture button off.";
    }

    void ToggleFloatingButton_Click(object sender, RoutedEventArgs e) => ToggleFloatingButton();

    public void OnEdgeTabMoved()
    {
        if (_tab == null) return;
        // Stores the tab's top-left corner in physical pixels.
        Rectangle r = Interop.GetWindowRectPx(new WindowInteropHelper(_tab).Handle);
        _store.SetSetting("edgeTabLeft", r.Left.ToString());
        _store.SetSetting("edgeTabTop", r.Top.ToString());
        Status.Text = "ZalveMex moved to this monitor.";
    }

    public (int?, int?) SavedEdgeTabPointPx()
    {
        // Each coordinate is null on its own when its setting is missing or not an integer.
        int? left = int.TryParse(_store.GetSetting("edgeTabLeft"), out int l) ? l : null;
        int? top = int.TryParse(_store.GetSetting("edgeTabTop"), out int t) ? t : null;
        return (left, top);
    }

    public void SlideOut(Rectangle? summonAtPx = null, bool fromPull = false)
    {
        // Each call gets a new generation number, which is handed to GuardLanding and to the
        // deferred AfterSlideOutShown.
        int gen = ++_slideGen;
        // A slide driven by a pull skips the curtain, the slide-request mark, the cache-mode reset
        // and the off-screen setup further down.
        if (!fromPull) LowerCurtain(true);
        if (!fromPull) MarkSlideAsked();
        EndSlideMeter("cut short");
        _slideOutAt = DateTime.UtcNow;
        _paused = true;
        _railArmed = false;
        MaybeAwaySummary();
        // Reloads only when nothing is loaded or the block count changed since the last render.
        if (_chains.Count == 0 || _store.BlockCount() != _lastRenderedBlockCount) Reload(false);
        // Target monitor order: the explicit rectangle, then the orb's monitor, then the home
        // monitor.
        Rectangle wa = summonAtPx ?? SummonWorkAreaPx();
        _lastPanelWa = wa;
        var orb = _float;
        Log.Write($"SlideOut → monitor {wa.X},{wa.Y} {wa.Width}x{wa.Height} (orb={(orb != null && orb.IsVisible ? "visible" : "off")})");
        nint hwnd = new WindowInteropHelper(this).Handle;
        HidePullTab();
        _slidOut = true;
        // Rail arming is held off for 2 seconds after the slide starts.
        _railArmNotBefore = DateTime.UtcNow.AddSeconds(2);
        RememberDriveLabels();
        UpdateOrbUnseen();
        bool oldSlide = SlideOld;
        // The day brief is shown automatically only in the old slide mode, and only once the
        // dispatcher is idle.
        if (oldSlide) Dispatcher.BeginInvoke(new Action(MaybeAutoPopDayBrief), DispatcherPriority.ApplicationIdle);
        if (!fromPull) RootGrid.CacheMode = null;
        if (ClipEntrance) StartSlideClip();
        else ClipOpen();
        if (!fromPull) {
            // Clip shut, parked far off to the left, transparent and cloaked before Show, so the
            // window is hidden until the entrance runs.
            ClipShut();
            SlideTransform.X = -100000;
            Opacity = 0;
            CloakForEntrance();
            if (oldSlide || !GlideWanted) DesktopBehind(wa);
        }
        // Show, restore from minimized, fit to the work area in pixels, then force it to the
        // foreground.
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Interop.SetWindowBoundsPx(hwnd, wa);
        Interop.ForceForeground(hwnd);
        Activate();
        GuardLanding(gen, hwnd);
        // The rest of the slide is deferred until layout has reached Loaded priority.
        Dispatcher.BeginInvoke(new Action(() => AfterSlideOutShown(gen, wa, oldSlide, fromPull)), DispatcherPriority.Loaded);
    }

    void TuckPullTab(bool quick, string why)
    {
        try {
            // Waiting items or an open beacon keep the tab out, and the shown time restarts.
            if (_waiting.Count > 0 || _beacon != null) {
                _tabShownAt = DateTime.Now;
                return;
            }
            // Nothing to tuck while the panel is out, a pull is running or the tab is hidden; a
            // missing or hidden tab is also marked as not up.
            if (_slidOut || _pulling || _pullTab == null || !_pullTab.IsVisible) {
                if (_pullTab == null || !_pullTab.IsVisible) _tabUp = false;
                _tabShownAt = DateTime.Now;
                return;
            }
            // IsMouseOver is checked again against the cursor position in pixels, with the right
            // and bottom edges excluded.
            bool over = _pullTab.IsMouseOver;
            if (!over) {
                try {
                    Rectangle r = Interop.GetWindowRectPx(new WindowInteropHelper(_pullTab).Handle);
                    var (x, y) = Interop.CursorPos();
                    over = x >= r.Left && x < r.Right && y >= r.Top && y < r.Bottom;
                } catch { }
            }
            if (over) {
                _tabShownAt = DateTime.Now;
                return;
            }
            _tabUp = false;
            _tabTucked = true;
            // Passes 120 when quick and 220 otherwise.
            _pullTab.SlideAwayHome(quick ? 120 : 220);
            Log.Write("[pulltab] " + why + " → tab away" + (quick ? ", at once" : ""));
        } catch (Exception ex) {
            Log.Write("pulltab tuck: " + ex.Message);
        } finally {
            // Runs on every path, including early returns and errors, so a new tuck can be
            // requested.
            _tuckAsked = false;
        }
    }

    void TuckPullTab()
    {
        // When the edge window is minimized, the panel is covered, items are waiting or a beacon
        // is open, the tab stays put and its tuck timers are cleared.
        if (Interop.IsIconicPub(_edgeHwnd) || _panelCovered || _waiting.Count > 0 || _beacon != null) {
            _tabTucked = false;
            _tabAwaySince = DateTime.MinValue;
            _tabIntentAt = DateTime.MinValue;
            return;
        }
        try {
            bool over = _pullTab != null && _pullTab.IsVisible && _pullTab.IsMouseOver;
            if (!over && _pullTab != null && _pullTab.IsVisible) {
                try {
                    Rectangle r = Interop.GetWindowRectPx(new WindowInteropHelper(_pullTab).Handle);
                    var (x, y) = Interop.CursorPos();
                    over = x >= r.Left && x < r.Right && y >= r.Top && y < r.Bottom;
                } catch { }
            }
            // Not tucking while the panel is out, a pull is running or the tab is hidden or
            // missing.
            bool stay = _slidOut || _pulling || _pullTab == null || !_pullTab.IsVisible;
            if (stay || over) {
                _tabTucked = false;
                _tabAwaySince = DateTime.MinValue;
                // Keeping the tab records the current time as the moment of intent.
                _tabIntentAt = DateTime.Now;
                return;
            }
            _pullTab!.SlideAwayHome(220);
            // Logs the cursor and tab rectangle for diagnosis, falling back to a plain message if
            // those calls fail.
            try {
                Rectangle r = Interop.GetWindowRectPx(new WindowInteropHelper(_pullTab).Handle);
                var (x, y) = Interop.CursorPos();
                Log.Write($"[pulltab] hand pulled away → tab tucked (cursor {x},{y}; tab {r.Left},{r.Top} {r.Width}x{r.Height}; over={_pullTab.IsMouseOver})");
            } catch {
                Log.Write("[pulltab] hand pulled away → tab tucked");
            }
        } catch (Exception ex) {
            _tabTucked = false;
            Log.Write("pulltab tuck: " + ex.Message);
        }
    }

    void ShowPullTab(Rectangle? at = null, bool instant = false)
    {
        try {
            // The tab is never shown while the panel is out.
            if (_slidOut) return;
            if (_pullTab == null) {
                // Created once with the pull callbacks; the hover handler is attached only here,
                // so repeated shows don't add it again.
                _pullTab = new PullTab(PullBegin, PullUpdate, PullEnd, OnPullTabCapture);
                _pullTab.FaceHover += PullTabHover;
            }
            WireTabTapOverPanel();
            _pullTab.OverPanel = false;
            _tabOverPanel = false;
            _overPanelWatch?.Stop();
            WireLibTab();
            LoadWaiting();
            WireWaitingTab();
            KeepPulsing();
            _tabTucked = false;
            _tabWasNear = false;
            _tabAwaySince = DateTime.MinValue;
            _tabIntentAt = DateTime.MinValue;
            // Monitor order: the explicit rectangle, then the last panel area, then the summon
            // monitor.
            Rectangle wa = at ?? _lastPanelWa ?? SummonWorkAreaPx();
            _tabWa = wa;
            // Pixel positions use the target monitor's scale, while DIP positions divide by this
            // window's DPI scale.
            double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
            double scale = Interop.MonitorScaleAt(wa.X + wa.Width / 2, wa.Y + wa.Height / 2);
            _tabScale = scale;
            _pullTab.HomeLeftDip = wa.X / dpi;
            _pullTab.MonWPx = wa.Width;
            _pullTab.MonScale = scale;
            _pullTab.HomeLeftPx = wa.X;
            // Example: work area top 0, height 1080, scale 1.25 gives round(540 − 136.25) = 404
            // pixels.
            _pullTab.HomeTopPx = (int)Math.Round(wa.Y + wa.Height / 2.0 - 109 * scale);
            _pullTab.PxPlaced = true;
            // With a DPI scale of 1.25 the same area gives 540 / 1.25 − 109 = 323 DIPs.
            _pullTab.Top = (wa.Y + wa.Height / 2.0) / dpi - 85 - 24;
            _pullTab.ShowSlide(instant);
            _pullTab.Persist(true);
            _tabUp = true;
            _tabShownAt = DateTime.Now;
        } catch (Exception ex) {
            Log.Write("pulltab show: " + ex.Message);
        }
    }

    void TabToCaptureScreen(Rectangle? screenPx)
    {
        try {
            if (_slidOut || _pulling) return;
            // Picks the monitor under the given rectangle's center, or the cursor's monitor when
            // none is given; no monitor means no change.
            Rectangle? screen = screenPx is Rectangle r
                ? Interop.MonitorBoundsAt(r.X + r.Width / 2, r.Y + r.Height / 2, true)
                : CursorScreenPx();
            if (screen is not Rectangle target) return;
            // Does nothing if the tab is already showing on that monitor, otherwise moves it there
            // without sliding.
            if (_tabWa == target && _pullTab != null && _pullTab.IsVisible) return;
            Log.Write($"[pulltab] → capture screen ({target.X},{target.Y} {target.Width}×{target.Height})");
            ShowPullTab(target, true);
        } catch (Exception ex) {
            Log.Write("tab to capture screen: " + ex.Message);
        }
    }

    void HidePullTab()
    {
        try {
            // The flags below are cleared and the beacon closed even if hiding throws.
            _pullTab?.HideNow();
            if (_pullTab != null) _pullTab.OverPanel = false;
        } catch { }
        _tabUp = false;
        _tabOverPanel = false;
        _overPanelWatch?.Stop();
        CloseTabBeacon();
    }

    double CoverFraction()
    {
        // The covered fraction is measured at most once every 150 ms and reused in between.
        if ((DateTime.UtcNow - _coverAt).TotalMilliseconds > 150) {
            _coverFrac = Interop.CoveredFraction(_edgeHwnd);
            _coverAt = DateTime.UtcNow;
        }
        return _coverFrac;
    }

    /// <summary>
    /// Buried when another app covers the edge window or 35% or more is hidden.
    /// </summary>
    bool PanelBuried() => Interop.CoveredByOtherApp(_edgeHwnd) || CoverFraction() >= 0.35;

    /// <summary>
    /// Clear needs no covering app and under 15% hidden. A fraction of 0.2 makes both checks false,
    /// so the state is left as it was.
    /// </summary>
    bool PanelClear() => !Interop.CoveredByOtherApp(_edgeHwnd) && CoverFraction() < 0.15;
}
