namespace Recall;

// Lists laid out on a lane (GroupLaneByLists in MainWindow.xaml.Lane.cs): each list tile is followed
// by its songs, in the list's order; a song that is also in a later list marks where that list
// branches off.
public partial class MainWindow
{
    private ListComposer Composer => _composer ??= new ListComposer(this);
    private ListComposer? _composer;

    private sealed class ListComposer(MainWindow w)
    {
        /// <summary>The chain whose audio a list is: the list's own chain (0 when it has none).</summary>
        public long FindAudioChain(long listId) => w._store.GetBlock(listId) is { } pl ? w.ChainOfList(pl) : 0;

        /// <summary>The songs where the chain's lists meet: in two or more of the lists whose audio is
        /// <paramref name="chainId"/>. With <paramref name="endsOnly"/> only a list's last song counts.</summary>
        public HashSet<long> AudioChainBranchesAt(long chainId, bool endsOnly)
        {
            var seen = new Dictionary<long, int>();
            foreach (var pl in w._store.GetBlocks(chainId).Where(b => b.Proc == PlaylistProc && FindAudioChain(b.Id) == chainId))
            {
                var ids = w.PlaylistTrackIds(pl.Id);
                foreach (var id in (endsOnly ? ids.TakeLast(1) : ids).Distinct()) seen[id] = seen.GetValueOrDefault(id) + 1;
            }
            return seen.Where(kv => kv.Value > 1).Select(kv => kv.Key).ToHashSet();
        }
    }

    private bool IsPlaylist(long id) => _store.GetBlock(id)?.Proc == PlaylistProc;

    /// <summary>Where a list goes on past the songs already laid out: its first song not in
    /// <paramref name="have"/>, as text ("" when every song is laid out).</summary>
    private string PlaylistSegTrack(long plId, HashSet<long> have) =>
        PlaylistTrackIds(plId).Where(id => !have.Contains(id)).Select(id => id.ToString()).FirstOrDefault() ?? "";

    /// <summary>The song a list starts with, as text ("" for an empty list).</summary>
    private string PlaylistEntryTrack(long plId) => PlaylistTrackIds(plId).Select(id => id.ToString()).FirstOrDefault() ?? "";

    /// <summary>A list's songs from its start up to (not including) <paramref name="nextId"/>, in its
    /// order, with each one's place in the list.</summary>
    private List<(Block Song, int At)> PlaylistSongsOfAudio(long plId, string nextId, HashSet<long> have)
    {
        var ids = PlaylistTrackIds(plId);
        int stop = long.TryParse(nextId, out var next) && ids.IndexOf(next) is >= 0 and var n ? n : ids.Count;
        return SongsAt(ids, ids.Take(stop).Where(have.Contains));
    }

    /// <summary>A list's songs among <paramref name="have"/>, in the list's order.</summary>
    private List<(Block Song, int At)> PlaylistSongsOf(long plId, HashSet<long> have)
    {
        var ids = PlaylistTrackIds(plId);
        return SongsAt(ids, ids.Where(have.Contains));
    }

    /// <summary>The songs <paramref name="segs"/> names, in that order.</summary>
    private List<(Block Song, int At)> PlaylistSongsOf(long plId, List<long> segs, HashSet<long> have) =>
        SongsAt(PlaylistTrackIds(plId), segs);

    private List<(Block Song, int At)> SongsAt(List<long> order, IEnumerable<long> pick)
    {
        var want = pick.Distinct().ToList();
        var blocks = _store.GetBlocksByIds(want).ToDictionary(b => b.Id);
        return want.Where(blocks.ContainsKey).Select(id => (blocks[id], order.IndexOf(id))).ToList();
    }

    /// <summary>A list tile kept on its own round: it shows alone, its songs are not laid out after it.</summary>
    private static bool IsSelfKeptRound(BlockVM b) => b.SelfTile;

    /// <summary>The song copy just put into <paramref name="run"/> plays from <paramref name="list"/>:
    /// it is marked as laid out from that list, at its place there.</summary>
    private void MarkPlayableCopyOrigin(List<BlockVM> run, int before, Block list, int at)
    {
        // The last song of a list goes in just before the run's last tile; any other is appended.
        int i = at == PlaylistTrackIds(list.Id).Count - 1 ? Math.Max(before - 1, 0) : before;
        if (i < run.Count) run[i].ExpandedFrom = list.Id;
    }

    /// <summary>The songs laid out after a list tile belong to it: each remembers the list it came from.</summary>
    private static void ClaimSlots(BlockVM list, List<BlockVM> run)
    {
        foreach (var t in run)
            if (t.ExpandedFrom == 0 && !ReferenceEquals(t, list)) t.ExpandedFrom = list.Source.Id;
    }
}
