using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Recall;

// SEND TO card (MainWindow.30.xaml.cs): its state and its actions.
public partial class MainWindow
{
    private FrameworkElement? _sendToAnchor;
    private bool _sendToInside;
    private DispatcherTimer? _sendToLeave;
    private int _sendToGen;
    private object? _sendToHushed;
    private object? _sendToHushedTip;
    private (RectangleGeometry, TranslateTransform, Size)? _sendToSlide;

    /// <summary>The hand over the card keeps it open; leaving it starts the close delay.</summary>
    private void Hand_MouseEnter(object sender, MouseEventArgs e) { _sendToInside = true; _sendToLeave?.Stop(); }
    private void Hand_MouseLeave(object sender, MouseEventArgs e) { _sendToInside = false; ScheduleSendToClose(); }

    /// <summary>The window hidden or slid away takes the card with it.</summary>
    private void SendTo_AppStateChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!IsVisible) CloseSendTo(true);
    }

    private List<Block> TickedSources() => TickedBlocksAllRails().Select(v => v.Source).Where(b => b.Id > 0).ToList();

    /// <summary>Ticked music lists (playlist blocks of the music kind).</summary>
    private List<Block> TickedLists() =>
        TickedSources().Where(b => b.Proc == PlaylistProc && PlaylistKind(b.Id) == "music").ToList();

    /// <summary>Ticked songs: playable files and YouTube tracks.</summary>
    private List<Block> TickedSongs() =>
        TickedSources().Where(b => b.Proc != PlaylistProc && (IsYouTubeTrack(b) || IsPlayableSong(b))).ToList();

    /// <summary>Every track of the given lists, each once, in list order.</summary>
    private List<Block> TracksOfLists(List<Block> lists) =>
        lists.SelectMany(l => ReadPlaylist(l).Item1).GroupBy(t => t.Id).Select(g => g.First()).ToList();

    private void AddTickedListsToCurrent()
    {
        var tracks = TracksOfLists(TickedLists());
        if (tracks.Count == 0) { Status.Text = "🎵 Those lists hold no playable tracks."; return; }
        AddSongsToPlayer(tracks, "from lists");
    }

    private void AddTickedSongsToCurrent()
    {
        var songs = TickedSongs();
        if (songs.Count == 0) { Status.Text = "🎵 Tick some songs first."; return; }
        AddSongsToPlayer(songs, "ticked");
    }

    /// <summary>Another ZalveMex user: the ticked blocks go as a parcel (Pro; the parcel path checks it).</summary>
    private void SendToLoreFriend() => SendParcel_Click(this, new RoutedEventArgs());

    private void EngageExternalAi() => ShowEngageCard(TickedSources(), false);

    private void AskGeminiAboutTicked() => ShowGeminiCard(TickedSources(), free: false);
    private void AskFreeAiAboutTicked() => ShowGeminiCard(TickedSources(), free: true);

    private void SendTickedAsMail() => Email_Click(this, new RoutedEventArgs());

    /// <summary>Move: the ticked blocks go into the chain picked — out of this one.</summary>
    private void PickTarget() => MoveTickedCore(copy: false);
    /// <summary>Move Copy: into the chain picked — they stay here too.</summary>
    private void PickCopyTarget() => MoveTickedCore(copy: true);

    // dev:selecttest reads the Select all / Clear chip on the 2nd.
    private IEnumerable<Button> SelectChips() =>
        SecondHost is DependencyObject root ? Descendants<Button>(root).Where(b => b.IsVisible
            && b.Content is string s && (s.Contains("Select all", StringComparison.OrdinalIgnoreCase) || s.Contains("Clear", StringComparison.OrdinalIgnoreCase)))
        : Enumerable.Empty<Button>();

    private string Chips()
    {
        var shown = SelectChips().Select(b => (string)b.Content).ToList();
        return shown.Count == 0 ? "(no chip)" : string.Join(" | ", shown);
    }

    private Button? ChipButton() => SelectChips().FirstOrDefault();

    private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var c = VisualTreeHelper.GetChild(root, i);
            if (c is T t) yield return t;
            foreach (var d in Descendants<T>(c)) yield return d;
        }
    }
}
