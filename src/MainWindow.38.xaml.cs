using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Recall
{
    public partial class MainWindow : Window
    {
        // Work rail: yesterday's work packs in a newspaper, today's last edition,
        // anything day by day — one desk for "what did I do there?"

        private static bool IsDialogTitle(string title)
        {
            // Trailing dots and ellipses are dropped, so "Save as…" matches "save as".
            var t = (title ?? "").Trim().TrimEnd('.', '…').ToLowerInvariant();
            return t is "save as" or "save" or "open" or "open file" or "save file"
                     or "downloads" or "print" or "browse" or "select folder"
                     or "choose file" or "save image" or "confirm save as"
                     or "download" or "untitled";
        }

        private (DateTime Day, List<WorkPick> Picks) RecentWork()
        {
            // The cache is only good on the day it was built, since "yesterday" moves at midnight.
            if (_workCache is { } hit && hit.Item1 >= DateTime.Today.AddDays(-7)
                && _workCacheFor == DateTime.Today) return hit;
            _workQuietDay = null;
            // Looks back from yesterday at most 7 days; today is never a candidate.
            for (int back = 1; back <= 7; back++)
            {
                var day = DateTime.Today.AddDays(-back);
                var picks = WorkOfDay(day);
                if (picks.Count == 0)
                {
                    // A day at the PC with no work stops the search, so stale work from before it
                    // is not shown as recent.
                    if (DayWasUsed(day)) { _workQuietDay = day; Log.Write($"[work] {day:yyyy-MM-dd} was a day at the PC with nothing that counts as work — nothing older is shown"); break; }
                    continue;
                }
                _workCache = (day, picks);
                _workCacheFor = DateTime.Today;
                return (day, picks);
            }
            // With nothing found the empty result is still cached, so the seven-day scan isn't
            // repeated for the rest of the day.
            _workCache = (_workQuietDay ?? DateTime.Today.AddDays(-1), new List<WorkPick>());
            _workCacheFor = DateTime.Today;
            return _workCache.Value;
        }

        // Worth checking whole apps too, different thresholds for apps vs. pages.
        private bool DayWasUsed(DateTime day)
        {
            try
            {
                // A day counts as used when either the per-app seconds or the measured work
                // seconds reach UpdIdleSeconds; any failure reads as unused.
                return Math.Max(AppLedger(day).Values.Sum(),
                                LoadWork(day).Sum(e => e.Secs)) >= UpdIdleSeconds;
            }
            catch { return false; }
        }

        // Files, sites and programs: GroupMain files plus the main document /
        // address per visited site — first real judgement on what "work" is.
        private List<WorkPick> WorkOfDay(DateTime day, bool make = true)
        {
            var picks = new List<WorkPick>();
            try
            {
                var dayBlocks = BlocksForDay(day).Where(b => b.Proc != PlaylistProc).ToList();
                var measured = LoadWork(day);
                // Measured attention is preferred; the app-ledger estimate below is used only when
                // a day has no measured entries.
                if (measured.Count > 0)
                {
                    // today's own measured top only — media times and dialogs set aside
                    var keep = measured
                        .Where(e => e.Secs >= (e.Kind == "app" ? LibEmbedBudget : ListOpenCap)
                            && !IsLeisure(e.Program, e.Doc, e.Target) && !IsDialogTitle(e.Doc))
                        .OrderByDescending(e => e.Secs).Take(LibMaxSuggestions).ToList();
                    foreach (var e in keep)
                    {
                        var b = BlockForWork(day, e, dayBlocks, make);
                        if (b != null) picks.Add(new WorkPick(b, e.Secs, e.Program, false));
                    }
                    return picks;
                }
                var ledger = AppLedger(day);
                // an app (Excel, Word, …) every single app-second of the day — shown only when
                // the day's measured attention doesn't already account for every second it had
                foreach (var proc in dayBlocks.Where(b => !IsSocial(b)
                    && !IsLeisure(ProgramName(b.Proc ?? ""), b.Title ?? "", b.Target ?? ""))
                    .Where(b => !IsDialogTitle(b.WindowTitle) && !IsDialogTitle(b.Title))
                    .Where(b => !string.IsNullOrEmpty(b.Proc) && b.AppName != "Answer")
                    .GroupBy(b => LedgerName(b.Proc), StringComparer.OrdinalIgnoreCase))
                {
                    int app = ledger.TryGetValue(proc.Key, out var a) ? a : 0;
                    if (app < LibEmbedBudget) continue;
                    // Shots are grouped by site for web addresses, by lower-cased path for other
                    // targets, and by window title when there is no target.
                    var docs = proc.GroupBy(b => !string.IsNullOrWhiteSpace(b.Target)
                            ? (b.Target!.StartsWith("http") ? DayBriefWindow.SiteOf(b.Target) : b.Target.ToLowerInvariant())
                            : "w:" + (b.WindowTitle ?? b.Title))
                        .Select(d => (First: d.OrderByDescending(b => b.CreatedUtc).First(), Count: d.Count()))
                        .OrderByDescending(d => d.Count).Take(3).ToList();
                    int totalShots = docs.Sum(d => d.Count);
                    foreach (var (b, n) in docs)
                        picks.Add(new WorkPick(b, app * (double)n / Math.Max(1, totalShots), ProgramName(b.Proc ?? ""), true));
                }
                // Estimated picks under 240 s, i.e. 4 minutes, are dropped.
                picks = picks.Where(p => p.Secs >= 240).OrderByDescending(p => p.Secs).Take(LibMaxSuggestions).ToList();
            }
            catch (Exception ex) { Log.Write($"[work] judging {day:yyyy-MM-dd}: {ex.Message}"); }
            return picks;
        }

        // The block to open: the day's own capture of that target, or — for apps
        // with nothing but a window snapshot — (re)used as a work block inside the day
        private Block? BlockForWork(DateTime day, WorkEntry e, List<Block> dayBlocks, bool make = true)
        {
            Block? b = null;
            if (e.Target.Length > 0)
                b = dayBlocks.Where(b => string.Equals(b.Target, e.Target, StringComparison.OrdinalIgnoreCase)
                        || (e.Kind == "site" && (b.Target?.StartsWith(e.Target, StringComparison.OrdinalIgnoreCase) ?? false)))
                    .OrderByDescending(b => b.CreatedUtc).FirstOrDefault();
            b ??= dayBlocks.Where(b => (b.WindowTitle ?? "").StartsWith(e.Doc, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(ProgramName(b.Proc ?? ""), e.Program, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(b => b.CreatedUtc).FirstOrDefault();
            if (b != null) return b;
            // Only apps, or entries with a target, get a made-up block; a site or file with
            // neither is skipped.
            if (e.Kind != "app" && e.Target.Length == 0) return null;
            // The block made for an entry is remembered per day and key, so repeated calls reuse
            // it instead of adding duplicates; a trashed one is replaced.
            var setKey = "work:block:" + day.ToString("yyyy-MM-dd") + ":" + e.Key;
            if (long.TryParse(_store.GetSetting(setKey), out var have))
            {
                var got = _store.GetBlock(have);
                if (got != null && !_store.IsTrashed(have)) return got;
            }
            // With make false, lookups never write to the store.
            if (!make) return null;
            try
            {
                // Made blocks go into that day's daily chain, or a shared work chain when the day
                // has none.
                var cid = _store.GetDailyChainForDate(day)?.Id ?? _store.GetOrCreateChainByTitle("🗂 Work you did");
                var blk = _store.AddBlock(new Block
                {
                    Title = e.Kind == "app" ? e.Program : e.Doc,
                    AppName = e.Program,
                    Proc = "",
                    ExePath = e.Exe.Length > 0 ? e.Exe : null,
                    WindowTitle = e.Doc,
                    Target = e.Target.Length > 0 ? e.Target : null,
                    OcrText = $"{e.Doc} {e.Program} worked on {Store.DayTitle(day)} for {Span(e.Secs)}",
                    CreatedUtc = e.Last.ToUniversalTime()
                }, cid);
                // A non-positive id means the add failed; nothing is remembered so a later call
                // can try again.
                if (blk.Id <= 0) return null;
                _store.SetSetting(setKey, blk.Id.ToString());
                Log.Write($"[work] made block {blk.Id} for \"{e.Doc}\" ({e.Program}, {Span(e.Secs)}) in chain {cid}");
                return blk;
            }
            catch (Exception ex) { Log.Write("[work] block: " + ex.Message); return null; }
        }

        private static string Span(double secs)
        {
            var t = TimeSpan.FromSeconds(secs);
            // An hour or more shows hours and minutes, e.g. 5400 s gives "1h 30m"; less rounds to
            // minutes with a floor of 1, so 20 s gives "1m".
            return t.TotalHours >= 1 ? $"{(int)t.TotalHours}h {t.Minutes:00}m" : $"{Math.Max(1, (int)Math.Round(t.TotalMinutes))}m";
        }

        private void ShowYesterdaysWork(bool auto = false)
        {
            var (day, picks) = RecentWork();
            if (picks.Count == 0)
            {
                if (!auto) { if (_workQuietDay is { } q) ShowUpperInstructions($"🗂 Nothing from {(q == DateTime.Today.AddDays(-1) ? "yesterday" : q.ToString("dddd"))} counted as work — ", "files, work sites and programs you spend 5+ minutes in (not YouTube, Facebook or AI chats).", false); else ShowUpperInstructions("🗂 Nothing from the last few days to show yet — ", "ZalveMex learns what you work on as you go.", false); }
                return;
            }
            var when = day == DateTime.Today.AddDays(-1) ? $"yesterday, {day:ddd MMM d}" : day.ToString("dddd, MMM d");
            var total = picks.Sum(p => p.Secs);
            var est = picks.Any(p => p.Estimated);
            var why = picks.ToDictionary(p => p.Block.Id, p => $"{(p.Estimated ? "about " : "")}{Span(p.Secs)} active in {p.Program} on {day:ddd MMM d}");
            _railDesc = new RailDesc(WorkSetTitle, 0, () =>
                $"🗂 What you worked on {when} — {picks.Count} file{(picks.Count == 1 ? "" : "s")}, sites and programs · {(est ? "about " : "")}{Span(total)} in all",
                "🗂", vm =>
                {
                    foreach (var b in vm.Blocks)
                        if (why.TryGetValue(b.Source.Id, out var w)) b.MatchWhy = w;
                });
            ShowResult(picks.Select(p => p.Block).ToList(), WorkSetTitle,
                $"🗂 What you worked on {when}, most time first — click one to open it again.");
            Log.Write($"[work] {(auto ? "auto-loaded" : "loaded")} {picks.Count} piece(s) of work from {day:yyyy-MM-dd} onto the 1st ({Span(total)}{(est ? ", estimated" : "")})");
        }

        /// <summary>Load 🗂 Yesterday's work onto screen 1 when the pill comes out —
        /// only when there's actually something from the last few days worth showing.</summary>
        private void MaybeAutoLoadWork()
        {
            // Checked again inside the tick because the user may type, open something or retract
            // the pill during the 260 ms delay.
            if (!PrimaryVeiled || _related != null || !string.IsNullOrWhiteSpace(RecallBox.Text)) return;
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(260) };
            t.Tick += (_, _) =>
            {
                t.Stop();
                try
                {
                    if (!_slidOut || !PrimaryVeiled || _related != null || !string.IsNullOrWhiteSpace(RecallBox.Text)) return;
                    ShowYesterdaysWork(true);
                }
                catch (Exception ex) { Log.Write("[work] auto: " + ex.Message); }
            };
            t.Start();
        }

        private string WorkLine()
        {
            try
            {
                var (day, picks) = RecentWork();
                // A quiet day says "none"; no quiet day means there isn't enough history yet.
                if (picks.Count == 0) return _workQuietDay is { } q ? (q == DateTime.Today.AddDays(-1) ? "none yesterday" : $"none {q:ddd}") : "learning…";
                var t = picks.Sum(p => p.Secs);
                return $"{picks.Count} · {(picks.Any(p => p.Estimated) ? "~" : "")}{Span(t)}";
            }
            catch { return ""; }
        }

        // ── The Active Chain box and its Past Chain trail (Screen 1 only) ──
        private bool PrimaryVeiled => !_primaryOpen && _related == null && string.IsNullOrWhiteSpace(_transientSearch);

        private static ChainVM Veil(ChainVM vm)
        {
            vm.Blocks.Clear();
            vm.SetBanner("Open Your Chain or Search");
            return vm;
        }

        // ── Back / Forward trail ──
        // ◀ ▶ buttons walk the trail. Successive keystrokes of one
        // search coalesce into a single stop (the same search always lands ONE stop forward).

        private void NavBack_Click(object sender, RoutedEventArgs e)
        {
            if (_navPos <= 0) return;
            _navPos--;
            // The flag is held only around Go so that what Go triggers is not recorded back into
            // the trail.
            _navigating = true;
            _navTrail[_navPos].Go(this);
            _navigating = false;
            UpdateNavButtons();
        }

        private void NavFwd_Click(object sender, RoutedEventArgs e)
        {
            if (_navPos >= _navTrail.Count - 1) return;
            _navPos++;
            _navigating = true;
            _navTrail[_navPos].Go(this);
            _navigating = false;
            UpdateNavButtons();
        }

        // Coalescing search queries: "th" / "the" / "theo" is one trail stop.
        private void NavRecordSearch(string query)
        {
            // Replaying a stop through Back/Forward re-runs the search, which must not record
            // itself as a new stop.
            if (_navigating) return; // back/forward step away
            bool clearing = ClearStopGivesWay();
            var incoming = new SearchStop(query);
            // The same key as the current stop adds nothing; but if a clear stop just gave way,
            // Back may need re-enabling.
            if (_navPos >= 0 && _navPos < _navTrail.Count && _navTrail[_navPos].Key == incoming.Key)
            {
                if (clearing) UpdateNavButtons(); // Back can be live again
                return;
            }
            if (_navPos < _navTrail.Count - 1) _navTrail.RemoveRange(_navPos + 1, _navTrail.Count - _navPos - 1);
            // Consecutive searches overwrite the current search stop instead of stacking, so "th",
            // "the", "theo" leave one stop. After a clear, the next search gets its own stop.
            if (!clearing && _navPos >= 0 && _navPos < _navTrail.Count && _navTrail[_navPos] is SearchStop)
            {
                _navTrail[_navPos] = incoming;
                // Same search typed twice (trailing-space trim + Tab sharing a key)
                // must not leave two Back steps for one screen.
                if (_navPos > 0 && _navTrail[_navPos - 1].Key == incoming.Key)
                {
                    _navTrail.RemoveAt(_navPos);
                    _navPos--;
                }
            }
            else
            {
                _navTrail.Add(incoming);
                if (_navTrail.Count > 50) _navTrail.RemoveAt(0);
                _navPos = _navTrail.Count - 1;
            }
            UpdateNavButtons();
        }

        private void UpdateNavButtons()
        {
            NavBackBtn.IsEnabled = _navPos > 0;
            NavFwdBtn.IsEnabled = _navPos < _navTrail.Count - 1;
            NavBackBtn.Opacity = NavBackBtn.IsEnabled ? 1 : ScoutFloor;
            NavFwdBtn.Opacity = NavFwdBtn.IsEnabled ? 1 : ScoutFloor;
        }

        private void Activate(Hist e)
        {
            // While recording is on, the active chain cannot change, so no history or nav stop is
            // recorded either.
            if (_autoCapture)
            {
                Status.Text = "⏸ Pause recording first before switching the active chain.";
                return;
            }
            if (!_navigating)
            {
                ClearStopGivesWay();
            }
            if (!_navigating)
            {
                // Math.Max guards _navPos of -1, the state before any stop exists; a chain already
                // at the current stop adds no new stop.
                if (_navTrail.Count == 0 || _navTrail[Math.Max(0, _navPos)].Key != e.Key)
                {
                    // Opening something new after stepping back drops the forward stops, as in a
                    // browser.
                    if (_navPos < _navTrail.Count - 1)
                        _navTrail.RemoveRange(_navPos + 1, _navTrail.Count - _navPos - 1);
                    _navTrail.Add(new ChainStop(e));
                    // The nav trail keeps at most 50 stops; dropping index 0 still leaves _navPos
                    // on the newly added last stop.
                    if (_navTrail.Count > 50) _navTrail.RemoveAt(0);
                    _navPos = _navTrail.Count - 1;
                }
            }
            UpdateNavButtons();
            _transientSearch = null;
            _related = null;
            _primaryOpen = true;
            // pinned chain stays on top; unpinning is the only way to switch
            var pin = _pinnedChainId > 0 ? "chain:" + _pinnedChainId : null;
            var blockedByPin = pin is not null && e.Key != pin;
            AnimateReorder(() =>
            {
                // Removing any earlier entry with the same key first keeps the trail free of
                // duplicates, so a reopened chain moves rather than appears twice.
                _history.RemoveAll(h => h.Key == e.Key);
                // With a pin in force the opened chain goes to slot 1, under the pinned one, so
                // the pinned chain keeps the top slot.
                _history.Insert(blockedByPin && _history.Count > 0 ? 1 : 0, e);
                // The past-chain trail is capped at 30 entries; the oldest fall off the end.
                if (_history.Count > 30) _history.RemoveRange(30, _history.Count - 30);
                RenderHistory();
            });
            if (blockedByPin)
                WarnChainPinned();
            // A blocked switch neither counts as an open nor schedules the favourite nudge.
            if (e is ChainHist ch && !blockedByPin)
            {
                RecordChainOpen(ch.Id);
                ScheduleFavNudge(ch.Id, false);
            }
        }

        // Find an element by the Tag set on it in XAML — used to aim the warning at the 📌.
        private static T? FindByTag<T>(DependencyObject root, string tag) where T : FrameworkElement
        {
            // Hidden matches are skipped so the arrow never aims at an invisible pin.
            if (root is T fe && fe.Tag as string == tag && fe.IsVisible) return fe;
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(root); i < n; i++)
            {
                var hit = FindByTag<T>(VisualTreeHelper.GetChild(root, i), tag);
                if (hit is not null) return hit;
            }
            return null;
        }

        // When you try to switch chains while one is pinned: put a pulsing arrow next to the pin
        // (up and to the left of it) so the eye lands on the 📌 that's
        // blocking you, and tell you plainly to unpin it first.
        private void WarnChainPinned()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var pinBtn = FindByTag<Button>(ActiveBox, "PinBtn");
                    if (pinBtn is null || !pinBtn.IsVisible) return;
                    // aim at the pin itself, not the box centre
                    var target = pinBtn.TranslatePoint(new Point(pinBtn.ActualWidth / 2, pinBtn.ActualHeight / 2), PinWarnLayer);
                    // The offsets put the arrow up and to the left of the pin's centre; clamping
                    // at 0 keeps it inside the layer.
                    PinWarnArrow.Margin = new Thickness(
                        Math.Max(0, target.X - 188 - 6),
                        Math.Max(0, target.Y - 45 - 6), 0, 0);
                    PinWarnLayer.Visibility = Visibility.Visible;
                    // Pulses for 2 seconds, then the Completed handler hides the warning layer.
                    var pulse = new DoubleAnimation(0.72, 1.18, TimeSpan.FromMilliseconds(360))
                    {
                        AutoReverse = true,
                        RepeatBehavior = new RepeatBehavior(TimeSpan.FromSeconds(2)),
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
                    };
                    pulse.Completed += (_, _) => PinWarnLayer.Visibility = Visibility.Collapsed;
                    PinWarnScale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
                    PinWarnScale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
                    ShowUpperInstructions("You need to ", "unpin this chain", false);
                    Status.Text = "📌 This chain is PINNED — click the 📌 to unpin before switching chains.";
                }
                catch (Exception ex) { Log.Write("WarnChainPinned: " + ex.Message); }
            }), DispatcherPriority.Loaded);
        }

        // Put a chain just below the top of the past-chains trail when it's opened from anywhere.
        public void TouchChain(long chainId)
        {
            if (chainId <= 0) return;
            var key = "chain:" + chainId;
            // A chain already on the trail keeps its place.
            if (_history.Any(h => h.Key == key)) return;
            // It goes to slot 1 so the top chain, pinned or active, is not displaced.
            _history.Insert(_history.Count > 0 ? 1 : 0, new ChainHist(chainId));
            if (_history.Count > 30) _history.RemoveRange(30, _history.Count - 30);
            BuildTopicBar();
        }

        // Where it lands is an animation, not an afterthought: when the chain order
        // changes, each chain on screen slides from its old place to its new one.

        private static string ChainKey(ChainVM vm) => vm.ChainId == 0 ? "t:" + vm.Title : "id:" + vm.ChainId;

        private void AnimateReorder(Action mutate)
        {
            // Old positions must be read before mutate runs; once the list re-renders, the
            // containers report their new places and the difference would be lost.
            var oldY = new Dictionary<string, double>();
            foreach (var vm in _chains)
            {
                if (ChainList.ItemContainerGenerator.ContainerFromItem(vm) is not FrameworkElement fe) continue;
                try { oldY[ChainKey(vm)] = fe.TransformToAncestor(ChainList).Transform(new Point(0, 0)).Y; } catch { }
            }
            mutate();
            // Forces layout so the containers exist at their new places; the measuring itself
            // waits for Loaded priority, after rendering has settled.
            ChainList.UpdateLayout();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var vm in _chains)
                {
                    if (ChainList.ItemContainerGenerator.ContainerFromItem(vm) is not FrameworkElement fe) continue;
                    // Chains that were not on screen before the change have no start point and
                    // simply appear without sliding.
                    if (!oldY.TryGetValue(ChainKey(vm), out var prev)) continue;
                    double now;
                    try { now = fe.TransformToAncestor(ChainList).Transform(new Point(0, 0)).Y; } catch { continue; }
                    // dy is old minus new position, so an element that moved down starts shifted
                    // up by dy and slides down to zero; negative dy means it arrives from above.
                    var dy = prev - now;                // negative = arriving from above
                    // Sub-pixel moves are skipped so unmoved rows don't get a pointless transform.
                    if (Math.Abs(dy) < 0.5) continue;
                    var t = new TranslateTransform(0, dy);
                    fe.RenderTransform = t;
                    var a = new DoubleAnimation(dy, 0, TimeSpan.FromMilliseconds(730))
                    {
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
                    };
                    // Clearing the transform at the end leaves layout alone to place the row, so a
                    // later reorder measures from a clean position.
                    a.Completed += (_, _) => fe.RenderTransform = null;
                    t.BeginAnimation(TranslateTransform.YProperty, a);
                }
            }), DispatcherPriority.Loaded);
        }
    }
}
