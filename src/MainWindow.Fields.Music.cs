using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Recall;

// MainWindow fields and constants used by the block-tile, capture, waiting, music, video,
// ask, digest, help and tour parts (MainWindow.BlockOpen/Capture/Waiting/Music*/Video/…).
public partial class MainWindow
{
    // ── constants ──
    private const string PlaylistProc = "playlist";
    private const string TourProc = "$tour";
    private const string MusicListsChain = "🎼 Music Chains";
    private const string PlaylistLibraryChain = "🎼 Chain Library";
    private const string HelpChainTitle = "🎬 How-to videos";
    private const string LegacyHelpChainTitle = "❓ Help Center";
    private const string TourOrderKey = "help:tourOrder";
    private const string VideoOrderKey = "help:videoOrder";
    private const string LikedKey = "music:likedList";
    private const string LikedTitle = "🎵 Liked Songs";
    private const string MusicTrailKey = "music:trail";
    private const string StandUpCursorKey = "dev:standup:cursor";
    private const string StandUpDoneKey = "dev:standup:done";
    private const string StandUpLapKey = "dev:standup:lap";
    private const string ClaudeNewChat = "claude://claude.ai/new";
    private const string GeminiKeyPage = "https://aistudio.google.com/app/apikey";
    private const string AskHeaderMine = "💬 From your memory";
    private const string ReplyFormat = "Reply in plain text: a short answer first, then up to five bullet points. No preamble.";
    /// <summary>The learn editor's "show me an example" script, one step a line in the words ParseLearn reads.</summary>
    private const string LearnExample = "say Finding anything — one word is enough\npoint at the search box — type any word you remember\nsearch for \"lasagna\"\nwait 2\nsay There it is — every file with that word";
    private const int WM_HOTKEY = 0x0312;
    internal const long WeakGateId = -7_000_001L;
    private const double HandoffMargin = 14;
    private const double DwellSeconds = 120;
    private const int NudgeWindowMin = 20;
    private const int NudgeWindowDays = 14;
    private const double ScoutStrong = 0.6;
    private const double RemZoomStep = 0.1;
    private const double RemZoomMax = 2.0;
    private const double PicZoomStep = 0.25;
    private const int TabStripDwellMs = 1200;
    private const int PageMaxPx = 4096;

    // ── block tiles: pan, fling, hover preview, drag ──
    private ScrollViewer? _panLane;
    private bool _panning;
    private BlockVM? _panBlockVm;
    private Point _panStart;
    private double _panLastX;
    private DateTime _panLastT;
    private double _panVelocity;
    private double _panStartOffset;
    private DispatcherTimer? _fling;
    private readonly Dictionary<string, (BitmapSource, long)> _previewCache = new();
    private readonly List<string> _previewOrder = new();
    private bool _inBlockMenu;
    private bool _suppressHover;
    private long _lastVideoOpenId;
    private DateTime _lastVideoOpenAt;
    private int _prefetchGen;
    private readonly HashSet<long> _rethumbing = new();
    private BlockVM? _dragVm;
    private Point _dragStart;
    private long _dragSourceChainId;
    private string? _traceQuestion;

    // ── chain rail, picker, stage walk ──
    private bool _galleryOpen;
    private bool _galleryWarm;
    private readonly List<Border> _pickCards = new();
    private Dictionary<long, int> _pickCounts = new();
    private Dictionary<long, DateTime> _pickNewest = new();
    private bool _pickToStage;
    private double _overlayTop;
    private double _reachTarget;
    private DispatcherTimer? _warmTimer;
    private bool _warmRunning;
    private bool _loadDoorsWired;
    private int _pickGen;
    private int _pickIndex = -1;
    private DispatcherTimer? _pickFilterTimer;
    private readonly List<StageStop> _stageTrail = new();
    private int _stagePos = -1;
    private bool _stageNavigating;
    private readonly HashSet<long> _openStageTiles = new();
    private RailDesc? _railDesc;
    private readonly Dictionary<Button, Brush> _railBase = new();
    private HashSet<long>? _railAudioOnly;
    private string? _railSig;
    private bool _driveHitsExpanded;
    private DateTime _emailChipClickAt;
    private long _secondPlaylistIdRaw;
    private bool _benchArmedNow;
    private bool _rankWithoutMemory;
    private readonly HashSet<long> _stageShattering = new();
    private bool _clipReady;
    private BlockVM? _yt;
    private long _ytOwner;

    // ── capture, edge panel slide ──
    private int _slideGen;
    private DispatcherTimer? _uncloakNet;
    private double _pullW;
    private System.Drawing.Rectangle _pullWa;
    private bool _tabSuppressed;
    private TabBeacon? _beacon;
    private int _lastClipPx = -1;
    private bool _slideClipOn;
    private Brush? _panelBg;
    private DateTime _coveredSince = DateTime.MinValue;
    private DateTime _slipBackAt;
    private readonly int _ourPid = Environment.ProcessId;
    private long _namingPlaylistId;

    // ── reminders and the waiting list ──
    private readonly List<(long Id, DateTime Since)> _waiting = new();
    private readonly HashSet<long> _devWait = new();
    private bool _waitingLoaded;
    private bool _waitWired;
    private DispatcherTimer? _waitPulse;
    private Window? _waitCard;
    private Window? _waitBig;
    private long _waitBigId;
    private double? _waitBigPicZoomTo;
    private Action? _waitBigPlace;
    private ScaleTransform _waitBigScale = new(1, 1);
    private ScrollViewer? _waitScroll;
    private StackPanel? _waitRows;
    private double _remZoom = -1;
    private readonly ScaleTransform _remScale = new(1, 1);
    private readonly List<Button> _remZoomLabels = new();
    private readonly List<BlockVM> _reminderLive = new();
    private bool _syncingReminders;
    private readonly HashSet<long> _nudged = new();

    // ── music player ──
    private MediaElement? _music;
    private Block? _musicBlock;
    private List<Block> _musicTracks = new();
    private int _musicIdx;
    private Border? _musicTile;
    private Grid? _musicFace;
    private Window? _musicFloat;
    private TextBlock? _musicNow;
    private TextBlock? _musicTime;
    private TextBlock? _musicPlayGlyph;
    private Slider? _musicSeek;
    private Slider? _musicVol;
    private StackPanel? _musicList;
    private FrameworkElement? _musicPopBtn;
    private FrameworkElement? _musicQHead;
    private Storyboard? _discSpin;
    private readonly List<Border> _eqBars = new();
    private readonly List<Border> _radialBars = new();
    private double _eqMaxLen = 8;
    private double _eqBaseOffset;
    private int _eqPhase;
    private DispatcherTimer? _eqTimer;
    private bool _mvActive;
    private double _mvLastTime;
    private bool _musicRepeat;
    private bool _musicSeekDrag;
    private bool _musicPoppingIn;
    private DateTime _musicTouchedAt;
    private List<long>? _musicAsk;
    private bool _musicAskMounted;
    private readonly HashSet<long> _musicBurst = new();
    private DispatcherTimer? _musicBurstTimer;
    private string? _musicOverlayKind;
    private FrameworkElement? _musicOverlay;
    private Func<double, FrameworkElement>? _musicOverlayBuild;
    /// <summary>The marker background of a pill that neither grows on hover nor answers a click.</summary>
    private static readonly Brush _neutralPx = MakeFrozen(Color.FromArgb(20, 255, 255, 255));
    private List<long>? _musicTrail;
    private int _musicTrailAt = -1;
    private bool _musicTrailNav;
    private Button? _musicBackBtn;
    private Button? _musicFwdBtn;
    private Microsoft.Web.WebView2.Wpf.WebView2? _streamWeb;
    private List<Block> _rollItems = new();
    private int _rollIdx;
    private long _rollPlId;
    private DispatcherTimer? _rollTimer;
    private Border? _plInviteTile;
    private Brush? _plInviteWas;
    private bool _plNameCommitted;
    private readonly Dictionary<IntPtr, string> _holes = new();
    private DispatcherTimer? _holeTimer;
    private bool _holesWired;
    private DispatcherTimer? _proSubTick;
    private bool _proSubBusy;
    private DateTime _proSubLastTry;

    // ── video in a block ──
    private MediaElement? _vid;
    private Border? _vidTile;
    private Border? _vidBar;
    private TextBlock? _vidPlayGlyph;
    private TextBlock? _vidTime;
    private Slider? _vidSeek;
    private DispatcherTimer? _videoTick;
    private double _vidZoom = 1;
    private bool _seekDragging;
    private DateTime _fullscreenClosedAt;
    private BlockVM? _playingVm;

    // ── ask, digest, key tags, Kilo, favourites, Smart Chains ──
    private bool _asking;
    private DateTime _lastAskAt;
    private List<long>? _askScopeIds;
    private List<long>? _askScopeAllIds;
    private string? _askSavedQuery;
    private string? _askSavedPlaceholder;
    private string? _askScopeNote;
    private bool? _askChipEnabled;
    private bool _digesting;
    private readonly HashSet<long> _digestTried = new();
    private readonly HashSet<long> _visionTried = new();
    private bool _seenBridged;
    private int _handsOnSkips;
    private string? _posterSweepDay;
    private long _posterSweepBelow = long.MaxValue;
    private DateTime _posterOfflineUntil;
    private bool _digKeepAwake;
    private Grid? _engageCard;
    private TextBox? _kwBox;
    private WrapPanel? _kwChips;
    private bool _kwInside;
    private DispatcherTimer? _kwLeaveTimer;
    private FrameworkElement? _kwAnchor;
    private BlockVM? _kwVm;
    private DispatcherTimer? _kiloDelay;
    private CancellationTokenSource? _kiloCts;
    private string? _kiloShownFor;
    private bool? _kiloSwitch;
    private Popup? _favPopup;
    private FrameworkElement? _favNudge;
    private DispatcherTimer? _smartHoverTimer;
    private DispatcherTimer? _smartLeaveTimer;
    private DateTime _favClosedAt;
    private DateTime _favHoverOpenedAt;
    private DateTime _smartAwaySince = DateTime.MinValue;

    // ── help center, tour pick mode ──
    private readonly Dictionary<string, FrameworkElement> _orderResets = new();
    private FrameworkElement? _pickFan;
    private TextBlock? _pickBarLast;
    private bool _pickPressTaken;
    private readonly HashSet<FrameworkElement> _pickPopupsHooked = new();
}
