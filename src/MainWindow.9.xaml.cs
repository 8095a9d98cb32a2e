using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;

namespace Recall
{
    public partial class MainWindow : Window
    {
        // Dev hooks typed into the recall box: dev:engageshot [sent] and dev:alertshot render those cards into PNGs
        // in the data folder, dev:agentundo [id | test] undoes agent batches, and dev:bringreply <file> runs a saved
        // answer through AgentAdd. Anything else returns false.
        private bool TryEngageDoor(string question)
        {
            var cmd = question.Trim();
            // Matching is by prefix, so "dev:engageshot sent" and "dev:agentundo 12" take their
            // arguments from the rest of the text.
            if (!cmd.StartsWith("dev:engageshot", StringComparison.OrdinalIgnoreCase)
                && !cmd.StartsWith("dev:alertshot", StringComparison.OrdinalIgnoreCase)
                && !cmd.StartsWith("dev:bringreply", StringComparison.OrdinalIgnoreCase)
                && !cmd.StartsWith("dev:agentundo", StringComparison.OrdinalIgnoreCase)) return false;
            // Clear the box without the change starting a recall, or the command word and any open recall
            // panel are left behind.
            _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
            try
            {
                if (cmd.StartsWith("dev:engageshot", StringComparison.OrdinalIgnoreCase))
                    Log.Write("[dev] engageshot → " + EngageShot(cmd.EndsWith("sent", StringComparison.OrdinalIgnoreCase)));
                else if (cmd.StartsWith("dev:alertshot", StringComparison.OrdinalIgnoreCase))
                    Log.Write("[dev] alertshot → " + AlertShot());
                else if (cmd.Equals("dev:agentundo test", StringComparison.OrdinalIgnoreCase))
                {
                    // Undo every live batch on a 🧪 chain, newest first, then sweep what they left behind.
                    var undone = LoadAgentBatches().Where(b => !b.Undone && b.Chain.StartsWith("🧪"))
                               .Reverse().ToList();
                    foreach (var b in undone) UndoAgentBatch(b.Id);
                    // The undos only queue their blocks for trash. Committing now, then stopping
                    // the timer and hiding the bar, makes the purge below see the trashed state,
                    // and nothing is left to commit later.
                    CommitPendingTrash(); _trashTimer?.Stop(); UndoBar.Visibility = Visibility.Collapsed;   // skip the file-vanish animation.
                    var agentTest = LoadAgentBatches().Where(b => b.Chain.StartsWith("🧪")).ToList();
                    // A leftover is a block SameBlock matches for its batch. For a batch with no
                    // stamps, it is also any created block that is not trashed and still sits in
                    // that batch's chain, where the chain exists and has a 🧪 title. Distinct is
                    // needed because several batches can list the same id.
                    var leftoverIds = agentTest.SelectMany(b => b.Created.Where(i => SameBlock(b, i) || (b.Stamps.Count == 0 && !_store.IsTrashed(i)
                        && (_store.GetChain(b.ChainId)?.Title.StartsWith("🧪") ?? false) && _store.IsInChain(b.ChainId, i)))).Distinct().ToList();
                    // Only delete blocks whose chains are all 🧪 ones: a block that also sits in another chain is a
                    // real entry.
                    var titled = _store.ChainTitlesForBlocks(leftoverIds);
                    // A block with no chain titles at all counts as dead too, since nothing else
                    // holds it.
                    var dead = leftoverIds.Where(i => !titled.TryGetValue(i, out var ts) || ts.All(x => x.StartsWith("🧪"))).ToList();
                    // SoftDelete then PurgeTrash removes the blocks for good rather than leaving
                    // them in the trash.
                    if (dead.Count > 0) { _store.PurgeTrash(_store.SoftDelete(dead)); Log.Write($"[delete] {dead.Count} 🧪 check block(s) deleted for good: [{string.Join(",", dead)}]"); }
                    var removedChains = new List<string>();
                    // The 🧪 chains these batches used are deleted once they are empty.
                    foreach (var cid in agentTest.Select(b => b.ChainId).Distinct()) {
                        var c = _store.GetChain(cid);
                        // Only empty 🧪 chains are deleted, so a test chain that still holds a kept
                        // block survives.
                        if (c != null && c.Title.StartsWith("🧪") && _store.GetBlocks(cid).Count == 0)
                        { _store.DeleteChain(cid); removedChains.Add(c.Title); }
                    }
                    // Also drop the deleted chains from the in-memory history. Match by the chain record being gone,
                    // not title.
                    SaveAgentBatches(LoadAgentBatches().Where(b => !b.Chain.StartsWith("🧪")).ToList());
                    // This runs after the chain deletes. Any history entry whose chain no longer
                    // exists is dropped, whether or not it was a 🧪 one.
                    _history.RemoveAll(h => h is ChainHist ch && _store.GetChain(ch.Id) == null);
                    BuildTopicBar(); Reload(false); RefreshAlert();
                    Log.Write($"[dev] agentundo test → {undone.Count} batch(es) undone, {dead.Count} leftover block(s) deleted; chains deleted: {string.Join(", ", removedChains)}");
                }
                else if (cmd.StartsWith("dev:agentundo", StringComparison.OrdinalIgnoreCase)) {
                    // Undo a specific agent batch by id — or, with no id, the newest live one.
                    var want = cmd["dev:agentundo".Length..].Trim();
                    // With an id, an already undone batch is treated as not found. With no id,
                    // LastOrDefault picks the newest live batch.
                    var target = want.Length > 0 ? LoadAgentBatches().FirstOrDefault(b => b.Id == want && !b.Undone)
                                                 : LoadAgentBatches().LastOrDefault(b => !b.Undone);
                    if (target is null) Log.Write("[dev] agentundo → nothing to undo");
                    else { UndoAgentBatch(target.Id); Log.Write($"[dev] agentundo → {target.Id} ({target.Who} on \"{target.Chain}\")"); }
                }
                else Log.Write("[dev] bringreply → " + BringReplyDev(cmd["dev:bringreply".Length..].Trim()));
            }
            catch (Exception ex) { Log.Write("[dev] " + cmd + ": " + ex.Message); }
            // Returns true even when the command threw, so a malformed dev command never falls
            // through to an ordinary recall.
            return true;
        }
        // The one place that writes a dev PNG — always into the store's data folder.
        private string SavePng(FrameworkElement el, string name, int w, int h)
        {
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(el);
            var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(rtb));
            // File.Create overwrites an earlier shot with the same name.
            var path = Path.Combine(_store.DataDir, name);
            using var fs = File.Create(path); enc.Save(fs);
            return $"{path} ({w}×{h})";
        }
        // Renders the engage card off the newest saved blocks into a PNG, sent or not.
        private string EngageShot(bool sent)
        {
            var kept = _store.BlocksAfter(Math.Max(0, _store.MaxBlockId() - 40)).Where(b => !Block.IsMachinery(b.Proc)).TakeLast(3).ToList();
            ShowEngageCard(kept, sent);
            try
            {
                var c = _engageCard!;
                // Clearing the animation with null is needed before setting Opacity, since a
                // running or held fade-in would override the local value.
                c.BeginAnimation(OpacityProperty, null); c.Opacity = 1;   // snap visible for the grab
                var until = DateTime.Now.AddMilliseconds(500);
                // Pumps the dispatcher at Background priority for about 500 ms, so layout and
                // render passes queued by ShowEngageCard run before the grab. Without it the PNG
                // can come out blank or half laid out. This blocks the UI thread, which is only
                // acceptable for a dev command.
                while (DateTime.Now < until) { Dispatcher.Invoke(() => { }, DispatcherPriority.Background); Thread.Sleep(30); }
                c.UpdateLayout();
                // The bitmap is the size of RootGrid, not the card, so the card is captured where
                // it sits in the window. Ceiling keeps a fractional width such as 812.4 from
                // cutting off the last column (813).
                return SavePng(c, sent ? "engageshot-sent.png" : "engageshot.png",
                               (int)Math.Ceiling(RootGrid.ActualWidth), (int)Math.Ceiling(RootGrid.ActualHeight));
            }
            finally { CloseEngageCard(true); }
        }
        // The alert card with two fake ledger entries and two agent batches — one live, one already undone — next
        // to an empty card, under a row of alert buttons.
        private string AlertShot()
        {
            var recs = new List<OutsideLedger.Entry>
            {
                new(DateTime.UtcNow.AddSeconds(-8), "Claude", "searched your vault for “2026 taxes” — what it found went with the answer", true, 3),
                new(DateTime.UtcNow.AddMinutes(-14), "Google Gemini", "4,210 characters of words and 2 pictures", true, 1)
            };
            var batches = new List<AgentBatch>
            {
                new() { Id = "x", Who = "Claude", Chain = "My 2026 taxes · Claude", Utc = DateTime.UtcNow.AddSeconds(-5), Created = new() { 1L, 2L, 3L }, Existing = new() { 4L, 5L } },
                new() { Id = "y", Who = "ChatGPT", Chain = "Trip to Lisbon · ChatGPT", Utc = DateTime.UtcNow.AddHours(-3), Created = new() { 6L, 7L }, Undone = true }
            };
            var door = new StackPanel { Orientation = Orientation.Horizontal, Background = Ui.Brush("#0D0D0D") };
            door.Children.Add(new Border { Padding = new Thickness(HandoffMargin, 8, 4, 8), Child = BuildAlertButton(false, false, 0) });
            door.Children.Add(new Border { Padding = new Thickness(4, 8, 4, 8), Child = BuildAlertButton(false, false, 3) });
            door.Children.Add(new Border { Padding = new Thickness(4, 8, HandoffMargin, 8), Child = BuildAlertButton(false, true, 0) });
            var holder = new StackPanel { Orientation = Orientation.Horizontal };
            holder.Children.Add(BuildAlertCard(recs, batches, true));
            holder.Children.Add(BuildAlertCard(new List<OutsideLedger.Entry>(), new List<AgentBatch>(), false));

            var host = new StackPanel { Background = Ui.Brush("#F1EFE8") };
            host.Children.Add(door); host.Children.Add(holder);
            // The host is never added to a visual tree, so it must be measured with infinite space
            // and arranged at its desired size by hand. Otherwise ActualWidth and ActualHeight
            // stay 0 and RenderTargetBitmap gets a zero size.
            host.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            host.Arrange(new Rect(host.DesiredSize)); host.UpdateLayout();
            // The whole composition — buttons + cards — so the reference image shows what the user sees.
            return SavePng(host, "alertshot.png", (int)Math.Ceiling(host.ActualWidth), (int)Math.Ceiling(host.ActualHeight));
        }
        // Parses a saved answer and adds it to the 🧪 Engage test chain (creating it if needed) through AgentAdd,
        // without a chat window.
        private string BringReplyDev(string file)
        {
            if (!File.Exists(file)) return "usage: dev:bringreply <path of a saved answer>";
            var (notes, links, ids) = ParseReply(File.ReadAllText(file), "Dev: saved answer");
            // Reuses the test chain by exact title, so repeated runs add to one chain rather than
            // making new ones.
            long sid = _store.FindChainByTitle("🧪 Engage test · Dev") ?? _store.CreateChain("🧪 Engage test · Dev", ChainKind.Topic).Id;
            var skipped = new List<string>();
            var res = AgentAdd(sid, "Dev check", ids, Array.Empty<string>(), links, notes, skipped, false);
            return $"parsed {notes.Count} note(s) [{string.Join(" | ", notes.Select(n => n.Item1))}], {links.Count} link(s), {ids.Count} id(s) → {res.Created.Count} made, {res.Existing.Count} linked, batch {res.BatchId}; skipped: {string.Join(" · ", skipped)}";
        }
        /// <summary>What kind of thing a block's target is: capture, web, portal, network, odd, photo, pdf,
        /// video, office, audio, folder/none or other file.</summary>
        private static string FaceKind(string target)
        {
            if (string.IsNullOrWhiteSpace(target)) return "capture";
            // Any target beginning "http" counts as web, including https.
            if (target.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return "web";
            if (target.StartsWith("chain:", StringComparison.Ordinal)) return "portal";
            // UNC paths are classed before the extension test, so a photo on a share counts as
            // "network".
            if (target.StartsWith(@"\\")) return "network";
            string ext;
            // Path.GetExtension can throw on a target with invalid path characters, and such
            // targets are reported as "odd".
            try { ext = Path.GetExtension(target).ToLowerInvariant(); }
            catch { return "odd"; }
            return ext switch
            {
                ".jpg" or ".jpeg" or ".png" or ".webp" or ".bmp" or ".gif" or ".tif" or ".tiff" or ".jfif" or ".heic" => "photo",
                ".pdf" => "pdf",
                ".mp4" or ".m4v" or ".mov" or ".webm" or ".avi" or ".mkv" or ".wmv" => "video",
                ".doc" or ".docx" or ".dotx" or ".xls" or ".xlsx" or ".xltx" or ".ppt" or ".pptx" or ".potx" or ".csv" or ".tsv" or ".rtf" => "office",
                ".mp3" or ".m4a" or ".flac" or ".wav" or ".ogg" or ".aac" or ".wma" or ".opus" => "audio",
                "" => "folder/none",
                _ => "other file"
            };
        }
        private async Task<string> PictureAuditAsync()
        {
            try { return await PictureAuditCoreAsync(); }
            catch (Exception ex)
            {
                Log.Write("[picaudit] failed: " + ex.Message);
                return "Picture audit failed: " + ex.Message;
            }
        }
        /// <summary>The picture file to show for a block: its screenshot if it is on disk, else its target when
        /// that is a readable photo and not a shot blob.</summary>
        internal static string FacePathOf(Block? b)
        {
            if (b is null) return null;
            // A named screenshot is the capture on disk, full stop — never the record, however much
            // its text names a file.
            if (!string.IsNullOrEmpty(b.ScreenshotPath) && SafeExists(b.ScreenshotPath)) return b.ScreenshotPath;
            // Shot blob paths are excluded, so a block whose target is a stored shot blob gets no
            // picture from its target.
            if (!string.IsNullOrWhiteSpace(b.Target) && ReadablePhoto(b.Target) && !ScanIndex.IsShotBlobPath(b.Target) && SafeExists(b.Target)) return b.Target;
            return null;
        }
        private static bool ReadablePhoto(string path)
        {
            // This list is narrower than the photo kind in FaceKind. Tiff and heic count as photos
            // there but are not shown here.
            try { return Path.GetExtension(path).ToLowerInvariant() is ".jpg" or ".png" or ".gif" or ".bmp" or ".jpeg" or ".jfif" or ".webp"; }
            catch { return false; }
        }
        /// <summary>The picture for a block's file: ThumbGen's thumbnail, or for a video it can't draw, VideoKit's
        /// poster frame, decoded 640 px wide on a thread-pool thread and written encrypted into dir.</summary>
        internal static async Task<string> DrawFileAsync(string target, string dir)
        {
            var thumb = await Recall.ThumbGen.GenerateAsync(target, dir, 640);
            // Falls back to a poster frame only for videos that ThumbGen returned null for, and
            // only when VideoKit is available. Any other null is returned as is.
            if (thumb != null || FaceKind(target) != "video" || !VideoKit.Available) return thumb;
            try
            {
                var png = await Task.Run(() => VideoKit.PosterFrame(target));
                if (png is null) return null;
                var bytes = await Task.Run(() =>
                {
                    var src = new BitmapImage();
                    // OnLoad reads the whole file into memory before EndInit returns, so the temp
                    // PNG is no longer open when it is deleted below. Freeze allows the bitmap to
                    // cross threads.
                    src.BeginInit(); src.UriSource = new Uri(png); src.DecodePixelWidth = 640; src.CacheOption = BitmapCacheOption.OnLoad; src.EndInit();
                    src.Freeze();
                    var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(src));
                    using var ms = new MemoryStream(); enc.Save(ms); return ms.ToArray();
                });
                // Deleting the temp frame is best effort. A failure is ignored so the thumbnail is
                // still written.
                try { File.Delete(png); } catch { }
                Directory.CreateDirectory(dir);
                var outPath = Path.Combine(dir, $"thumb_{Guid.NewGuid():N}.png");
                ShotCrypto.EncryptToFile(bytes, outPath);
                return outPath;
            }
            catch (Exception ex) { Log.Write("[picfill] video frame: " + ex.Message); return null; }
        }

        /// <summary>Points blocks whose file moved at the file's new place. Returns how many were repaired.</summary>
        private async Task<int> RefindMovedFilesAsync()
        {
            try
            {
                var (lost, moved) = await FindMovedFilesAsync();
                if (lost == 0) return 0;
                // A moved file may already have its own block; never end up with two pointing at one file.
                var already = moved.Count == 0 ? new HashSet<string>() : _store.TargetsWithBlocks(moved.Select(m => m.NewPath));
                int repaired = 0, shared = 0;
                foreach (var (id, oldPath, newPath) in moved)
                {
                    if (already.Contains(newPath)) { shared++; Log.Write($"[refind] block {id}: its file moved to {newPath}, which already has its own block — left as it is"); continue; }
                    var b = _store.GetBlocksByIds(new List<long> { id }).FirstOrDefault();
                    // This re-reads the block and skips it if its target changed since the scan,
                    // so a newer edit is not overwritten.
                    if (b is null || !string.Equals(b.Target, oldPath, StringComparison.Ordinal)) continue;
                    Log.Write($"[refind] block {id} \"{b.Title}\" file moved: {oldPath} → {newPath}");
                    _store.UpdateTarget(id, newPath);
                    already.Add(newPath);
                    repaired++;
                }
                Log.Write($"[refind] {lost} block(s) point at a file that's gone (drive plugged in) · " +
                          $"{repaired} found it again" +
                          (shared > 0 ? $" · {shared} moved file(s) already have a block of their own" : "") +
                          ((lost - moved.Count) > 0 ? $" · {lost - moved.Count} not found (deleted, renamed, or not under a scanned folder)" : ""));
                return repaired;
            }
            catch (Exception ex) { Log.Write("[refind] " + ex.Message); return 0; }
        }

        /// <summary>Blocks whose file's drive is plugged in now and the file isn't where the block says,
        /// with the place it is now: the one scanned file with the same folder and file name.</summary>
        private async Task<(int Lost, List<(long Id, string OldPath, string NewPath)> Moved)> FindMovedFilesAsync()
        {
            var faces = await OffUi(s => s.AllFaces());
            var lost = await Task.Run(() => faces.Where(r =>
            {
                // Only file kinds can move, so captures, links, portals, network paths and
                // extensionless targets are never looked up.
                var kind = FaceKind(r.Item4); if (kind is "capture" or "web" or "portal" or "network" or "odd" or "folder/none") return false;
                // A lost file is one whose drive root exists now but the file itself does not.
                // Files on unplugged drives are not counted as lost.
                try { return Path.IsPathRooted(r.Item4) && Path.GetPathRoot(r.Item4) is { } drive && Directory.Exists(drive) && !File.Exists(r.Item4); }
                catch { return false; }
            }).ToList());
            if (lost.Count == 0) return (0, new());
            // Candidates are grouped by file name case-insensitively, matching how Windows
            // compares names.
            var byName = (await OffUi(s => s.ScanFilesNamed(lost.Select(r => Path.GetFileName(r.Item4))))).GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            var moved = await Task.Run(() =>
            {
                var moved = new List<(long, string, string)>();
                foreach (var r in lost)
                {
                    var name = Path.GetFileName(r.Item4);
                    if (!byName.TryGetValue(name, out var cands)) continue;
                    var dir = Path.GetDirectoryName(r.Item4) ?? "";
                    var dirName = Path.GetFileName(dir);
                    // A match is only sought when the old folder itself is gone. If the folder
                    // still exists, the file counts as deleted or renamed and is not searched for.
                    if (!string.IsNullOrEmpty(dirName) && !Directory.Exists(dir))
                    {
                        // The remembered folder is gone: look for the one scanned file under a folder of the same name.
                        var tail = "\\" + dirName + "\\" + name;
                        var found = cands.Where(c => c.Path.EndsWith(tail, StringComparison.OrdinalIgnoreCase) && !c.Path.Equals(r.Item4, StringComparison.OrdinalIgnoreCase)).ToList();
                        // Two or more candidates are ambiguous and are left alone, so a block is
                        // never re-linked to a guess.
                        if (found.Count == 1 && SafeExists(found[0].Path)) moved.Add((r.Item1, r.Item4, found[0].Path));
                    }
                }
                return moved;
            });
            return (lost.Count, moved);
        }
    }
}
