/*
 * Nested helper types for MainWindow's self-running guided tours and its navigation history.
 * TourCtx drives one tour: each step method checks cancellation, highlights a control through the
 * overlay, glides the ghost cursor to it, shows a numbered caption and waits; Click, Type and Drag
 * then act on real controls. Waits can be cut short by Skip or ended by the shared cancellation
 * source. Undo actions registered through OnUndo and the first-seen values of changed settings in
 * a TourSnap are kept so the tour's changes can be reverted. Hist subclasses rebuild a ChainVM
 * from the Store, and ChainStop and SearchStop replay a history entry by resetting the search box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Recall;

public partial class MainWindow : Window
{
    // =========== AUTO-RUNNING TOURS =====================================
    // A guided tour that RUNS ITSELF: a translucent overlay covers the
    // window, a ghost cursor glides to real controls (WPF-Ui
    // Wpf.Ui.Controls.MovingCursor idea, rewritten for WPF), captions
    // explain each feature, and then the tour DOES the thing -- it
    // clicks, types and drags for real. Every settings key a tour
    // changes is snapshot-saved first.


    private sealed class TourCtx
    {
        public readonly MainWindow W;
        public readonly TourDef Def;
        public readonly TourOverlay O;
        /// <summary>
        /// One source per tour: Ct hands its token to every wait, glide and ripple, so cancelling
        /// it makes the next step throw OperationCanceledException.
        /// </summary>
        public readonly CancellationTokenSource Cts = new();
        public CancellationToken Ct => Cts.Token;
        /// <summary>
        /// Counts captions shown so far; Caption increments it before display, so the first step
        /// shows as 1 of Planned.
        /// </summary>
        public int Step;
        public long MadeChain;
        public readonly List<long> MadeLinks = new();
        public TourSnap? Snap;
        public int Planned;
        public string StopReason = "";
        private readonly List<(string What, Action Act)> _undo = new();
        /// <summary>
        /// RunContinuationsAsynchronously keeps Skip from running the awaiting tour step inline on
        /// the caller's stack.
        /// </summary>
        private TaskCompletionSource _skip =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly Random _rng = new();

        /// <summary>
        /// Planned starts from the definition's step count and is only the denominator shown in
        /// captions.
        /// </summary>
        public TourCtx(MainWindow w, TourDef d, TourOverlay o)
        { W = w; Def = d; O = o; Planned = d.Steps; }

        public void OnUndo(string what, Action act) => _undo.Add((what, act));
        /// <summary>
        /// Each undo is wrapped on its own, so one failure is logged and the rest still run; the
        /// list is then cleared, so a second call does nothing.
        /// </summary>
        public void RunUndos()
        {
            // Reverse order, like a stack.
            for (int i = _undo.Count - 1; i >= 0; i--)
            {
                try { _undo[i].Act(); }
                catch (Exception ex) { Log.Write($"[tour] undo \"{_undo[i].What}\": {ex.Message}"); }
            }
            _undo.Clear();
        }
        public void Keep(string key)
        {
            // Only the first value seen for a key is stored, so a later Keep after the tour has
            // already changed that key cannot overwrite the original; with no snapshot nothing is
            // recorded.
            if (Snap == null || Snap.Settings.ContainsKey(key)) return;
            Snap.Settings[key] = W._store.GetSetting(key);
        }

        /// <summary>
        /// Swaps in a fresh source before completing the old one: a Wait in progress ends at once,
        /// while waits started afterwards use the new, uncompleted task and run their full time.
        /// </summary>
        public void Skip()
        {
            var prev = _skip;
            _skip = new(TaskCreationOptions.RunContinuationsAsynchronously);
            prev.TrySetResult();
        }
        /// <summary>
        /// Returns when the delay elapses, Skip fires, or the token is cancelled; in the last case
        /// the cancelled delay completes WhenAny and the second check throws, so cancellation is
        /// never mistaken for a normal finish.
        /// </summary>
        public async Task Wait(int ms)
        {
            Ct.ThrowIfCancellationRequested();
            await Task.WhenAny(Task.Delay(ms, Ct), _skip.Task);
            Ct.ThrowIfCancellationRequested();
        }

        // A caption stays up roughly as long as someone needs to read it,
        // clamped.
        private static int ReadMs(string title, string text)
            => Math.Clamp(1800 + ((title.Length + text.Length) * 42), PreviewCacheCap, 7500);

        /// <summary>
        /// Returns null for an element that is absent, hidden, under 2 pixels in either dimension,
        /// or not attached to a presentation source; otherwise both corners are taken to screen
        /// coordinates and back into overlay space, and any conversion error also yields null.
        /// </summary>
        public Rect? RectOf(FrameworkElement? el)
        {
            if (el == null || !el.IsVisible || el.ActualWidth < 2 ||
                el.ActualHeight < 2 || PresentationSource.FromVisual(el) == null)
                return null;
            try
            {
                var tl = O.FromScreen(el.PointToScreen(new Point(0, 0)));
                var br = O.FromScreen(el.PointToScreen(new Point(el.ActualWidth, el.ActualHeight)));
                return new Rect(tl, br);
            }
            catch { return null; }
        }

        /// <summary>
        /// Shared by the targeted steps so the step counter, overlay caption and log line stay in
        /// step with each other.
        /// </summary>
        private void Caption(string title, string text, Rect? near, TourAct act)
        {
            Step++;
            O.Caption(title, text, Step, Planned, Def.Title, near, act);
            Log.Write($"[tour] {Def.Key} step {Step} ({act}): {title}");
        }

        // ---- steps ------------------------------------------------------

        /// <summary>Final step: a closing caption with no target, held
        /// for a beat.</summary>
        public async Task Done(string title, string text, int dwell = 2200)
        {
            Ct.ThrowIfCancellationRequested();
            // Passes step 0 of 0 and no target, so the closing caption carries no step number and
            // clears any highlight.
            O.Highlight(null); O.Caption(title, text, 0, 0, Def.Title, null, TourAct.Done);
            await Wait(dwell);
        }

        /// <summary>POINT at something without touching it (fx/fy: where
        /// on the element the ghost comes to rest, 0..1).</summary>
        public async Task Show(FrameworkElement el, string title, string text,
                               double fx = .5, double fy = .5, int? dwell = null)
        {
            Ct.ThrowIfCancellationRequested();
            var r = RectOf(el);
            O.Highlight(r);
            // When the element has no usable rectangle the cursor stays put, but the caption still
            // appears and the wait still runs.
            if (r != null)
                await O.MoveTo(new Point(r.Value.X + r.Value.Width * fx,
                                         r.Value.Y + r.Value.Height * fy), Ct);
            Caption(title, text, r, TourAct.Look);
            await Wait(dwell ?? ReadMs(title, text));
        }

        /// <summary>Caption with no target (placement-only steps, etc.).</summary>
        public async Task Say(string title, string text, int? dwell = null)
        {
            Ct.ThrowIfCancellationRequested();
            O.Highlight(null);
            Caption(title, text, null, TourAct.Say);
            await Wait(dwell ?? ReadMs(title, text));
        }

        /// <summary>CLICK for real: glide there, hold for the caption's
        /// read time, ripple, then <paramref name="act"/> runs -- the
        /// caption stays up while the click's consequences play out
        /// beneath it.</summary>
        public async Task Click(FrameworkElement el, string title, string text,
                                Action act, double fx = .5, double fy = .5, int after = 900)
        {
            // Order matters: glide, caption, read time, ripple, a 110 ms beat, then the action, so
            // the visible click lands before the real consequence; the highlight is cleared only
            // after the ripple finishes.
            Ct.ThrowIfCancellationRequested();
            var r = RectOf(el);
            O.Highlight(r);
            if (r != null)
                await O.MoveTo(new Point(r.Value.X + r.Value.Width * fx,
                                         r.Value.Y + r.Value.Height * fy), Ct);
            Caption(title, text, r, TourAct.Click);
            await Wait(Math.Max(PreviewWidth, ReadMs(title, text) - ShelfSize));
            var ripple = O.Ripple(Ct);
            await Wait(110);
            act();
            await ripple;
            O.Highlight(null);
            await Wait(after);
        }

        /// <summary>Type text for real into a TextBox at human pauses.</summary>
        public async Task Type(TextBox box, string text, string title, string words)
        {
            // Each character is appended separately with the caret moved to the end, so the box
            // sees one real text change per keystroke; pauses are 90 to 159 ms because Random.Next
            // excludes its upper bound.
            Ct.ThrowIfCancellationRequested();
            var r = RectOf(box);
            O.Highlight(r);
            if (r != null)
                await O.MoveTo(new Point(r.Value.X + Math.Min(60, r.Value.Width * ScoutFloor),
                                         r.Value.Y + r.Value.Height * 0.55), Ct);
            Caption(title, words, r, TourAct.Type);
            await Wait(900);
            await O.Ripple(Ct);
            box.Focus(); Keyboard.Focus(box);
            foreach (char c in text)
            {
                Ct.ThrowIfCancellationRequested();
                box.Text += c; box.CaretIndex = box.Text.Length;
                await Task.Delay(90 + _rng.Next(0, 70), Ct);
            }
        }

        /// <summary>Poll 'ok' until true or the timeout (true if it passed).</summary>
        public async Task<bool> Until(Func<bool> ok, int ms = 3500)
        {
            // Polls every 80 ms, treating an exception from the predicate as not yet true; after
            // the deadline one last check decides the result, so a condition met right at the
            // timeout still counts.
            var until = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < until)
            {
                Ct.ThrowIfCancellationRequested();
                try { if (ok()) return true; } catch { }
                await Task.Delay(80, Ct);
            }
            try { return ok(); } catch { return false; }
        }

        /// <summary>Glide a torn-off copy of one visual onto another and
        /// drop it: the target is highlighted, 'drop' fires, then a
        /// dwell.</summary>
        public async Task Drag(FrameworkElement from, FrameworkElement to,
                               string title, string text, Action drop,
                               double tx = .3, double ty = .55)
        {
            // If either element has no rectangle the whole step is skipped silently: no caption,
            // no ripple, and drop never runs.
            Ct.ThrowIfCancellationRequested();
            var a = RectOf(from); var b = RectOf(to);
            if (a == null || b == null) return;
            var ra = a.Value; var rb = b.Value;
            O.Highlight(ra);
            await O.MoveTo(new Point(ra.X + ra.Width * .5, ra.Y + ra.Height * .45), Ct);
            Caption(title, text, rb, TourAct.Drag);
            await Wait(1300);                                     // she READS
            await O.Ripple(Ct);
            // Torn off: the grabbed card RIDES the cursor all the way in --
            // a drag never jumps past the thing it carries.
            O.Carry(Picture(from), ra.Width * 0.72, ra.Height * 0.72);
            O.Highlight(rb);
            await O.MoveTo(new Point(rb.X + rb.Width * tx, rb.Y + rb.Height * ty),
                           Ct, minMs: 1300);
            await Wait(250);
            // The carried image is removed before the drop action runs, so the real result appears
            // without the ghost copy over it.
            O.Carry(null);
            var ripple = O.Ripple(Ct);
            drop();
            await ripple;
            await Wait(1500);
        }

        // Pre-render the element into a frozen bitmap so the carried card
        // doesn't hold a live VisualBrush.
        private static ImageSource? Picture(FrameworkElement el)
        {
            try
            {
                // Sizes are rounded up so a 10.2-pixel element renders into an 11-pixel bitmap and
                // is not clipped; anything under 2 pixels returns null, as does any rendering
                // failure.
                int w = (int)Math.Ceiling(el.ActualWidth), h = (int)Math.Ceiling(el.ActualHeight);
                if (w < 2 || h < 2) return null;
                var dv = new DrawingVisual();
                using (var dc = dv.RenderOpen())
                    dc.DrawRectangle(new VisualBrush(el), null, new Rect(0, 0, w, h));
                // Rendered at 96 DPI, where device pixels equal WPF units, then frozen so the
                // bitmap no longer depends on the live element.
                var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(dv); rtb.Freeze(); return rtb;
            }
            catch { return null; }
        }
    }

    private sealed class TourSnap
    {
        public string? Transient;
        public string? Weak;
        public (string, List<Block>, string)? Related;
        public bool PrimaryOpen;
        public bool StageVeiled;
        public bool UserCleared;
        public bool HelpOpen;
        public RailDesc Desc;
        public int NavPos;
        public int StagePos;
        public long Second;
        public long SecondPl;
        public long ClearedFrom;
        public string Box = "";
        public List<Hist> History = new();
        public List<INavStop> Nav = new();
        public List<StageStop> StageTrail = new();
        public HashSet<string> TrailOff = new();
        /// <summary>
        /// Filled by TourCtx.Keep: setting key mapped to its value before the tour first touched
        /// it.
        /// </summary>
        public readonly Dictionary<string, string> Settings = new();
    }

    private sealed class WorkEntry
    {
        [JsonIgnore]
        public bool Resolving;
        public double Secs { get; set; }
        public DateTime Last { get; set; }
        /// <summary>
        /// Lower-cased identity of an entry, using Target when present and otherwise Doc; e.g. Kind
        /// "file", Program "Word", empty Target and Doc "A.docx" give "file|word|a.docx".
        /// </summary>
        public string Key => (Kind + "|" + Program + "|" + (Target.Length > 0 ? Target : Doc)).ToLowerInvariant();
        public string Kind { get; set; } = "";
        public string Program { get; set; } = "";
        public string Exe { get; set; } = "";
        public string Doc { get; set; } = "";
        public string Target { get; set; } = "";
    }

    private sealed record WorkPick(Block Block, double Secs, string Program, bool Estimated);

    private abstract class Hist
    {
        public abstract string Key { get; }
        public abstract ChainVM Build(Store s);
    }

    private sealed class ChainHist : Hist
    {
        public readonly long Id;
        public ChainHist(long id) { Id = id; }

        public override string Key => "chain:" + Id;

        public override ChainVM Build(Store s)
        {
            // A chain that no longer exists still yields a view, titled "(removed)" with no blocks
            // and the same Id.
            var chain = s.GetChain(Id);
            if (chain == null)
                return ChainVM.CategoryChain("(removed)", "#9AA0A6", new List<Block>(), Id);
            var blocks = s.GetBlocks(Id);
            blocks.Reverse();
            // Freshly landed citations float to the top.
            if (_citeLand.Count > 0 && blocks.Any(b => _citeLand.Contains(b.Id)))
            {
                var landed = blocks.Where(b => _citeLand.Contains(b.Id)).ToList();
                blocks.RemoveAll(b => _citeLand.Contains(b.Id));
                blocks.InsertRange(0, landed);
            }
            // The colour depends only on whether the chain's Kind is its default value.
            string color = chain.Kind == default ? "#3B6D11" : "#7E57C2";
            string title = chain.Title;
            if (blocks.Count > FileListMax)
                blocks = blocks.Take(FileListMax).ToList();
            var vm = ChainVM.CategoryChain(title, color, blocks, Id);
            AnnotateSent(s, vm, Id);
            foreach (var v in vm.Blocks.Where(v => _citeLand.Contains(v.Source.Id)))
            {
                v.IsNewGlow = true;
                v.MatchWhy = ExplainMatch(v.Source, _citeLandWords, 0f, true);
            }
            return vm;
        }
    }

    private sealed class CatHist : Hist
    {
        public readonly Category Cat;
        public CatHist(Category cat) { Cat = cat; }

        public override string Key => "cat:" + Cat.Name;

        public override ChainVM Build(Store s)
        {
            // Keyword matches are merged with the saved chain of the same name, deduplicated by
            // block Id with keyword hits kept first, and only then re-sorted newest first by
            // CreatedUtc; with no saved chain the search order stands.
            var blocks = s.SearchCategory(Cat.Keywords, ListOpenCap);
            long? saved = s.FindChainByTitle(Cat.Name);
            if (saved.HasValue)
            {
                var seen = new HashSet<long>(blocks.Select(b => b.Id));
                foreach (var b in s.GetBlocks(saved.Value))
                    if (seen.Add(b.Id)) blocks.Add(b);
                blocks = blocks.OrderByDescending(b => b.CreatedUtc).ToList();
            }
            // Id 0 marks the view as not bound to a stored chain.
            return ChainVM.CategoryChain(Cat.Name, Cat.Color, blocks, 0);
        }
    }

    private sealed record ChainStop(Hist H) : INavStop
    {
        public string Key => H.Key;

        public void Go(MainWindow w)
        {
            // The flag is raised only around the programmatic clear, so code that checks
            // _suppressRecall can tell this edit from user typing.
            w._suppressRecall = true;
            w.RecallBox.Text = "";
            w._suppressRecall = false;
            w.Activate(H);
        }
    }

    private sealed partial record SearchStop(string Query) : INavStop
    {
        /// <summary>
        /// Trimmed and lower-cased, so "  Foo " and "foo" give the same stop key.
        /// </summary>
        public string Key => "search:" + Query.Trim().ToLowerInvariant();

        public void Go(MainWindow w)
        {
            w._suppressRecall = true;
            w.RecallBox.Text = Query;
            w._suppressRecall = false;
            // Sets the query as the transient search and drops any related-results context before
            // reloading.
            w._transientSearch = Query;
            w._related = null;
            w.Reload(false);
        }
    }
}
