using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Recall;

// The lost MainWindow.xaml's structure: every element MainWindow.58.xaml.cs declares, put in its
// parent, and the chain row/lane template (ChainList's rows, the 1st chain in ActiveHost, the
// second chain in SecondHost) with the handlers that lived in it.
public partial class MainWindow
{
    private void LayOutWindow()
    {
        Background = (Brush)FindResource("Bg");
        FontFamily = (FontFamily)FindResource("Sans");
        WindowRoot.Children.Add(SlideShot);
        SlideShot.Visibility = Visibility.Collapsed;
        SlideShot.HorizontalAlignment = HorizontalAlignment.Left;
        SlideShot.VerticalAlignment = VerticalAlignment.Top;
        Panel.SetZIndex(SlideShot, 10);

        // RootGrid: day strip, top bar, shelf, command row, the chains, the trail, the status bar.
        foreach (var h in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto,
                                  new GridLength(1, GridUnitType.Star), new GridLength(240), GridLength.Auto })
            RootGrid.RowDefinitions.Add(new RowDefinition { Height = h });

        LayOutDayStrip();      // row 0
        LayOutTopBar();        // row 1
        LayOutShelf();         // row 2
        LayOutCommandRow();    // row 3
        LayOutStage();         // row 4
        LayOutTrail();         // row 5
        LayOutStatus();        // row 6
        LayOutSettings();
        LayOutOverlays();

        var chainTemplate = ChainTemplate();
        ChainList.ItemTemplate = chainTemplate;
        ActiveHost.ContentTemplate = chainTemplate;
        SecondHost.ContentTemplate = chainTemplate;
        // The 1st chain is ActiveBox's DataContext (Reload sets it); the host shows it.
        ActiveHost.SetBinding(ContentControl.ContentProperty, new Binding());
        WireTemplateParts();
        // The markup's own element events (MainWindow.60 holds their handlers): the head's controls
        // and the stage head re-seat in the chains' slots as layout changes; the ask panel hands
        // typing back to the search box and stands Kilo down when it hides.
        ActiveBox.LayoutUpdated += HeaderLayoutUpdated;
        SecondFrame.LayoutUpdated += StageHeadLayoutUpdated;
        ToolbarWrap.SizeChanged += ToolbarSizeChanged;
        AskPanel.MouseDown += AskPanelMouseDown;
        AskPanel.IsVisibleChanged += AskPanelVisibleChanged;
    }

    // ── small builders ──
    private static T Kids<T>(T panel, params UIElement[] kids) where T : Panel
    {
        foreach (var k in kids) panel.Children.Add(k);
        return panel;
    }
    private static StackPanel Across(params UIElement[] kids) => Kids(new StackPanel { Orientation = Orientation.Horizontal }, kids);
    private static StackPanel Down(params UIElement[] kids) => Kids(new StackPanel(), kids);
    private static T At<T>(T el, int row, int col = 0, int rowSpan = 1, int colSpan = 1) where T : UIElement
    {
        Grid.SetRow(el, row); Grid.SetColumn(el, col);
        if (rowSpan > 1) Grid.SetRowSpan(el, rowSpan);
        if (colSpan > 1) Grid.SetColumnSpan(el, colSpan);
        return el;
    }
    private static T Docked<T>(T el, Dock dock) where T : UIElement { DockPanel.SetDock(el, dock); return el; }
    /// <summary>A label for a button whose code never sets one.</summary>
    private static void Label(ContentControl b, string text, string? tip = null)
    {
        if (b.Content == null) b.Content = text;
        if (tip != null && b.ToolTip == null) b.ToolTip = tip;
        if (b is ButtonBase && b.Margin == default) b.Margin = new Thickness(2);
        if (b is ButtonBase && b.Padding == default) b.Padding = new Thickness(8, 3, 8, 3);
    }
    private static StackPanel Switch(ToggleButton t, string text)
    {
        t.Style ??= Application.Current.TryFindResource("SwitchToggle") as Style;
        return Across(t, new TextBlock { Text = text, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
    }
    private static void Seat(Border b, UIElement child) { if (b.Child == null) b.Child = child; }

    // ── Day strip ──
    private void LayOutDayStrip()
    {
        Label(DayPrev, "‹", "The day before");
        Label(DayNext, "›", "The day after");
        DayPick.Template = TextButtonTemplate("DayPickText", "Today");
        DayPick.Cursor = Cursors.Hand;
        Label(DayMonthPrevBtn, "‹"); Label(DayMonthNextBtn, "›");
        DayMonthTitle.FontWeight = FontWeights.Bold; DayMonthTitle.VerticalAlignment = VerticalAlignment.Center;
        DayGrid.Columns = 7;
        DayGridNote.Foreground = (Brush)FindResource("Text3");
        DayPopup.PlacementTarget = DayPick;
        DayPopup.Placement = PlacementMode.Bottom;
        DayPopup.StaysOpen = false;
        DayPopup.Child = new Border
        {
            Background = (Brush)FindResource("Surface"), BorderBrush = (Brush)FindResource("Border"),
            BorderThickness = new Thickness(1), Padding = new Thickness(8),
            Child = Down(Across(DayMonthPrevBtn, DayMonthTitle, DayMonthNextBtn), DayGrid, DayGridNote),
        };
        DayStrip.Padding = new Thickness(8, 2, 8, 2);
        DayStrip.BorderThickness = new Thickness(0, 0, 0, 1);
        DayStrip.Child = Across(DayPrev, DayPick, DayNext, DayPopup);
        RootGrid.Children.Add(At(DayStrip, 0));
    }

    /// <summary>A flat button look holding one named TextBlock (the code finds it by name).</summary>
    private static ControlTemplate TextButtonTemplate(string name, string text, string? pathName = null)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        border.SetValue(Border.PaddingProperty, new Thickness(8, 3, 8, 3));
        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var label = new FrameworkElementFactory(typeof(TextBlock)) { Name = name };
        label.SetValue(TextBlock.TextProperty, text);
        label.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
        row.AppendChild(label);
        if (pathName != null)
        {
            var arrow = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path)) { Name = pathName };
            arrow.SetValue(System.Windows.Shapes.Path.DataProperty, Geometry.Parse("M0,0 L4,4 L8,0"));
            arrow.SetValue(System.Windows.Shapes.Shape.StrokeProperty, Brushes.Gray);
            arrow.SetValue(System.Windows.Shapes.Shape.StrokeThicknessProperty, 1.5);
            arrow.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));
            arrow.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            arrow.SetValue(UIElement.RenderTransformOriginProperty, new Point(0.5, 0.5));
            row.AppendChild(arrow);
        }
        border.AppendChild(row);
        return new ControlTemplate(typeof(Button)) { VisualTree = border };
    }

    // ── Top bar ──
    private void LayOutTopBar()
    {
        TopicBar.Orientation = Orientation.Horizontal;
        TopicBar.VerticalAlignment = VerticalAlignment.Center;
        VersionLabel.Foreground = (Brush)FindResource("Text3");
        VersionLabel.Margin = new Thickness(8, 0, 0, 0);
        VersionLabel.VerticalAlignment = VerticalAlignment.Center;
        VersionLabel.Text = UpdateService.CurrentVersion;
        TaglineText.Text = "Your computer's photographic memory";   // the tagline the curtain and the film title carry
        TaglineText.VerticalAlignment = VerticalAlignment.Center;
        CallSignChip.Child = CallSignText;
        CallSignChip.Margin = new Thickness(8, 0, 0, 0);
        BoastRow.Orientation = Orientation.Horizontal;
        Kids(BoastRow, VersionLabel);
        // The instructions banner holds the boast row's place until the first instruction moves to
        // the status line (ShowUpperInstructions), which brings the boast row back.
        BoastRow.Visibility = Visibility.Collapsed;
        InstructionsLead.Text = "✦ Everything you capture lands in chains — ";
        InstructionsAccent.Text = "search it above, or capture with the hotkey.";
        InstructionsAccent.Foreground = (Brush)FindResource("Info");
        InstructionsBanner.TextWrapping = TextWrapping.Wrap;
        InstructionsBanner.VerticalAlignment = VerticalAlignment.Center;
        BoastFitBorder.VerticalAlignment = VerticalAlignment.Center;

        Label(SentPill, "✉ Sent", "The emails you sent");
        SentFilter.MinWidth = 200;
        SentPeople.MaxWidth = 420;
        SentPopup.PlacementTarget = SentPill;
        SentPopup.Placement = PlacementMode.Bottom;
        SentPopup.StaysOpen = false;
        SentPopup.Child = new Border
        {
            Background = (Brush)FindResource("Surface"), BorderBrush = (Brush)FindResource("Border"),
            BorderThickness = new Thickness(1), Padding = new Thickness(8), Child = Down(SentFilter, SentPeople),
        };
        Label(RemindersBell, "🔔", "Reminders");
        ReminderBadge.Child = ReminderBadgeText;
        ReminderBadge.Background = Brushes.IndianRed;
        ReminderBadge.CornerRadius = new CornerRadius(7);
        ReminderBadge.Padding = new Thickness(4, 0, 4, 0);
        ReminderBadge.HorizontalAlignment = HorizontalAlignment.Right;
        ReminderBadge.VerticalAlignment = VerticalAlignment.Top;
        ReminderBadge.IsHitTestVisible = false;
        ReminderBadgeText.Foreground = Brushes.White; ReminderBadgeText.FontSize = 10;
        var bell = Kids(new Grid(), RemindersBell, ReminderBadge);

        SmartChainsBtn.Child = new TextBlock { Text = "✨ Smart chains", Margin = new Thickness(10, 4, 10, 4) };
        SmartChainsBtn.Cursor = Cursors.Hand;
        SmartChainsBtn.Background = (Brush)FindResource("InfoBg");
        SmartChainsBtn.CornerRadius = new CornerRadius(12);
        SmartChainsSheen.IsHitTestVisible = false;
        SmartChainsSheen.CornerRadius = new CornerRadius(12);
        SmartChainsSheen.Background = new LinearGradientBrush(Colors.Transparent, Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF), 0);
        Kids(SmartChainsSlot, SmartChainsBtn, SmartChainsSheen);
        SmartChainsSlot.Margin = new Thickness(4, 0, 4, 0);
        SmartChainsSlot.VerticalAlignment = VerticalAlignment.Center;

        Label(BigGear, "⚙", "Settings");
        FeatureBtn.Child = new TextBlock { Text = "💬 Ask", Margin = new Thickness(8, 3, 8, 3) };
        FeatureBtn.Cursor = Cursors.Hand;
        DayBriefBtn.Child = new TextBlock { Text = "☀ Yesterday", Margin = new Thickness(8, 3, 8, 3) };
        DayBriefBtn.Cursor = Cursors.Hand;
        TopRightControls.Orientation = Orientation.Horizontal;
        TopRightControls.VerticalAlignment = VerticalAlignment.Center;
        var hide = new Button();
        Label(hide, "⇤", "Slide the panel away");
        hide.Click += Hide_Click;
        Kids(TopRightControls, SentPill, SentPopup, bell, SmartChainsSlot, FeatureBtn, DayBriefBtn, BigGear, hide);

        // One bar holds it all: the boast sits centred over the whole bar, between the topics,
        // tagline and call-sign chip on the left and the buttons on the right (FitBoast measures
        // them all against the boast row's parent).
        var bar = new Grid { Margin = new Thickness(8, 2, 8, 2) };
        foreach (var w in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
        BoastRow.HorizontalAlignment = HorizontalAlignment.Center;
        Kids(bar, At(Across(TopicBar, TaglineText, CallSignChip), 0, 0), At(InstructionsBanner, 0, 1),
            At(BoastRow, 0, 0, 1, 3), At(TopRightControls, 0, 2));
        BoastFitBorder.Child = bar;
        RootGrid.Children.Add(At(BoastFitBorder, 1));
    }

    // ── Favorites shelf and chain accordion ──
    private void LayOutShelf()
    {
        FavHint.Foreground = (Brush)FindResource("Text3");
        FavHint.VerticalAlignment = VerticalAlignment.Center;
        FavStrip.Orientation = Orientation.Horizontal;
        FavShelf.AllowDrop = true;
        FavShelf.BorderThickness = new Thickness(1);
        FavShelf.BorderBrush = Brushes.Transparent;
        FavShelf.Padding = new Thickness(8, 2, 8, 2);
        FavShelf.Child = Kids(new DockPanel(), Docked(FavHint, Dock.Right), FavStrip);

        ChainAccordionChevron.Child = new TextBlock { Text = "▾", FontSize = 14 };
        ChainAccordionChevron.RenderTransformOrigin = new Point(0.5, 0.5);
        ChainAccordionChevron.Cursor = Cursors.Hand;
        ChainAccordionChevron.Margin = new Thickness(4, 0, 8, 0);
        ChainAccordionChevron.VerticalAlignment = VerticalAlignment.Center;
        TopChainsHome.Orientation = Orientation.Horizontal;
        ChainAccordionSub.Foreground = (Brush)FindResource("Text3");
        ChainAccordionSub.VerticalAlignment = VerticalAlignment.Center;
        ChainAccordionHead.Child = Kids(new DockPanel(), Docked(ChainAccordionChevron, Dock.Left),
            Docked(ChainAccordionSub, Dock.Right), TopChainsHome);
        ChainAccordion.Padding = new Thickness(8, 2, 8, 2);
        ChainAccordion.Child = ChainAccordionHead;

        // The capture menu drops from the capture head (MainWindow.Launcher sets its target).
        CaptureMenuRule.Height = 1;
        CaptureMenuRule.Background = (Brush)FindResource("Border");
        CaptureMenuRule.Margin = new Thickness(0, 4, 0, 4);
        CaptureMenuCard.Background = (Brush)FindResource("Surface");
        CaptureMenuCard.BorderBrush = (Brush)FindResource("Border");
        CaptureMenuCard.BorderThickness = new Thickness(1);
        CaptureMenuCard.Padding = new Thickness(8);
        CaptureMenuCard.Child = Down(CaptureMenuInto, CaptureMenuRule, CaptureMenuList);
        CaptureMenu.Child = CaptureMenuCard;
        CaptureMenu.PlacementTarget = CaptureHeadBtn;
        CaptureMenu.Placement = PlacementMode.Bottom;
        CaptureMenu.AllowsTransparency = true;

        RootGrid.Children.Add(At(Down(FavShelf, ChainAccordion), 2));
    }

    // ── Command row, search, capture and tools groups, video toolbar ──
    private void LayOutCommandRow()
    {
        Label(StageBackBtn, "◀", "Back a chain"); Label(StageFwdBtn, "▶", "Forward a chain");
        Label(StageLoadChainBtn, "⛓ Load chain"); Label(StageClearBtn, "✕ Clear");
        StageHeadCluster.Orientation = Orientation.Horizontal;
        Kids(StageHeadCluster, StageBackBtn, StageFwdBtn, StageLoadChainBtn, StageClearBtn);
        Label(NavBackBtn, "←", "Back"); Label(NavFwdBtn, "→", "Forward");
        NavArrowsCluster.Orientation = Orientation.Horizontal;
        Kids(NavArrowsCluster, NavBackBtn, NavFwdBtn);

        // The search box: the chains button, the bar with its text, placeholder, chips and sweeps.
        Label(ChainAccordionBtn, "⛓", "All chains");
        ChainAccordionCount.Margin = new Thickness(2, 0, 6, 0);
        ChainAccordionCount.VerticalAlignment = VerticalAlignment.Center;
        Label(SearchTextClearBtn, "✕", "Clear the search");
        Label(YouTubeChip, "▶ YouTube"); Label(KiloChip, "Kilo"); Label(AskResultsChip, "💬 Ask");
        // The YouTube and ask-results chips come up when the code has something for them.
        YouTubeChip.Visibility = AskResultsChip.Visibility = Visibility.Collapsed;
        Placeholder.Text = "Search everything…";
        Placeholder.Foreground = (Brush)FindResource("Text3");
        Placeholder.IsHitTestVisible = false;
        Placeholder.VerticalAlignment = VerticalAlignment.Center;
        Placeholder.Margin = new Thickness(6, 0, 0, 0);
        RecallBox.MinWidth = 320;
        RecallBox.BorderThickness = new Thickness(0);
        RecallBox.Background = Brushes.Transparent;
        RecallBox.VerticalContentAlignment = VerticalAlignment.Center;
        SearchSweepDash.Width = 36; SearchSweepDash.Height = 2;
        SearchSweepDash.HorizontalAlignment = HorizontalAlignment.Left;
        SearchSweepDash.Background = (Brush)FindResource("Info");
        SearchSweep.Child = SearchSweepDash;
        SearchSweep.VerticalAlignment = VerticalAlignment.Bottom;
        SearchSweep.IsHitTestVisible = false;
        SearchSweep.ClipToBounds = true;
        SearchBuildFill.Background = (Brush)FindResource("InfoBg");
        SearchBuildFill.RenderTransformOrigin = new Point(0, 0.5);
        SearchBuildText.FontSize = 10;
        SearchBuildText.HorizontalAlignment = HorizontalAlignment.Center;
        SearchBuildBar.Child = Kids(new Grid(), SearchBuildFill, SearchBuildText);
        SearchBuildBar.VerticalAlignment = VerticalAlignment.Bottom;
        SearchBuildBar.IsHitTestVisible = false;
        SearchBuildBar.Visibility = Visibility.Collapsed;
        var field = Kids(new Grid(), RecallBox, Placeholder, SearchSweep, SearchBuildBar);
        var chips = Across(AskResultsChip, YouTubeChip, KiloChip, SearchTextClearBtn);
        SearchBar.Background = (Brush)FindResource("Surface");
        SearchBar.BorderBrush = (Brush)FindResource("Border");
        SearchBar.BorderThickness = new Thickness(1);
        SearchBar.CornerRadius = new CornerRadius(8);
        SearchBar.Padding = new Thickness(4, 2, 4, 2);
        SearchBar.Child = Kids(new DockPanel(), Docked(chips, Dock.Right), field);
        SearchBox.Orientation = Orientation.Horizontal;
        Kids(SearchBox, ChainAccordionBtn, ChainAccordionCount, SearchBar);

        Label(PrimaryClearBtn, "✕ Clear"); Label(PrimaryLoadChainBtn, "⛓ Load chain");
        Label(ClearBtn, "Clear filter"); Label(PrimaryCalendarBtn, "📅", "Calendar");

        // The capture and tools groups (the settings switches show and hide them).
        Label(CaptureBtn, "📸 Capture");
        CaptureDot.Width = CaptureDot.Height = 8;
        CaptureDot.Fill = Brushes.IndianRed;
        CaptureDot.VerticalAlignment = VerticalAlignment.Center;
        Label(RecordBtn, "⏺ Record");
        CaptureIntervalBox.Width = 40;
        CaptureIntervalBox.VerticalContentAlignment = VerticalAlignment.Center;
        Label(HotkeyChip, "⌨", "Change the capture hotkey");
        CaptureGroup.Margin = new Thickness(6, 0, 0, 0);
        CaptureGroup.Child = Across(CaptureDot, CaptureBtn, RecordBtn, CaptureIntervalBox, CaptureIntervalUnit, HotkeyChip);
        Label(DossierBtn, "🗂 Dossier"); Label(ShowAwakeningToolsBtn, "🌅", "Awakening");
        Label(AiKeyBtn, "🔑 AI key"); Label(HelpBtn, "❔ Help"); Label(ClearAllBtn, "🧹 Clear all");
        ToolsGroup.Margin = new Thickness(6, 0, 0, 0);
        ToolsGroup.Child = Across(DossierBtn, ShowAwakeningToolsBtn, AiKeyBtn, HelpBtn, ClearAllBtn);

        // The video toolbar.
        Label(ApplyTasksBtn, "✨ Apply tasks", "Run the chain's tasks on its blocks"); Label(MakeVideoChainBtn, "🎬 Video chain");
        Label(MakeVideoBtn, "🎬 Make video"); Label(ProduceAllBtn, "▶ Produce all");
        Label(AssembleActiveBtn, "🎞 Assemble"); Label(AddLiveInsertBtn, "🎤 Live insert");
        Label(RevertVideoChainBtn, "↶ Revert"); Label(SummarizeBtn, "📝 Summarize");
        StylePackBox.MinWidth = 120;
        Kids(ToolbarWrap, MakeVideoChainBtn, MakeVideoBtn, ProduceAllBtn, AssembleActiveBtn, AddLiveInsertBtn,
            StylePackBox, RevertVideoChainBtn, SummarizeBtn);
        // The effects (tasks) button sits in its host, which the Tasks settings switch shows and hides.
        EffectsHost.Content ??= ApplyTasksBtn;

        CommandRowHolder.Margin = new Thickness(8, 2, 8, 2);
        CommandRowHolder.LastChildFill = false;
        Kids(CommandRowHolder, StageHeadCluster, NavArrowsCluster, SearchBox, PrimaryClearBtn, PrimaryLoadChainBtn,
            ClearBtn, PrimaryCalendarBtn, EffectsHost, CaptureGroup, ToolsGroup);
        var rowTwo = new WrapPanel { Margin = new Thickness(8, 0, 8, 2) };
        Kids(rowTwo, ToolbarWrap, CategoryBar);
        CategoryBar.Rows = 1;
        RootGrid.Children.Add(At(Down(CommandRowHolder, rowTwo), 3));
    }

    // ── Stage: the 1st chain, the second chain beside it, the rest of the chains below ──
    private void LayOutStage()
    {
        // The 1st chain: ActiveBox (DataContext = the 1st chain) holds the stage grid.
        PrimaryEmptyPanel.HorizontalAlignment = HorizontalAlignment.Center;
        PrimaryEmptyPanel.VerticalAlignment = VerticalAlignment.Center;
        Label(PrimaryEmptyLoadChainBtn, "⛓ Load a chain");
        PrimaryEmptyPanel.Children.Add(PrimaryEmptyLoadChainBtn);
        Kids(ActiveStage, ActiveHost, PrimaryEmptyPanel);
        ActiveBox.Child = ActiveStage;
        ActiveBox.AllowDrop = true;

        // The capture gutter on the second chain's left: the send/new/playlist pills and the capture head.
        Label(SendPill, "📤 Send"); Label(NewChainPill, "＋ New chain");
        Label(PlaylistPill, "🎵 Playlist"); Label(MusicListsPill, "🎶 Lists");
        CaptureTargetImg.Width = CaptureTargetImg.Height = 20;
        CaptureTargetImg.RenderTransform = CaptureTargetScale;
        CaptureTargetImg.RenderTransformOrigin = new Point(0.5, 0.5);
        if (string.IsNullOrEmpty(CaptureArrow.Text)) CaptureArrow.Text = "▾";
        CaptureArrow.RenderTransformOrigin = new Point(0.5, 0.5);
        CaptureArrow.VerticalAlignment = VerticalAlignment.Center;
        CaptureHeadRow.Orientation = Orientation.Horizontal;
        Kids(CaptureHeadRow, CaptureTargetImg, new TextBlock { Text = "Capture into", Margin = new Thickness(4, 0, 4, 0) }, CaptureArrow);
        CaptureHeadBtn.Child = CaptureHeadRow;
        CaptureHeadBtn.Cursor = Cursors.Hand;
        CaptureHeadBtn.Padding = new Thickness(6, 3, 6, 3);
        Kids(StageLeftGutter, Down(CaptureHeadBtn, CaptureMenu, CaptureGutterRows, SendPill, NewChainPill, PlaylistPill, MusicListsPill));
        StageLeftGutter.Margin = new Thickness(0, 0, 6, 0);

        // The second chain: its head (pin, close), its host, and its empty panel.
        SecondPinBtn.Content ??= "📌";
        SecondPinBtn.ToolTip ??= "Keep the second chain";
        Label(SecondCloseBtn, "✕", "Close the second chain");
        StageHeadHome.Content ??= Across(SecondPinBtn, SecondCloseBtn);
        StageHeadHome.HorizontalAlignment = HorizontalAlignment.Right;
        Label(StageBringBackBtn, "↶ Bring back"); Label(StageEmptyLoadChainBtn, "⛓ Load a chain");
        Kids(StageEmptyPanel, new TextBlock { Text = "Drop blocks here, or load a chain", Foreground = (Brush)FindResource("Text3") },
            StageBringBackBtn, StageEmptyLoadChainBtn);
        StageEmptyPanel.HorizontalAlignment = HorizontalAlignment.Center;
        StageEmptyPanel.Visibility = Visibility.Collapsed;
        StageEmptyPanel.AllowDrop = true;
        Kids(StageRailCol, StageHeadHome, SecondHost, StageEmptyPanel);
        var frameGrid = new Grid();
        frameGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        frameGrid.ColumnDefinitions.Add(new ColumnDefinition());
        Kids(frameGrid, At(StageLeftGutter, 0, 0), At(StageRailCol, 0, 1));
        SecondFrame.Child = frameGrid;
        SecondSeam.Height = 2;
        SecondSeam.Background = (Brush)FindResource("Border");
        SecondSeam.Margin = new Thickness(0, 4, 0, 4);
        SecondChainWrap.Visibility = Visibility.Collapsed;
        SecondChainWrap.AllowDrop = true;
        Kids(SecondChainWrap, SecondSeam, SecondFrame);
        Label(SecondReopenBtn, "⛓ Reopen the second chain");
        SecondReopenBtn.HorizontalAlignment = HorizontalAlignment.Left;
        SecondReopenBtn.Visibility = Visibility.Collapsed;   // the code keeps the reopen chip hidden

        // The drive hits card (files on disk that match the search).
        DriveHitsArrow.Text = "▾";
        DriveHitsTitle.FontWeight = FontWeights.SemiBold;
        DriveAllTypesBtn.Child = DriveAllTypesText;
        DriveAllTypesBtn.Cursor = Cursors.Hand;
        DriveAllTypesBtn.Margin = new Thickness(8, 0, 0, 0);
        if (string.IsNullOrEmpty(DriveAllTypesText.Text)) DriveAllTypesText.Text = "All types";
        DriveHitsHeader.Child = Across(DriveHitsArrow, DriveHitsTitle, DriveAllTypesBtn);
        DriveHitsHeader.Cursor = Cursors.Hand;
        DriveHitsCard.Child = Down(DriveHitsHeader, DriveHitsRows);
        DriveHitsCard.Padding = new Thickness(8);
        DriveHitsCard.Visibility = Visibility.Collapsed;

        // The inline operations on ticked blocks (they move into the active chain's SelOpsSlot).
        Label(MakeChainFromSearchBtn, "⛓ Make chain"); Label(CopyToBtn, "⧉ Copy to…");
        Label(MoveToBtn, "➜ Move to…"); Label(SetRemindersBtn, "⏰ Remind");
        Label(EmailBtn, "✉ Email"); Label(SendToPeerBtn, "📤 Send"); Label(DeleteBtn, "🗑 Delete");
        SelCountText.VerticalAlignment = VerticalAlignment.Center;
        SelInlineOps.Orientation = Orientation.Horizontal;
        var selAll = new Button(); Label(selAll, "All", "Tick every block of the active chain"); selAll.Click += SelectAll_Click;
        var selNone = new Button(); Label(selNone, "None", "Untick every block"); selNone.Click += ClearSel_Click;
        Kids(SelInlineOps, SelCountText, selAll, selNone, MakeChainFromSearchBtn, CopyToBtn, MoveToBtn, SetRemindersBtn, EmailBtn, SendToPeerBtn, DeleteBtn);

        StageDropStrip.Height = 10;
        StageDropStrip.AllowDrop = true;
        StageDropStrip.Background = Brushes.Transparent;

        ChainsWell.Padding = new Thickness(8, 4, 8, 4);
        ChainsWell.Child = Down(ActiveBox, SecondReopenBtn, SecondChainWrap, StageDropStrip, ChainList);
        // The parking spots: the bars the code moves into the active chain's slots start here.
        var parked = Down(SelInlineOps, DriveHitsCard);
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Down(parked, ChainsWell) };
        ChainRailColumn.Child = scroll;

        // The overlays on the lanes: the lane arrows (PlaceLaneArrows puts them on the canvas).
        LaneArrowLayer.IsHitTestVisible = true;
        LaneArrowLayer.Background = null;
        foreach (var (btn, glyph, nudge, more, left) in new[]
                 {
                     (LaneLeft, LaneLeftGlyph, LaneLeftNudge, LaneLeftMore, true), (LaneRight, LaneRightGlyph, LaneRightNudge, LaneRightMore, false),
                     (LaneLeft2, LaneLeft2Glyph, LaneLeft2Nudge, LaneLeft2More, true), (LaneRight2, LaneRight2Glyph, LaneRight2Nudge, LaneRight2More, false),
                 })
        {
            glyph.Data = Geometry.Parse(left ? "M8,0 L0,8 L8,16" : "M0,0 L8,8 L0,16");
            glyph.Stroke = (Brush)FindResource("Text2");
            glyph.StrokeThickness = 2;
            glyph.VerticalAlignment = VerticalAlignment.Center;
            more.FontSize = 10;
            more.VerticalAlignment = VerticalAlignment.Center;
            more.Margin = new Thickness(4, 0, 4, 0);
            btn.Content ??= left ? Across(glyph, more) : Across(more, glyph);
            btn.Visibility = Visibility.Collapsed;
            btn.Padding = new Thickness(6, 4, 6, 4);
            LaneArrowLayer.Children.Add(btn);
        }

        // The chain point and pin warning layers sit over the chains.
        ChainPointArrow.Children.Add(new TextBlock { Text = "➜", FontSize = 28, Foreground = (Brush)FindResource("Info") });
        ChainPointArrow.Width = ChainPointArrow.Height = 36;   // the code places the arrow by its size
        ChainPointArrow.RenderTransformOrigin = new Point(0.5, 0.5);
        ChainPointLayer.Children.Add(ChainPointArrow);
        ChainPointLayer.IsHitTestVisible = false;
        ChainPointLayer.Visibility = Visibility.Collapsed;
        PinWarnArrow.Children.Add(new TextBlock { Text = "⬆", FontSize = 28, Foreground = Brushes.IndianRed });
        PinWarnArrow.RenderTransformOrigin = new Point(0.5, 0.5);
        PinWarnArrow.HorizontalAlignment = HorizontalAlignment.Left;   // the code places it by its margin
        PinWarnArrow.VerticalAlignment = VerticalAlignment.Top;
        PinWarnLayer.Children.Add(PinWarnArrow);
        PinWarnLayer.IsHitTestVisible = false;
        PinWarnLayer.Visibility = Visibility.Collapsed;

        // EmptyState: no blocks at all yet.
        Label(EmptyStateCaptureBtn, "📸 Capture your first block");
        EmptyState.Child = Down(new TextBlock { Text = "Nothing captured yet.", FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center },
            EmptyStateCaptureBtn);
        EmptyState.HorizontalAlignment = HorizontalAlignment.Center;
        EmptyState.VerticalAlignment = VerticalAlignment.Center;
        EmptyState.Visibility = Visibility.Collapsed;

        var stage = Kids(new Grid(), ChainRailColumn, LaneArrowLayer, EmptyState);
        RootGrid.Children.Add(At(stage, 4));
    }

    // ── Trail (viewed lane) ──
    private void LayOutTrail()
    {
        StarTwinkleL.Width = StarTwinkleL.Height = StarTwinkleR.Width = StarTwinkleR.Height = 4;
        StarTwinkleL.Fill = StarTwinkleR.Fill = (Brush)FindResource("Info");
        StarTwinkleL.Margin = new Thickness(0, 0, 6, 0); StarTwinkleR.Margin = new Thickness(6, 0, 0, 0);
        TrailHeader.Cursor = Cursors.Hand;
        TrailHeader.Padding = new Thickness(8, 2, 8, 2);
        TrailHeader.Child = Across(StarTwinkleL, new TextBlock { Text = "TRAIL", FontWeight = FontWeights.Bold }, StarTwinkleR);

        TrailTitleHost.Content ??= new TextBlock { Text = "T R A I L", FontWeight = FontWeights.Bold, Margin = new Thickness(8, 2, 8, 2) };
        TrailTitleHost.Cursor = Cursors.Hand;
        TrailInnerTitle.Orientation = Orientation.Horizontal;
        TrailInnerTitle.Children.Add(TrailTitleHost);
        TrailKinds.Orientation = Orientation.Horizontal;
        TrailFold.Template = TextButtonTemplate("TrailFoldLabel", "Fold", "TrailFoldArrow");
        TrailFold.Background = Brushes.Transparent;
        TrailFold.Cursor = Cursors.Hand;
        Label(ViewedLeft, "‹"); Label(ViewedRight, "›");
        ViewedStrip.Orientation = Orientation.Horizontal;
        ViewedScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
        ViewedScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        ViewedScroll.Content = ViewedStrip;
        // The trail bar is a grid (BuildTrailCalendar floats its day row in it): the chips on the
        // left, the title in the middle, the fold on the right.
        TrailKinds.HorizontalAlignment = HorizontalAlignment.Left;
        TrailInnerTitle.HorizontalAlignment = HorizontalAlignment.Center;
        TrailFold.HorizontalAlignment = HorizontalAlignment.Right;
        var head = Kids(new Grid { Margin = new Thickness(8, 2, 8, 2) }, TrailKinds, TrailInnerTitle, TrailFold);
        ViewedLeft.HorizontalAlignment = HorizontalAlignment.Left;
        ViewedLeft.VerticalAlignment = VerticalAlignment.Center;
        ViewedRight.HorizontalAlignment = HorizontalAlignment.Right;
        ViewedRight.VerticalAlignment = VerticalAlignment.Center;
        var lane = Kids(new Grid(), ViewedScroll, ViewedLeft, ViewedRight);

        // The "from" tag that rises over a trail tile: halo, capsule (chain glyph, text, open).
        TrailChainGlyphBg.Child = TrailChainGlyph;
        TrailChainGlyphBg.CornerRadius = new CornerRadius(8);
        TrailChainGlyphBg.Padding = new Thickness(4, 0, 4, 0);
        if (string.IsNullOrEmpty(TrailChainGlyph.Text)) TrailChainGlyph.Text = "🔗";
        TrailFromText.VerticalAlignment = VerticalAlignment.Center;
        TrailFromText.Margin = new Thickness(6, 0, 6, 0);
        Label(TrailOpenBtn, "Open");
        TrailCapsule.Background = (Brush)FindResource("Surface");
        TrailCapsule.BorderBrush = (Brush)FindResource("Border");
        TrailCapsule.BorderThickness = new Thickness(1);
        TrailCapsule.CornerRadius = new CornerRadius(12);
        TrailCapsule.Padding = new Thickness(6, 2, 6, 2);
        TrailCapsule.Child = Across(TrailChainGlyphBg, TrailFromText, TrailOpenBtn);
        TrailHalo.IsHitTestVisible = false;
        TrailHalo.CornerRadius = new CornerRadius(14);
        Kids(TrailFromPanel, TrailHalo, TrailCapsule);
        TrailFromPanel.HorizontalAlignment = HorizontalAlignment.Left;
        TrailFromPanel.VerticalAlignment = VerticalAlignment.Top;

        var body = Kids(new DockPanel(), Docked(head, Dock.Top), lane);
        ViewedHost.Child = Kids(new Grid(), body, Kids(TrailTagLayer, TrailFromPanel));   // ShowTrailProvenance places the tag on its canvas
        HelpCenterPanel.Visibility = Visibility.Collapsed;
        HelpCenterPanel.Background = (Brush)FindResource("Surface");
        Kids(LowerHost, ViewedHost, HelpCenterPanel);
        Kids(LowerStack, Docked(TrailHeader, Dock.Top), LowerHost);
        RootGrid.Children.Add(At(LowerStack, 5));
    }

    // ── Status, catalog and scan ──
    private void LayOutStatus()
    {
        Status.VerticalAlignment = VerticalAlignment.Center;
        Status.TextTrimming = TextTrimming.CharacterEllipsis;
        Status.Margin = new Thickness(8, 0, 8, 0);
        // The catalog pill: its fill grows, a sheen sweeps across it.
        CatalogFill.Background = (Brush)FindResource("InfoBg");
        CatalogFill.RenderTransformOrigin = new Point(0, 0.5);
        var sweep = new Border
        {
            Width = 24, HorizontalAlignment = HorizontalAlignment.Left, IsHitTestVisible = false,
            Background = new LinearGradientBrush(Colors.Transparent, Color.FromArgb(0x50, 0xFF, 0xFF, 0xFF), 0),
            RenderTransform = CatalogSweep,
        };
        CatalogText.Margin = new Thickness(10, 2, 10, 2);
        CatalogPill.CornerRadius = new CornerRadius(10);
        CatalogPill.ClipToBounds = true;
        CatalogPill.Child = Kids(new Grid(), CatalogFill, sweep, CatalogText);
        CatalogPill.Visibility = Visibility.Collapsed;
        CatalogPill.Margin = new Thickness(4, 0, 4, 0);
        ScanPulse.RenderTransformOrigin = new Point(0.5, 0.5);
        if (string.IsNullOrEmpty(ScanPulse.Text)) ScanPulse.Text = "●";
        ScanCount.Margin = new Thickness(4, 0, 4, 0);
        ScanChips.Orientation = Orientation.Horizontal;
        ScanStrip.Child = Across(ScanPulse, ScanCount, ScanChips);
        var bar = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        Kids(bar, Docked(ScanStrip, Dock.Right), Docked(CatalogPill, Dock.Right), Status);
        RootGrid.Children.Add(At(bar, 6));
    }

    // ── Settings (a popup from the gear) ──
    private void LayOutSettings()
    {
        // The pills run in the order of the cards (10, phone, peers, 5); each carries its card's key.
        var cards = SettingsCards();
        var pills = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        var order = SettingsPillsLead.Concat(new[] { PillPhone, PillPeers }).Concat(SettingsPillsTail).ToArray();
        for (int i = 0; i < order.Length && i < cards.Count; i++)
        {
            order[i].Tag = cards[i].Key;
            Label(order[i], cards[i].Text);
            pills.Children.Add(order[i]);
        }

        Label(EdgeDelay0, "At once"); Label(EdgeDelay300, "0.3 s"); Label(EdgeDelay700, "0.7 s"); Label(EdgeDelay1200, "1.2 s");
        Seat(SetCardSummon, CardBody("The panel comes out from the left edge", Across(EdgeDelay0, EdgeDelay300, EdgeDelay700, EdgeDelay1200)));
        Label(ShowAwakeningSettingsBtn, "🌅 Show the awakening");
        Seat(SetCardMyFiles, CardBody("My files", ShowAwakeningSettingsBtn));
        Label(UpdateFromSiteBtn, "⟳ Update from the site"); Label(RollBackBtn, "⏪ Roll back");
        Seat(SetCardUpdate, CardBody("Updates", Across(UpdateFromSiteBtn, RollBackBtn)));
        ProBadge.Child = ProBadgeText;
        ProBadge.Padding = new Thickness(6, 1, 6, 1);
        ProBadge.CornerRadius = new CornerRadius(8);
        ProBadge.HorizontalAlignment = HorizontalAlignment.Left;
        ProBlurb.TextWrapping = TextWrapping.Wrap;
        ProKeyBox.MinWidth = 240;
        Label(ProActivateBtn, "Activate"); Label(ProManageBtn, "Manage");
        ProSlots1.Content ??= "1 chain"; ProSlots2.Content ??= "2 chains"; ProSlots3.Content ??= "3 chains";
        ProSlots1.Tag = "1"; ProSlots2.Tag = "2"; ProSlots3.Tag = "3";   // ProSlots_Changed reads the count from the Tag
        ProSlotsRow.Orientation = Orientation.Horizontal;
        Kids(ProSlotsRow, ProSlots1, ProSlots2, ProSlots3);
        ProStatus.TextWrapping = TextWrapping.Wrap;
        Seat(SetCardPro, CardBody("Pro", ProBadge, ProBlurb, Across(ProKeyBox, ProActivateBtn, ProManageBtn), ProStatus, ProSlotsRow));
        Seat(SetCardMenus, CardBody("Menus", Switch(CaptureBarToggle, "The capture bar"), Switch(ToolsBarToggle, "The tools bar")));
        Label(ConfigureEffectsBtn, "Configure…");
        Seat(SetCardTasks, CardBody("Tasks", Switch(EffectsBtnToggle, "The video toolbar"), ConfigureEffectsBtn));
        StartupSub.Foreground = (Brush)FindResource("Text3");
        StartupSub.TextWrapping = TextWrapping.Wrap;
        Seat(SetCardStartup, CardBody("Start", Switch(StartupToggle, "Start with Windows"), StartupSub,
            Switch(HideOnOpenToggle, "Slide away after opening a block"), Switch(CaptureColumnToggle, "The capture column")));
        Label(NeverRecordAddBtn, "＋ Add");
        NeverRecordBox.MinWidth = 200;
        NeverRecordEmpty.Foreground = (Brush)FindResource("Text3");
        UsagePayloadBox.IsReadOnly = true; UsagePayloadBox.TextWrapping = TextWrapping.Wrap; UsagePayloadBox.MaxHeight = 120;
        CopyIdBox.IsReadOnly = true;
        Label(PrivacyPolicyBtn, "Privacy policy");
        Seat(SetCardPrivacy, CardBody("Privacy", Switch(WorkWatchToggle, "Keep a log of what I work on"),
            new TextBlock { Text = "Never record:" }, NeverRecordChips, NeverRecordEmpty, Across(NeverRecordBox, NeverRecordAddBtn),
            Switch(PulseToggle, "Check in"), Switch(UsageOptInToggle, "Send usage counts"), UsagePayloadBox, CopyIdBox, PrivacyPolicyBtn));
        Label(AddBlockBtn, "＋ Add a block"); Label(UpdateBtn, "⟳ Update");
        ShareAcceptRow.Children.Add(Switch(ShareAcceptToggle, "Let people send me chains"));
        Seat(SetCardApp, CardBody("App", Across(AddBlockBtn, UpdateBtn), UpdateStatusText, ShareAcceptRow));
        EmailProviderBox.MinWidth = 180;
        Label(EmailAccountBtn, "✉ Email account…");
        Label(ImportContactsFileBtn, "From a file…"); Label(ImportContactsOutlookBtn, "From Outlook");
        Label(ImportContactsHarvestBtn, "From my mail");
        Seat(SetCardEmail, CardBody("Email", Across(EmailProviderBox, EmailAccountBtn), ContactCountText,
            Across(ImportContactsFileBtn, ImportContactsOutlookBtn, ImportContactsHarvestBtn)));
        WeatherCityBox.MinWidth = 200;
        Seat(SetCardFeed, CardBody("Daily feed", new TextBlock { Text = "Weather city" }, WeatherCityBox));
        Label(CloudGdriveBrowseBtn, "Browse…"); Label(CloudOnedriveBrowseBtn, "Browse…"); Label(CloudAmazonBrowseBtn, "Browse…");
        Seat(SetCardCloud, CardBody("Cloud folders",
            Across(Switch(CloudGdriveToggle, "Google Drive"), CloudGdriveBrowseBtn), CloudGdrivePath,
            Across(Switch(CloudOnedriveToggle, "OneDrive"), CloudOnedriveBrowseBtn), CloudOnedrivePath,
            Across(Switch(CloudAmazonToggle, "Amazon Drive"), CloudAmazonBrowseBtn), CloudAmazonPath));
        Label(ManageFoldersBtn, "Manage folders…");
        var addLocation = new Button { Content = "＋ Add folder" };
        Label(addLocation, "＋ Add folder", "Pick a folder to index and watch");
        addLocation.Click += AddLocation_Click;
        Seat(SetCardLocations, CardBody("Locations", LocationsPanel, Across(addLocation, ManageFoldersBtn)));
        PeersBox.MinWidth = 240;
        Label(TailscaleSetupBtn, "Set up Tailscale");
        Seat(SetCardPeers, CardBody("Peers", PeersBox, Across(TailscaleSetupBtn, TailscaleStatusText), Switch(RecvSoundToggle, "A sound when something arrives")));
        Label(MirrorBrowseBtn, "Browse…"); Label(RestoreSnapshotBtn, "Restore a snapshot…"); Label(MirrorNowBtn, "Mirror now");
        Label(MoveRestoreBtn, "Restore from a move…"); Label(MoveSaveBtn, "Save for a move…");
        Seat(SetCardBackups, CardBody("Backups", Across(Switch(MirrorToggle, "Mirror to a drive"), MirrorBrowseBtn), MirrorPathText,
            Across(RestoreSnapshotBtn, MirrorNowBtn), MirrorStatusText, Across(MoveRestoreBtn, MoveSaveBtn, ExportAllBtn)));
        Label(BrowserCaptureBtn, "Browser capture…");
        Seat(SetCardConnections, CardBody("Connections", BrowserCaptureBtn));
        foreach (var qr in new[] { PhoneTailscaleQr, PhoneInstallQr, PhonePairQr }) { qr.Width = qr.Height = 140; qr.Margin = new Thickness(4); }
        PhoneStepZero.Child = Down(new TextBlock { Text = "1. Tailscale on the phone" }, PhoneTailscaleQr);
        Kids(PhonePairReady, PhoneStepZero, Across(Down(new TextBlock { Text = "2. Install" }, PhoneInstallQr),
            Down(new TextBlock { Text = "3. Pair" }, PhonePairQr)), PhonePairHostText);
        Label(PhoneTailscaleSetupBtn, "Set up Tailscale first");
        Kids(PhonePairLocked, new TextBlock { Text = "Pairing needs Tailscale on this PC.", TextWrapping = TextWrapping.Wrap }, PhoneTailscaleSetupBtn);
        Seat(SetCardPhone, CardBody("Phone", PhonePairReady, PhonePairLocked));

        var body = Down(pills);
        foreach (var c in cards) body.Children.Add(c.Card);
        SettingsScroll.Content = body;
        SettingsScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        SettingsScroll.MaxHeight = 620;
        Label(SettingsCloseBtn, "✕", "Close");
        SettingsCloseBtn.HorizontalAlignment = HorizontalAlignment.Right;
        SettingsPopup.Child = new Border
        {
            Width = 560, Padding = new Thickness(12), Background = (Brush)FindResource("Surface"),
            BorderBrush = (Brush)FindResource("Border"), BorderThickness = new Thickness(1),
            Child = Kids(new DockPanel(), Docked(SettingsCloseBtn, Dock.Top), SettingsScroll),
        };
        SettingsPopup.PlacementTarget = BigGear;
        SettingsPopup.Placement = PlacementMode.Bottom;
        SettingsPopup.StaysOpen = false;
        TopRightControls.Children.Add(SettingsPopup);
    }

    private static StackPanel CardBody(string title, params UIElement[] kids)
    {
        var body = Down(new TextBlock { Text = title, FontWeight = FontWeights.Bold, FontSize = 14, Margin = new Thickness(0, 0, 0, 6) });
        foreach (var k in kids) body.Children.Add(k);
        return body;
    }

    // ── Overlays over the whole window ──
    private void LayOutOverlays()
    {
        // The ask panel: header, model tag, thinking, the answer and its cites; the recall bar.
        Label(AskCloseBtn, "✕", "Close");
        AskHeader.FontWeight = FontWeights.Bold;
        AskModelTag.Foreground = (Brush)FindResource("Text3");
        AskModelTag.Margin = new Thickness(8, 0, 8, 0);
        AskThinking.Visibility = Visibility.Collapsed;
        AskAnswer.TextWrapping = TextWrapping.Wrap;
        AskAnswer.Visibility = Visibility.Collapsed;
        var askHead = Kids(new DockPanel(), Docked(AskCloseBtn, Dock.Right), Docked(AskModelTag, Dock.Right), AskHeader);
        Label(RecallBarCloseBtn, "✕");
        RecallChainBox.Child = Kids(new DockPanel(), Docked(RecallBarCloseBtn, Dock.Right), RecallChainBar);
        RecallChainBox.Visibility = Visibility.Collapsed;
        AskPanel.Child = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Down(askHead, AskThinking, AskAnswer, AskCites, RecallChainBox),
        };
        AskPanel.Background = (Brush)FindResource("Surface");
        AskPanel.BorderBrush = (Brush)FindResource("Border");
        AskPanel.BorderThickness = new Thickness(1);
        AskPanel.Padding = new Thickness(12);
        AskPanel.Width = 520;
        AskPanel.HorizontalAlignment = HorizontalAlignment.Right;
        AskPanel.Visibility = Visibility.Collapsed;
        Overlay(AskPanel, 3, 3, 20);

        // The chain gallery: a backdrop, and the picker panel over it.
        ChainGalleryBackdrop.Background = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0));
        ChainGalleryBackdrop.Visibility = Visibility.Collapsed;
        Overlay(ChainGalleryBackdrop, 0, 7, 30);
        Label(ChainPickClose, "✕", "Close");
        ChainPickHint.Text = string.IsNullOrEmpty(ChainPickHint.Text) ? "Find a chain…" : ChainPickHint.Text;
        ChainPickHint.Foreground = (Brush)FindResource("Text3");
        ChainPickHint.IsHitTestVisible = false;
        ChainPickHint.VerticalAlignment = VerticalAlignment.Center;
        ChainPickBox.MinWidth = 260;
        ChainPickFinder.Child = Kids(new Grid(), ChainPickBox, ChainPickHint);
        ChainPickTarget.Child = ChainPickTargetText;
        ChainPickCount.Margin = new Thickness(8, 0, 8, 0);
        ChainPickCount.VerticalAlignment = VerticalAlignment.Center;
        ChainPickHeader.ColumnDefinitions.Add(new ColumnDefinition());
        ChainPickHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Kids(ChainPickHeader, Across(ChainPickFinder, ChainPickCount, ChainPickTarget), At(ChainPickClose, 0, 1));
        SuggestSpark.Text = string.IsNullOrEmpty(SuggestSpark.Text) ? "✨" : SuggestSpark.Text;
        SuggestCoin.Child = SuggestCount;
        SuggestCoin.Padding = new Thickness(5, 0, 5, 0);
        SuggestCoin.CornerRadius = new CornerRadius(8);
        SuggestCoin.Margin = new Thickness(6, 0, 0, 0);
        SuggestBar.Content ??= Across(SuggestSpark, new TextBlock { Text = " Suggested chains" }, SuggestCoin);
        SuggestBar.HorizontalContentAlignment = HorizontalAlignment.Left;
        Label(GalleryCloseBtn, "Close");
        GalleryFooter.Child = GalleryCloseBtn;
        GalleryCloseBtn.HorizontalAlignment = HorizontalAlignment.Right;
        ChainPickScroll.Content = ChainPickHost;
        ChainPickScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        ChainPickPanel.Child = Kids(new DockPanel { Margin = new Thickness(12) },
            Docked(ChainPickHeader, Dock.Top), Docked(SuggestBar, Dock.Top), Docked(GalleryFooter, Dock.Bottom), ChainPickScroll);
        ChainPickPanel.Background = (Brush)FindResource("Surface");
        ChainPickPanel.CornerRadius = new CornerRadius(12);
        ChainPickPanel.RenderTransformOrigin = new Point(0.5, 0);
        ChainAccordionOverlay.Child = ChainPickPanel;
        ChainAccordionOverlay.Margin = new Thickness(40, 8, 40, 8);
        ChainAccordionOverlay.VerticalAlignment = VerticalAlignment.Top;
        ChainAccordionOverlay.Visibility = Visibility.Collapsed;
        Overlay(ChainAccordionOverlay, 2, 5, 31);

        // The librarian page.
        Label(LibrarianBack, "← Back"); Label(LibrarianAgain, "⟳ Again");
        foreach (var s in new[] { LibStep1, LibStep2, LibStep3 }) s.Margin = new Thickness(0, 2, 0, 2);
        LibStatus.Foreground = (Brush)FindResource("Text3");
        Kids(LibrarianPage, Docked(Across(LibrarianBack, LibrarianAgain), Dock.Top), Docked(Down(LibStep1, LibStep2, LibStep3, LibStatus), Dock.Top),
            new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = LibrarianHost });
        LibrarianPage.Background = (Brush)FindResource("Bg");
        LibrarianPage.Visibility = Visibility.Collapsed;
        Overlay(LibrarianPage, 1, 5, 25);

        // The hover preview: the chain bar, title, why, folder, file info, the picture with its layers.
        HoverChainDot.Width = HoverChainDot.Height = 8;
        HoverChainDot.Margin = new Thickness(0, 0, 6, 0);
        HoverChainDot.VerticalAlignment = VerticalAlignment.Center;
        HoverChainBar.Child = Across(HoverChainDot, HoverChainText);
        HoverTitleText.FontWeight = FontWeights.SemiBold;
        HoverTitleText.TextWrapping = TextWrapping.Wrap;
        WhyBoxReason.TextWrapping = WhyBoxSnippet.TextWrapping = TextWrapping.Wrap;
        WhyBox.Child = Down(WhyBoxReason, WhyBoxSnippet);
        HoverFolderBar.Child = HoverFolderText;
        FileInfoIcon.Width = FileInfoIcon.Height = 32;
        FileInfoGlyph.Width = FileInfoGlyph.Height = 32;
        FileInfoName.FontWeight = FontWeights.SemiBold;
        FileInfoDetailsBox.Child = FileInfoDetails;
        FileInfoSnippetText.TextWrapping = TextWrapping.Wrap;
        FileInfoSnippet.Child = FileInfoSnippetText;
        Kids(FileInfoPanel, FileInfoHeader, Across(FileInfoIcon, FileInfoGlyph, Down(FileInfoName, FileInfoType)),
            FileInfoLocLabel, FileInfoLoc, FileInfoDetailsBox, FileInfoSnippet);
        FileInfoPanel.Visibility = Visibility.Collapsed;
        HoverCaption.TextWrapping = TextWrapping.Wrap;
        WhyBand.Child = WhyBandText;
        MatchStrip.Child = MatchStripText;
        HoverImg.Stretch = Stretch.Uniform;
        ZoomHintPill.Child = new TextBlock { Text = "🔍 scroll to zoom", Margin = new Thickness(6, 1, 6, 1) };
        ZoomHintPill.HorizontalAlignment = HorizontalAlignment.Center;
        ZoomHintPill.VerticalAlignment = VerticalAlignment.Bottom;
        ZoomHintPill.Visibility = Visibility.Collapsed;
        PopupPin.Child = new TextBlock { Text = "📌", Margin = new Thickness(4) };
        PopupPin.Cursor = Cursors.Hand;
        PopupPin.HorizontalAlignment = HorizontalAlignment.Right;
        PopupPin.VerticalAlignment = VerticalAlignment.Top;
        HighlightLayer.IsHitTestVisible = false;
        FxLayer.IsHitTestVisible = false;
        Kids(ImageBox, HoverImg, HighlightLayer, ZoomHintPill, PopupPin);
        Label(HideCorner, "✕", "Hide");
        // The preview's own actions on the hovered block: copy it, rename it; and hide the panel.
        var hoverCopy = new Button();
        Label(hoverCopy, "⧉ Copy", "Copy this block");
        hoverCopy.Click += HoverCopy_Click;
        var hoverRename = new Button();
        Label(hoverRename, "✎ Rename", "Rename this block");
        hoverRename.Click += HoverRename_Click;
        var hoverBar = Across(hoverCopy, hoverRename, HideCorner);
        hoverBar.HorizontalAlignment = HorizontalAlignment.Right;
        HoverOverlay.Child = Kids(new DockPanel { Margin = new Thickness(10) },
            Docked(hoverBar, Dock.Top), Docked(HoverChainBar, Dock.Top), Docked(HoverTitleText, Dock.Top), Docked(WhyBox, Dock.Top),
            Docked(HoverFolderBar, Dock.Top), Docked(FileInfoPanel, Dock.Top), Docked(HoverCaption, Dock.Bottom),
            Docked(WhyBand, Dock.Bottom), Docked(MatchStrip, Dock.Bottom), ImageBox);
        HoverOverlay.Background = (Brush)FindResource("Surface");
        HoverOverlay.BorderBrush = (Brush)FindResource("Border");
        HoverOverlay.BorderThickness = new Thickness(1);
        HoverOverlay.CornerRadius = new CornerRadius(10);
        HoverOverlay.Margin = new Thickness(0);
        HoverOverlay.VerticalAlignment = VerticalAlignment.Top;
        HoverOverlay.Visibility = Visibility.Collapsed;
        Overlay(HoverOverlay, 0, 7, 40);   // the code sets its margins against the whole grid
        // The keyword card is a popup the code fills and places itself.
        LowerHost.Children.Add(KeywordPopup);

        // The why card, the trail ghost, the chain pick chip's parking spot, the undo bar, the welcome.
        WhyCardText.TextWrapping = TextWrapping.Wrap;
        WhyCardText.MaxWidth = 320;
        WhyCard.Child = WhyCardText;
        WhyCard.Background = (Brush)FindResource("Surface");
        WhyCard.BorderBrush = (Brush)FindResource("Border");
        WhyCard.BorderThickness = new Thickness(1);
        WhyCard.Padding = new Thickness(8);
        WhyCard.Visibility = Visibility.Collapsed;
        WhyLayer.Children.Add(WhyCard);
        WhyLayer.IsHitTestVisible = false;
        Overlay(WhyLayer, 0, 7, 45);
        // The window-wide layers: the pointer at a chain, the pin warning, the cards by the shelf
        // (AskLayer), and the tile effects (FxLayer).
        Overlay(ChainPointLayer, 0, 7, 41);
        Overlay(PinWarnLayer, 0, 7, 42);
        Overlay(AskLayer, 0, 7, 43);
        Overlay(FxLayer, 0, 7, 44);
        TrailGhostImg.Width = 140;
        TrailGhost.Child = TrailGhostImg;
        TrailGhost.IsHitTestVisible = false;
        TrailGhost.HorizontalAlignment = HorizontalAlignment.Left;
        TrailGhost.VerticalAlignment = VerticalAlignment.Top;
        Overlay(Kids(new Canvas { IsHitTestVisible = false }, TrailGhost), 0, 7, 46);   // ShowTrailGhost places it on its canvas
        ChainPickPark.Child = ChainPickChip;
        ChainPickPark.HorizontalAlignment = HorizontalAlignment.Left;
        ChainPickPark.VerticalAlignment = VerticalAlignment.Top;
        Label(ChainPickChip, "⛓ Pick a chain");
        if (ChainsWell.Child is StackPanel well) well.Children.Insert(0, ChainPickPark);
        UndoText.VerticalAlignment = VerticalAlignment.Center;
        UndoText.Margin = new Thickness(8, 0, 8, 0);
        Label(UndoBtn, "↶ Undo");
        UndoBar.Child = Across(UndoText, UndoBtn);
        UndoBar.Background = (Brush)FindResource("InfoBg");
        UndoBar.Visibility = Visibility.Collapsed;
        UndoBar.HorizontalAlignment = HorizontalAlignment.Center;
        UndoBar.VerticalAlignment = VerticalAlignment.Bottom;
        UndoBar.Margin = new Thickness(0, 0, 0, 12);
        Overlay(UndoBar, 4, 1, 47);
        Label(WelcomeGotItBtn, "Got it");
        WelcomeCard.Child = Down(new TextBlock { Text = "Welcome to ZalveMex", FontSize = 20, FontWeight = FontWeights.Bold },
            new TextBlock { Text = "Everything you capture lands in chains of blocks.", Margin = new Thickness(0, 8, 0, 12) }, WelcomeGotItBtn);
        WelcomeCard.Background = (Brush)FindResource("Surface");
        WelcomeCard.Padding = new Thickness(24);
        WelcomeCard.CornerRadius = new CornerRadius(14);
        WelcomeCard.HorizontalAlignment = HorizontalAlignment.Center;
        WelcomeCard.VerticalAlignment = VerticalAlignment.Center;
        WelcomeCard.RenderTransformOrigin = new Point(0.5, 0.5);
        Welcome.Child = WelcomeCard;
        Welcome.Background = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0));
        Welcome.Visibility = Visibility.Collapsed;
        Overlay(Welcome, 0, 7, 50);
    }

    private void Overlay(UIElement el, int row, int rowSpan, int z)
    {
        At(el, row, 0, rowSpan);
        Panel.SetZIndex(el, z);
        RootGrid.Children.Add(el);
    }

    // ── The chain row / lane template (ChainList's rows, ActiveHost and SecondHost) ──

    private static FrameworkElementFactory Make(Type type, params FrameworkElementFactory[] kids)
    {
        var f = new FrameworkElementFactory(type);
        foreach (var k in kids) f.AppendChild(k);
        return f;
    }
    private static FrameworkElementFactory Tagged(Type type, string tag, params FrameworkElementFactory[] kids)
    {
        var f = Make(type, kids);
        f.SetValue(FrameworkElement.TagProperty, tag);
        return f;
    }
    private static FrameworkElementFactory Bind(FrameworkElementFactory f, DependencyProperty p, string path)
    {
        f.SetBinding(p, new Binding(path));
        return f;
    }
    private static FrameworkElementFactory Text(string? text, string? path = null)
    {
        var t = Make(typeof(TextBlock));
        if (path != null) Bind(t, TextBlock.TextProperty, path); else t.SetValue(TextBlock.TextProperty, text);
        t.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        return t;
    }
    /// <summary>A header button: its label (or a bound one), when it shows, and its click.</summary>
    private static FrameworkElementFactory RowButton(string label, string? visPath, RoutedEventHandler click, bool tagChain = false, string? labelPath = null)
    {
        var b = Make(typeof(Button));
        if (labelPath != null) Bind(b, ContentControl.ContentProperty, labelPath); else b.SetValue(ContentControl.ContentProperty, label);
        if (visPath != null) Bind(b, UIElement.VisibilityProperty, visPath);
        if (tagChain) b.SetBinding(FrameworkElement.TagProperty, new Binding());
        b.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 0, 0, 0));
        b.SetValue(Control.PaddingProperty, new Thickness(8, 2, 8, 2));
        b.AddHandler(ButtonBase.ClickEvent, click);
        return b;
    }

    /// <summary>One chain: a bordered card (its header row with the slots the code seats its bars in,
    /// and the lane of its blocks), the title chip over the card's top edge, the favourites tab,
    /// the smart-chains seat and the corner badge.</summary>
    private DataTemplate ChainTemplate()
    {
        // The lane: the chain's shown blocks, one BlockTemplate tile each, side by side.
        var lanePanel = Make(typeof(StackPanel));
        lanePanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var lane = Bind(Make(typeof(ItemsControl)), ItemsControl.ItemsSourceProperty, "ShownBlocks");
        lane.SetValue(ItemsControl.ItemTemplateProperty, (DataTemplate)FindResource("BlockTemplate"));
        lane.SetValue(ItemsControl.ItemsPanelProperty, new ItemsPanelTemplate(lanePanel));
        var laneScroll = Make(typeof(ScrollViewer), lane);
        laneScroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        laneScroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        // An empty chain says so in its lane.
        var ghost = Bind(Text(null, "StageTitlePretty"), UIElement.VisibilityProperty, "GhostVis");
        ghost.SetValue(FrameworkElement.MarginProperty, new Thickness(8));
        ghost.SetValue(TextBlock.FontStyleProperty, FontStyles.Italic);
        // The sub-chain panel under the lane (a chain tile opened in place, or a peek), after the
        // lane in tree order so the lane stays the first scroller the code finds.
        var subLanePanel = Make(typeof(StackPanel));
        subLanePanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var subLane = Bind(Make(typeof(ItemsControl)), ItemsControl.ItemsSourceProperty, "SubChainBlocks");
        subLane.SetValue(ItemsControl.ItemTemplateProperty, (DataTemplate)FindResource("BlockTemplate"));
        subLane.SetValue(ItemsControl.ItemsPanelProperty, new ItemsPanelTemplate(subLanePanel));
        var subScroll = Make(typeof(ScrollViewer), subLane);
        subScroll.Name = "subChainScroll";
        subScroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        subScroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        var subTitle = Bind(Text(null, "SubChainTitle"), TextBlock.ForegroundProperty, "SubChainBrush");
        subTitle.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        var subBox = Make(typeof(Border), Make(typeof(StackPanel), subTitle, subScroll));
        subBox.Name = "subChainBox";
        subBox.SetValue(Border.BorderThicknessProperty, new Thickness(2));
        subBox.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        subBox.SetValue(Border.PaddingProperty, new Thickness(8, 4, 8, 4));
        subBox.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 4, 8, 4));
        Bind(subBox, Border.BorderBrushProperty, "SubChainBrush");
        Bind(subBox, UIElement.VisibilityProperty, "SubChainVis");
        var body = Make(typeof(StackPanel), Make(typeof(Grid), laneScroll, ghost), subBox);

        // The header row: the nav and search seats on the left; the chain's own controls on the right.
        var nest = Text("🔗 Nest here");
        nest.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
        nest.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));
        nest.SetValue(FrameworkElement.ToolTipProperty, "Drop the chain you picked up here, as a link");
        Bind(nest, UIElement.VisibilityProperty, "InactiveVis");
        nest.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(Nest_Click));
        var busy = Bind(Text(null, "BusyText"), UIElement.VisibilityProperty, "BusyVis");
        busy.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));
        var sent = RowButton("", "SentVis", ChainSent_Click, labelPath: "SentLabel");
        Bind(sent, FrameworkElement.ToolTipProperty, "SentTip");
        var sendParcel = RowButton("📤 Send ticked", PeerSendEnabled ? "UntickVis" : null, SendParcel_Click);
        if (!PeerSendEnabled) sendParcel.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        // Save the stage: into the chain it came from, or as a new chain (asked, with Yes/No/a name).
        var save = RowButton("💾 Save", "SaveIntoVis", StageSave_Click);
        Bind(save, FrameworkElement.ToolTipProperty, "SaveIntoTip");
        var saveAsk = Make(typeof(StackPanel), Text("Save as a new chain?"),
            RowButton("Yes", null, SaveAskYes_Click), RowButton("No", null, SaveAskNo_Click),
            RowButton("Name it…", null, StageSaveAs_Click));
        saveAsk.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        Bind(saveAsk, UIElement.VisibilityProperty, "SaveAskVis");
        // A bench (a playlist on the stage): its transport.
        var phone = RowButton("📱", null, BenchPhone_Click);
        Bind(phone, UIElement.OpacityProperty, "BenchPhoneOpacity");
        Bind(phone, FrameworkElement.ToolTipProperty, "BenchPhoneTip");
        var bench = Make(typeof(StackPanel), RowButton("⏮", null, BenchPrev_Click), RowButton("", null, BenchPlay_Click, labelPath: "BenchPlayGlyph"),
            RowButton("⏹", null, BenchStop_Click), RowButton("⏭", null, BenchNext_Click), phone);
        bench.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        Bind(bench, UIElement.VisibilityProperty, "BenchVis");
        // An inactive chain's type tag (its icon and kind, in the kind's colours): it opens and
        // closes the chain's section on the shelf.
        var typeRow = Make(typeof(StackPanel), Text(null, "TypeIcon"), Bind(Text(null, "TypeTag"), TextBlock.ForegroundProperty, "TypeTagFg"));
        typeRow.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var section = Make(typeof(Border), typeRow);
        section.SetBinding(FrameworkElement.TagProperty, new Binding());
        Bind(section, Border.BackgroundProperty, "TypeTagBg");
        section.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        section.SetValue(Border.PaddingProperty, new Thickness(6, 1, 6, 1));
        section.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
        section.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));
        section.SetValue(FrameworkElement.ToolTipProperty, "Open or close this chain's section");
        Bind(section, UIElement.VisibilityProperty, "TypeTagVis");
        section.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(StageSection_Click));
        var controls = Make(typeof(StackPanel),
            Tagged(typeof(Border), "StageHeadSlot"),
            Tagged(typeof(Border), "PickSlot"),
            Tagged(typeof(Border), "SelOpsSlot"),
            sent,
            Bind(RowButton("", "SelectAllVis", SelectAllRail_Click, tagChain: true, labelPath: "SelectAllText"), FrameworkElement.ToolTipProperty, "SelectAllTip"),
            RowButton("➜ Move ticked", "UntickVis", MoveTicked_Click),
            RowButton("🎵 Play ticked", "UntickVis", PlayMusic_Click),
            sendParcel,
            RowButton("🎛 Add to list", "UntickVis", AddToList_Click),
            RowButton("🎬 ＋ Producer", "StudioVis", AddProducer_Click),
            RowButton("🎞 ＋ Assembler", "StudioVis", AddAssembler_Click),
            RowButton("📋", "ActiveVis", ChainPaste_Click),
            RowButton("", "UndoHideVis", StageUndoHide_Click, labelPath: "UndoHideText"),
            save, saveAsk, bench, section,
            busy,
            RowButton("⏹ Stop", "BusyVis", StopChainWork_Click),
            nest);
        controls.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        controls.SetValue(DockPanel.DockProperty, Dock.Right);
        var navSlot = Tagged(typeof(Border), "NavSlot");
        navSlot.SetValue(DockPanel.DockProperty, Dock.Left);
        var searchSlot = Tagged(typeof(Border), "SearchSlot");
        searchSlot.SetValue(DockPanel.DockProperty, Dock.Left);
        var header = Make(typeof(DockPanel), controls, navSlot, searchSlot);
        header.SetValue(DockPanel.LastChildFillProperty, false);
        header.SetValue(DockPanel.DockProperty, Dock.Top);
        header.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 18, 12, 4));
        // The filter bar (a tick per category on the lane), yielding to the statement about the
        // block under the mouse.
        var chipBox = Make(typeof(CheckBox));
        Bind(chipBox, ContentControl.ContentProperty, "Label");
        chipBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
        chipBox.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 0));
        var chipsPanel = Make(typeof(WrapPanel));
        var filters = Bind(Make(typeof(ItemsControl)), ItemsControl.ItemsSourceProperty, "FilterChips");
        filters.SetValue(ItemsControl.ItemTemplateProperty, new DataTemplate { VisualTree = chipBox });
        filters.SetValue(ItemsControl.ItemsPanelProperty, new ItemsPanelTemplate(chipsPanel));
        Bind(filters, UIElement.VisibilityProperty, "FilterBarVis");
        var statement = Bind(Text(null, "HoverStatement"), UIElement.VisibilityProperty, "HoverStatementVis");
        statement.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        var filterRow = Make(typeof(Grid), filters, statement);
        filterRow.SetValue(DockPanel.DockProperty, Dock.Top);
        filterRow.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 0, 12, 4));
        var undoSlot = Tagged(typeof(Border), "UndoSlot");
        undoSlot.SetValue(DockPanel.DockProperty, Dock.Bottom);
        var cardBody = Make(typeof(DockPanel), header, filterRow, undoSlot, body);

        var card = Tagged(typeof(Border), "CardBorder", cardBody);
        card.Name = "cardFrame";
        card.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        card.SetValue(Border.BorderThicknessProperty, new Thickness(2));
        Bind(card, Border.BorderBrushProperty, "BorderBrush");
        card.SetValue(Border.BackgroundProperty, FindResource("Surface"));
        card.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 12, 0, 0));

        // The title chip over the card's top edge: its glyph and its label; click, or drag to nest.
        var title = Bind(Text(null, "ActiveLabel"), TextBlock.ForegroundProperty, "ActiveFg");
        title.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        title.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));
        Bind(title, UIElement.OpacityProperty, "TitleOpacity");
        title.SetBinding(FrameworkElement.TagProperty, new Binding());
        title.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
        Bind(title, UIElement.VisibilityProperty, "LabelVis");
        // Press and drag the title to take the chain to a stage, the shelf or the favourites; click it to open it.
        title.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(ChainTitle_DragArm));
        title.AddHandler(UIElement.MouseMoveEvent, new MouseEventHandler(ChainTitle_DragStart));
        title.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(ChainTitle_Click));
        // The chip's glyph is the handle for nesting: drag it onto another chain.
        var glyph = Text(null, "ChipGlyph");
        glyph.SetBinding(FrameworkElement.TagProperty, new Binding());
        glyph.SetValue(FrameworkElement.CursorProperty, Cursors.SizeAll);
        glyph.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(ChainDrag_Down));
        glyph.AddHandler(UIElement.MouseMoveEvent, new MouseEventHandler(ChainDrag_Move));
        // The name box of a chain being named (a new one, or an unsaved one being saved).
        var nameBox = Bind(Make(typeof(TextBox)), UIElement.VisibilityProperty, "NamingVis");
        nameBox.SetValue(FrameworkElement.TagProperty, "PlNameBox");   // the naming code finds the box by this tag
        nameBox.SetValue(FrameworkElement.MinWidthProperty, 180.0);
        nameBox.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));
        nameBox.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(BenchNameBox_TextChanged));
        nameBox.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(BenchNameBox_Loaded));
        nameBox.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(BenchNameBox_KeyDown));
        nameBox.AddHandler(UIElement.LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(BenchNameBox_LostFocus));
        // The title's history (the chains this place showed before).
        var history = Text("▾");
        history.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
        history.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));
        history.SetValue(FrameworkElement.ToolTipProperty, "Chains shown here before");
        history.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(TitleHistory_Press));
        history.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(TitleHistory_Click));
        var chipRow = Make(typeof(StackPanel), glyph, title, nameBox, history);
        chipRow.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var chip = Tagged(typeof(Border), "LegendChip", chipRow);
        chip.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        chip.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
        chip.SetValue(FrameworkElement.MarginProperty, new Thickness(16, 0, 0, 0));
        chip.SetValue(Border.PaddingProperty, new Thickness(10, 3, 10, 3));
        chip.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        chip.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        Bind(chip, Border.BorderBrushProperty, "BorderBrush");
        chip.SetValue(Border.BackgroundProperty, FindResource("Surface"));

        var favTab = Tagged(typeof(Border), "FavTab", Text("★ Favorites"));
        favTab.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        favTab.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
        favTab.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
        favTab.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(FavTab_Loaded));
        favTab.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(FavTab_Press));
        favTab.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(FavTab_Click));

        var smartSlot = Tagged(typeof(Border), "SmartSlot");
        smartSlot.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        smartSlot.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);

        // The corner badge: the count a bench shows, seated on the card's corner arc.
        var badgeText = Bind(Text(null, "CountLabel"), TextBlock.ForegroundProperty, "CountFg");
        badgeText.SetValue(TextBlock.FontSizeProperty, 11.0);
        var badge = Tagged(typeof(Border), "RailBadge", badgeText);
        badge.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
        badge.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
        badge.SetValue(Border.PaddingProperty, new Thickness(6, 1, 6, 1));
        badge.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        Bind(badge, Border.BackgroundProperty, "CountBg");
        Bind(badge, UIElement.VisibilityProperty, "CountVis");
        badge.AddHandler(FrameworkElement.SizeChangedEvent, new SizeChangedEventHandler(RailBadge_SizeChanged));

        // The red frame a chain flashes when a reminder brings it back (FlashRed).
        var flash = Make(typeof(Border));
        flash.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        flash.SetValue(Border.BorderThicknessProperty, new Thickness(3));
        var red = new SolidColorBrush(Color.FromRgb(0xD3, 0x2F, 0x2F));
        red.Freeze();
        flash.SetValue(Border.BorderBrushProperty, red);
        flash.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 12, 0, 0));
        flash.SetValue(UIElement.IsHitTestVisibleProperty, false);
        flash.SetBinding(UIElement.VisibilityProperty, new Binding("FlashRed") { Converter = new BooleanToVisibilityConverter() });

        // The row takes block drops (Chain_DragOver/DragLeave/Drop read its DataContext).
        var root = Make(typeof(Grid), card, flash, chip, favTab, smartSlot, badge);
        root.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 4, 0, 8));
        root.SetValue(UIElement.AllowDropProperty, true);
        root.AddHandler(UIElement.DragOverEvent, new DragEventHandler(Chain_DragOver));
        root.AddHandler(UIElement.DragLeaveEvent, new DragEventHandler(Chain_DragLeave));
        root.AddHandler(UIElement.DropEvent, new DragEventHandler(Chain_Drop));
        var template = new DataTemplate(typeof(ChainVM)) { VisualTree = root };
        template.Seal();
        return template;
    }

    /// <summary>The block tile's own parts (BlockTemplate in App.xaml can't name the window's
    /// handlers): the chain rule opens the block's chain, the live tag plays, the keyword tag opens
    /// the keyword card, the remind button the quick remind, a bench track's ✕ its removal.</summary>
    private void WireTemplateParts()
    {
        RootGrid.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
        {
            if (e.OriginalSource is Button { Name: "quickRemindBtn" } b) QuickRemind_Click(b, e);
            else if (e.OriginalSource is Button { Name: "keyTagBtn" } k) KeyTag_Click(k, e);
            else if (e.OriginalSource is Button { Name: "benchRemoveBtn" } r) BenchTrackRemove_Click(r, e);
            else if (e.OriginalSource is Button { Name: "sendToBtn" } s) SendTo_Click(s, e);
        }));
        RootGrid.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler((_, e) =>
        {
            for (var d = e.OriginalSource as DependencyObject; d != null && d != RootGrid; d = SafeParent(d))
            {
                if (d is FrameworkElement { Name: "chainRule" } line) { ChainUnderline_Click(line, e); return; }
                if (d is FrameworkElement { Tag: "LivePlay" } live) { LivePlay_Click(live, e); return; }
                if (d is FrameworkElement { Tag: BlockVM }) return;
            }
        }));
        // The keyword tag's hover: pointing back at it keeps its card, leaving it closes the card soon.
        FrameworkElement? overKeyTag = null;
        RootGrid.AddHandler(MouseMoveEvent, new MouseEventHandler((_, e) =>
        {
            var tag = e.OriginalSource as DependencyObject;
            while (tag != null && tag is not Button { Name: "keyTagBtn" } && tag is not FrameworkElement { Tag: BlockVM }) tag = SafeParent(tag);
            var now = tag is Button { Name: "keyTagBtn" } b ? b : null;
            if (ReferenceEquals(now, overKeyTag)) return;
            if (overKeyTag != null) KeyTag_Leave(overKeyTag, e);
            overKeyTag = now;
            if (now != null) KeyTag_Enter(now, e);
        }));
        // The SEND TO chip's hover opens the send-to card; leaving it lets the card close soon.
        FrameworkElement? overSendTo = null;
        RootGrid.AddHandler(MouseMoveEvent, new MouseEventHandler((_, e) =>
        {
            var d = e.OriginalSource as DependencyObject;
            while (d != null && d is not Button { Name: "sendToBtn" } && d is not FrameworkElement { Tag: BlockVM }) d = SafeParent(d);
            var now = d as Button;
            if (ReferenceEquals(now, overSendTo)) return;
            if (overSendTo != null) SendTo_Leave(overSendTo, e);
            overSendTo = now;
            if (now != null) SendTo_Enter(now, e);
        }));
    }
}

