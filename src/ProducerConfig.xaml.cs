using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Recall;

/// <summary>
/// Per-segment settings on the Studio shelf (F8): narrator voice and a creative direction ("Director's
/// note"). Every change saves at once — it lands the next time the segment is (re)produced, nothing
/// already cut is disturbed.
/// </summary>
public partial class ProducerConfig : Window
{
    private readonly Store _store;
    private readonly long _blockId;
    private string? _voice;
    private string? _pace;
    /// <summary>
    /// Stays true until the constructor ends, so the handlers ignore the Text, SelectedItem and
    /// IsChecked assignments made while loading and don't write the stored meta straight back.
    /// </summary>
    private bool _loading = true;
    private string _style = "";
    private bool _captions = true;

    public ProducerConfig(Store store, long blockId)
    {
        _store = store; _blockId = blockId;
        InitializeComponent();
        // narrator voices (F13): pick one of the neural voices, or follow the timeline's narrator (default)
        VoiceBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "(video default)", Tag = "" });
        if (KokoroTts.Available)
            foreach (var v in KokoroTts.Voices.OrderBy(v => v))
                VoiceBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = KokoroTts.FriendlyName(v), Tag = v });
        else VoiceNote.Text = "neural voices aren't installed — the default voice narrates";

        // An unknown id leaves b null, and the name box then starts empty.
        var b = store.GetBlocksByIds(new[] { blockId }).FirstOrDefault();
        var meta = store.GetMeta(blockId) ?? "";
        var (style, voice, pace) = ParseMeta(meta);
        _style = style; _voice = voice; _pace = pace;
        // This checks the whole meta text, not just whole lines, so the flag counts wherever it
        // appears.
        _captions = !meta.Contains("@captions=off");          // missing → default on
        NameBox.Text = b?.Title ?? "";
        StyleBox.Text = _style;
        // A stored voice with no matching item, for instance when neural voices aren't installed,
        // falls back to "(video default)" without rewriting the meta.
        VoiceBox.SelectedItem = VoiceBox.Items.Cast<System.Windows.Controls.ComboBoxItem>()
                                    .FirstOrDefault(i => (string?)i.Tag == (_voice ?? "")) ?? VoiceBox.Items[0];
        PaceBox.SelectedItem = PaceBox.Items.Cast<System.Windows.Controls.ComboBoxItem>()   // narration rate (F18)
                                    .FirstOrDefault(i => (string?)i.Tag == (_pace ?? "")) ?? PaceBox.Items[0];
        CaptionsChk.IsChecked = _captions;
        _loading = false;
    }

    /// <summary>Meta text → (director's note without the reserved lines, narrator voice or null, narration pace or null).</summary>
    private static (string Style, string? Voice, string? Pace) ParseMeta(string meta)
    {
        // For "Calm\n@voice=x\n@captions=off" this returns ("Calm", "x", null). The captions flag
        // is read separately in the constructor.
        string? voice = null, pace = null;
        var keep = new List<string>();
        foreach (var raw in meta.Split('\n'))
        {
            // The slice starts at 7, which is the length of "@voice=". The pace slice starts at 6
            // for the same reason. Trim also drops a trailing '\r' left by splitting on '\n'
            // alone.
            if (raw.StartsWith("@voice=")) voice = raw[7..].Trim();
            else if (raw.StartsWith("@pace=")) pace = raw[6..].Trim();
            else if (raw.StartsWith("@captions=")) { /* the checkbox state, folded back in on save */ }
            else keep.Add(raw);                               // note and any other line — preserved verbatim
        }
        // Unknown lines stay inside the note, so they show in StyleBox and come back out through
        // SaveMeta.
        return (string.Join("\n", keep).Trim(), voice, pace);
    }

    /// <summary>
    /// This rebuilds the whole meta on every change, with the note first and then the reserved
    /// lines. A voice or pace of null or blank writes no line.
    /// </summary>
    private void SaveMeta()                                   // note + @voice + @pace (pace omitted when default — the meta stays clean)
    {
        var parts = new List<string>();
        if (_style.Trim().Length > 0) parts.Add(_style.Trim());
        if (!string.IsNullOrWhiteSpace(_voice)) parts.Add("@voice=" + _voice);
        if (!string.IsNullOrWhiteSpace(_pace))  parts.Add("@pace="  + _pace);
        if (!_captions)                                          // ON is the default, so only the opt-OUT is stored
            parts.Add("@captions=off");
        _store.SetMeta(_blockId, string.Join("\n", parts));
        Hint.Text = "Saved — applies the next time this segment is produced.";
    }
    private void Name_Changed(object s, System.Windows.Controls.TextChangedEventArgs e)
    { if (_loading) return; var t = NameBox.Text.Trim(); if (t.Length == 0) return;        // blank title is never saved
      _store.UpdateTitle(_blockId, t); Hint.Text = "Saved — applies the next time this segment is produced."; }
    private void Style_Changed(object s, System.Windows.Controls.TextChangedEventArgs e)
    { if (_loading) return; _style = StyleBox.Text; SaveMeta(); }
    private void Voice_Changed(object s, System.Windows.Controls.SelectionChangedEventArgs e)
    { if (_loading || VoiceBox.SelectedItem is not System.Windows.Controls.ComboBoxItem it) return;
      // The empty tag of "(video default)" becomes null, so SaveMeta writes no @voice line for it.
      var v = it.Tag as string; _voice = string.IsNullOrEmpty(v) ? null : v; SaveMeta(); }
    private void Pace_Changed(object s, System.Windows.Controls.SelectionChangedEventArgs e)
    { if (_loading || PaceBox.SelectedItem is not System.Windows.Controls.ComboBoxItem it) return;
      var v = it.Tag as string; _pace = string.IsNullOrEmpty(v) ? null : v; SaveMeta(); }
    private void Captions_Changed(object s, System.Windows.RoutedEventArgs e)
    { if (_loading) return; _captions = CaptionsChk.IsChecked == true; SaveMeta(); }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // With WindowStyle None there is no title bar, so dragging starts from any background
        // spot. Clicks on these controls are left for the controls themselves.
        if (e.OriginalSource is System.Windows.Controls.TextBox or System.Windows.Controls.ComboBox
                             or System.Windows.Controls.CheckBox or System.Windows.Controls.Button) return;
        // DragMove throws when the left button is no longer down; the exception is swallowed so a
        // quick click doesn't crash.
        try { DragMove(); } catch { }
    }
    protected override void OnKeyDown(KeyEventArgs e) { if (e.Key == Key.Escape) Close(); }
}
