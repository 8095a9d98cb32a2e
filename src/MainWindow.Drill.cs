using System.Collections.Generic;
using System.Linq;

namespace Recall;

public partial class MainWindow
{
    /// <summary>A chain tile opened in place on its lane: its members follow it, marked as
    /// expanded from the chain (a negative key, so they never mix with a list's songs).</summary>
    internal static class ChainDrill
    {
        public static long Key(long chainId) => -chainId;
        public static bool MapsTo(long chainId, BlockVM b) => chainId > 0 && b.ExpandedFrom == Key(chainId);
    }

    /// <summary>Opens a chain tile's members right after it on its lane, or folds them away again.</summary>
    private bool ToggleChainOpen(BlockVM tile)
    {
        var lane = _chains.FirstOrDefault(c => c.Blocks.Contains(tile)) ?? ActiveLane();
        long chainId = tile.ChainHitId;
        if (lane == null || chainId <= 0) return false;
        long key = ChainDrill.Key(chainId);
        if (tile.ListOpen)
        {
            lane.Blocks.RemoveAll(b => b.ExpandedFrom == key);
            tile.ListOpen = false;
            return true;
        }
        var have = lane.Blocks.Select(b => b.Source.Id).ToHashSet();
        var rows = _store.GetBlocks(chainId)
            .Where(b => b.Proc != Block.PortalProc && have.Add(b.Id))
            .Select(b => new BlockVM(b) { ExpandedFrom = key, OnSecondStage = tile.OnSecondStage })
            .ToList();
        int at = lane.Blocks.IndexOf(tile);
        if (at < 0) return false;
        lane.Blocks.InsertRange(at + 1, rows);
        tile.ListOpen = true;
        return true;
    }

    /// <summary>Opens a music list tile's songs in place (remembered per chain), or folds them.</summary>
    private bool ToggleListOpen(BlockVM tile)
    {
        var lane = _chains.FirstOrDefault(c => c.Blocks.Contains(tile)) ?? ActiveLane();
        if (lane == null || !tile.IsPlaylist) return false;
        var key = (lane.ChainId, tile.Source.Id);
        if (tile.ListOpen)
        {
            FoldList(lane, tile);
            _openLists.Remove(key);
            return true;
        }
        var pl = _store.GetBlock(tile.Source.Id);
        if (pl == null || LayOpenList(lane, tile, pl, out _) == 0) return false;
        _openLists.Add(key);
        return true;
    }
}
