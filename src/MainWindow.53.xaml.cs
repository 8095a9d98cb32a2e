/*
 * Builds the main window's AI key status and key prompt, drag-over feedback for chain cards, and
 * the creation of style and MCP catalog blocks whose thumbnails are drawn by the card renderers at
 * the end. Drag handling works in a fixed order: chain-tile portal highlight, then run highlight,
 * then the acceptance check in DropAccepted, then a pulsing adorner line that ShowDropIndicator
 * places and RemoveDropIndicator clears. _dropAdorner and _dropLayer are the state shared across
 * drag events. Style blocks keep a rendered PNG card, encrypted through ShotCrypto, plus a
 * metadata string of the form "tone\n@pace=value" that Ctx_EditStyle reads back with
 * ParseProducerMeta.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace Recall
{
    public partial class MainWindow
    {
        private static string CleanSegTitle(string t)
        {
            // Example: "🎬 Intro - video segment.mp4" becomes " Intro .mp4", then " Intro ", then
            // "Intro". The inner Trim('-') strips any dashes left at the ends once surrounding
            // spaces are gone. The replacements are case-sensitive.
            return t.Replace("🎬", "").Replace("- video segment", "").Replace(".mp4", "")
                    .Trim().Trim('-').Trim();
        }
        private async Task<string> AiStatusJson()
        {
            // The setting is read through the dispatcher so the store is accessed on the UI
            // thread, even when this runs from a background request.
            string key = Dispatcher.Invoke(() => _store.GetSetting("anthropicApiKey"));
            bool keySet = !string.IsNullOrWhiteSpace(key);
            // If the stored value is blank, the environment variable is the fallback. The key
            // handed to CheckAsync may therefore still be null or empty.
            if (!keySet) key = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
            // fromEnv is true only when no key is stored and the environment supplies one. When a
            // key is stored it wins, and fromEnv stays false.
            bool fromEnv = !keySet && !string.IsNullOrWhiteSpace(key);
            var (apiOk, detail) = await ScriptGen.CheckAsync(key);
            // Booleans are written as literal lowercase JSON tokens because bool.ToString would
            // give "True". Example:
            // {"ok":true,"keySet":false,"fromEnv":true,"apiOk":false,"detail":"..."}.
            return $"{{\"ok\":true,\"keySet\":{(keySet ? "true" : "false")},\"fromEnv\":{(fromEnv ? "true" : "false")}," +
                   $"\"apiOk\":{(apiOk ? "true" : "false")},\"detail\":{JsonStr(detail)}}}";
        }
        private static string JsonStr(string s)
        {
            // Backslashes are doubled first, so the backslashes added when escaping quotes are not
            // doubled again. Example: a"b\c becomes "a\"b\\c". LF becomes a space and CR is
            // dropped, which keeps the value on one line.
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", "") + "\"";
        }

        // ── 🔑 paste an Anthropic API key → producers write real scripts ──
        private async Task<string> ApiFactory(string route, string body)
        {
            // InvokeAsync returns an operation whose Task yields ApiImpl's own Task<string>.
            // Unwrap flattens that, so the await waits for ApiImpl to finish, not just for it to
            // be dispatched.
            return await Dispatcher.InvokeAsync(() => ApiImpl(route, body)).Task.Unwrap();
        }
        private void ApiKey_Click(object sender, RoutedEventArgs e)
        {
            var has = !string.IsNullOrWhiteSpace(_store.GetSetting("anthropicApiKey"));
            var dlg = new NameDialog(has
                ? "Anthropic API key is set — paste a new one, or type CLEAR to remove"
                : "Paste your Anthropic API key (console.anthropic.com → API keys)", "") { Owner = this };
            // Cancelling the dialog returns without touching the key or the status text.
            if (!dlg.ShowDialog().GetValueOrDefault()) return;
            var v = dlg.Value.Trim();
            // Blank input keeps the current key, so pressing OK on an empty box is harmless.
            if (v.Length == 0) { Status.Text = "API key unchanged."; return; }
            if (v.Equals("CLEAR", StringComparison.OrdinalIgnoreCase))
            {
                // CLEAR in any letter case stores an empty string. AiStatusJson treats that as
                // "not set" and falls back to the environment variable.
                _store.SetSetting("anthropicApiKey", "");
                Status.Text = "API key removed — producers fall back to draft scripts.";
                return;
            }
            _store.SetSetting("anthropicApiKey", v);
            Status.Text = "✓ API key saved (encrypted in your vault) — producers now get Claude-written scripts.";
        }

        // ============================================================
        // Drop indicators (animated glowing line).
        // ============================================================
        private void Chain_DragOver(object sender, DragEventArgs e)
        {
            // sender may be null or not a FrameworkElement. In that case vm is null and the method
            // can only end in one of the early-return branches.
            var border = sender as FrameworkElement;
            var vm = border?.DataContext as ChainVM;
            // Chain portal: highlight the chain tile under the cursor. This
            // check runs first and claims the drag for block drags.
            var portalTile = ChainHitUnder(e);
            // Only a positive long "blockId" counts here. Other payloads fall through to run
            // linking and the normal card logic.
            if (portalTile != null && e.Data.GetData("blockId") is long mBlock && mBlock > 0)
            {
                e.Effects = DragDropEffects.Move; e.Handled = true;
                RemoveDropIndicator();
                LightChainHit(portalTile);
                return;
            }
            // Run linking: highlight the run under the cursor.
            var runBlock = RunUnder(e);
            // Reached only when no chain tile is under the cursor. LightChainHit(null) clears any
            // portal highlight left from an earlier DragOver before the run is lit.
            if (runBlock != null && e.Data.GetData("blockId") is long lBlock && lBlock > 0)
            {
                e.Effects = DragDropEffects.Move; e.Handled = true;
                RemoveDropIndicator();
                LightChainHit(null);
                LightRun(runBlock.HomeChainId, runBlock.HomeChainTitle);
                return;
            }
            // From here on neither a portal nor a run is targeted, so both glow kinds are cleared
            // before normal card handling.
            ClearDropGlows();
            bool isFile = e.Data.GetDataPresent(DataFormats.FileDrop);
            // Widget / link drags arrive as text — they need to be accepted
            // on ANY card, else the URL/title payload has no drop target and
            // the cursor shows the "no" sign.
            bool isUrl = HasDraggedUrl(e.Data);
            bool isYtUrl = e.Data.GetDataPresent("ytUrl");
            // remix requires a card bound to a real chain (ChainId > 0) that accepts this payload.
            // Stage cards without a chain are handled just below.
            bool remix = vm != null && vm.ChainId > 0 && DropAccepted(vm, e.Data);
            // A stage card without a chain accepts the drop but shows no indicator.
            if (!remix && vm != null && vm.IsStage && vm.ChainId <= 0 && DropAccepted(vm, e.Data))
            {
                e.Effects = DragDropEffects.Move; e.Handled = true;
                RemoveDropIndicator();
                return;
            }
            // Every path sets Handled, so the event does not bubble to parent handlers that could
            // overwrite Effects.
            e.Effects = remix ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
            if (!remix || border == null) { RemoveDropIndicator(); return; }
            // File, URL and video-link drops are accepted (Move) but get no position line, since
            // they are not placed at a tile slot.
            if (isFile || isUrl || isYtUrl) { RemoveDropIndicator(); return; }
            // On the stage, a dragged chain tile only gets the indicator when
            // that chain tile is a list.
            if (vm!.IsStage && !vm.IsSearch && e.Data.GetData("blockId") is long stageBid
                && stageBid <= ChainHitIdBase)
            {
                if (!ChainTileIsList(ChainHitIdBase - stageBid)) { RemoveDropIndicator(); return; }
            }
            // Indicator = the TILE slot the drop will fill.
            var overTile = FindTile(e.OriginalSource as DependencyObject);
            double ix, iTop, iBot;
            if (overTile?.Tag is BlockVM)
            {
                var tp = overTile.TransformToVisual(border).Transform(new Point(0, 0));
                // The line snaps to the tile edge nearest the cursor. Example: a tile at x=100
                // with width 80 and the cursor 50 px into it gives 50 > 40, so ix = 180, its right
                // edge.
                ix = (e.GetPosition(overTile).X > overTile.ActualWidth / 2) ? tp.X + overTile.ActualWidth : tp.X;
                iTop = tp.Y; iBot = tp.Y + overTile.ActualHeight;
            }
            else
            {
                var p0 = e.GetPosition(border); ix = p0.X;
                // With no tile under the cursor, a 130 px line starts 60 px above the pointer but
                // no higher than y=40. Example: pointer y=70 gives iTop=40 and iBot=170.
                iTop = Math.Max(40, p0.Y - 60); iBot = iTop + 130;
            }
            ShowDropIndicator(border, ix, iTop, iBot);
        }

        private bool DropAccepted(ChainVM vm, IDataObject d)
        {
            // otherPortal is true only for a portal payload from a different chain than the target
            // card. A portal dropped onto its own chain card is refused.
            bool otherPortal = d.GetDataPresent("portalChainId") && d.GetData("portalChainId") is long pc
                && pc != vm?.ChainId;
            bool isFile = d.GetDataPresent(DataFormats.FileDrop);
            bool isUrl = HasDraggedUrl(d);
            bool isYtUrl = d.GetDataPresent("ytUrl");
            // A card with a chain accepts blocks, foreign portals, files, URLs and video links.
            if (vm != null && vm.ChainId > 0)
                return d.GetDataPresent("blockId") || otherPortal || isFile || isUrl || isYtUrl;
            // A stage card without a chain accepts the same kinds plus a portal from any chain. It
            // refuses when vm is null.
            return vm != null && vm.IsStage && (d.GetDataPresent("blockId") || isYtUrl || isFile || isUrl
                || d.GetDataPresent("portalChainId"));
        }
        /// <summary>
        /// Checks the clipboard formats browsers use for dragged links. Plain text alone does not
        /// count as a URL here.
        /// </summary>
        private static bool HasDraggedUrl(IDataObject d) =>
            d.GetDataPresent("UniformResourceLocatorW") || d.GetDataPresent("UniformResourceLocator")
            || d.GetDataPresent("text/x-moz-url");

        private void Chain_DragLeave(object sender, DragEventArgs e)
        {
            var border = sender as FrameworkElement;
            if (border != null)
            {
                // DragLeave also fires when the pointer moves onto a child of the card. Cleanup
                // happens only once the position is actually outside the card's bounds.
                var pos = e.GetPosition(border);   // rect check, not the pointer device
                if (pos.X < 0 || pos.Y < 0 || pos.X > border.ActualWidth || pos.Y > border.ActualHeight)
                {
                    RemoveDropIndicator();
                    ClearDropGlows();
                }
            }
        }

        private void ShowDropIndicator(FrameworkElement border, double x, double top, double bottom)
        {
            var layer = System.Windows.Documents.AdornerLayer.GetAdornerLayer(border);
            // Without an adorner layer (for example, no AdornerDecorator above the card), no
            // indicator is shown and the previous one, if any, stays in place.
            if (layer == null) return;
            // The adorner is rebuilt only when the target card changes. While the pointer stays
            // over one card, later calls only move the existing line, so the pulse animation is
            // not restarted.
            if (_dropAdorner == null || _dropAdorner.AdornedElement != border)
            {
                RemoveDropIndicator();
                _dropAdorner = new DropIndicatorAdorner(border);
                // The layer is remembered so removal goes to the same layer the adorner was added
                // to.
                _dropLayer = layer;
                layer.Add(_dropAdorner);
                // pulse the line so it reads as "drop here"
                _dropAdorner.BeginAnimation(OpacityProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0.55, 1.0, TimeSpan.FromMilliseconds(500))
                    { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
            }
            _dropAdorner.X = x; _dropAdorner.Top = top; _dropAdorner.Bottom = bottom;
            // The new coordinates reach the screen only after InvalidateVisual forces a redraw.
            _dropAdorner.InvalidateVisual();
        }

        private void RemoveDropIndicator()
        {
            if (_dropAdorner != null && _dropLayer != null)
                _dropLayer.Remove(_dropAdorner);
            // Clearing both fields makes repeated calls harmless. It also makes the next
            // ShowDropIndicator build a fresh adorner.
            _dropAdorner = null; _dropLayer = null;
        }

        // 🎨 styles — creative direction a producer picks up and mirrors
        private void AddStyle_Click(object sender, RoutedEventArgs e)
        {
            long cid = ActiveDropChainId();
            // New styles go to the chain currently targeted for drops, or else to a chain titled
            // "🎨 Styles", which is created if missing.
            if (cid <= 0) cid = _store.GetOrCreateChainByTitle("🎨 Styles");
            var dlg = new NameDialog("Name this style", "") { Owner = this };
            if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.Value)) return;
            var tone = new NameDialog($"Tone for \"{dlg.Value}\" (funny? serious? sarcastic? …)", "") { Owner = this };
            if (tone.ShowDialog() != true || string.IsNullOrWhiteSpace(tone.Value)) return;
            var paceD = new NameDialog("Pace — fast, medium, slow, or cinematic", "medium") { Owner = this };
            // Unlike the name and tone prompts, pace accepts empty text. Only cancelling aborts,
            // and any cancel leaves no block behind.
            if (paceD.ShowDialog() != true) return;
            AddStyleBlock(cid, dlg.Value.Trim(), tone.Value.Trim(), paceD.Value.Trim());
            Reload(false);
            Status.Text = $"🎨 Style \"{dlg.Value.Trim()}\" added — drag it in front of a producer.";
        }
        private void Ctx_EditStyle(object sender, RoutedEventArgs e)
        {
            var vm = CtxVm(sender);
            if (vm == null || !vm.IsStyle) return;
            // Style metadata shares the producer format, so the stored tone comes back as topic
            // and pace falls back to "medium" when absent.
            var old = ParseProducerMeta(_store.GetMeta(vm.Source.Id));
            var tone = new NameDialog($"Tone for \"{vm.Source.Title}\"", old.topic) { Owner = this };
            if (tone.ShowDialog() != true || string.IsNullOrWhiteSpace(tone.Value)) return;
            var paceD = new NameDialog("Pace — fast, medium, slow, or cinematic", old.pace ?? "medium") { Owner = this };
            if (paceD.ShowDialog() != true) return;
            // The new tone and pace replace the whole metadata string in the same "tone\n@pace="
            // layout that AddStyleBlock writes.
            _store.SetMeta(vm.Source.Id, tone.Value.Trim() + "\n@pace=" + paceD.Value.Trim());
            Status.Text = $"🎨 Updated style \"{vm.Source.Title}\".";
        }
        private void AddStyleBlock(long chainId, string name, string tone, string pace)
        {
            try
            {
                var png = LabelCard(name, "🎨 " + pace, System.Drawing.Color.FromArgb(36, 27, 51),
                                    System.Drawing.Color.FromArgb(201, 169, 245), "🎨");
                // A random GUID file name under ShotsDir keeps each card image separate, even for
                // styles with the same name.
                string shot = System.IO.Path.Combine(_store.ShotsDir, $"{Guid.NewGuid():N}.png");
                ShotCrypto.EncryptToFile(png, shot);
                // Proc "__style__" marks the block as a style. OcrText carries name, tone and pace
                // as its indexed text.
                var b = _store.AddBlock(new Block
                {
                    Title = name, AppName = "Image", Proc = "__style__", ExePath = null,
                    WindowTitle = "🎨 style — drag in front of a producer", Target = null,
                    ScreenshotPath = shot, OcrText = $"style {name} {tone} {pace}",
                    Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow
                }, chainId);
                // the tone travels in the block's metadata, the pace inline
                _store.SetMeta(b.Id, (tone ?? "") + "\n@pace=" + VideoKit.ParsePace(pace).ToString().ToLowerInvariant());
            }
            catch (Exception ex) { Log.Write("AddStyleBlock failed: " + ex.Message); }
        }

        private void BuildMcpLibrary_Click(object sender, RoutedEventArgs e)
        {
            long cid = _store.GetOrCreateChainByTitle("🔌 MCP Services");
            // Existing services are matched by title among "__mcp__" blocks only, so rerunning
            // adds just the catalog entries still missing.
            var existing = new HashSet<string>(_store.GetBlocks(cid)
                .Where(b => b.Proc == "__mcp__").Select(b => b.Title));
            int added = 0;
            foreach (var (name, role) in McpCatalog)
            {
                if (existing.Contains(name)) continue;
                try
                {
                    string folder = System.IO.Path.Combine(_store.FilesDir, Guid.NewGuid().ToString("N"));
                    // Each service becomes a document holding its name and role, saved in its own
                    // fresh folder under FilesDir. Its path is stored as the block's Target.
                    string path = DocFlow.Save(DocFlow.FromPlainText(name + "\n\n" + role), folder);
                    _store.AddBlock(new Block
                    {
                        Title = name, AppName = "PDF", Proc = "__mcp__", ExePath = null,
                        WindowTitle = role, Target = path, ScreenshotPath = null,
                        OcrText = "mcp service " + name + " " + role,
                        Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow
                    }, cid);
                    added++;
                }
                catch (Exception ex) { Log.Write("MCP catalog block failed for " + name + ": " + ex.Message); }
            }
            Reload(false);
            Activate(new ChainHist(cid));
            // The status message depends only on added, so a run where every entry failed also
            // reports the catalog as already built.
            Status.Text = added > 0 ? $"🔌 MCP Services catalog ready — {added} services described." : "🔌 MCP Services catalog is already built.";
        }

        // Renders a square PNG card: emoji, name and caption
        private static byte[] LabelCard(string name, string caption,
                                        System.Drawing.Color bg, System.Drawing.Color accent,
                                        string emojiChar = "🛠\uFE0F")
        {
            // The drawing rectangles assume a 600-pixel-wide canvas: emoji band at y 120–300, name
            // at 330–470 wrapped within a 20 px margin, caption at 500–550.
            using var bmp = new System.Drawing.Bitmap(LibEmbedBudget, LibEmbedBudget);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.Clear(bg);
                var center = new System.Drawing.StringFormat
                {
                    Alignment = System.Drawing.StringAlignment.Center,
                    LineAlignment = System.Drawing.StringAlignment.Center
                };
                using (var emoji = new System.Drawing.Font("Segoe UI Emoji", 82f))
                using (var brush = new System.Drawing.SolidBrush(accent))
                    g.DrawString(emojiChar, emoji, brush, new System.Drawing.RectangleF(0, 120, 600, 180), center);
                using (var f = new System.Drawing.Font("Segoe UI", 40f, System.Drawing.FontStyle.Bold))
                using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.White))
                    g.DrawString(name, f, brush, new System.Drawing.RectangleF(20, 330, 560, 140),
                                 new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center });
                using (var f = new System.Drawing.Font("Segoe UI", 24f))
                using (var brush = new System.Drawing.SolidBrush(accent))
                    g.DrawString(caption, f, brush, new System.Drawing.RectangleF(0, 500, 600, 50),
                                 new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center });
            }
            // The bitmap is encoded before the using declaration disposes it at method exit.
            var ms = new System.IO.MemoryStream(); bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png); return ms.ToArray();
        }

        private static byte[] ModelCard(AiResearch.ModelInfo m)
        {
            // m.Hex must be a string ColorConverter understands, such as "#RRGGBB" or a named
            // color. Otherwise the conversion throws.
            var c = (System.Drawing.Color)new System.Drawing.ColorConverter().ConvertFromString(m.Hex)!;
            using var bmp = new System.Drawing.Bitmap(LibEmbedBudget, LibEmbedBudget);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.Clear(System.Drawing.Color.FromArgb(27, 31, 39));
                using (var brush = new System.Drawing.SolidBrush(c))
                    g.FillEllipse(brush, 200, 110, 200, 200);
                var center = new System.Drawing.StringFormat
                {
                    Alignment = System.Drawing.StringAlignment.Center,
                    LineAlignment = System.Drawing.StringAlignment.Center
                };
                using (var emoji = new System.Drawing.Font("Segoe UI Emoji", 74f))
                using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.White))
                    g.DrawString(m.Emoji, emoji, brush, new System.Drawing.RectangleF(200, 110, 200, 200), center);
                using (var f = new System.Drawing.Font("Segoe UI", 46f, System.Drawing.FontStyle.Bold))
                using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.White))
                    g.DrawString(m.Label, f, brush, new System.Drawing.RectangleF(0, 350, 600, 90),
                                 new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center });
                using (var f = new System.Drawing.Font("Segoe UI", 24f))
                using (var brush = new System.Drawing.SolidBrush(c))
                    g.DrawString("🔎 research model", f, brush, new System.Drawing.RectangleF(0, 448, 600, 50),
                                 new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center });
            }
            var ms = new System.IO.MemoryStream(); bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png); return ms.ToArray();
        }

        // 🎙️ voice card — cool blue for most voices, soft violet for female ones
        private static byte[] VoiceCard(string voiceId)
        {
            string friendly = KokoroTts.FriendlyName(voiceId);
            // FriendlyName is split on '·': the part before it is the display name and the part
            // after it is the caption. Example: "Ava · Warm" gives name "Ava" and caption "Warm".
            // Without a '·', the caption is empty and only "🗣 " is drawn.
            string name = friendly.Split('·')[0].Trim();
            string dish = friendly.Contains('·') ? friendly.Split('·')[1].Trim() : "";
            System.Drawing.Color bg, accent;
            // Ids shorter than two characters get a neutral grey card. Otherwise the second
            // character picks the palette: 'f' selects violet and anything else blue.
            if (voiceId.Length < 2)
            {
                bg = System.Drawing.Color.FromArgb(32, 32, 40);
                accent = System.Drawing.Color.White;
            }
            else if (voiceId[1] != 'f')
            {
                bg = System.Drawing.Color.FromArgb(18, 42, 58);
                accent = System.Drawing.Color.FromArgb(143, 201, 240);
            }
            else
            {
                bg = System.Drawing.Color.FromArgb(43, 37, 64);
                accent = System.Drawing.Color.FromArgb(201, 169, 245);
            }
            using var bmp = new System.Drawing.Bitmap(LibEmbedBudget, LibEmbedBudget);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.Clear(bg);
                using (var b = new System.Drawing.SolidBrush(accent))
                    g.FillEllipse(b, 210, 120, 180, 180);            // orb behind the initial
                using (var f = new System.Drawing.Font("Segoe UI", 82f, System.Drawing.FontStyle.Bold))
                using (var b = new System.Drawing.SolidBrush(bg))
                {
                    var ctr = new System.Drawing.StringFormat
                    {
                        Alignment = System.Drawing.StringAlignment.Center,
                        LineAlignment = System.Drawing.StringAlignment.Center
                    };
                    // The initial is drawn in the background colour over the accent disc. An empty
                    // name shows "?".
                    g.DrawString(name.Length > 0 ? name[0].ToString() : "?", f, b,
                                 new System.Drawing.RectangleF(210, 120, 180, 180), ctr);
                }
                var c = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center };
                using (var f = new System.Drawing.Font("Segoe UI", 44f, System.Drawing.FontStyle.Bold))
                using (var b = new System.Drawing.SolidBrush(System.Drawing.Color.White))
                    g.DrawString(name, f, b, new System.Drawing.RectangleF(0, 340, 600, 80), c);
                using (var f = new System.Drawing.Font("Segoe UI", 26f))
                using (var b = new System.Drawing.SolidBrush(accent))
                    g.DrawString("🗣 " + dish, f, b, new System.Drawing.RectangleF(0, 430, 600, 60), c);
            }
            var ms = new System.IO.MemoryStream(); bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png); return ms.ToArray();
        }
    }
}
