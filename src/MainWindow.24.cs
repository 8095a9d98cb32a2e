/*
 * Serves a local JSON API and the stage and settings panels of the main window. ApiRead handles
 * block lookup, chain listing and search. ApiRemind sets a chain's automatic-reminder rule or adds
 * a reminder to one of its blocks. BlocksSinceJson and ChainsJson produce simple listings.
 * DescribeAll shapes blocks for the API replies. The stage is a list of secondary chain ids in
 * `_stage`, persisted as the "ui:stageChains" setting. LoadChainSecondary raises
 * `_pendingOpenSection` so that the next ApplyStageLayout opens the newly parked chain's section.
 * The Pro card and the settings toggles use `_proSlotsReady` and `_settingsInit` to ignore change
 * events that the code raises itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Media = System.Windows.Media;

namespace Recall;

public partial class MainWindow
{
    /// <summary>
    /// Only "/block" and "/chain" are matched exactly; any other route runs a search. A null or
    /// whitespace body is parsed as "{}", so a missing field gives the route's "required" error
    /// instead of a parse exception. Any exception, including malformed JSON or a field of the
    /// wrong JSON kind, is logged and answered with a bare {"ok":false}.
    /// </summary>
    private string ApiRead(string route, string body)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var root = doc.RootElement;

            if (route == "/block")
            {
                // The id must be a JSON number that fits in an Int64. An id sent as a string makes
                // TryGetInt64 throw, which lands in the catch and gives {"ok":false}.
                if (!root.TryGetProperty("id", out var pid) || !pid.TryGetInt64(out var bid))
                    return "{\"ok\":false,\"error\":\"id required\"}";
                var b = _store.GetBlock(bid);
                if (b == null) return "{\"ok\":false,\"error\":\"no such block\"}";
                // DescribeAll gets a one-element array, and [0] takes its only entry. Passing
                // full: true cuts the text at HandoffBlockChars instead of FileListMax.
                return System.Text.Json.JsonSerializer.Serialize(
                    new { ok = true, block = DescribeAll(new[] { b }, full: true)[0] });
            }

            if (route == "/chain")
            {
                // The chain name is trimmed. A missing, null or blank value gives "chain
                // required".
                var want = root.TryGetProperty("chain", out var pc) ? pc.GetString()?.Trim() ?? "" : "";
                if (want.Length == 0) return "{\"ok\":false,\"error\":\"chain required\"}";
                // Matching is loose: a case-insensitive exact title wins, otherwise the first
                // title that contains the text.
                var chain = FindChainLoose(want);
                if (chain == null) return "{\"ok\":false,\"error\":\"no such chain\"}";
                var blocksInChain = _store.GetBlocks(chain.Id);
                return System.Text.Json.JsonSerializer.Serialize(new
                {
                    ok = true,
                    chain = chain.Title,
                    count = blocksInChain.Count,
                    blocks = DescribeAll(blocksInChain, full: false),
                });
            }

            // Searching needs a non-blank query. The limit is clamped to 1–100, for example 500
            // becomes 100 and 0 becomes 1. It defaults to 20 when absent or when it is not a whole
            // number that fits in an int.
            var query = root.TryGetProperty("query", out var p)
                ? p.GetString()?.Trim() ?? ""
                : "";
            if (query.Length == 0) return "{\"ok\":false,\"error\":\"query required\"}";
            var limit = root.TryGetProperty("limit", out var pl) && pl.TryGetInt32(out var l)
                ? Math.Clamp(l, 1, 100)
                : 20;

            // HybridSearch decides the ranking; only the first `limit` results are described.
            var blocks = HybridSearch(query).Take(limit).ToList();

            var chainCounts = _store.CountBlocksPerChain();
            // Matching chains must pass RoutableChain and contain the query, ignoring case.
            // Ordering by a bool descending puts exact name matches first and keeps the store's
            // order otherwise. At most 8 are returned, each with its block count, or 0 when
            // CountBlocksPerChain has no entry for it.
            var chains = _store.GetFileableChains()
                .Where(c => RoutableChain(c.Title) && c.Title.Contains(query, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(c => Store.IsExactChainName(c.Title, query))
                .Take(8)
                .Select(c => new { id = c.Id, title = c.Title, count = chainCounts.GetValueOrDefault(c.Id) })
                .ToList();

            Log.Write($"[api] search \"{query}\" — {blocks.Count} blocks, {chains.Count} chains returned");
            return System.Text.Json.JsonSerializer.Serialize(new { ok = true, query, count = blocks.Count, blocks = DescribeAll(blocks, full: false), chains });
        }
        catch (Exception ex)
        {
            Log.Write("ApiRead " + route + ": " + ex.Message);
            return "{\"ok\":false}";
        }
    }

    // Exact title first, then the first title that contains the wanted text.
    private Chain? FindChainLoose(string want)
    {
        // The list is fetched once and scanned twice. The result is null when neither the exact
        // pass nor the contains pass finds a title.
        var chains = _store.GetFileableChains();
        return chains.FirstOrDefault(x => string.Equals(x.Title, want, StringComparison.OrdinalIgnoreCase))
            ?? chains.FirstOrDefault(x => x.Title.Contains(want, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Digests for all blocks come from one batched call. Chain titles are cached per chain id for
    /// the length of this call, so blocks sharing a chain look it up once. The output keeps the
    /// input order.
    /// </summary>
    private List<object> DescribeAll(IReadOnlyList<Block> blocks, bool full)
    {
        var digests = _store.GetDigests(blocks.Select(b => b.Id));
        var chainTitles = new Dictionary<long, string?>();
        var list = new List<object>(blocks.Count);
        foreach (var b in blocks)
        {
            var text = b.OcrText ?? "";
            // Short mode cuts at FileListMax and full mode at HandoffBlockChars, then appends "…".
            // A text one character over the cap therefore comes back as the first cap characters
            // plus the ellipsis.
            if (!full && text.Length > FileListMax)
                text = text.Substring(0, FileListMax) + "…";
            else if (full && text.Length > HandoffBlockChars)
                text = text.Substring(0, HandoffBlockChars) + "…";

            // A chain id of zero or less is treated as no chain. A null title is cached too, so a
            // missing chain is not queried again for later blocks.
            long chainId = _store.PrimaryChainForBlock(b.Id);
            if (!chainTitles.TryGetValue(chainId, out var chainTitle))
            {
                chainTitle = chainId > 0 ? _store.GetChain(chainId)?.Title : null;
                chainTitles[chainId] = chainTitle;
            }

            // hasImage needs both a screenshot path and a file that exists on disk at the time of
            // the call.
            list.Add(new
            {
                id = b.Id,
                title = b.Title,
                app = b.AppName,
                chain = chainTitle,
                created = b.CreatedLocal.ToString("yyyy-MM-dd HH:mm"),
                added = b.AddedLocal.ToString("yyyy-MM-dd HH:mm"),
                digest = digests.GetValueOrDefault(b.Id),
                text,
                target = b.Target,
                hasImage = !string.IsNullOrEmpty(b.ScreenshotPath) && System.IO.File.Exists(b.ScreenshotPath),
            });
        }
        return list;
    }

    /// <summary>
    /// Removing the id before inserting it at index 0 moves an already-staged chain to the front
    /// instead of duplicating it. Room is the slot count minus one because the active chain uses a
    /// slot. For example, with 3 slots room is 2, and a stage of [9,4,7] is trimmed to [9,4]. With
    /// 1 slot room is 0, which empties the stage and records a "multi-chain" gate hit when Pro is
    /// not active.
    /// </summary>
    private void LoadChainSecondary(long chainId)
    {
        var chain = _store.GetChain(chainId);
        if (chain == null) return;
        _stage.Remove(chainId);
        _stage.Insert(0, chainId);
        int room = Math.Max(0, Pro.ChainSlots(_store) - 1);
        if (_stage.Count > room)
        {
            _stage.RemoveRange(room, _stage.Count - room);
            if (!Pro.IsActive(_store)) Pro.GateHit(_store, "multi-chain");
        }
        SaveStage();
        // The flag is read by ApplyStageLayout, which then opens the first non-active section
        // instead of the persisted one.
        _pendingOpenSection = true;
        Reload(false);
        Status.Text = "⛓ \"" + chain.Title + "\" parked below ACTIVE — it stays there until you drop another one.";
    }

    private void SaveStage()
    {
        // The ids are stored comma-joined in stage order; a failed write is ignored.
        try { _store.SetSetting("ui:stageChains", string.Join(",", _stage)); } catch { }
    }

    /// <summary>
    /// Tokens that are not numbers, repeat ids and ids whose chain no longer exists are skipped.
    /// For example, "5, x,5,12" loads as [5,12] when both chains exist.
    /// </summary>
    private void LoadStage()
    {
        _stage.Clear();
        foreach (var part in (_store.GetSetting("ui:stageChains") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            if (long.TryParse(part.Trim(), out var id) && !_stage.Contains(id) && _store.GetChain(id) != null)
                _stage.Add(id);
        }
    }

    /// <summary>
    /// Returns true when keyboard focus is on text entry. That covers a TextBox, PasswordBox or Run
    /// directly, an editable ComboBox, or any element with a TextBox or PasswordBox among its
    /// ancestors.
    /// </summary>
    private static bool TypingInAField()
    {
        var focused = System.Windows.Input.Keyboard.FocusedElement;
        if (focused is System.Windows.Controls.TextBox || focused is System.Windows.Controls.PasswordBox
            || focused is System.Windows.Documents.Run)
            return true;
        if (focused is System.Windows.Controls.ComboBox combo && combo.IsEditable) return true;
        return focused is DependencyObject d && FindAncestorTextEntry(d);
    }

    /// <summary>
    /// The walk starts at d itself and climbs through SafeParent until it reaches null.
    /// </summary>
    private static bool FindAncestorTextEntry(DependencyObject? d)
    {
        for (; d != null; d = SafeParent(d))
        {
            if (d is System.Windows.Controls.TextBox || d is System.Windows.Controls.PasswordBox)
                return true;
        }
        return false;
    }

    private void RefreshProCard()
    {
        // While this is false, ProSlots_Changed ignores the IsChecked changes made below. It is
        // set back to true after the catch, so it is restored even when painting fails.
        _proSlotsReady = false;
        try
        {
            bool licensed = Pro.IsLicensed(_store);
            // Trial counts only when there is no licence, so the badge shows PRO rather than TRIAL
            // for a licensed install.
            bool trial = !licensed && Pro.TrialActive(_store);
            bool open = licensed | trial;
            int daysLeft = Pro.TrialDaysLeft(_store);
            // A key held in `_proPreview` takes precedence over the stored "pro:key". The
            // preview's subscription state likewise comes before ReadSub.
            string key = _proPreview?.Item1 ?? _store.GetSetting("pro:key") ?? "";
            bool hasKey = Pro.Format(key).Length > 0;
            bool isSub = hasKey && Pro.IsSubscriptionKey(key);
            Pro.SubState? sub = isSub ? _proPreview?.Item2 ?? Pro.ReadSub(_store) : null;

            ProBadgeText.Text = licensed ? "PRO" : trial ? $"TRIAL · {daysLeft}d" : "FREE";
            ProBadge.Background = Ui.Brush(licensed ? "#F3D27A" : trial ? "#CFE2FF" : "#DCD8CC");
            ProBadgeText.Foreground = Ui.Brush(licensed ? "#5C4406" : trial ? "#1F4E9C" : "#5F5E5A");
            ProSlotsRow.IsEnabled = open;
            ProActivateBtn.Content = hasKey ? "Remove" : "Activate";
            ProManageBtn.Visibility = isSub ? Visibility.Visible : Visibility.Collapsed;
            ProKeyBox.Text = hasKey ? Pro.Format(key) : "";
            ProKeyBox.IsEnabled = !hasKey;
            ProStatus.Text = sub != null
                ? Pro.SubLine(sub, DateTime.UtcNow)
                : licensed
                    ? "Pro is active on this machine. Thank you — this is what funds the free core."
                    : trial
                        ? $"Your 14-day Pro trial is on — {daysLeft} day{(daysLeft == 1 ? "" : "s")} left. Every Pro feature is open; a key keeps them."
                        : "Paste the key from your receipt page. Pro is $79 a year or $7.99 a month at store.example/pro — the free core stays free forever.";
            // A "past_due" subscription overrides the licence-based colour.
            ProStatus.Foreground = sub?.State == "past_due"
                ? Ui.Brush("#A35F00")
                : (Media.Brush)FindResource(licensed ? "Success" : trial ? "Info" : "Text3");

            // A subscription state older than two minutes gets checked again.
            if (isSub && !_proPreview.HasValue
                && (sub!.Checked == null || DateTime.UtcNow - sub.Checked.Value > TimeSpan.FromMinutes(2)))
                CheckProSub(true, null);

            // The <=1 and >=3 tests mean a slot count outside 1–3 still checks exactly one radio.
            int slots = Pro.ChainSlots(_store);
            ProSlots1.IsChecked = slots <= 1;
            ProSlots2.IsChecked = slots == 2;
            ProSlots3.IsChecked = slots >= 3;
        }
        catch (Exception ex)
        {
            Log.Write("Pro card: " + ex.Message);
        }
        _proSlotsReady = true;
    }

    /// <summary>
    /// The button toggles. When a key is stored it removes the key after confirmation; otherwise it
    /// tries to activate the text in ProKeyBox.
    /// </summary>
    private void ProActivate_Click(object sender, RoutedEventArgs e)
    {
        if (Pro.Format(_store.GetSetting("pro:key")).Length > 0)
        {
            bool isSub = Pro.IsSubscriptionKey(_store.GetSetting("pro:key"));
            if (!ConfirmDialog.Ask(this, "Remove your Pro key?",
                    (isSub ? "This does NOT cancel your subscription — to stop paying, click Manage first (or paste the key at store.example/pro). " : "")
                    + "The stage drops back to one chain. Your memory, chains and blocks are untouched — Pro only ever added workspace. You can paste the key back any time.",
                    "Remove key", "🗑", true))
                return;
            Pro.Deactivate(_store);
            RefreshProCard();
            Reload(false);
            Status.Text = "Pro removed — the stage is back to a single chain.";
            return;
        }

        // TryActivate can accept and save a key while IsLicensed stays false, for example a
        // subscription that is not current. In that case the card is refreshed without changing
        // slots.
        if (Pro.TryActivate(_store, ProKeyBox.Text))
        {
            if (!Pro.IsLicensed(_store))
            {
                RefreshProCard();
                Reload(false);
                Status.Text = "Key saved — but its subscription isn't current, so Pro stays off. The PRO card says why.";
                return;
            }
            // A fresh licence starts at two chain slots.
            Pro.SetChainSlots(_store, 2);
            RefreshProCard();
            Reload(false);
            ShowUpperInstructions("Pro is on — open a second chain ", "right under the active one", false);
            Status.Text = "✦ Pro activated. Two chains on stage; set three in Settings if you want it.";
            return;
        }

        // Reached when TryActivate rejects the text; the status line turns red.
        ProStatus.Text = "That key didn't check out. It looks like LORE-XXXXX-XXXXX-XXXXX — letters and digits only, dashes optional.";
        ProStatus.Foreground = Ui.Brush("#C0453F");
    }

    private void ProSlots_Changed(object sender, RoutedEventArgs e)
    {
        // Changes that RefreshProCard makes while painting are ignored. The radio's Tag string
        // carries the slot count, and a Tag that is not a number is ignored too.
        if (!_proSlotsReady || sender is not FrameworkElement el) return;
        if (!int.TryParse(el.Tag as string, out var slots)) return;
        Pro.SetChainSlots(_store, slots);
        Reload(false);
        Status.Text = slots == 1
            ? "Stage is a single chain again."
            : $"Stage holds {slots} chains — the active one plus {slots - 1} below it.";
    }

    private void StageSection_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not ChainVM vm) return;
        e.Handled = true;
        // Clicking the section that is already open closes it. Marking the event handled stops it
        // from bubbling to parent handlers.
        OpenSection(vm == _openSection ? null : vm);
    }

    private void TrailSection_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        OpenSection(null);
    }

    /// <summary>
    /// The active chain's IsSectionOpen is left untouched; every other chain is open only if it is
    /// `want`. The choice is persisted as the chain id, or "0" for none.
    /// </summary>
    private void OpenSection(ChainVM? want)
    {
        _openSection = want;
        foreach (var c in _chains)
            if (!c.IsActive) c.IsSectionOpen = c == want;
        try { _store.SetSetting("ui:openSection", want?.ChainId.ToString() ?? "0"); } catch { }
    }

    private void ApplyStageLayout()
    {
        // Layout is stacked whenever more than one chain slot is configured. Stacking adds a top
        // padding of 44.
        bool stacked = Pro.ChainSlots(_store) > 1;
        TrailHeader.Visibility = stacked ? Visibility.Visible : Visibility.Collapsed;
        TrailInnerTitle.Visibility = stacked ? Visibility.Collapsed : Visibility.Visible;
        ChainList.Visibility = stacked ? Visibility.Visible : Visibility.Collapsed;

        var padding = new Thickness(LaneArrowGap, stacked ? 44 : 0, LaneArrowGap, LaneArrowGap);
        if (ViewedScroll.Padding != padding)
        {
            ViewedScroll.Padding = padding;
            // Only a real padding change on a non-empty strip schedules a resize. Removing the
            // handler before adding it keeps a single subscription. Stop then Start restarts the
            // 180 ms interval, so repeated calls close together produce one tick.
            if (ViewedStrip.Children.Count > 0)
            {
                _trailResizeTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
                _trailResizeTimer.Tick -= TrailResize_Tick;
                _trailResizeTimer.Tick += TrailResize_Tick;
                _trailResizeTimer.Stop();
                _trailResizeTimer.Start();
            }
        }

        // With a single slot there are no sections, so all are closed and the pending-open flag is
        // left as it is.
        if (!stacked)
        {
            _openSection = null;
            foreach (var c in _chains) c.IsSectionOpen = false;
            return;
        }

        if (_pendingOpenSection)
        {
            _pendingOpenSection = false;
            OpenSection(_chains.FirstOrDefault(c => !c.IsActive));
            return;
        }

        // A missing, unparsable or zero setting, or an id no longer among the non-active chains,
        // opens no section.
        long wantId = long.TryParse(_store.GetSetting("ui:openSection"), out var id) ? id : 0;
        OpenSection(wantId > 0 ? _chains.FirstOrDefault(c => !c.IsActive && c.ChainId == wantId) : null);
    }

    private void SetAccordionGlow(bool on)
    {
        // A new brush is built on each call: a 2-pixel blue border when on, and a transparent
        // border of zero thickness when off.
        StageDropStrip.BorderBrush = new Media.SolidColorBrush(on ? Media.Color.FromRgb(90, 167, 232) : Media.Colors.Transparent);
        StageDropStrip.BorderThickness = new Thickness(on ? 2 : 0);
    }

    private void Peers_Changed(object sender, RoutedEventArgs e)
    {
        if (_settingsInit) return;
        // The edit is ignored while settings are being filled in; the peers text is stored
        // trimmed.
        _store.SetSetting("peers", PeersBox.Text.Trim());
    }

    // The anonymous usage summary: counts are bucketed, nothing names a block or a chain.
    private object UsagePayload()
    {
        // Each count stays 0 if the store throws, so the payload is still built.
        long blockCount = 0;
        int chainCount = 0;
        try { blockCount = _store.BlockCount(); } catch { }
        try { chainCount = _store.GetTopicChains().Count; } catch { }
        bool licensed = Pro.IsLicensed(_store);
        bool trial = !licensed && Pro.TrialActive(_store);
        // The phone counts as used only when the pairing file exists and there has been a phone
        // ping or a recorded peer sighting. "days" falls back to 0 when the setting is missing or
        // not a number.
        return new
        {
            install = Pulse.InstallId(_store),
            version = Pulse.Version,
            os = Environment.OSVersion.Version.ToString(3),
            dev = Pulse.IsDev,
            days = int.TryParse(_store.GetSetting("pulse:days"), out var days) ? days : 0,
            blocks = Pulse.Bucket(blockCount),
            chains = Pulse.Bucket(chainCount),
            favs = _favs.Count,
            pro = licensed,
            trial,
            library = !string.IsNullOrEmpty(_store.GetSetting(LibLastKey)),
            gates = Pro.GateHits(_store),
            uses = new
            {
                extraRoots = ScanIndex.ExtraRoots.Count > 0,
                phone = System.IO.File.Exists(System.IO.Path.Combine(_store.DataDir, "pairing.txt"))
                        && (CaptureServer.LastPhonePingUtc != DateTime.MinValue || _store.GetSetting("peer:lastSeen") != null),
                siteWatch = _store.GetSetting("siteWatch:used") == "1",
                factory = _store.GetSetting("factory:used") == "1",
                email = !string.IsNullOrEmpty(_store.GetSetting("email:provider")),
                stage = !string.IsNullOrEmpty(_store.GetSetting("ui:stageChains")),
            },
        };
    }

    private void StartupToggle_Changed(object sender, RoutedEventArgs e)
    {
        // The handler is skipped while settings are being filled and before the window has loaded.
        if (_settingsInit || !IsLoaded) return;
        bool want = StartupToggle.IsChecked == true;
        bool got = StartupEntry.Set(want);
        // The setting records the requested state, even when StartupEntry.Set reports a different
        // result.
        _store.SetSetting("startWithWindows", want ? "1" : "0");
        // When the system entry could not be set as asked, the toggle is put back to the real
        // state. Raising `_settingsInit` around that makes the re-entrant Changed event return at
        // once.
        if (got != want)
        {
            _settingsInit = true;
            StartupToggle.IsChecked = got;
            _settingsInit = false;
        }
        PaintStartupRow();
        // The message follows the actual result `got`, not the requested one.
        Status.Text = got
            ? "🚀 ZalveMex will start with Windows."
            : StartupEntry.NoLauncher
                ? "🚀 No installed ZalveMex to start — install it first."
                : "🚀 ZalveMex will no longer start with Windows.";
    }

    private void PaintStartupRow()
    {
        // The state is read afresh from StartupEntry.Enabled() rather than from the toggle.
        bool on = StartupEntry.Enabled();
        StartupSub.Text = StartupEntry.NoLauncher
            ? "No installed ZalveMex found to start. Install it and this switch comes alive."
            : on
                ? "On. ZalveMex starts with your computer and waits on its tab."
                : "Off. You'll need to start ZalveMex yourself — it can't remember what it wasn't running for.";
    }

    private void UsageOptIn_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _settingsInit) return;
        bool on = UsageOptInToggle.IsChecked == true;
        Pulse.SetOptedIn(_store, on);
        // The preview box is refreshed in both directions; a failure to format it is ignored.
        try { UsagePayloadBox.Text = Pulse.Pretty(UsagePayload()); } catch { }
        Log.Write("[usage] anonymous summary " + (on ? "ON" : "OFF"));
        // UsagePayload is passed as a delegate, so the payload is built only if a send happens.
        if (on) Pulse.SendIfDue(_store, UsagePayload, true);
    }

    private void RecvSoundToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_settingsInit) return;
        _store.SetSetting("recvSound", RecvSoundToggle.IsChecked == true ? "1" : "0");
    }

    private string ApiRemind(string body)
    {
        // Unlike ApiRead, the body is parsed as it is, with no empty-body fallback and no catch
        // here, so parse errors and wrong-kind fields throw to the caller.
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        var chainName = root.TryGetProperty("chain", out var pc) ? pc.GetString()?.Trim() ?? "" : "";
        if (chainName.Length == 0) return "{\"ok\":false,\"error\":\"chain required\"}";
        // The chain must match a title through FindChainByTitle; the loose matching of ApiRead is
        // not used.
        if (_store.FindChainByTitle(chainName) is not long chainId)
            return "{\"ok\":false,\"error\":\"chain not found\"}";

        // A rule sets (or clears) the chain's automatic reminder instead of adding one.
        if (root.TryGetProperty("rule", out var pr))
        {
            var rule = (pr.GetString() ?? "").Trim().ToLowerInvariant();
            // "off", "none" or an empty value clears the rule by storing "". Any other text is
            // stored lowercased as given. A message is saved only when the rule is on and the
            // message is non-empty, so clearing the rule leaves any earlier message setting in
            // place.
            bool off = rule is "off" or "none" or "";
            _store.SetSetting($"autoRemind:{chainId}", off ? "" : rule);
            if (!off && root.TryGetProperty("message", out var pm))
            {
                var msg = pm.GetString();
                if (!string.IsNullOrEmpty(msg)) _store.SetSetting($"autoRemindMsg:{chainId}", msg);
            }
            Log.Write($"API auto-remind rule for chain {chainId} \"{chainName}\": {(off ? "OFF" : rule)}");
            return JsonSerializer.Serialize(new { ok = true, chain = chainName, rule = off ? "off" : rule });
        }

        var titleMatch = root.TryGetProperty("title", out var pt) ? pt.GetString()?.Trim() ?? "" : "";
        var newestFirst = _store.GetBlocks(chainId).OrderByDescending(b => b.CreatedUtc).ToList();
        // With a title given, the newest block whose title contains it is chosen, ignoring case.
        // Without one, the chain's newest block is chosen.
        var block = titleMatch.Length > 0
            ? newestFirst.FirstOrDefault(b => b.Title.Contains(titleMatch, StringComparison.OrdinalIgnoreCase))
            : newestFirst.FirstOrDefault();
        if (block == null) return "{\"ok\":false,\"error\":\"no matching block\"}";

        // Days must be a positive number, else 7. Fractions work: 0.5 puts the reminder 12 hours
        // ahead.
        double inDays = root.TryGetProperty("inDays", out var pd) && pd.TryGetDouble(out var dv) && dv > 0 ? dv : 7;
        var due = DateTime.UtcNow.AddDays(inDays);
        // A missing "repeat" means "once". Null and unrecognised values also fall to Once.
        var repeat = (root.TryGetProperty("repeat", out var prp) ? prp.GetString() : "once")?.Trim().ToLowerInvariant() switch
        {
            "daily" => ReminderRepeat.Daily,
            "weekly" => ReminderRepeat.Weekly,
            "weekday" or "weekdays" => ReminderRepeat.Weekday,
            "monthly" => ReminderRepeat.Monthly,
            _ => ReminderRepeat.Once,
        };
        // Any mode other than "aggressive", ignoring case and surrounding space, gives Normal.
        var mode = (root.TryGetProperty("mode", out var pmo) ? pmo.GetString() : null)?.Trim().ToLowerInvariant() == "aggressive"
            ? ReminderMode.Aggressive
            : ReminderMode.Normal;
        var message = root.TryGetProperty("message", out var pms) ? pms.GetString() ?? "" : "";

        _store.AddReminder(block.Id, due, mode, message, repeat, 0, 0, 0);
        Reload(false);
        Log.Write($"API reminder: block {block.Id} \"{block.Title}\" due {due:u} repeat {repeat}");
        return JsonSerializer.Serialize(new { ok = true, id = block.Id, title = block.Title, due, repeat = repeat.ToString() });
    }

    // Blocks created since a file time; none given means the last 30 days.
    private string BlocksSinceJson(long sinceFt)
    {
        // A zero or negative start means 30 days back from now. The upper bound is the largest
        // DateTime, and at most ListOpenCap blocks are returned.
        if (sinceFt <= 0) sinceFt = DateTime.UtcNow.AddDays(-30).ToFileTimeUtc();
        var blocks = _store.BlocksInRange(sinceFt, DateTime.MaxValue.ToFileTimeUtc(), ListOpenCap).Select(b =>
        {
            string chain = "";
            // A failed chain lookup leaves the chain as "". The projection is lazy and runs while
            // JsonSerializer writes "blocks".
            try { chain = _store.GetChain(_store.PrimaryChainForBlock(b.Id))?.Title ?? ""; } catch { }
            return new
            {
                id = b.Id,
                title = b.Title,
                text = b.OcrText,
                target = b.Target,
                kind = b.AppName == "Link" ? "link" : b.ScreenshotPath != null ? "image" : "text",
                createdFt = b.CreatedUtc.ToFileTimeUtc(),
                chain,
            };
        });
        return JsonSerializer.Serialize(new { ok = true, blocks });
    }

    private string ChainsJson()
    {
        // Only titles are returned, in the order GetTopicChains gives them.
        var chains = _store.GetTopicChains().Select(ch => ch.Title);
        return JsonSerializer.Serialize(new { ok = true, chains });
    }
}
