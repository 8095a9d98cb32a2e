using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Core;

namespace Recall;

public partial class MainWindow : Window
{
    /// Animate a reflow of the active chat's blocks.
    /// Every code path that changes `_tab.Blocks` — resize, text search, shaped
    /// search, force-fetch merge — should go through here so the cards glide
    /// from their old positions to their new ones.
    // Two hosts, one reflow. The ACTIVE host is the conversation you're
    // talking in; the SECOND host is the privacy-shaped view (DimForeign),
    // live only during a live search. Each keeps its own card grid and
    // scroll, so both stay visible — side by side — while you type. We
    // animate BOTH at once.
    private void AnimateActiveReflow(Action mutate)
    {
        FrameworkElement[] hosts = { ActiveHost, SecondHost };
        // Positions are captured per host before the mutation, keyed by block id, so a card can be
        // matched to its new visual even if the element was rebuilt.
        var beforeSets = hosts.Select(h =>
        {
            var pos = new Dictionary<long, Point>();
            void Walk(DependencyObject d)
            {
                // Duplicate block ids within one host keep the last visited position.
                if (d is BlockCard bc) pos[bc.Block.Id] = bc.TranslatePoint(new Point(0, 0), h);
                int n = VisualTreeHelper.GetChildrenCount(d);
                for (int i = 0; i < n; i++) Walk(VisualTreeHelper.GetChild(d, i));
            }
            Walk(h);
            return pos;
        }).ToArray();

        mutate();

        void Play(FrameworkElement host, Dictionary<long, Point> oldPos)
        {
            // A host with no cards beforehand has nothing to glide from, so new cards simply
            // appear.
            if (oldPos.Count == 0) return;
            // Layout is forced here so TranslatePoint reports post-mutation positions rather than
            // stale ones.
            host.UpdateLayout();

            void Animate(DependencyObject d)
            {
                if (d is BlockCard bc && oldPos.TryGetValue(bc.Block.Id, out var from))
                {
                    var to = bc.TranslatePoint(new Point(0, 0), host);
                    double dx = from.X - to.X, dy = from.Y - to.Y;
                    // Cards that moved less than a pixel get no transform, so an unchanged layout
                    // starts no animations.
                    if (Math.Abs(dx) >= 1 || Math.Abs(dy) >= 1)
                    {
                        var tt = new TranslateTransform(dx, dy);
                        bc.RenderTransform = tt;
                        // Keep the card where it was until ITS own stagger offset
                        // arrives. Without the lead, reflows whose deltas are
                        // short (movement only comes from card-height changes,
                        // which now only the user's single expansion triggers)
                        // have zero travel time to show the stagger.
                        var ease = new System.Windows.Media.Animation.CubicEase
                                       { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };
                        int delay = bc.AnimDelayMs, lead = 75;
                        // Each card holds its old offset until its own stagger delay, then eases
                        // home over the 75ms lead plus 180ms; e.g. AnimDelayMs 40 gives a 295ms
                        // animation.
                        var dur = TimeSpan.FromMilliseconds(delay + lead + 180);
                        tt.BeginAnimation(TranslateTransform.XProperty, new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames
                        {
                            Duration = dur,
                            KeyFrames =
                            {
                                new System.Windows.Media.Animation.DiscreteDoubleKeyFrame(
                                    dx, KeyTime.FromTimeSpan(TimeSpan.Zero)),
                                new System.Windows.Media.Animation.DiscreteDoubleKeyFrame(
                                    dx, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay))),
                                new System.Windows.Media.Animation.EasingDoubleKeyFrame(
                                    0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay + lead + 180)), ease)
                            }
                        });
                        var yAnim = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames
                        {
                            Duration = dur,
                            KeyFrames =
                            {
                                new System.Windows.Media.Animation.DiscreteDoubleKeyFrame(
                                    dy, KeyTime.FromTimeSpan(TimeSpan.Zero)),
                                new System.Windows.Media.Animation.DiscreteDoubleKeyFrame(
                                    dy, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay))),
                                new System.Windows.Media.Animation.EasingDoubleKeyFrame(
                                    0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay + lead + 180)), ease)
                            }
                        };
                        // Completion of the Y animation also covers X, since both share the same
                        // duration; resetting to Identity drops the transform and its held
                        // animations.
                        void Cleanup(object? s, EventArgs _)
                        {
                            bc.RenderTransform = Transform.Identity;
                        }
                        yAnim.Completed += Cleanup;
                        tt.BeginAnimation(TranslateTransform.YProperty, yAnim);
                    }
                }
                int n = VisualTreeHelper.GetChildrenCount(d);
                for (int i = 0; i < n; i++) Animate(VisualTreeHelper.GetChild(d, i));
            }
            Animate(host);
        }

        // beforeSets follows the same order as hosts, so index i pairs each host with its own
        // snapshot.
        for (int i = 0; i < hosts.Length; i++) Play(hosts[i], beforeSets[i]);
    }

    private void SeedHistory()
    {
        _history.Clear();
        string saved = _store.GetSetting("chainHistory");

        // 1. The previous session's working set (glance-reopen). A restored
        // chain whose row is gone is dropped — but only from this SEED, never
        // the saved setting (below), so a transient parse miss costs a chain
        // for this session, not the whole rail.
        if (!string.IsNullOrWhiteSpace(saved))
        {
            var seen = new HashSet<long>();
            // Duplicate ids and unparsable entries are skipped; the first occurrence keeps its
            // place.
            foreach (var part in saved.Split(',', StringSplitOptions.RemoveEmptyEntries))
                if (long.TryParse(part, out long id) && seen.Add(id) && _store.GetChain(id) != null)
                    _history.Add(new ChainHist(id));
        }

        // 2. First run / empty state: last 7 days oldest→newest, so the rightmost is "today".
        if (_history.Count == 0)
        {
            // With an empty or fully stale saved list the rail falls back to recent daily chains,
            // and if even those are absent, today's chain guarantees at least one entry.
            foreach (var g in _store.GetDailyChains(7))
                _history.Add(new ChainHist(g.Id));
            if (_history.Count == 0)
                _history.Add(new ChainHist(_store.GetOrCreateTodayChain().Id));
        }

        // 3. Newcomers: surface topic chains with a fresh block (per their
        // latest block) right after the first entry, so a newly created or
        // revived chain shows up without a restart. Capped to 48h: this path
        // is newcomers-only, so historical chains revive on demand, not on
        // every seed.
        try
        {
            var seen = new HashSet<long>(_history.OfType<ChainHist>().Select(h => h.Id));
            int surfaced = 0;
            var newest = _store.NewestBlockTimes();
            foreach (var t in _store.GetTopicChains())
                if (!seen.Contains(t.Id) && newest.TryGetValue(t.Id, out var nb)
                    && nb > DateTime.UtcNow.AddHours(-48))
                { _history.Insert(Math.Min(1, _history.Count), new ChainHist(t.Id)); surfaced++; }
            if (surfaced > 0) Log.Write($"SeedHistory: {surfaced} newcomer chain(s) surfaced in the rail");
        }
        catch (Exception e) { Log.Write("SeedHistory newcomers: " + e.Message); }

        // The rail is capped at 30 entries, trimming from the end after newcomers have been
        // inserted.
        if (_history.Count > 30) _history.RemoveRange(30, _history.Count - 30);
        // Set only after seeding finishes, so an exception earlier leaves SaveHistory disabled.
        _historyRestored = true;   // the seed actually ran — SaveHistory may write
    }

    private void SaveHistory()
    {
        // Refuse to write before a successful restore: a shutdown path reached
        // earlier would overwrite the real history with just "today".
        if (!_historyRestored) return;
        try
        {
            var ids = _history.OfType<ChainHist>().Select(h => h.Id).ToList();
            // An empty list is never saved, so the previous stored value survives.
            if (ids.Count == 0) return;   // never write an empty overwrite
            _store.SetSetting("chainHistory", string.Join(",", ids));
        }
        catch (Exception e) { Log.Write("SaveHistory: " + e.Message); }
    }

    // What is OPEN right now — the sticky surfacing gate's reference set. A
    // chain you're actively looking at is never filtered out from under you by
    // a capture's re-surfacing; one you're NOT viewing (today, another chat)
    // still stays put unless its topic genuinely matches. Free text rides the
    // live search bar instead (an in-chat find — never persisted, never sticks).
    private long ActiveChainId()
    {
        // A live search returns 0 rather than the first rail entry, so no chain counts as open
        // while searching.
        if (!string.IsNullOrWhiteSpace(_transientSearch)) return 0;
        // Only the first rail entry counts as open; 0 means none.
        return _history.Count > 0 && _history[0] is ChainHist ch ? ch.Id : 0;
    }

    // ---------- Rebindable hotkey ----------

    private void LoadHotkeyFromSettings()
    {
        // A stored binding is used only when both values parse, are nonzero and include Ctrl, Alt
        // or Win; otherwise the current defaults stay, so Shift alone is never accepted.
        if (uint.TryParse(_store.GetSetting("hotkeyMods"), out uint m) && m != 0
            && uint.TryParse(_store.GetSetting("hotkeyVk"), out uint v) && v != 0
            && (m & (NativeHotkey.MOD_CONTROL | NativeHotkey.MOD_ALT | NativeHotkey.MOD_WIN)) != 0)
        {
            _hotMods = m; _hotVk = v;
        }
    }

    private string HotkeyText()
    {
        var parts = new List<string>();
        if ((_hotMods & NativeHotkey.MOD_CONTROL) != 0) parts.Add("Ctrl");
        if ((_hotMods & NativeHotkey.MOD_SHIFT) != 0) parts.Add("Shift");
        if ((_hotMods & NativeHotkey.MOD_ALT) != 0) parts.Add("Alt");
        if ((_hotMods & NativeHotkey.MOD_WIN) != 0) parts.Add("Win");
        // The key name comes from WPF's Key enum, e.g. virtual key 0x20 shows as "Space".
        parts.Add(KeyInterop.KeyFromVirtualKey((int)_hotVk).ToString());
        return string.Join(" + ", parts);
    }

    private void ApplyHotkey()
    {
        bool ok = true;
        // Before the window handle exists, only the display text updates; registration is skipped
        // and ok stays true so no warning shows.
        if (_selfHwnd != IntPtr.Zero)
        {
            // Unregister comes first so re-registering the same combo does not collide with this
            // window's own binding.
            NativeHotkey.Unregister(_selfHwnd, HOTKEY_ID);
            ok = NativeHotkey.Register(_selfHwnd, HOTKEY_ID, _hotMods, _hotVk);
            Log.Write($"Hotkey register mods={_hotMods} vk={_hotVk} ({HotkeyText()}) -> {(ok ? "OK" : "FAILED")}");
        }
        string t = HotkeyText();
        if (HotkeyChip != null) HotkeyChip.Content = "⌨ " + t;
        if (CaptureBtn != null) CaptureBtn.ToolTip = "Snip your screen  ·  press " + t + " to capture from anywhere";
        _tab?.SetHotkeyText(t);
        if (!ok && Status != null) Status.Text = "⚠ Couldn't register " + t + " — another app may already use it. Pick a different combo.";
    }

    private void ChangeHotkey_Click(object sender, RoutedEventArgs e) => RebindHotkey(this);

    /// The capture shortcut as display text — "Ctrl + Shift + Space" — so other
    /// windows (the settings sheet's shortcuts chip) show the LIVE binding rather
    /// than a hardcoded default that rots the moment the user rebinds.
    public string CaptureHotkeyText() => HotkeyText();

    /// Shared by the hotkey chip and the toolbar's change button: release the live
    /// binding, capture a new combo, persist it, re-register. Returns whether it changed.
    public bool RebindHotkey(Window owner)
    {
        // The live binding is released so pressing the current combo in the dialog is not
        // swallowed as a capture.
        NativeHotkey.Unregister(_selfHwnd, HOTKEY_ID);   // release while capturing
        var dlg = new HotkeyDialog(HotkeyText(), this) { Owner = owner };
        bool changed = dlg.ShowDialog() == true;
        if (changed)
        {
            _hotMods = dlg.Mods; _hotVk = dlg.Vk;
            _store.SetSetting("hotkeyMods", _hotMods.ToString());
            _store.SetSetting("hotkeyVk", _hotVk.ToString());
        }
        // Runs whether or not the dialog was accepted, since the binding was released above and
        // must be restored either way.
        ApplyHotkey();   // re-registers (released above if the dialog was cancelled)
        if (changed) Status.Text = "Capture shortcut is now " + HotkeyText() + ".";
        return changed;
    }

    // Boot milestone in the log, with seconds elapsed since process start.
    private static void BootMark(string what)
    {
        // Logging failures are swallowed so a boot milestone can never abort startup.
        try { Log.Write($"[boot] +{(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds:0.0}s  {what}"); } catch { }
    }
}
