using System.Windows;
using System.Windows.Controls.Primitives;

namespace Recall;

public partial class MainWindow
{
    /// <summary>
    /// Stage verification for the chain-tile tap: answer a search that shows a tile
    /// on the active chain, open that view and fold it in the same sitting, and say
    /// what the active chain holds before, during and after.
    ///   /dev-chaintile desk wifi
    /// On its own lane the fold must be byte-identical to before the open; rebuilt
    /// in the other place, its single entry must follow the view in rather than
    /// stand behind it.
    /// </summary>
    private async void DevChainTile(string words)
    {
        // A leading "shot " hands the rest of the words to DevChainshot; the five characters
        // sliced off are "shot " itself.
        if (words.StartsWith("shot ", StringComparison.OrdinalIgnoreCase))
        { await DevChainshot(words[5..].Trim()); return; }
        // Kept before anything changes so the finally block can restore it, even after an early
        // return or an exception.
        var saved = RecallBox.Text;
        try
        {
            if (words.Length < 2) { Log.Write("[dev] chaintile: which words?"); return; }
            RecallBox.Text = words;
            // Polls for at most 40 × 150 ms = 6 s, until the search has settled on these words and
            // a chain tile is on the lane.
            for (int i = 0; i < 40; i++)
            {
                await Task.Delay(150);
                if (string.Equals(_transientSearch?.Trim(), words, StringComparison.OrdinalIgnoreCase)
                    && ActiveLane()?.Blocks.Any(b => b.IsChainHit) == true) break;
            }
            var lane = ActiveLane();
            var tile = lane?.Blocks.FirstOrDefault(b => b.IsChainHit);
            if (lane == null || tile == null)
            { Log.Write($"[dev] chaintile: \"{words}\" shows no chain tile"); return; }
            // The ids before the open; both folds are measured against this list.
            var before = lane.Blocks.Select(b => b.Source.Id).ToList();
            // Portal entries are not counted as members, so the count can differ from what follows
            // the opened tile.
            int members = _store.GetBlocks(tile.ChainHitId).Count(b => b.Proc != "__portal__");
            ToggleChainOpen(tile);
            // Read straight after the open, with no delay, so the count reflects the synchronous
            // toggle only.
            int fold = lane.Blocks.Count(b => ChainDrill.MapsTo(tile.ChainHitId, b));
            Log.Write($"[dev] chaintile · opened \"{tile.ChainHitName}\": {fold} follow it, " +
                      $"the chain holds {members} · lane {before.Count} → {lane.Blocks.Count}");
            ToggleChainOpen(tile);
            bool sameOrder = lane.Blocks.Select(b => b.Source.Id).SequenceEqual(before);
            Log.Write($"[dev] chaintile · folded on its own lane: the same order as before it opened: {sameOrder}");
            // The other place: the rebuild must fold the chain's single entry in too.
            ToggleChainOpen(tile);
            Reload();
            await Task.Delay(3000);
            var lane2 = ActiveLane();
            var tile2 = lane2?.Blocks.FirstOrDefault(b => b.IsChainHit);
            // -1 marks that no chain tile survived the rebuild, as distinct from zero tiles
            // following it.
            int fold2 = tile2 == null ? -1 : lane2!.Blocks.Count(b => ChainDrill.MapsTo(tile.ChainHitId, b));
            Log.Write($"[dev] chaintile · after a rebuild: open={tile2?.ListOpen} · {fold2} follow it");
            if (tile2 != null && tile2.ListOpen) ToggleChainOpen(tile2);
            var after = lane2?.Blocks.Select(b => b.Source.Id).ToList() ?? new();
            // Index of the first differing position within the shorter list, or -1; a pure length
            // difference still leaves -1.
            int bad = Enumerable.Range(0, Math.Min(before.Count, after.Count)).FirstOrDefault(i => before[i] != after[i], -1);
            Log.Write($"[dev] chaintile · folded after the rebuild: lane {after.Count} tiles, the same order as the first lane: {after.SequenceEqual(before)}"
                + (bad >= 0 ? $" — first apart at #{bad}: before {string.Join(" ", before.Skip(bad).Take(6))} · now {string.Join(" ", after.Skip(bad).Take(6))}" : ""));
        }
        catch (Exception ex) { Log.Write($"dev:chaintile: {ex.Message}"); }
        finally { RecallBox.Text = saved ?? ""; Log.Write("[dev] chaintile: the search box put back"); }
    }
}
