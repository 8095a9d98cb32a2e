/*
 * Moves the reminder window off-screen, shoots the virtual desktop, and lets the user pick a
 * region with RegionCaptureWindow. The crop is saved as a shot file, shown as a preview and run
 * through OCR, and any text is appended to the note box. The finally block restores the window's
 * position, topmost state, hit-testing and focus on every path, including cancel and errors.
 */
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Recall;

public partial class MainWindow
{
    // A reminder's "capture a box" step: the reminder window steps aside, the user drags a
    // box over the whole desktop, and the picture plus its OCR text land in the note.
    sealed partial class ReminderCapture
    {
        public async Task CaptureBoxAsync()
        {
            // The position and topmost state are recorded first so the finally block can put the
            // window back.
            bool wasTopmost = win.Topmost;
            double left = win.Left, top = win.Top;
            win.IsHitTestVisible = false;
            // Parking the window far off-screen keeps it out of the screenshot; turning off
            // hit-testing keeps it from taking clicks meanwhile.
            win.Left = -60000;
            win.Top = -60000;
            // The short wait gives the window time to leave the screen before the shot is taken.
            await Task.Delay(160);
            System.Drawing.Bitmap full = null;
            try
            {
                var bounds = Interop.VirtualBounds();
                full = await owner.ShotWithoutPanelAsync(bounds, "the reminder's box");
                var picker = new RegionCaptureWindow(full, bounds);
                // A cancelled picker returns here; the finally block still restores the window and
                // disposes the shot.
                if (picker.ShowDialog() != true) return;
                var rect = picker.SelectedPixelRect;
                // Boxes 4 pixels or less in either direction are treated as stray clicks, e.g. a
                // 3×200 drag.
                if (rect.Width <= 4 || rect.Height <= 4) return;
                // The flag is set only once a real box exists, matching the new cancel tooltip.
                boxCaptured = true;
                try { cancelBtn.ToolTip = "Closes — but your captured box is kept as a no-time reminder note"; } catch { }
                byte[] png;
                using (var crop = new System.Drawing.Bitmap(rect.Width, rect.Height))
                {
                    using (var g = System.Drawing.Graphics.FromImage(crop))
                        g.DrawImage(full, new System.Drawing.Rectangle(0, 0, rect.Width, rect.Height), rect, System.Drawing.GraphicsUnit.Pixel);
                    using var ms = new MemoryStream();
                    crop.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    png = ms.ToArray();
                }
                try { owner._reminderShotPath = Interop.SaveBitmapRegion(full, rect, owner._store.ShotsDir); }
                catch (Exception ex) { Log.Write("reminder shot save: " + ex.Message); }
                try
                {
                    var preview = new BitmapImage();
                    using (var ms = new MemoryStream(png))
                    {
                        preview.BeginInit();
                        // OnLoad decodes the stream during EndInit, so the MemoryStream can be
                        // disposed right after.
                        preview.CacheOption = BitmapCacheOption.OnLoad;
                        preview.StreamSource = ms;
                        preview.EndInit();
                    }
                    // Freezing makes the image read-only before it is assigned as the preview
                    // source.
                    preview.Freeze();
                    shotPreview.Source = preview;
                    shotFrame.Visibility = Visibility.Visible;
                }
                catch { }
                var (ocr, _) = await OcrService.ReadBytesAsync(png, 0);
                string text = (ocr ?? "").Trim();
                if (text.Length > 0)
                {
                    string existing = box.Text;
                    // A newline is added only when the note has text that does not already end in
                    // one: "buy milk" plus "Total 12" gives "buy milk\nTotal 12\n".
                    string sep = existing.Length > 0 && !existing.EndsWith("\n") ? "\n" : "";
                    box.Text = existing + sep + text + "\n";
                    // The caret and scroll go to the end so the user continues typing after the
                    // captured text.
                    box.CaretIndex = box.Text.Length;
                    box.ScrollToEnd();
                    hint.Text = "✓ Captured — the picture and its text are both kept. Add anything else, then set the time.";
                    hint.Foreground = Ui.Brush("#86E0A6");
                    Log.Write($"[reminder-capture] box → image + {text.Length} chars");
                }
                else
                {
                    hint.Text = "📸 Picture kept — no readable text in it. Add a note, or capture another box.";
                    hint.Foreground = Ui.Brush("#FFD27A");
                    Log.Write("[reminder-capture] box → image, no text");
                }
            }
            catch (Exception ex) { Log.Write("reminder capture box: " + ex.Message); }
            finally
            {
                // The full shot is disposed on every path, because the crop and the saved region
                // have already been made from it.
                full?.Dispose();
                win.Topmost = wasTopmost;
                win.Left = left;
                win.Top = top;
                win.IsHitTestVisible = true;
                // Reactivating the window and focusing the box returns typing to the note.
                win.Activate();
                box.Focus();
                Keyboard.Focus(box);
            }
        }
    }
}
