/*
 * Plays music videos in an embedded WebView2 browser and sends ticked blocks to another user as an
 * encrypted parcel. For video, InitMusicVideoAsync writes the page from MusicVideoPage to disk,
 * serves it under a virtual host and reacts to string messages the page posts back. MvJs calls the
 * page's JavaScript functions, and MvOffline reloads the page when the player script does not
 * load. For parcels, SendParcel_Click checks the Pro gate and the email setup, then opens a
 * SendParcelWindow whose Run delegate calls SendParcelAsync. SendParcelAsync packs and uploads the
 * blocks, then delivers the link directly by call sign or by the email built in ParcelEmail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace Recall
{
    public partial class MainWindow : Window
    {
        // ----- how the music videos play ------------------------------------------------------------
        // The player page is written next to the browser profile and served from our own host name,
        // so the IFrame API sees a proper origin instead of a file on disk.
        private async Task InitMusicVideoAsync()
        {
            // Any failure during setup only logs and sets the status text, so the song still plays
            // without the video.
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                       "TotalRecall", "webview2");
                Directory.CreateDirectory(dir);
                // The page is written again on every start, so the file on disk always matches
                // what MusicVideoPage builds now.
                File.WriteAllText(Path.Combine(dir, "musicvideo.html"), MusicVideoPage());
                // The "profile" folder beside the page holds the browser's user data, and
                // YtPlayerEnvOptions is passed to every environment this method creates.
                var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(dir, "profile"), YtPlayerEnvOptions);
                var web = _mvWeb;
                // The field is copied to a local before each await, and the local is compared with
                // _mvWeb afterwards. If the control was replaced or removed during the await, the
                // rest of the setup stops instead of wiring a stale control.
                if (web == null) return; // torn away while creating
                await web.EnsureCoreWebView2Async(env);
                if (web != _mvWeb) return;

                var wv = web.CoreWebView2;
                wv.Settings.AreDefaultContextMenusEnabled = false; // no right-click → no "open externally" escape
                wv.Settings.IsStatusBarEnabled = false;
                // Requests to StreamHost are answered from dir, so the musicvideo.html written
                // above is served from that host.
                wv.SetVirtualHostNameToFolderMapping(StreamHost, dir, CoreWebView2HostResourceAccessKind.Allow);
                // "ready" once the IFrame API has loaded; "ended" when the video finishes; "paused"/"playing"
                // keep the glyph in step; "t:" reports the position; "noapi" if the API never answered.
                wv.WebMessageReceived += (_, ev) =>
                {
                    try
                    {
                        // Every branch below runs inside this try, so a throwing branch ends in
                        // the empty catch and never escapes the event.
                        var msg = ev.TryGetWebMessageAsString();
                        if (msg == "ready")
                        {
                            // _mvOfflineTries is above zero only after MvOffline ran, so this
                            // message appears only when the player recovers from an outage.
                            if (_mvOfflineTries > 0) { Log.Write($"[mv] YouTube reachable again after {_mvOfflineTries} retr{(_mvOfflineTries == 1 ? "y" : "ies")} — playing"); Status.Text = "🎬 YouTube is back — playing."; }
                            _mvOfflineTries = 0; _mvReady = true;
                            MvVolume(MusicVolumeNow());
                            // A video requested before the player was ready is loaded now. It
                            // starts at _mvLastTime, so a retry resumes where playback stopped,
                            // and _mvPendingId is cleared so it loads only once.
                            if (_mvPendingId != null) { MvJs($"loadVid({System.Text.Json.JsonSerializer.Serialize(_mvPendingId)},{(_mvPendingPlay ? "true" : "false")},{(int)_mvLastTime})"); _mvPendingId = null; }   // play what was asked, from where it was
                        }
                        else if (msg == "ended") { if (_mvActive) NextTrack(auto: true); }
                        else if (msg == "paused") { if (_mvActive && _musicPlayGlyph?.Text == "⏸") SetMusicPlaying(false); }    // sync the glyph with what the player actually does
                        else if (msg == "playing") { if (_mvActive && _musicPlayGlyph?.Text == "▶") SetMusicPlaying(true); }
                        else if (msg.StartsWith("t:") && double.TryParse(msg.Substring(2), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var t))
                        {
                            // The page sends toFixed(1) values with a dot, such as "t:83.4", so
                            // the parse uses the invariant culture to read 83.4 seconds under any
                            // locale.
                            _mvLastTime = t;                                 // resume point for the retry paths
                            if (_mvActive && _musicTime != null) _musicTime.Text = "▶ " + Clock(TimeSpan.FromSeconds(t)) + " · YouTube";
                        }
                        else if (msg == "error") { Log.Write("[mv] YouTube refused " + _mvCurrentId + " — skipping"); if (_mvActive) NextTrack(auto: true); }
                        else if (msg == "noapi") MvOffline(web);
                    }
                    catch { }
                };
                // Navigation starts after the message handler is attached, so no message from the
                // page can arrive before there is a handler for it.
                wv.Navigate("https://stream.zalvemex.local/musicvideo.html");
            }
            catch (Exception ex)
            {
                Log.Write("[mv] WebView2 failed: " + ex.Message);
                Status.Text = "🎬 Couldn't start the video player — playing the song without it.";
            }
        }

        // The IFrame API never answered (no internet, or a blocker killed the script): say so and
        // reload after a growing delay, capped at a minute. The video plays as soon as the host answers.
        private void MvOffline(Microsoft.Web.WebView2.Wpf.WebView2 wv)
        {
            // The call is ignored when the player has answered since, or when the message came
            // from a control that was replaced.
            if (_mvReady || wv != _mvWeb) return;
            _mvOfflineTries++;
            // The delay grows by 20 s per try and stops at 60 s: try 1 waits 20 s, try 2 waits 40
            // s, and tries 3 and later wait 60 s.
            var delay = Math.Min(60, 20 * _mvOfflineTries);
            // The log line is written only on the first try, so a long outage leaves one entry
            // instead of one per retry.
            if (_mvOfflineTries == 1) Log.Write($"[mv] YouTube's player didn't load (no internet?) — {_mvPendingId ?? _mvCurrentId} waits; retrying every {delay}–60 s");
            if (_mvActive)
            {
                if (_musicTime != null) _musicTime.Text = "⚠ can't reach YouTube — retrying";
                Status.Text = "🎬 Can't reach YouTube — is the internet down? The song plays as soon as it's back.";
            }
            // Each call creates its own one-shot timer, which stops itself on the first tick.
            var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(delay) };
            // The conditions are checked again when the timer fires, because the player may have
            // answered or the control may have been replaced during the wait. A reload runs the
            // page again, and it posts "noapi" again if the player still does not load, so the
            // retry cycle continues.
            t.Tick += (_, _) => { t.Stop(); if (_mvReady || wv != _mvWeb || wv.CoreWebView2 == null) return; try { wv.CoreWebView2.Reload(); } catch { } };
            t.Start();
        }

        /// <summary>
        /// This is fire-and-forget. Nothing is sent while the control has no CoreWebView2, and
        /// script errors are swallowed.
        /// </summary>
        private async void MvJs(string js) { try { if (_mvWeb?.CoreWebView2 != null) await _mvWeb.ExecuteScriptAsync(js); } catch { } }

        // Full-page player. autoplay off — C# decides. Errors and the API-never-loaded case are forwarded.
        private static string MusicVideoPage()
        {
            // The first script block sets a 12 s timeout before the player script is requested.
            // noapi posts once, guarded by told, either when the script fails to load (onerror) or
            // when onReady has not set up by the time the timeout runs. loadVid keeps a call that
            // arrives before the player exists in pend and replays it in onReady. With play false
            // it only cues the video, and start defaults to 0. State codes 0, 2 and 1 are the
            // player's ended, paused and playing states. The position is posted every second.
            // setVol mutes the player at 0 or below.
            return
                "<!doctype html><html><head><meta charset=\"utf-8\">\r\n" +
                "<style>html,body{margin:0;height:100%;background:#000;overflow:hidden}#p{width:100%;height:100%}</style>\r\n</head><body>" +
                "<div id=\"p\"></div>\r\n" +
                "<script>\r\nvar player, pend=null, up=false, told=false;\r\nfunction post(m){ try{ window.chrome.webview.postMessage(m); }catch(x){} }\r\n" +
                "function noapi(){ if(!up&&!told){ told=true; post('noapi'); } }\r\nsetTimeout(noapi,12000);\r\n</script>\r\n" +
                "<script src=\"https://www.youtube.com/iframe_api\" onerror=\"noapi()\"></script>\r\n" +
                "<script>\r\n" +
                "function onYouTubeIframeAPIReady(){\r\n  player=new YT.Player('p',{width:'100%',height:'100%',\r\n    playerVars:{autoplay:0,playsinline:1,rel:0,modestbranding:1,origin:'https://" + StreamHost + "'},\r\n" +
                "    events:{\r\n      onReady:function(){ up=true; post('ready'); if(pend){ loadVid(pend[0],pend[1],pend[2]); pend=null; } },\r\n" +
                "      onStateChange:function(e){ if(e.data===0) post('ended'); else if(e.data===2) post('paused'); else if(e.data===1) post('playing'); },\r\n      onError:function(){ post('error'); }\r\n    } });\r\n" +
                "  setInterval(function(){ try{ if(player&&player.getCurrentTime) post('t:'+player.getCurrentTime().toFixed(1)); }catch(x){} },1000);\r\n}\r\n" +
                "function loadVid(id,play,start){\r\n  if(!player||!player.loadVideoById){ pend=[id,play,start]; return; }\r\n" +
                "  if(play) player.loadVideoById({videoId:id,startSeconds:start||0}); else player.cueVideoById({videoId:id,startSeconds:start||0});\r\n}\r\n" +
                "function playVid(){ try{ player.playVideo(); }catch(x){} }\r\nfunction pauseVid(){ try{ player.pauseVideo(); }catch(x){} }\r\n" +
                "function setVol(v){ try{ player.setVolume(v); if(v<=0) player.mute(); else player.unMute(); }catch(x){} }\r\n" +
                "</script></body></html>";
        }

        // Every ticked block across the open chains, the second slot and the rail — once per block id,
        // so the send set counts each source once even when a block is shown twice.
        private List<BlockVM> TickedBlocksAllRails() =>
            _chains.SelectMany(c => c.Blocks)
                   .Concat(SecondHost.Content is ChainVM s ? s.Blocks : Enumerable.Empty<BlockVM>())
                   .Concat(AllRailItems)
                   .Where(b => b.IsSelected && b.Source.Id > 0)
                   .GroupBy(b => b.Source.Id).Select(g => g.First())
                   .ToList();

        // ----- Parcel: send the ticked blocks to anyone on ZalveMex ---------------------------------
        // Sending is a Pro feature; receiving stays free.
        private void SendParcel_Click(object sender, RoutedEventArgs e)
        {
            // The click is marked handled before any checks, so it does not bubble up to parent
            // handlers.
            e.Handled = true;
            if (!PeerSendEnabled) return;
            // Only sending is gated here. Receiving is not checked in this code path.
            if (!Pro.IsActive(_store)) { Pro.GateHit(_store, "peer-send"); Status.Text = "💎 Sending to other ZalveMex users is a Pro feature. Add your Pro key under Settings › Pro. Receiving stays free."; return; }
            // Duplicates across the chains, the second slot and the rail are collapsed by
            // Source.Id, and blocks whose source id is 0 or less are left out.
            var picked = TickedBlocksAllRails();
            if (picked.Count == 0) { Status.Text = "📤 Tick the blocks you want to send first."; return; }

            // Parcels go from YOUR email address, so the mail system must be set first — unless a
            // confirmed call sign can deliver directly.
            if (!EmailService.IsConfigured(_store) && !(CallSignEnabled && CallSign.IsConfirmed(_store)))
            {
                MessageBox.Show(this, "ZalveMex sends the parcel's link from your own email address, so set up your email first (it's the same setup ✉ Email uses).",
                                "Email setup", MessageBoxButton.OK, MessageBoxImage.Information);
                // The setup dialog is modal. The send goes on only if the dialog returns true and
                // the email is then configured.
                var win = new EmailSettingsWindow(_store) { Owner = this };
                if (win.ShowDialog() != true || !EmailService.IsConfigured(_store)) return;
            }

            var blocks   = picked.Select(v => v.Source).ToList();
            // Only ids above zero count. If both slots show the same library, Distinct keeps the
            // count at one, so the library title still names the parcel.
            var chainIds = _chains.Where(c => c.Blocks.Any(b => b.IsSelected)).Select(c => c.ChainId)
                           .Concat(SecondHost.Content is ChainVM s && s.Blocks.Any(b => b.IsSelected) ? new[] { _secondChainId } : Array.Empty<long>())
                           .Where(id => id > 0).Distinct().ToList();   // dedup by library — same library can be open in both slots with different blocks ticked
            // The library title names the parcel only when every ticked block comes from one
            // library. Otherwise the name is a count, such as "3 blocks from ZalveMex".
            var chain    = chainIds.Count == 1 ? _store.GetChain(chainIds[0]) : null;
            string name  = chain != null ? ChainDisplayName(chain.Title) : blocks.Count + " block" + (blocks.Count == 1 ? "" : "s") + " from ZalveMex";

            // What the parcel will weigh — files over the share cap don't count.
            long bytes = 0;
            // This total is only the size shown on the card. SendParcelAsync measures the files
            // again before it enforces the limits. Targets that start with "http" are links and
            // add no bytes, and a file is counted only if it is at or under ShareFileCap.
            // Screenshots are always counted. Any IO error skips that one file.
            foreach (var b in blocks)
            {
                try { if (!string.IsNullOrEmpty(b.Target) && !b.Target.StartsWith("http") && File.Exists(b.Target)) { var l = new FileInfo(b.Target).Length; if (l <= ShareFileCap) bytes += l; } } catch { }
                try { if (!string.IsNullOrEmpty(b.ScreenshotPath) && File.Exists(b.ScreenshotPath)) bytes += new FileInfo(b.ScreenshotPath).Length; } catch { }
            }

            var cfg        = EmailService.LoadCfg(_store);
            string fromName = ShareCallName.Length > 0 ? ShareCallName
                            : cfg.DisplayName.Length > 0 ? cfg.DisplayName : cfg.From.Split('@')[0];
            // Recent recipients are stored as one newline-separated setting, and blank entries are
            // dropped.
            var recent     = (_store.GetSetting(ParcelRecipientsKey) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();

            // Run hands the block list captured here to SendParcelAsync, which returns null on
            // success and a message on failure.
            var card = new SendParcelWindow(name, blocks.Count, bytes, fromName, recent)
            {
                Owner       = this,
                OnMyNetwork = () => ShareSend_Click(this, new RoutedEventArgs(Button.ClickEvent)),
                Run         = (c, progress) => SendParcelAsync(c, progress, blocks),
            };
            // PopupOpening is paired with PopupClosed on the card's Closed event.
            PopupOpening();
            card.Closed += (_, _) => PopupClosed();
            card.Show();
        }

        private async Task<string> SendParcelAsync(SendParcelWindow card, Action<double, string> progress, List<Block> blocks)
        {
            // The card's fields are read once at the start, so edits made on the card during the
            // send are not used.
            string to = card.To, name = card.ChainName, note = card.Note, from = card.FromName;
            var cfg  = EmailService.LoadCfg(_store);
            var pw   = EmailService.GetAppPassword(_store);

            // With a confirmed call sign, try the recipient's own machine first and fall back to email.
            CallSign.Found direct = null;
            string directTried = null;
            // A direct route is tried only with a confirmed call sign. directTried is non-null
            // when the lookup reports something to log, and it is shown to the user if email is
            // also not possible.
            if (CallSignEnabled && CallSign.IsConfirmed(_store))
            {
                progress(0.01, "Looking for " + to + " on ZalveMex…");
                (direct, directTried) = await CallSign.LookupAsync(_store, to);
                if (directTried != null) Log.Write("[parcel] call sign lookup: " + directTried);
            }

            // Email needs both the configuration and a stored app password.
            bool canEmail = EmailService.IsConfigured(_store) && !string.IsNullOrEmpty(pw);
            if (direct == null && !canEmail)
            {
                // Neither route works — say why.
                return directTried != null
                    ? "ZalveMex couldn't check whether " + to + " has a call sign (" + directTried + "). To send by email instead, set up your email under Settings › Email."
                    : CallSign.IsConfirmed(_store)
                        ? to + " isn't on ZalveMex yet. To invite them by email, set up your email under Settings › Email."
                        : "your email's app password is missing — set it up under Settings › Email.";
            }

            long bytes = 0;
            foreach (var b in blocks)
            {
                // Here a target counts as a local file only when Parcel.SafeWebUrl does not accept
                // it as a web URL. Files over ShareFileCap still add no bytes.
                try { if (!string.IsNullOrEmpty(b.Target) && Parcel.SafeWebUrl(b.Target) == null && File.Exists(b.Target)) { var l = new FileInfo(b.Target).Length; if (l <= ShareFileCap) bytes += l; } } catch { }
                try { if (!string.IsNullOrEmpty(b.ScreenshotPath) && File.Exists(b.ScreenshotPath)) bytes += new FileInfo(b.ScreenshotPath).Length; } catch { }
            }
            // The size limit is checked before packing. For example, 3,221,225,472 bytes is
            // reported as "3.0 GB".
            if (bytes > 2_080_374_784L)
                return "that's " + (bytes / 1_073_741_824.0).ToString("0.0") + " GB — a parcel holds up to 2 GB. Send fewer blocks at a time.";
            long free = Parcel.TempFreeBytes();
            // The free-space need is the payload plus a tenth plus ShareFileCap. For 1,000 MB of
            // files, that is 1,100 MB plus the cap. A free-space reading of zero or below skips
            // this check.
            long need = bytes + bytes / 10 + ShareFileCap;
            if (free > 0 && free < need)
                return "this PC needs about " + ((bytes + bytes / 10) / 1_048_576).ToString("N0") + " MB free to pack it and has " + (free / 1_048_576).ToString("N0") + " MB.";

            string zip = null;
            Parcel.Link uploaded = null;   // set only when the upload succeeded — so a failed step can withdraw exactly it
            try
            {
                progress(0.02, "Packing the blocks…");
                // Packing runs on a worker thread. It returns the zip path, the number of packed
                // blocks, the number of files left out for size and the number that could not be
                // read.
                var (path, count, big, unreadable) = await Task.Run(() => Parcel.Pack(blocks));
                zip = path;

                // FromEmail falls back to the call sign's address when no email sender is
                // configured.
                var man = new Parcel.Manifest { From = from, FromEmail = cfg.From.Length > 0 ? cfg.From : CallSign.Email(_store), Title = name, Note = note, Count = count };
                progress(0.06, "Encrypting…");
                // Upload progress from 0 to 1 maps onto 0.06 to 0.92 of the bar, which leaves 0.93
                // for delivery.
                var link = await Parcel.UploadAsync(zip, man, (f, m) => progress(0.06 + f * 0.86, m), CancellationToken.None);
                uploaded = link;    // from here, a failure must take the ciphertext back

                // Deliver. Direct first; if the recipient's machine can't take it, the emailed link carries it.
                bool straight = false;
                // If direct delivery fails and email is possible, the send falls through to email.
                // If email is not possible, the throw sends control to the catch, which withdraws
                // the upload.
                if (direct != null)
                {
                    progress(0.93, "Delivering straight to " + to + "'s ZalveMex…");
                    var err = await CallSign.DeliverAsync(_store, direct, link.Url);
                    if (err == null) straight = true;
                    else if (!canEmail) throw new InvalidOperationException("their ZalveMex couldn't take it just now — " + err);
                    else Log.Write("[parcel] direct delivery failed (" + err + ") — emailing the link instead");
                }
                if (!straight)
                {
                    progress(0.93, "Emailing the link to " + to + "…");
                    // man.Bytes, not the estimate above, gives the size in the email.
                    var (subject, text, html) = ParcelEmail(from, name, note, count, man.Bytes, link.Url);
                    await EmailService.SendAsync(cfg, pw, to, subject, text, html, Array.Empty<EmailService.InlineImage>(), Array.Empty<string>(), null);
                }
                // DoneText is set only for a direct delivery. It stays null when the link went by
                // email.
                card.DoneText = straight ? "✓ In " + to + "'s ZalveMex now — it opens there in a minute or so." : null;
                uploaded = null;    // delivered — nothing to withdraw

                // Remember who these go to, newest first.
                var recents = (_store.GetSetting(ParcelRecipientsKey) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
                // The recipient moves to the front, other entries that match it without regard to
                // case are removed, and the list is cut to LibMaxSuggestions. Stored "b\na" with a
                // send to "A" becomes "A\nb".
                _store.SetSetting(ParcelRecipientsKey, string.Join("\n", recents.Where(r => !r.Equals(to, StringComparison.OrdinalIgnoreCase)).Prepend(to).Take(LibMaxSuggestions)));
                // A non-empty sender name is remembered as the default for the next parcel.
                if (from.Length > 0) ShareCallName = from;

                // Ticks are cleared only after a successful delivery, so a failed send leaves the
                // selection as it was.
                foreach (var v in TickedBlocksAllRails()) v.IsSelected = false;   // they're sent now

                // The status adds a note for files left out for size or unreadable, each with
                // singular and plural forms.
                Status.Text = (straight
                    ? "📤 “" + name + "” went straight to " + to + "'s ZalveMex — "
                    : "📤 “" + name + "” is on its way to " + to + " — ")
                    + count + " block" + (count == 1 ? "" : "s") + ", encrypted." + (straight ? "" : " The link works for 14 days.")
                    + (big > 0 ? " (" + big + " file" + (big == 1 ? "" : "s") + " over 200 MB stayed here.)" : "")
                    + (unreadable > 0 ? " ⚠ " + unreadable + " file" + (unreadable == 1 ? "" : "s") + " couldn't be read (open in another program?) and went without " + (unreadable == 1 ? "its" : "their") + " file." : "");
                Log.Write($"[parcel] sent \"{name}\" ({count} blocks, {man.Bytes / 1048576.0:0.0} MB, {unreadable} unreadable) to {to} {(straight ? "straight to their ZalveMex (call sign)" : "by email")} — parcel {link.Id}");
                return null;
            }
            catch (Exception ex)
            {
                // The full exception is logged, and the user gets a shorter message.
                Log.Write("[parcel] send: " + ex);
                if (uploaded != null) await Parcel.WithdrawAsync(uploaded);   // ciphertext up but no delivered message ⇒ don't leave it live
                // A mail failure gets its own message. Every other failure returns the exception's
                // own message.
                return ex is System.Net.Mail.SmtpException
                    ? "your email wouldn't send (" + ex.Message + "). Nothing was left on the relay — fix the email under Settings › Email and send again."
                    : ex.Message;
            }
            finally { try { if (zip != null) File.Delete(zip); } catch { } }
        }

        // A friendly parcel email: short, human, one big button — the recipient path is a single click.
        private static (string subject, string text, string html) ParcelEmail(string from, string title, string note, int count, long bytes, string url)
        {
            // Every value put into the HTML goes through E. The plain-text body uses the values
            // unencoded.
            string E(string s) => System.Net.WebUtility.HtmlEncode(s);
            // Sizes of 1 MiB and above show one optional decimal, so 5,767,168 bytes shows as "5.5
            // MB". Smaller sizes show whole KB with a floor of 1, so 300 bytes shows as "1 KB".
            string size = bytes >= 1048576 ? (bytes / 1048576.0).ToString("0.#") + " MB" : Math.Max(1, bytes / 1024) + " KB";
            string what = count + " block" + (count == 1 ? "" : "s") + " · " + size;
            string subject = from + " sent you “" + title + "” on ZalveMex";
            // The note line appears only when the note is non-empty, in both the text and the HTML
            // body.
            string text = from + " sent you “" + title + "” (" + what + ") on ZalveMex.\n\n"
                        + (note.Length > 0 ? "“" + note + "”\n\n" : "")
                        + "Open it: " + url
                        + "\n\nIt was encrypted on the sender's computer — this link is the only key. It works for 14 days.\n"
                        + "Don't have ZalveMex yet? It's in early preview: https://www.landing.example\n";
            // The layout uses nested tables with inline styles. The link button and the copy line
            // share one encoded url.
            string html =
                "<!doctype html><html><body style=\"margin:0;padding:16px;background:#F1EFE8;font-family:'Segoe UI',Helvetica,Arial,sans-serif;color:#2C2C2A\">\r\n" +
                "<table role=\"presentation\" width=\"100%\" cellspacing=\"0\" cellpadding=\"0\"><tr><td align=\"center\">\r\n" +
                "<table role=\"presentation\" width=\"100%\" cellspacing=\"0\" cellpadding=\"0\" style=\"max-width:520px;background:#FFFFFF;border:1px solid #DAD8CE;border-radius:18px\">\r\n" +
                "<tr><td style=\"padding:28px 30px 8px;font-size:20px;font-weight:800\">Link<span style=\"color:#E1662B\">Lore</span></td></tr>\r\n" +
                "<tr><td style=\"padding:6px 30px 0;font-size:24px;font-weight:700;line-height:1.3\">" + E(from) + " sent you “" + E(title) + "”</td></tr>\r\n" +
                (note.Length > 0 ? "<tr><td style=\"padding:10px 30px 0;font-size:16px;color:#5F5E5A;font-style:italic\">“" + E(note) + "”</td></tr>" : "") + "\r\n" +
                "<tr><td style=\"padding:16px 30px 0\"><table role=\"presentation\" width=\"100%\" style=\"background:#E6F1FB;border-radius:12px\"><tr>\r\n" +
                "<td style=\"padding:14px 16px;font-size:28px;width:40px\">📨</td>\r\n" +
                "<td style=\"padding:14px 16px 14px 0\"><div style=\"font-size:16px;font-weight:700\">" + E(title) + "</div><div style=\"font-size:14px;color:#5F5E5A\">" + E(what) + "</div></td>\r\n" +
                "</tr></table></td></tr>\r\n" +
                "<tr><td style=\"padding:22px 30px 0\"><a href=\"" + E(url) + "\" style=\"display:inline-block;background:#185FA5;color:#FFFFFF;text-decoration:none;font-weight:700;font-size:16px;padding:13px 24px;border-radius:12px\">Open “" + E(title) + "”</a></td></tr>\r\n" +
                "<tr><td style=\"padding:20px 30px 0;font-size:13px;color:#3B6D11\">🔒 Encrypted on " + E(from) + "'s computer — this link is the only key. It works for 14 days.</td></tr>\r\n" +
                "<tr><td style=\"padding:14px 30px 28px;font-size:13px;color:#9A9A93\">Don't have ZalveMex yet? It's in early preview — <a href=\"https://www.landing.example\" style=\"color:#185FA5\">landing.example</a></td></tr>\r\n" +
                "</table></td></tr></table></body></html>";
            // The plain-text and HTML bodies carry the same facts, so the message reads the same
            // in either view.
            return (subject, text, html);
        }
    }
}
