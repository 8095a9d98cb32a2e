/*
 * Wraps one Block as a bindable WPF tile, deriving its kind, size, glyph, brushes, tooltips and
 * visibilities from the block's Proc, AppName, Target and screenshot path, plus per-tile flags the
 * host sets. Setters raise PropertyChanged for the computed properties that depend on them, so a
 * binding refreshes only when some setter names it. Pictures (Thumb, AppIcon, PlaylistCover) load
 * lazily: the first read returns a cached value or null, starts a background decode, and a
 * continuation on the captured UI context stores the result in a static cache and raises the
 * change. Static hooks such as PlaylistArtOf, ExpandCoinOf and DiskPreview are filled by the host,
 * and static events plus SelectionCount carry selection state across all tiles.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Recall;

// View model for a window tile on the Windows stage.
public class BlockVM : INotifyPropertyChanged
{
    /// <summary>
    /// Source is get-only and set once here; every derived property re-reads it on each get, so a
    /// different block needs a new tile.
    /// </summary>
    public BlockVM(Block b) { Source = b; }
    /// <summary>A lane tile made by the window for a block, with the reason it is there.</summary>
    public BlockVM(Block b, string matchWhy, MainWindow owner) : this(b) { MatchWhy = matchWhy; }

    /// <summary>Tiles that have left their lane; holders of per-tile state drop them.</summary>
    public static readonly HashSet<BlockVM> Gone = new();

    /// <summary>
    /// The wrapped block; Proc marker strings such as "__chainhit__" or "playlist" decide which
    /// special kind of tile this is.
    /// </summary>
    public Block Source { get; }

    // ---- the chain a result belongs to: an accent stripe under the tile ----
    public string HomeChainTitle { get; set; }
    /// <summary>
    /// A negative id marks a hit that belongs to no chain; IsDiskHit and the tooltip branch test
    /// that sign.
    /// </summary>
    public long HomeChainId { get; set; }
    public Brush ChainAccent { get; set; }
    /// <summary>
    /// Order matters: no chain title gives an empty tip, and the YouTube test runs before the
    /// negative-id test, so a YouTube hit never gets the disk wording.
    /// </summary>
    public string ChainAccentTip
    {
        get
        {
            if (HomeChainTitle == null) return "";
            if (IsYouTubeHit) return "▶ On YouTube — tick it to add it to the music chain on the player (or drag it onto any chain). Click to watch it on YouTube.";
            if (HomeChainId < 0) return "📁 Here is what I found on your hard drive that has not been added to any chain you created yet. Click one to open it, or drag it onto a chain to file it.";
            return LineOpensSecond
                ? "⛓ " + HomeChainTitle + " — click to open this chain on the stage below"
                : "⛓ " + HomeChainTitle + " — click to see this block in its full chain, on a strip under the results (click again to close it)";
        }
    }
    public bool HasChainAccent => ChainAccent != null;
    /// <summary>
    /// Picks between the two chain wordings in ChainAccentTip and ChainOpenChipText: open the chain
    /// on the stage, or show the block inside its chain on a strip.
    /// </summary>
    public bool LineOpensSecond { get; set; }
    /// <summary>
    /// YouTube hits are excluded because they also carry a chain title and may carry a negative id.
    /// </summary>
    public bool IsDiskHit => HomeChainTitle != null && HomeChainId < 0 && !IsYouTubeHit;
    public bool IsYouTubeHit => Source.Proc == "__ythit__";
    public string ChainOpenChipText
        => IsYouTubeHit ? "▶  ON YOUTUBE  —  TICK TO ADD TO YOUR CHAIN"
         : IsDiskHit ? "📁  ON YOUR DISK  —  NOT IN A CHAIN"
         : LineOpensSecond ? "OPEN CHAIN  ▸"
         : "SEE ITS FULL CHAIN  ▾";
    /// <summary>
    /// Only rules that lead somewhere (not disk or YouTube hits) show a hand cursor.
    /// </summary>
    public Cursor ChainRuleCursor => !IsDiskHit && !IsYouTubeHit ? Cursors.Hand : Cursors.Arrow;
    public bool SingleClickOpens { get; set; }
    public bool InLibPreview { get; set; }
    public Brush ChainGlowSoft => AccentWithAlpha(136);
    public Brush ChainGlowFaint => AccentWithAlpha(74);
    public Brush ChainGlowWide => AccentWithAlpha(38);
    /// <summary>
    /// Copies the accent's RGB under a new alpha; for accent (200,40,90) and a = 136 the result is
    /// ARGB (136,200,40,90). A null or non-solid accent gives null, and each get builds a new
    /// frozen brush.
    /// </summary>
    Brush AccentWithAlpha(byte a)
    {
        if (ChainAccent is not SolidColorBrush b) return null;
        var g = new SolidColorBrush(Color.FromArgb(a, b.Color.R, b.Color.G, b.Color.B));
        g.Freeze();
        return g;
    }

    // ---- a run of tiles from the same chain shares one underline ----
    bool _runStart;
    bool _runEnd;
    bool _laneFirst;
    int _lanePos;
    int _laneZFloor;
    /// <summary>
    /// Infinity means the run label has no width cap until the host sets one.
    /// </summary>
    double _runLabelMax = double.PositiveInfinity;

    /// <summary>
    /// Besides reshaping the underline, the run start shows the run label and lifts LaneZ, so all
    /// three are raised.
    /// </summary>
    public bool ChainRunStart
    {
        get => _runStart;
        set
        {
            // Equal values return early, so repeated layout passes raise no events.
            if (_runStart == value) return;
            _runStart = value;
            NotifyRun();
            Notify(nameof(ChainRunLabelVis));
            Notify(nameof(LaneZ));
        }
    }
    public bool ChainRunEnd
    {
        get => _runEnd;
        set { if (_runEnd == value) return; _runEnd = value; NotifyRun(); }
    }
    public bool LaneFirst
    {
        get => _laneFirst;
        set { if (_laneFirst == value) return; _laneFirst = value; NotifyRun(); }
    }
    /// <summary>
    /// Margin and corners both depend on the start, end and lane-first flags, so any of those
    /// setters raises both.
    /// </summary>
    void NotifyRun()
    {
        Notify(nameof(ChainUnderlineMargin));
        Notify(nameof(ChainUnderlineCorner));
    }
    /// <summary>
    /// Chain cards never draw the underline, even with an accent.
    /// </summary>
    public Visibility ChainUnderlineVis => ChainAccent == null || IsChainHit ? Visibility.Collapsed : Visibility.Visible;
    public Visibility ChainRunLabelVis => !ChainRunStart || ChainAccent == null ? Visibility.Collapsed : Visibility.Visible;
    public double ChainRunLabelMax
    {
        get => _runLabelMax;
        // double.Equals treats NaN as equal to NaN, unlike ==, so setting NaN twice raises only
        // once.
        set { if (_runLabelMax.Equals(value)) return; _runLabelMax = value; Notify(nameof(ChainRunLabelMax)); }
    }
    /// <summary>
    /// A run start, an open list or a visible expand coin gets 10000 minus its lane position, so
    /// earlier tiles stack above later ones; LanePos 3 gives 9997, and the clamp to 9999 keeps the
    /// value at least 1. Other tiles get 0, and LaneZFloor raises either result.
    /// </summary>
    public int LaneZ => Math.Max(ChainRunStart || ListOpen || ExpandCoinVis == Visibility.Visible ? 10000 - Math.Min(_lanePos, 9999) : 0, _laneZFloor);
    public int LanePos
    {
        get => _lanePos;
        set { if (_lanePos == value) return; _lanePos = value; Notify(nameof(LaneZ)); }
    }
    public int LaneZFloor
    {
        get => _laneZFloor;
        set { if (_laneZFloor == value) return; _laneZFloor = value; Notify(nameof(LaneZ)); }
    }
    /// <summary>
    /// The first tile in a lane sits flush at 0, a run start is inset 28, and a continuing tile
    /// uses -1 so it overlaps its neighbour by one pixel; only the run end gets a 4-pixel right
    /// margin.
    /// </summary>
    public Thickness ChainUnderlineMargin
        => new Thickness(LaneFirst ? 0 : ChainRunStart ? 28 : -1, 2, ChainRunEnd ? 4 : 0, 0);
    /// <summary>
    /// CornerRadius runs top-left, top-right, bottom-right, bottom-left, so the start rounds its
    /// left corners and the end its right corners; a single-tile run rounds all four.
    /// </summary>
    public CornerRadius ChainUnderlineCorner
        => new CornerRadius(ChainRunStart ? 2.25 : 0, ChainRunEnd ? 2.25 : 0, ChainRunEnd ? 2.25 : 0, ChainRunStart ? 2.25 : 0);

    public string MatchWhy { get; set; }
    /// <summary>
    /// Nothing raises this, so MatchWhy is meant to be set before binding, as the constructor does.
    /// </summary>
    public Visibility MatchWhyVis => string.IsNullOrEmpty(MatchWhy) ? Visibility.Collapsed : Visibility.Visible;

    public event PropertyChangedEventHandler PropertyChanged;

    bool _isSelected;               // its TICK is ticked, so address travels with it (hover selection)
    bool _isNewGlow;
    bool _isStageTwin;
    Brush _twinBrush;               // which stage window drew this twin
    bool _isBusy;
    DateTime? _reminderDue;
    Visibility _checkVis = Visibility.Collapsed;

    /// <summary>
    /// Every set raises the three properties and SelectionToggled, even when the value is
    /// unchanged; TickChanged fires only on a real change, with this tile and the new value.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            bool was = _isSelected;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new(nameof(IsSelected)));
            PropertyChanged?.Invoke(this, new(nameof(SelActionsVis)));
            PropertyChanged?.Invoke(this, new(nameof(TickedVis)));
            SelectionToggled?.Invoke();
            if (was != value) TickChanged?.Invoke(this, value);
        }
    }
    public static event Action SelectionToggled;
    public static event Action<BlockVM, bool> TickChanged;
    /// <summary>
    /// A tile whose block id is zero or negative never shows the tick, even while selected.
    /// </summary>
    public Visibility TickedVis => !_isSelected || Source.Id <= 0 ? Visibility.Collapsed : Visibility.Visible;
    public Visibility SelActionsVis => !_isSelected || _onSecond || Source.Id <= 0 ? Visibility.Collapsed : Visibility.Visible;

    public static int SelectionCount { get; private set; }
    /// <summary>
    /// Empty for zero or one selected; three selected gives "×3".
    /// </summary>
    public static string SelectionTag => SelectionCount <= 1 ? "" : $"×{SelectionCount}";
    /// <summary>
    /// WPF binds to static properties through an event with this name and signature, raised with a
    /// null sender.
    /// </summary>
    public static event EventHandler<PropertyChangedEventArgs> StaticPropertyChanged;
    /// <summary>
    /// Raises only when the count changes; the host supplies the count, and nothing here counts
    /// ticks.
    /// </summary>
    public static void SetSelectionCount(int n)
    {
        if (n == SelectionCount) return;
        SelectionCount = n;
        StaticPropertyChanged?.Invoke(null, new(nameof(SelectionCount)));
        StaticPropertyChanged?.Invoke(null, new(nameof(SelectionTag)));
    }

    public bool IsNewGlow
    {
        get => _isNewGlow;
        set { if (_isNewGlow == value) return; _isNewGlow = value; PropertyChanged?.Invoke(this, new(nameof(IsNewGlow))); }
    }
    public bool IsStageTwin
    {
        get => _isStageTwin;
        set { if (_isStageTwin == value) return; _isStageTwin = value; PropertyChanged?.Invoke(this, new(nameof(IsStageTwin))); }
    }
    public Brush TwinBrush
    {
        get => _twinBrush;
        // Unlike its neighbours, this setter raises on every set, even with the same brush.
        set { _twinBrush = value; PropertyChanged?.Invoke(this, new(nameof(TwinBrush))); }
    }
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (_isBusy == value) return;
            _isBusy = value;
            PropertyChanged?.Invoke(this, new(nameof(IsBusy)));
            PropertyChanged?.Invoke(this, new(nameof(BusyVis)));
        }
    }
    public Visibility BusyVis => _isBusy ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Precedence: chain cards and peek always hide the check, YouTube hits always show it,
    /// second-stage or bench tiles with a positive id show it, and only then does the host's stored
    /// value apply.
    /// </summary>
    public Visibility CheckVis
    {
        get
        {
            if (IsChainHit || _onPeek) return Visibility.Collapsed;
            if (IsYouTubeHit) return Visibility.Visible;
            if ((_onSecond || _onBench) && Source.Id > 0) return Visibility.Visible;
            return _checkVis;
        }
        // The stored value may be overridden by the getter's rules above, yet the setter still
        // raises every time.
        set { _checkVis = value; PropertyChanged?.Invoke(this, new(nameof(CheckVis))); }
    }

    // ---- reminders ----
    public void SetReminderDue(DateTime? dueUtc)
    {
        // The value is UTC; ReminderWhen converts it to local time and the countdown compares it
        // with UtcNow. Passing null clears all three.
        _reminderDue = dueUtc;
        PropertyChanged?.Invoke(this, new(nameof(ReminderVis)));
        PropertyChanged?.Invoke(this, new(nameof(ReminderCountdown)));
        PropertyChanged?.Invoke(this, new(nameof(ReminderWhen)));
    }
    public bool HasReminderDue => _reminderDue.HasValue;
    public string ReminderWhen
        => _reminderDue is DateTime due ? $"Due {due.ToLocalTime():ddd MMM d · h:mm tt} — click to cancel" : "";
    /// <summary>
    /// The host calls this periodically; only the countdown text is re-read, and tiles without a
    /// reminder raise nothing.
    /// </summary>
    public void TickReminder()
    {
        if (_reminderDue.HasValue) PropertyChanged?.Invoke(this, new(nameof(ReminderCountdown)));
    }
    public Visibility ReminderVis => _reminderDue.HasValue ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// For 45 min 7 s left the text is "45:07"; for 3 h 20 min it is "3h 20m"; for 2 days 5 hours
    /// "2d 5h"; once due it is "now".
    /// </summary>
    public string ReminderCountdown
    {
        get
        {
            if (_reminderDue is not DateTime due) return "";
            TimeSpan left = due - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) return "now";
            if (left.TotalHours < 1) return $"{(int)left.TotalMinutes:00}:{left.Seconds:00}";
            if (left.TotalDays < 1) return $"{(int)left.TotalHours}h {left.Minutes}m";
            return $"{(int)left.TotalDays}d {left.Hours}h";
        }
    }

    // ---- special tile kinds ----
    public bool IsProducer => Source.Proc == "__producer__";
    public Visibility ProduceVis => Visibility.Collapsed;
    public bool IsAssembler => Source.Proc == "__assembler__";
    public Visibility AssembleVis => Visibility.Collapsed;
    public bool IsVoice => Source.Proc == "__voice__";
    /// <summary>
    /// A voice tile's id is its Target, with null read as empty.
    /// </summary>
    public string VoiceId => IsVoice ? Source.Target ?? "" : "";
    public bool IsModel => Source.Proc == "__model__";
    public string ModelId => IsModel ? Source.Target ?? "" : "";
    public Visibility ResearchVis => IsModel ? Visibility.Visible : Visibility.Collapsed;
    public bool IsSkill => Source.Proc == "__skill__";
    public Visibility SkillEditVis => IsSkill ? Visibility.Visible : Visibility.Collapsed;
    public bool IsMcp => Source.Proc == "__mcp__";
    public bool IsStyle => Source.Proc == "__style__";
    public Visibility StyleEditVis => IsStyle ? Visibility.Visible : Visibility.Collapsed;
    public bool IsMusic => Source.Proc == "__music__";
    public bool IsDestination => Source.Proc == "__destination__";
    public bool IsLive => Source.Proc == "__live__";
    public Visibility LivePlayVis => !IsLive || string.IsNullOrEmpty(Source.Target) ? Visibility.Collapsed : Visibility.Visible;
    public bool IsFace => Source.Proc == "__face__";

    // The filter bucket a tile falls into.
    public string FilterCategory
    {
        // The first match wins, so order decides overlaps: a YouTube hit is Audio, a playlist is
        // Chains before any file test, and an mp3 is Audio before FileFamily could see it.
        // Anything unmatched is Screens if it has a screenshot path, else Notes.
        get
        {
            if (IsYouTubeHit) return "Audio";
            if (IsPlaylist) return "Chains";
            if (IsVideo) return "Videos";
            if (IsAudio) return "Audio";
            if (IsVoice) return "Voices";
            if (IsFace) return "Faces";
            if (IsModel) return "Models";
            if (IsSkill) return "Skills";
            if (IsStyle) return "Styles";
            if (IsMcp) return "MCP";
            if (IsProducer) return "Producers";
            if (IsAssembler) return "Assemblers";
            if (IsPortal) return "Sub-chains";
            if (IsLink) return "Links";
            if (IsEmail) return "Email";
            if (IsDoc) return "Notes";
            string family = FileFamily();
            if (family != null) return family;
            if (Source.AppName == "Image") return "Images";
            if (IsFile) return "Files";
            return string.IsNullOrEmpty(Source.ScreenshotPath) ? "Notes" : "Screens";
        }
    }
    /// <summary>
    /// Only existing local files get a family, by case-insensitive extension; null lets
    /// FilterCategory go on to its later tests.
    /// </summary>
    string FileFamily()
    {
        if (!IsFile) return null;
        string t = Source.Target;
        // The local helper captures t, so each test checks the same target against its list.
        bool Ends(params string[] exts) => Array.Exists(exts, x => t.EndsWith(x, StringComparison.OrdinalIgnoreCase));
        if (Ends(".doc", ".docx", ".dot", ".dotx", ".rtf")) return "Word";
        if (Ends(".xls", ".xlsx", ".xlsm", ".xltx", ".csv", ".tsv")) return "Excel";
        if (Ends(".ppt", ".pptx", ".potx")) return "PowerPoint";
        if (Ends(".pdf")) return "PDFs";
        if (Ends(".zip", ".7z", ".rar", ".gz", ".tgz")) return "Archives";
        return null;
    }

    public bool IsPortal => Source.Proc == "__portal__";
    /// <summary>
    /// A screenshot counts as a content thumbnail only when its file name starts with "thumb_" and
    /// the file exists.
    /// </summary>
    public bool HasContentThumb
        => !string.IsNullOrEmpty(Source.ScreenshotPath)
           && Path.GetFileName(Source.ScreenshotPath).StartsWith("thumb_", StringComparison.Ordinal)
           && File.Exists(Source.ScreenshotPath);
    /// <summary>
    /// A block with a screenshot is a file only when that screenshot is a content thumb; each read
    /// touches the disk through File.Exists.
    /// </summary>
    public bool IsFile
        => !IsPortal
           && (string.IsNullOrEmpty(Source.ScreenshotPath) || HasContentThumb)
           && !string.IsNullOrWhiteSpace(Source.Target) && !Source.Target.StartsWith("http")
           && File.Exists(Source.Target);
    /// <summary>
    /// "chain:42" gives 42; Substring(6) skips the "chain:" prefix, and any other target or
    /// unparsable number gives 0.
    /// </summary>
    public long PortalChainId => IsPortal && (Source.Target?.StartsWith("chain:") ?? false)
        && long.TryParse(Source.Target.Substring(6), out long pid) ? pid : 0;
    public Visibility PortalVis => IsPortal ? Visibility.Visible : Visibility.Collapsed;

    public string Title => Source.Title;
    public string AppName => IsPortal ? "Subchain ↗" : IsPlaylist ? "Chain" : Source.AppName;

    // The name SHOWN on the tile: the window title, or the file name when
    // there is no title (a photo has none).
    public string DisplayName {
        get {
            if (string.IsNullOrWhiteSpace(Source.Title)) return DocName;  // a photo has no window title: use its file name
            return Source.Title;
        }
    }

    /// <summary>
    /// A link needs both the "Link" app name and an http target.
    /// </summary>
    public bool IsLink => !IsPortal && Source.AppName == "Link"
        && !string.IsNullOrWhiteSpace(Source.Target) && Source.Target.StartsWith("http");
    public bool IsPdf => IsFile && Source.Target.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

    // A video FILE on disk. The file has to be there (a thing you downloaded
    // and deleted is no use).
    static readonly string[] VideoExts = { ".mp4", ".m4v", ".mov", ".webm", ".avi", ".mkv", ".wmv" };
    static readonly string[] AudioExts = { ".mp3", ".wav", ".m4a", ".flac", ".ogg", ".aac", ".wma", ".opus", ".mid", ".midi" };
    /// <summary>
    /// Unlike IsAudio this does not go through IsFile, so a video with a window screenshot still
    /// counts.
    /// </summary>
    public bool IsVideo => !IsPortal && !string.IsNullOrWhiteSpace(Source.Target)
        && !Source.Target.StartsWith("http")
        && Array.Exists(VideoExts, x => Source.Target.EndsWith(x, StringComparison.OrdinalIgnoreCase))
        && File.Exists(Source.Target);
    public bool IsAudio => IsFile
        && Array.Exists(AudioExts, x => Source.Target.EndsWith(x, StringComparison.OrdinalIgnoreCase));
    public Visibility ClipUseVis => Visibility.Collapsed;
    public bool IsEmail => Source.AppName == "EMAIL";
    public bool IsDoc => Source.AppName == "PDF" || Source.AppName == "Note";
    public Visibility EditVis => IsDoc ? Visibility.Visible : Visibility.Collapsed;
    public string AppAndTime => IsPortal ? "Linked chain" : Source.AppName + " · " + Friendly(Source.CreatedLocal);
    /// <summary>
    /// The first match wins; a model asks AiResearch for its emoji, and any other app shows its
    /// first letter upper-cased ("notepad" gives "N"), or "▢" for an empty name.
    /// </summary>
    public string AppGlyph => IsLive ? "🎤"
        : IsDestination ? "📤"
        : (IsMusic || IsAudio) ? "🎵"
        : IsStyle ? "🎨"
        : IsSkill ? "🛠️"
        : IsMcp ? "🔌"
        : IsModel ? (AiResearch.Find(ModelId)?.Emoji ?? "🤖")
        : IsAssembler ? "🎞️"
        : IsProducer ? "🎬"
        : IsLink ? "🌐"
        : Source.AppName switch {
            "Image" => "🖼️",
            "EMAIL" => "✉️",
            "PDF" or "Note" => "📝",
            { Length: > 0 } n => n[..1].ToUpper(),
            _ => "▢"
        };

    /// <summary>
    /// Brushes are frozen so every tile can share the same static instances.
    /// </summary>
    static SolidColorBrush Chip(byte r, byte g, byte b) { var br = new SolidColorBrush(Color.FromRgb(r, g, b)); br.Freeze(); return br; }
    static readonly Brush ChipBlue = Chip(220, 235, 255);
    static readonly Brush ChipViolet = Chip(235, 223, 251);
    static readonly Brush ChipAmber = Chip(255, 233, 199);
    static readonly Brush ChipGreen = Chip(221, 243, 228);
    static readonly Brush ChipGray = Chip(234, 238, 244);
    static Brush MakeMusicChip()
    {
        // A two-colour gradient at 45 degrees marks audio tiles.
        var bg = new LinearGradientBrush(Color.FromRgb(0xE4, 0xD4, 0xFC), Color.FromRgb(0xFB, 0xD3, 0xE8), 45);
        bg.Freeze();
        return bg;
    }
    static readonly Brush ChipMusic = MakeMusicChip();
    static readonly Brush ChipRose = Chip(251, 222, 227);
    public Brush GlyphBg => IsAudio ? ChipMusic
                          : (IsProducer || IsAssembler) ? ChipRose
                          : IsLink ? ChipBlue :
        Source.AppName switch { "Image" => ChipViolet, "EMAIL" => ChipAmber, "PDF" or "Note" => ChipGreen, _ => ChipGray };

    // Human-facing name: the link's host, the file the window edited, or the
    // window title.
    public string DocName
    {
        // A portal shows its title, an http target its host (or the raw text if it is not a valid
        // URI), and a path its file name. Otherwise it takes the window title before the first " -
        // ", trimmed of '*', '●' and spaces: "report.txt* - Editor" gives "report.txt", falling
        // back to the block title.
        get
        {
            if (IsPortal) return Source.Title;
            string t = Source.Target;
            if (!string.IsNullOrEmpty(t))
            {
                if (t.StartsWith("http"))
                {
                    try
                    {
                        return new System.Uri(t).Host;
                    }
                    catch
                    {
                        return t;
                    }
                }
                try
                {
                    // Any exception from the path helper falls through to the window-title rule
                    // below.
                    string f = System.IO.Path.GetFileName(t);
                    if (!string.IsNullOrEmpty(f)) return f;
                }
                catch
                {
                }
            }
            string w = Source.WindowTitle.Split(" - ")[0].Trim().Trim('*', '●', ' ');
            if (!string.IsNullOrWhiteSpace(w)) return w;
            return Source.Title;
        }
    }

    // Decoded icons are cached by file path — hundreds of tiles share the
    // same few apps, and extracting+decoding one icon takes several ms. The
    // BitmapSource is frozen and shared.
    static readonly ConcurrentDictionary<string, ImageSource> _iconCache = new();
    // A proper FILE photo (jpg/png/gif/…) as a tile's own picture, decoded to
    // the requested width.
    static ImageSource LoadPlainBitmap(string path, int width)
    {
        // The file watcher indexes our own encrypted shot blobs too; a plain
        // jpeg reader reads their bytes as noise. Refuse (null) instead of
        // decoding garbage.
        if (ScanIndex.IsShotBlobPath(path)) return null;
        // FAST PATH: WIC's DecodePixelWidth reads the embedded thumbnail preview
        // or subsamples during JPEG decode — constant memory.
        try
        {
            // First try: WIC decodes straight to the requested width; anything that throws here,
            // including a path Uri rejects, falls to the stream decode below.
            var img = new BitmapImage();
            img.BeginInit();
            img.UriSource = new Uri(path);
            img.DecodePixelWidth = width;
            img.CacheOption = BitmapCacheOption.OnLoad; // LAW 101.2: decoding is reading — no source handle stays open
            img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            img.EndInit();
            img.Freeze();
            // Rotation is applied only when upright mode is on and the extension is jpg, jpeg,
            // jfif or png.
            return ShotCrypto.UprightByDefault && MayCarryTurn(path)
                ? PhotoUpright.Turn(img, PhotoUpright.Degrees(path)) : img;
        }
        catch (Exception qe)
        {
            Log.Write("[thumb] fast decode failed for \"" + Path.GetFileName(path) + "\": " + qe.Message);
        }
        try
        {
            // Second try: decode the first frame from a stream, read its orientation from that
            // frame, then shrink if needed.
            using var s = File.OpenRead(path);
            var dec = BitmapDecoder.Create(s, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
            BitmapSource src = dec.Frames[0];
            int deg = ShotCrypto.UprightByDefault ? PhotoUpright.Degrees(dec.Frames[0]) : 0;
            // Cap the in-memory size: a folder can hold hundreds of huge photos.
            double scale = width / (double)Math.Max(1, src.PixelWidth);
            if (scale < 1) { var small = new TransformedBitmap(src, new ScaleTransform(scale, scale)); small.Freeze(); src = small; }
            else src.Freeze();
            return deg != 0 ? PhotoUpright.Turn(src, deg) : src;
        }
        catch (Exception e)
        {
            Log.Write("[thumb] stream decode failed for \"" + path + "\": " + e.Message);
            // Null tells every caller to leave the picture empty.
            return null;
        }
    }
    // EXIF-orientation check — JPEG/PNG only.
    static bool MayCarryTurn(string path)
    {
        string e = Path.GetExtension(path).ToLowerInvariant();
        return e == ".jpg" || e == ".jpeg" || e == ".jfif" || e == ".png";
    }

    // Does the tile's own picture read as the PHOTO ITSELF?
    bool PictureFileShowsItself
        => (Source.AppName == "Image" || AnyPhotoFileShowsItself)
           && IsImageFile(Source.Target) && File.Exists(Source.Target);
    /// <summary>
    /// Case-insensitive extension test; a null or empty path is never an image.
    /// </summary>
    static bool IsImageFile(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" or ".jpg" or ".bmp" or ".gif" or ".tif" or ".jpeg" or ".webp" or ".tiff" or ".jfif" => true,
            _ => false
        };
    }
    /// <summary>
    /// Width for big thumbnails and playlist covers; icons decode at 96.
    /// </summary>
    internal static int ThumbDecodeWidth = 158;

    // Changing this never reloads: it reads the same cached thumb.
    public static string TileArt = "a";
    // Disk files the index surfaces as searchable tiles read as plain file
    // tiles unless this is on.
    public static bool DiskFilesAsFolders = false;
    public static bool AnyPhotoFileShowsItself = true;

    /// <summary>
    /// Keys are the plain picture path, or "disk:" plus the target for disk previews, so the two
    /// never collide.
    /// </summary>
    static readonly ConcurrentDictionary<string, ImageSource> _thumbCache = new();
    internal static int CachedThumbs => _thumbCache.Count;
    internal static int CachedIcons => _iconCache.Count;
    /// <summary>
    /// Clearing drops the shared cache only; tiles that already loaded keep their own _thumb and do
    /// not ask again.
    /// </summary>
    internal static void ForgetDecodedThumbs() => _thumbCache.Clear();

    ImageSource _icon;
    /// <summary>
    /// One attempt per tile: after the first read the stored icon, even null, is returned as is.
    /// </summary>
    bool _iconTried;

    // Proper file photos decode OFF the UI thread and cache by path. Kept
    // separate from the app-icon path so a jpg's icon is its own picture.
    public ImageSource AppIcon
    {
        get
        {
            if (_iconTried) return _icon;
            _iconTried = true;
            string p = null;
            bool plain = false;
            // A picture-like block uses its existing screenshot; failing that, an image file that
            // shows itself uses the target and the plain decoder.
            if ((Source.AppName == "Image" || IsLive || HasContentThumb) && !string.IsNullOrEmpty(Source.ScreenshotPath) && File.Exists(Source.ScreenshotPath))
                p = Source.ScreenshotPath;                       // a picture IS its own image (live, too)
            else if (PictureFileShowsItself) { p = Source.Target; plain = true; }
            if (p != null)
            {
                // The "img:" prefix keeps decoded pictures apart from extracted app icons, which
                // are keyed by the bare path.
                if (_iconCache.TryGetValue("img:" + p, out var cached)) return _icon = cached;
                // The scheduler comes from the calling thread, so this getter must be read on the
                // UI thread, as bindings do.
                var ui = TaskScheduler.FromCurrentSynchronizationContext();
                Task.Run(() => plain ? LoadPlainBitmap(p, 96) : ShotCrypto.LoadBitmap(p, 96)).ContinueWith(t =>
                {
                    // A failed decode raises nothing, and since _iconTried is set it is never
                    // retried.
                    if (t.Result == null) return;
                    _icon = t.Result;
                    // Past 400 entries, 100 keys are dropped in whatever order the dictionary
                    // enumerates them, not by age.
                    if (_iconCache.Count > 400) foreach (string k in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(_iconCache.Keys, 100)))
                        _iconCache.TryRemove(k, out _);
                    _iconCache["img:" + p] = _icon;
                    PropertyChanged?.Invoke(this, new(nameof(AppIcon)));
                    PropertyChanged?.Invoke(this, new(nameof(IconVis)));
                    PropertyChanged?.Invoke(this, new(nameof(GlyphVis)));
                }, ui);
                return null;   // ← the icon path must stop HERE, or else it reloads the SAME file as the app icon and decodes every thumbnail twice
            }
            if (IsAudio) return null;   // a music tile owns its glyph — the backing file's folder may have a registered icon
            // The executable path wins over the target; a missing file on both gives no icon.
            string path = !string.IsNullOrEmpty(Source.ExePath) && File.Exists(Source.ExePath) ? Source.ExePath
                : !string.IsNullOrEmpty(Source.Target) && File.Exists(Source.Target) ? Source.Target : null;
            if (path == null) return null;
            // A cached null also counts as a hit, so a path that gave no icon is not extracted
            // again.
            if (_iconCache.TryGetValue(path, out var ci)) return _icon = ci;
            try
            {
                // Icon extraction runs synchronously on the calling thread, unlike the picture
                // branch.
                using var ico = System.Drawing.Icon.ExtractAssociatedIcon(path);
                if (ico != null)
                {
                    var bs = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                        ico.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    bs.Freeze();
                    _icon = bs;
                }
            }
            catch
            {
                _icon = null;
            }
            // This branch clears the whole cache past 400 entries instead of trimming it, and
            // stores null results too.
            if (_iconCache.Count > 400) _iconCache.Clear();
            _iconCache[path] = _icon;
            return _icon;
        }
    }
    /// <summary>
    /// Reading either visibility reads AppIcon, which starts its load on first use.
    /// </summary>
    public Visibility IconVis => !IsPortal && AppIcon != null ? Visibility.Visible : Visibility.Collapsed;
    public Visibility GlyphVis => IsPortal || AppIcon != null ? Visibility.Collapsed : Visibility.Visible;

    // ---- THE HERO TILE: one picture fills the tile ----------------------
    static readonly System.Windows.Media.Brush MoreCoin = FrozenBrush(0x7C, 0x3A, 0xED);

    /// <summary>
    /// Reading HeroVis reads Thumb, which starts the thumbnail load the first time.
    /// </summary>
    public Visibility HeroVis => HeroEligible && Thumb != null ? Visibility.Visible : Visibility.Collapsed;
    public Visibility HeroAVis => Visibility.Collapsed;
    public Visibility HeroBVis => Visibility.Collapsed;
    public Visibility IconRowVis => IsPlaylist || HeroVis == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// TileArt "off" disables the hero picture for every tile; structural, folder, live and
    /// playlist tiles never get one.
    /// </summary>
    bool HeroEligible => TileArt != "off" && !IsPortal && !IsDiskFolder && !IsChainHit && !IsLive && !IsPlaylist && Source.Id != -777000001L;

    bool HeroBadgeIsIcon => Source.AppName != "Image" && !HasContentThumb && AppIcon != null;
    public Visibility HeroBadgeVis => Visibility.Collapsed;
    public Visibility HeroBadgeTextVis => Visibility.Collapsed;
    /// <summary>
    /// An extension of one to four characters wins ("report.docx" gives "DOCX"); otherwise the app
    /// name is cut to four letters, so "Explorer" gives "EXPL".
    /// </summary>
    public string HeroBadgeText
    {
        get
        {
            string ext = Path.GetExtension(Source.Target ?? "").TrimStart('.').ToUpperInvariant();
            if (ext.Length > 0 && ext.Length <= 4) return ext;
            string app = (Source.AppName ?? "").ToUpperInvariant();
            if (app.Length > 4) app = app.Substring(0, 4);
            return app;
        }
    }
    /// <summary>
    /// Unknown badge texts fall back to the slate colour; Ui.Brush is called on every get.
    /// </summary>
    public Brush HeroBadgeTextBg
        => HeroBadgeText switch
        {
            "PDF" => Ui.Brush("#C0453F"), "DOC" or "DOCX" => Ui.Brush("#2B5FB3"), "XLS" or "XLSX" => Ui.Brush("#1E7B45"),
            "PPT" or "PPTX" => Ui.Brush("#D0562B"), "MP4" or "MOV" or "MKV" => Ui.Brush("#4A3F9E"), _ => Ui.Brush("#4A5563")
        };
    /// <summary>
    /// Raised after a thumbnail arrives, because each of these visibilities depends on Thumb.
    /// </summary>
    void NotifyHero() { foreach (var n in new[] { nameof(HeroVis), nameof(HeroAVis), nameof(HeroBVis), nameof(IconRowVis), nameof(HeroBadgeVis) }) PropertyChanged?.Invoke(this, new(n)); }

    public Visibility PhoneVis => Source.Proc == "phone" ? Visibility.Visible : Visibility.Collapsed;

    // ---- the Bench: files pulled out of search and laid out as their own stage.
    // Bigger, reorderable, each with its own ✕ (a chain file, not a window tile).
    bool _onBench;
    /// <summary>
    /// Bench tiles change size and check rules, so every size property and CheckVis is raised with
    /// it.
    /// </summary>
    public bool OnBench
    {
        get => _onBench;
        set { if (_onBench == value) return; _onBench = value;
              foreach (var n in new[] { nameof(OnBench), nameof(BenchRemoveVis), nameof(TileSize), nameof(TileCorner), nameof(IconSize), nameof(IconCorner), nameof(GlyphSize), nameof(GlyphFont), nameof(CheckVis) }) PropertyChanged?.Invoke(this, new(n)); }
    }
    public Visibility BenchRemoveVis => _onBench ? Visibility.Visible : Visibility.Collapsed;

    // ---- the stage's chain list (below the search strip).
    public bool IsDiskFile => Source.Proc == "__diskfile";
    // Off by default: a disk-file hit reads as a plain file tile.
    public bool IsDiskFolder => IsDiskFile && DiskFilesAsFolders;
    public Visibility DiskFolderVis => IsDiskFolder ? Visibility.Visible : Visibility.Collapsed;
    public Visibility NotDiskFileVis => (IsDiskFolder || IsChainHit) ? Visibility.Collapsed : Visibility.Visible;
    public bool IsChainHit => Source.Proc == "__chainhit__";
    public Visibility ChainHitVis => IsChainHit ? Visibility.Visible : Visibility.Collapsed;
    public Visibility NotChainHitVis => (IsChainHit || IsYouTubeHit) ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Only ordinary tiles with a positive id can take a quick reminder.
    /// </summary>
    public bool QuickRemindable
        => !IsPortal && !IsDiskFile && !IsChainHit && !IsLive
            && !IsProducer && !IsAssembler && Source.Id > 0;   // real native tiles only
    /// <summary>
    /// Same "chain:" parse as PortalChainId; 0 means no chain.
    /// </summary>
    public long ChainHitId => IsChainHit && (Source.Target?.StartsWith("chain:") ?? false)
        && long.TryParse(Source.Target.Substring(6), out long cid) ? cid : 0;
    public string ChainHitName => IsChainHit ? Store.TitleCore(Source.Title) : "";
    // The chain's own leading icon (emoji or bullet) — the card paints this big above its name.
    public string ChainHitGlyph
    {
        // Skips leading characters that are neither letter, digit nor space, stepping two for a
        // surrogate pair so an emoji stays whole: "📚 Reading" gives "📚", while "Reading" falls
        // back to "⛓".
        get
        {
            if (!IsChainHit) return "";
            string s = Source.Title.Trim();
            int i = 0;
            while (i < s.Length && !char.IsLetterOrDigit(s[i]) && !char.IsWhiteSpace(s[i]))
                i += char.IsSurrogatePair(s, i) ? 2 : 1;
            var g = s.Substring(0, i).Trim();
            return g.Length > 0 ? g : "⛓";
        }
    }
    /// <summary>
    /// For chain cards the window-title field carries the count text, such as "12 blocks", which
    /// LeadingCount reads.
    /// </summary>
    public string ChainHitCount => IsChainHit ? Source.WindowTitle : "";
    public bool IsChainMore => IsChainHit && Source.Target == "chains:more";
    public bool IsFileListTile => IsChainHit && Source.Target == "files:list";
    public bool IsFileChain => IsFileListTile;
    /// <summary>Tiles that stand for a chain or a way out rather than a block of their own.</summary>
    public bool IsStructural => IsChainHit || IsPortal;
    public bool IsSeparator => IsStructural;
    public string ChainHitRibbon => IsChainMore ? "⛓  MORE CHAINS" : IsFileListTile ? "📊  MAKE A CHAIN" : "⛓  CHAIN";
    // The full size a card grows to when it opens.
    public double FullTileWidth => IsDiskFolder ? 111 : IsChainHit ? 196 : 158;
    // Chain cards drop the plain frame.
    public Thickness TileBorderThickness => (IsDiskFolder || IsChainHit) ? new Thickness(0) : new(1.4);

    bool _onSecond;
    public bool OnSecondStage
    {
        get => _onSecond;
        set
        {
            if (_onSecond == value) return;
            _onSecond = value;
            // Second-stage tiles are larger and show their name, check and a different click tip,
            // so all of these are raised.
            foreach (var n in new[] { nameof(TileSize), nameof(TileCorner), nameof(IconSize), nameof(IconCorner), nameof(GlyphSize), nameof(GlyphFont), nameof(StageNameVis), nameof(CheckVis), nameof(ClickTip) })
                PropertyChanged?.Invoke(this, new(n));
        }
    }

    // ---- peek: hover either result strip and the tiles grow a size --
    // just to READ the whole page, so search never needs a second click to
    // open something you can already see.
    bool _onPeek;
    public bool OnPeek { get => _onPeek; set => _onPeek = value; } // no notify: TileSize reads it with _onSecond already raised

    /// <summary>
    /// The bench takes precedence: a tile on both the bench and the second stage is Big, not Huge.
    /// </summary>
    bool Big => _onBench || _onSecond || _onPeek;
    bool Huge => _onSecond && !_onBench;

    /// <summary>
    /// A plain tile is 42, a bench, peek or bench-and-second-stage tile 63, and a second-stage-only
    /// tile 124; the other sizes follow the same three steps.
    /// </summary>
    public double TileSize => Huge ? 124 : Big ? 63 : 42;
    public double TileCorner => Huge ? 26 : Big ? 13.5 : 9;
    public double IconSize => Huge ? 77 : Big ? 39 : 26;
    public double IconCorner => Huge ? 17.5 : Big ? 9 : 6;
    public double GlyphSize => Huge ? 88 : Big ? 45 : 30;
    public double GlyphFont => Huge ? 43 : Big ? 22 : 15;
    public Visibility StageNameVis => Huge && !IsDiskFolder && !string.IsNullOrWhiteSpace(DisplayName) ? Visibility.Visible : Visibility.Collapsed;

    // ---- playlists ----
    bool _isPlayingNow;
    public bool IsPlayingNow
    {
        get => _isPlayingNow;
        set { if (_isPlayingNow == value) return; _isPlayingNow = value; PropertyChanged?.Invoke(this, new(nameof(IsPlayingNow))); }
    }
    /// <summary>
    /// Playlists are marked by the plain "playlist" Proc, without underscores.
    /// </summary>
    public bool IsPlaylist => Source.Proc == "playlist";
    public Visibility PlaylistVis => IsPlaylist ? Visibility.Visible : Visibility.Collapsed;

    // Cover path and track count of a playlist, supplied by the host.
    public static Func<long, (string, int)> PlaylistArtOf;
    (string, int)? _plInfo;
    /// <summary>
    /// The cover and its asked flag give one load per tile until RefreshPlaylistArt resets them.
    /// </summary>
    ImageSource _plCover;
    bool _plCoverAsked;

    (string, int) PlInfo
    {
        // Asked once; a missing or throwing hook caches (null, 0) until RefreshPlaylistArt clears
        // it.
        get
        {
            if (_plInfo is (string, int) known) return known;
            (string, int) info = (null, 0);
            try
            {
                if (IsPlaylist && PlaylistArtOf != null) info = PlaylistArtOf(Source.Id);
            }
            catch
            {
            }
            _plInfo = info;
            return info;
        }
    }
    public ImageSource PlaylistCover
    {
        get
        {
            // Non-playlists and tiles already asked return the stored cover, possibly null.
            if (_plCoverAsked || !IsPlaylist) return _plCover;
            _plCoverAsked = true;
            string p = PlInfo.Item1;
            if (string.IsNullOrEmpty(p)) return null;
            // The cover shares the thumbnail cache keyed by its path, so a screenshot and a cover
            // of the same file share one decode.
            if (_thumbCache.TryGetValue(p, out var cached)) return _plCover = cached;
            var ui = TaskScheduler.FromCurrentSynchronizationContext();
            Task.Run(() => ShotCrypto.LoadBitmap(p, ThumbDecodeWidth)).ContinueWith(t =>
            {
                // Unlike Thumb, this path stores without trimming the cache and raises even when
                // the load gave null.
                _plCover = t.Result;
                if (t.Result != null) _thumbCache[p] = t.Result;
                foreach (var n in new[] { nameof(PlaylistCover), nameof(PlaylistCoverVis), nameof(PlaylistNoCoverVis) })
                    Notify(n);
            }, ui);
            return null;
        }
    }
    public Visibility PlaylistCoverVis => PlaylistCover == null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility PlaylistNoCoverVis => PlaylistCover == null ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// One gives "1 track"; zero and anything else use the plural, such as "0 tracks".
    /// </summary>
    public string PlaylistTracksText => PlInfo.Item2 == 1 ? "1 track" : $"{PlInfo.Item2} tracks";
    public double NameMaxHeight => IsPlaylist ? 17 : 34;
    /// <summary>
    /// The expand coin depends on the track count, so its cached state is reset along with the
    /// cover and info, and all dependent properties are raised.
    /// </summary>
    public void RefreshPlaylistArt()
    {
        _plInfo = null;
        _plCover = null;
        _plCoverAsked = false;
        _restCoin = null;
        _restCoinAsked = false;
        foreach (var n in new[] { nameof(PlaylistCover), nameof(PlaylistCoverVis), nameof(PlaylistNoCoverVis), nameof(PlaylistTracksText), nameof(ExpandCoinVis), nameof(CoinFill), nameof(LaneZ) })
            Notify(n);
    }

    // ---- groups of linked tiles ----
    Brush _groupCore;
    Brush _groupHalo;
    Brush _groupEdge;
    bool _linkedToPrev;
    bool _listOpen;

    public long GroupId { get; set; }
    public Brush GroupCore
    {
        get => _groupCore;
        // Brushes compare by reference, so an equal-looking new brush still raises.
        set { if (_groupCore == value) return; _groupCore = value; Notify(nameof(GroupCore)); }
    }
    public Brush GroupHalo
    {
        get => _groupHalo;
        set { if (_groupHalo == value) return; _groupHalo = value; Notify(nameof(GroupHalo)); }
    }
    public Brush GroupEdge
    {
        get => _groupEdge;
        set
        {
            if (_groupEdge == value) return;
            _groupEdge = value;
            // CoinFill prefers the group edge colour, so changing the edge also raises it.
            Notify(nameof(GroupEdge));
            Notify(nameof(GroupEdgeVis));
            Notify(nameof(CoinFill));
        }
    }
    void Notify(string p) => PropertyChanged?.Invoke(this, new(p));
    public Visibility GroupEdgeVis => GroupEdge == null ? Visibility.Collapsed : Visibility.Visible;
    public bool LinkedToPrev
    {
        get => _linkedToPrev;
        set
        {
            if (_linkedToPrev == value) return;
            _linkedToPrev = value;
            PropertyChanged?.Invoke(this, new(nameof(GroupLinkVis)));
            PropertyChanged?.Invoke(this, new(nameof(ChainLinkIconVis)));
        }
    }
    public Visibility GroupLinkVis => _linkedToPrev ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// ExpandedFrom, Tucked and SelfTile are plain host state and raise no change.
    /// </summary>
    public long ExpandedFrom { get; set; }
    public bool Tucked { get; set; }
    public bool SelfTile { get; set; }
    /// <summary>
    /// Opening the list also keeps the coin visible, lifts LaneZ and switches the click tip.
    /// </summary>
    public bool ListOpen
    {
        get => _listOpen;
        set
        {
            if (_listOpen == value) return;
            _listOpen = value;
            PropertyChanged?.Invoke(this, new(nameof(ListOpenVis)));
            PropertyChanged?.Invoke(this, new(nameof(ExpandCoinVis)));
            PropertyChanged?.Invoke(this, new(nameof(LaneZ)));
            PropertyChanged?.Invoke(this, new(nameof(ClickTip)));
        }
    }
    public Visibility ListOpenVis => _listOpen ? Visibility.Visible : Visibility.Collapsed;

    // ---- the expand coin on a tile that opens to more blocks ----
    public static Func<long, bool, Brush> ExpandCoinOf;
    /// <summary>
    /// Host hooks; RestCoin treats a missing hook as no coin.
    /// </summary>
    public static Func<long, bool> PortalHasBlocks;
    public static Func<long, bool> IsMusicChainOf;
    Brush _restCoin;
    bool _restCoinAsked;

    /// <summary>
    /// Decided once per tile: "more" and file-list cards get the violet coin, a chain card with a
    /// positive id and a nonzero count asks the host, a music playlist with tracks asks with true,
    /// and a portal with blocks asks for its chain. A throwing hook leaves null; only
    /// RefreshPlaylistArt asks again.
    /// </summary>
    Brush RestCoin
    {
        get
        {
            if (_restCoinAsked) return _restCoin;
            _restCoinAsked = true;
            try
            {
                if (IsChainHit)
                {
                    if (IsChainMore || IsFileListTile) _restCoin = MoreCoin;
                    else if (ChainHitId > 0 && LeadingCount(ChainHitCount) > 0) _restCoin = ExpandCoinOf?.Invoke(ChainHitId, false);
                }
                else if (IsPlaylist && PlInfo.Item2 > 0 && (IsMusicChainOf?.Invoke(Source.Id) ?? false))
                    _restCoin = ExpandCoinOf?.Invoke(Source.Id, true);
                else if (IsPortal && PortalChainId > 0 && (PortalHasBlocks?.Invoke(PortalChainId) ?? false))
                    _restCoin = ExpandCoinOf?.Invoke(PortalChainId, false);
            }
            catch
            {
                _restCoin = null;
            }
            return _restCoin;
        }
    }
    static Brush FrozenBrush(byte r, byte g, byte b)
    {
        var br = new SolidColorBrush(Color.FromRgb(r, g, b));
        br.Freeze();
        return br;
    }
    // The number a count text starts with ("12 blocks" → 12).
    static int LeadingCount(string s)
    {
        // Leading spaces are skipped and digits read until the first non-digit: "  12 blocks"
        // gives 12, and "blocks" gives 0.
        int i = 0, n = 0;
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        while (i < s.Length && char.IsDigit(s[i]))
        {
            n = n * 10 + (s[i] - '0');
            i++;
            // Stopping once past a million keeps a long digit run from overflowing the int.
            if (n > 1000000) break;
        }
        return n;
    }
    /// <summary>
    /// An open list keeps the coin visible even when there is no rest coin.
    /// </summary>
    public Visibility ExpandCoinVis => !_listOpen && RestCoin == null ? Visibility.Collapsed : Visibility.Visible;
    public Brush CoinFill => GroupEdge ?? RestCoin;

    public string ClickTip
    {
        get
        {
            if (IsChainMore) return "» Click to lay out every chain with these words";
            if (IsFileListTile) return "» Click to make these files a chain, newest first";
            if (IsPlaylist && (IsMusicChainOf?.Invoke(Source.Id) ?? false))
                return _listOpen ? "Click to collapse — its tracks tuck away" : "Click to expand — its tracks follow it";
            // && binds before ||, so anything that is neither a chain card nor a second-stage
            // portal, or has no visible coin, just opens; only those two kinds with a coin get the
            // expand or collapse wording.
            if (!IsChainHit && !(IsPortal && _onSecond) || ExpandCoinVis != Visibility.Visible) return "Click to open";
            return _listOpen ? "« Click to collapse — its blocks tuck away" : "» Click to expand — its blocks follow it";
        }
    }

    bool _arrowIn;
    public bool ArrowIn
    {
        get => _arrowIn;
        set { if (_arrowIn == value) return; _arrowIn = value; PropertyChanged?.Invoke(this, new(nameof(SongArrowVis))); }
    }
    public Visibility SongArrowVis => _arrowIn ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The chain-link icon is the inverse of GroupLinkVis: it shows on the first tile of a linked
    /// group.
    /// </summary>
    public Visibility ChainLinkIconVis => _linkedToPrev ? Visibility.Collapsed : Visibility.Visible;

    bool _isPinnedPreview;
    public bool IsPinnedPreview
    {
        get => _isPinnedPreview;
        set { if (_isPinnedPreview == value) return; _isPinnedPreview = value; PropertyChanged?.Invoke(this, new(nameof(IsPinnedPreview))); }
    }
    /// <summary>
    /// Shown when there is no existing screenshot and the target is not a picture that shows
    /// itself.
    /// </summary>
    public Visibility NoShotVis
        => (Source.ScreenshotPath == null || !File.Exists(Source.ScreenshotPath)) && !PictureFileShowsItself
            ? Visibility.Visible : Visibility.Collapsed;

    // ---- the tile's big picture ----
    // Turns a disk file into a preview image path, supplied by the host.
    public static Func<string, Task<string>> DiskPreview;
    ImageSource _thumb;
    bool _thumbRequested;

    /// <summary>
    /// The host's DiskPreview runs on the thread pool and gives a preview path, which is decoded
    /// there; a fault or null result leaves the tile as it was. Success trims the cache past 800 by
    /// dropping 200 keys, then stores it under "disk:" plus the target.
    /// </summary>
    void RequestDiskPreview(string target)
    {
        var ui = TaskScheduler.FromCurrentSynchronizationContext();
        Task.Run(async () =>
        {
            string preview = await DiskPreview(target);
            return preview != null ? ShotCrypto.LoadBitmap(preview, ThumbDecodeWidth) : null;
        }).ContinueWith(t =>
        {
            if (t.IsFaulted || t.Result == null) return;
            _thumb = t.Result;
            if (_thumbCache.Count > 800) foreach (string k in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(_thumbCache.Keys, 200)))
                _thumbCache.TryRemove(k, out _);
            _thumbCache["disk:" + target] = t.Result;
            PropertyChanged?.Invoke(this, new(nameof(Thumb)));
            NotifyHero();
        }, ui);
    }

    /// <summary>
    /// One request per tile: an existing screenshot is decoded, otherwise a self-showing picture
    /// uses the plain decoder, and a disk file goes through the host preview; every other case
    /// stays null. The getter returns null now, and the continuation raises Thumb and the hero
    /// visibilities when the picture arrives.
    /// </summary>
    public ImageSource Thumb
    {
        get
        {
            if (_thumbRequested) return _thumb;
            _thumbRequested = true;
            string p = Source.ScreenshotPath;
            bool plain = false;
            if ((string.IsNullOrEmpty(p) || !File.Exists(p)))
            {
                if (PictureFileShowsItself) { p = Source.Target; plain = true; }
                else if (DiskPreview != null && IsDiskFile && !string.IsNullOrWhiteSpace(Source.Target))
                {
                    // A cached disk preview is used at once without calling the host.
                    if (_thumbCache.TryGetValue("disk:" + Source.Target, out var cachedIcon)) return _thumb = cachedIcon;
                    RequestDiskPreview(Source.Target);
                    return null;
                }
                else return null;
            }
            if (_thumbCache.TryGetValue(p, out var cached))
                return _thumb = cached;
            var ui = TaskScheduler.FromCurrentSynchronizationContext();
            Task.Run(() =>
            {
                ImageSource img = plain ? LoadPlainBitmap(p, ThumbDecodeWidth) : ShotCrypto.LoadBitmap(p, ThumbDecodeWidth);
                if (img == null && PictureFileShowsItself) img = LoadPlainBitmap(Source.Target, ThumbDecodeWidth);   // a plain PICTURE FILE as its own thumbnail (an encrypted shot stays nothing)
                return img;
            }).ContinueWith(t =>
            {
                // The result is stored and announced even when null, so bindings settle on the
                // empty state.
                _thumb = t.Result;
                if (t.Result != null)
                {
                    if (_thumbCache.Count > 800) foreach (string k in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(_thumbCache.Keys, 200)))
                        _thumbCache.TryRemove(k, out _);
                    _thumbCache[p] = t.Result;
                }
                PropertyChanged?.Invoke(this, new(nameof(Thumb)));
                NotifyHero();
            }, ui);
            return null;
        }
    }

    /// <summary>
    /// Compared with local now, so a future time also reads "just now"; 90 seconds gives "1m ago",
    /// 5 hours "5h ago", and a day or more shows month abbreviation and day.
    /// </summary>
    static string Friendly(DateTime t)
    {
        TimeSpan ago = DateTime.Now - t;
        if (ago.TotalMinutes < 1) return "just now";
        if (ago.TotalMinutes < 60) return $"{(int)ago.TotalMinutes}m ago";
        if (ago.TotalHours < 24) return $"{(int)ago.TotalHours}h ago";
        return t.ToString("MMM d");
    }
}
