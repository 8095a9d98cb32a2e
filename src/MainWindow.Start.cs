using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Recall;

// The start: the window's objects, its layout (MainWindow.58.xaml.cs) and the work that runs in the
// background from launch — once the window is up, on timers, and one-shot a minute in.
public partial class MainWindow
{
    public MainWindow()
    {
        BootMark("window: opening the vault");
        _store = new Store();
        _embed = new EmbeddingService();
        EmbeddingHolder.Instance = _embed;
        _capture = new CaptureEngine(_store);
        // A pointer left skinned or swapped by a run that died is put back before anything can swap it again.
        SystemCursorSkin.RepairAfterCrash(_store);
        SystemCursorSwap.RestoreIfLeftSwapped(_store);
        InitializeComponent();
        Title = "ZalveMex";
        StartWindowParts();
        ChainList.ItemsSource = _chains;
        PreviewMouseWheel += Window_PreviewMouseWheel;
        // Ctrl+V outside a text field pastes onto the chain the next drop lands in.
        KeyDown += (_, e) => { if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && !TypingInAField()) { e.Handled = true; PasteClipboardToChain(ActiveDropChainId()); } };
        WireBlockCards();
        HoverOverlay.MouseEnter += HoverOverlay_MouseEnter;
        HoverOverlay.MouseLeave += HoverOverlay_MouseLeave;
        HoverOverlay.MouseLeftButtonUp += HoverOverlay_LeftClick;
        HoverOverlay.MouseRightButtonUp += HoverOverlay_RightClick;
        _debounce.Tick += RecallDebounce_Tick;
        // The free-AI answer (Kilo) arms as you type and stands down on Enter or when the ask panel goes.
        RecallBox.TextChanged += KiloTextChanged;
        RecallBox.AddHandler(KeyDownEvent, new KeyEventHandler(KiloKeyDown), true);

        // Vault upkeep that needs no window: day chains named by date, the run-at-login default,
        // the external-drive mirror and the automatic snapshots.
        try { _store.RenameDayChainsToDates(); } catch (Exception ex) { Log.Write("day chains: " + ex.Message); }
        StartupEntry.ApplyDefaultOnce(_store);
        ShellMenu.ApplyDefaultOnce(_store);
        MirrorBackup.Start(_store);
        AutoBackup.Start(_store);
        Loaded += MainWindow_Loaded;
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        Loaded -= MainWindow_Loaded;
        BootMark("window: loaded");
        _edgeHwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        LoadSettingsCard();
        ApplyCloudRoots(false);
        CleanLeftoverMix();
        LinkOldReceipts();
        MigrateEmailReceipts();
        LoadStage();
        RestoreStageDraft();
        SeedHistory();
        Reload();
        BuildCategoryBar();
        BuildTrailKindChips();
        WireChainDropTargets();
        WireBenchDrop();
        RestoreSavedLists();
        WireKiloSearch();
        PrewarmCurtain();
        BootMark("window: first screen built");

        StartCaptureServer();
        StartParcels();
        StartInboxWatcher();
        StartDriveWatcher();
        ResumeDriveApi();
        StartCallSign();
        StartUiStallProbe();
        StartSlowOpLog();
        StartUpdateHeartbeat();
        StartProSubCheck();
        StartEdgeWatch();
        StartCoverWatch();
        StartDigester();
        StartEmailInbox();
        // The daily check-in: once a day while the app runs (Pulse keeps the date), nothing when switched off.
        Pulse.SendIfDue(_store, UsagePayload);
        var pulse = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        pulse.Tick += (_, _) => { if (!Pulse.Off(_store)) Pulse.SendIfDue(_store, UsagePayload); };
        pulse.Start();
        // The new-file sentry: files that appear under the index roots are indexed as they land.
        _feed = new DailyFeed(_store, ThumbnailLater, ReloadIfSlidOut, SuggestForFeed);
        _feed.Start();
        // The capture tab on the left edge of the home screen (click: capture chooser; drag: another screen).
        _tab = new EdgeTab(this);
        _tab.Show();
        _tab.SetHotkeyText(HotkeyText());
        if (_store.GetSetting("floatButton") == "1") ShowFloatingButton(true);

        RunStartupIndexing();
        _ = BackfillAsync();
        SchedulePictures();
        StartPdfFullBackfill();
        RunPhotoJudgeSweep();
        ShowOnThisDay();
        MaybeOfferTeachUp();
        MaybeAutoLoadWork();

        var reminders = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        reminders.Tick += (_, _) => CheckReminders();
        reminders.Start();
        CheckReminders();
        // The reminder badges on the tiles count down each second.
        var countdown = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        countdown.Tick += (_, _) => { foreach (var vm in _reminderLive) vm.TickReminder(); };
        countdown.Start();
        // One-shot repairs and sweeps, a minute in; each tick stops its own timer.
        foreach (EventHandler tick in new EventHandler[] { StartupRepairsTick, CloudRescanTick, PictureSweepTick, GrabFaceRepairTick })
        {
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            t.Tick += tick;
            t.Start();
        }

        // First run: the awakening window, then the walkthrough slides the panel out; later runs
        // slide it out at once and greet once.
        if (_store.GetSetting("firstRunDone") != "1")
        {
            Hide();
            var aw = new AwakeningWindow(_store, _embed);
            ArmFirstRunContinuation(aw);
            aw.Show();
        }
        else
        {
            SlideOut();
            if (_store.GetSetting("seenWelcome") != "1") ShowWelcome();
        }
        if (App.WantsCaptureOnStart) ArmCaptureFromShell();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        App.ShuttingDown = true;
        AbortTourForExit();
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _feed?.Dispose();
        _store.Dispose();
        Application.Current.Shutdown();
    }
}
