/*
 * Holds the parts of the main window that read the learn editor as the user types, offer actions
 * for a newly born chain, fill the suggestion rail, delete ticked blocks, and take a developer
 * snapshot of chain tiles. The editor's text-changed handlers restart a timer whose tick runs
 * Reread once, which rebuilds the step rows, the verdict and the button states from a fresh parse.
 * The rail filler works through its keys one dispatcher turn at a time. Deleting collects ticks
 * from the first lane, the stage and the library, sets some aside, asks a dialog which scope to
 * use, and then animates the blocks away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Recall;

public partial class MainWindow : Window
{
    // ── Learn editor: the live read of what the user has written ──
    private sealed partial class LearnEditor
    {
        internal void Reread()
        {
            // Placeholders show only while a box is completely empty, so a name made only of
            // spaces hides its placeholder but still counts as unnamed in the checks below.
            namePh.Visibility = nameBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            scriptPh.Visibility = scriptBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The owner gets the latest name, script and edit id on every read; OnTryIt stores the
            // same tuple before it closes the editor.
            owner._learnDraft = (nameBox.Text, scriptBox.Text, editId);
            List<LearnStep> steps = owner.ParseLearn(scriptBox.Text);
            // Rows are rebuilt from scratch with one row per parsed step, and a hint takes their
            // place when the parse is empty.
            rows.Children.Clear();
            foreach (LearnStep step in steps)
                rows.Children.Add(LearnReadRow(step));
            if (steps.Count == 0)
            {
                rows.Children.Add(new TextBlock
                {
                    Text = "Each line you write shows up here — green when ZalveMex knows what to do.",
                    FontSize = 13.5,
                    Foreground = Ui.Brush("#8391AE"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(4, 6, 4, 0)
                });
            }
            // Saving needs at least one step, no step with a Problem, and a name that is not blank
            // after trimming; three steps with one bad gives bad = 1, so valid is false.
            int bad = steps.Count(s => s.Problem != null);
            valid = steps.Count > 0 && bad == 0 && nameBox.Text.Trim().Length > 0;
            string text;
            // The order of checks decides the message: no steps first, then problems, then a
            // missing name. Two clean steps with the name "  " give "✓  2 steps — now give it a
            // name".
            if (steps.Count == 0)
                text = "Write a line to start ✏";
            else if (bad > 0)
                text = $"✗  {bad} line{(bad == 1 ? " needs" : "s need")} fixing — they're in red";
            else if (nameBox.Text.Trim().Length == 0)
                text = $"✓  {steps.Count} step{(steps.Count == 1 ? "" : "s")} — now give it a name";
            else
                text = $"✓  {steps.Count} step{(steps.Count == 1 ? "" : "s")}, all good — ready to save";
            verdict.Text = text;
            // Red appears whenever any line is bad and green only when valid, so clean steps that
            // still lack a name stay neutral.
            verdict.Foreground = Ui.Brush(bad > 0 ? "#FF8A8A" : steps.Count > 0 && valid ? "#7BE0A0" : "#C9D4E8");
            // The buttons are only dimmed, not disabled, so clicks still reach OnSave and OnTryIt,
            // which repeat their own checks; Try it does not need a name.
            saveBtn.Opacity = valid ? 1 : 0.45;
            tryBtn.Opacity = steps.Count > 0 && bad == 0 ? 1 : 0.45;
        }

        internal void OnRereadTick(object sender, EventArgs e)
        {
            // Stopping on the tick makes one burst of typing cause a single Reread.
            reread.Stop();
            Reread();
        }

        internal void OnNameChanged(object sender, TextChangedEventArgs e)
        {
            // Restarting on every keystroke pushes the read back until typing pauses for the
            // timer's interval.
            reread.Stop();
            reread.Start();
        }

        internal void OnScriptChanged(object sender, TextChangedEventArgs e)
        {
            reread.Stop();
            reread.Start();
        }

        internal void OnTryIt(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // The script is parsed again here because the debounce timer may not have fired since
            // the last edit.
            List<LearnStep> steps = owner.ParseLearn(scriptBox.Text);
            if (steps.Count == 0 || steps.Any(s => s.Problem != null))
            {
                verdict.Text = "Fix the red lines first — then ▶ Try it";
                return;
            }
            // The draft and the flag are stored before CloseLearnEditor runs, and the tour is
            // built from the same name, script and edit id.
            owner._learnDraft = (nameBox.Text, scriptBox.Text, editId);
            owner._learnReopenAfterTour = true;
            owner.CloseLearnEditor(true, true);
            owner.StartTour(owner.LearnTourDef(nameBox.Text, scriptBox.Text, editId));
        }

        internal void OnSave(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // valid reflects the most recent Reread, not necessarily the text at the moment of the
            // click.
            if (!valid)
            {
                // A missing name is reported ahead of bad lines.
                verdict.Text = nameBox.Text.Trim().Length == 0 ? "Give it a name first ✏" : "Fix the red lines first — then save";
                return;
            }
            // The name is trimmed and carriage returns are removed, so the script is stored with
            // bare \n line breaks.
            owner.SaveLearnBlock(nameBox.Text.Trim(), scriptBox.Text.Replace("\r", ""), editId);
        }

        internal void FocusFirstEmpty()
        {
            // The name box gets focus while it is empty and the script box otherwise, with the
            // caret placed after the script's last character.
            var box = nameBox.Text.Length == 0 ? nameBox : scriptBox;
            box.Focus();
            // Focus sets logical focus and Keyboard.Focus sets keyboard focus; both are called.
            Keyboard.Focus(box);
            if (box == scriptBox)
                scriptBox.CaretIndex = scriptBox.Text.Length;
        }

        internal Action InsertLineAction(string line, int back) => () => InsertLine(line, back);

        /// <summary>
        /// Inserts "point at " followed by the alias and a dash, with 0 passed as back.
        /// </summary>
        internal Action PointAtAction(string alias) => () => InsertLine("point at " + alias + " — ", 0);
    }

    // ── The strip shown once a chain is born from the library ──
    private sealed class BornStrip
    {
        public WrapPanel row;
        public MainWindow owner;
        public long chainId;
        public string name;

        /// <summary>
        /// Pills appear in the order they are added, each with an 8-unit right gap, and each click
        /// runs its own action.
        /// </summary>
        internal void AddPill(string text, System.Windows.Media.Brush bg, System.Windows.Media.Brush fg, string tip, Action act)
        {
            var button = PillButton(text, bg, fg);
            button.ToolTip = tip;
            button.Margin = new Thickness(0, 2, 8, 2);
            button.Click += (_, _) => act();
            row.Children.Add(button);
        }

        internal void OpenInFirst()
        {
            // The strip is removed and the gallery closed before the chain opens in the first
            // lane.
            owner.RemoveBornStrip();
            owner.CloseGallery(false);
            owner.ShowTopicChain(chainId, name);
            Log.Write("[librarian] born \"" + name + "\" → 1st");
        }

        internal void OpenInSecond()
        {
            owner.RemoveBornStrip();
            owner.CloseGallery(false);
            owner.OpenSecondChain(chainId, 0L, false);
            Log.Write("[librarian] born \"" + name + "\" → 2nd");
        }

        /// <summary>
        /// Uses the same teardown as the open actions, without opening anything.
        /// </summary>
        internal void Dismiss()
        {
            owner.RemoveBornStrip();
            owner.CloseGallery(false);
        }
    }

    // ── The rail fills one suggestion per dispatcher turn, so the window stays responsive ──
    private sealed class RailFiller
    {
        public MainWindow owner;
        public List<string> keys;

        /// <summary>
        /// A key is pending while the rail has an item for it that is not yet marked done.
        /// </summary>
        internal bool IsPending(string k) => owner._railItems.ContainsKey(k) && !owner._railDone.Contains(k);

        /// <summary>
        /// Each call fills index i and then queues i + 1 at Background priority, so input and
        /// rendering run between items. With three keys, calls 0, 1 and 2 each run on their own
        /// turn and call 3 returns. Keys with no matching suggestion are skipped without stopping
        /// the chain.
        /// </summary>
        internal void FillFrom(int i)
        {
            if (i >= keys.Count)
                return;
            // If several suggestions share a key, the first one wins.
            ChainSuggestion suggestion = owner._libSuggestions.FirstOrDefault(x => x.Key == keys[i]);
            if (suggestion != null)
                owner.PopulateRail(suggestion);
            owner.Dispatcher.BeginInvoke(new Action(() => FillFrom(i + 1)), DispatcherPriority.Background);
        }

        internal void Start() => FillFrom(0);
    }

    // ── Delete whatever is ticked, across the first lane, the stage and the library ──
    private async void DeleteTickedBlocks()
    {
        var sel = new ano { lzq = this };
        // Only blocks with a positive Id are gathered: from every first-lane chain's filtered
        // blocks, from the stage when SecondHost holds a ChainVM, and from the library.
        sel.firstSel = _chains.SelectMany(c => c.FilteredBlocks).Where(b => b.IsSelected && b.Source.Id > 0L).ToList();
        sel.stageSel = SecondHost.Content is ChainVM stage
            ? stage.FilteredBlocks.Where(b => b.IsSelected && b.Source.Id > 0L).ToList()
            : new List<BlockVM>();
        sel.libSel = LibTicked();
        sel.libOnly = sel.libSel.Count > 0 && sel.firstSel.Count == 0 && sel.stageSel.Count == 0;
        List<BlockVM> all = sel.firstSel.Concat(sel.stageSel).Concat(sel.libSel).ToList();
        // Blocks with a positive ExpandedFrom are unticked and left out of the delete.
        List<BlockVM> shownUnder = all.Where(b => b.ExpandedFrom > 0L).ToList();
        if (shownUnder.Count > 0)
        {
            // The flag stays set while ticks are cleared and is reset in finally, even if a setter
            // throws.
            _musicTickMuted = true;
            try
            {
                foreach (BlockVM b in shownUnder)
                    b.IsSelected = false;
            }
            finally
            {
                _musicTickMuted = false;
            }
            all = all.Except(shownUnder).ToList();
            sel.firstSel = sel.firstSel.Except(shownUnder).ToList();
            sel.stageSel = sel.stageSel.Except(shownUnder).ToList();
            UpdateSelectionBar();
            // When only such blocks were ticked, they go to TakeLaidSongsOff and nothing else is
            // deleted.
            if (all.Count == 0)
            {
                TakeLaidSongsOff(shownUnder);
                return;
            }
            Log.Write($"[delete] {shownUnder.Count} song(s) shown under their list left alone — ticked with {all.Count} other block(s)");
            Status.Text = $"» {shownUnder.Count} song{(shownUnder.Count == 1 ? "" : "s")} shown under {(shownUnder.Select(b => b.ExpandedFrom).Distinct().Count() == 1 ? "its chain" : "their chains")} stay{(shownUnder.Count == 1 ? "s" : "")} on it — ✕ them on their own to take them off.";
        }
        // Ids are made distinct because the same block can be ticked in more than one place.
        sel.ids = all.Select(b => b.Source.Id).Distinct().ToList();
        long musicChain = _store.GetOrCreateChainByTitle(MusicListsChain);
        // This is true only when ticks come from exactly one of the stage or the first lane and
        // that place shows the music lists chain.
        bool inMusicLists = (sel.stageSel.Count > 0 && sel.firstSel.Count == 0 && _secondChainId == musicChain)
            || (sel.firstSel.Count > 0 && sel.stageSel.Count == 0 && _chains.FirstOrDefault(c => c.IsActive)?.ChainId == musicChain);
        // When every ticked block is a playlist there, they go to DeleteMusicLists, and ticks are
        // cleared only if it returns true.
        if (sel.ids.Count > 0 && !sel.libOnly && inMusicLists && all.All(b => b.Source.Proc == PlaylistProc))
        {
            if (DeleteMusicLists(all.Select(b => b.Source).ToList(), true))
                ClearTicksQuietly();
            return;
        }
        if (sel.ids.Count == 0)
        {
            System.Windows.MessageBox.Show(this, "Nothing Selected — tick the blocks you want to delete first.", "Nothing Selected", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        sel.machineryIds = all.Where(b => Block.IsMachinery(b.Source.Proc)).Select(b => b.Source.Id).ToList();
        sel.contentIds = sel.ids.Except(sel.machineryIds).ToList();
        ChainVM active = _chains.FirstOrDefault(c => c.IsActive);
        // Stage-only ticks use the second chain and first-lane-only ticks use the active chain (0
        // if none); mixed ticks give 0. For example, two stage ticks and none in the first lane
        // give _secondChainId.
        sel.ctxId = sel.stageSel.Count > 0 && sel.firstSel.Count == 0 ? _secondChainId
            : sel.firstSel.Count > 0 && sel.stageSel.Count == 0 ? active?.ChainId ?? 0L
            : 0L;
        if (sel.ctxId <= 0L)
            sel.ctxName = "";
        else if (sel.ctxId == _secondChainId && sel.stageSel.Count > 0)
            sel.ctxName = ChainDisplayName(_store.GetChain(sel.ctxId)?.Title ?? "");
        else
            sel.ctxName = active?.Name ?? "";
        List<ChainSuggestion> suggestions = sel.libSel.Select(SugOf).Where(x => x != null).Distinct().ToList();
        if (sel.libOnly && suggestions.Count > 0)
            sel.ctxName = suggestions.Count == 1 ? suggestions[0].Name : "these suggestions";
        // Removal from a chain is offered when there is a context chain, or when only library
        // blocks are ticked and at least one maps to a suggestion.
        sel.canRemoveFromChain = sel.ctxId > 0L || (sel.libOnly && suggestions.Count > 0);
        // If only factory blocks are ticked and there is no chain to remove them from, the method
        // stops with a status message.
        if (sel.contentIds.Count == 0 && !sel.canRemoveFromChain)
        {
            Status.Text = "Factory blocks can't be deleted from memory — open their chain to remove them.";
            return;
        }
        // Disk targets come only from non-factory blocks, are filtered by sel.lzr, and are
        // de-duplicated ignoring case.
        sel.diskFiles = all.Where(b => !Block.IsMachinery(b.Source.Proc))
            .Select(b => b.Source.Target)
            .Where(sel.lzr)
            .Select(t => t)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        sel.scope = DeleteBlocksDialog.Ask(this, sel.ids.Count, sel.ctxName.Length > 0 ? sel.ctxName : "this chain",
            sel.canRemoveFromChain, sel.machineryIds.Count, sel.diskFiles.Count, Pro.IsActive(_store));
        if (sel.scope == DeleteScope.None)
            return;
        sel.alsoDisk = DeleteBlocksDialog.LastAlsoFromDisk;
        // Under a memory-only scope with no chain removal, factory blocks are kept out of the
        // animation.
        List<BlockVM> going = sel.scope == DeleteScope.Memory && !sel.canRemoveFromChain
            ? all.Where(b => !Block.IsMachinery(b.Source.Proc)).ToList()
            : all;
        HideHover();
        // The animation is awaited before the lane reflows.
        await Disintegrate.RunAsync(FxLayer, TilesFor(going));
        AnimateActiveReflow(sel.lzs);
    }

    // ── Dev: search for some words, wait for the chain tile, draw the first tiles off screen ──
    private async Task DevChainshot(string words)
    {
        string before = RecallBox.Text;
        // A leading "keep " is removed and leaves the searched words in the box afterwards.
        bool keep = words.StartsWith("keep ", StringComparison.OrdinalIgnoreCase);
        if (keep)
            words = words.Substring(5).Trim();
        try
        {
            try
            {
                var shot = new qn();
                // Words shorter than two characters are refused; the finally block still restores
                // the box.
                if (words.Length < 2)
                {
                    Log.Write("[dev] chainshot: which words?");
                    return;
                }
                RecallBox.Text = words;
                // The loop polls up to 40 times at 150 ms each, about 6 seconds, and if the search
                // never matches it simply moves on.
                for (int tries = 0; tries < 40; tries++)
                {
                    if (string.Equals(_transientSearch?.Trim(), words, StringComparison.OrdinalIgnoreCase)
                        && ActiveLane()?.Blocks.Any(b => b.IsChainHit) == true)
                        break;
                    await Task.Delay(150);
                }
                await Task.Delay(ListOpenCap);
                var blocks = ActiveLane()?.FilteredBlocks;
                int last = blocks?.FindLastIndex(b => b.IsChainHit) ?? -1;
                if (blocks == null || last < 0)
                {
                    Log.Write("[dev] chainshot: \"" + words + "\" shows no chain tile");
                    return;
                }
                // Takes tiles up to one past the last chain hit, capped at NudgeWindowMin; a last
                // hit at index 4 gives six tiles before the cap is applied.
                shot.part = blocks.Take(Math.Min(blocks.Count, last + 2)).Take(NudgeWindowMin).ToList();
                shot.probe = "";
                string file = DrawTilesOffScreen(shot.part, "chainshot.png", shot.jvy);
                // Each tile is logged with » when its coin is visible, ⛓ for a chain hit, ◇ for a
                // portal, a shortened title and its lane z.
                Log.Write("[dev] chainshot → " + file + ": " + string.Join(" ", shot.part.Select(b =>
                    (b.ExpandCoinVis == Visibility.Visible ? "»" : "")
                    + (b.IsChainHit ? "[⛓" : b.IsPortal ? "[◇" : "[")
                    + Trunc(b.Source.Title, LibMaxSuggestions)
                    + $"·z{b.LaneZ}]")));
                Log.Write("[dev] chainshot · off-screen coins: " + shot.probe);
                Log.Write("[dev] chainshot · on the panel's lane: " + CoinProbe(this, shot.part));
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown.
                Log.Write("dev:chainshot: " + ex.Message);
            }
        }
        finally
        {
            // Without "keep", the search box gets back the text it held before, or empty if that
            // was null.
            if (!keep)
            {
                RecallBox.Text = before ?? "";
                Log.Write("[dev] chainshot: the search box put back");
            }
            else
            {
                Log.Write($"[dev] chainshot: \"{words}\" left in the search box (it held \"{before}\")");
            }
        }
    }
}
