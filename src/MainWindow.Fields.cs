using System.Windows;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Recall;

// The window's core state: the vault, the open chains and the trail of visited chains, and the
// long-lived helpers the constructor creates.
public partial class MainWindow
{
    private readonly Store _store;
    private readonly ObservableCollection<ChainVM> _chains = new();
    private readonly List<Hist> _history = new();
    private EmbeddingService _embed = null!;
    private CaptureEngine _capture = null!;
    private CaptureServer? _captureServer;
    private PullTab? _pullTab;
    private MixState? _mix;
    private ScoutRun? _scout;
    private DailyFeed? _feed;

    // The stage show (MainWindow.xaml.Stage.cs and MainWindow_patched.cs).
    private int _showGen;
    private bool _showRunning;
    private Canvas? _showArrow;
    private FrameworkElement? _showArrowSrc;
    private bool _arrowWatchHooked;
    private FrameworkElement? _showText;
    private BlockVM? _twinSrc, _twinDst;
    private double _stageHeightLock;
    private DateTime _cfxRestPreviewBlade = DateTime.MinValue;

    // The recently-viewed trail's unticked kinds (setting "trail:off").
    private HashSet<string> _trailOff = new();
    private bool _trailKindsBuilt;

    // The chain the slide-out pointer is aimed at.
    private long _pointedChainId;
    private bool _pointerSticky;

    // The chain that shows the busy spinner.
    private bool _chainBusy;
    private long _busyChainId;
    private string _chainBusyMsg = "";

    // The call-sign inbox.
    private DispatcherTimer _inboxTimer = null!;
    private bool _inboxBusy;
    private readonly Dictionary<string, DateTime> _inboxHold = new();
    private bool _callSignReady;

    // AI consent: the stance and kept-chain settings, the hour grants and the one-card-at-a-time gate.
    private const string AiModeKey = "ai:mode";
    private const string AiPrivateKey = "ai:private";
    private const string AiOffMsg = "The user has turned AI reads OFF in ZalveMex.";
    private const string AiPrivateMsg = "The user keeps this chain from AIs (🔒 private in ZalveMex).";
    private readonly Dictionary<string, DateTime> _aiGrantUntil = new();
    private readonly SemaphoreSlim _aiAskGate = new(1, 1);

    private bool _libShowOnFirstRead;
    private static string? _vlcPath;
    private bool _filming;

    // The help films are rendered at 1080p; the shipped folder-picking film runs 48 s.
    private const int FilmW = 1920, FilmH = 1080;
    private const double FilmSecs = 48;

    // The Librarian's shelves: each is the title of the chain its pictures are filed to.
    private const string ShDogs = "Dogs", ShCats = "Cats", ShAnimals = "Animals", ShPeople = "People",
        ShKids = "Kids", ShParty = "Party", ShFood = "Food", ShCars = "Cars", ShTravel = "Travel",
        ShScenery = "Scenery", ShGarden = "Garden", ShHome = "Home", ShBooks = "Books", ShArt = "Art",
        ShSports = "Sports", ShPapers = "Papers", ShNotes = "Notes";
}
