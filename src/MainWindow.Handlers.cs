using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Recall;

// The handlers MainWindow.58.xaml.cs wires that no other file defines: the settings card, the top bar,
// the capture group, the search box, the trail and the chain gallery.
public partial class MainWindow
{
    // ── Top bar ──
    private void SettingsGear_Click(object sender, RoutedEventArgs e)
    {
        if (SettingsPopup.IsOpen) { SettingsPopup.IsOpen = false; return; }
        LoadSettingsCard();
        SettingsPopup.IsOpen = true;
        ShowSettingsCard(_store.GetSetting("ui:settingsCard") is { Length: > 0 } k ? k : null);
    }

    /// <summary>The "Yesterday" button: yesterday's Day Brief.</summary>
    private void DayBrief_Click(object sender, RoutedEventArgs e) => OpenDayBrief(DateTime.Today.AddDays(-1));

    // ── Favourites shelf: a chain dragged by its title becomes a favourite ──
    private Brush? _favShelfRest;

    private void FavShelf_DragOver(object sender, DragEventArgs e)
    {
        bool ok = e.Data.GetDataPresent("chainId");
        e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
        if (ok && _favShelfRest == null) { _favShelfRest = FavShelf.BorderBrush ?? Brushes.Transparent; FavShelf.BorderBrush = Ui.Brush("#F2B544"); }
    }

    private void FavShelf_DragLeave(object sender, DragEventArgs e)
    {
        if (_favShelfRest != null) { FavShelf.BorderBrush = _favShelfRest; _favShelfRest = null; }
    }

    private void FavShelf_Drop(object sender, DragEventArgs e)
    {
        FavShelf_DragLeave(sender, e);
        if (e.Data.GetData("chainId") is not long id || _store.GetChain(id) is not { } ch) return;
        e.Handled = true;
        AddFavourite(id, ChainDisplayName(ch.Title));
    }

    // ── Capture menu: the popup stays while the pointer is over its card ──
    private void CaptureMenu_Enter(object sender, MouseEventArgs e) => _captureMenuOverCard = true;

    private void CaptureMenu_Leave(object sender, MouseEventArgs e)
    {
        _captureMenuOverCard = false;
        CloseCaptureMenu();
    }

    // ── Ask panel ──
    private void AskClose_Click(object sender, RoutedEventArgs e)
    {
        _kiloCts?.Cancel();
        AskPanel.Visibility = Visibility.Collapsed;
        if (_kiloShownFor != null) KiloStandDown();
    }

    // ── Video toolbar ──
    private void StylePack_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_settingsInit || StylePackBox.SelectedItem is not ComboBoxItem { Tag: string id }) return;
        _store.SetSetting("stylePack", id);
        StylePack.ClearOverrides(_store);
        Status.Text = "🎬 Style pack: " + StylePack.For(id).Id + " — applies on the next Produce / Assemble.";
    }

    // ── Settings ──
    private void SettingsClose_Click(object sender, RoutedEventArgs e) => SettingsPopup.IsOpen = false;

    private void SettingsPill_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is string key) ShowSettingsCard(key);
    }

    /// <summary>Shows one settings card (the first when <paramref name="key"/> is null) and lights its pill.</summary>
    private void ShowSettingsCard(string? key)
    {
        var cards = SettingsCards().ToList();
        if (cards.Count == 0) return;
        if (key == null || !cards.Any(c => c.Item1 == key)) key = cards[0].Item1;
        foreach (var c in cards)
            c.Item2.Visibility = c.Item1 == key ? Visibility.Visible : Visibility.Collapsed;
        _store.SetSetting("ui:settingsCard", key);
        PaintSettingsPills(key);
        SettingsScroll.ScrollToTop();
    }

    /// <summary>Puts the saved values into the settings card's switches without running their handlers.</summary>
    private void LoadSettingsCard()
    {
        _settingsInit = true;
        try
        {
            Fill(StylePackBox, ("documentary", "Documentary"), ("news-explainer", "News explainer"), ("tech", "Tech"));
            Fill(EmailProviderBox, ("gmail", "Gmail (in the browser)"), ("system", "My mail app"));
            Fill(CaptureIntervalUnit, ("s", "seconds"), ("m", "minutes"), ("h", "hours"));
            if (CaptureIntervalUnit.SelectedIndex < 0) CaptureIntervalUnit.SelectedIndex = 0;
            CaptureIntervalBox.Text = _store.GetSetting("orbIntervalSecs") ?? "3";
            CaptureBarToggle.IsChecked = _store.GetSetting("ui:captureBar") != "0";
            ToolsBarToggle.IsChecked = _store.GetSetting("ui:toolsBar") != "0";
            EffectsBtnToggle.IsChecked = _store.GetSetting("ui:effectsBtn") != "0";
            HideOnOpenToggle.IsChecked = HideOnOpen;
            WorkWatchToggle.IsChecked = _store.GetSetting("workWatch") != "0";
            StartupToggle.IsChecked = StartupEntry.Enabled();
            PaintStartupRow();
            LoadPrivacyCard();
            WeatherCityBox.Text = _store.GetSetting("weatherCity") ?? "";
            SelectByTag(EmailProviderBox, _store.GetSetting("emailProvider") ?? "gmail");
            SelectByTag(StylePackBox, StylePack.For(_store.GetSetting("stylePack")).Id);
            CloudGdriveToggle.IsChecked = _store.GetSetting("cloud:gdrive") == "1";
            CloudOnedriveToggle.IsChecked = _store.GetSetting("cloud:onedrive") == "1";
            CloudAmazonToggle.IsChecked = _store.GetSetting("cloud:amazon") == "1";
            foreach (var (kind, _, label) in CloudSlots()) label.Text = CloudDir(kind) ?? "not found on this PC — Browse…";
            ShowPart(CaptureBarToggle, CaptureGroup, "ui:captureBar");
            ShowPart(ToolsBarToggle, ToolsGroup, "ui:toolsBar");
            ShowPart(EffectsBtnToggle, EffectsHost, "ui:effectsBtn");
            PaintEdgeDelay();
            RefreshLocationsCard();
        }
        catch (Exception ex) { Log.Write("[settings] load: " + ex.Message); }
        finally { _settingsInit = false; }
    }

    /// <summary>A choice box's items, put in once.</summary>
    private static void Fill(ItemsControl box, params (string Tag, string Text)[] items)
    {
        if (box.Items.Count > 0) return;
        foreach (var (tag, text) in items) box.Items.Add(new ComboBoxItem { Tag = tag, Content = text });
    }

    private static void SelectByTag(Selector box, string tag)
    {
        foreach (var it in box.Items)
            if (it is FrameworkElement { Tag: string t } fe && t == tag) { box.SelectedItem = fe; return; }
    }

    // The screen-edge summon: how long the pointer rests on the left edge before the panel comes out.
    private int EdgeDelayMs => int.TryParse(_store.GetSetting("edgeDelay"), out var ms) ? ms : 300;

    private void EdgeDelay_Click(object sender, RoutedEventArgs e)
    {
        int ms = sender == EdgeDelay0 ? 0 : sender == EdgeDelay700 ? 700 : sender == EdgeDelay1200 ? 1200 : 300;
        _store.SetSetting("edgeDelay", ms.ToString());
        PaintEdgeDelay();
        Status.Text = ms == 0 ? "⇤ The panel comes out the moment the pointer touches the left edge."
                              : $"⇤ The panel comes out after the pointer rests {ms} ms on the left edge.";
    }

    private void PaintEdgeDelay()
    {
        int ms = EdgeDelayMs;
        foreach (var (b, v) in new[] { (EdgeDelay0, 0), (EdgeDelay300, 300), (EdgeDelay700, 700), (EdgeDelay1200, 1200) })
        {
            b.Background = v == ms ? PillOnFill : PillOffFill;
            b.BorderBrush = v == ms ? PillOnEdge : PillOffEdge;
        }
    }

    private void ShowAwakening_Click(object sender, RoutedEventArgs e)
    {
        SettingsPopup.IsOpen = false;
        // Once a scan has completed ("awakened"), the window shows the mirror of what it found.
        new AwakeningWindow(_store, _embed, _store.GetSetting("awakened") == "1") { Owner = this }.Show();
    }

    private void RollBack_Click(object sender, RoutedEventArgs e)
    {
        SettingsPopup.IsOpen = false;
        if (!ConfirmDialog.Ask(this, "Go back to the version before this update?",
                "ZalveMex closes, and the version you had before starts in its place. Your chains and blocks stay as they are.",
                "Roll back", "⏪")) return;
        if (UpdateService.RollBack(_store, out var outcome))
        {
            Log.Write("[update] rollback by hand: " + outcome);
            Application.Current.Shutdown();
        }
        else Status.Text = "⏪ " + outcome;
    }

    private void CaptureBarToggle_Changed(object sender, RoutedEventArgs e) =>
        ShowPart(CaptureBarToggle, CaptureGroup, "ui:captureBar");

    private void ToolsBarToggle_Changed(object sender, RoutedEventArgs e) =>
        ShowPart(ToolsBarToggle, ToolsGroup, "ui:toolsBar");

    private void EffectsBtnToggle_Changed(object sender, RoutedEventArgs e) =>
        ShowPart(EffectsBtnToggle, EffectsHost, "ui:effectsBtn");

    /// <summary>A switch that shows or hides one part of the window and remembers it.</summary>
    private void ShowPart(ToggleButton toggle, UIElement part, string key)
    {
        bool on = toggle.IsChecked == true;
        part.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (!_settingsInit) _store.SetSetting(key, on ? "1" : "0");
    }

    private void ConfigureEffects_Click(object sender, RoutedEventArgs e)
    {
        SettingsPopup.IsOpen = false;
        var mine = _store.BlocksByProc(Block.SkillProc).Select(b => b.Title).ToList();
        new EffectsConfig(_store, mine) { Owner = this }.ShowDialog();
    }

    // Opening a block slides the panel away unless the switch says otherwise.
    private bool HideOnOpen => _store.GetSetting("ui:hideOnOpen") != "0";

    private void HideOnOpenToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_settingsInit) return;
        _store.SetSetting("ui:hideOnOpen", HideOnOpenToggle.IsChecked == true ? "1" : "0");
    }

    /// <summary>After a block opened its file, site or app, the panel makes way for it.</summary>
    private void SlideAwayAfterOpen(BlockVM vm)
    {
        if (!HideOnOpen || !_slidOut) return;
        Log.Write($"[open] block {vm.Source.Id} opened — the panel slides away");
        SlideAway();
    }

    private void CaptureColumnToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_settingsInit) return;
        _store.SetSetting("ui:captureColumn", CaptureColumnToggle.IsChecked == true ? "1" : "0");
        BuildCaptureGutter();
    }

    private void WorkWatchToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_settingsInit) return;
        bool on = WorkWatchToggle.IsChecked == true;
        _store.SetSetting("workWatch", on ? "1" : "0");
        Status.Text = on ? "👁 ZalveMex keeps the log of what you worked on." : "👁 Work watch off — no new work is logged.";
    }

    private void EmailProvider_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_settingsInit || EmailProviderBox.SelectedItem is not FrameworkElement { Tag: string p }) return;
        _store.SetSetting("emailProvider", p);
        _store.SetSetting("email:provider", p);
    }

    private void ImportContactsFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Contacts to import", Filter = "Contacts (*.csv;*.vcf)|*.csv;*.vcf|All files|*.*" };
        if (dlg.ShowDialog(this) != true) return;
        ImportContacts(() => dlg.FileName.EndsWith(".vcf", StringComparison.OrdinalIgnoreCase)
            ? ContactImport.FromVcf(_store, dlg.FileName) : ContactImport.FromCsv(_store, dlg.FileName), Path.GetFileName(dlg.FileName));
    }

    private void ImportContactsOutlook_Click(object sender, RoutedEventArgs e) =>
        ImportContacts(() => ContactImport.FromOutlook(_store), "Outlook");

    private void ImportContactsHarvest_Click(object sender, RoutedEventArgs e) =>
        ImportContacts(() => ContactImport.FromVaultEmails(_store, _store.FilesDir), "the emails in your vault");

    private void ImportContacts(Func<int> run, string from)
    {
        try
        {
            int n = run();
            ContactCountText.Text = $"{n:N0} contact{(n == 1 ? "" : "s")} imported from {from}.";
            Log.Write($"[contacts] {n} from {from}");
        }
        catch (Exception ex) { ContactCountText.Text = "Couldn't import: " + ex.Message; Log.Write("[contacts] " + ex.Message); }
    }

    private void WeatherCity_Changed(object sender, RoutedEventArgs e)
    {
        var city = WeatherCityBox.Text.Trim();
        if (city == (_store.GetSetting("weatherCity") ?? "")) return;
        _store.SetSetting("weatherCity", city);
        _store.SetSetting("weatherShown", "");
    }

    // ── Cloud folders: Google Drive, OneDrive and Amazon Photos join the indexed roots ──
    private IEnumerable<(string Kind, ToggleButton Toggle, TextBlock Path)> CloudSlots() => new[]
    {
        ("gdrive", CloudGdriveToggle, CloudGdrivePath),
        ("onedrive", CloudOnedriveToggle, CloudOnedrivePath),
        ("amazon", CloudAmazonToggle, CloudAmazonPath),
    };

    /// <summary>The folder of a cloud: the one picked by hand, else where its app keeps it on this PC.</summary>
    private string? CloudDir(string kind)
    {
        var set = _store.GetSetting("cloud:" + kind + "Dir");
        if (!string.IsNullOrWhiteSpace(set) && Directory.Exists(set)) return set;
        string? found = kind switch
        {
            "gdrive" => DetectGoogleDrive(),
            "onedrive" => Environment.GetEnvironmentVariable("OneDrive"),
            _ => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Amazon Photos"),
        };
        return !string.IsNullOrWhiteSpace(found) && Directory.Exists(found) ? found : null;
    }

    private void CloudToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_settingsInit) return;
        var (kind, toggle, label) = CloudSlots().First(s => s.Toggle == sender);
        bool on = toggle.IsChecked == true;
        if (on && CloudDir(kind) == null) { CloudBrowse(kind, label); if (CloudDir(kind) == null) { _settingsInit = true; toggle.IsChecked = false; _settingsInit = false; return; } }
        _store.SetSetting("cloud:" + kind, on ? "1" : "0");
        ApplyCloudRoots(on);
    }

    private void CloudBrowse_Click(object sender, RoutedEventArgs e)
    {
        var slot = CloudSlots().First(s => sender == CloudGdriveBrowseBtn ? s.Kind == "gdrive" : sender == CloudOnedriveBrowseBtn ? s.Kind == "onedrive" : s.Kind == "amazon");
        CloudBrowse(slot.Kind, slot.Path);
        if (slot.Toggle.IsChecked == true) ApplyCloudRoots(true);
    }

    private void CloudBrowse(string kind, TextBlock label)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Where is this cloud's folder on this PC?" };
        if (CloudDir(kind) is { } now) dlg.InitialDirectory = now;
        if (dlg.ShowDialog(this) != true) return;
        _store.SetSetting("cloud:" + kind + "Dir", dlg.FolderName);
        label.Text = dlg.FolderName;
    }

    /// <summary>The folders added by hand and the switched-on clouds become extra index roots;
    /// <paramref name="rescan"/> reads them at once.</summary>
    private void ApplyCloudRoots(bool rescan)
    {
        ScanIndex.ExtraRoots.Clear();
        foreach (var dir in (_store.GetSetting("scanDirs") ?? "").Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            ScanIndex.ExtraRoots.Add(("Folder", dir));
        foreach (var (kind, _, _) in CloudSlots())
            if (_store.GetSetting("cloud:" + kind) == "1" && CloudDir(kind) is { } dir)
                ScanIndex.ExtraRoots.Add((kind switch { "gdrive" => "Google Drive", "onedrive" => "OneDrive", _ => "Amazon Photos" }, dir));
        if (rescan) RescanCloudRootsAsync();
    }

    /// <summary>Reads every index root again for new and changed files, then lets the background indexer at them.</summary>
    private async void RescanCloudRootsAsync()
    {
        try
        {
            var roots = ScanIndex.Roots().Select(r => r.Dir).ToList();
            int fresh = 0;
            await ScanIndex.WithReaderVisible(async () => { (_, fresh) = await ScanIndex.EnumerateAsync(roots); });
            ScanIndex.StartBackground(_store, _embed);
            Log.Write($"[index] rescan of {roots.Count} root(s): {fresh:N0} new/changed file(s)");
        }
        catch (Exception ex) { Log.Write("[index] rescan: " + ex.Message); }
    }

    /// <summary>Google Drive for desktop's "My Drive": on its own drive letter, or the older folder in the profile.</summary>
    internal static string? DetectGoogleDrive()
    {
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                var my = Path.Combine(d.Name, "My Drive");
                if (Directory.Exists(my)) return my;
            }
            var old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Google Drive");
            return Directory.Exists(old) ? old : null;
        }
        catch { return null; }
    }

    // ── Capture and tools groups ──
    private async void Record_Click(object sender, RoutedEventArgs e)
    {
        if (_screenRec != null) { StopOngoingCapture(); return; }
        // Where the recording lands: the active chain, or a new one named here (made active for the take).
        if (VideoKit.Available)
        {
            var target = new RecordTargetDialog(_activeChainName()) { Owner = this };
            if (target.ShowDialog() != true) return;
            if (target.NewChainName is { } name) ActivateChainById(_store.CreateChain(name, ChainKind.Topic).Id);
        }
        await QuickCapture(CaptureKind.Video);
    }

    private void CaptureInterval_Changed(object sender, TextChangedEventArgs e) => SaveCaptureInterval();

    private void CaptureIntervalUnit_Changed(object sender, SelectionChangedEventArgs e) => SaveCaptureInterval();

    /// <summary>The timed shots' interval: the number in the box, in the unit beside it, kept in seconds.</summary>
    private void SaveCaptureInterval()
    {
        if (_settingsInit || !double.TryParse(CaptureIntervalBox.Text.Trim(), out var n) || n <= 0) return;
        string unit = (CaptureIntervalUnit.SelectedItem as ComboBoxItem)?.Tag as string ?? "s";
        int mult = unit == "h" ? 3600 : unit == "m" ? 60 : 1;
        _store.SetSetting("orbIntervalSecs", Math.Max(1, (int)Math.Round(n * mult)).ToString());
    }

    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        ClearAllRails();
        Status.Text = "🧹 Cleared the rails.";
    }

    // ── Command row and search ──
    private void SearchTextClear_Click(object sender, RoutedEventArgs e)
    {
        RecallBox.Clear();
        RecallBox.Focus();
    }

    /// <summary>Typing searches: each keystroke restarts the debounce, whose tick runs the search.</summary>
    private void Recall_TextChanged(object sender, TextChangedEventArgs e)
    {
        bool empty = RecallBox.Text.Length == 0;
        Placeholder.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        SearchTextClearBtn.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        if (_suppressRecall || _askScopeIds != null) return;
        _debounce.Stop();
        _debounce.Start();
    }

    private void RecallDebounce_Tick(object? sender, EventArgs e)
    {
        _debounce.Stop();
        var q = RecallBox.Text.Trim();
        _transientSearch = q.Length == 0 ? null : q;
        if (q.Length > 0) _related = null;
        Reload(searchKeystroke: true);
        if (q.Length > 0) SearchBusyKick();
    }

    private void PrimaryCalendar_Click(object sender, RoutedEventArgs e)
    {
        if (_calPopup?.IsOpen == true) { CloseDayCalendar(); return; }
        _calForTrail = false;
        OpenDayCalendar(PrimaryCalendarBtn);
    }

    // ── Stage ──
    private void MusicListsPill_Click(object sender, RoutedEventArgs e) => ShowAllMusicLists(toStage: true);

    // ── Trail (viewed lane) ──
    private void Viewed_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateViewedArrows();

    private void Viewed_ScrollChanged(object sender, ScrollChangedEventArgs e) => UpdateViewedArrows();

    private void ViewedRight_Click(object sender, RoutedEventArgs e) =>
        ViewedScroll.ScrollToHorizontalOffset(ViewedScroll.HorizontalOffset + ViewedScroll.ViewportWidth * 0.8);

    private void ViewedLeft_Click(object sender, RoutedEventArgs e) =>
        ViewedScroll.ScrollToHorizontalOffset(Math.Max(0, ViewedScroll.HorizontalOffset - ViewedScroll.ViewportWidth * 0.8));

    // The "from chain" tag over the trail: it rises while pointed at and goes when the pointer leaves the trail.
    private void TrailTag_Enter(object sender, MouseEventArgs e) =>
        TrailFromRise.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-3, TimeSpan.FromMilliseconds(140)));

    private void TrailTag_Leave(object sender, MouseEventArgs e) =>
        TrailFromRise.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(180)));

    private void TrailHost_Leave(object sender, MouseEventArgs e)
    {
        if (TrailFromPanel.IsMouseOver) return;
        TrailFromPanel.Visibility = Visibility.Collapsed;
    }

    private void TrailOpen_Click(object sender, RoutedEventArgs e)
    {
        if (TrailFromPanel.Tag is not long id || _store.GetChain(id) is not { } ch) return;
        TrailFromPanel.Visibility = Visibility.Collapsed;
        ShowTopicChain(id, ch.Title);
    }

    // ── Chain gallery ──
    private void ChainPickBox_TextChanged(object sender, TextChangedEventArgs e) => BuildChainPickCards(ChainPickBox.Text);

    private void ChainPickBox_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape: CloseGallery(false); break;
            case Key.Down: if (_pickCards.Count > 0) SetPickIndex(Math.Min(_pickCards.Count - 1, _pickIndex + 1), true); break;
            case Key.Up: if (_pickCards.Count > 0) SetPickIndex(Math.Max(0, _pickIndex - 1), true); break;
            case Key.Enter:
                var card = _pickIndex >= 0 && _pickIndex < _pickCards.Count ? _pickCards[_pickIndex] : _pickCards.FirstOrDefault(c => c.IsVisible);
                if (card?.Tag is PickRow row) PickInto(row, card);
                break;
            default: return;
        }
        e.Handled = true;
    }
}

// Windows that only these doors open: the VLC movie popped out of its tile, and the file finder's
// tray with its "choose another?" card.
public partial class MainWindow
{
    /// <summary>POP OUT for the VLC tile: the tile stops and FloatingVideoVlc takes over from the same
    /// second. Closing it saves the place and refreshes the strip; "Pop in" plays it in a tile again.</summary>
    private void PopOutVlcVideo()
    {
        var vm = _vlcVm;
        var p = _vlcPlay;
        if (vm == null || p == null || string.IsNullOrEmpty(vm.Source.Target)) return;
        var pos = p.Position;
        bool wasPlaying = p.IsPlaying;
        StopVlcVideo(true);
        var fv = new FloatingVideoVlc(vm.Source.Target, pos, wasPlaying, vm.Source.Title);
        fv.Closed += (_, _) =>
        {
            SavePos(vm.Source.Id, fv.Ended ? TimeSpan.Zero : fv.ExitPosition, fv.Ended);
            RefreshViewedTrail();
            if (fv.PopInRequested) PlayInBlockVlc(vm);
        };
        fv.Show();
        Status.Text = "⧉ \"" + vm.Source.Title + "\" is floating free — it keeps playing even when ZalveMex hides.";
    }

    /// <summary>File capture with the finder: each click on a file in Explorer or on the desktop banks it
    /// (with the rest of the window's selection when the click lands on a selected item) in the tray that
    /// rides the pointer, and "choose another?" keeps the finder armed. Standing down files everything
    /// banked into the active chain.</summary>
    private async Task GrabFilesAsync()
    {
        var step = StepAsideForCapture("FILE");
        var banked = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var tray = new GrabTray();
        try
        {
            tray.Show();
            while (true)
            {
                var tag = new CursorTag("Click the File ", "you want Captured", "right-click cancels");
                tag.Show();
                int x, y;
                try { (x, y) = await GlobalMouseHook.NextClickAsync(OverHideCorner); }
                finally { tag.Close(); }
                if (x == int.MinValue) break;
                await Task.Delay(80);
                var root = Interop.RootWindowFromPoint(x, y);
                if (root != IntPtr.Zero && Interop.GetWindowPid(root) == _ourPid) root = Interop.TopOtherAppWindowAt(x, y);
                var path = root == IntPtr.Zero ? null : ShellFile.PathAtPoint(root, x, y);
                if (path == null || !(File.Exists(path) || Directory.Exists(path)))
                {
                    Status.Text = "That wasn't a file — click one in Explorer or on the desktop (right-click stops).";
                    continue;
                }
                var picked = ShellFile.SelectedPaths(root) is { } sel && sel.Contains(path, StringComparer.OrdinalIgnoreCase) ? sel : new List<string> { path };
                var fresh = picked.Where(seen.Add).ToList();
                var dupes = picked.Except(fresh, StringComparer.OrdinalIgnoreCase).ToList();
                banked.AddRange(fresh);
                tray.Report(fresh, dupes, banked.Count);
                _lastClipScreenPx = Interop.MonitorBoundsAt(x, y, false);
                var more = new GrabMorePopup(Path.GetFileName(path.TrimEnd('\\')));
                more.Show();
                if (!await more.Answer) break;
            }
        }
        catch (Exception ex) { Log.Write("GrabFiles: " + ex.Message); }
        finally
        {
            tray.CloseSmooth();
            AfterCaptureStep(step, "FILE");
        }
        if (banked.Count == 0) { Status.Text = "File capture cancelled."; return; }
        long chain = ActiveDropChainId();
        foreach (var path in banked)
        {
            var name = Path.GetFileName(path.TrimEnd('\\'));
            var b = _store.AddBlock(BuildImportedBlock(name, path, name), chain);
            if (!Directory.Exists(path))
                _ = Task.Run(async () =>
                {
                    // The grabbed file's face: drawn from the file, else its type icon.
                    if (await GrabFaceAsync(path) is { } face)
                        await Dispatcher.InvokeAsync(() => { b.ScreenshotPath = face; _store.UpdateScreenshotPath(b.Id, face); Reload(false); });
                });
            IndexOcrInBackground(b);
        }
        CaptureSound.Play();
        Reload(false);
        Status.Text = $"✓ {banked.Count} file{(banked.Count == 1 ? "" : "s")} → \"{_store.GetChain(chain)?.Title ?? "chain"}\"";
        Log.Write($"[capture] finder filed {banked.Count} file(s) into chain {chain}");
    }
}
