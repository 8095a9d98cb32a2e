/*
 * A WPF settings window that mirrors stored settings into its controls and writes each user change
 * straight back to the Store. The constructor selects the stored preset, fills the look and audio
 * controls from StylePack.Effective through LoadFromPack, then loads the soundbite cap, intro card
 * and upload privacy. The _loading flag is raised whenever controls are set from code, so every
 * change handler returns early instead of saving those values back as overrides. Picking a preset
 * or pressing Reset clears the overrides and refills the controls.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Recall;

/// <summary>
/// Settings for the video pipeline: preset and pace, the look knobs (zoom, transition, fade,
/// saturation, vignette, film grain, letterbox), music level, karaoke captions, sound effects,
/// soundbite cap, intro card and upload privacy. Every knob writes an "sp.*" override read by
/// StylePack.Effective; switching the preset clears the overrides and reloads its defaults.
/// Changes take effect from the next export.
/// </summary>
public partial class AssembleConfig : Window
{
    private readonly Store _store;
    /// <summary>
    /// Starts true so change handlers raised while InitializeComponent applies the XAML's initial
    /// values store nothing.
    /// </summary>
    private bool _loading = true;

    public AssembleConfig(Store store)
    {
        _store = store;
        InitializeComponent();
        SfxPack.OverrideDir = _store.GetSetting("sfxPack");
        if (!Whisper.Available)
            KaraokeNote.Text = "needs faster-whisper installed — falls back to normal captions until then";
        if (!SfxPack.Available)
            SfxNote.Text = "no SFX pack found — set an sfxPack folder of whoosh/riser/impact clips first";
        _loading = true;
        // The stored name goes through StylePack.For, and the resulting Id is matched against the
        // item Tags; if no Tag matches, FirstOrDefault yields null and no preset is selected.
        string preset = StylePack.For(_store.GetSetting("stylePack")).Id;
        PresetBox.SelectedItem = PresetBox.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag == preset);
        _loading = false;
        // LoadFromPack raises and clears _loading itself, which is why the flag is raised again on
        // the next line before the remaining controls are filled.
        LoadFromPack();
        _loading = true;
        // Falls back to 12 when the setting is missing, unparsable or not positive: "abc" or "0"
        // gives 12, while "8.5" gives 8.5.
        SbCapSlider.Value = double.TryParse(_store.GetSetting("soundbiteMaxSec"), out double sb) && sb > 0 ? sb : 12;
        // Intro card: on/off and the title text.
        IntroChk.IsChecked = _store.GetSetting("introCard") == "1";
        IntroTextBox.Text = _store.GetSetting("introText") ?? "";
        // YouTube upload privacy — private is the default; public goes live with no review step.
        string priv = (_store.GetSetting("ytPrivacy") ?? "private").Trim().ToLowerInvariant();
        // A stored " Public " becomes "public" before matching. A value that matches no Tag
        // selects the first item instead.
        PrivacyBox.SelectedItem = PrivacyBox.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag == priv) ?? PrivacyBox.Items[0];
        _loading = false;
        UpdateLabels();
    }

    private void LoadFromPack()
    {
        _loading = true;
        var p = StylePack.Effective(_store);
        PaceBox.SelectedItem = PaceBox.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => string.Equals((string)i.Tag, p.Pace.ToString(), StringComparison.OrdinalIgnoreCase));
        ZoomSlider.Value = p.KenBurnsZoom;
        TransSlider.Value = p.TransitionSec;
        FadeSlider.Value = p.FadeSec;
        SatSlider.Value = p.Saturation;
        VigSlider.Value = p.VignetteAngle;
        GrainSlider.Value = p.Grain;
        LetterboxChk.IsChecked = p.Letterbox;
        MusicSlider.Value = p.MusicDb;
        KaraokeChk.IsChecked = p.Karaoke;
        SfxChk.IsChecked = p.Sfx;
        UpdateLabels();
        _loading = false;
    }

    private void UpdateLabels()
    {
        if (ZoomVal is null || MusicVal is null || SbCapVal is null) return; // during InitializeComponent
        ZoomVal.Text = $"{ZoomSlider.Value:0.00}×";
        TransVal.Text = $"{TransSlider.Value:0.0#}s";
        SatVal.Text = $"{SatSlider.Value:0.00}";
        // Values under the threshold read "off": a vignette of 0.01 shows "off", while 0.35 shows
        // "0.35".
        VigVal.Text = VigSlider.Value < 0.02 ? "off" : $"{VigSlider.Value:0.00}";
        GrainVal.Text = GrainSlider.Value < 0.5 ? "off" : $"{GrainSlider.Value:0}";
        MusicVal.Text = $"{MusicSlider.Value:0} dB";
        FadeVal.Text = FadeSlider.Value < 0.05 ? "off" : $"{FadeSlider.Value:0.0#}s";
        SbCapVal.Text = $"{SbCapSlider.Value:0}s";
    }

    private void Save(string key, double v)
    {
        if (_loading) return;
        // Invariant culture keeps the stored text parseable whatever the user's locale. "0.###"
        // keeps at most three decimals, so 1.23456 is stored as "1.235".
        _store.SetSetting(key, v.ToString("0.###", CultureInfo.InvariantCulture));
        UpdateLabels();
        Hint.Text = "Saved — applies on the next Produce / Assemble.";
    }

    private void Save(string key, bool v)
    {
        if (_loading) return;
        _store.SetSetting(key, v ? "1" : "0");
        Hint.Text = "Saved — applies on the next Produce / Assemble.";
    }

    private void Preset_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || PresetBox.SelectedItem is not ComboBoxItem it) return;
        // The order matters: the new preset is stored first, then its overrides are cleared, then
        // LoadFromPack reads the new effective values. Because LoadFromPack sets the sliders under
        // _loading, they are not saved back as fresh overrides.
        _store.SetSetting("stylePack", (string)it.Tag);
        StylePack.ClearOverrides(_store);
        LoadFromPack();
        Hint.Text = "Preset applied — sliders reset to " + (it.Content as string)?.Trim() + " defaults.";
    }

    private void Pace_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || PaceBox.SelectedItem is not ComboBoxItem it) return;
        // The pace is stored as the raw Tag text. LoadFromPack matches it back against the items
        // without regard to case.
        _store.SetSetting("sp.pace", (string)it.Tag);
        Hint.Text = "Saved — applies on the next Produce / Assemble.";
    }

    private void Zoom_Changed(object s, RoutedPropertyChangedEventArgs<double> e) => Save("sp.kenBurnsZoom", ZoomSlider.Value);
    private void Trans_Changed(object s, RoutedPropertyChangedEventArgs<double> e) => Save("sp.transitionSec", TransSlider.Value);
    private void Sat_Changed(object s, RoutedPropertyChangedEventArgs<double> e) => Save("sp.saturation", SatSlider.Value);
    private void Vig_Changed(object s, RoutedPropertyChangedEventArgs<double> e) => Save("sp.vignette", VigSlider.Value);
    private void Grain_Changed(object s, RoutedPropertyChangedEventArgs<double> e) => Save("sp.grain", GrainSlider.Value);
    private void Music_Changed(object s, RoutedPropertyChangedEventArgs<double> e) => Save("sp.musicDb", MusicSlider.Value);
    private void Letterbox_Changed(object s, RoutedEventArgs e) => Save("sp.letterbox", LetterboxChk.IsChecked ?? false);
    private void Karaoke_Changed(object s, RoutedEventArgs e) => Save("sp.karaoke", KaraokeChk.IsChecked ?? false);
    private void Sfx_Changed(object s, RoutedEventArgs e) => Save("sp.sfx", SfxChk.IsChecked ?? false);
    private void Fade_Changed(object s, RoutedPropertyChangedEventArgs<double> e) => Save("sp.fade", FadeSlider.Value);

    private void SbCap_Changed(object s, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading) return;
        // Stored as whole seconds, so a slider value of 12.6 is saved as "13".
        _store.SetSetting("soundbiteMaxSec", SbCapSlider.Value.ToString("0", CultureInfo.InvariantCulture));
        UpdateLabels();
        Hint.Text = "Saved — applies on the next Produce / Assemble.";
    }

    private void Intro_Changed(object s, RoutedEventArgs e)
    {
        if (_loading) return;
        _store.SetSetting("introCard", (IntroChk.IsChecked ?? false) ? "1" : "0");
        // Unlike the slider handlers, this one skips UpdateLabels because the checkbox has no
        // value label.
        Hint.Text = (IntroChk.IsChecked ?? false)
            ? "Intro card ON — a pack-styled animated title opens the video." : "Intro card off.";
    }

    private void IntroText_Changed(object s, TextChangedEventArgs e)
    {
        if (_loading) return;
        // Saved on every keystroke, trimmed, so an entry of "  Hello " is stored as "Hello".
        _store.SetSetting("introText", IntroTextBox.Text.Trim());
        Hint.Text = "Saved — applies on the next Assemble.";
    }

    private void Privacy_Changed(object s, SelectionChangedEventArgs e)
    {
        if (_loading || PrivacyBox.SelectedItem is not ComboBoxItem it) return;
        string v = (string)it.Tag;
        _store.SetSetting("ytPrivacy", v);
        // Only the exact Tag "public" shows the warning; every other choice gets the plain saved
        // hint.
        Hint.Text = v == "public"
            ? "⚠ PUBLIC — the video goes live the moment the upload finishes. No review step."
            : "Saved — applies on the next upload.";
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        StylePack.ClearOverrides(_store);
        // LoadFromPack refills only the pace, look, music, karaoke and SFX controls. The soundbite
        // cap, intro card and privacy controls keep their current values.
        LoadFromPack();
        Hint.Text = "Back to the preset's defaults.";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // Clicks that come from these controls return early, so they keep working instead of
        // starting a window drag.
        if (e.OriginalSource is Slider or ComboBox or CheckBox or Button) return;
        // DragMove throws when the left button is no longer pressed; the exception is swallowed so
        // a quick click cannot crash the window.
        try { DragMove(); } catch { }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }
}
