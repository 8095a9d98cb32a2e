/*
 * Parses, edits and saves a block's keywords, which are stored in its OCR text after a 🏷 mark, and
 * runs the switch and answer card for the free AI search. SplitTags splits the stored text into
 * flow text and tags. ShowKeywordCard builds a popup of removable chips and an input box, and
 * every edit goes through SaveTags, which rewrites the OCR, stores it and rebuilds the block's
 * vector. The fields _kwVm, _kwAnchor, _kwInside, _kwBox and _kwLeaveTimer are shared between the
 * tag, the card and a 450 ms delayed close, so moving between tag and card does not close the
 * popup. The AI part keeps a persisted on/off setting, a 1200 ms arm timer, and AskPanel content
 * that KiloStandDown and DevKilo put back.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Recall
{
    /// <summary>
    /// The keyword tags under each result card. Click one for a keyword card — it lists the block's
    /// keywords as chips, each with ✕, and a text box that adds more (then re-embeds the block).
    /// Also the switch for the free AI search and the card its answers show on.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>A block's keywords live in its OCR, after the 🏷 mark:
        /// "the log is 20 000 lines 🏷pos error" → ("the log is 20 000 lines", [pos, error]).</summary>
        static (string flow, List<string> tags) SplitTags(string ocr)
        {
            // A null OCR becomes empty, so a null input yields ("", empty list) instead of
            // throwing.
            ocr ??= "";
            // Only the first mark splits the text. Any later marks fall inside the tag part and
            // are turned into spaces on the next steps.
            int i = ocr.IndexOf("🏷", System.StringComparison.Ordinal);
            // With no mark, the whole text is trimmed at both ends. With a mark, only trailing
            // space is cut from the flow part.
            if (i < 0) return (ocr.Trim(), new List<string>());
            var flow = ocr.Substring(0, i).TrimEnd();
            // Example: "log 🏷pos, Error;pos" gives the tag part "🏷pos, Error;pos". That becomes "
            // pos, Error;pos", splits to [pos, Error, pos], and Distinct ignoring case leaves
            // [pos, Error], keeping the first spelling.
            var tags = ocr.Substring(i).Replace("🏷", " ")
                .Split(new[] { ' ', ',', ';', '\n', '\r', '\t' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim()).Where(t => t.Length > 0).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
            return (flow, tags);
        }

        /// <summary>Back on the tag of the open keyword card: keep the card open.</summary>
        private void KeyTag_Enter(object sender, MouseEventArgs e)
        {
            // Each tag carries its BlockVM in Tag. Any other sender is ignored.
            if ((sender as FrameworkElement)?.Tag is not BlockVM vm) return;
            // A pending close is cancelled only when the pointer comes back to the tag of the
            // block whose card is open. Entering some other block's tag leaves the countdown
            // running.
            if (ReferenceEquals(_kwVm, vm) && KeywordPopup.IsOpen) _kwLeaveTimer?.Stop();
        }

        private void KeyTag_Click(object sender, RoutedEventArgs e)
        {
            // The event is marked handled before anything else, so the click never bubbles to the
            // result card behind the tag, even when Tag holds no BlockVM.
            e.Handled = true;
            if ((sender as FrameworkElement)?.Tag is not BlockVM vm) return;
            ShowKeywordCard(vm, (FrameworkElement)sender);
            // Focusing the box keeps the card open, because KwLeave_Tick skips closing while the
            // box has keyboard focus.
            _kwBox?.Focus();
        }

        /// <summary>
        /// Leaving a tag only starts the grace period. The card stays open until KwLeave_Tick
        /// decides.
        /// </summary>
        private void KeyTag_Leave(object sender, MouseEventArgs e) => ScheduleKeywordClose();

        void ScheduleKeywordClose()
        {
            // The timer is created once and reused for every card.
            _kwLeaveTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
            // Stopping first makes each call restart the full 450 ms wait. Removing the handler
            // before adding it keeps exactly one Tick subscription, however often this runs.
            _kwLeaveTimer.Stop();
            _kwLeaveTimer.Tick -= KwLeave_Tick; _kwLeaveTimer.Tick += KwLeave_Tick;
            _kwLeaveTimer.Start();
        }

        void KwLeave_Tick(object s, System.EventArgs e)
        {
            _kwLeaveTimer?.Stop();
            // Closing is skipped while the pointer is over the card or the box holds focus, so a
            // user who is typing is never interrupted.
            if (_kwInside || (_kwBox != null && _kwBox.IsKeyboardFocused)) return;     // typing in the card
            if (_kwAnchor != null && _kwAnchor.IsMouseOver) return;                     // back on the tag
            KeywordPopup.IsOpen = false;
        }

        void ShowKeywordCard(BlockVM vm, FrameworkElement anchor)
        {
            try
            {
                // The pointer is not over the new card yet, so _kwInside starts false even if the
                // previous card set it.
                _kwVm = vm; _kwAnchor = anchor; _kwInside = false;
                // This local list is captured by Render, the chip removers and the box handler.
                // While the card is open, it is the only copy they edit and pass to SaveTags. The
                // stored OCR is read again only when a card is reopened.
                var (_clean, tags) = SplitTags(vm.Source.OcrText);

                var panel = new StackPanel { Margin = new Thickness(12, 10, 12, 10), MinWidth = 220, MaxWidth = 340 };
                panel.Children.Add(new TextBlock
                {
                    Text = "🔑  Add keywords to this block", FontSize = 11.5, FontWeight = FontWeights.Bold,
                    Foreground = Ui.Brush("#233043"), Margin = new Thickness(0, 0, 0, 6),
                });
                _kwChips = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
                panel.Children.Add(_kwChips);
                var hint = new TextBlock
                {
                    FontSize = 10.5, Foreground = Ui.Brush("#7E8CA0"), Margin = new Thickness(0, 0, 0, 6),
                    TextWrapping = TextWrapping.Wrap,
                };
                panel.Children.Add(hint);

                // Render throws away all chips and rebuilds them from tags, so the chips always
                // show the list exactly.
                void Render()
                {
                    _kwChips.Children.Clear();
                    foreach (var t in tags)
                        _kwChips.Children.Add(Chip(t, () => { tags.Remove(t); SaveTags(vm, tags); Render(); }));
                    hint.Text = tags.Count == 0
                        ? "None yet — type below and add more. They match by MEANING (semantic), like everything here."
                        : "These match by MEANING — not by matching the letters. ✕ removes one.";
                }
                Render();

                _kwBox = new TextBox
                {
                    FontSize = 12.5, Padding = new Thickness(8, 4, 8, 4),
                    BorderBrush = Ui.Brush("#B9CCE8"), Background = Ui.Brush("#FEFBF3"),
                    ToolTip = "Enter or comma adds the word · Esc closes",
                };
                // If the box loses focus with text still in it, no close is scheduled, so an
                // unfinished word is not lost.
                _kwBox.LostKeyboardFocus += (s, _) =>
                {
                    if (s is TextBox tb && !string.IsNullOrWhiteSpace(tb.Text)) return;     // half-typed word survives
                    _kwInside = false;
                    ScheduleKeywordClose();
                };
                _kwBox.KeyDown += (_, ke) =>
                {
                    if (ke.Key == Key.Escape) { KeywordPopup.IsOpen = false; ke.Handled = true; return; }
                    // Enter and the comma key both commit what is in the box. The box is cleared
                    // even when none of its words is accepted.
                    if (ke.Key == Key.Enter || ke.Key == Key.OemComma)
                    {
                        var raw = _kwBox.Text;
                        _kwBox.Clear();
                        var added = new List<string>();
                        // Example: "db, x  Cache" with existing [cache] adds only "db". "x" is
                        // shorter than two characters, and "Cache" matches "cache" when case is
                        // ignored.
                        foreach (var w in raw.Split(new[] { ' ', ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries))
                        {
                            var t = w.Trim();
                            if (t.Length >= 2 && !tags.Contains(t, System.StringComparer.OrdinalIgnoreCase)) { tags.Add(t); added.Add(t); }
                        }
                        // Nothing is saved or redrawn unless at least one new word was accepted.
                        // ke.Handled is set only in that case.
                        if (added.Count > 0) { SaveTags(vm, tags); Render(); ke.Handled = true; }
                    }
                };
                panel.Children.Add(_kwBox);

                var card = new Border
                {
                    Background = Ui.Brush("#FFFFFF"), BorderBrush = Ui.Brush("#B9CCE8"),
                    BorderThickness = new Thickness(1.2), CornerRadius = new CornerRadius(10),
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    { BlurRadius = 14, ShadowDepth = 2, Opacity = 0.22 },
                    Child = panel,
                };
                // Entering the card cancels any countdown that was started when the pointer left
                // the tag.
                card.MouseEnter += (_, _) => { _kwInside = true; _kwLeaveTimer?.Stop(); };
                // Leaving the card schedules a close only when the box lacks focus. Otherwise the
                // box's LostKeyboardFocus handler schedules it later.
                card.MouseLeave += (_, _) => { _kwInside = false; if (_kwBox == null || !_kwBox.IsKeyboardFocused) ScheduleKeywordClose(); };

                // The popup is anchored below the clicked tag, with the offsets nudging it right
                // and up. Setting Child replaces any earlier card.
                KeywordPopup.PlacementTarget = anchor;
                KeywordPopup.Placement = PlacementMode.Bottom;
                KeywordPopup.HorizontalOffset = 6; KeywordPopup.VerticalOffset = -8;
                KeywordPopup.Child = card;
                KeywordPopup.IsOpen = true;
            }
            catch (System.Exception ex) { Log.Write("keyword card: " + ex.Message); }
        }

        /// <summary>A keyword with an ✕ to remove it.</summary>
        private static Border Chip(string text, System.Action remove)
        {
            // A chip is a horizontal row: the keyword, then a ✕ that turns red on hover.
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            row.Children.Add(new TextBlock
            {
                Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush("#233043"), VerticalAlignment = VerticalAlignment.Center,
            });
            var x = new TextBlock
            {
                Text = "✕", FontSize = 10, FontWeight = FontWeights.Bold,
                Foreground = Ui.Brush("#8A8F9B"),
                Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand, ToolTip = "Remove this keyword",
            };
            x.MouseEnter += (_, _) => x.Foreground = Ui.Brush("#C0453F");
            x.MouseLeave += (_, _) => x.Foreground = Ui.Brush("#8A8F9B");
            // Marking the event handled stops the click on ✕ from reaching what lies under the
            // chip. The removal itself is whatever the caller passed in.
            x.MouseLeftButtonUp += (_, e) => { e.Handled = true; remove(); };
            row.Children.Add(x);
            return new Border
            {
                CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 3, 6, 3),
                Margin = new Thickness(0, 0, 5, 5), Background = Ui.Brush("#EAF1FB"),
                BorderBrush = Ui.Brush("#B9CCE8"), BorderThickness = new Thickness(1), Child = row,
            };
        }

        /// <summary>Writes the card's keywords into the block's OCR and rebuilds that block's vector
        /// from its title and keywords.</summary>
        void SaveTags(BlockVM vm, List<string> tags)
        {
            try
            {
                // The flow text is read again from the current OCR. The card's list then replaces
                // every existing tag as a whole, rather than being merged with them.
                var (clean, _) = SplitTags(vm.Source.OcrText);
                // The clean text and the space-joined tags are handed to Store.ComposeOcr. Its
                // result is what both the store and the in-memory block receive.
                var ocr = Store.ComposeOcr(clean, string.Join(" ", tags));
                // The store is written before the in-memory copy. If UpdateOcr throws, OcrText
                // stays as it was and the outer catch logs the failure.
                _store.UpdateOcr(vm.Source.Id, ocr);
                vm.Source.OcrText = ocr;
                // With no tags left, no new vector is built, and whatever vector is stored stays
                // as it was.
                if (tags.Count > 0)
                {
                    // The embed step has its own catch, so an embedding failure still lets the
                    // status text and the log line go through.
                    try
                    {
                        if (_embed.Available)
                        {
                            // Only the title and keywords are embedded, not the flow text.
                            // Example: the title "Server log" with [pos, error] embeds "Server log
                            // pos error".
                            var vec = _embed.Embed(vm.Source.Title + "  " + string.Join(" ", tags));
                            // A null vector leaves the stored embedding unchanged.
                            if (vec != null) _store.SetEmbedding(vm.Source.Id, vec);
                        }
                    }
                    catch (System.Exception ex) { Log.Write("keyword embed: " + ex.Message); }
                }
                // The verb agrees with the count: one tag gives "\"pos\" now finds …", and two
                // give "\"pos, error\" now find …".
                Status.Text = tags.Count == 0
                    ? "🔑 No keywords on \"" + Trunc(vm.Source.Title, 40) + "\" now."
                    : $"🔑 \"{string.Join(", ", tags)}\" now find{(tags.Count == 1 ? "s" : "")} \"{Trunc(vm.Source.Title, 40)}\".";
                Log.Write($"[keywords] block {vm.Source.Id}: {string.Join(",", tags)}");
            }
            catch (System.Exception ex) { Log.Write("keyword save: " + ex.Message); }
        }

        /// <summary>AI search is OFF by default. Only this switch turns it on.</summary>
        bool KiloOn { get => _kiloSwitch ??= _store.GetSetting("aiSearch") == "1";
                      // The getter reads the setting once and caches it in _kiloSwitch. The setter
                      // updates the cache first and swallows storage errors, so the switch still
                      // flips for this session if saving fails.
                      set { _kiloSwitch = value; try { _store.SetSetting("aiSearch", value ? "1" : "0"); } catch { } } }

        void WireKiloSearch()
        {
            // Only the chip is hidden. The stored switch state is left as it is.
            KiloChip.Visibility = Visibility.Collapsed;      // the + AI chip is hidden
        }

        void KiloChip_Click(object sender, RoutedEventArgs e)
        {
            // The toggle goes through KiloOn, so the new state is cached and persisted before the
            // chip and the message are updated.
            KiloOn = !KiloOn;
            Log.Write("[kilo] switch " + (KiloOn ? "ON" : "off"));
            UpdateKiloChip();
            ShowUpperInstructions(
                KiloOn ? "✦ A free AI now answers your searches — " : "✦ The free AI is out of your search — ",
                KiloOn ? "only the words you type leave this PC (Kilo · no account). Enter still asks your own memory, privately." : "nothing you type leaves this PC.",
                false);
            // Turning the AI on arms a delayed ask. Turning it off cancels any request in flight,
            // and it hides the panel and gives the header back only if an AI answer was showing.
            if (KiloOn) ArmKilo();
            else
            {
                _kiloCts?.Cancel();
                if (_kiloShownFor != null) { AskPanel.Visibility = Visibility.Collapsed; KiloStandDown(); }
            }
        }

        void UpdateKiloChip()
        {
            try
            {
                KiloChip.Content = KiloOn ? "✦ AI on" : "✦ + AI";
                KiloChip.Background = KiloOn ? KiloBrush : Brushes.Transparent;
                KiloChip.BorderBrush = KiloOn ? KiloBrush : MakeFrozen(Color.FromRgb(214, 218, 226));
                KiloChip.Foreground = KiloOn ? Brushes.White : MakeFrozen(Color.FromRgb(138, 147, 163));
            }
            catch { }
        }

        void ArmKilo()
        {
            // Each call restarts the 1200 ms wait, so a burst of calls reaches KiloDelay_Tick only
            // once, after the last one.
            _kiloDelay ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
            _kiloDelay.Stop();
            _kiloDelay.Tick -= KiloDelay_Tick;
            _kiloDelay.Tick += KiloDelay_Tick;
            _kiloDelay.Start();
        }

        void ShowKiloThinking(string q)
        {
            // A non-null _kiloShownFor marks the panel as holding AI content for this query.
            // KiloChip_Click and KiloStandDown check it before restoring the panel.
            _kiloShownFor = q;
            AskHeader.Text = "✦ AI ANSWER — free · no account";
            AskHeader.Foreground = KiloBrush;
            AskModelTag.Text = "Kilo · only your typed words were sent";
            AskPanel.Visibility = Visibility.Visible;
            AskAnswer.Visibility = Visibility.Collapsed;
            // Clearing the cites drops whatever the panel showed before, including an earlier keep
            // button.
            AskCites.Children.Clear();
            AskThinking.Text = "asking a free AI about “" + Trunc(q, 40) + "”… only the words you typed leave this PC";
            AskThinking.Visibility = Visibility.Visible;
        }

        void ShowKiloAnswer(string q, string answer, string model, double seconds)
        {
            // The thinking layout is reused to set the header and clear the cites, then the
            // thinking text is swapped for the answer.
            ShowKiloThinking(q);
            AskThinking.Visibility = Visibility.Collapsed;
            AskAnswer.Text = answer;
            AskAnswer.Visibility = Visibility.Visible;
            // Any prefix up to the first slash is cut off and ":free" is removed. Example:
            // "a/b:free" with 2.6 s shows "b · free via Kilo · 3s". A time of 0 leaves the seconds
            // out.
            var shortModel = model.Contains('/') ? model[(model.IndexOf('/') + 1)..] : model;
            AskModelTag.Text = shortModel.Replace(":free", "") + " · free via Kilo" + (seconds > 0 ? $" · {seconds:0}s" : "");

            var keep = new Button
            {
                Content = "＋ Keep this answer",
                Cursor = Cursors.Hand, Focusable = false, Padding = new Thickness(0), Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                ToolTip = "File it on your Working History as a card — searchable by its own words, yours to keep or delete",
                Template = KiloPillTemplate(),
            };
            keep.Click += (_, _) =>
            {
                // The card is saved with the query marked by ✦ and a local timestamp. The button
                // then disables itself, so one answer is kept at most once per button.
                SaveAnswerToTrail("✦ " + q, answer, $"from a free AI — {shortModel} via Kilo, no account · {DateTime.Now:MMM d, h:mm tt}");
                keep.IsEnabled = false; keep.Content = "✓ Kept on your Working History";
                Log.Write("[kilo] \"" + q + "\" kept on the Working History");
            };
            AskCites.Children.Add(keep);
        }

        /// <summary>Takes the AI's answer off the card and gives the card back to your own memory.</summary>
        void KiloStandDown()
        {
            // Any request in flight is cancelled even when no AI answer is on show. Only the
            // header reset depends on _kiloShownFor.
            _kiloCts?.Cancel();
            if (_kiloShownFor == null) return;
            _kiloShownFor = null;
            // Only the header and the marker are reset here. The panel's visibility is left to the
            // caller.
            AskHeader.Text = AskHeaderMine;
            AskHeader.Foreground = KiloBrush;
        }

        /// <summary>
        /// Dev hook: asks Kilo about exactly these words, shows the answer on the card, and saves the card
        /// as kiloshot.png in the data folder. The card is then put back as it was.
        /// </summary>
        private async void DevKilo(string words)
        {
            // Queries shorter than two characters are only logged.
            if (words.Length < 2) { Log.Write("[dev] kilo: which words?"); return; }
            var w = Stopwatch.StartNew();
            // No cancellation is possible here. The call is awaited on the UI context, so the
            // panel work that follows runs on the dispatcher thread.
            var (answer, model, why) = await KiloGateway.AskAsync(words, System.Threading.CancellationToken.None);
            Log.Write(answer == null
                ? $"[dev] kilo \"{words}\" — no answer in {w.ElapsedMilliseconds} ms: {why}"
                : $"[dev] kilo \"{words}\" → {model} in {w.ElapsedMilliseconds} ms: {answer.Replace('\n', ' ')}");
            // A missing answer ends the hook after logging the reason, and the panel is never
            // touched.
            if (answer == null) return;

            // snapshot → compose → save → RESTORE, so the live window is never left in a page it can't be used from
            var before = (AskPanel.Visibility, AskHeader.Text, AskModelTag.Text, AskAnswer.Text,
                          AskAnswer.Visibility, AskThinking.Visibility, _kiloShownFor);
            // The current cites are copied into a list before ShowKiloAnswer clears them, so they
            // can be put back afterwards.
            var keptMine = AskCites.Children.Cast<UIElement>().ToList();

            try
            {
                ShowKiloAnswer(words, answer, model, w.Elapsed.TotalSeconds);
                // UpdateLayout forces measure and arrange, so ActualWidth and ActualHeight
                // describe the answer card before it is rendered.
                AskPanel.UpdateLayout();
                // Sizes are rounded up, so a 301.4-wide panel renders 302 pixels wide. A zero
                // size, for example from a panel that is not laid out, skips the image.
                int pw = (int)Math.Ceiling(AskPanel.ActualWidth), ph = (int)Math.Ceiling(AskPanel.ActualHeight);

                if (pw > 0 && ph > 0)
                {
                    // At 96 DPI, one pixel equals one device-independent unit, so the bitmap
                    // matches the panel's on-screen size.
                    var bmp = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
                    bmp.Render(AskPanel);
                    var png = new PngBitmapEncoder();
                    png.Frames.Add(BitmapFrame.Create(bmp));
                    // The same file name is used each time, so every run overwrites the previous
                    // image.
                    var path = Path.Combine(_store.DataDir, "kiloshot.png");
                    using (var fs = System.IO.File.Create(path))
                        png.Save(fs);
                    Log.Write($"[dev] kilo card → {path} ({pw}×{ph})");
                }
            }
            finally
            {
                // This runs even if rendering or saving throws. The keep button is dropped and the
                // earlier cites come back, and the tuple puts the snapshotted visibilities, texts
                // and _kiloShownFor back.
                AskCites.Children.Clear();
                foreach (var child in keptMine) AskCites.Children.Add(child);

                (AskPanel.Visibility, AskHeader.Text, AskModelTag.Text, AskAnswer.Text,
                    AskAnswer.Visibility, AskThinking.Visibility, _kiloShownFor) = before;
            }
        }
    }
}
