/*
 * Lets the user choose a narration voice from KokoroTts.Voices, sorted by id and labelled with
 * FriendlyName. The list opens with the current voice selected, falling back to "am_michael" and
 * then to the first entry. Preview synthesizes a sample into a temp WAV on a background task, then
 * opens that file with the shell's default handler. OK or a double-click stores the id in
 * SelectedVoice and returns true.
 */
using System.Windows;

namespace Recall;

/// <summary>Pick the narration voice. Every Kokoro voice, sorted and friendly-named;
/// a Preview button synthesizes a short clip so you can hear before committing.</summary>
public partial class VoicePicker : Window
{
    public string? SelectedVoice { get; private set; }

    public VoicePicker(string? current = null)
    {
        InitializeComponent();
        var items = KokoroTts.Voices.OrderBy(v => v)
            .Select(v => new Item(v, KokoroTts.FriendlyName(v))).ToList();
        List.ItemsSource = items;
        // With an empty voice list nothing is selected, so CurrentId stays null and both Preview
        // and OK do nothing.
        List.SelectedItem = items.FirstOrDefault(i => i.Id == (current ?? "am_michael")) ?? items.FirstOrDefault();
        List.ScrollIntoView(List.SelectedItem);
    }

    private record Item(string Id, string Label)
    {
        public override string ToString() => Label;   // also handy: same text the keyboard search matches
    }

    private string? CurrentId => (List.SelectedItem as Item)?.Id;

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        var id = CurrentId; if (id == null) return;
        PreviewBtn.IsEnabled = false; PreviewBtn.Content = "…synthesizing";
        // One file per voice id, so previewing the same voice again overwrites its earlier clip.
        string wav = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "recall_voice_" + id + ".wav");
        Task.Run(() =>
        {
            // Only the text of the friendly name before any '·', trimmed, is spoken as the voice's
            // name.
            try { KokoroTts.Speak($"Hi, I'm {KokoroTts.FriendlyName(id).Split('·')[0].Trim()}. This is how I sound narrating your video.", wav, id, 1.0f); }
            catch (Exception ex) { Log.Write($"voice preview failed: {ex.Message}"); wav = ""; }
        }).ContinueWith(_ =>
        {
            PreviewBtn.IsEnabled = true; PreviewBtn.Content = "🔊 Preview";
            if (wav.Length > 0 && System.IO.File.Exists(wav))
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(wav) { UseShellExecute = true }); } catch { }
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void List_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => Ok_Click(sender, e);

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var id = CurrentId; if (id == null) return;
        SelectedVoice = id;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
