/*
 * Builds the main window's element tree in code, with no markup. Every named control is an
 * internal field created when the window is constructed, so other parts of this partial class can
 * position, fill and animate it by name. InitializeComponent makes WindowRoot the window content
 * and RootGrid its child, calls LayOutWindow, and fills the instructions banner from two runs. It
 * then attaches transform fields as render transforms of their elements and subscribes handlers
 * that live elsewhere in the class. Several controls share one handler, so those handlers must
 * tell callers apart by sender.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Recall;

public partial class MainWindow : Window
{
    // ── Window frame ──
    internal Grid WindowRoot = new();
    /// <summary>
    /// The only child that InitializeComponent adds to WindowRoot. It carries SlideTransform, so
    /// translating that transform shifts everything placed inside RootGrid as one piece.
    /// </summary>
    internal Grid RootGrid = new();
    /// <summary>
    /// Becomes RootGrid's RenderTransform. Render offsets move pixels only and do not trigger a new
    /// layout pass, which keeps a sliding animation from reflowing the window.
    /// </summary>
    internal TranslateTransform SlideTransform = new();
    internal Border ChainRailColumn = new();

    // ── Day strip ──
    internal Border DayStrip = new();
    /// <summary>
    /// DayPrev, DayNext and DayPick each get their own Click handler. The two month buttons below
    /// are wired to DayMonthPrev_Click and DayMonthNext_Click.
    /// </summary>
    internal Button DayPrev = new();
    internal Button DayNext = new();
    internal Button DayPick = new();
    internal Popup DayPopup = new();
    internal Button DayMonthPrevBtn = new();
    internal Button DayMonthNextBtn = new();
    internal TextBlock DayMonthTitle = new();
    internal UniformGrid DayGrid = new();
    internal TextBlock DayGridNote = new();

    // ── Top bar ──
    internal StackPanel TopicBar = new();
    /// <summary>
    /// Five elements feed BoastFit_SizeChanged: this border, TopRightControls, TaglineText,
    /// CallSignChip and BoastRow. A resize of any one of them reruns the same fitting handler, so
    /// that handler can be called several times in a single layout pass.
    /// </summary>
    internal Border BoastFitBorder = new();
    internal StackPanel TopRightControls = new();
    internal Button SentPill = new();
    internal Popup SentPopup = new();
    /// <summary>
    /// Both TextChanged and KeyDown are subscribed. The filter handler therefore runs on every
    /// edit, including one that empties the box.
    /// </summary>
    internal TextBox SentFilter = new();
    internal WrapPanel SentPeople = new();
    internal Button RemindersBell = new();
    internal Grid SmartChainsSlot = new();
    /// <summary>
    /// This is a Border, which has no Click event. A press reaches FavTab_Press first, through the
    /// tunnelling PreviewMouseLeftButtonDown, and the release then reaches SmartChains_Click
    /// through MouseLeftButtonUp. MouseEnter and MouseLeave drive hover handlers.
    /// </summary>
    internal Border SmartChainsBtn = new();
    internal Border SmartChainsSheen = new();
    internal Border ReminderBadge = new();
    internal TextBlock ReminderBadgeText = new();
    internal Button BigGear = new();
    /// <summary>
    /// FeatureBtn and DayBriefBtn are Borders that act on MouseLeftButtonDown. They fire on press,
    /// unlike the Button controls here, which fire Click on release.
    /// </summary>
    internal Border FeatureBtn = new();
    internal Border DayBriefBtn = new();
    internal TextBlock VersionLabel = new();
    internal TextBlock TaglineText = new();
    internal Border CallSignChip = new();
    internal TextBlock CallSignText = new();
    internal StackPanel BoastRow = new();
    /// <summary>
    /// InitializeComponent adds InstructionsLead and then InstructionsAccent to this TextBlock's
    /// Inlines. Their on-screen order follows that add order.
    /// </summary>
    internal TextBlock InstructionsBanner = new();
    internal Run InstructionsLead = new();
    internal Run InstructionsAccent = new();

    // ── Favorites shelf and chain accordion ──
    internal Border FavShelf = new();
    internal TextBlock FavHint = new();
    internal StackPanel FavStrip = new();
    internal Border ChainAccordion = new();
    internal Border ChainAccordionHead = new();
    internal StackPanel TopChainsHome = new();
    internal TextBlock ChainAccordionSub = new();
    /// <summary>
    /// This Popup receives CaptureMenu_Enter and CaptureMenu_Leave. A Popup renders in its own
    /// top-level window, so its content can extend past the main window's bounds.
    /// </summary>
    internal Popup CaptureMenu = new();
    internal Border CaptureMenuCard = new();
    /// <summary>
    /// The RenderTransform of CaptureMenuCard, used to offset the card inside the popup.
    /// </summary>
    internal TranslateTransform CaptureMenuSlide = new();
    internal StackPanel CaptureMenuList = new();
    internal TextBlock CaptureMenuInto = new();
    internal Border CaptureMenuRule = new();
    /// <summary>
    /// ChainAccordionHead_Click is attached to this chevron's MouseLeftButtonDown. It is not
    /// attached to ChainAccordionHead, whose field only holds the element.
    /// </summary>
    internal Border ChainAccordionChevron = new();
    /// <summary>
    /// The chevron's RenderTransform. Changing its Angle turns the glyph without affecting layout.
    /// </summary>
    internal RotateTransform ChainAccordionChevronSpin = new();

    // ── Ask panel ──
    internal Border AskPanel = new();
    internal Button AskCloseBtn = new();
    internal TextBlock AskModelTag = new();
    internal TextBlock AskHeader = new();
    internal TextBlock AskThinking = new();
    internal TextBlock AskAnswer = new();
    internal WrapPanel AskCites = new();
    internal Border RecallChainBox = new();
    /// <summary>
    /// Wired to RecallBarClose_Click. AskCloseBtn has its own AskClose_Click.
    /// </summary>
    internal Button RecallBarCloseBtn = new();
    internal WrapPanel RecallChainBar = new();
    internal Border ChainsWell = new();
    internal Border ActiveBox = new();
    internal ContentControl EffectsHost = new();

    // ── Video toolbar ──
    internal Button ApplyTasksBtn = new();
    internal WrapPanel ToolbarWrap = new();
    internal Button MakeVideoChainBtn = new();
    internal Button MakeVideoBtn = new();
    internal Button ProduceAllBtn = new();
    internal Button AssembleActiveBtn = new();
    internal Button AddLiveInsertBtn = new();
    /// <summary>
    /// SelectionChanged calls StylePack_Changed. This can also happen when items or the selection
    /// are set from code, not only when the user picks.
    /// </summary>
    internal ComboBox StylePackBox = new();
    internal Button RevertVideoChainBtn = new();
    internal Button SummarizeBtn = new();

    // ── Settings ──
    internal Popup SettingsPopup = new();
    internal ScrollViewer SettingsScroll = new();
    internal Button SettingsCloseBtn = new();
    /// <summary>
    /// Ten unnamed buttons, built through Enumerable.Range(0, 10). The array reference is readonly
    /// but its buttons are not. All of them join PillPhone, PillPeers and the five tail buttons on
    /// SettingsPill_Click, seventeen buttons in all, so that handler has to identify the pill from
    /// the sender.
    /// </summary>
    internal readonly Button[] SettingsPillsLead = Enumerable.Range(0, 10).Select(_ => new Button()).ToArray();
    internal Button PillPhone = new();
    internal Button PillPeers = new();
    /// <summary>
    /// Five more unnamed settings pills. In the subscription loop they come after PillPhone and
    /// PillPeers.
    /// </summary>
    internal readonly Button[] SettingsPillsTail = Enumerable.Range(0, 5).Select(_ => new Button()).ToArray();
    internal Border SetCardSummon = new();
    /// <summary>
    /// The four EdgeDelay buttons share EdgeDelay_Click, which must decide which one was pressed
    /// from the sender.
    /// </summary>
    internal Button EdgeDelay0 = new();
    internal Button EdgeDelay300 = new();
    internal Button EdgeDelay700 = new();
    internal Button EdgeDelay1200 = new();
    internal Border SetCardMyFiles = new();
    internal Button ShowAwakeningSettingsBtn = new();
    internal Border SetCardUpdate = new();
    internal Button UpdateFromSiteBtn = new();
    internal Button RollBackBtn = new();
    internal Border SetCardPro = new();
    internal Border ProBadge = new();
    internal TextBlock ProBadgeText = new();
    internal TextBlock ProBlurb = new();
    internal Button ProActivateBtn = new();
    internal Button ProManageBtn = new();
    internal TextBox ProKeyBox = new();
    internal TextBlock ProStatus = new();
    internal StackPanel ProSlotsRow = new();
    /// <summary>
    /// For the three slot radio buttons only Checked is subscribed. ProSlots_Changed runs when a
    /// button becomes selected, not when another selection deselects it.
    /// </summary>
    internal RadioButton ProSlots1 = new();
    internal RadioButton ProSlots2 = new();
    internal RadioButton ProSlots3 = new();
    internal Border SetCardMenus = new();
    /// <summary>
    /// Each ToggleButton wired through WireToggle calls its handler both on check and on uncheck.
    /// The handler reads IsChecked to learn the new state.
    /// </summary>
    internal ToggleButton CaptureBarToggle = new();
    internal ToggleButton ToolsBarToggle = new();
    internal Border SetCardTasks = new();
    internal ToggleButton EffectsBtnToggle = new();
    internal Button ConfigureEffectsBtn = new();
    internal Border SetCardStartup = new();
    internal ToggleButton StartupToggle = new();
    internal TextBlock StartupSub = new();
    internal ToggleButton HideOnOpenToggle = new();
    internal ToggleButton CaptureColumnToggle = new();
    internal Border SetCardPrivacy = new();
    internal ToggleButton WorkWatchToggle = new();
    internal WrapPanel NeverRecordChips = new();
    internal TextBlock NeverRecordEmpty = new();
    internal Button NeverRecordAddBtn = new();
    internal TextBox NeverRecordBox = new();
    internal ToggleButton PulseToggle = new();
    internal ToggleButton UsageOptInToggle = new();
    internal TextBox UsagePayloadBox = new();
    internal TextBox CopyIdBox = new();
    internal Button PrivacyPolicyBtn = new();
    internal Border SetCardApp = new();
    internal Button AddBlockBtn = new();
    internal Button UpdateBtn = new();
    internal TextBlock UpdateStatusText = new();
    internal DockPanel ShareAcceptRow = new();
    internal ToggleButton ShareAcceptToggle = new();
    internal Border SetCardEmail = new();
    internal ComboBox EmailProviderBox = new();
    internal Button EmailAccountBtn = new();
    internal TextBlock ContactCountText = new();
    internal Button ImportContactsFileBtn = new();
    internal Button ImportContactsOutlookBtn = new();
    internal Button ImportContactsHarvestBtn = new();
    internal Border SetCardFeed = new();
    /// <summary>
    /// Wired to LostFocus rather than TextChanged. WeatherCity_Changed runs once when focus leaves
    /// the box, not on each keystroke. PeersBox uses the same pattern with Peers_Changed.
    /// </summary>
    internal TextBox WeatherCityBox = new();
    internal Border SetCardCloud = new();
    /// <summary>
    /// All three cloud toggles share CloudToggle_Changed, and all three browse buttons share
    /// CloudBrowse_Click. Both handlers must work out the provider from the sender.
    /// </summary>
    internal ToggleButton CloudGdriveToggle = new();
    internal Button CloudGdriveBrowseBtn = new();
    internal TextBlock CloudGdrivePath = new();
    internal ToggleButton CloudOnedriveToggle = new();
    internal Button CloudOnedriveBrowseBtn = new();
    internal TextBlock CloudOnedrivePath = new();
    internal ToggleButton CloudAmazonToggle = new();
    internal Button CloudAmazonBrowseBtn = new();
    internal TextBlock CloudAmazonPath = new();
    internal Border SetCardLocations = new();
    internal StackPanel LocationsPanel = new();
    internal Button ManageFoldersBtn = new();
    internal Border SetCardPeers = new();
    internal TextBox PeersBox = new();
    /// <summary>
    /// Shares TailscaleSetup_Click with PhoneTailscaleSetupBtn in the phone card.
    /// </summary>
    internal Button TailscaleSetupBtn = new();
    internal TextBlock TailscaleStatusText = new();
    internal ToggleButton RecvSoundToggle = new();
    internal Border SetCardBackups = new();
    internal ToggleButton MirrorToggle = new();
    internal Button MirrorBrowseBtn = new();
    internal TextBlock MirrorPathText = new();
    internal Button RestoreSnapshotBtn = new();
    internal Button MirrorNowBtn = new();
    internal TextBlock MirrorStatusText = new();
    internal Button MoveRestoreBtn = new();
    internal Button MoveSaveBtn = new();
    internal Button ExportAllBtn = new();
    internal Border SetCardConnections = new();
    internal Button BrowserCaptureBtn = new();
    internal Border SetCardPhone = new();
    internal StackPanel PhonePairReady = new();
    internal Border PhoneStepZero = new();
    internal Image PhoneTailscaleQr = new();
    internal Image PhoneInstallQr = new();
    internal Image PhonePairQr = new();
    internal TextBlock PhonePairHostText = new();
    internal StackPanel PhonePairLocked = new();
    internal Button PhoneTailscaleSetupBtn = new();

    // ── Capture and tools groups ──
    internal Border CaptureGroup = new();
    /// <summary>
    /// Capture_Click is also attached to EmptyStateCaptureBtn, so both buttons start the same
    /// capture path.
    /// </summary>
    internal Button CaptureBtn = new();
    internal Ellipse CaptureDot = new();
    internal Button RecordBtn = new();
    /// <summary>
    /// TextChanged fires per keystroke, so CaptureInterval_Changed sees partial text such as an
    /// empty box while a number is being retyped.
    /// </summary>
    internal TextBox CaptureIntervalBox = new();
    internal ComboBox CaptureIntervalUnit = new();
    internal Button HotkeyChip = new();
    internal Border ToolsGroup = new();
    internal Button DossierBtn = new();
    /// <summary>
    /// Shares ShowAwakening_Click with ShowAwakeningSettingsBtn.
    /// </summary>
    internal Button ShowAwakeningToolsBtn = new();
    internal Button AiKeyBtn = new();
    internal Button HelpBtn = new();
    internal Button ClearAllBtn = new();

    // ── Command row and search ──
    internal DockPanel CommandRowHolder = new();
    internal StackPanel StageHeadCluster = new();
    internal Button StageBackBtn = new();
    internal Button StageFwdBtn = new();
    internal Button StageLoadChainBtn = new();
    internal Button StageClearBtn = new();
    internal StackPanel NavArrowsCluster = new();
    internal Button NavBackBtn = new();
    internal Button NavFwdBtn = new();
    internal StackPanel SearchBox = new();
    internal Button ChainAccordionBtn = new();
    internal TextBlock ChainAccordionCount = new();
    internal Border SearchBar = new();
    internal Button AskResultsChip = new();
    internal Button YouTubeChip = new();
    internal Button KiloChip = new();
    internal Button SearchTextClearBtn = new();
    internal TextBlock Placeholder = new();
    /// <summary>
    /// TextChanged goes to Recall_TextChanged and KeyDown goes to RecallAsk_KeyDown. The search
    /// text and key presses are handled separately.
    /// </summary>
    internal TextBox RecallBox = new();
    internal Border SearchSweep = new();
    internal Border SearchSweepDash = new();
    /// <summary>
    /// The RenderTransform of SearchSweepDash. Animating X slides the dash without relayout.
    /// </summary>
    internal TranslateTransform SearchSweepX = new();
    internal Border SearchBuildBar = new();
    internal Border SearchBuildFill = new();
    /// <summary>
    /// The RenderTransform of SearchBuildFill, so scaling it grows the fill visually.
    /// </summary>
    internal ScaleTransform SearchBuildScale = new();
    internal TextBlock SearchBuildText = new();
    /// <summary>
    /// PrimaryClearBtn and ClearBtn both call ClearFilter_Click. PrimaryLoadChainBtn and
    /// PrimaryEmptyLoadChainBtn share PrimaryLoadChain_Click.
    /// </summary>
    internal Button PrimaryClearBtn = new();
    internal Button PrimaryLoadChainBtn = new();
    internal Button ClearBtn = new();
    internal Button PrimaryCalendarBtn = new();

    // ── Stage ──
    internal Grid ActiveStage = new();
    internal ContentControl ActiveHost = new();
    internal StackPanel PrimaryEmptyPanel = new();
    internal Button PrimaryEmptyLoadChainBtn = new();
    internal Button SecondReopenBtn = new();
    internal StackPanel SecondChainWrap = new();
    internal Border SecondSeam = new();
    /// <summary>
    /// SecondSeamT and SecondSlideT are the RenderTransforms of SecondSeam and SecondFrame
    /// respectively.
    /// </summary>
    internal TranslateTransform SecondSeamT = new();
    internal Border SecondFrame = new();
    internal TranslateTransform SecondSlideT = new();
    internal Grid StageLeftGutter = new();
    internal Button SendPill = new();
    internal Button NewChainPill = new();
    internal Button PlaylistPill = new();
    internal Button MusicListsPill = new();
    internal StackPanel StageRailCol = new();
    internal ContentControl SecondHost = new();
    internal StackPanel StageEmptyPanel = new();
    internal Button StageBringBackBtn = new();
    /// <summary>
    /// Shares StageLoadChain_Click with StageLoadChainBtn.
    /// </summary>
    internal Button StageEmptyLoadChainBtn = new();
    internal ContentControl StageHeadHome = new();
    /// <summary>
    /// A ToggleButton wired through Click, not WireToggle. SecondPin_Click runs on user clicks but
    /// not when IsChecked is changed from code.
    /// </summary>
    internal ToggleButton SecondPinBtn = new();
    internal Button SecondCloseBtn = new();
    internal Border CaptureHeadBtn = new();
    internal StackPanel CaptureHeadRow = new();
    internal ScaleTransform CaptureTargetScale = new();
    internal Image CaptureTargetImg = new();
    internal TextBlock CaptureArrow = new();
    /// <summary>
    /// The RenderTransform of CaptureArrow.
    /// </summary>
    internal RotateTransform CaptureArrowSpin = new();
    internal StackPanel CaptureGutterRows = new();
    internal Border DriveHitsCard = new();
    /// <summary>
    /// A Border that acts on MouseLeftButtonUp, as does DriveAllTypesBtn, so these respond on
    /// release.
    /// </summary>
    internal Border DriveHitsHeader = new();
    internal TextBlock DriveHitsArrow = new();
    internal Border DriveAllTypesBtn = new();
    internal TextBlock DriveAllTypesText = new();
    internal TextBlock DriveHitsTitle = new();
    internal StackPanel DriveHitsRows = new();
    internal StackPanel SelInlineOps = new();
    internal TextBlock SelCountText = new();
    internal Button MakeChainFromSearchBtn = new();
    internal Button CopyToBtn = new();
    internal Button MoveToBtn = new();
    internal Button SetRemindersBtn = new();
    internal Button EmailBtn = new();
    internal Button SendToPeerBtn = new();
    internal Button DeleteBtn = new();
    internal Border StageDropStrip = new();
    internal ItemsControl ChainList = new();

    // ── Trail (viewed lane) ──
    internal DockPanel LowerStack = new();
    internal Border TrailHeader = new();
    internal Ellipse StarTwinkleL = new();
    internal Ellipse StarTwinkleR = new();
    internal Grid LowerHost = new();
    internal Border HelpCenterPanel = new();
    /// <summary>
    /// SizeChanged reaches Viewed_SizeChanged and MouseLeave reaches TrailHost_Leave.
    /// </summary>
    internal Border ViewedHost = new();
    internal StackPanel TrailInnerTitle = new();
    internal ContentControl TrailTitleHost = new();
    /// <summary>
    /// Lane_MouseDown, Lane_MouseMove and Lane_MouseUp are attached to the tunnelling Preview
    /// events. They see presses and moves over child items before those children handle them.
    /// ScrollChanged goes to Viewed_ScrollChanged.
    /// </summary>
    internal ScrollViewer ViewedScroll = new();
    internal StackPanel ViewedStrip = new();
    internal StackPanel TrailKinds = new();
    internal Button TrailFold = new();
    internal Button ViewedRight = new();
    internal Button ViewedLeft = new();
    internal Canvas TrailTagLayer = new();
    internal Grid TrailFromPanel = new();
    /// <summary>
    /// The RenderTransform of TrailFromPanel, whose MouseEnter and MouseLeave call the trail-tag
    /// handlers.
    /// </summary>
    internal TranslateTransform TrailFromRise = new();
    internal Border TrailHalo = new();
    internal Border TrailCapsule = new();
    internal Border TrailChainGlyphBg = new();
    internal TextBlock TrailChainGlyph = new();
    internal TextBlock TrailFromText = new();
    internal Button TrailOpenBtn = new();
    internal Border EmptyState = new();
    internal Button EmptyStateCaptureBtn = new();

    // ── Chain gallery ──
    internal Border ChainGalleryBackdrop = new();
    internal Border ChainAccordionOverlay = new();
    /// <summary>
    /// Scaled through ChainPickScale, its RenderTransform.
    /// </summary>
    internal Border ChainPickPanel = new();
    internal ScaleTransform ChainPickScale = new();
    internal Grid ChainPickHeader = new();
    internal Button ChainPickClose = new();
    internal Border ChainPickFinder = new();
    internal TextBlock ChainPickHint = new();
    /// <summary>
    /// PreviewKeyDown tunnels, so ChainPickBox_KeyDown sees keys before the TextBox processes them
    /// itself. RecallBox uses the bubbling KeyDown instead.
    /// </summary>
    internal TextBox ChainPickBox = new();
    internal TextBlock ChainPickCount = new();
    internal Border ChainPickTarget = new();
    internal TextBlock ChainPickTargetText = new();
    internal Button SuggestBar = new();
    internal TextBlock SuggestSpark = new();
    internal Border SuggestCoin = new();
    internal TextBlock SuggestCount = new();
    internal Border GalleryFooter = new();
    /// <summary>
    /// Shares ChainPickClose_Click with ChainPickClose. ChainGalleryBackdrop uses MouseDown, so any
    /// mouse button on the backdrop calls its handler.
    /// </summary>
    internal Button GalleryCloseBtn = new();
    internal ScrollViewer ChainPickScroll = new();
    internal StackPanel ChainPickHost = new();

    // ── Librarian ──
    internal DockPanel LibrarianPage = new();
    internal Button LibrarianBack = new();
    internal Button LibrarianAgain = new();
    internal TextBlock LibStep1 = new();
    internal TextBlock LibStep2 = new();
    internal TextBlock LibStep3 = new();
    internal TextBlock LibStatus = new();
    internal StackPanel LibrarianHost = new();

    // ── Status, catalog and scan ──
    internal TextBlock Status = new();
    /// <summary>
    /// Its Loaded event runs CatalogPill_Loaded. Loaded fires each time the element joins a loaded
    /// tree, so it can run again if the pill is removed and added back.
    /// </summary>
    internal Border CatalogPill = new();
    internal TranslateTransform CatalogBob = new();
    internal TextBlock CatalogText = new();
    internal Border CatalogFill = new();
    internal ScaleTransform CatalogFillScale = new();
    internal TranslateTransform CatalogSweep = new();
    internal Border ScanStrip = new();
    internal TextBlock ScanPulse = new();
    internal ScaleTransform ScanPulseT = new();
    internal TextBlock ScanCount = new();
    internal StackPanel ScanChips = new();
    internal UniformGrid CategoryBar = new();
    internal Grid PinWarnLayer = new();
    internal Grid PinWarnArrow = new();
    /// <summary>
    /// PinWarnRot and PinWarnScale are joined in a TransformGroup as PinWarnArrow's
    /// RenderTransform. The group applies its children in order, rotation first and then scale.
    /// </summary>
    internal RotateTransform PinWarnRot = new();
    internal ScaleTransform PinWarnScale = new();
    internal Canvas ChainPointLayer = new();
    internal Grid ChainPointArrow = new();
    internal ScaleTransform ChainPointScale = new();

    // ── Hover preview ──
    internal Border HoverOverlay = new();
    /// <summary>
    /// HoverOverlay sends its right-button press to PinnedDismiss. HoverImg's SizeChanged goes to
    /// HoverImg_SizeChanged.
    /// </summary>
    internal Border HoverChainBar = new();
    internal Ellipse HoverChainDot = new();
    internal TextBlock HoverChainText = new();
    internal TextBlock HoverTitleText = new();
    internal Border WhyBox = new();
    internal TextBlock WhyBoxReason = new();
    internal TextBlock WhyBoxSnippet = new();
    internal Border HoverFolderBar = new();
    internal TextBlock HoverFolderText = new();
    internal StackPanel FileInfoPanel = new();
    internal TextBlock FileInfoHeader = new();
    internal Image FileInfoIcon = new();
    internal Border FileInfoGlyph = new();
    internal TextBlock FileInfoName = new();
    internal TextBlock FileInfoType = new();
    internal TextBlock FileInfoLocLabel = new();
    internal TextBlock FileInfoLoc = new();
    internal Border FileInfoDetailsBox = new();
    internal StackPanel FileInfoDetails = new();
    internal Border FileInfoSnippet = new();
    internal TextBlock FileInfoSnippetText = new();
    internal TextBlock HoverCaption = new();
    internal Border WhyBand = new();
    internal TextBlock WhyBandText = new();
    internal Border MatchStrip = new();
    internal TextBlock MatchStripText = new();
    internal Grid ImageBox = new();
    internal Image HoverImg = new();
    internal Canvas HighlightLayer = new();
    internal Border ZoomHintPill = new();
    /// <summary>
    /// A Border clicked through MouseLeftButtonDown, which fires PopupPin_Click on press.
    /// </summary>
    internal Border PopupPin = new();
    internal Canvas FxLayer = new();
    internal Canvas AskLayer = new();
    internal Popup KeywordPopup = new();
    internal Button HideCorner = new();

    // ── Lane arrows ──
    internal Canvas LaneArrowLayer = new();
    /// <summary>
    /// Each of the four lane buttons has a glyph Path with its own TranslateTransform as
    /// RenderTransform. Its nudge offset therefore moves only that glyph. Each button has its own
    /// click handler.
    /// </summary>
    internal Button LaneLeft = new();
    internal Path LaneLeftGlyph = new();
    internal TranslateTransform LaneLeftNudge = new();
    internal TextBlock LaneLeftMore = new();
    internal Button LaneRight = new();
    internal Path LaneRightGlyph = new();
    internal TranslateTransform LaneRightNudge = new();
    internal TextBlock LaneRightMore = new();
    internal Button LaneLeft2 = new();
    internal Path LaneLeft2Glyph = new();
    internal TranslateTransform LaneLeft2Nudge = new();
    internal TextBlock LaneLeft2More = new();
    internal Button LaneRight2 = new();
    internal Path LaneRight2Glyph = new();
    internal TranslateTransform LaneRight2Nudge = new();
    internal TextBlock LaneRight2More = new();

    // ── Overlays ──
    internal Canvas WhyLayer = new();
    internal Border WhyCard = new();
    internal TextBlock WhyCardText = new();
    internal Border TrailGhost = new();
    internal Image TrailGhostImg = new();
    internal Border ChainPickPark = new();
    internal Button ChainPickChip = new();
    internal Border UndoBar = new();
    internal TextBlock UndoText = new();
    internal Button UndoBtn = new();
    internal Border Welcome = new();
    internal Border WelcomeCard = new();
    /// <summary>
    /// The RenderTransform of WelcomeCard.
    /// </summary>
    internal ScaleTransform WelcomeScale = new();
    internal Button WelcomeGotItBtn = new();
    internal Image SlideShot = new();

    /// <summary>
    /// Subscribes one handler to both Checked and Unchecked, so it runs on either change, including
    /// one made by setting IsChecked in code. Indeterminate is not subscribed, so a move to the
    /// null state does not reach the handler. Calling this twice on one toggle would run the
    /// handler twice per change.
    /// </summary>
    static void WireToggle(ToggleButton toggle, RoutedEventHandler handler)
    {
        toggle.Checked += handler;
        toggle.Unchecked += handler;
    }

    /// <summary>
    /// Builds the tree in a fixed order: content and root first, then LayOutWindow and the banner
    /// runs, then render transforms, and handlers last. Because handlers are attached after
    /// LayOutWindow, any Checked, TextChanged or SelectionChanged event raised while initial values
    /// are set there does not reach them. Every subscription uses +=, so a second call would attach
    /// every handler again.
    /// </summary>
    private void InitializeComponent()
    {
        Content = WindowRoot;
        WindowRoot.Children.Add(RootGrid);
        LayOutWindow();
        InstructionsBanner.Inlines.Add(InstructionsLead);
        InstructionsBanner.Inlines.Add(InstructionsAccent);

        RootGrid.RenderTransform = SlideTransform;
        CaptureMenuCard.RenderTransform = CaptureMenuSlide;
        ChainAccordionChevron.RenderTransform = ChainAccordionChevronSpin;
        SearchSweepDash.RenderTransform = SearchSweepX;
        SearchBuildFill.RenderTransform = SearchBuildScale;
        SecondSeam.RenderTransform = SecondSeamT;
        SecondFrame.RenderTransform = SecondSlideT;
        CaptureArrow.RenderTransform = CaptureArrowSpin;
        TrailFromPanel.RenderTransform = TrailFromRise;
        ChainPickPanel.RenderTransform = ChainPickScale;
        CatalogPill.RenderTransform = CatalogBob;
        CatalogFill.RenderTransform = CatalogFillScale;
        ScanPulse.RenderTransform = ScanPulseT;
        PinWarnArrow.RenderTransform = new TransformGroup { Children = { PinWarnRot, PinWarnScale } };
        ChainPointArrow.RenderTransform = ChainPointScale;
        LaneLeftGlyph.RenderTransform = LaneLeftNudge;
        LaneRightGlyph.RenderTransform = LaneRightNudge;
        LaneLeft2Glyph.RenderTransform = LaneLeft2Nudge;
        LaneRight2Glyph.RenderTransform = LaneRight2Nudge;
        WelcomeCard.RenderTransform = WelcomeScale;

        // ── Day strip ──
        DayPrev.Click += DayPrev_Click;
        DayNext.Click += DayNext_Click;
        DayPick.Click += DayPick_Click;
        DayMonthPrevBtn.Click += DayMonthPrev_Click;
        DayMonthNextBtn.Click += DayMonthNext_Click;

        // ── Top bar ──
        BoastFitBorder.SizeChanged += BoastFit_SizeChanged;
        TopRightControls.SizeChanged += BoastFit_SizeChanged;
        SentPill.Click += SentMail_Click;
        SentFilter.TextChanged += SentFilter_TextChanged;
        SentFilter.KeyDown += SentFilter_KeyDown;
        RemindersBell.Click += ShowReminders_Click;
        SmartChainsBtn.PreviewMouseLeftButtonDown += FavTab_Press;
        SmartChainsBtn.MouseLeftButtonUp += SmartChains_Click;
        SmartChainsBtn.MouseEnter += SmartChains_MouseEnter;
        SmartChainsBtn.MouseLeave += SmartChains_MouseLeave;
        BigGear.Click += SettingsGear_Click;
        FeatureBtn.MouseLeftButtonDown += FeatureAsk_Click;
        DayBriefBtn.MouseLeftButtonDown += DayBrief_Click;
        TaglineText.SizeChanged += BoastFit_SizeChanged;
        CallSignChip.SizeChanged += BoastFit_SizeChanged;
        CallSignChip.MouseLeftButtonUp += CallSignChip_Click;
        BoastRow.SizeChanged += BoastFit_SizeChanged;

        // ── Favorites shelf and chain accordion ──
        FavShelf.DragOver += FavShelf_DragOver;
        FavShelf.DragLeave += FavShelf_DragLeave;
        FavShelf.Drop += FavShelf_Drop;
        CaptureMenu.MouseEnter += CaptureMenu_Enter;
        CaptureMenu.MouseLeave += CaptureMenu_Leave;
        ChainAccordionChevron.MouseLeftButtonDown += ChainAccordionHead_Click;

        // ── Ask panel ──
        AskCloseBtn.Click += AskClose_Click;
        RecallBarCloseBtn.Click += RecallBarClose_Click;

        // ── Video toolbar ──
        ApplyTasksBtn.Click += ApplyTasks_Click;
        MakeVideoChainBtn.Click += MakeVideoChain_Click;
        MakeVideoBtn.Click += MakeVideo_Click;
        ProduceAllBtn.Click += ProduceAll_Click;
        AssembleActiveBtn.Click += AssembleActive_Click;
        AddLiveInsertBtn.Click += AddLiveInsert_Click;
        StylePackBox.SelectionChanged += StylePack_Changed;
        RevertVideoChainBtn.Click += RevertVideoChain_Click;
        SummarizeBtn.Click += Summarize_Click;

        // ── Settings ──
        SettingsCloseBtn.Click += SettingsClose_Click;
        foreach (var pill in SettingsPillsLead.Concat(new[] { PillPhone, PillPeers }).Concat(SettingsPillsTail))
            pill.Click += SettingsPill_Click;
        EdgeDelay0.Click += EdgeDelay_Click;
        EdgeDelay300.Click += EdgeDelay_Click;
        EdgeDelay700.Click += EdgeDelay_Click;
        EdgeDelay1200.Click += EdgeDelay_Click;
        ShowAwakeningSettingsBtn.Click += ShowAwakening_Click;
        UpdateFromSiteBtn.Click += UpdateFromSite_Click;
        RollBackBtn.Click += RollBack_Click;
        ProActivateBtn.Click += ProActivate_Click;
        ProManageBtn.Click += ProManage_Click;
        ProSlots1.Checked += ProSlots_Changed;
        ProSlots2.Checked += ProSlots_Changed;
        ProSlots3.Checked += ProSlots_Changed;
        WireToggle(CaptureBarToggle, CaptureBarToggle_Changed);
        WireToggle(ToolsBarToggle, ToolsBarToggle_Changed);
        WireToggle(EffectsBtnToggle, EffectsBtnToggle_Changed);
        ConfigureEffectsBtn.Click += ConfigureEffects_Click;
        WireToggle(StartupToggle, StartupToggle_Changed);
        WireToggle(HideOnOpenToggle, HideOnOpenToggle_Changed);
        WireToggle(CaptureColumnToggle, CaptureColumnToggle_Changed);
        WireToggle(WorkWatchToggle, WorkWatchToggle_Changed);
        NeverRecordAddBtn.Click += NeverRecordAdd_Click;
        NeverRecordBox.KeyDown += NeverRecordBox_KeyDown;
        WireToggle(PulseToggle, PulseToggle_Changed);
        WireToggle(UsageOptInToggle, UsageOptIn_Changed);
        PrivacyPolicyBtn.Click += PrivacyPolicy_Click;
        AddBlockBtn.Click += AddBlock_Click;
        UpdateBtn.Click += UpdateFromGit_Click;
        WireToggle(ShareAcceptToggle, ShareAccept_Changed);
        EmailProviderBox.SelectionChanged += EmailProvider_Changed;
        EmailAccountBtn.Click += EmailAccount_Click;
        ImportContactsFileBtn.Click += ImportContactsFile_Click;
        ImportContactsOutlookBtn.Click += ImportContactsOutlook_Click;
        ImportContactsHarvestBtn.Click += ImportContactsHarvest_Click;
        WeatherCityBox.LostFocus += WeatherCity_Changed;
        WireToggle(CloudGdriveToggle, CloudToggle_Changed);
        CloudGdriveBrowseBtn.Click += CloudBrowse_Click;
        WireToggle(CloudOnedriveToggle, CloudToggle_Changed);
        CloudOnedriveBrowseBtn.Click += CloudBrowse_Click;
        WireToggle(CloudAmazonToggle, CloudToggle_Changed);
        CloudAmazonBrowseBtn.Click += CloudBrowse_Click;
        ManageFoldersBtn.Click += ManageFolders_Click;
        PeersBox.LostFocus += Peers_Changed;
        TailscaleSetupBtn.Click += TailscaleSetup_Click;
        WireToggle(RecvSoundToggle, RecvSoundToggle_Changed);
        WireToggle(MirrorToggle, MirrorToggle_Changed);
        MirrorBrowseBtn.Click += MirrorBrowse_Click;
        RestoreSnapshotBtn.Click += RestoreSnapshot_Click;
        MirrorNowBtn.Click += MirrorNow_Click;
        MoveRestoreBtn.Click += MoveRestore_Click;
        MoveSaveBtn.Click += MoveSave_Click;
        ExportAllBtn.Click += ExportEverything_Click;
        BrowserCaptureBtn.Click += BrowserCapture_Click;
        PhoneTailscaleSetupBtn.Click += TailscaleSetup_Click;

        // ── Capture and tools groups ──
        CaptureBtn.Click += Capture_Click;
        RecordBtn.Click += Record_Click;
        CaptureIntervalBox.TextChanged += CaptureInterval_Changed;
        CaptureIntervalUnit.SelectionChanged += CaptureIntervalUnit_Changed;
        HotkeyChip.Click += ChangeHotkey_Click;
        DossierBtn.Click += Dossier_Click;
        ShowAwakeningToolsBtn.Click += ShowAwakening_Click;
        AiKeyBtn.Click += ApiKey_Click;
        HelpBtn.Click += Help_Click;
        ClearAllBtn.Click += ClearAll_Click;

        // ── Command row and search ──
        StageBackBtn.Click += StageBack_Click;
        StageFwdBtn.Click += StageFwd_Click;
        StageLoadChainBtn.Click += StageLoadChain_Click;
        StageClearBtn.Click += StageClear_Click;
        NavBackBtn.Click += NavBack_Click;
        NavFwdBtn.Click += NavFwd_Click;
        ChainAccordionBtn.Click += ChainAccordionBtn_Click;
        AskResultsChip.Click += AskResultsChip_Click;
        YouTubeChip.Click += YouTubeChip_Click;
        KiloChip.Click += KiloChip_Click;
        SearchTextClearBtn.Click += SearchTextClear_Click;
        RecallBox.TextChanged += Recall_TextChanged;
        RecallBox.KeyDown += RecallAsk_KeyDown;
        PrimaryClearBtn.Click += ClearFilter_Click;
        PrimaryLoadChainBtn.Click += PrimaryLoadChain_Click;
        ClearBtn.Click += ClearFilter_Click;
        PrimaryCalendarBtn.Click += PrimaryCalendar_Click;

        // ── Stage ──
        PrimaryEmptyLoadChainBtn.Click += PrimaryLoadChain_Click;
        SecondReopenBtn.Click += ReopenSecondChain_Click;
        SendPill.Click += ShareSend_Click;
        NewChainPill.Click += NewChain_Click;
        PlaylistPill.Click += CreatePlaylist_Click;
        MusicListsPill.Click += MusicListsPill_Click;
        StageBringBackBtn.Click += StageBringBack_Click;
        StageEmptyLoadChainBtn.Click += StageLoadChain_Click;
        SecondPinBtn.Click += SecondPin_Click;
        SecondCloseBtn.Click += CloseSecondChain_Click;
        DriveHitsHeader.MouseLeftButtonUp += DriveHitsToggle_Click;
        DriveAllTypesBtn.MouseLeftButtonUp += DriveAllTypes_Click;
        MakeChainFromSearchBtn.Click += MakeChainFromSearch_Click;
        CopyToBtn.Click += CopyTo_Click;
        MoveToBtn.Click += MoveTo_Click;
        SetRemindersBtn.Click += SetReminders_Click;
        EmailBtn.Click += Email_Click;
        SendToPeerBtn.Click += SendToPeer_Click;
        DeleteBtn.Click += Delete_Click;

        // ── Trail (viewed lane) ──
        TrailHeader.MouseLeftButtonDown += TrailSection_Click;
        ViewedHost.SizeChanged += Viewed_SizeChanged;
        ViewedHost.MouseLeave += TrailHost_Leave;
        TrailTitleHost.MouseLeftButtonDown += TrailTitle_Click;
        ViewedScroll.ScrollChanged += Viewed_ScrollChanged;
        ViewedScroll.PreviewMouseLeftButtonDown += Lane_MouseDown;
        ViewedScroll.PreviewMouseMove += Lane_MouseMove;
        ViewedScroll.PreviewMouseLeftButtonUp += Lane_MouseUp;
        TrailFold.Click += TrailFold_Click;
        ViewedRight.Click += ViewedRight_Click;
        ViewedLeft.Click += ViewedLeft_Click;
        TrailFromPanel.MouseEnter += TrailTag_Enter;
        TrailFromPanel.MouseLeave += TrailTag_Leave;
        TrailOpenBtn.Click += TrailOpen_Click;
        EmptyStateCaptureBtn.Click += Capture_Click;

        // ── Chain gallery ──
        ChainGalleryBackdrop.MouseDown += ChainGalleryBackdrop_Click;
        ChainPickClose.Click += ChainPickClose_Click;
        ChainPickBox.TextChanged += ChainPickBox_TextChanged;
        ChainPickBox.PreviewKeyDown += ChainPickBox_KeyDown;
        SuggestBar.Click += SuggestBar_Click;
        GalleryCloseBtn.Click += ChainPickClose_Click;

        // ── Librarian ──
        LibrarianBack.Click += LibrarianBack_Click;
        LibrarianAgain.Click += LibrarianAgain_Click;

        // ── Status and catalog ──
        CatalogPill.Loaded += CatalogPill_Loaded;

        // ── Hover preview ──
        HoverOverlay.MouseRightButtonDown += PinnedDismiss;
        HoverImg.SizeChanged += HoverImg_SizeChanged;
        PopupPin.MouseLeftButtonDown += PopupPin_Click;
        HideCorner.Click += HideMe_Click;

        // ── Lane arrows ──
        LaneLeft.Click += LaneLeft_Click;
        LaneRight.Click += LaneRight_Click;
        LaneLeft2.Click += LaneLeft2_Click;
        LaneRight2.Click += LaneRight2_Click;

        // ── Overlays ──
        ChainPickChip.Click += ChainPickChip_Click;
        UndoBtn.Click += Undo_Click;
        WelcomeGotItBtn.Click += Welcome_GotIt;
    }
}
