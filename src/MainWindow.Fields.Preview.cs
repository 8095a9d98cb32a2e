using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace Recall;

// MainWindow fields and constants: chain settings, e-mail, hover preview and
// Working History trail, YouTube in search and the stream player, captures and recordings, the
// live take, tours, the Gemini / free-AI ask and the update flight.
public partial class MainWindow
{
    // ── constants ──
    // The drop-picture canvas is drawn on a 600-pixel square (see 53's drawing rectangles).
    private const int LibEmbedBudget = 600;
    // Gmail allows 25 MB a message and encoding inflates a file by about a third: 18 MB of real file.
    private const long MailMaxBytes = 18L * 1024 * 1024;
    // The hover preview's bitmap width (the "1400-pixel preview" the trail zoom keeps).
    private const int PreviewWidth = 1400;
    // Search-only YouTube hits get ids below this, apart from the chain hits' range.
    private const long YouTubeHitIdBase = -2_000_000L;
    // The system prompt for Gemini and the free AI when asked about ticked blocks.
    private const string GeminiSystem =
        "You answer questions about the blocks someone saved in ZalveMex, their personal memory app: screenshots, " +
        "PDFs, web pages and notes. Use only what the blocks show; say which block a fact comes from when it helps. " +
        "Be brief and concrete. Light markdown only: **bold**, `code` and \"- \" bullets. If the blocks don't hold " +
        "the answer, say so in one sentence.";

    // ── hover preview ──
    private BlockVM? _hoverVm;
    private FrameworkElement? _hoverTile;
    private BlockVM? _pinnedVm;
    private bool _previewPinned;
    private double _hoverZoom = 1.0;
    private string? _currentPreviewPath;
    private string? _zoomedPath;
    private string? _infoCardPath;
    private bool _instrSticky;
    private bool _zoomInstrShown;
    private bool _voiceWanted;
    private DispatcherTimer? _zoomPillTimer;
    private DispatcherTimer? _zoomHintDelay;
    private readonly MediaPlayer _hoverAudio = new();
    private readonly Dictionary<string, (List<(string Label, string Value)> Meta, string Snippet)> _metaCache = new();
    // Hiding is delayed so moving onto the preview or a neighbour tile can cancel it.
    private DispatcherTimer? _hideHoverTimer;
    private DispatcherTimer _hideHover => _hideHoverTimer ??= NewHideHoverTimer();
    private DispatcherTimer NewHideHoverTimer()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        t.Tick += (_, _) => { t.Stop(); HideHover(); };
        return t;
    }

    // ── Working History trail ──
    private bool _trailFolded;
    private double _trailOpenHeight;
    private FrameworkElement? _trailGhostOwner;

    // ── chain drag / drop marker ──
    private long _chainDragId;
    private Point _chainDragStart;
    private DropIndicatorAdorner? _dropAdorner;
    private AdornerLayer? _dropLayer;
    private Border? _titleSetChain;

    // ── YouTube in search, the stream player ──
    private readonly Dictionary<string, List<(string, string, string, string?)>> _ytCache = new();
    private readonly HashSet<string> _ytInFlight = new();
    private readonly Dictionary<string, long> _ytTicked = new();
    private DispatcherTimer? _ytDelay;
    private bool? _ytSwitch;
    private string? _ytWant;
    private string? _ytWantLane;
    private DispatcherTimer? _musicTickFlush;
    private Border? _streamTile;
    private TextBlock? _streamNow;
    private Block? _streamBlock;

    // ── captures, the ZalveMex ring, recordings ──
    private ZalveMexBadge? _llBadge;
    private bool _llCapturing;
    private bool _llHidGui;
    private ForegroundInfo? _llAnchor;
    private ForegroundInfo? _lastExternal;
    private System.Drawing.Rectangle? _lastClipScreenPx;
    private bool _siteWatch;
    private string? _sitePendingUrl;
    private readonly HashSet<string> _siteSeen = new(StringComparer.OrdinalIgnoreCase);
    private Process? _screenRec;
    private string? _screenRecFile;
    private string? _screenRecPoster;
    private AudioTap? _audioTap;
    private (string Url, string Title)? _recWatching;
    private RecordBorder? _recBorder;
    private StopOverlay? _recStop;
    private LiveRecorder? _liveRec;

    // ── e-mail in ──
    private EmailInbox? _emailInbox;

    // ── tours ──
    private bool _learnReopenAfterTour;

    // ── the Gemini / free-AI card (71's AskGemini): the open card's controls and state ──
    private List<Block> _blocks = new();
    private bool _free;
    private bool _busy;
    private string _who = "GEMINI";
    private string _logTag = "[gemini]";
    private string _lastAnswer = "";
    private string? _lastPdf;
    private TextBox _ask = null!;
    private TextBox _keyBox = null!;
    private Border _keyPanel = null!;
    private Border _askBtn = null!;
    private TextBlock _askBtnText = null!;
    private Border _answerBox = null!;
    private TextBlock _answerHead = null!;
    private TextBlock _answerText = null!;
    private TextBlock _errText = null!;
    private TextBlock _changeKey = null!;
    private Border _copyBtn = null!;
    private Border _pdfBtn = null!;
    private Border _againBtn = null!;
}
