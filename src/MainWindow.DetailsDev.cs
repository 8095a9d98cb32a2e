using System.Windows;
using System.Windows.Controls.Primitives;

namespace Recall;

public partial class MainWindow
{
    /// <summary>
    /// Stage verification for the chain peek: answer a search with a block that has a
    /// home chain, tap its chain icon (the live rail), then tap it again and walk the way back.
    ///   /dev-peek desk wifi
    /// Proves the rail holds that chain's own stored tiles and order, and
    /// that the 2nd chain on the other side is untouched.
    /// </summary>
    private async void DevPeek(string words)
    {
        // Kept so the finally block can restore the search box on every exit path.
        var saved = RecallBox.Text;
        // Captured before the peek so each log line can check that the 2nd chain id never moved.
        long second = _secondChainId;
        try
        {
            if (words.Length < 2) { Log.Write("[dev] peek: which words?"); return; }
            RecallBox.Text = words;
            // Polls for up to 6 s until the search matches these words and PeekableResult yields a block.
            for (int i = 0; i < 40; i++)
            {
                await Task.Delay(150);
                if (string.Equals(_transientSearch?.Trim(), words, StringComparison.OrdinalIgnoreCase)
                    && PeekableResult() != null) break;
            }
            var vm = PeekableResult();
            var lane = ActiveLane();
            if (vm == null || lane == null)
            { Log.Write($"[dev] peek: \"{words}\" shows no result with a home chain"); return; }

            TogglePeek(vm);                                    // show the rail
            await Task.Delay(900);
            // The grow converges on the peeked search: verify what finished, not the first pass.
            lane = ActiveLane() ?? lane;
            // The grow can replace the tile objects; the block is matched again by its Source
            // reference, falling back to the old one.
            vm = lane.Blocks.FirstOrDefault(b => ReferenceEquals(b.Source, vm.Source)) ?? vm;
            RootGrid.UpdateLayout();
            // The animation offsets the line from its settled place, so it is stopped before the
            // geometry is read.
            LinkPeek(false, 0);                                // kill the continuity animation: read the true geometry
            // Layout passes around the delays let each change settle before the next read.
            RootGrid.UpdateLayout();
            await Task.Delay(250);
            RootGrid.UpdateLayout();
            UpdatePeekConnector();                             // repaint the line as one pass over the settled block
            await Task.Delay(120);
            RootGrid.UpdateLayout();
            PeekShot();                                        // capture what is actually on screen

            // Where the line is actually drawn: the drawn width decides the sweep and
            // takes the line off the seeded width, so this is read from the canvas.
            var cbx = NamedIn(ActiveHost, "subChainBox");
            if (cbx != null
                && FindDown<System.Windows.Shapes.Line>(cbx) is { } ln)
                Log.Write($"[dev] peek · the drawn line: X1 {ln.X1:0} → X2 {ln.X2:0}, Y {ln.Y1:0}→{ln.Y2:0} · " +
                          $"visible {ln.IsVisible} · size {ln.ActualWidth:0}×{ln.ActualHeight:0} · stroke {ln.Stroke} · " +
                          $"at {ln.TranslatePoint(new Point(0, 0), cbx)}");

            // The rail only counts as up when it is visible and showing this block's own home
            // chain.
            bool railUp = lane.SubChainVis == Visibility.Visible && lane.SubChainPeekId == vm.HomeChainId;
            Log.Write($"[dev] peek · \"{Trunc(vm.Source.Title, 40)}\" → rail open on chain {lane.SubChainPeekId} (home {vm.HomeChainId}): {railUp} · " +
                      $"tiles {lane.SubChainBlocks.Count} (chain holds {_store.GetChainOrder(vm.HomeChainId).Count})" +
                      $" · block ringed {vm.IsStageTwin} · twin ringed {_peekDst?.IsStageTwin ?? false} · " +
                      $"line {lane.ConnectorX:0} → {lane.ConnectorX2:0} (under it: {Math.Abs(lane.ConnectorX - lane.ConnectorX2) < 6})" +
                      $" · rail drawn {(cbx?.IsVisible ?? false)} {cbx?.ActualWidth:0}×{cbx?.ActualHeight:0} · " +
                      $"history folded {_trailFolded} (by the rail {_peekFoldedTrail}) · " +
                      $"the 2nd unchanged: {_secondChainId == second}");

            Reload();                                          // entering the chain must not disturb standing
            // The long wait lets the asynchronous assessment finish first, so the reads after it
            // see whatever that pass left.
            await Task.Delay(12000);                           // let the Gemini assessment populate the IDEA row (it used to clobber it)
            RootGrid.UpdateLayout();
            LinkPeek(false, 0);
            RootGrid.UpdateLayout();
            await Task.Delay(250);
            RootGrid.UpdateLayout();
            UpdatePeekConnector();

            // Read the peeked search in place after the rebuild: it must still be on its
            // own chain's rail. PER-HOST: a synthetic per-block tap targets the lane the
            // block is on and never sees the home chain.
            var lane2 = ActiveLane();
            // Matched by reference to the same Source; null when the rebuild no longer shows that
            // block, which skips the close below.
            var vm2 = lane2?.Blocks.FirstOrDefault(b => ReferenceEquals(b.Source, vm.Source));
            Log.Write($"[dev] peek · after a rebuild of the same search: open {lane2?.SubChainPeekId == vm.HomeChainId && lane2?.SubChainVis == Visibility.Visible} · " +
                      $"block ringed {vm2?.IsStageTwin} · line {lane2?.ConnectorX:0} → {lane2?.ConnectorX2:0}");

            // The pill returns to an IDEA that was folded when the rail opened: the rail
            // is the fixed point during the peek, so folding the trail inside it while a
            // rail sits on another chain left the setting lost.
            var pill = new RoutedEventArgs(ButtonBase.ClickEvent);
            // The pill label before the first click, logged with whether the rail had folded the
            // history.
            string hist = TrailPillLabel();
            bool foldedOut = _peekFoldedTrail && _trailFolded;
            TrailFold.RaiseEvent(pill);                        // IDEA folded into its history pill
            await Task.Delay(SeamDwellMs);
            // Read after the dwell: the first click should bring the history back while leaving
            // the rail open.
            bool back = !_trailFolded, railLeft = lane2?.SubChainVis == Visibility.Visible;
            string idea = TrailPillLabel();
            // A second click on the same pill; the log then checks whether it opened the Help
            // Center.
            TrailFold.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));   // and out again
            await Task.Delay(SeamDwellMs);
            Log.Write($"[dev] peek · the pill: \"{hist}\" (history folded by the rail {foldedOut}) → its click: " +
                      $"history back {back}, rail still out {railLeft} · then \"{idea}\" → its click: " +
                      $"Help Center up {_helpOpen}, pill \"{TrailPillLabel()}\"");

            // Closing via the rebuilt block so the final checks cover the state after the rebuild.
            if (vm2 != null) TogglePeek(vm2);                 // close it again — the IDEA row holds what the measure wanted
            await Task.Delay(SeamDwellMs);
            Log.Write($"[dev] peek · clicked again: folded {lane2?.SubChainVis != Visibility.Visible} · rings off {vm2?.IsStageTwin == false && _peekDst == null} · " +
                      $"state cleared {_peekChain == 0} · history back {!_trailFolded} · Help Center gone {!_helpOpen} · " +
                      $"pill \"{TrailPillLabel()}\" · the 2nd unchanged: {_secondChainId == second}");
        }
        catch (Exception ex) { Log.Write($"dev:peek: {ex.Message}"); }
        finally { RecallBox.Text = saved ?? ""; Log.Write("[dev] peek: the search box put back"); }
    }
}

public partial class MainWindow
{
    /// <summary>The first search result on the active lane that has a home chain to peek at.</summary>
    private BlockVM? PeekableResult()
        => ActiveLane()?.Blocks.FirstOrDefault(b => !b.IsStructural && b.HomeChainId > 0 && !string.IsNullOrEmpty(b.HomeChainTitle));

    /// <summary>What the trail's fold pill reads now.</summary>
    private string TrailPillLabel()
        => TrailFold.Content as string ?? (TrailFold.Content as System.Windows.Controls.TextBlock)?.Text ?? TrailFold.Content?.ToString() ?? "";
}
