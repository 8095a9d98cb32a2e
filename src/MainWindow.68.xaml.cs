/*
 * Nested helper classes for the main window, each holding the state that one interaction needs and
 * exposing the handlers, predicates and callbacks that act on it. They cover the send-to menu row
 * animations, glide landings that the dispatcher runs later, per-thread CPU timing logs for
 * slides, undo of a draft save into a chain, and parsing of id lists. They also hold block and
 * chain filters, stream player hooks for WebView2 messages, a visual-tree search for block
 * elements, and the favorites popup actions. Most of them reach back into the window through an
 * `owner` field and use its store, status text and refresh methods.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Text.Json;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Net.Mail;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using MailKit;
using MimeKit;
using Microsoft.Web.WebView2.Core;

namespace Recall;

public partial class MainWindow : Window
{
    sealed partial class SendToChoice
    {
        /// <summary>
        /// Undoes the hover look: the background goes transparent, the coin scales back to 1, the
        /// chevron slides back to 0 and takes its resting colour. The casts expect coin's
        /// RenderTransform to be a ScaleTransform and chev's to be a TranslateTransform, and any
        /// other transform throws InvalidCastException.
        /// </summary>
        internal void OnLeave(object? sender, global::System.Windows.Input.MouseEventArgs e) {
            row.Background = (global::System.Windows.Media.Brush)global::System.Windows.Media.Brushes.Transparent;
            // One animation object drives both ScaleX and ScaleY, so the two axes stay in step.
            // With no From value, each axis starts from wherever the hover left it.
            global::System.Windows.Media.Animation.DoubleAnimation grow = new global::System.Windows.Media.Animation.DoubleAnimation(1.0, (global::System.Windows.Duration)global::System.TimeSpan.FromMilliseconds(160.0));
            grow.EasingFunction = (global::System.Windows.Media.Animation.IEasingFunction)ease;
            ((global::System.Windows.Media.Animation.Animatable)(global::System.Windows.Media.ScaleTransform)((global::System.Windows.UIElement)coin).RenderTransform).BeginAnimation((global::System.Windows.DependencyProperty)global::System.Windows.Media.ScaleTransform.ScaleXProperty, (global::System.Windows.Media.Animation.AnimationTimeline)grow);
            ((global::System.Windows.Media.Animation.Animatable)(global::System.Windows.Media.ScaleTransform)((global::System.Windows.UIElement)coin).RenderTransform).BeginAnimation((global::System.Windows.DependencyProperty)global::System.Windows.Media.ScaleTransform.ScaleYProperty, (global::System.Windows.Media.Animation.AnimationTimeline)grow);
            ((global::System.Windows.Media.Animation.Animatable)(global::System.Windows.Media.TranslateTransform)((global::System.Windows.UIElement)chev).RenderTransform).BeginAnimation((global::System.Windows.DependencyProperty)global::System.Windows.Media.TranslateTransform.XProperty, (global::System.Windows.Media.Animation.AnimationTimeline)new global::System.Windows.Media.Animation.DoubleAnimation(0.0, (global::System.Windows.Duration)global::System.TimeSpan.FromMilliseconds(160.0))
{
EasingFunction = (global::System.Windows.Media.Animation.IEasingFunction)ease
});
            chev.Foreground = (global::System.Windows.Media.Brush)global::Recall.Ui.Brush("#C3C8D2");
        }

        /// <summary>
        /// Marks the event handled so the click does not bubble to elements behind the row. The
        /// menu is closed before `go` runs, so the action always starts with the menu already gone.
        /// </summary>
        internal void OnRelease(object? sender, global::System.Windows.Input.MouseButtonEventArgs e) {
            ((global::System.Windows.RoutedEventArgs)e).Handled = true;
            owner.CloseSendTo(true);
            try {
                // Any exception from the chosen action is logged with the row title and swallowed,
                // so one failing target cannot break the click handler.
                go();
            }
            catch (global::System.Exception ex) {
                global::Recall.Log.Write("[send-to] " + title + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Entrance animation: the row fades to full opacity over 200 ms and slides its Y offset to
        /// 0 over 260 ms. Both animations start after `delay` milliseconds, so rows given growing
        /// delays appear one after another.
        /// </summary>
        internal void OnLoaded(object? sender, global::System.Windows.RoutedEventArgs e) {
            global::System.Windows.Controls.Border target = row;
            global::System.Windows.DependencyProperty opacityProperty = global::System.Windows.UIElement.OpacityProperty;
            global::System.Windows.Media.Animation.DoubleAnimation fade = new global::System.Windows.Media.Animation.DoubleAnimation(1.0, (global::System.Windows.Duration)global::System.TimeSpan.FromMilliseconds(200.0));
            ((global::System.Windows.Media.Animation.Timeline)fade).BeginTime = global::System.TimeSpan.FromMilliseconds(delay);
            ((global::System.Windows.UIElement)target).BeginAnimation(opacityProperty, (global::System.Windows.Media.Animation.AnimationTimeline)fade);
            // The row's RenderTransform must already be a TranslateTransform, or this cast throws.
            global::System.Windows.Media.TranslateTransform translateTransform = (global::System.Windows.Media.TranslateTransform)((global::System.Windows.UIElement)row).RenderTransform;
            global::System.Windows.DependencyProperty yProperty = global::System.Windows.Media.TranslateTransform.YProperty;
            global::System.Windows.Media.Animation.DoubleAnimation slide = new global::System.Windows.Media.Animation.DoubleAnimation(0.0, (global::System.Windows.Duration)global::System.TimeSpan.FromMilliseconds(260.0));
            ((global::System.Windows.Media.Animation.Timeline)slide).BeginTime = global::System.TimeSpan.FromMilliseconds(delay);
            slide.EasingFunction = (global::System.Windows.Media.Animation.IEasingFunction)ease;
            ((global::System.Windows.Media.Animation.Animatable)translateTransform).BeginAnimation(yProperty, (global::System.Windows.Media.Animation.AnimationTimeline)slide);
        }
    }

    /// <summary>
    /// Identifies the view model of the same source block inside the same home chain as `vm`.
    /// Matches and MatchesAgain apply the same test.
    /// </summary>
    private sealed class BlockMatch
    {
        public global::Recall.BlockVM vm;

        internal bool Matches(global::Recall.BlockVM b) {
            // The source id must match and so must HomeChainId. The same block shown in another
            // chain does not match.
            if (b.Source.Id == vm.Source.Id) {
                return b.HomeChainId == vm.HomeChainId;
            }
            return false;
        }

        internal bool MatchesAgain(global::Recall.BlockVM b) {
            if (b.Source.Id == vm.Source.Id) {
                return b.HomeChainId == vm.HomeChainId;
            }
            return false;
        }
    }

    /// <summary>
    /// Carries one glide's landing callbacks until the dispatcher runs them. `gen` holds the slide
    /// generation captured when the landing was set up. Each run compares `g` and `gen` with the
    /// window's current `_glide` and `_slideGen`, so callbacks from a glide that has since been
    /// replaced or outrun do nothing.
    /// </summary>
    private sealed class GlideLanding
    {
        public global::Recall.MainWindow owner;

        public global::Recall.MainWindow.SlideGlide g;

        public int gen;

        public global::System.Action covered;

        public global::System.Action<global::System.Action> arrived;

        /// <summary>
        /// Cached delegates, so repeated queueing reuses one Action instead of allocating a new one
        /// each time.
        /// </summary>
        public global::System.Action coveredCall;

        public global::System.Action arrivedCall;

        /// <summary>
        /// Posts at Background priority, so `covered` runs only after pending input and render work
        /// has been handled.
        /// </summary>
        internal void QueueCovered() {
            ((global::System.Windows.Threading.DispatcherObject)owner).Dispatcher.BeginInvoke(global::System.Windows.Threading.DispatcherPriority.Background, (global::System.Delegate)(coveredCall ?? (coveredCall = new global::System.Action(RunCovered))));
        }

        internal void RunCovered() {
            // A stale glide or generation skips `covered` without cancelling anything.
            if (owner._glide == g && gen == owner._slideGen) {
                covered();
            }
        }

        internal void QueueArrived() {
            ((global::System.Windows.Threading.DispatcherObject)owner).Dispatcher.BeginInvoke(global::System.Windows.Threading.DispatcherPriority.Background, (global::System.Delegate)(arrivedCall ?? (arrivedCall = new global::System.Action(RunArrived))));
        }

        /// <summary>
        /// For a stale landing the glide is cancelled, not finished. For a current one, `arrived`
        /// receives Finish as its continuation and must call it once its own work is done.
        /// </summary>
        internal void RunArrived() {
            if (owner._glide != g || gen != owner._slideGen) {
                g.Cancel();
                return;
            }
            try {
                arrived(Finish);
            }
            catch (global::System.Exception ex) {
                global::Recall.Log.Write("[glide] landing: " + ex.Message);
                // Finish still runs after a failed landing, so the glide is always released and
                // the window does not keep pointing at it.
                Finish();
            }
        }

        /// <summary>
        /// `_glide` is cleared only when it still refers to this glide, so a newer glide that has
        /// already taken the slot stays in place. `g.Release()` runs in every case.
        /// </summary>
        internal void Finish() {
            if (owner._glide == g) {
                owner._glide = null;
            }
            g.Release();
        }
    }

    /// <summary>
    /// Builds and writes one slide timing entry. `cpu0` gives per-thread CPU times taken at the
    /// start, and `line` and `gapsLine` are prepared text written as two separate log entries.
    /// </summary>
    private sealed class SlideTimingLog
    {
        public global::Recall.MainWindow owner;

        public global::Recall.MainWindow.SlideRun run;

        public global::System.Threading.Tasks.Task<global::System.Collections.Generic.Dictionary<int, double>> cpu0;

        public double total;

        public string line;

        public string gapsLine;

        public global::System.Func<(int, double), string> formatCpu;

        /// <summary>
        /// Compares thread CPU times now against the baseline and appends the three threads that
        /// used the most CPU. Each is labelled UI or glide when its id matches, with a share of
        /// `total`. For example, a 12 ms delta with a total of 40 prints "12ms (30%)".
        /// </summary>
        internal void WriteLog() {
            string text = "";
            try {
                global::Recall.MainWindow.CpuBaseline baseline = new global::Recall.MainWindow.CpuBaseline();
                // GetResult blocks until the baseline task completes. When `cpu0` is null the
                // baseline is null and no CPU text is added.
                baseline.before = cpu0?.GetAwaiter().GetResult();
                global::System.Collections.Generic.Dictionary<int, double> dictionary = global::Recall.MainWindow.ThreadTimes();
                if (baseline.before != null) {
                    // Only threads present in both snapshots are compared. Math.Max(1.0, total)
                    // keeps the percentage finite when total is zero or below 1.
                    text = " · cpu " + string.Join(", ", from t in (from kv in dictionary
                        where baseline.before.ContainsKey(kv.Key)
                        select (kv.Key, kv.Value - baseline.before[kv.Key])
                    into t
                    orderby t.Item2 descending
                    select t).Take(3)
                        select string.Format("t{0}{1} {2:0}ms ({3:0}%)", t.Item1, (t.Item1 == owner._uiThreadId) ? "=UI" : ((run.Glide != null && t.Item1 == run.Glide.ThreadId) ? "=glide" : ""), t.Item2, t.Item2 / global::System.Math.Max(1.0, total) * 100.0));
                }
            }
            catch {
            }
            // Any failure while gathering CPU times leaves the suffix empty, but the timing line
            // and the gaps line are still written.
            global::Recall.Log.Write(line + text);
            global::Recall.Log.Write(gapsLine);
        }

        /// <summary>
        /// Produces the same "t&lt;id&gt;[=UI|=glide] &lt;ms&gt;ms (&lt;pct&gt;%)" text as the
        /// inline formatting in WriteLog.
        /// </summary>
        internal string FormatThread((int, double) t) {
            return string.Format("t{0}{1} {2:0}ms ({3:0}%)", t.Item1, (t.Item1 == owner._uiThreadId) ? "=UI" : ((run.Glide != null && t.Item1 == run.Glide.ThreadId) ? "=glide" : ""), t.Item2, t.Item2 / global::System.Math.Max(1.0, total) * 100.0);
        }
    }

    private sealed class CpuBaseline
    {
        public global::System.Collections.Generic.Dictionary<int, double> before;

        /// <summary>
        /// Delta indexes `before` directly and throws for a thread id that is missing from it, so
        /// filter with HasBaseline first.
        /// </summary>
        internal bool HasBaseline(global::System.Collections.Generic.KeyValuePair<int, double> kv) {
            return before.ContainsKey(kv.Key);
        }

        internal (int, double) Delta(global::System.Collections.Generic.KeyValuePair<int, double> kv) {
            return (kv.Key, kv.Value - before[kv.Key]);
        }
    }

    /// <summary>
    /// Holds what a draft save into a chain needs for building the new order and for undo. `seen`
    /// and `final` collect kept ids, and `oldOrder` and `oldTracks` are the chain order and
    /// playlist tracks captured before the save.
    /// </summary>
    private sealed class DraftSaveUndo
    {
        public global::Recall.MainWindow.StageDraft d;

        public global::Recall.MainWindow owner;

        public global::System.Collections.Generic.HashSet<long> seen;

        public global::System.Collections.Generic.List<long> final;

        public bool musicBase;

        public global::Recall.Block baseList;

        public global::System.Collections.Generic.List<long> oldOrder;

        public global::System.Collections.Generic.List<long> oldTracks;

        public long baseId;

        public global::Recall.Block listBlock;

        public string name;

        /// <summary>
        /// Adds an id only if it is positive, not hidden in the draft and not kept already. `final`
        /// therefore keeps first-seen order without duplicates. For input 5, 0, 5, 7 with 7 hidden,
        /// the result is [5].
        /// </summary>
        internal void Keep(long id) {
            if (id > 0 && !d.HiddenIds.Contains(id) && seen.Add(id)) {
                final.Add(id);
            }
        }

        /// <summary>
        /// Under a music base, the base list's own id never counts as unseen, so the list is not
        /// placed inside itself.
        /// </summary>
        internal bool IsUnseen(long id) {
            if (!seen.Contains(id)) {
                if (musicBase) {
                    return id != baseList.Id;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Linear search of the old order, costing O(n) for each call.
        /// </summary>
        internal bool IsNew(long id) {
            return !oldOrder.Contains(id);
        }

        internal bool IsSeen(long t) {
            return seen.Contains(t);
        }

        /// <summary>
        /// A new song is a track that was not in the old playlist, is not the base list itself,
        /// still exists in the store and passes IsPlayableSong.
        /// </summary>
        internal bool IsNewSong(long t) {
            if (!oldTracks.Contains(t) && t != baseList.Id) {
                global::Recall.Block block = owner._store.GetBlock(t);
                if (block != null) {
                    return global::Recall.MainWindow.IsPlayableSong(block);
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Restores the captured chain order and playlist tracks. Nothing happens if the chain has
        /// since been deleted. The playlist is rewritten only when its block still exists.
        /// </summary>
        internal void Undo() {
            if (owner._store.GetChain(baseId) == null) {
                return;
            }
            owner._store.SetChainOrder(baseId, oldOrder);
            if (listBlock != null) {
                global::Recall.Block block = owner._store.GetBlock(listBlock.Id);
                if (block != null) {
                    owner.WritePlaylistOrder(block, oldTracks);
                }
            }
            global::Recall.Log.Write($"[draft] 💾 Save into chain {baseId} undone — {oldOrder.Count} block(s) as before");
            // The shown chain and the window contents are refreshed after the store writes, so the
            // view reflects the restored order.
            owner.RefreshChainIfShown(baseId);
            owner.Reload(false);
            owner.Status.Text = "↶ \"" + global::Recall.MainWindow.Trunc(name, 40) + "\" is back exactly as it was.";
        }
    }

    private sealed class IdListParse
    {
        public string rest;

        public global::Recall.MainWindow owner;

        /// <summary>
        /// Splits on commas and spaces with empty pieces dropped. Unparseable pieces become 0 and
        /// zeros are removed. "12, x,0 7" yields [12, 7], and negative numbers are kept.
        /// </summary>
        internal long[] ParseIds() {
            return (from v in rest.Split(new char[2] { ',', ' ' }, global::System.StringSplitOptions.RemoveEmptyEntries)
                    select (!long.TryParse(v, out var result)) ? 0 : result into v
                    where v != 0
                    select v).ToArray();
        }
    }

    private sealed class BlockIdMatch
    {
        public long id;

        internal bool Matches(global::Recall.BlockVM b) {
            return b.Source.Id == id;
        }
    }

    private sealed class ChainlessFilter
    {
        public long id;

        public global::Recall.MainWindow.IdListParse parse;

        public global::System.Func<(global::Recall.Chain C, int Index), bool> otherChain;

        /// <summary>
        /// True when no chain containing block `b` has an id other than `id`, meaning the block
        /// belongs to this chain alone or to no chain. The predicate is created on first use and
        /// cached.
        /// </summary>
        internal bool OnlyInThisChain(long b) {
            return global::System.Linq.Enumerable.Count(parse.owner._store.ChainsForBlocks(new long[1] { b }), otherChain ?? (otherChain = IsOtherChain)) == 0;
        }

        internal bool IsOtherChain((global::Recall.Chain C, int Index) c) {
            return c.C.Id != id;
        }
    }

    private sealed class BlockIdLookup
    {
        public long id;

        internal bool Matches(global::Recall.BlockVM b) {
            return b.Source.Id == id;
        }
    }

    private sealed class StreamPlayerHooks
    {
        public global::Recall.MainWindow owner;

        public global::Recall.Block pl;

        public global::System.Func<global::System.Windows.FrameworkElement, bool> tileMatch;

        internal void Next() {
            // The JavaScript is guarded with `player &&`, so nothing happens before the page has
            // created its player.
            owner.StreamJs("player && player.nextVideo()");
        }

        internal void Previous() {
            owner.StreamJs("player && player.previousVideo()");
        }

        /// <summary>
        /// Matches tiles whose Tag is the Block with this playlist's id.
        /// </summary>
        internal bool IsPlaylistTile(global::System.Windows.FrameworkElement f) {
            if (f.Tag is global::Recall.Block block) {
                return block.Id == pl.Id;
            }
            return false;
        }

        /// <summary>
        /// Handles string messages from the page. A "pos:" message must split into exactly three
        /// colon parts, the middle one must pass YtIdOnly and the last must be a non-negative
        /// integer, which is then stored as the resume position. Anything else is ignored. A "now:"
        /// message updates the now-playing text.
        /// </summary>
        internal void OnWebMessage(object? sender, global::Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs ev) {
            try {
                string text = ev.TryGetWebMessageAsString();
                if (text.StartsWith("pos:")) {
                    string[] array = text.Split(':');
                    if (array.Length == 3 && global::Recall.MainWindow.YtIdOnly.IsMatch(array[1]) && int.TryParse(array[2], out var result) && result >= 0) {
                        owner._store.SetSetting("yt:pos:" + array[1], result.ToString());
                    }
                }
                else if (text.StartsWith("now:") && owner._streamNow != null) {
                    // Logs only when the title actually changes, so repeated reports of the same
                    // track do not flood the log.
                    if (owner._streamNow.Text != "▶ " + text.Substring(4)) {
                        global::Recall.Log.Write("[stream] now playing: " + text.Substring(4));
                    }
                    owner._streamNow.Text = "▶ " + text.Substring(4);
                }
            }
            catch {
            }
        }
    }

    private sealed class LearnEditorReturn
    {
        public bool fromHelp;

        public bool reopen;

        public global::Recall.MainWindow owner;

        /// <summary>
        /// When the editor was opened from help and help has since closed, the trail is folded
        /// again. A requested reopen starts a fresh editor with no argument.
        /// </summary>
        internal void AfterClose() {
            if (fromHelp && !owner._helpOpen) {
                owner.SetTrailFolded(true, false, true);
            }
            if (reopen) {
                owner.OpenLearnEditor(null);
            }
        }
    }

    private sealed class BlockElementSearch
    {
        public global::System.Func<global::Recall.BlockVM, bool> ok;

        public global::System.Collections.Generic.List<global::Recall.BlockVM> want;

        public global::System.Collections.Generic.HashSet<global::Recall.BlockVM> seen;

        public global::System.Collections.Generic.List<global::System.Windows.FrameworkElement> found;

        /// <summary>
        /// Blocks with a non-positive source id are never wanted. A null `ok` accepts every other
        /// block.
        /// </summary>
        internal bool IsWanted(global::Recall.BlockVM b) {
            if (b.Source.Id > 0) {
                return ok?.Invoke(b) ?? true;
            }
            return false;
        }

        /// <summary>
        /// Depth-first walk of the visual tree. The first element tagged with a wanted,
        /// not-yet-seen view model is collected and its subtree is skipped. Every other child is
        /// searched, so each view model yields at most one element.
        /// </summary>
        internal void Walk(global::System.Windows.DependencyObject d) {
            int childrenCount = global::System.Windows.Media.VisualTreeHelper.GetChildrenCount(d);
            for (int i = 0; i < childrenCount; i++) {
                global::System.Windows.DependencyObject child = global::System.Windows.Media.VisualTreeHelper.GetChild(d, i);
                if (child is global::System.Windows.FrameworkElement frameworkElement && frameworkElement.Tag is global::Recall.BlockVM item && want.Contains(item) && seen.Add(item)) {
                    found.Add(frameworkElement);
                }
                else {
                    Walk(child);
                }
            }
        }
    }

    private sealed class RouteChainFilter
    {
        public long cur;

        public global::System.Collections.Generic.HashSet<long> audio;

        public global::Recall.MainWindow owner;

        public global::System.Collections.Generic.Dictionary<long, int> counts;

        /// <summary>
        /// A chain is routable only when it is a Topic chain other than the current one. It must
        /// not be an audio chain or owned by a list, and it needs at least 4 counted blocks. Its
        /// title must pass RoutableChain, avoid the listed emoji prefixes and not contain "Music"
        /// in any casing.
        /// </summary>
        internal bool IsRoutable(global::Recall.Chain c) {
            if (c.Id != cur && c.Kind == global::Recall.ChainKind.Topic && !audio.Contains(c.Id) && owner.ListOwningChain(c.Id) == null && counts.TryGetValue(c.Id, out var value) && value >= 4 && global::Recall.MainWindow.RoutableChain(c.Title) && !c.Title.StartsWith("🧪") && !c.Title.StartsWith("📖") && !c.Title.StartsWith("🎼") && !c.Title.StartsWith("🎵")) {
                return !c.Title.Contains("Music", global::System.StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        /// <summary>
        /// Indexes `counts` directly and throws for a chain with no entry. Every chain that passed
        /// IsRoutable has one.
        /// </summary>
        internal int CountOf(global::Recall.Chain c) {
            return counts[c.Id];
        }
    }

    private sealed class ChainPickJump
    {
        public global::Recall.MainWindow owner;

        public global::System.Windows.Controls.Border card;

        public global::Recall.Chain chain;

        public global::Recall.MainWindow.PickRow row;

        public global::System.Func<global::System.Windows.Controls.Border, bool> isTarget;

        internal void OpenPick() {
            owner.OpenChainPick(false);
        }

        /// <summary>
        /// Stores the first visible pick card whose PickRow refers to this chain. The return value
        /// reports whether one was found. Drop uses the stored card, so FindCard must succeed
        /// first.
        /// </summary>
        internal bool FindCard() {
            return (card = global::System.Linq.Enumerable.FirstOrDefault(global::System.Linq.Enumerable.OfType<global::System.Windows.Controls.Border>(owner._pickCards), isTarget ?? (isTarget = IsChainCard))) != null;
        }

        internal bool IsChainCard(global::System.Windows.Controls.Border c) {
            if (c.Tag is global::Recall.MainWindow.PickRow pickRow && pickRow.Chain.Id == chain.Id) {
                return ((global::System.Windows.UIElement)c).IsVisible;
            }
            return false;
        }

        internal void Drop() {
            owner.PickInto(row, card);
        }
    }

    private sealed class FavoritesMenu
    {
        public global::Recall.MainWindow owner;

        public global::System.Windows.FrameworkElement tab;

        public global::System.Action act;

        internal void Toggle() {
            owner.ToggleFavorites(tab);
        }

        internal void Close() {
            global::System.Windows.Controls.Primitives.Popup favPopup = owner._favPopup;
            if (favPopup != null && favPopup.IsOpen) {
                owner._favPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Expects the popup content to be a Border holding a StackPanel. It returns null when that
        /// shape is absent or no item is tagged "fav:" plus the key.
        /// </summary>
        internal global::System.Windows.Controls.Border FindItem(string key) {
            if (!((owner._favPopup?.Child as global::System.Windows.Controls.Border)?.Child is global::System.Windows.Controls.StackPanel stackPanel)) {
                return null;
            }
            return global::System.Linq.Enumerable.FirstOrDefault(global::System.Linq.Enumerable.OfType<global::System.Windows.Controls.Border>((global::System.Collections.IEnumerable)((global::System.Windows.Controls.Panel)stackPanel).Children), b => ((global::System.Windows.FrameworkElement)b).Tag as string == "fav:" + key);
        }

        internal bool HasBlocks(global::Recall.Chain c) {
            return owner._store.GetBlocks(c.Id).Count > 0;
        }

        internal void ShowYesterday() {
            owner.ShowYesterdaysWork(false);
        }

        internal void ShowReminders() {
            owner.ShowReminders_Click(owner, new global::System.Windows.RoutedEventArgs());
        }

        /// <summary>
        /// Closes the favorites popup before running the action, so the popup is already gone when
        /// the action opens other UI.
        /// </summary>
        internal void Run() {
            if (owner._favPopup != null) {
                owner._favPopup.IsOpen = false;
            }
            act();
        }
    }

    private sealed partial class acl
    {
        public bool fix;

        public global::Recall.MainWindow owner;

        public global::System.Action refreshAction;

        /// <summary>
        /// Any exception from refreshing the second chain is swallowed.
        /// </summary>
        internal void RefreshSecond() {
            try {
                owner.RefreshSecondChain();
            }
            catch {
            }
        }
    }
}
