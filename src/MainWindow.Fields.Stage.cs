using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Rectangle = System.Drawing.Rectangle;

namespace Recall;

// MainWindow fields and constants.
public partial class MainWindow
{
    // ── constants ──
    private const int LibMaxSuggestions = 12;
    private const int FileListMax = 200;
    private const int SeamDwellMs = 240;   // also an alpha byte in 59: stays within 0-255
    private const int ShelfSize = 1000;
    private const long ChainHitIdBase = -1_000_000L;
    private const int UpdIdleSeconds = 600;
    private const int HOTKEY_ID = 0x5A11;
    private const float DossierSuggest = 0.55f;
    private const string MusicCurrentKey = "music:current";
    private const string MusicFreshKey = "music:fresh";
    private const string MusicMixKey = "music:mix";
    private const string StageDraftKey = "stage:draft";
    private const string DiskFileProc = "__diskfile__";
    private const string DiskRunCaption = "📁 On your disk";
    private const string WorkSetTitle = "🗂 Yesterday's Work";
    private const string IncomingChainTitle = "📥 Incoming";
    private const string PosterKindMusicArt = "musicart";
    private const string TourChainTitle = "🧭 Tour chain";
    private const string PrivacyPolicyUrl = "https://zalvemex.app/privacy";
    private const double TrailSwSeg = 84;
    private const string WeakGateProc = "__weakgate__";
    private static string InboxDir => App.InboxPath();

    // ── search box and results ──
    private bool _suppressRecall;
    private string? _transientSearch;
    private (string Title, List<Block> Blocks, string Reason)? _related;
    private string? _searchBanner;
    private string? _lastSearchSig;
    private string? _lastSearchQuery;
    private string? _foundQuery;
    private HashSet<long> _foundHitIds = new();
    private List<(Chain, int)> _foundChains = new();
    private long? _hoverChainId;
    private readonly HashSet<long> _searchRailIds = new();
    private List<Block> _lastHeldBack = new();
    private string? _weakExpandedFor;
    private readonly Dictionary<long, int> _lastTier = new();
    private readonly Dictionary<long, (string, string)> _diskTileById = new();
    private readonly Dictionary<long, List<(string, string)>> _lastChainAssist = new();
    private Dictionary<long, float> _lastPic = new();
    private Dictionary<long, string[]> _lastPicSeen = new();
    private Dictionary<long, float> _lastSem = new();
    private readonly Dictionary<string, List<(Block Block, float Score)>> _semCache = new();
    private readonly Queue<string> _semCacheOrder = new();
    private readonly Dictionary<string, List<(Block, float, string[])>> _picCache = new();
    private readonly Queue<string> _picCacheOrder = new();
    private string? _semPending;
    private string? _picPending;
    private string? _moreChainsFor;
    private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(350) };
    private (string key, List<Chain> chains, DateTime at)? _nominatedMemo;

    // ── picture search (CLIP) ──
    private static readonly object _picGate = new();
    private long[] _picIds = new long[256];
    private sbyte[] _picVecs = new sbyte[256 * 512];
    private int _picCount;
    private float[]? _picBase;
    private Thread? _picThread;
    private bool _picturesDrainedOnce;

    // ── fresh blocks, glow, busy ──
    private long _lastSeenMaxBlockId;
    private readonly HashSet<long> _freshIds = new();
    private readonly HashSet<long> _freshChainIds = new();
    private readonly Dictionary<long, DateTime> _glowUntil = new();
    private readonly HashSet<long> _busyBlocks = new();
    private readonly List<long> _flashQueue = new();
    private (int unseen, int glowTotal, bool slidOut)? _lastFreshSig;
    private int _lastRenderedBlockCount;

    // ── stage, drafts, navigation ──
    private long _secondChainId;
    private StageDraft? _draft;
    private bool _leavingDraft;
    private bool _stageVeiled;
    private DateTime _stageAutoAt;
    private readonly List<long> _stage = new();
    private bool _proSlotsReady;
    private long _pinnedChainId;
    private long _playerFollowedChain;
    private int _navPos = -1;
    private readonly List<INavStop> _navTrail = new();
    private bool _navigating;
    private bool _primaryOpen;
    private ChainVM? _openSection;
    private bool _pendingOpenSection;
    private List<long> _favs = new();
    private (long, string) _nameDraft;
    private bool _namingUnsaved;
    private ChainVM? _dragLaidLane;
    private long _capNotedChain;
    private long _siteWatchChainId;
    private string _siteShotWords = "";
    private long _routePreferChainId;
    private bool _selBarShown;
    private bool _selHooked;
    private Panel? _smartBarHome;
    private int _smartBarIndex;
    private Thickness _smartBarMargin;
    private bool _titleClickSuppressed;
    private bool _titleDragging;
    private Point _titleDragFrom;
    private Popup? _titleMenu;
    private bool _lastFullList;
    private int _pickFlightGen;
    private double _viewedBuiltHeight;

    // ── delete, undo, trash ──
    private Store.TrashBatch? _pendingTrash;
    private DispatcherTimer? _trashTimer;
    private Action? _pendingUndo;
    private Action? _pendingCommit;
    private readonly List<(int Pos, Block b)> _relatedDropped = new();
    private string? _relatedDroppedFrom;
    private long _clearArmedChain;
    private DateTime _clearArmedAt;
    private Store.TrashBatch? _unbuildTrash;
    private string? _unbuildChainTitle;
    private Store.TrashBatch? _shotsTrash;

    // ── working history / trail bar ──
    private DateTime? _trailDay;
    private bool _trailDayOpened;
    private (DateTime, long, List<Chain>)? _trailDayChains;
    private readonly HashSet<long> _trailChainsDismissed = new();
    private Border? _trailCalPill;
    private StackPanel? _trailCalRow;
    private Border? _trailCalClear;
    private TextBlock? _trailCalText;
    private Border? _trailDaySwitch;
    private Border? _trailDayThumb;
    private TextBlock? _trailSwAll;
    private TextBlock? _trailSwOpened;
    private DispatcherTimer? _trailResizeTimer;
    private bool _chipsCompact;
    private double _chipsFullW;
    private double _chipsCompactW;
    private bool _fitQueued;
    private Stopwatch? _swTrail;
    private readonly Dictionary<string, object> _rowCache = new();
    private readonly Dictionary<string, object> _posterCache = new();
    private (DateTime, List<WorkPick>)? _workCache;
    private DateTime _workCacheFor;
    private DateTime? _workQuietDay;
    private readonly Dictionary<string, WorkEntry> _workToday = new();
    private bool _historyRestored;

    // ── music ──
    private MixState? _fresh;
    private TextBox? _mixBox;
    private Popup? _mixPop;
    private DispatcherTimer? _mixReopen;
    private bool _mixTyped;
    private FrameworkElement? _musicListBar;
    private DispatcherTimer? _musicTick;
    private TextBlock? _musicNameText;
    private double _musicFaceH;
    private bool _musicFilerRunning;
    private bool _musicNamePending;
    private int _musicFailed;
    private bool _artAuditRunning;

    // ── VLC inline video ──
    private Border? _vlcTile;
    private BlockVM? _vlcVm;
    private DispatcherTimer? _vlcTick;
    private VlcPlayback? _vlcPlay;
    private TextBlock? _vlcGlyph;
    private FrameworkElement? _vlcBar;
    private double _vlcZoom = 1;

    // ── pull tab, panel, slide ──
    private bool _slidOut;
    private bool _pulling;
    private bool _paused;
    private IntPtr _selfHwnd;
    private IntPtr _edgeHwnd;
    private FloatingCapture? _float;
    private EdgeTab? _tab;
    private Rectangle? _tabWa;
    private Rectangle? _lastPanelWa;
    private bool _tabOverPanel;
    private bool _tabOverPanelWired;
    private bool _tabTucked;
    private bool _tabUp;
    private double _tabRoom;
    private double _tabScale = 1;
    private DateTime _tabShownAt;
    private DateTime _tabAwaySince;
    private DateTime _tabIntentAt;
    private bool _tabWasNear;
    private bool _tuckAsked;
    private PullTab? _tapWiredOn;
    private DispatcherTimer? _overPanelWatch;
    private DateTime _slideOutAt;
    private DateTime _coverAt;
    private double _coverFrac;
    private bool _railArmed;
    private DateTime _railArmNotBefore;
    private int _landedGen;
    private int _devOrb;
    private SlideCurtain? _curtain;
    private bool _curtainHover;
    private bool _curtainUnderPanel;
    private (Rectangle, System.Windows.Media.Imaging.BitmapSource)? _shotBeforeCurtain;
    private SlideGlide? _glide;
    private int _glideCutEdge = -1;
    private DateTime _glideCutAt;
    private bool _glidePictureDark;
    private SlideRun? _slideRun;
    private double _slideShotMs;
    private bool _slideShotOn;
    private long _slideAskedTs;
    private DispatcherTimer? _slideHitsNet;
    private DispatcherHookEventHandler? _waitStarted, _waitAborted, _waitCompleted;
    private Dictionary<string, (int n, double worst, double sum, double at)>? _waitOps;
    private EventHandler? _homeFrameTick;
    private int _homeFrames;
    private double _homeLayoutMs;
    private double _homeDrawMs;
    private uint _uiThreadId;

    // ── capture, routing, clipboard watch ──
    private RoutePick? _routeCard;
    private List<(long Id, string Title, string Lower)>? _routeTitles;
    private DateTime _routeTitlesAt;
    private ClipAura? _clipAura;
    private ClipAsk? _clipAsk;
    private DispatcherTimer? _clipWatch;
    private bool _clipWatchMp3;
    private DateTime _clipWatchUntil;
    private string? _clipWatchLastTitle;
    private string? _clipCandidateUrl;
    private DateTime _clipCandidateSince;
    private uint _hotMods;
    private uint _hotVk;
    private object? _llElementWatch;
    private static string? _chromePath;
    private static bool _chromeChecked;
    private DateTime _extOfferAt;

    // ── adding content, watchers, parcels ──
    private AddChooser? _addChooser;
    private FileSystemWatcher? _inboxWatcher;
    private FileSystemWatcher? _driveWatcher;
    private DateTime _driveSince;
    private bool _parcelBusy;
    private readonly Queue<Parcel.Link> _parcelQueue = new();
    private int _pdfFullRunning;
    private bool _moveBusy;
    private List<(long chainId, string title, string query, float[] qvec, int suggestions)>? _dossierCache;
    private OrbConstellation? _constellation;
    private readonly Dictionary<string, (long Sid, string From, string Stack, int Got)> _shares = new();

    /// <summary>The Google Drive API connection (dossiers search it).</summary>
    public GoogleDriveApi Drive { get; } = new();

    // ── settings, tours, updates, probes, producer ──
    private bool _settingsInit;
    private List<Button>? _settingsPills;
    private TourCtx? _tour;
    private FrameworkElement? _tourBar;
    private bool _tourHoverAllowed;
    private List<TourDef>? _tours;
    private bool _toursWired;
    private DispatcherTimer? _updBeat;
    private DateTime _updLastAsk;
    private string? _updWaitWhy;
    private DispatcherTimer? _uiProbe;
    private Stopwatch? _uiProbeSw;
    private long _uiProbeLast;
    private readonly Dictionary<DispatcherOperation, long> _opStarts = new();
    private DispatcherTimer? _sweepWatch;
    private bool _sweepOn;
    private DateTime _sweepShownAt;
    private bool _producing;
    private TaskPicker? _taskPicker;
    private DateTime _scoutLastAsk;
}
