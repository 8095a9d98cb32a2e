using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Recall;

/// <summary>One chain as the rail shows it: a bordered, coloured box titled with the chain name,
/// holding one tile per block. The active chain shows its own controls; INACTIVE chains show a
/// small "chain" tag.</summary>
public class ChainVM : INotifyPropertyChanged
{
    public string Title { get; init; } = "";
    public string Name { get; init; } = "";
    public long ChainId { get; init; }
    public List<BlockVM> Blocks { get; init; } = new();

    /// Just the words in the title — what the box's NAME reads as, without the symbols
    /// in front of it.
    public string PlainTitle
    {
        get
        {
            // The name starts at its first letter or digit — wherever that falls, so a chain
            // of emoji, punctuation or a bare number reads as itself.
            string t = (Title ?? "").Trim();
            int i = 0;
            while (i < t.Length)
            {
                // The check takes the whole code point at i, so a letter outside the basic plane
                // is found too.
                if (char.IsLetterOrDigit(t, i)) break;
                // Steps over both halves of a surrogate pair together, so i never lands between
                // them. "📅  Monday" skips the emoji (2 chars) and two spaces, leaving "Monday".
                i += char.IsSurrogatePair(t, i) ? 2 : 1;
            }
            string plain = t[i..].Trim();
            // A title with no letter or digit at all leaves nothing after the scan, so the whole
            // trimmed title is returned instead.
            return plain.Length > 0 ? plain : t;
        }
    }

    private bool _isRecording;
    /// The chain is being recorded into: its header turns red and says so.
    public bool IsRecording
    {
        get => _isRecording;
        set
        {
            if (_isRecording == value) return;
            _isRecording = value;
            OnChanged(nameof(IsRecording));
            OnChanged(nameof(ActiveLabel)); OnChanged(nameof(ActiveFg)); OnChanged(nameof(ActiveTint));
            OnChanged(nameof(ChipGlyph));
            OnChanged(nameof(StageTitlePretty));
            OnChanged(nameof(TitleOpacity)); OnChanged(nameof(GhostVis));
        }
    }

    private bool _flashRed;
    public bool FlashRed
    {
        get => _flashRed;
        set { if (_flashRed == value) return; _flashRed = value; OnChanged(nameof(FlashRed)); }
    }

    private string? _banner;
    private string? _bannerGlyph;
    /// A passing banner that speaks for the chain in place of its title, with an optional glyph.
    public void SetBanner(string text, string? glyph = null)
    {
        if (_banner == text && _bannerGlyph == glyph) return;
        _banner = text;
        _bannerGlyph = glyph;
        OnChanged(nameof(ActiveLabel)); OnChanged(nameof(ActiveFg)); OnChanged(nameof(ActiveTint));
        OnChanged(nameof(ChipGlyph));
        OnChanged(nameof(StageTitlePretty));
        OnChanged(nameof(TitleOpacity)); OnChanged(nameof(GhostVis));
    }

    private bool _isStage;
    /// The front of the near rail.
    public bool IsStage
    {
        get => _isStage;
        set
        {
            if (_isStage == value) return;
            _isStage = value;
            OnChanged(nameof(IsStage));
            OnChanged(nameof(HistoryWord));
            OnChanged(nameof(ActiveLabel));
            OnChanged(nameof(StageTitleVis));
            OnChanged(nameof(PlainTitleVis));
            OnChanged(nameof(DeletableVis));
            OnChanged(nameof(TypeTagVis));
            OnChanged(nameof(GhostVis));
            OnChanged(nameof(NamingVis));
            OnChanged(nameof(SaveAskVis));
        }
    }

    public string HistoryWord => "CHAINS";

    /// The stage's title shows only while its name isn't being set or edited.
    public Visibility StageTitleVis => _isStage && !IsBench && !IsNaming && !_nameEditing ? Visibility.Visible : Visibility.Collapsed;
    /// The name a lane shows while its name isn't being EDITED — the stage's own title yields
    /// its place to the editor, and puts it back as soon as the edit ends.
    public Visibility PlainTitleVis => !IsNaming && !_nameEditing && (!_isStage || IsBench)
        ? Visibility.Visible
        : Visibility.Collapsed;
    /// The name a lane reads as — just its letters, in caps and letter-spaced.
    public string StageName => Spaced(PlainTitle.ToUpperInvariant());

    /// Letter-spaces a string: one space between letters, three between words.
    public static string Spaced(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length * 2);
        foreach (char c in s)
        {
            if (c == ' ') { sb.Append("   "); continue; }
            // No space goes after a word gap or at the very start. "AB CD" becomes "A B   C D".
            if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
            sb.Append(c);
        }
        return sb.ToString();
    }

    public string StageTitlePretty =>
        IsEmptyRail
            // A chain that is EXISTING (it has an id) yet holds nothing — every block tucked
            // away or deleted, or one built empty, say. A chain just cleared shows the
            // plain placeholder instead.
            ? (ChainId > 0 && !ClearedChains.Contains(ChainId) && !string.IsNullOrWhiteSpace(PlainTitle)
                ? $"{PlainTitle}  ·  empty — drop or capture blocks"
                : "Nothing here yet — capture or drop blocks to build a chain")
            : PlainTitle;
    /// Chains that were just cleared: an empty one of these reads as the plain placeholder.
    public static readonly HashSet<long> ClearedChains = new();
    /// The font the stage's NAME is drawn in.
    public static string StageFontName { get; set; } = "Bahnschrift SemiBold";

    /// Nothing on the rail but self-record slots, no banner, and not the bench.
    public bool IsEmptyRail => !Blocks.Any(b => !b.SelfTile) && !IsBench && string.IsNullOrEmpty(_banner);

    /// <summary>
    /// Also shows on an empty bench, even though IsEmptyRail is never true for the bench.
    /// </summary>
    public Visibility GhostVis => (_isStage && IsEmptyRail) || (IsBench && Blocks.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
    /// The placeholder reads dimmer than a real name.
    public double TitleOpacity => IsEmptyRail ? 0.62 : 1;
    public FontStyle TitleStyle => IsEmptyRail ? FontStyles.Italic : FontStyles.Normal;
    /// The glyph on the chain's chip.
    public string ChipGlyph => !string.IsNullOrEmpty(_banner) && !string.IsNullOrEmpty(_bannerGlyph) ? _bannerGlyph
        : _isRecording ? "⏺"
        : IsVideoProject ? "🎬"
        : IsSearch || (!_isStage && !string.IsNullOrEmpty(_banner)) ? "🔎"
        : IsBench ? "♫"
        : _isStage ? "⛓"
        : "🔗";
    /// <summary>
    /// Any brush that isn't a solid colour falls back to SlateGray.
    /// </summary>
    public Color ActiveColor => (ActiveFg as System.Windows.Media.SolidColorBrush)?.Color ?? System.Windows.Media.Colors.SlateGray;
    /// The chain's colour faded back toward white.
    public System.Windows.Media.Color ActiveTint
    {
        // Keeps 16% of each channel's distance from white, with the cast truncating. #D32F2F gives
        // 255 − 44 × 0.16 = 247.96 → 247 red and 255 − 208 × 0.16 = 221.72 → 221 green and blue.
        get { var a = ActiveColor; return System.Windows.Media.Color.FromRgb(
            (byte)(255 - (255 - a.R) * 0.16), (byte)(255 - (255 - a.G) * 0.16), (byte)(255 - (255 - a.B) * 0.16)); }
    }
    /// The stage's type — one font per box, so every chip refonts together.
    public string StageFont => StageFontName;

    /// What the chain's header reads: a banner if one is up, otherwise the chain's state and name.
    public string ActiveLabel
    {
        get
        {
            // A banner outranks every state below, recording included.
            if (!string.IsNullOrEmpty(_banner)) return _banner;
            // The stage's header always names the full chain. The search and empty wordings
            // further down only reach lanes that are not the stage.
            if (_isStage && !IsBench) return $"F U L L   C H A I N :   {Spaced(PlainTitle.ToUpperInvariant())}";
            if (IsSearch && Blocks.Count == 0)
                // A search with nothing found — the banner says so until a block arrives.
                return $"N O   M A T C H E S   F O R   “{Name}”";
            if (IsSearch && IsRelated) return Spaced(Name.ToUpperInvariant());
            if (IsSearch) return "S E A R C H   B L O C K S   F O U N D";
            if (IsEmptyRail) return "E M P T Y   —   D R O P   A   B L O C K   H E R E";
            if (_isRecording) return $"{PlainTitle}   —   R E C O R D I N G";
            if (IsVideoProject) return $"🎬   {PlainTitle}   ·   V I D E O   C H A I N";
            return PlainTitle;
        }
    }

    /// The colour of the chain's NAME — red while recording.
    public System.Windows.Media.Brush ActiveFg => _isRecording ? B("#D32F2F")
        : IsVideoProject ? B("#C0453F")
        : TitleFg;

    private bool _isActive;
    /// The chain currently at the front of things: its own controls shown.
    public bool IsActive
    {
        get => _isActive;
        set { if (_isActive == value) return; _isActive = value; OnChanged(nameof(IsActive)); OnChanged(nameof(ActiveVis));
              OnChanged(nameof(InactiveVis)); OnChanged(nameof(TypeTagVis)); OnChanged(nameof(DeletableVis));
              OnChanged(nameof(MakeChainVis)); OnChanged(nameof(MakeVideoChainVis));
              OnChanged(nameof(PinVis));
              OnChanged(nameof(FilterBarVis));
              OnChanged(nameof(StudioVis));
              OnChanged(nameof(ActiveLabel)); OnChanged(nameof(ActiveFg)); OnChanged(nameof(ActiveTint));
              OnChanged(nameof(ChipGlyph));
              OnChanged(nameof(StageTitlePretty));
              OnChanged(nameof(TitleOpacity)); OnChanged(nameof(GhostVis));
              OnChanged(nameof(ShowsFullTiles)); OnChanged(nameof(UntickVis));
              // Only IsActive decides here; it does not check whether the section is open, unlike
              // IsSectionOpen below.
              var ch = value ? Visibility.Visible : Visibility.Collapsed;
              foreach (var b in Blocks) b.CheckVis = ch; }
    }

    private bool _isSectionOpen;
    /// Whether this section's open on the shelf. NEVER persisted.
    public Visibility SectionBodyVis => _isSectionOpen ? Visibility.Visible : Visibility.Collapsed;
    public bool IsSectionOpen
    {
        get => _isSectionOpen;
        set { if (_isSectionOpen == value) return; _isSectionOpen = value; OnChanged(nameof(IsSectionOpen)); OnChanged(nameof(SectionBodyVis));
              OnChanged(nameof(ShowsFullTiles));
              // Uses ShowsFullTiles, so closing the section keeps the checkboxes while the chain
              // is still active.
              var ch = ShowsFullTiles ? Visibility.Visible : Visibility.Collapsed;
              foreach (var b in Blocks) b.CheckVis = ch; }
    }

    /// Whether the chain's blocks show FULLY — their own checkboxes and menu — rather
    /// than as small square blocks.
    public bool ShowsFullTiles => IsActive || _isSectionOpen;

    private bool _isPinned;
    public bool IsPinned
    {
        get => _isPinned;
        // No equality guard: every assignment raises both notifications, even one that sets the
        // same value.
        set { _isPinned = value; OnChanged(nameof(IsPinned)); OnChanged(nameof(PinLabel)); }
    }
    public string PinLabel => _isPinned ? "📌  Pinned" : "📌  Pin chain";
    /// <summary>
    /// Hidden on unsaved chains (id 0 or below) and while a veil hides the chips.
    /// </summary>
    public Visibility PinVis => _isActive && ChainId > 0 && !HidesChipsVeiled ? Visibility.Visible : Visibility.Collapsed;

    private bool _veiled;
    /// A chain IN motion: its chips STEP ASIDE until the motion settles.
    public bool Veiled
    {
        get => _veiled;
        set { if (_veiled == value) return; _veiled = value; OnChanged(nameof(PinVis)); OnChanged(nameof(DeletableVis)); OnChanged(nameof(TitleRenames)); }
    }

    /// Two switches decide what veiling does: whether the chips step aside, and whether the
    /// title stops renaming.
    public static bool VeiledHidesChips = true;
    public static bool VeiledTitleInert = true;
    /// <summary>
    /// Both static switches apply to every chain at once; a veiled chain is inert only while
    /// VeiledTitleInert is on.
    /// </summary>
    public bool TitleInert => _veiled && VeiledTitleInert;
    private bool HidesChipsVeiled => _veiled && VeiledHidesChips;
    public Visibility ActiveVis => _isActive ? Visibility.Visible : Visibility.Collapsed;

    /// The address the chain was sent to and how many emails went there.
    private string? _sentAddress;
    private int _sentCount;
    public string? SentAddress => _sentAddress;
    public void SetSent(string? address, int count)
    {
        _sentAddress = address; _sentCount = count;
        OnChanged(nameof(SentVis)); OnChanged(nameof(SentLabel)); OnChanged(nameof(SentTip));
    }
    /// <summary>
    /// Needs both a positive count and an address; SetSent(null, n) hides it.
    /// </summary>
    public Visibility SentVis => _sentCount > 0 && _sentAddress != null ? Visibility.Visible : Visibility.Collapsed;
    public string SentLabel => $"✉ {_sentCount} SENT";
    /// <summary>
    /// The plural drops only for exactly one email; 0 reads "0 emails".
    /// </summary>
    public string SentTip => $"{_sentCount} email{(_sentCount == 1 ? "" : "s")} sent to {_sentAddress} — click to see them";
    public Visibility InactiveVis => _isActive ? Visibility.Collapsed : Visibility.Visible;
    public Visibility TypeTagVis => !_isActive && !_isStage ? Visibility.Visible : Visibility.Collapsed;
    /// A chain with a name of its own that the user may rename.
    public bool Renameable { get; init; }
    public Visibility RenameVis => Renameable ? Visibility.Visible : Visibility.Collapsed;

    /// A day's chain whose name IS its date.
    public bool DayChain { get; init; }

    /// The title's an edit that RENAMES something — a chain, or a day. A search and the idle
    /// bench don't, and neither does a veiled chain whose title is inert.
    public bool TitleRenames => (Renameable || DayChain) && !TitleInert;
    /// <summary>
    /// Shown on the active or stage chain, for renameable chains and searches only, and never while
    /// the veil hides chips.
    /// </summary>
    public Visibility DeletableVis => (_isActive || _isStage) && (Renameable || IsSearch) && !HidesChipsVeiled
        ? Visibility.Visible : Visibility.Collapsed;
    /// A search gets clearer words: DELETE CHAIN was wrong on one — its captures live on.
    public string DeleteLabel => Renameable ? "🗑 DELETE CHAIN" : "✕ CLOSE SEARCH";

    private bool _hasSelection;
    /// Whether the chain holds ticked blocks.
    public bool HasSelection
    {
        // Set only; the value is read back through Selecting.
        set { if (_hasSelection == value) return; _hasSelection = value;
              OnChanged(nameof(UntickVis)); OnChanged(nameof(Selecting)); }
    }
    /// TRUE while a chain holds ticked blocks.
    public bool Selecting => _hasSelection;
    /// <summary>
    /// The untick control shows only on the active chain.
    /// </summary>
    public Visibility UntickVis => _isActive && _hasSelection ? Visibility.Visible : Visibility.Collapsed;
    /// A chain built first by a search: its title is the search term and the box is clearable.
    public bool IsSearch { get; init; }
    public bool IsRelated { get; init; }
    public Visibility MakeChainVis => _isActive ? Visibility.Visible : Visibility.Collapsed;

    /// A lit chain offers to BECOME a video project — a producer, an assembler and a
    /// YouTube destination, wired in along the rail.
    public Visibility MakeVideoChainVis => _isActive && ChainId > 0 ? Visibility.Visible : Visibility.Collapsed;
    public string MakeVideoChainLabel => IsVideoProject ? "🎬 ＋ ADD SEGMENT" : "🎬 MAKE VIDEO CHAIN";
    public string MakeVideoChainTip =>
        IsVideoProject
            ? "Add another video segment (a new producer). Each segment is its own section of the final video."
            : "Turn this chain into a video project: adds a producer, an assembler, a YouTube destination pinned at the end, and a 🎤 self-record slot after every block.";
    /// Today a video project stands on its own page instead, so no chain is one here.
    public bool IsVideoProject => false;
    public Visibility StudioVis => _isActive && ChainId > 0 && IsVideoProject ? Visibility.Visible : Visibility.Collapsed;
    private int _newCount;
    /// Blocks auto-captured since anyone last looked at this chain.
    public int NewCount { get => _newCount; set { if (_newCount == value) return; _newCount = value; OnChanged(nameof(NewCount)); OnChanged(nameof(NewLabel)); OnChanged(nameof(NewBadgeVis)); } }
    /// <summary>
    /// Only the count changes between the two; zero reads "✨ 0 new".
    /// </summary>
    public string NewLabel => _newCount == 1 ? $"✨ 1 new" : $"✨ {_newCount} new";
    /// <summary>
    /// Always collapsed, whatever NewCount holds.
    /// </summary>
    public Visibility NewBadgeVis => Visibility.Collapsed;

    /// A chain shows a plain, dim line over it while it's busy — scraping a playlist,
    /// driving a browser/app replay — so nothing ever looks frozen.
    private bool _chainBusy;
    private string _busyText = "";
    public bool ChainBusy { get => _chainBusy; set { if (_chainBusy == value) return; _chainBusy = value; OnChanged(nameof(ChainBusy)); OnChanged(nameof(BusyVis)); } }
    public string BusyText { get => _busyText; set { if (_busyText == value) return; _busyText = value; OnChanged(nameof(BusyText)); } }
    public Visibility BusyVis => _chainBusy ? Visibility.Visible : Visibility.Collapsed;

    /// The bench renders as a note rack, not a block strip.
    public bool IsBench { get; init; }
    public Visibility BenchVis => IsBench ? Visibility.Visible : Visibility.Collapsed;
    public Visibility BenchEqVis { get; init; } = Visibility.Collapsed;

    /// Whether the bench's list is playing — its button shows pause then.
    public bool BenchPlaying { get => _benchPlaying; set { if (_benchPlaying == value) return; _benchPlaying = value; OnChanged(nameof(BenchPlayGlyph)); } }
    public string BenchPlayGlyph => _benchPlaying ? "⏸" : "▶";
    private bool _benchPlaying;

    /// The lit bench's PHONE pill, lit while this chain is what goes down the wire now.
    public bool BenchPhoneOn { get => _benchPhoneOn; set { if (_benchPhoneOn == value) return; _benchPhoneOn = value; OnChanged(nameof(BenchPhoneOn)); OnChanged(nameof(BenchPhoneOpacity)); OnChanged(nameof(BenchPhoneTip)); } }
    /// <summary>
    /// Off dims the pill to 55% rather than hiding it.
    /// </summary>
    public double BenchPhoneOpacity => _benchPhoneOn ? 1.0 : 0.55;
    public string BenchPhoneTip => _benchPhoneOn
        ? "On the phone — every song you add re-sends automatically. Click to stop sending."
        : "Send this chain to the phone — it re-sends itself whenever you add to it";
    private bool _benchPhoneOn;

    // ── Naming ──────────────────────────────────────────────────────────────
    /// A lane being NAMED.
    public bool IsNaming { get; init; }
    public Visibility NamingVis => IsNaming || _nameEditing ? Visibility.Visible : Visibility.Collapsed;

    /// Hooks the host sets to answer questions about a chain by its id.
    public static Func<long, bool>? UnsavedChain;
    public static Func<long, bool>? SaveOffered;
    public static Func<long, int>? HiddenOnStage;
    public static Func<long, bool>? SavesInto;
    public static Func<long, string>? SaveIntoNameOf;

    /// The stage holds a saved chain whose changes aren't saved yet.
    public bool AsksName => _isStage && ChainId > 0 && UnsavedChain?.Invoke(ChainId) == true;

    private bool _nameEditing;
    public bool NameEditing { get => _nameEditing; set { if (_nameEditing == value) return; _nameEditing = value; NotifyNaming(); } }

    /// The stage on screen STILL NEEDS A NAME and a save is offered for it — shown only while
    /// the name isn't being edited.
    public Visibility SaveAskVis => !AsksName || _nameEditing
        || SaveOffered?.Invoke(ChainId) != true
        ? Visibility.Collapsed : Visibility.Visible;
    public Visibility SaveIntoVis => _isStage && ChainId > 0 && SavesInto?.Invoke(ChainId) == true
        ? Visibility.Visible : Visibility.Collapsed;
    public string SaveIntoTip => "Save the changes into \"" + (SaveIntoNameOf?.Invoke(ChainId)
        ?? "the chain it began as") + "\" — it becomes what you see here. ↶ Undo puts it back.";

    /// Blocks hidden from the chain on the stage.
    private int HiddenHere => _isStage && ChainId > 0 ? HiddenOnStage?.Invoke(ChainId) ?? 0 : 0;
    public Visibility UndoHideVis => HiddenHere > 0 ? Visibility.Visible : Visibility.Collapsed;
    public string UndoHideText => $"↶  {HiddenHere} hidden";

    /// <summary>
    /// Call after any host hook's answer may have changed. These values come from the hooks, so
    /// nothing else re-reads them.
    /// </summary>
    public void NotifyNaming()
    {
        OnChanged(nameof(UndoHideVis)); OnChanged(nameof(UndoHideText));
        OnChanged(nameof(SaveIntoVis)); OnChanged(nameof(SaveIntoTip));
        OnChanged(nameof(AsksName)); OnChanged(nameof(NameEditing));
        OnChanged(nameof(SaveAskVis)); OnChanged(nameof(NamingVis));
        OnChanged(nameof(StageTitleVis)); OnChanged(nameof(PlainTitleVis));
    }

    /// The naming lane carries no label.
    public Visibility LabelVis => IsNaming ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// An empty, purple naming lane; IsNaming hides its label and shows the naming controls.
    /// </summary>
    public static ChainVM NamingBench()
    {
        var purple = B("#5B3FE0");
        return new ChainVM
        {
            Title = "", Name = "", IsSearch = false, Renameable = false, IsNaming = true,
            Blocks = new List<BlockVM>(), CountLabel = "",
            TypeTag = "NEW CHAIN", TypeIcon = "✏",
            TypeTagBg = B("#EFEAFB"), TypeTagFg = purple,
            BorderBrush = purple, BorderThickness = new Thickness(3),
            TitleFg = purple, CountBg = B("#EFEAFB"), CountFg = purple
        };
    }

    public string CountLabel { get; init; } = "";   // e.g. "5 items"
    /// <summary>
    /// Shown on the bench only; other chains carry a CountLabel they never display.
    /// </summary>
    public Visibility CountVis => IsBench && !string.IsNullOrEmpty(CountLabel) ? Visibility.Visible : Visibility.Collapsed;
    public System.Windows.Media.Brush BorderBrush { get; init; } = System.Windows.Media.Brushes.Gray;
    public Thickness BorderThickness { get; init; } = new(1);
    public System.Windows.Media.Brush TitleFg { get; init; } = System.Windows.Media.Brushes.Gray;
    public System.Windows.Media.Brush CountBg { get; init; } = System.Windows.Media.Brushes.WhiteSmoke;
    public System.Windows.Media.Brush CountFg { get; init; } = System.Windows.Media.Brushes.Gray;
    public Visibility ClearVis { get; init; } = Visibility.Collapsed;   // search chains only
    public string TypeTag { get; init; } = "";
    public string TypeIcon { get; init; } = "";
    public System.Windows.Media.Brush TypeTagBg { get; init; } = System.Windows.Media.Brushes.WhiteSmoke;
    public System.Windows.Media.Brush TypeTagFg { get; init; } = System.Windows.Media.Brushes.Gray;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged(string p)
    {
        // The live list is brought into step before listeners hear that FilteredBlocks changed, so
        // anything reading ShownBlocks in response already sees the new members. Until ShownBlocks
        // is first read, nothing is synced.
        if (p == nameof(FilteredBlocks) && _shownLive) SyncShown();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }

    // ── Select all ──────────────────────────────────────────────────────────
    // It reads and writes the same BlockVM.IsSelected the individual block
    // checkboxes ride, so the two can never drift apart.
    /// Tickable blocks: the shown ones with a visible checkbox, holding something to
    /// send — chain and YouTube hits excluded.
    public List<BlockVM> Tickable() => FilteredBlocks
        .Where(b => b.CheckVis == Visibility.Visible && !b.IsChainHit && !b.IsYouTubeHit
                    && (b.Source.Id > 0 || b.IsDiskFile))
        .ToList();

    /// (picked, of) in ONE pass over the rail.
    private (int picked, int of) SelCounts()
    {
        // Built once per call so both counts come from the same snapshot. Each of the three Select
        // all properties still makes its own pass.
        var pool = Tickable();
        return (pool.Count(b => b.IsSelected), pool.Count);
    }
    public Visibility SelectAllVis => SelCounts().picked <= 0 ? Visibility.Collapsed : Visibility.Visible;
    public string SelectAllText
    {
        get
        {
            var (picked, of) = SelCounts();
            // With every tickable block picked, including none of none, it reads as all selected.
            // SelectAllVis hides that 0-of-0 case.
            return picked < of ? $"☑ Select all · {picked} of {of}" : $"✓ All {of} selected · Clear";
        }
    }
    public string SelectAllTip
    {
        get
        {
            var (picked, of) = SelCounts();
            return picked < of
                ? $"Tick all {of} on this rail"
                : "Untick everything on this rail";
        }
    }
    /// Re-read by the host AFTER it ticks a batch, instead of this notifying once per block.
    public void RefreshSelectAll() { OnChanged(nameof(SelectAllVis)); OnChanged(nameof(SelectAllText)); OnChanged(nameof(SelectAllTip)); }

    /// Forget the filters remembered for a chain.
    public static void ForgetPersistedFilter(long chainId) => _filtersByChain.Remove(chainId);

    /// What this chain's chips have checked, LONG-LIVED: every chain builds fresh ChainVMs on
    /// each refresh, so a saved chain's checks are kept by its id; an unsaved one keeps its own.
    private readonly HashSet<string> _localFilters = new();
    private static readonly Dictionary<long, HashSet<string>> _filtersByChain = new();
    private HashSet<string> Filters
    {
        get
        {
            // An unsaved chain (id 0 or below) keeps its checks on this instance only, so they are
            // gone when the next refresh builds a fresh ChainVM.
            if (ChainId <= 0) return _localFilters;
            if (_filtersByChain.TryGetValue(ChainId, out var f)) return f;
            // Past 300 remembered chains the whole map is dropped, not just the oldest entry, so
            // every saved chain's checks are forgotten at once.
            if (_filtersByChain.Count > 300) _filtersByChain.Clear();
            // A saved chain's set is shared by every ChainVM built for that id. Changes made
            // through one instance show in the next.
            return _filtersByChain[ChainId] = new HashSet<string>();
        }
    }

    /// The order the filter chips stand in; any other category goes last.
    private static readonly string[] FilterOrder =
    {
        "Screens", "Images", "Videos", "Audio", "Chains", "PDFs", "Word", "Excel", "PowerPoint", "Email",
        "Notes", "Links", "Producers", "Assemblers", "Voices", "Models", "Skills", "MCP", "Sub-chains",
        "Archives", "Files"
    };

    /// The checkboxes a chain can SLICE by — one per category actually present on it,
    /// carried on each block's FilterCategory. The list is computed ONCE, not on every
    /// binding read.
    private List<FilterChip>? _chips;

    /// <summary>
    /// Cached until NotifyLaneChanged or SetOnlyFilter clears it. Each chip's ticked state is read
    /// from Filters only when it is built, and ToggleFilter leaves the cache alone because the chip
    /// already holds its own new state.
    /// </summary>
    public List<FilterChip> FilterChips =>
        _chips ??= Blocks.Where(b => !b.IsProducer && !b.IsAssembler && !b.SelfTile)
            .GroupBy(b => b.FilterCategory).OrderBy(g =>
            {
                // Categories missing from FilterOrder sort as 999, after every listed one. OrderBy
                // is stable, so those keep their first-seen order among themselves.
                var i = Array.IndexOf(FilterOrder, g.Key);
                return i < 0 ? 999 : i;
            })
            .Select(g => new FilterChip(this, g.Key, $"{g.Key} ({g.Count()})", Filters.Contains(g.Key)))
            .ToList();
    /// <summary>
    /// A hover statement hides the bar even when chips exist.
    /// </summary>
    public Visibility FilterBarVis => string.IsNullOrEmpty(_hoverStatement) && FilterChips.Count >= 1
        ? Visibility.Visible : Visibility.Collapsed;

    /// The chain's bar yields to a plain statement WHILE a block is under the mouse — the
    /// statement is about one specific thing, so it gets the whole space above the blocks.
    private string? _hoverStatement;
    public string? HoverStatement
    {
        get => _hoverStatement;
        set { if (_hoverStatement == value) return; _hoverStatement = value;
              OnChanged(nameof(HoverStatement)); OnChanged(nameof(HoverStatementVis)); OnChanged(nameof(FilterBarVis)); }
    }
    public Visibility HoverStatementVis => string.IsNullOrEmpty(_hoverStatement) ? Visibility.Collapsed : Visibility.Visible;
    /// Blocks that pass every filter currently left on the chain. An empty filter set
    /// shows EVERYTHING. Producers, assemblers, tucked blocks and self-record slots stay
    /// off the lane.
    public List<BlockVM> FilteredBlocks
    {
        get
        {
            // The copy is taken only when something must be left out. Either way the result is a
            // fresh list, because LinkGroups writes lane positions onto it.
            var shown = Blocks.Any(b => b.IsProducer || b.IsAssembler || b.Tucked || b.SelfTile)
                ? Blocks.Where(b => !b.IsProducer && !b.IsAssembler && !b.Tucked && !b.SelfTile).ToList()
                : Blocks.ToList();
            var sel = Filters;
            // An empty filter set means no slicing: every shown block passes.
            if (sel.Count == 0) return LinkGroups(shown);
            // Drop checked boxes THIS chain doesn't carry —
            // otherwise switching chains leaves the filter silently emptying it.
            var present = shown.Select(b => b.FilterCategory).ToHashSet();
            // This narrows the remembered set itself, so a check for a category absent from this
            // lane is lost for good, not just ignored this time.
            if (!sel.IsSubsetOf(present)) sel.IntersectWith(present);
            // If the narrowing leaves nothing checked, the lane shows everything rather than going
            // blank.
            return LinkGroups(sel.Count == 0 ? shown : shown.Where(b => sel.Contains(b.FilterCategory)).ToList());
        }
    }

    /// Marks each block's place in the lane and whether it continues the group (GroupId) of
    /// the block before it. Group members are consecutive in the rail's list.
    private static List<BlockVM> LinkGroups(List<BlockVM> shown)
    {
        for (int i = 0; i < shown.Count; i++)
        {
            // GroupId 0 means no group, so two ungrouped neighbours never link.
            shown[i].LinkedToPrev = i > 0 && shown[i].GroupId != 0 && shown[i].GroupId == shown[i - 1].GroupId;
            // An arrow rides on a group member whose leader's list is closed.
            shown[i].ArrowIn = shown[i].LinkedToPrev && !shown[i - 1].ListOpen && shown[i - 1].ExpandCoinVis != Visibility.Visible;
            // LanePos is the index in this filtered list, not in Blocks, so it shifts whenever the
            // filters change.
            shown[i].LanePos = i;
            // A linked member stacks just above the block it follows.
            shown[i].LaneZFloor = shown[i].ArrowIn ? shown[i - 1].LaneZ + 1 : 0;
        }
        return shown;
    }

    /// The lane's blocks changed: rebuild the chips and the shown list.
    public void NotifyLaneChanged()
    {
        // Clears the chip cache before notifying, so FilterChips rebuilds from the new blocks when
        // re-read.
        _chips = null;
        OnChanged(nameof(FilteredBlocks));
        OnChanged(nameof(FilterChips));
        OnChanged(nameof(FilterBarVis));   // the bar shows once the lane has a category to tick
    }

    /// The filtered view, as something the rail can hold onto — a chip toggle moves, adds and
    /// removes members instead of resetting the whole lane.
    private readonly ObservableCollection<BlockVM> _shown = new();
    /// The FIRST read of the live list SEEDS it from [FilteredBlocks] — nothing is kept in
    /// step until someone is actually bound to it.
    private bool _shownLive;
    /// <summary>
    /// The first read marks the list live and fills it; from then on every FilteredBlocks change
    /// resyncs it through OnChanged.
    /// </summary>
    public ObservableCollection<BlockVM> ShownBlocks { get { if (!_shownLive) { _shownLive = true; SyncShown(); } return _shown; } }
    /// <summary>
    /// Edits the collection in place instead of replacing it, so a bound view sees moves, inserts
    /// and removals. Blocks are matched by reference, so the same BlockVM instance keeps its place
    /// in the view.
    /// </summary>
    private void SyncShown()
    {
        var want = FilteredBlocks;
        var keep = new HashSet<BlockVM>(want, ReferenceEqualityComparer.Instance);
        // Removing dropped members first leaves only wanted ones. The move-or-insert pass below
        // then only ever shifts entries forward.
        for (int i = _shown.Count - 1; i >= 0; i--)
            if (!keep.Contains(_shown[i])) _shown.RemoveAt(i);
        for (int i = 0; i < want.Count; i++)
        {
            if (i < _shown.Count && ReferenceEquals(_shown[i], want[i])) continue;
            // Not there yet at THIS position: the member already sitting somewhere after
            // it MOVES up to here; one not in the lane at all is a new member and goes in.
            int found = -1;
            for (int j = i + 1; j < _shown.Count; j++)
                if (ReferenceEquals(_shown[j], want[i])) { found = j; break; }
            if (found >= 0) _shown.Move(found, i); else _shown.Insert(i, want[i]);
        }
        while (_shown.Count > want.Count) _shown.RemoveAt(_shown.Count - 1);
    }

    /// Toggle a category's filter, leaving every other box's answer alone.
    public void ToggleFilter(string category, bool on)
    {
        var f = Filters;
        // The set is changed before the lane re-reads it; FilterChips is left as is since only one
        // chip changed.
        if (on) f.Add(category); else f.Remove(category);
        OnChanged(nameof(FilteredBlocks));
    }

    /// Turn off every box but these (an empty set checks them all on).
    public void SetOnlyFilter(params string[] categories)
    {
        var f = Filters;
        f.Clear();
        foreach (var c in categories ?? Array.Empty<string>()) f.Add(c);
        // Dropping the cached chips makes them rebuild with the new checks. Without it the old
        // chips would still show the old ticks.
        _chips = null;
        OnChanged(nameof(FilteredBlocks));
        OnChanged(nameof(FilterChips));
        OnChanged(nameof(FilterBarVis));   // the bar may have just had its tabs removed
    }

    /// Does this rail hold anything of this category?
    public bool HasCategory(string? category) => category == null
        || Blocks.Any(b => b.FilterCategory == category);

    /// Does this chain's rail hold a playlist?
    public bool HasPlaylists => Blocks.Any(b => b.IsPlaylist);

    /// The sub-chain popup, with a connector line down to the chip it opened from.
    private bool _subChainOpen;
    public Visibility SubChainVis => _subChainOpen ? Visibility.Visible : Visibility.Collapsed;
    private string _subChainTitle = "";
    public string SubChainTitle => _subChainTitle;
    private List<BlockVM> _subChainBlocks = new();
    public List<BlockVM> SubChainBlocks => _subChainBlocks;
    private double _connectorX;   // where the connector stands, in popup coordinates
    public double ConnectorX => _connectorX;
    /// The connector's second end; unset, it stands straight at ConnectorX.
    private double _connectorX2 = double.NaN;
    private System.Windows.Media.Brush? _subChainBrush;
    public double ConnectorX2 => double.IsNaN(_connectorX2) ? _connectorX : _connectorX2;
    public event Action? SubChainClosed;
    public System.Windows.Media.Brush SubChainBrush => _subChainBrush ?? TitleFg;
    public System.Windows.VerticalAlignment SubChainLineAlign =>
        SubChainPeekId > 0 ? System.Windows.VerticalAlignment.Top : System.Windows.VerticalAlignment.Stretch;
    public bool SubChainIsPeek => SubChainPeekId > 0;
    /// Which chain the panel is showing a PEEK of — 0 for the sub-chain's own content.
    public long SubChainPeekId { get; private set; }
    public void OpenSubChain(string title, List<Block> blocks, int portalIndex)
    {
        if (SubChainPeekId > 0) { SubChainPeekId = 0; SubChainClosed?.Invoke(); }
        // Resetting the second end to NaN makes ConnectorX2 follow ConnectorX, so the line stands
        // straight until SetPeekConnector sets both ends.
        _connectorX2 = double.NaN;
        _subChainBrush = null;
        _subChainTitle = title;
        _subChainBlocks = blocks.Select(b => new BlockVM(b)).ToList();
        // The connector sits where its chip does — chips 152 wide, 10 apart.
        _connectorX = 14.0 + portalIndex * (152 + 10) + 152 / 2.0;
        _subChainOpen = true;
        OnChanged(nameof(SubChainTitle)); OnChanged(nameof(SubChainBlocks)); OnChanged(nameof(ConnectorX));
        OnChanged(nameof(ConnectorX2)); OnChanged(nameof(SubChainBrush));
        OnChanged(nameof(SubChainLineAlign)); OnChanged(nameof(SubChainIsPeek));
        OnChanged(nameof(SubChainVis));
    }
    public void CloseSubChain()
    {
        _subChainOpen = false;
        _subChainBlocks = new();
        OnChanged(nameof(SubChainVis));
        // Only a peek raises SubChainClosed on close; plain sub-chain content closes silently.
        if (SubChainPeekId > 0) { SubChainPeekId = 0; OnChanged(nameof(SubChainLineAlign)); OnChanged(nameof(SubChainIsPeek)); SubChainClosed?.Invoke(); }
    }

    /// Lift the PEEK's blocks into view, and mark it as one.
    public void OpenSubChainPeek(string title, List<BlockVM> tiles, long chainId, System.Windows.Media.Brush accent)
    {
        _subChainTitle = title;
        _subChainBlocks = tiles;
        _subChainBrush = accent;
        // A positive id marks the popup as a peek, which also anchors the connector to the top
        // instead of stretching it.
        SubChainPeekId = chainId;
        _subChainOpen = true;
        OnChanged(nameof(SubChainTitle)); OnChanged(nameof(SubChainBlocks)); OnChanged(nameof(SubChainBrush));
        OnChanged(nameof(SubChainLineAlign)); OnChanged(nameof(SubChainIsPeek)); OnChanged(nameof(SubChainVis));
    }
    /// Set both ends of the peek's connector.
    public void SetPeekConnector(double x1, double x2)
    {
        // double.Equals treats NaN as equal to NaN, so resetting an unset second end to NaN again
        // counts as no change and raises nothing.
        if (_connectorX.Equals(x1) && _connectorX2.Equals(x2)) return;
        _connectorX = x1; _connectorX2 = x2;
        OnChanged(nameof(ConnectorX)); OnChanged(nameof(ConnectorX2));
    }

    /// PLAYLISTS lead the rail.
    private static List<BlockVM> FrontLoadPlaylists(IEnumerable<Block> blocks) =>
        blocks.Select(b => new BlockVM(b)).OrderBy(b => b.Source.Proc == "playlist" ? 0 : 1).ToList();

    // ── Builders ────────────────────────────────────────────────────────────
    public static ChainVM DailyChain(Chain c, string? borderHex = null) => new()
    {
        // 📅 sets a day's box apart.
        Title = $"📅  {c.Title}", Name = c.Title, ChainId = c.Id, DayChain = true,
        Blocks = FrontLoadPlaylists(c.Blocks),
        CountLabel = $"{c.Blocks.Count} blocks",
        TypeTag = "CHAIN", TypeIcon = "🔗", TypeTagBg = B("#EAF3DE"), TypeTagFg = B("#3B6D11"),
        BorderBrush = B(borderHex ?? "#3B6D11"), BorderThickness = new Thickness(3),
        TitleFg = B("#3B6D11"), CountBg = B("#EAF3DE"), CountFg = B("#3B6D11")
    };

    /// A category's box: a saved chain when it has an id, otherwise a related search.
    public static ChainVM CategoryChain(string name, string colorHex, List<Block> hits, long chainId = 0)
    {
        var col = B(colorHex);
        // Any positive id makes this an owned, renameable chain; 0 or less makes it a related
        // search.
        bool owns = chainId > 0;      // named its own place
        return new ChainVM
        {
            Title = owns ? name : $"🔎  {name}",
            Name = name, IsRelated = !owns,
            ChainId = chainId,
            Renameable = owns,
            IsSearch = !owns,
            // OWNED chains front-load their playlists too.
            Blocks = owns ? FrontLoadPlaylists(hits) : hits.Select(b => new BlockVM(b)).ToList(),
            CountLabel = owns ? $"{hits.Count} blocks" : "",
            TypeTag = owns ? "CHAIN" : "SEARCH",
            TypeIcon = owns ? "🔗" : "🔎",
            TypeTagBg = owns ? B("#DDF3EA") : B("#FCF0DC"),
            TypeTagFg = owns ? B("#0F7A56") : B("#B7791F"),
            BorderBrush = col, BorderThickness = new Thickness(3), TitleFg = col,
            CountBg = B("#F1EFE8"), CountFg = col,
        };
    }

    /// The music bench: its tracks, the one playing now marked.
    public static ChainVM BenchChain(string name, string colorHex, List<Block> tracks, long playingId = 0, bool listPlaying = false,
                                     bool eq = false, bool phoneOn = false)
    {
        var col = B(colorHex);
        return new ChainVM
        {
            Title = name, Name = name, IsSearch = false, Renameable = false, IsBench = true,
            BenchEqVis = eq ? Visibility.Visible : Visibility.Collapsed,
            BenchPlaying = listPlaying, BenchPhoneOn = phoneOn,
            Blocks = tracks.Select(b => new BlockVM(b) { OnBench = true, IsPlayingNow = (playingId != 0 && b.Id == playingId) }).ToList(),
            CountLabel = tracks.Count == 0
                ? "empty — drag blocks down here"
                : (tracks.Count == 1 ? "1 track" : $"{tracks.Count} tracks"),
            TypeTag = "CHAIN", TypeIcon = "🎛",
            TypeTagBg = B("#F6E7F0"), TypeTagFg = col,
            BorderBrush = col, BorderThickness = new Thickness(3), TitleFg = col,
            CountBg = B("#F6E7F0"), CountFg = col
        };
    }

    public static ChainVM SearchChain(string query, List<Block> hits)
    {
        return new ChainVM
        {
            Title = $"🔎  \"{query}\"",
            Name = query, IsSearch = true,
            Blocks = hits.Select(b => new BlockVM(b)).ToList(),
            CountLabel = $"",
            TypeTag = "SEARCH", TypeIcon = "🔎",
            TypeTagBg = B("#FCF0DC"), TypeTagFg = B("#B7791F"),
            BorderBrush = B("#185FA5"), BorderThickness = new Thickness(2),
            TitleFg = B("#185FA5"), CountBg = B("#E6F1FB"), CountFg = B("#185FA5"),
            ClearVis = Visibility.Visible
        };
    }

    /// <summary>
    /// Each call parses anew, with no caching; a string BrushConverter can't read throws here.
    /// </summary>
    private static System.Windows.Media.Brush B(string hex) => (System.Windows.Media.Brush)new BrushConverter().ConvertFromString(hex)!;

    /// One filter checkbox: its category, its label, and whether it is ticked.
    public class FilterChip : INotifyPropertyChanged
    {
        private readonly ChainVM _owner;
        private bool _checked;
        public string Category { get; }
        public string Label { get; }

        public FilterChip(ChainVM owner, string category, string label, bool isChecked)
        {
            _owner = owner;
            Category = category;
            Label = label;
            _checked = isChecked;
        }

        public bool IsChecked
        {
            get => _checked;
            set
            {
                // Unchanged values return early, so the owner's filter is never toggled twice for
                // one click.
                if (_checked == value) return;
                _checked = value;
                // The owner's filters change before this chip announces its new state, so anything
                // reacting to IsChecked already sees the filtered lane.
                _owner.ToggleFilter(Category, value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
