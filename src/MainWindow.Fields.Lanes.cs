using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Recall;

// MainWindow fields and constants: the capture menu, Memory Day
// calendar and day strip, ALERT lamp, peek rail, pick mode, librarian, music face and video,
// second lane, send/parcel, Pro preview.
public partial class MainWindow
{
    // ── sizes, caps and setting keys ─────────────────────────────
    const double LaneArrowGap = 12;             // px between a lane arrow and its chip (12 s: the search film)
    const double LaneArrowSz = 26;              // a lane arrow's width
    const double CalGridW = 280;                // the calendar's 7 columns of 40 px
    const double CalGridH = 240;                // 6 rows of 40 px
    const double RemZoomDefault = 1.5;          // the GUI's default rem zoom
    const double ScoutFloor = 0.35;             // the weight left to a hit with no proof; dimmed opacity
    const double RailLineChipH = 42;            // a rail line chip, round at radius 21
    const double FavWidth = 360;
    const int HandoffBlockChars = 4000;         // one block's text handed to an outside AI
    const int HandoffTotalChars = 60000;        // all blocks' text in one hand-off
    const int ListOpenCap = 200;                // rows an opened list lays at once
    const int PreviewCacheCap = 2000;           // preview drawings kept on disk
    const int LibMaxRows = 4000;                // blocks the Librarian reads per run
    const float LibSimThreshold = 0.55f;        // a block joins a group at this similarity
    const float LibLookAlike = 0.9f;            // two pictures this alike are the same kind
    const float LibChipP = 0.2f;                // a label below this probability gets no chip
    const float LibScale = 100f;                // CLIP's logit scale
    const long AgentMaxBytes = 200L << 20;      // files one agent call may add
    const long ShareFileCap = 200L << 20;       // files larger than this aren't counted in a parcel's size
    const string LibCacheKey = "librarian:suggestions";
    const string LibLastKey = "librarian:lastRun";
    const string LibNoKey = "librarian:dismissed";
    const string LibTeachKey = "librarian:lessons";
    const string LibTeachRecentKey = "librarian:lessonsRecent";
    const string BatchesKey = "agent:batches";
    const string CantDrawKey = "preview:cantDraw";
    const string GrabFacesDoneKey = "grab:facesDone";
    const string MoveHintKey = "movehint:moves";
    const string ParcelRecipientsKey = "parcel:recipients";
    const string PhoneOutboxKey = "phone:outbox";
    const string ChatDayProc = "$chatday";
    const string LearnProc = "$learn";
    const string ShReceipts = "Receipts";
    const string PhoneHow = "from the phone";
    const string StreamHost = "stream.zalvemex.local";
    const string FilmFile = "choose-what-zalvemex-remembers.mp4";
    const string TrailRestoreLabel = "↩ Working History";
    const string PickIdleWords = "Hold Ctrl and click what the tour should show";
    const string PickArmedWords = "Click it now — it becomes a line of your tour";

    // ── ALERT lamp ───────────────────────────────────────────────
    Grid? _alertSlot;
    Border? _alertRed, _alertDot;
    TextBlock? _alertGlyph, _alertDotText;
    Ellipse? _alertPulse;
    bool _alertIsHot;
    DispatcherTimer? _alertCool;
    Popup? _alertPop, _alertCallout;
    DateTime _alertCalloutUtc, _alertPopClosedUtc;

    // ── capture menu and gutter ──────────────────────────────────
    readonly List<FrameworkElement> _captureTiles = new();
    bool _captureMenuOverBtn, _captureMenuOverCard, _gutterStop, _autoCapture;
    long _reminderSavedNoteId;
    string? _reminderShotPath;
    Popup? _quickRemindPop;

    // ── Memory Day calendar and the day strip ────────────────────
    DateTime _calMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    DateTime? _calDay;
    Dictionary<DateTime, long> _calChains = new();
    Dictionary<long, int> _calCounts = new();
    Border? _calHost, _calPuck, _calRing;
    Popup? _calPopup;
    Canvas? _calGrid;
    TextBlock? _calEyebrowNote, _calFoot, _calMonthText, _calYearText, _calSub;
    Button? _calPrev, _calNext;
    bool _calForTrail, _calHooked;
    int _calWheel, _calLoadGen;
    Dictionary<DateTime, long>? _dayChains;
    DateTime _dayMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    DateTime _dayCursor = DateTime.Today;
    FrameworkElement? _hoverPanel;

    // ── first-run demo chains, catalog pill, export, favourite nudge ─
    static DemoChain[]? _demoChains;
    bool _catalogOn;
    DispatcherTimer? _catalogTimer;
    CancellationTokenSource? _exportCts;
    DispatcherTimer? _favNudgeTimer;
    FrameworkElement? _invite;

    // ── peek rail and chain-hit glow ─────────────────────────────
    long _peekChain, _peekBlock;
    ChainVM? _peekLane;
    List<BlockVM>? _peekTiles;
    BlockVM? _peekSrc, _peekDst;
    FrameworkElement? _peekBox, _peekSrcTile, _peekDstTile;
    ScrollViewer? _peekSrcScroll;
    ItemsControl? _peekRailItems;
    string _peekQuery = "";
    bool _peekFoldedTrail;
    FrameworkElement? _litChainHit;
    Effect? _litChainHitOldEffect;
    long _litRunChain;
    readonly List<(FrameworkElement, Effect?)> _litRuns = new();
    DateTime _pickSlotTry;

    // ── lanes, help, Gemini card, learn editor and pick mode ─────
    LanePair? _activeLane, _stageLane;
    bool _helpOpen;
    Grid? _geminiCard;
    Popup? _sendToPop;
    (string, string, long)? _learnDraft;
    Border? _learnEditor;
    bool _picking, _pickIsArmed, _pickWired, _pickFromHelp;
    int _pickAdded;
    Canvas? _pickLayer;
    Rectangle? _pickRing;
    Border? _pickTag, _pickBar;
    TextBlock? _pickTagText, _pickArmed, _pickBarCount;
    Ellipse? _pickDot;
    FrameworkElement? _pickHot;
    readonly Dictionary<FrameworkElement, LearnTarget> _pickMap = new();
    DateTime _pickMapAt, _pickMoveAt;
    Vector _pickDockAt;

    // ── move hint ────────────────────────────────────────────────
    Popup? _moveHint;
    DateTime _moveHintAt;
    TranslateTransform? _moveHintDemo;
    DispatcherTimer? _moveHintTimer;
    bool _moveHintWired;
    Point _moveHintPress;
    readonly List<DateTime> _grabPans = new();

    // ── Librarian: suggestions, rails, picture feed, lessons ─────
    List<ChainSuggestion> _libSuggestions = new();
    bool _libRunning, _libTabWired, _libLiveWorking;
    string? _libStatus, _libLastRailKey;
    int _libStep, _libUnseen;
    DispatcherTimer? _libPulse, _libStartTimer, _libBeaconTimer;
    Border? _libBorn;
    readonly Dictionary<string, (Border card, SolidColorBrush accent, TextBox nameBox)> _libCards = new();
    readonly Dictionary<string, TextBlock> _countLabels = new();
    readonly Dictionary<string, Button> _createButtons = new();
    readonly Dictionary<string, Border> _rowByKey = new();
    readonly Dictionary<string, ObservableCollection<BlockVM>> _railItems = new();
    readonly Dictionary<string, string> _railNames = new();
    readonly Dictionary<string, TextBlock> _railHeads = new();
    readonly Dictionary<string, Button> _railPutBacks = new();
    readonly Dictionary<string, Border> _railBorders = new();
    readonly HashSet<string> _railDone = new();
    readonly Dictionary<BlockVM, string> _vmKey = new();
    Button? _pulsingCreate;
    LibrarianFeed? _libFeed;
    (int Classified, int Total, int Seconds, double Sps) _libTotals;
    readonly object _libTeachGate = new();
    List<LibLesson>? _libLessons;
    static HashSet<string>? _libShelfNames;
    readonly Dictionary<long, LibSweep> _libSwept = new();
    readonly Dictionary<long, Task> _libPutBacks = new();
    float[][]? _libLabelVecs;
    readonly Dictionary<string, float[]> _libNameVecs = new();
    ClipService? _clip;
    readonly Dictionary<string, ShelfDrag> _shelfDrags = new();
    readonly ConcurrentDictionary<string, Task<string>> _previewJobs = new();
    bool _twinMerging;

    // ── music face, ticking songs, the music video ───────────────
    Border? _musicBackdrop;
    Ellipse? _musicLabel;
    double _musicArtPx, _musicListBarRoom, _musicVolStrip, _musicQHeadK = 1;
    TextBlock? _musicCountText, _musicArtist, _musicEmpty;
    TextBox? _musicNameBox;
    Button? _musicRepeatBtn, _musicShuffleBtn;
    DockPanel? _musicVolCol;
    bool _musicShuffle, _musicTickMuted;
    readonly Dictionary<long, bool> _musicTickPending = new();
    int _artGen;
    DispatcherTimer? _musicFilerTimer;
    Grid? _mvHost;
    Microsoft.Web.WebView2.Wpf.WebView2? _mvWeb;
    string? _mvCurrentId, _mvPendingId;
    int _mvOfflineTries;
    bool _mvReady;

    // ── the second lane, lists on a lane ─────────────────────────
    long _secondFocusId, _clearedFromId;
    bool _secondPinned, _stageUserCleared, _ensuringStage, _bulkTicking;
    string? _stageSig;
    long _tuckedChainId, _tuckedPlaylistId, _tuckedFocusId;
    string _tuckedName = "";
    readonly HashSet<long> _benchFiltered = new();
    readonly HashSet<(long, long)> _openLists = new();
    readonly Dictionary<(long, long), HashSet<long>> _tuckedLists = new();
    readonly HashSet<long> _openChainTiles = new();
    readonly HashSet<long> _tookFrom = new();
    readonly Dictionary<BlockVM, List<Gathered>> _gathered = new();

    readonly Random _rng = new();

    // ── Pro card preview ─────────────────────────────────────────
    (string, Pro.SubState)? _proPreview;
}

public partial class MainWindow
{
    // The preview writes' gate and count, and the Librarian's beacon and feed state.
    readonly SemaphoreSlim _previewGate = new(2);
    int _previewWrites;
    DateTime _libBeaconAt;
    bool _libFeedLive;
    readonly ConcurrentQueue<LibThought> _libLiveQueue = new();
    bool _mvPendingPlay;
}
