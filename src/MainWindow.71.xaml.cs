/*
 * Answers a typed question about the selected blocks. It first checks the question, then sends it
 * either to a free AI through KiloGateway or to Gemini with the key stored locally, and waits with
 * cancellation. A successful answer is kept in _lastAnswer, built into a PDF off the UI thread,
 * saved as a new block and shown, with the header naming the model and the elapsed time. On an
 * error the answer box collapses and a message is shown. The finally block resets the button and
 * stops the header pulse, so _busy is cleared after every outcome.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Sockets;
using System.Net.Security;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace Recall;

public partial class MainWindow : Window
{
    /// <summary>
    /// Source for the request in flight; each ask cancels the previous source before replacing it.
    /// </summary>
    private CancellationTokenSource? _geminiCts;

    // "Ask about these" — sends the question and the selected blocks either to a free AI or to
    // Gemini with YOUR key, stored locally. Nothing is sent until you press Ask.
    private async Task AskGemini()
    {
        // Re-entry guard: _busy is set before the first await and cleared in finally, so clicks
        // while an answer is pending are ignored.
        if (_busy) return;
        _errText.Visibility = Visibility.Collapsed;
        string q = _ask.Text.Trim();
        if (q.Length == 0) { Say("Type a question first — or tap one of the ideas under the box."); _ask.Focus(); return; }
        // Free tier OR your own key — whichever you have. With neither, prompt for a key.
        string? key = null;
        if (!_free)
        {
            // Just-pasted but not committed yet (focus still in the box): accept it directly.
            if (_keyBox.Text.Trim().Length > 0)
            {
                // A pasted key also blanks the gemini:model and gemini:flashes settings before
                // KeyFrom reads the key back.
                _store.SetSetting("geminiApiKey", _keyBox.Text.Trim());
                _store.SetSetting("gemini:model", "");
                _store.SetSetting("gemini:flashes", "");
                Log.Write("[gemini] key saved");
            }
            key = GeminiClient.KeyFrom(_store);
            // With no usable key the method stops here, before _busy is set or the answer box
            // appears.
            if (key is null)
            {
                _keyPanel.Visibility = Visibility.Visible;
                Say("Paste your free Gemini key first (step 2).");
                _keyBox.Focus();
                return;
            }
        }

        _busy = true;
        _geminiCts?.Cancel();
        _geminiCts = new CancellationTokenSource();
        // This local copy lets the call check its own token even if _geminiCts is replaced later.
        var cts = _geminiCts;
        _askBtnText.Text = "✦  Reading…";
        _askBtn.Opacity = 0.75;
        _answerBox.Visibility = Visibility.Visible;
        // For example, three blocks on the free path give "✦  A FREE AI IS READING 3 BLOCKS…"; one
        // block uses the singular.
        _answerHead.Text = $"{(_free ? "✦  A FREE AI IS READING " : "✦  GEMINI IS READING ")}{(_blocks.Count == 1 ? "1 BLOCK" : $"{_blocks.Count} BLOCKS")}…";
        _answerText.Text = "";
        // Fades from 1 to 0.35 over 650 ms and back, repeating until a null animation clears it.
        var pulse = new DoubleAnimation(1, 0.35, TimeSpan.FromMilliseconds(650)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
        _answerHead.BeginAnimation(UIElement.OpacityProperty, pulse);
        var sw = Stopwatch.StartNew();

        try
        {
            string answer; string model = "";
            if (_free)
            {
                // No key: a text-only prompt built from each block, sent to the free pool.
                var (text, modelUsed, err) = await KiloGateway.AskAsync(GeminiSystem,
                    FreeAiText(_blocks, q), cts.Token);
                // A cancelled request returns silently; finally still restores the button.
                if (cts.IsCancellationRequested) return;
                if (text is null)
                {
                    _answerBox.Visibility = Visibility.Collapsed;
                    Say("The free AI didn't answer just now — free models get busy. Press Ask again in a moment.");
                    Log.Write($"[free-ai] no answer in {sw.ElapsedMilliseconds} ms: {err}");
                    return;
                }
                answer = text;
                // "vendor/model-x:free" becomes "model-x"; a name with no slash is kept as is,
                // even if it contains ":free".
                model = modelUsed.Contains('/') ? modelUsed[(modelUsed.IndexOf('/') + 1)..].Replace(":free", "") : modelUsed;
            }
            else
            {
                // Runs on the thread pool; the token only prevents the work from starting if it is
                // already cancelled.
                var parts = await Task.Run(() => GeminiParts(_blocks, q), cts.Token);
                answer = await GeminiClient.AskAsync(key!, _store, system: GeminiSystem, parts, cts.Token);
            }
            if (cts.IsCancellationRequested) return;
            _lastAnswer = answer;

            // Stops the pulse before the slower PDF and save steps, so the header stays steady.
            _answerHead.BeginAnimation(UIElement.OpacityProperty, null);
            _answerHead.Opacity = 1;
            // A null result here leaves the PDF button hidden.
            string? pdfPath = await Task.Run(() => MakeAnswerPdf(q, answer, _blocks,
                _free ? $"a free AI ({model})" : "Google Gemini"));
            _lastPdf = pdfPath;
            long newId = SaveGeminiAnswer(q, answer, _blocks, out string topic,
                freeModel: _free ? model : null, pdf: _lastPdf);
            string who = _free ? $"FREE AI · {model.ToUpperInvariant()}" : _who;
            // A positive id means the answer was saved, so the header names its topic, cut to 30
            // characters.
            _answerHead.Text = newId > 0
                ? $"✦  {who} · {sw.Elapsed.TotalSeconds:0.#} s · SAVED AS A BLOCK IN “{Trunc(topic, 30).ToUpperInvariant()}”"
                : $"✦  {who} · {sw.Elapsed.TotalSeconds:0.#} s";
            RenderMarkdownLite(_answerText, answer);
            _keyPanel.Visibility = Visibility.Collapsed;
            _changeKey.Visibility = _free ? Visibility.Collapsed : Visibility.Visible;
            _copyBtn.Visibility = _againBtn.Visibility = Visibility.Visible;
            _pdfBtn.Visibility = _lastPdf != null ? Visibility.Visible : Visibility.Collapsed;
            Log.Write($"{_logTag} asked about {_blocks.Count} block(s){(_free ? $" via {model}" : "")} in {sw.ElapsedMilliseconds} ms → {answer.Length} chars, saved as block {newId}");
        }
        catch (OperationCanceledException) { /* window closed or the question replaced — stay silent */ }
        catch (GeminiClient.GeminiException ge)
        {
            _answerBox.Visibility = Visibility.Collapsed;
            Say(ge.Message);
            // Only key errors reopen the key panel so a new key can be pasted.
            if (ge.Kind == "key") { _keyPanel.Visibility = Visibility.Visible; _keyBox.Focus(); }
            Log.Write($"[gemini] {ge.Kind}: {ge.Message}");
        }
        catch (Exception ex)
        {
            _answerBox.Visibility = Visibility.Collapsed; Say("Something went wrong talking to Gemini — " + ex.Message);
            Log.Write("[gemini] ask: " + ex);
        }
        finally
        {
            _busy = false;
            _askBtnText.Text = "✦  Ask";
            _askBtn.Opacity = 1;
            _answerHead.BeginAnimation(UIElement.OpacityProperty, null);
            _answerHead.Opacity = 1;
        }
    }
}
