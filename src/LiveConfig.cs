/*
 * Loads a live recording slot's line-based metadata from the Store, fills the popup's controls
 * from it, and writes the whole set back on every user change, so the stored text follows the
 * controls. The _loading flag holds saving off while the constructor restores values.
 * RefreshDevices raises it again while it fills the device lists. Takes are kept as file paths,
 * and the block's Target marks the one that plays; RebuildTakes, Take_Checked and DeleteTake_Click
 * keep that target, the tile poster and the tile caption in step. The record button turns the
 * controls into a LiveRecorder.Settings, sets RecordRequested and closes the window, leaving the
 * recording to the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Recall;

/// <summary>
/// Configuration popup for a 🎤 Live recording spot.
/// Reads/writes the slot's metadata:
///   @mode=/@cam=/@mic=/@mon=  — camera, screen(monitor) or picture-in-picture + microphone
///   @pipcorner=/@pipsize=/@res=/@fps=  — capture geometry
///   @tp=/@tpspeed=/@tpfont=/@tptext=   — teleprompter on/off, speed,
///                          font size, and its OWN script text
///   @boost=/@loudnorm=/@trim=/@countdown=/@maxsec=  — capture controls
///   @present= / @take=  — the active take's presenting layout + the full
///                          take history.
/// The record button closes the popup with RecordRequested set and the
/// capture settings in RecordSettings.
/// </summary>
public partial class LiveConfig : Window
{
    /// <summary>
    /// Every read and write of the slot's metadata, active take target, poster and tile caption
    /// goes through this store.
    /// </summary>
    private readonly Store _store;
    private readonly long _blockId;
    /// <summary>
    /// Kept in the order Interop.AllMonitors returns; MonBox item tags are indices into this list,
    /// and BuildSettings reads the bounds back by that index.
    /// </summary>
    private readonly List<(System.Drawing.Rectangle bounds, bool primary)> _monitors;
    /// <summary>
    /// Starts true so change events raised by InitializeComponent and by the restore code don't
    /// call SaveMeta before every control holds its stored value; the constructor clears it at its
    /// end.
    /// </summary>
    private bool _loading = true;
    private readonly List<string> _takes = new(); // me.mp4 paths, oldest first

    /// <summary>
    /// Set only by Record_Click; the caller reads it after the window closes, and it stays false
    /// for every other way of closing.
    /// </summary>
    public bool RecordRequested { get; private set; }
    public LiveRecorder.Settings? RecordSettings { get; private set; }

    public LiveConfig(Store store, long blockId)
    {
        _store = store;
        _blockId = blockId;
        InitializeComponent();

        // Null metadata is treated as empty text, so ParseMeta returns an empty dictionary and
        // every default below applies.
        var (m, takes) = ParseMeta(_store.GetMeta(blockId) ?? "");
        _takes.AddRange(takes);

        // Monitors
        _monitors = Interop.AllMonitors();
        // Each tag is a zero-based index string while the caption counts from 1, e.g. index 0 on a
        // 1920×1080 primary display reads "Screen 1 — 1920×1080 (primary)".
        foreach (var (m2, i) in _monitors.Select((m, i) => (m, i)))
            MonBox.Items.Add(new ComboBoxItem
            {
                Content = $"Screen {i + 1} — {m2.bounds.Width}×{m2.bounds.Height}" + (m2.primary ? " (primary)" : ""),
                Tag = i.ToString(),
            });
        // The "all" tag makes BuildSettings capture Interop.VirtualBounds instead of one monitor.
        MonBox.Items.Add(new ComboBoxItem { Content = "All screens", Tag = "all" });

        // Restore settings.
        SelectTag(ModeBox, m.GetValueOrDefault("mode", "webcam"));
        SelectTag(MonBox, m.GetValueOrDefault("mon", "0"));
        SelectTag(PipCornerBox, m.GetValueOrDefault("pipcorner", "br"));
        PipSizeSlider.Value = ParseD(m.GetValueOrDefault("pipsize"), 0.22);
        SelectTag(ResBox, m.GetValueOrDefault("res", "1080"));
        SelectTag(FpsBox, m.GetValueOrDefault("fps", "30"));
        BoostSlider.Value = ParseD(m.GetValueOrDefault("boost"), 0);
        SelectTag(CountBox, m.GetValueOrDefault("countdown", "3"));
        SelectTag(MaxBox, m.GetValueOrDefault("maxsec", "0"));
        // Teleprompter is on only for exactly "1", while loudnorm and trim are on unless exactly
        // "0", so an old slot without those keys gets them enabled.
        TeleChk.IsChecked = m.GetValueOrDefault("tp") == "1";
        TeleSpeedSlider.Value = ParseD(m.GetValueOrDefault("tpspeed"), 40);
        TeleFontSlider.Value = ParseD(m.GetValueOrDefault("tpfont"), 28);
        LoudChk.IsChecked = m.GetValueOrDefault("loudnorm", "1") != "0";
        TrimChk.IsChecked = m.GetValueOrDefault("trim", "1") != "0";

        // 📼 Presentation.
        var present = m.GetValueOrDefault("present", "full").Split(':');
        SelectTag(PresentBox, present[0] == "pip" ? "pip" : "full");
        SelectTag(PresentCornerBox, present.Length > 1 ? present[1] : "br");
        PresentSizeSlider.Value = ParseD(present.Length > 2 ? present[2] : null, 0.28);
        double secs = ParseD(present.Length > 3 ? present[3] : null, 0);
        SelectTag(PresentStayBox, secs > 0 ? "secs" : "full");
        // Zero seconds means the corner window stays for the whole take; the slider then just
        // shows 10, and nonzero values are forced into 3–60.
        PresentStaySlider.Value = secs > 0 ? Math.Clamp(secs, 3, 60) : 10;

        // Teleprompter script: last-settled text wins (escaped in one file line).
        var segment = SegmentBelow(_store, _blockId);
        // A non-empty stored tptext wins; otherwise the script of the segment below is used, and
        // with no segment the box is empty.
        TeleText.Text = m.TryGetValue("tptext", out var tt) && tt.Length > 0
            ? Unescape(tt) : segment?.text ?? "";

        // Context: where this spot sits and what the script says.
        if (segment is { } seg && seg.name.Length > 0)
        {
            HeadNote.Text = $"Record yourself for this spot in \"{seg.name}\". The take plays with its " +
                            "OWN audio — the narration pauses around it. Empty slots are skipped.";
        }

        if (!VideoKit.Available)
            Hint.Text = "FFmpeg not found — install it (winget install ffmpeg) before recording.";

        // Device lists arrive asynchronously, after _loading is already false, so the saved names
        // are passed along to be reselected when they come in.
        RefreshDevices(m.GetValueOrDefault("cam"), m.GetValueOrDefault("mic"));
        RebuildTakes();
        UpdateVisibility();
        UpdateLabels();
        // From here on, every handler's change is saved.
        _loading = false;
    }

    // ----------------------------------------------------- meta persistence

    private static (Dictionary<string, string> settings, List<string> takes) ParseMeta(string meta)
    {
        // Lines not starting with '@' are skipped; the key runs from after '@' up to the first
        // '=', and the value keeps any later '=', e.g. "@tptext=a=b" gives key tptext and value
        // "a=b".
        var settings = new Dictionary<string, string>();
        var takes = new List<string>();
        foreach (var line in meta.Split('\n'))
        {
            var l = line.TrimEnd('\r');
            if (!l.StartsWith("@")) continue;
            int eq = l.IndexOf('=');
            // Drops lines with no '=' (eq is -1) or an empty key such as "@=x" (eq is 1).
            if (eq <= 1) continue;
            var key = l.Substring(1, eq - 1);
            var val = l.Substring(eq + 1);
            // Take lines are collected in order and empty ones dropped; for any other repeated key
            // the last line wins.
            if (key == "take") { if (val.Length > 0) takes.Add(val); }
            else settings[key] = val;
        }
        return (settings, takes);
    }

    /// <summary>
    /// Rewrites the whole metadata text from the controls, so any key not listed here is dropped
    /// from the slot on the next save.
    /// </summary>
    private void SaveMeta()
    {
        if (_loading) return;
        var lines = new List<string>
        {
            $"@mode={TagOf(ModeBox)}",
            $"@cam={CamBox.SelectedItem as string}",
            $"@mic={MicBox.SelectedItem as string}",
            $"@mon={TagOf(MonBox)}",
            $"@pipcorner={TagOf(PipCornerBox)}",
            $"@pipsize={PipSizeSlider.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}",
            $"@res={TagOf(ResBox)}",
            $"@fps={TagOf(FpsBox)}",
            $"@boost={BoostSlider.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture)}",
            $"@countdown={TagOf(CountBox)}",
            $"@maxsec={TagOf(MaxBox)}",
            $"@tp={(TeleChk.IsChecked == true ? "1" : "0")}",
            $"@tpspeed={TeleSpeedSlider.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture)}",
            $"@tpfont={TeleFontSlider.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture)}",
            $"@tptext={Escape(TeleText.Text)}",
        };
        // Writes 0 seconds when the stay mode is "full", matching the constructor, which reads 0
        // as "stays for the whole take".
        var presentSecs = TagOf(PresentStayBox) == "secs"
            ? PresentStaySlider.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture) : "0";
        // The full layout stores no corner, size or seconds, so switching back to pip after a
        // reload starts from br, 0.28 and 10.
        lines.Add(TagOf(PresentBox) == "pip"
            ? $"@present=pip:{TagOf(PresentCornerBox)}:{PresentSizeSlider.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}:{presentSecs}"
            : "@present=full");
        lines.Add($"@loudnorm={(LoudChk.IsChecked == true ? "1" : "0")}");
        lines.Add($"@trim={(TrimChk.IsChecked == true ? "1" : "0")}");
        // Takes are written last and in list order, so ParseMeta rebuilds them oldest first.
        foreach (var t in _takes) lines.Add($"@take={t}");
        _store.SetMeta(_blockId, string.Join("\n", lines));
        Hint.Text = "Saved.";
    }

    /// <summary>
    /// Carriage returns are removed and each line feed becomes backslash-n; Unescape turns every
    /// backslash-n back into a line feed, including one typed literally in the script.
    /// </summary>
    private static string Escape(string s) => s.Replace("\r", "").Replace("\n", "\\n");
    private static string Unescape(string s) => s.Replace("\\n", "\n");

    /// <summary>
    /// Returns the fallback for null or unparsable text; Float style with invariant culture accepts
    /// a decimal point, a sign and an exponent.
    /// </summary>
    private static double ParseD(string? s, double fallback) =>
        double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;

    /// <summary>
    /// Empty string when nothing is selected or the item's tag is not a string.
    /// </summary>
    private static string TagOf(System.Windows.Controls.ComboBox box) =>
        (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    /// <summary>
    /// Matches items by tag; when none matches, the first item is selected.
    /// </summary>
    private static void SelectTag(System.Windows.Controls.ComboBox box, string tag)
    {
        box.SelectedItem = box.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == tag)
                           ?? box.Items[0];
    }

    /// <summary>The first producer segment below this live slot (label + script text).</summary>
    internal static (string name, string text)? SegmentBelow(Store store, long liveBlockId)
    {
        // A chain id of zero or less means the block is not on a chain, so there is no segment.
        long chain = store.PrimaryChainForBlock(liveBlockId);
        if (chain <= 0) return null;
        var blocks = store.GetBlocks(chain);
        int idx = blocks.FindIndex(b => b.Id == liveBlockId);
        if (idx < 0) return null;
        // Only the first later block whose Proc is "__producer__" is used, even if it has no
        // script.
        for (int j = idx + 1; j < blocks.Count; j++)
        {
            var candidate = blocks[j];
            if (candidate.Proc != "__producer__") continue;
            // find the reading script of this segment, named "📜 Script …" and tagged with its id
            var tag = $"producer:{candidate.Id}";
            // The script is searched across the whole chain, matched by a "📜 Script" title prefix
            // and metadata equal to exactly "producer:" plus the segment id.
            var script = blocks.FirstOrDefault(b => b.Title.StartsWith("📜 Script") && store.GetMeta(b.Id) == tag);
            string scriptText = "";
            if (script != null)
            {
                scriptText = script.OcrText;
                // Strips a leading "script " (7 characters) and then the segment title, e.g.
                // OcrText "script Intro Hello" with title "Intro" leaves "Hello".
                if (scriptText.StartsWith("script ")) scriptText = scriptText[7..];
                if (scriptText.StartsWith(candidate.Title)) scriptText = scriptText[candidate.Title.Length..].TrimStart();
            }
            return (candidate.Title, scriptText);
        }
        return null;
    }

    /// <summary>
    /// Zero or fewer takes shows the empty-slot caption; otherwise the count with a plural, e.g. 1
    /// gives "1 take — …" and 3 gives "3 takes — …".
    /// </summary>
    internal static void UpdateTileText(Store store, long blockId, int takeCount) =>
        store.UpdateWindowTitle(blockId, takeCount <= 0
            ? "record yourself for this spot — empty inserts are skipped"
            : $"{takeCount} take{(takeCount == 1 ? "" : "s")} — double-click to manage");

    // ----------------------------------------------------- devices

    private void RefreshDevices(string? wantCam, string? wantMic)
    {
        CamNote.Text = "looking for devices…"; MicNote.Text = "";
        // Device listing runs off the UI thread; the continuation is scheduled on the UI
        // synchronization context so it can touch the controls.
        Task.Run(LiveRecorder.ListDevices).ContinueWith(t =>
        {
            var (cams, mics) = t.Result;
            // Assigning ItemsSource and SelectedItem raises Device_Changed, which would save; the
            // previous flag value is restored afterwards rather than simply cleared.
            bool loading = _loading; _loading = true; // don't save while filling
            CamBox.ItemsSource = cams;
            MicBox.ItemsSource = mics;
            // Picks the saved name if it is still listed, otherwise the first device, or null when
            // the list is empty.
            CamBox.SelectedItem = cams.FirstOrDefault(c => c == wantCam) ?? cams.FirstOrDefault();
            MicBox.SelectedItem = mics.FirstOrDefault(m => m == wantMic) ?? mics.FirstOrDefault();
            // Called directly because Device_Changed is muted while the lists are filled.
            WarnIfVirtualCam();
            _loading = loading;
            CamNote.Text = cams.Count == 0
                ? "no camera found — 🖥 Screen mode still works"
                : (!string.IsNullOrEmpty(wantCam) && !cams.Contains(wantCam)
                    ? $"saved camera \"{wantCam}\" is gone — picked another" : "");
            MicNote.Text = mics.Count == 0
                ? "no microphone found — the take will be silent"
                : (!string.IsNullOrEmpty(wantMic) && !mics.Contains(wantMic)
                    ? $"saved mic \"{wantMic}\" is gone — picked another" : "");
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// The current selections become the names to reselect after the lists reload.
    /// </summary>
    private void Refresh_Click(object s, RoutedEventArgs e) =>
        RefreshDevices(CamBox.SelectedItem as string, MicBox.SelectedItem as string);

    private void Saved_Changed(object s, RoutedEventArgs e) { if (!_loading) SaveMeta(); }
    private void Device_Changed(object s, SelectionChangedEventArgs e) { if (!_loading) { WarnIfVirtualCam(); SaveMeta(); } }

    /// <summary>Loopback adapters (NDI Video / VCam) open but record black unless
    /// their own source is running — amber-warn so it isn't a mystery.</summary>
    private void WarnIfVirtualCam()
    {
        var cam = CamBox.SelectedItem as string ?? "";
        // The camera name is checked for these substrings regardless of case.
        bool virt = cam.Contains("NDI", StringComparison.OrdinalIgnoreCase)
                    || cam.Contains("Virtual", StringComparison.OrdinalIgnoreCase)
                    || cam.Contains("OBS", StringComparison.OrdinalIgnoreCase);
        CamNote.Text = virt
            ? "⚠ virtual camera — it records BLACK/no video unless its source app (NDI/Meld) is streaming. A real webcam appears here after ↻."
            : "";
    }
    /// <summary>
    /// Labels update only after loading; the constructor calls UpdateLabels itself once all values
    /// are set.
    /// </summary>
    private void Slider_Changed(object s, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading) return;
        UpdateLabels();
        SaveMeta();
    }
    private void TeleText_Changed(object s, TextChangedEventArgs e) { if (!_loading) SaveMeta(); }
    private void Tele_Changed(object s, RoutedEventArgs e) { if (!_loading) SaveMeta(); }
    private void Mode_Changed(object s, SelectionChangedEventArgs e) { if (!_loading) { UpdateVisibility(); SaveMeta(); } }
    private void Present_Changed(object s, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        UpdateVisibility();
        SaveMeta();
    }

    private void UpdateLabels()
    {
        // Sliders raise ValueChanged during InitializeComponent, before later named elements
        // exist.
        if (PipSizeVal == null || PresentStayVal == null) return; // sliders can fire before Loaded
        PipSizeVal.Text = $"{PipSizeSlider.Value:P0}";
        // Below 0.5 reads as "off"; e.g. 6 shows "+6 dB".
        BoostVal.Text = BoostSlider.Value < 0.5 ? "off" : $"+{BoostSlider.Value:0} dB";
        TeleSpeedVal.Text = $"{TeleSpeedSlider.Value:0}";
        TeleFontVal.Text = $"{TeleFontSlider.Value:0} px";
        PresentSizeVal.Text = $"{PresentSizeSlider.Value:P0}";
        PresentStayVal.Text = $"{PresentStaySlider.Value:0}s";
    }

    private void UpdateVisibility()
    {
        // Selection events fire during InitializeComponent, before this last row exists.
        if (PresentStaySecRow == null) return; // fires in InitializeComponent
        var mode = TagOf(ModeBox);
        // The camera row is hidden only in screen mode and the monitor row only in webcam mode, so
        // pip shows both.
        CamRow.Visibility = mode != "screen" ? Visibility.Visible : Visibility.Collapsed;
        MonRow.Visibility = mode != "webcam" ? Visibility.Visible : Visibility.Collapsed;
        PipCornerRow.Visibility = PipSizeRow.Visibility = mode == "pip"
            ? Visibility.Visible : Visibility.Collapsed;
        bool pip = TagOf(PresentBox) == "pip";
        PresentCornerRow.Visibility = PresentSizeRow.Visibility = PresentStayRow.Visibility = pip
            ? Visibility.Visible : Visibility.Collapsed;
        // The seconds row appears only for the pip layout with the stay mode set to "secs".
        PresentStaySecRow.Visibility = pip && TagOf(PresentStayBox) == "secs"
            ? Visibility.Visible : Visibility.Collapsed;
        PresentNote.Text = pip
            ? "The b-roll keeps rolling while your take rides the corner. If it stays for less than the take, the little window vanishes while your voice carries on — classic YouTube."
            : "The take plays fullscreen as a soundbite — narration pauses, you talk.";
    }

    // ----------------------------------------------------- takes list

    /// <summary>Rebuild the take strip: radio = the take the spot actually plays,
    /// index, duration, ▶ preview, 🗑 delete (file too).</summary>
    private void RebuildTakes()
    {
        TakesPanel.Children.Clear();
        // Takes whose files are gone are dropped first, so numbering and the next SaveMeta list
        // only files on disk.
        _takes.RemoveAll(t => !File.Exists(t));
        // The block's Target is the active take; the radio whose path equals it starts checked.
        var currentTarget = _store.GetBlocksByIds(_blockId).FirstOrDefault()?.Target;
        // Captured once so every duration continuation updates its TextBlock on the UI thread.
        var ui = TaskScheduler.FromCurrentSynchronizationContext();
        for (int i = 0; i < _takes.Count; i++)
        {
            var path = _takes[i];
            var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var radio = new System.Windows.Controls.RadioButton
            {
                GroupName = "takes", Tag = path, VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)new BrushConverter().ConvertFromString("#DCE6F5")!, FontSize = 12.5,
                Content = $"Take {i + 1} — {Path.GetFileNameWithoutExtension(path)}",
                IsChecked = path == currentTarget,
            };
            // Attached after IsChecked is set in the initializer, so the initial check does not
            // run Take_Checked.
            radio.Checked += Take_Checked;
            grid.Children.Add(radio);

            var dur = new TextBlock
            {
                Text = "…", FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)new BrushConverter().ConvertFromString("#7FE0C0")!,
                Margin = new Thickness(10, 0, 10, 0),
            };
            Grid.SetColumn(dur, 1);
            grid.Children.Add(dur);
            // Each take's duration is read in the background; a result of zero or less shows "?".
            Task.Run(() => VideoKit.DurationSeconds(path))
                .ContinueWith(t => dur.Text = t.Result > 0 ? $"{t.Result:0}s" : "?", ui);

            // Each button's Tag carries its take's path, which the click handlers read back.
            grid.Children.Add(SmallBtn("▶", 2, path, PlayTake_Click, "#2A3346"));
            grid.Children.Add(SmallBtn("🗑", 3, path, DeleteTake_Click, "#3A2A2E"));
            TakesPanel.Children.Add(grid);
        }
        TakesNote.Text = _takes.Count == 0
            ? "No takes yet — press ⏺ RECORD below. An empty slot is simply skipped at render."
            : "The selected take is the one that plays at this spot. Re-recording keeps the old takes.";
    }

    private static System.Windows.Controls.Button SmallBtn(string glyph, int col, string tag,
        RoutedEventHandler click, string bg)
    {
        var b = new System.Windows.Controls.Button
        {
            Content = glyph, Tag = tag, Cursor = System.Windows.Input.Cursors.Hand,
            FontSize = 12, Padding = new Thickness(9, 3, 9, 3), Margin = new Thickness(4, 0, 0, 0),
            BorderThickness = new Thickness(0),
            Background = (Brush)new BrushConverter().ConvertFromString(bg)!,
            Foreground = (Brush)new BrushConverter().ConvertFromString("#DCE6F5")!,
        };
        b.Click += click;
        Grid.SetColumn(b, col);
        return b;
    }

    private void Take_Checked(object s, RoutedEventArgs e)
    {
        // Ignored during loading; the sender's Tag holds the take path.
        if (_loading || (s as System.Windows.Controls.RadioButton)?.Tag is not string path) return;
        _store.UpdateTarget(_blockId, path);
        RefreshLivePoster(_store, _blockId, path);
        Hint.Text = "Active take switched — this one plays at this spot.";
    }

    /// <summary>The vault tile's poster = a frame of the live slot's take.</summary>
    internal static void RefreshLivePoster(Store store, long blockId, string video)
    {
        try
        {
            // With no usable video, the existing poster is left as it is.
            if (string.IsNullOrEmpty(video) || !File.Exists(video)) return;
            var frame = VideoKit.PosterFrame(video);
            if (frame == null) return;
            // A fresh random name per poster, so a new frame never overwrites an earlier file; the
            // frame bytes are stored encrypted.
            var shotPath = Path.Combine(store.ShotsDir, $"{Guid.NewGuid():N}.png");
            ShotCrypto.EncryptToFile(File.ReadAllBytes(frame), shotPath);
            store.UpdateScreenshotPath(blockId, shotPath);
        }
        catch (Exception ex) { Log.Write("live poster: " + ex.Message); }
    }

    /// <summary>▶ preview — opens the take in the default video player.</summary>
    private void PlayTake_Click(object s, RoutedEventArgs e)
    {
        // UseShellExecute makes the system open the file with its associated player.
        if ((s as System.Windows.Controls.Button)?.Tag is not string path || !File.Exists(path)) return;
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Write("PlayTake: " + ex.Message); }
    }

    /// <summary>🗑 after a confirmation: deletes the take's file (and its folder
    /// once empty); the slot itself stays.</summary>
    private void DeleteTake_Click(object s, RoutedEventArgs e)
    {
        if ((s as System.Windows.Controls.Button)?.Tag is not string path) return;
        if (!ConfirmDialog.Ask(this, "Delete this take?",
                "The recording file is deleted from the vault. The 🎤 slot itself stays.",
                "Delete take", "🗑", destructive: true)) return;
        // Failures are only logged; the take is still removed from the list and the metadata
        // below.
        try
        {
            File.Delete(path);
            var dir = Path.GetDirectoryName(path);
            // The take's folder is removed only when nothing else is left in it.
            if (dir != null && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }
        catch (Exception ex) { Log.Write("DeleteTake: " + ex.Message); }
        _takes.Remove(path);
        // If it was the active one, point at the newest remaining take.
        var current = _store.GetBlocksByIds(_blockId).FirstOrDefault()?.Target;
        if (current == path)
        {
            var next = _takes.LastOrDefault() ?? "";
            _store.UpdateTarget(_blockId, next);
            RefreshLivePoster(_store, _blockId, next);
        }
        // Caption, metadata and strip are refreshed after the list has changed so all three show
        // the new take count.
        UpdateTileText(_store, _blockId, _takes.Count);
        SaveMeta();
        RebuildTakes();
        Hint.Text = _takes.Count == 0
            ? "All takes deleted — the slot is empty again (skipped at render)."
            : "Take deleted.";
    }

    // ----------------------------------------------------- record

    private void Record_Click(object s, RoutedEventArgs e)
    {
        if (!VideoKit.Available)
        {
            Hint.Text = "FFmpeg not found — install it (winget install ffmpeg) first.";
            return;
        }
        var mode = TagOf(ModeBox);
        // Webcam and pip modes both need a camera; only screen mode records without one.
        if (mode != "screen" && CamBox.SelectedItem is not string)
        {
            Hint.Text = "Pick a webcam (or switch to 🖥 Screen capture).";
            return;
        }
        // Settings are built before Close so the caller finds them once the window is closed.
        RecordSettings = BuildSettings(mode);
        RecordRequested = true;
        Close();
    }

    /// <summary>The capture settings handed to the recorder.</summary>
    private LiveRecorder.Settings BuildSettings(string mode)
    {
        System.Drawing.Rectangle bounds;
        // Webcam mode uses the bounds of the monitor showing this window; "all" uses the whole
        // virtual desktop; otherwise the stored index, then the first monitor, then the virtual
        // desktop.
        if (mode == "webcam")
            bounds = Interop.MonitorBoundsFor(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        else if (TagOf(MonBox) == "all")
            bounds = Interop.VirtualBounds();
        else
            bounds = int.TryParse(TagOf(MonBox), out var idx) && idx >= 0 && idx < _monitors.Count
                ? _monitors[idx].bounds
                : (_monitors.Count > 0 ? _monitors[0].bounds : Interop.VirtualBounds());

        // Unknown modes map to Webcam, and each failed number parse falls back to the same default
        // the constructor restores.
        return new LiveRecorder.Settings
        {
            Mode = mode switch
            {
                "screen" => LiveRecorder.Mode.Screen,
                "pip" => LiveRecorder.Mode.Pip,
                _ => LiveRecorder.Mode.Webcam,
            },
            Cam = CamBox.SelectedItem as string,
            Mic = MicBox.SelectedItem as string,
            Monitor = bounds,
            PipCorner = TagOf(PipCornerBox),
            PipSize = PipSizeSlider.Value,
            ResH = int.TryParse(TagOf(ResBox), out var res) ? res : 1080,
            Fps = int.TryParse(TagOf(FpsBox), out var fps) ? fps : 30,
            MicBoostDb = BoostSlider.Value,
            CountdownSec = int.TryParse(TagOf(CountBox), out var cd) ? cd : 3,
            MaxSec = int.TryParse(TagOf(MaxBox), out var mx) ? mx : 0,
            Teleprompter = TeleChk.IsChecked == true,
            TeleText = TeleText.Text,
            TeleSpeed = TeleSpeedSlider.Value,
            TeleFont = TeleFontSlider.Value,
            Loudnorm = LoudChk.IsChecked == true,
            TrimEdges = TrimChk.IsChecked == true,
        };
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // Clicking the window background drags it; clicks that originate on these interactive
        // controls are left alone.
        if (e.OriginalSource is not (System.Windows.Controls.TextBox or System.Windows.Controls.ComboBox
            or System.Windows.Controls.CheckBox or System.Windows.Controls.Button
            or System.Windows.Controls.Slider or System.Windows.Controls.RadioButton))
        {
            // Exceptions from DragMove are ignored.
            try { DragMove(); } catch { }
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Enter closes without recording; every change was already saved as it was made.
        if (e.Key == Key.Enter) Close(); // safe default: keep settings
    }
}
