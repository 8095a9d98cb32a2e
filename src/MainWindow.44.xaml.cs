/*
 * Turns a dossier chain into a saved briefing document and runs the local capture server that
 * phones and peer machines call. It handles peer block exchange in both directions and builds the
 * private-network pairing card and QR codes for the settings view. Server callbacks that touch the
 * window or the store are wrapped in Dispatcher.Invoke, so they run on the UI thread while the
 * server's thread waits for the result. Peers are stored as "name = ip" lines in the "peers"
 * setting. Sending posts JSON to the other machine's /peer route, and ApiPeerReceive reads that
 * same JSON shape. Tailscale state is read by running its command-line tool with a three-second
 * wait and is then shown on the pairing card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;

namespace Recall;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>Adds a plain-text briefing block that sums up a dossier chain: sources, date span,
    /// newest items and how many suggestions wait for review.</summary>
    public void CreateDossierBriefing(long chainId, string topic)
    {
        // Portal entries and earlier briefings are left out, so a new briefing never counts or
        // lists the ones made before it.
        var items = _store.GetBlocks(chainId)
            .Where(b => b.Proc != "__portal__" && !b.Title.StartsWith("📋 Briefing")).ToList();
        // An empty chain produces no document and no block.
        if (items.Count == 0) return;

        // Sources are ordered by item count, largest first. For example, 5 browser items and 2
        // PDFs give the browser line first.
        var bySource = items.GroupBy(b => b.AppName).OrderByDescending(g => g.Count());
        var first = items.Min(b => b.CreatedLocal);
        var last = items.Max(b => b.CreatedLocal);
        // Read before the text is built, so the review line reflects the suggestion list at this
        // moment.
        int pending = _store.GetDossierSuggestions(chainId).Count;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"BRIEFING — {topic}");
        sb.AppendLine($"Generated {DateTime.Now:dddd, MMMM d, yyyy h:mm tt}");
        sb.AppendLine(new string('=', 56));
        sb.AppendLine();
        sb.AppendLine($"{items.Count} items spanning {first:MMM d, yyyy} → {last:MMM d, yyyy}.");
        sb.AppendLine();
        sb.AppendLine("BY SOURCE:");
        foreach (var g in bySource)
            sb.AppendLine($"  • {g.Key}: {g.Count()}");
        sb.AppendLine();
        sb.AppendLine("NEWEST:");
        // The date span above uses local times, but the newest-six ranking uses UTC, so the
        // ranking does not depend on the local time zone.
        foreach (var b in items.OrderByDescending(b => b.CreatedUtc).Take(6))
            sb.AppendLine($"  • {b.CreatedLocal:MMM d} — {b.Title}");
        if (pending > 0)
        {
            sb.AppendLine();
            // Pluralises by hand: 1 gives "1 suggested item" and 3 gives "3 suggested items".
            sb.AppendLine($"WAITING FOR REVIEW: {pending} suggested item{(pending == 1 ? "" : "s")} (Dossier window → tray).");
        }

        var doc = DocFlow.FromPlainText(sb.ToString());
        // A fresh GUID in "N" form (32 hex digits, no dashes) gives a unique base name. Save
        // returns the path it actually wrote, and that path is stored as both WindowTitle and
        // Target.
        var basePath = System.IO.Path.Combine(_store.FilesDir, System.Guid.NewGuid().ToString("N"));
        var path = DocFlow.Save(doc, basePath);
        // The whole briefing text goes into OcrText after the words "briefing" and the topic, so
        // search finds the block by anything it says.
        _store.AddBlock(new Block
        {
            Title = "📋 Briefing — " + topic,
            AppName = "PDF",
            Proc = "", ExePath = null,
            WindowTitle = path, Target = path, ScreenshotPath = null,
            OcrText = $"briefing {topic} {sb}",
            Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow
        }, chainId);
        // The block is added before Reload, so the refreshed list includes it.
        Reload(false);
        Status.Text = "📋 Briefing for “" + topic + "” added to the chain.";
    }

    private void StartCaptureServer()
    {
        try
        {
            // Pairing info is written once on a background task now, and again after the server
            // starts.
            _ = Task.Run(WritePairingInfo);

            // Callbacks inside Dispatcher.Invoke touch UI or store state on the UI thread.
            // ResolveApkPath, AiStatusJson and the factory lambda are passed bare and run on the
            // server's own thread.
            _captureServer = new CaptureServer(
                CapturePort,
                CaptureToken,
                payload => Dispatcher.Invoke(() => IngestCapture(payload)),
                () => Dispatcher.Invoke(_activeChainName),
                since => Dispatcher.Invoke(() => BlocksSinceJson(since)),
                ResolveApkPath,
                () => Dispatcher.Invoke(ChainsJson),
                AiStatusJson,
                (pk, mdl) => ApiFactory(pk, mdl),
                body => Dispatcher.Invoke(() => ApiRemind(body)),
                (body, ip) => Dispatcher.Invoke(() => ApiPeerReceive(body, ip)),
                body => Dispatcher.Invoke(() => ApiActivateChain(body)),      // v2.14: phone UI
                (route, body) => Dispatcher.Invoke(() => ApiRead(route, body)),     // v2.15: read-back server
                route => Dispatcher.Invoke(() => ApiMusic(route)),     // v2.16: music
                id => Dispatcher.Invoke(() => SongPathForPhone(id)),       // v2.17b: phone Play
                id => Dispatcher.Invoke(() => AnyFilePathForPhone(id)),    // v5.3d-5: /file/{id} — any media bin
                body => Dispatcher.Invoke(() => ApiDev(body)),             // v2.18: /dev remote
                (route, body, ip) => Dispatcher.Invoke(() => ApiPeerShare(route, body, ip))); // v2.19: P2P chain mode
            // v2.20: phone chat and the phone outbox.
            _captureServer.PhoneChat = body => Dispatcher.Invoke(() => ApiPhoneChat(body));
            // These properties are set before Start, so no request can arrive while a handler is
            // still unset.
            _captureServer.PhoneOutbox = () => Dispatcher.Invoke(PhoneOutboxJson);
            _captureServer.PhoneOutboxFile = id => Dispatcher.Invoke(() => PhoneOutboxFileInfo(id));
            _captureServer.PhoneOutboxAck = body => Dispatcher.Invoke(() => PhoneOutboxAck(body));
            // The two debug handlers are not marshalled and run on the server thread.
            _captureServer.PhoneDebug = (body, from) => PhoneDebug(body, from);
            _captureServer.PhoneDebugPair = (body, from) => PhoneDebugPair(body, from);
            // Builds the song index and liked set on the calling thread, then returns at most 100
            // matches for the query.
            _captureServer.MusicQuery = q => { var idx = SongIndexNow(); return MusicSearchJson(idx, LikedTargetsBg(idx), q, 100); };   // v2.16: runs off the UI thread
            _captureServer.MusicArt = ApiMusicArt;
            _captureServer.MusicEdit = (route, body) => Dispatcher.Invoke(() => ApiMusicEdit(route, body));
            // If construction or Start throws, the error is only logged and the window runs
            // without a server.
            _captureServer.Start();
            WritePairingInfo();   // the phone's pairing.txt: this server's host:port and code
        }
        catch (Exception ex) { Log.Write("StartCaptureServer failed: " + ex.Message); }
        // Outside the try, so this wiring happens whether or not the server started.
        WireEngage();
    }

    /// <summary>v2.18: the phone's /dev command box — routes a `dev:` query through the same
    /// door handler the desktop search box uses (so every phone command reports in the desktop
    /// window, and can never act on a non-dev door — the handler enforces that).</summary>
    private string ApiDev(string body)
    {
        string q;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            // A missing "q" property or a JSON null becomes an empty string, which then fails the
            // prefix check below.
            q = doc.RootElement.TryGetProperty("q", out var x) ? (x.GetString() ?? "") : "";
        }
        catch { return "{\"ok\":false,\"error\":\"bad json\"}"; }

        q = q.Trim();
        // The prefix test ignores case, so "DEV:" and "Dev:" pass as well.
        if (!q.StartsWith("dev:", StringComparison.OrdinalIgnoreCase))
            return "{\"ok\":false,\"error\":\"only dev: doors\"}";

        // Same event path the desktop uses: set the box text, then run the handler the
        // box's Enter key fires.
        _suppressRecall = true; RecallBox.Text = q; _suppressRecall = false;
        // A synthetic Enter key-down with timestamp 0. If the box has no presentation source, the
        // window's is used instead.
        var ev = new KeyEventArgs(System.Windows.Input.Keyboard.PrimaryDevice,
            System.Windows.PresentationSource.FromVisual(RecallBox)
            ?? System.Windows.PresentationSource.FromVisual(this),
            0, Key.Enter)
        { RoutedEvent = System.Windows.Input.Keyboard.KeyDownEvent };
        Log.Write($"[dev] /dev ran \"{q}\"");
        // Runs synchronously on the UI thread, since callers reach this method through
        // Dispatcher.Invoke. Any status it reports appears in the desktop window.
        RecallAsk_KeyDown(RecallBox, ev);
        return "{\"ok\":true}";
    }

    /// <summary>Block sink that routes into another chain — Incoming and Digests bins are hidden
    /// system bins and must not be peer targets directly.</summary>
    private static bool RoutableChain(string title) =>
        !title.Equals(IncomingChainTitle, System.StringComparison.OrdinalIgnoreCase) &&
        !title.EndsWith("Digests", System.StringComparison.OrdinalIgnoreCase);

    private List<(string name, string ip)> ParsePeers()
    {
        var raw = _store.GetSetting("peers") ?? "";
        return raw.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Split('=', 2))
            .Where(p => p.Length == 2 && p[0].Trim().Length > 0 && p[1].Trim().Length > 0)
            .Select(p => (name: p[0].Trim(), ip: p[1].Trim())).ToList();
    }

    /// <summary>POST /peer — a Recall-to-Recall block batch. Same shape as /capture plus an optional
    /// "from" name; everything lands (titles and all) in one hidden chain, never appended to active.</summary>
    private string ApiPeerReceive(string body, string fromIp)
    {
        // Invalid JSON throws from Parse and is not caught here.
        using var doc = System.Text.Json.JsonDocument.Parse(body);
        var root = doc.RootElement;
        // An empty or missing "from" falls back to the caller's IP. A present but whitespace-only
        // name trims to an empty string rather than falling back.
        string from = (root.TryGetProperty("from", out var f) ? f.GetString() : null)?.Trim() ?? fromIp;
        if (!root.TryGetProperty("blocks", out var arr) || arr.ValueKind != System.Text.Json.JsonValueKind.Array)
            return JsonSerializer.Serialize(new { ok = false, error = "no blocks" });

        // All received blocks go into the one chain titled IncomingChainTitle, which is created on
        // first use.
        long cid = _store.GetOrCreateChainByTitle(IncomingChainTitle);
        int n = 0;
        foreach (var el in arr.EnumerateArray())
        {
            string title = Str(el, "title") ?? "Received block";
            string? target = null;
            var fileB64 = Str(el, "fileB64");
            // A file is saved only when both the base64 data and a non-empty file name are
            // present.
            if (!string.IsNullOrEmpty(fileB64) && Str(el, "fileName") is string fn && fn.Length > 0)
            {
                try
                {
                    var dir = System.IO.Path.Combine(_store.FilesDir, System.Guid.NewGuid().ToString("N"));
                    System.IO.Directory.CreateDirectory(dir);
                    // GetFileName keeps only the last path segment of the sent name, so the file
                    // lands inside the freshly made GUID folder.
                    target = System.IO.Path.Combine(dir, System.IO.Path.GetFileName(fn));
                    System.IO.File.WriteAllBytes(target, Convert.FromBase64String(fileB64));
                }
                catch (Exception ex) { Log.Write("peer file save: " + ex.Message); target = null; }
            }
            string? shot = null;
            if (Str(el, "shotB64") is string s64 && s64.Length > 0)
            {
                try
                {
                    shot = System.IO.Path.Combine(_store.ShotsDir, $"thumb_{System.Guid.NewGuid():N}.png");
                    // Screenshots arrive as plain PNG bytes and are stored encrypted, matching the
                    // sender, which decrypts before sending.
                    ShotCrypto.EncryptToFile(Convert.FromBase64String(s64), shot);
                }
                catch (Exception ex) { Log.Write("peer shot save: " + ex.Message); shot = null; }
            }
            _store.AddBlock(new Block
            {
                Title = title,
                AppName = Str(el, "app") ?? "PDF",
                Proc = "", ExePath = null,
                WindowTitle = "from " + from, Target = target, ScreenshotPath = shot,
                OcrText = $"{title} {Str(el, "ocr")} received from {from} peer message",
                Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow
            }, cid);
            n++;
        }
        // With zero blocks there is no sound, reload or status change, but the reply is still ok
        // with blocks = 0.
        if (n > 0)
        {
            // The sound plays unless the recvSound setting is exactly "0", and a failure to play
            // is ignored.
            if (_store.GetSetting("recvSound") != "0") { try { CaptureSound.Play(); } catch { } }
            Reload(false);
            Status.Text = $"📥 {n} block{(n == 1 ? "" : "s")} received from {from}.";
            Log.Write($"peer recv: {n} block(s) from {from} ({fromIp})");
        }
        return JsonSerializer.Serialize(new { ok = true, blocks = n });
    }

    private async System.Threading.Tasks.Task SendBlocksToPeerAsync(string name, string ip, List<Block> blocks)
    {
        Status.Text = $"📡 Sending {blocks.Count} block{(blocks.Count == 1 ? "" : "s")} to {name}…";
        try
        {
            // Builds the same JSON shape ApiPeerReceive reads: a "from" name plus a "blocks" array
            // of title, app, ocr, fileName, fileB64 and shotB64.
            var payload = System.Text.Json.JsonSerializer.Serialize(new
            {
                from = System.Environment.UserName,
                blocks = blocks.Select(b =>
                {
                    string? fileB64 = null, fileName = null, shotB64 = null;
                    try
                    {
                        // Targets starting with "http" are links, not files, so only existing
                        // local files are read and sent whole as base64.
                        if (!string.IsNullOrEmpty(b.Target) && !b.Target.StartsWith("http")
                            && System.IO.File.Exists(b.Target))
                        { fileB64 = Convert.ToBase64String(System.IO.File.ReadAllBytes(b.Target)); fileName = System.IO.Path.GetFileName(b.Target); }
                    }
                    catch (Exception ex) { Log.Write("peer send file: " + ex.Message); }
                    try
                    {
                        if (!string.IsNullOrEmpty(b.ScreenshotPath) && System.IO.File.Exists(b.ScreenshotPath))
                        {
                            // Screenshots are stored encrypted, so they are decrypted here and
                            // sent as plain PNG bytes. A null result sends no shot.
                            var png = ShotCrypto.DecryptFile(b.ScreenshotPath);
                            if (png != null) shotB64 = Convert.ToBase64String(png);
                        }
                    }
                    catch (Exception ex) { Log.Write("peer send shot: " + ex.Message); }
                    return new { title = b.Title, app = b.AppName, ocr = b.OcrText,
                                 fileName, fileB64, shotB64 };
                }).ToArray()
            });
            // The five-minute timeout leaves room for large base64 bodies, and the whole payload
            // is built in memory first.
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            // The peer is addressed over plain HTTP on the same CapturePort this machine listens
            // on.
            var resp = await http.PostAsync($"http://{ip}:{CapturePort}/peer",
                new System.Net.Http.StringContent(payload, System.Text.Encoding.UTF8, "application/json"));
            // Any reply counts as contact. Only a success status is reported as delivered;
            // otherwise the numeric status code is shown.
            Status.Text = resp.IsSuccessStatusCode
                ? $"📡 Sent to {name} — {blocks.Count} block{(blocks.Count == 1 ? "" : "s")} delivered."
                : $"📡 {name} answered {(int)resp.StatusCode} — is their ZalveMex running?";
        }
        catch (Exception ex)
        {
            // Connection failures and timeouts end up here and are shown as "couldn't reach".
            Log.Write("peer send: " + ex.Message);
            Status.Text = $"📡 Couldn't reach {name} at {ip} — is their ZalveMex running?";
        }
    }

    private void SendToPeer_Click(object sender, RoutedEventArgs e)
    {
        if (!PeerSendEnabled) return;        // v2.17 ships with no P2P send path
        // Ticked blocks are taken from the filtered views, so ticked blocks hidden by the current
        // filter are not sent.
        var chosen = _chains.SelectMany(c => c.FilteredBlocks).Where(b => b.IsSelected).Select(b => b.Source).ToList();
        if (chosen.Count == 0) { Status.Text = "Tick some blocks first."; return; }
        var peers = ParsePeers();
        if (peers.Count == 0)
        { Status.Text = "📡 No peers yet — add \"Name = 192.168.x.x\" lines under ⚙ Settings → PEERS."; return; }

        // The list of blocks is captured before the picker opens, so ticking changes made while it
        // is open do not alter what is sent.
        var pick = new PeerSend(peers) { Owner = this };
        pick.Closed += (_, _) =>
        {
            // Each PopupOpening is matched by PopupClosed in this Closed handler, whether or not a
            // peer was picked.
            PopupClosed();
            if (pick.Picked is { } to)
            {
                // All ticks are cleared, including those on blocks hidden by a filter, before the
                // send begins.
                foreach (var b in _chains.SelectMany(c => c.Blocks)) b.IsSelected = false;
                // The send is not awaited, and progress is reported through Status.Text.
                _ = SendBlocksToPeerAsync(to.name, to.ip, chosen);
            }
        };
        PopupOpening();
        pick.Show();
        pick.Activate();
    }
    // ---- v2.4: Tailscale QR onboarding ------------------------------

    /// <summary>The laptop's Tailscale tailnet address, or null if Tailscale isn't up.</summary>
    private static string? TailscaleIp()
    {
        try
        {
            if (!System.IO.File.Exists(TailscaleExe)) return null;
            // Asks the CLI for its IPv4 address with no console window, reading standard output.
            using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(TailscaleExe, "ip -4")
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true })!;
            // Output is read asynchronously before waiting, so a full output pipe cannot block the
            // process from exiting.
            var readTask = p.StandardOutput.ReadToEndAsync();
            // After three seconds the process is killed and null is returned.
            if (!p.WaitForExit(3000)) { try { p.Kill(); } catch { } return null; }
            var ip = readTask.Result.Trim().Split('\n').FirstOrDefault()?.Trim();
            // Only a first line beginning with "100." counts as a tailnet address; any other
            // output means not connected.
            return ip != null && ip.StartsWith("100.") ? ip : null;
        }
        catch { return null; }
    }

    private void RefreshTailscaleStatus()
    {
        // Three states: no CLI (locked card), CLI without an address (installed, sign-in needed),
        // or ready with an address.
        if (!System.IO.File.Exists(TailscaleExe)) { TailscaleStatusText.Text = "not installed — Set up… does everything"; RefreshPhonePairCard(null); return; }
        var ip = TailscaleIp();
        TailscaleStatusText.Text = ip != null ? "✓ ready — your address is " + ip + " (Set up… copies it to share)" : "installed — Set up… opens sign-in";
        RefreshPhonePairCard(ip, ip != null && TailnetHasPeers());   // v2.13.2 — step 0: peer check
    }

    /// <summary>v2.13.2 — is another device on the tailnet? `tailscale status` lists the
    /// self-line always, peers when any exist — so ≥2 100.x lines ⇒ a peer exists.</summary>
    private static bool TailnetHasPeers()
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(TailscaleExe, "status")
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = System.Diagnostics.Process.Start(psi)!;
            // Standard output is read to the end before WaitForExit, so the three-second wait only
            // applies once the output is finished.
            var lines = p.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Count(l => l.TrimStart().StartsWith("100."));
            p.WaitForExit(3000);
            // One "100." line is this machine alone, and two or more mean at least one peer. A
            // failure counts as no peers.
            return lines > 1;
        }
        catch { return false; }
    }

    /// <summary>The pairing QR: a zalvemex:// link carrying the tailnet host, the LAN host when
    /// known, the capture token and this machine's name.</summary>
    private string PairUri(string tailscaleIp)
    {
        // EscapeDataString turns the ':' in "ip:port" into "%3A", so each host:port travels as a
        // single query value.
        var uri = "zalvemex://pair?v=1&host=" + Uri.EscapeDataString($"{tailscaleIp}:{CapturePort}");
        // The LAN host is added only when one is found.
        if (LanIp() is { } lan)
            uri += "&lan=" + Uri.EscapeDataString($"{lan}:{CapturePort}");   // v2.4.1: LAN preferred when on Wi-Fi
        return uri + "&token=" + Uri.EscapeDataString(CaptureToken)
                   + "&name=" + Uri.EscapeDataString(Environment.MachineName);
    }

    /// <summary>Best-guess LAN IPv4 for the pair QR (phone uses it first when on Wi-Fi, v2.4.1).</summary>
    private static string? LanIp()
    {
        try
        {
            // Takes the first non-loopback IPv4 address that does not start with "100.", so the
            // tailnet address is never chosen as the LAN host. Returns null if no such address
            // exists or the lookup throws.
            return System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName())
                .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                            && !System.Net.IPAddress.IsLoopback(a))
                .Select(a => a.ToString())
                .FirstOrDefault(s => !s.StartsWith("100.", StringComparison.Ordinal));
        }
        catch { return null; }
    }

    private void RefreshPhonePairCard(string? tailscaleIp, bool hasPeers = false)
    {
        // Without a tailnet address the locked panel is shown and no QR codes are made.
        if (tailscaleIp == null)
        {
            PhonePairLocked.Visibility = Visibility.Visible;
            PhonePairReady.Visibility = Visibility.Collapsed;
            return;
        }
        try
        {
            // v2.13.2 — no peer yet: lead with the one-time Tailscale install on the phone.
            PhoneStepZero.Visibility = hasPeers ? Visibility.Collapsed : Visibility.Visible;
            // This app-store QR never changes, so it is rendered only once and only while no peer
            // exists.
            if (!hasPeers && PhoneTailscaleQr.Source == null)   // static QR — generate once
                PhoneTailscaleQr.Source = QrImage("https://play.google.com/store/apps/details?id=com.tailscale.ipn");
            // v2.14.5: QR to this laptop's install page.
            PhoneInstallQr.Source = QrImage($"http://{tailscaleIp}:{CapturePort}/get");
            PhonePairQr.Source = QrImage(PairUri(tailscaleIp));
            PhonePairHostText.Text = LanIp() is { } l
                ? $"{tailscaleIp}:{CapturePort} — or at home just type  http://{l}:{CapturePort}/get"
                : $"{tailscaleIp}:{CapturePort} — works on Wi-Fi and away from home";
            PhonePairLocked.Visibility = Visibility.Collapsed;
            PhonePairReady.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // If any QR fails to render, the card falls back to locked rather than showing a
            // partial set.
            Log.Write("pair QR: " + ex.Message);
            PhonePairLocked.Visibility = Visibility.Visible;
            PhonePairReady.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Render a text/URL into a WPF BitmapImage as a PNG QR code.</summary>
    private static BitmapImage QrImage(string text)
    {
        using var gen = new QRCoder.QRCodeGenerator();
        // Error-correction level Q is used, and GetGraphic(10) draws each module as 10 pixels.
        using var data = gen.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.Q);
        var png = new QRCoder.PngByteQRCode(data).GetGraphic(10);
        var bmp = new BitmapImage();
        using var stream = new System.IO.MemoryStream(png);
        bmp.BeginInit();
        // OnLoad reads the whole image during EndInit, so disposing the stream at the end of the
        // method is fine.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = stream;
        bmp.EndInit();
        // A frozen bitmap is read-only and can be used from threads other than the one that made
        // it.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>One-tap "light switch" (v2.5): install → open sign-in →
    /// copy the address. Repeated taps just re-check; all other steps are QRs.</summary>
    private void TailscaleSetup_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Each press moves the user one stage further: first install, then sign in, then copy
            // the address.
            if (!System.IO.File.Exists(TailscaleExe))
            {
                // The user asked for setup — so install and prepare the sign-in round trip.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "powershell", "-NoExit -Command winget install --id Tailscale.Tailscale -e --accept-source-agreements --accept-package-agreements")
                { UseShellExecute = true });
                // Returns right after starting the installer, and the next press checks again.
                Status.Text = "🌐 Installing Tailscale — approve the prompt, sign in when it asks, then press Set up… again.";
                return;
            }
            var ip = TailscaleIp();
            if (ip == null)
            {
                // Open the Tailscale app so the user can sign in.
                if (System.IO.File.Exists(TailscaleGui))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(TailscaleGui) { UseShellExecute = true });
                Status.Text = "🌐 Sign in to Tailscale (tray icon), then press Set up… again for your address.";
                RefreshTailscaleStatus();
                return;
            }
            // A clipboard failure is caught below, like any other error here.
            System.Windows.Clipboard.SetText(ip);   // also on the clipboard
            RefreshTailscaleStatus();
            Status.Text = $"🌐 {ip} copied — text it to your peer; they add you as \"You = {ip}\" in their PEERS.";
        }
        catch (Exception ex) { Log.Write("TailscaleSetup: " + ex.Message); Status.Text = "🌐 Couldn't run the setup — see the log."; }
    }

    // ---- Settings window (v2.5) -------------------------------------

    private void RefreshLocationsCard()
    {
        LocationsPanel.Children.Clear();
        // Saved scan folders are matched ignoring case and surrounding spaces, so "C:\Docs" and "
        // c:\docs" count as the same entry.
        var scanSet = new HashSet<string>((_store.GetSetting("scanDirs") ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.OrdinalIgnoreCase);
        // Every root shows; roots listed in the scan setting get a ✕ to stop scanning them.
        foreach (var (label, path) in ScanIndex.Roots())
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            bool isScanned = scanSet.Contains(path);
            if (isScanned)
            {
                // The button's Tag carries the root path for RemoveLocation_Click. Only roots
                // already being scanned get the ✕ button.
                var rm = new Button { Content = "✕", Tag = path, Padding = new Thickness(7, 0, 7, 1),
                    FontSize = 11, Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = "Stop scanning/watching this folder (already-indexed files stay searchable)" };
                rm.Click += RemoveLocation_Click;
                // The button is docked right and added before the text, so the text fills the rest
                // of the row and is trimmed with an ellipsis when too long.
                System.Windows.Controls.DockPanel.SetDock(rm, Dock.Right);
                row.Children.Add(rm);
            }
            row.Children.Add(new TextBlock
            {
                Text = "✓ " + label + "   —   " + path, FontSize = 11,
                Foreground = (Brush)FindResource("Text3"), TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 8, 0),
            });
            LocationsPanel.Children.Add(row);
        }
    }

    /// <summary>v2.9 — the one folder window: every root, toggles and presets together.</summary>
    private void ManageFolders_Click(object sender, RoutedEventArgs e)
    {
        // The settings popup is closed first, so it does not stay open over the modal window.
        SettingsPopup.IsOpen = false;
        var win = new FolderPickWindow(_store) { Owner = this };
        // The handler is attached before ShowDialog. It refreshes the card only when the window
        // reports that changes were applied.
        win.Closed += (_, _) =>
        {
            if (!win.Applied) return;
            RefreshLocationsCard();
            Status.Text = "🗂 Folder rules applied — rescanning with the new map. Excluded folders left the search index; your vault is untouched.";
        };
        win.ShowDialog();
    }
}
