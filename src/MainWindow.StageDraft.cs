using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace Recall;

// Stage, drafts, pickers and the smart-chains menu.
public partial class MainWindow
{
    /// <summary>The id a laid-open tile's expanded tiles carry in ExpandedFrom: a portal's chain as
    /// ChainHitIdBase − chain id, any other tile its own id.</summary>
    private static long LaidKey(BlockVM head) =>
        (head.Source.Target?.StartsWith("chain:") ?? false) && long.TryParse(head.Source.Target[6..], out var inner)
            ? ChainHitIdBase - inner : head.Source.Id;

    /// <summary>CPU milliseconds used so far by each thread of this process.</summary>
    internal static Dictionary<int, double> ThreadTimes()
    {
        var d = new Dictionary<int, double>();
        try
        {
            foreach (ProcessThread t in Process.GetCurrentProcess().Threads)
                try { d[t.Id] = t.TotalProcessorTime.TotalMilliseconds; } catch { }
        }
        catch { }
        return d;
    }

    // ── a draft flattened to the blocks it shows ──

    private static void FlattenTake(long id, StageDraft d, List<long> shown, HashSet<long> seen)
    {
        if (id <= 0 || d.HiddenIds.Contains(id)) return;
        if (seen.Add(id)) shown.Add(id);
    }

    /// <summary>A block, or — for a portal — the blocks of the chain it points at, front first;
    /// a chain already walked is not walked again.</summary>
    private void FlattenWalk(long id, int depth, HashSet<long> chains, StageDraft d, List<long> shown, HashSet<long> seen)
    {
        if (id <= 0 || d.HiddenIds.Contains(id) || seen.Contains(id)) return;
        var b = _store.GetBlock(id);
        if (b == null) return;
        if (depth < 4 && (b.Target?.StartsWith("chain:") ?? false) && long.TryParse(b.Target[6..], out var inner))
        {
            seen.Add(id);
            if (!chains.Add(inner)) return;
            var order = _store.GetChainOrder(inner);
            order.Reverse();
            foreach (var t in order) FlattenWalk(t, depth + 1, chains, d, shown, seen);
            return;
        }
        FlattenTake(id, d, shown, seen);
    }

    /// <summary>An old track that is no block of the chain stays on the list when saving into it.</summary>
    private static bool TrackStaysOnList(long id, List<long> oldOrder, List<long> final) =>
        !oldOrder.Contains(id) && !final.Contains(id);

    /// <summary>A block of the new order that plays on the base's list: a song, not the list itself.</summary>
    private bool TrackFollowsOrder(long id, Block baseList) =>
        id != baseList.Id && _store.GetBlock(id) is { } b && b.Proc != PlaylistProc && (IsPlayableSong(b) || IsYouTubeTrack(b));

    private void UndoSaveIntoBase(long baseId, List<long> oldOrder, Block? listBlock, List<long> oldTracks, string name)
    {
        try
        {
            _store.SetChainOrder(baseId, oldOrder);
            if (listBlock != null && oldTracks.Count > 0) WritePlaylistOrder(_store.GetBlock(listBlock.Id) ?? listBlock, oldTracks);
            Reload(false);
            Status.Text = $"↶ \"{Trunc(name, 40)}\" is back as it was.";
        }
        catch (Exception ex) { Log.Write("[draft] undo save into: " + ex.Message); }
    }

    private void AddStageHistoryRow(long chainId, string why, List<(long Id, string Title, string Why)> rows, HashSet<long> seen)
    {
        if (chainId <= 0 || !seen.Add(chainId)) return;
        var c = _store.GetChain(chainId);
        if (c == null || IsDraftChain(chainId)) return;
        rows.Add((c.Id, c.Title, why));
    }

    // ── the chain picker ──

    private bool FindPickCard(long chainId, out FrameworkElement? card)
    {
        card = _pickCards.FirstOrDefault(c => c.IsVisible && c.Tag is PickRow r && r.Chain.Id == chainId);
        return card != null;
    }

    private void OpenPickerChain(PickRow r, bool open)
    {
        if (FindPickCard(r.Chain.Id, out var card) && card is Border b) PickInto(r, b);
        else { CloseGallery(true); ShowTopicChain(r.Chain.Id, r.Chain.Title); }
    }

    private void LoadDoorAct() => PrimaryLoadChain_Click(PrimaryLoadDoor(), new RoutedEventArgs());

    // ── smart chains menu ──

    private void ToggleFavMenu(bool open)
    {
        bool isOpen = _favPopup is { IsOpen: true };
        if (open == isOpen) return;
        if (isOpen) { CloseFavMenu(); return; }
        if (FavTabEl() is { } tab) ToggleFavorites(tab);
    }

    /// <summary>The smart-chains menu row with that key (rows are tagged "fav:"+key), or null.</summary>
    private Border? FavMenuRow(string key) =>
        (_favPopup?.Child as Border)?.Child is StackPanel rows
            ? rows.Children.OfType<Border>().FirstOrDefault(b => b.Tag as string == "fav:" + key) : null;

    private void ShowReminderChain() => ShowReminders_Click(this, new RoutedEventArgs());
}
