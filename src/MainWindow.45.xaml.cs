/*
 * Turns incoming captures into stored blocks: pages, links, selections, screenshots and files from
 * the browser extension, the bookmarklet, the phone and scout, plus links added or dragged in by
 * hand. IngestCapture is the hub. It picks a chain, builds one block per capture type through the
 * shared _store, and then reloads or switches the view, plays a sound and either routes the new
 * blocks or shows a landing beacon. Link blocks get a preview image later: FetchLinkPreviewAsync
 * downloads the page, ExtractMetaImage finds its og:image or twitter:image, and the encrypted
 * image becomes the block's screenshot. The drag helpers accept a drop as a link only when it
 * yields one absolute http(s) URL.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Net.Http;
using Microsoft.Web.WebView2.Core;
using Velopack;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Recall
{
    public partial class MainWindow : Window
    {
        // ==========================================
        // BROWSER CAPTURE (from the Chrome extension)
        // ==========================================
        private string IngestCapture(CapturePayload c)
        {
            // C's own deny-list — catches pastes/phone/scout captures the extension can't see.
            if (Privacy.OffLimitsUrl(c.Url) || Privacy.OffLimitsTitle(c.Title))
                return "{\"ok\":true}"; // pretend-saved, so nothing learns it's blocked

            // Record which block appears next — this marks where the captures landed (→ routing spot).
            long preBlock = _store.MaxBlockId();
            // Local helper shared by the screenshot, link and selection/pagetext branches. It adds
            // a note only for phone captures that named a chain, so the block shows where the
            // phone filed it.
            void NotePhoneChain(Block blk)
            {
                // Both conditions are needed: a phone capture with no chain name lands in the
                // active drop chain, and it gets no note.
                if (c.Src == "phone" && !string.IsNullOrWhiteSpace(c.Chain))
                    _store.AppendNote(blk.Id, "[⛓ captured into “" + c.Chain.Trim() + "” from your phone]");
            }

            // ANY bookmarklet capture proves the BOOKMARK works.
            if (c.Via == "bookmarklet" && _store.GetSetting("grabBookmarklet") != "1")
            {
                // Set once: later bookmarklet captures see "1" and skip this write and the log
                // line.
                _store.SetSetting("grabBookmarklet", "1");
                Log.Write("[grab] bookmark confirmed working — PAGE now points at it");
            }

            // A named chain is looked up by its trimmed title and created if missing. With no
            // name, the capture goes to the chain that is active for drops. This id is used by
            // every branch and by the landing logic below.
            long chainId = string.IsNullOrWhiteSpace(c.Chain) ? ActiveDropChainId() : _store.GetOrCreateChainByTitle(c.Chain.Trim());
            string title = string.IsNullOrWhiteSpace(c.Title) ? "Web capture" : c.Title.Trim();
            // Titles are capped at 80 characters, so a 120-character page title keeps only its
            // first 80.
            if (title.Length > 80) title = title.Substring(0, 80);

            // Each case adds at most one block. The "sentmail" case returns at once and skips the
            // sound, reload and routing that follow the switch.
            switch (c.Type)
            {
                case "screenshot":
                    var png = DecodeDataUrlPng(c.Png);
                    // The never-again check hashes the decoded bytes only when the store holds any
                    // such hashes. A match returns the same ok reply as the privacy block, without
                    // saving anything.
                    if (png != null && _store.AnyNeverAgain && _store.IsNeverAgainHash(Store.BytesSha256(png)))
                    {
                        Log.Write($"[never-again] phone picture \"{c.Title}\" skipped — deleted for good");
                        return "{\"ok\":true}";
                    }
                    // Undecodable or missing image data adds no block, and control still reaches
                    // the sound and landing code after the switch.
                    if (png != null)
                    {
                        // The "N" format gives a 32-hex-digit name with no hyphens, so each shot
                        // gets its own file in ShotsDir.
                        string spath = Path.Combine(_store.ShotsDir, $"{Guid.NewGuid():N}.png");
                        ShotCrypto.EncryptToFile(png, spath);
                        var b = new Block
                        {
                            Title = title,
                            AppName = "Image",
                            Proc = c.Src == "phone" ? "phone" : (c.Src == "scout" ? "scout" : ""),
                            ExePath = null,

                            WindowTitle = string.IsNullOrWhiteSpace(c.Text) ? c.Url ?? "" : c.Text,
                            Target = null,
                            ScreenshotPath = spath,
                            OcrText = $"{title} {c.Text} {c.Url}".Trim(), // also OCR'd in the background below
                            Hwnd = IntPtr.Zero,
                            CreatedUtc = DateTime.UtcNow
                        };
                        // The block is stored first, so it has a place in the chain before the
                        // phone note and the background OCR refer to it.
                        _store.AddBlock(b, chainId);
                        NotePhoneChain(b);
                        // OcrText starts out as title, text and URL, so the block can be searched
                        // right away. IndexOcrInBackground adds the recognised words later.
                        IndexOcrInBackground(b);
                    }
                    break;

                case "link":
                    // A link with no URL adds nothing, but the capture still goes through the
                    // sound and landing steps.
                    if (string.IsNullOrWhiteSpace(c.Url)) break;
                    var linkBlock = new Block
                    {
                        Title = title,
                        AppName = "Link",
                        Proc = c.Src == "scout" ? "scout" : "chrome",
                        ExePath = ChromePath(),
                        WindowTitle = c.Url,
                        Target = c.Url,
                        ScreenshotPath = null,
                        OcrText = title + " " + c.Url,
                        Hwnd = IntPtr.Zero,
                        CreatedUtc = DateTime.UtcNow
                    };
                    _store.AddBlock(linkBlock, chainId);
                    NotePhoneChain(linkBlock);
                    // Started without waiting: the capture returns right away, and the preview
                    // image is attached later if one is found.
                    _ = FetchLinkPreviewAsync(linkBlock, chainId, c.Url);
                    break;

                case "selection":
                case "pagetext":
                    // Sent HTML is converted to a flow document with the page URL. With no HTML,
                    // the plain text is used, and null text becomes an empty document.
                    var doc = string.IsNullOrWhiteSpace(c.Html)
                        ? DocFlow.FromPlainText(c.Text ?? "")
                        : HtmlFlow.ToFlowDocument(c.Html, c.Url);
                    string pfolder = Path.Combine(_store.FilesDir, Guid.NewGuid().ToString("N"));
                    // Each saved document gets its own GUID folder. The returned path is both the
                    // window title and the target, so the block opens that file.
                    string ppath = DocFlow.Save(doc, pfolder);
                    string htmlText = DocFlow.PlainText(doc);
                    var pdfBlock = _store.AddBlock(new Block
                    {
                        Title = title,
                        AppName = "PDF",
                        Proc = c.Src == "phone" ? "phone" : "",
                        ExePath = null,
                        WindowTitle = ppath,
                        Target = ppath,
                        ScreenshotPath = null,
                        OcrText = $"{title} {htmlText} {c.Url}",
                        Hwnd = IntPtr.Zero,
                        CreatedUtc = DateTime.UtcNow
                    }, chainId);
                    // AddBlock's return value is used here, unlike the other branches, which keep
                    // their own Block instance.
                    NotePhoneChain(pdfBlock);
                    // A YouTube capture is ALSO a song: the URL goes into the Music library.
                    if (YouTubeAudio.LooksLikeYouTube(c.Url))
                        AddYouTubeSongAsync(c.Url!);
                    break;

                case "webgrab":
                    // Styled snapshot from the Chrome extension (PAGE / fullPage); the block opens
                    // the .html where it lives.
                    if (string.IsNullOrWhiteSpace(c.Html)) break;
                    // A fresh GUID folder per grab keeps the fixed file name grab.html from
                    // colliding between captures.
                    string wfolder = Path.Combine(_store.FilesDir, Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(wfolder);
                    string wpath = Path.Combine(wfolder, "grab.html");
                    // Written as UTF-8 without a byte-order mark.
                    File.WriteAllText(wpath, c.Html, new UTF8Encoding(false));

                    // The screen photo. A missing one surfaces as null + ShotError in the log
                    // (one lost search hit beats a whole lost capture).
                    string? wShot = null;
                    // The photo is optional here. A missing or undecodable one leaves wShot null
                    // and the block is still saved.
                    var png2 = DecodeDataUrlPng(c.Png);
                    if (png2 != null)
                    {
                        wShot = Path.Combine(_store.ShotsDir, $"{Guid.NewGuid():N}.png");
                        ShotCrypto.EncryptToFile(png2, wShot);
                    }

                    var web = new Block
                    {
                        Title = title,
                        AppName = "Web grab",
                        Proc = c.Src == "scout" ? "scout" : "",
                        ExePath = null,
                        WindowTitle = c.Url ?? "",
                        Target = wpath,
                        ScreenshotPath = wShot,
                        // TEXT is the facts (title, page text, url) — the grabbed .html's own
                        // jumble of CSS/media-filenames must NOT ride along here. (The .html file is
                        // still saved above and stays what the block opens.)
                        OcrText = $"{title} {c.Text} {c.Url}".Trim(),
                        Hwnd = IntPtr.Zero,
                        CreatedUtc = DateTime.UtcNow
                    };
                    _store.AddBlock(web, chainId);
                    // Background OCR runs only when a photo exists, because without one the block
                    // has no image to read.
                    if (wShot != null) IndexOcrInBackground(web); // real words still go through Windows OCR
                    // The size is the HTML's character count divided by 1024 and rounded down, so
                    // 3000 characters logs as 2 KB. The log names ShotError, or "none sent", when
                    // no photo arrived.
                    Log.Write($"[webgrab] {c.Html!.Length / 1024} KB of styled HTML" +
                              (wShot != null ? " + a photo" : " — NO photo (" + (c.ShotError ?? "none sent") + ")") +
                              $" ← {c.Url}");
                    // EnsureHandle creates the window's native handle if it doesn't exist yet, so
                    // MakeAsync always gets a valid handle. The call isn't awaited.
                    WebGrabPdf.MakeAsync(wpath, new WindowInteropHelper(this).EnsureHandle());
                    break;

                case "file":
                    // Accepts plain base64 or a data URL. Anything that doesn't decode is dropped
                    // without adding a block.
                    var data = DecodeBase64(c.Data);
                    if (data == null) break;
                    string fname = string.IsNullOrWhiteSpace(c.Name) ? "file" : c.Name;
                    // Virtual files go through the same import as other files, so they become normal blocks.
                    ImportVirtualFiles(new[] { (fname, data) }, chainId);
                    break;

                case "sentmail":
                    return IngestSentMail(c);

                default:
                    // Unknown types add nothing but still fall through to the sound and landing
                    // steps.
                    Log.Write("Unknown capture type: " + c.Type);
                    break;
            }

            // Scout captures get the bare chain title back.
            if (c.Src == "scout") return _store.GetChain(chainId)?.Title ?? "";

            // Scout captures have already returned above, so only non-scout captures play the
            // sound.
            CaptureSound.Play(); // a grab just landed

            // If a chain was named, its trimmed name is shown. Otherwise the target chain's
            // display name is used, or the active chain's name when that chain has no title.
            string landed = string.IsNullOrWhiteSpace(c.Chain) ? _store.GetChain(chainId)?.Title is { Length: > 0 } tt ? ChainDisplayName(tt) : _activeChainName() : c.Chain.Trim();
            // Phone captures never switch the view; they just reload. Desktop captures into a
            // chain other than the active drop chain switch to that chain. After that, routing
            // from the cursor runs only for desktop captures of the listed types with no chain
            // named and no element watch armed, and preBlock tells the router which blocks are
            // new. Otherwise, every type except sentmail gets a landing beacon.
            if (c.Src != "phone" && chainId > 0 && chainId != ActiveDropChainId())
                ActivateChainById(chainId);
            else
                Reload();
            // Cut with no chain named and no route-watch armed: route the new blocks from the cursor's spot.
            if (c.Src != "phone" && string.IsNullOrWhiteSpace(c.Chain) && _llElementWatch == null &&
                c.Type is "screenshot" or "link" or "selection" or "pagetext" or "file" or "webgrab")
                _ = RouteCapturedBlocksAsync(preBlock, false, RouteSpotNearCursor(), CursorScreenPx());
            // Sent mail already sent its own beacon inside IngestSentMail.
            else if (c.Type != "sentmail") LandedBeacon(landed);
            // The returned chain name is what the capture source gets back.
            Status.Text = $"🌐 Captured \"{title}\" from the browser → {landed}.";
            return landed;
        }

        // ===== BROWSER CAPTURE (Chrome extension) =====
        private static byte[]? DecodeDataUrlPng(string? data)
        {
            // Everything up to the first comma, such as a data-URL header, is dropped. Bare base64
            // has no comma and is decoded whole. Null, empty or malformed input gives null rather
            // than an exception.
            if (string.IsNullOrEmpty(data)) return null;
            try { int k = data.IndexOf(','); return Convert.FromBase64String(k >= 0 ? data.Substring(k + 1) : data); }
            catch { return null; }
        }

        private static byte[]? DecodeBase64(string? data)
        {
            if (string.IsNullOrEmpty(data)) return null;
            // Same rule as DecodeDataUrlPng: anything after the first comma is decoded, and bad
            // input gives null.
            try { int k = data.IndexOf(','); return Convert.FromBase64String(k >= 0 ? data.Substring(k + 1) : data); }
            catch { return null; }
        }
    

        private string? SavePastedImage(System.Windows.Media.Imaging.BitmapSource bmp)
        {
            try
            {
                // The bitmap is encoded as PNG in memory and then written encrypted through
                // ShotCrypto, so no plain PNG is written to disk.
                var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
                using var ms = new System.IO.MemoryStream();
                enc.Save(ms);
                string path = System.IO.Path.Combine(_store.ShotsDir, $"{Guid.NewGuid():N}.png");
                ShotCrypto.EncryptToFile(ms.ToArray(), path);
                return path;
            }
            catch (Exception ex) { Log.Write("SavePastedImage failed: " + ex.Message); return null; }
        }
    

        // Chrome's install location — looked up once, then handed to the browser blocks we
        // create so they get a Chrome icon and open in Chrome (not the default browser).
        private static string? ChromePath()
        {
            // _chromeChecked makes the lookup run once per process. A failed lookup also caches
            // null, so it isn't retried.
            if (_chromeChecked) return _chromePath;
            _chromeChecked = true;
            try
            {
                // Checks the App Paths registry entry in HKLM first, then HKCU, and uses its
                // default value only if that file exists.
                foreach (var root in new Microsoft.Win32.RegistryKey[]
                         { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser })
                using (var k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe"))
                {
                    string? p = k?.GetValue(null) as string;
                    if (p != null && File.Exists(p)) { _chromePath = p; return p; }
                }
            }
            catch { }
            // If the registry gives nothing usable, tries the standard install folders under
            // Program Files, Program Files (x86) and LocalAppData, in that order.
            foreach (string p in new[]
            {
                 Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Google\Chrome\Application\chrome.exe"),
                 Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Google\Chrome\Application\chrome.exe"),
                 Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\Application\chrome.exe") })
                if (File.Exists(p)) { _chromePath = p; return p; }
            return _chromePath;
        }
    

        private void AddLinkBlock(string url, long chainId)
        {
            // Chain ids of zero or less are rejected before any dialog is shown.
            if (chainId <= 0) { Status.Text = "Pick a real chain for the link."; return; }
            // The host name is the dialog's suggested name. A URL that doesn't parse is suggested
            // as it is.
            string host; try { host = new Uri(url).Host; } catch { host = url; }
            var dlg = new NameDialog("Name this link — what does it lead to?", host) { Owner = this };
            // Cancelling the dialog or leaving it empty makes the URL itself the title.
            string title = dlg.ShowDialog() == true && dlg.Value.Length > 0 ? dlg.Value : url;

            var b = new Block
            {
                Title = title,
                AppName = "Link",
                Proc = "chrome",
                ExePath = ChromePath(),
                WindowTitle = url,
                Target = url,
                ScreenshotPath = null, // fetched below and attached if available
                OcrText = title + " " + url,
                Hwnd = IntPtr.Zero,
                CreatedUtc = DateTime.UtcNow
            };
            _store.AddBlock(b, chainId);
            Reload();
            CaptureSound.Play(); // link landed
            Status.Text = $"Added link \"{title}\" to the chain. Fetching preview...";

            _ = FetchLinkPreviewAsync(b, chainId, url);
        }

        /// <summary>
        /// ConfigureAwait(false) lets the continuations run off the UI thread, which is why every
        /// Status or store update goes through the Dispatcher. On every path except an empty image
        /// download, the status ends as a plain "Added link" message.
        /// </summary>
        private async Task FetchLinkPreviewAsync(Block link, long chainId, string url)
        {
            try
            {
                using var http = new System.Net.Http.HttpClient();
                // The 8-second timeout applies to each request, the page and then the image, not
                // to the two together.
                http.Timeout = TimeSpan.FromSeconds(8);
                http.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0 (compatible; TotalRecall/1.0)");

                string html = await http.GetStringAsync(url).ConfigureAwait(false);
                string? imgUrl = ExtractMetaImage(html, url);
                if (string.IsNullOrEmpty(imgUrl))
                {
                    Dispatcher.Invoke(() => Status.Text = $"Added link \"{link.Title}\".");
                    return;
                }

                var data = await http.GetByteArrayAsync(imgUrl).ConfigureAwait(false);
                // An empty image response returns quietly and leaves the "Fetching preview..."
                // status in place.
                if (data.Length == 0) return;

                string ext = Path.GetExtension(new Uri(imgUrl).AbsolutePath).ToLower();
                // Extensions outside the usual image types, including none at all, are saved as
                // .jpg.
                if (ext != ".jpg" && ext != ".jpeg" && ext != ".png" && ext != ".webp" && ext != ".gif") ext = ".jpg";
                // Named by the block's Id, so fetching again for the same block overwrites the
                // same file.
                string dest = Path.Combine(_store.ShotsDir, $"link_preview_{link.Id}{ext}");
                ShotCrypto.EncryptToFile(data, dest);

                await Dispatcher.InvokeAsync(() =>
                {
                    // The store and view are updated on the UI thread, once the encrypted file is
                    // on disk.
                    _store.UpdateScreenshotPath(link.Id, dest);
                    Reload();
                    Status.Text = $"Added link \"{link.Title}\".";
                });
            }
            catch (Exception ex)
            {
                Log.Write("FetchLinkPreview failed: " + ex.Message);
                Dispatcher.Invoke(() => Status.Text = $"Added link \"{link.Title}\".");
            }
        }

        /// <summary>
        /// A plain text search, not an HTML parser. og:image is tried on every occurrence before
        /// twitter:image, and the first tag with a content attribute wins.
        /// </summary>
        private static string? ExtractMetaImage(string html, string pageUrl)
        {
            foreach (string prop in new[] { "og:image", "twitter:image" })
            {
                int propIdx = html.IndexOf(prop, StringComparison.OrdinalIgnoreCase);
                // A match can sit outside any meta tag, for example in script text. The enclosing
                // angle brackets are then checked for a content attribute, and if there is none
                // the search moves on to the next occurrence.
                while (propIdx >= 0)
                {
                    // Find the enclosing <meta ...> tag — search backwards for < and forwards for >
                    int tagStart = html.LastIndexOf('<', propIdx);
                    int tagEnd   = html.IndexOf('>', propIdx);
                    if (tagStart < 0 || tagEnd < 0) break;

                    string tag = html.Substring(tagStart, tagEnd + 1 - tagStart);
                    // Takes the value of a single- or double-quoted content attribute, up to the
                    // next quote.
                    Match m = Regex.Match(tag, @"content\s*=\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase);
                    if (m.Success)
                    {
                        string val = m.Groups[1].Value;
                        // An absolute URL as is; a relative one resolves against the page
                        if (Uri.TryCreate(val, UriKind.Absolute, out _)) return val;
                        // A relative value resolves against the page URL, so the fetch gets an
                        // absolute address.
                        if (Uri.TryCreate(new Uri(pageUrl), val, out var rel)) return rel.ToString();
                    }
                    // Resumes the search after this occurrence, so the loop always moves forward
                    // and ends.
                    propIdx = html.IndexOf(prop, propIdx + prop.Length, StringComparison.OrdinalIgnoreCase);
                }
            }
            // Null means neither property gave a usable content value.
            return null;
        }
    

        // A dragged LINK: the browser hands over the URL as text. Only real http(s) URLs qualify.
        private static bool TryGetDraggedUrl(System.Windows.IDataObject data, out string url)
        {
            url = "";
            // Formats are tried in this order, and the first one that holds a valid http(s) URL
            // wins.
            foreach (string fmt in new[] { "UniformResourceLocatorW", "UniformResourceLocator", "text/x-moz-url" })
            {
                if (!data.GetDataPresent(fmt)) continue;
                // Only the first line is kept, because text/x-moz-url carries the URL and then the
                // title on the next line. Trailing null characters from stream data are removed.
                string raw = ReadDragString(data, fmt).Split('\n', '\r')[0].Trim().Trim('\0');
                if (TryGetUrl(raw, out url)) return true;
            }
            return false;
        }

        // A drag format arrives either as a string or as a stream of Unicode/ANSI bytes.
        private static string ReadDragString(System.Windows.IDataObject data, string fmt)
        {
            try
            {
                // Any failure while reading the data falls through to an empty string, which
                // TryGetUrl then rejects.
                object raw = data.GetData(fmt);
                if (raw is string s) return s;
                if (raw is MemoryStream ms)
                {
                    byte[] bytes = ms.ToArray();
                    // Formats ending in W and text/ formats are decoded as UTF-16; the rest use
                    // Encoding.Default.
                    return fmt.EndsWith("W") || fmt.StartsWith("text/")
                        ? Encoding.Unicode.GetString(bytes)
                        : Encoding.Default.GetString(bytes);
                }
            }
            catch { }
            return "";
        }

        // Lift an http(s) URL out of a pasted text blob (used when a drag comes through as text).
        private static bool TryGetUrl(string text, out string url)
        {
            url = "";
            string raw = text.Trim();
            // Whitespace anywhere rules the text out, so a sentence that contains a URL is not
            // treated as a link.
            if (raw.Length == 0 || raw.Any(char.IsWhiteSpace)) return false;
            if (raw.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) raw = "https://" + raw;
            if (!raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)) return false;
            // Checks the parsed scheme again after the prefix test, so only http and https URLs
            // are returned.
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
            // The URL is returned in the normalised form Uri produces, not as raw text.
            url = uri.ToString();
            return true;
        }
    

        // A pasted chunk of text becomes a real .pdf the user can rename later.
        private string SavePastedPdf(string text)
        {
            // A fresh GUID folder per paste lets every note use the same file name, note.pdf.
            string folder = Path.Combine(_store.FilesDir, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "note.pdf");
            // Any exception from TextPdf.Create isn't caught here and reaches the caller.
            TextPdf.Create(text, path);
            return path;
        }
    }
}
