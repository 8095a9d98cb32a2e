using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Recall;

public partial class MainWindow : Window
{
    /// Reconnect the Drive API with the saved OAuth client, if one was set up before.
    private async void ResumeDriveApi()
    {
        string? clientId = _store.GetSetting("driveApiClientId");
        string? clientSecret = _store.GetSetting("driveApiClientSecret");
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret)) return;
        // Failures only go to the log, so a failed resume leaves Drive disconnected without any
        // message to the user.
        try { await Drive.TryResumeAsync(clientId, clientSecret, _store.DataDir); }
        catch (Exception ex) { Log.Write("ResumeDriveApi: " + ex.Message); }
    }

    /// Save the OAuth client and connect the Drive API; returns null on success, else the error text.
    public async Task<string?> ConnectDriveApiAsync(string clientId, string clientSecret)
    {
        try
        {
            // The settings are saved before connecting, so they are kept even when the connection
            // fails and will be tried again on the next resume.
            _store.SetSetting("driveApiClientId", clientId);
            _store.SetSetting("driveApiClientSecret", clientSecret);
            await Drive.ConnectAsync(clientId, clientSecret, _store.DataDir, default);
            return null;
        }
        catch (Exception ex)
        {
            Log.Write("ConnectDriveApi: " + ex.Message);
            return ex.Message;
        }
    }

    /// Add a Drive file as a link block (opened in Chrome) and fetch its preview.
    public void AddDriveLink(long chainId, string name, string url)
    {
        // Drive names longer than 80 characters are cut so the block title stays short; the full
        // URL is still kept as the target.
        if (name.Length > 80) name = name.Substring(0, 80);
        var block = new Block
        {
            Title = name, AppName = "Link", Proc = "chrome", ExePath = ChromePath(),
            WindowTitle = url, Target = url, ScreenshotPath = null,
            OcrText = name + " google drive " + url, Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow
        };
        _store.AddBlock(block, chainId);
        Reload(false);
        FetchLinkPreviewAsync(block, chainId, url);
    }

    /// Turn the folder-import watcher on/off from the settings switch.
    private void StartDriveWatcher()
    {
        // Disposing first makes this safe to call again whenever the switch or folder setting
        // changes; every early return below leaves the watcher off.
        _driveWatcher?.Dispose(); _driveWatcher = null;
        if (_store.GetSetting("driveEnabled") != "1") return;
        var dir = _store.GetSetting("driveDir");
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return;
        var rec = _store.GetSetting("driveRecurse") == "1";
        // With no saved mark, the mark is "now", so a first enable imports nothing already in the
        // folder, only later arrivals.
        _driveSince = long.TryParse(_store.GetSetting("driveSince"), out var s) ? DateTime.FromFileTimeUtc(s) : DateTime.UtcNow;
        try
        {
            // add everything already in the folder that's newer than the last import
            foreach (var f in Directory.EnumerateFiles(dir, "*", rec ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            {
                // Each file's ingest runs unawaited; a file that vanishes or can't be read here is
                // skipped silently and the watcher may still pick it up later.
                try { if (File.GetLastWriteTimeUtc(f) > _driveSince) _ = WaitThenIngestDrive(f); } catch { }
            }
            _driveWatcher = new FileSystemWatcher(dir)
            {
                IncludeSubdirectories = rec,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
            };
            _driveWatcher.Created += async (_, e) => await WaitThenIngestDrive(e.FullPath);
            _driveWatcher.Renamed += async (_, e) => await WaitThenIngestDrive(e.FullPath);
            _driveWatcher.EnableRaisingEvents = true;
            Log.Write("Drive watcher started: " + dir + (rec ? " (recursive)" : ""));
        }
        catch (Exception ex) { Log.Write("StartDriveWatcher failed: " + ex.Message); }
    }

    private async Task WaitThenIngestDrive(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            var name = Path.GetFileName(path);
            // Skips Office lock files ("~$"), hidden dot files and .tmp files, which appear while
            // editors save and would otherwise be imported as junk blocks.
            if (name.StartsWith("~$") || name.StartsWith(".") || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) return;
            for (int i = 0; i < 60; i++)   // up to ~18 s for the file to land
            {
                // Opening with FileShare.None succeeds only once no other process holds the file,
                // so a successful open means the writer has finished; 60 tries of 300 ms give the
                // ~18 s cap, after which ingest goes ahead anyway.
                try { using var f = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None); break; }
                catch (IOException) { await Task.Delay(300); }
            }
            if (!File.Exists(path)) return;
            var wt = File.GetLastWriteTimeUtc(path);
            // Cheap check off the UI thread; it is repeated inside the dispatcher because Created
            // and Renamed can both fire for one file and two tasks may pass this line together.
            if (wt <= _driveSince) return;   // already imported
            await Dispatcher.InvokeAsync(() =>
            {
                // Re-check on the UI thread, where _driveSince is only written, so of two racing
                // tasks for the same write time only the first imports.
                if (wt <= _driveSince) return;
                _driveSince = wt;
                // Stored as a FILETIME number so the next start's scan skips anything at or before
                // this write time.
                _store.SetSetting("driveSince", wt.ToFileTimeUtc().ToString());
                var titled = _store.GetSetting("driveChain");                     // OPTIONAL collection title
                // An empty or blank title means the active drop chain; a title is trimmed and
                // matched to a chain, creating it if needed.
                long chain = string.IsNullOrWhiteSpace(titled)
                    ? ActiveDropChainId()                                          // drop everything in the Inbox (no labelled chains)
                    : _store.GetOrCreateChainByTitle(titled!.Trim());              // …or a collection with that exact title
                IngestExternalFile(path, chain, "📁", "Drive file");
            });
        }
        catch (Exception ex) { Log.Write("WaitThenIngestDrive failed: " + ex.Message); }
    }

    private void StartInboxWatcher()
    {
        try
        {
            Directory.CreateDirectory(InboxDir);
            Directory.CreateDirectory(Path.Combine(InboxDir, "Imported"));
            // ingest anything already sitting in the folder
            foreach (var f in Directory.GetFiles(InboxDir)) _ = WaitThenImport(f);
            _inboxWatcher = new FileSystemWatcher(InboxDir)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
            };
            _inboxWatcher.Created += async (_, e) => await WaitThenImport(e.FullPath);
            _inboxWatcher.Renamed += async (_, e) => await WaitThenImport(e.FullPath);
            _inboxWatcher.EnableRaisingEvents = true;
            Log.Write("Inbox watcher started: " + InboxDir);
        }
        catch (Exception ex) { Log.Write("StartInboxWatcher failed: " + ex.Message); }
    }

    /// Wait until the file is fully written (unlocked), then import it.
    private async Task WaitThenImport(string path)
    {
        try
        {
            string name = Path.GetFileName(path);
            if (string.IsNullOrEmpty(name)) return;
            // wait for the file to be openable
            for (int i = 0; i < 40; i++)
            {
                // Checked on every pass because the file may be moved or deleted while we wait; 40
                // tries of 250 ms cap the wait at about 10 s.
                if (!File.Exists(path)) return;
                try { using var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None); break; }
                catch (IOException) { await Task.Delay(250); }
            }
            if (!File.Exists(path)) return;
            await Dispatcher.InvokeAsync(() =>
            {
                // Import must finish before the move: the block keeps its own copy, so moving the
                // original afterwards loses nothing.
                ImportFiles(new[] { path }, ActiveDropChainId());                 // processed FIRST…
                // …then tidy it out to the Imported folder (the chain block keeps its own copy; collision-safe name).
                try { var dest = Path.Combine(InboxDir, "Imported", $"{DateTime.Now:yyyyMMdd_HHmmss}_{name}"); File.Move(path, dest, overwrite: true); }
                catch (Exception mvEx) { Log.Write("Inbox move failed: " + mvEx.Message); }
            });
        }
        catch (Exception ex) { Log.Write("WaitThenImport failed: " + ex.Message); }
    }


    /// Import files the user copied INSIDE Recall (Explorer can't see these — they live only in
    /// this app's virtual clipboard until something asks for them).
    private void ImportVirtualFiles(IReadOnlyList<(string Name, byte[] Data)> files, long chainId)
    {
        int n = 0;
        foreach (var (name, data) in files)
        {
            try
            {
                string baseName = Path.GetFileName(name);
                if (string.IsNullOrWhiteSpace(baseName)) baseName = "file";
                // Content whose SHA-256 the user marked as deleted for good is dropped before
                // anything is written to disk.
                if (_store.AnyNeverAgain && _store.IsNeverAgainHash(Store.BytesSha256(data)))
                { Log.Write($"[never-again] \"{baseName}\" skipped — deleted for good"); continue; }
                // A fresh GUID folder per file lets two files with the same name sit side by side
                // without clashing.
                string folder = Path.Combine(_store.FilesDir, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, SanitizeFileName(baseName));
                File.WriteAllBytes(path, data);
                _store.AddBlock(BuildImportedBlock(baseName, path, baseName), chainId);
                n++;
            }
            catch (Exception ex) { Log.Write("ImportVirtualFile failed: " + ex.Message); }
        }
        if (n > 0) { Reload(false); CaptureSound.Play(); }
        // A failure on every file still leaves n at 0 and shows the error text, while partial
        // success reports only the count added.
        Status.Text = n > 0 ? $"📎 Added {n} file{(n == 1 ? "" : "s")} to the chain." : "Couldn't read the copied file(s).";
    }

    // ==========================  ADDING BLOCKS  ==========================

    private Block? ImportOneFile(string name, byte[] data, long chainId)
    {
        try
        {
            string baseName = Path.GetFileName(name);
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "file";
            string folder = Path.Combine(_store.FilesDir, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, SanitizeFileName(baseName));
            File.WriteAllBytes(path, data);
            return _store.AddBlock(BuildImportedBlock(baseName, path, baseName), chainId);
        }
        catch (Exception ex) { Log.Write("ImportOneFile failed: " + ex.Message); return null; }
    }

    /// Paste an email (Outlook .msg attachment, .eml, or Outlook's rich-text clipboard) as a
    /// block: the rich content is stored as HTML when there is any, the original .msg is kept
    /// if we have one, subject = the title.
    private bool TryPasteEmail(long chainId)
    {
        var files = VirtualClipboard.HasFiles() ? VirtualClipboard.GetFiles() : new List<(string Name, byte[] Data)>();
        var msg = files.FirstOrDefault(f => f.Name.EndsWith(".msg", StringComparison.OrdinalIgnoreCase)
                                         || f.Name.EndsWith(".eml", StringComparison.OrdinalIgnoreCase));
        bool hasMsgFormat = System.Windows.Clipboard.ContainsData("RenPrivateMessages")        // Outlook .msg item
                        || System.Windows.Clipboard.ContainsData("Object Descriptor");         // Outlook embedded item
        // Nothing email-like on either clipboard means the caller goes on to its image, file and
        // text handling.
        if (msg.Name == null && !hasMsgFormat) return false;

        string title = msg.Name != null ? Path.GetFileNameWithoutExtension(msg.Name) : "Email";
        string? html = GetClipboardHtmlFragment();
        string? text = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : null;
        Log.Write($"Email paste: msg={msg.Name != null}, html={html != null}, text={text != null}, subject='{title}'");

        try
        {
            string folder = Path.Combine(_store.FilesDir, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path;
            // Preference order: HTML body (keeping the .msg beside it), then the bare .msg, then
            // plain text wrapped as HTML; with none of these the paste is refused.
            if (!string.IsNullOrWhiteSpace(html))
            {
                path = Path.Combine(folder, SanitizeFileName(title) + ".html");
                File.WriteAllText(path, WrapEmailHtml(title, html!));
                if (msg.Name != null) { try { File.WriteAllBytes(Path.Combine(folder, SanitizeFileName(msg.Name)), msg.Item2); } catch { } }
            }
            else if (msg.Name != null)
            {
                path = Path.Combine(folder, SanitizeFileName(msg.Name));           // only the .msg survived
                File.WriteAllBytes(path, msg.Item2);
            }
            else if (!string.IsNullOrWhiteSpace(text))
            {
                path = Path.Combine(folder, SanitizeFileName(title) + ".html");     // plain text → as HTML (read mode)
                // Encoding comes before the newline swap so the inserted <br> tags survive as
                // markup.
                string body = System.Net.WebUtility.HtmlEncode(text).Replace("\n", "<br>");
                File.WriteAllText(path, WrapEmailHtml(title, body));
            }
            else { Log.Write("Email paste: nothing usable on clipboard"); return false; }

            var block = new Block
            {
                Title = title, AppName = "EMAIL", Proc = "",
                ExePath = null, WindowTitle = title, Target = path,
                ScreenshotPath = null, OcrText = "email " + title + " " + text,
                Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow
            };
            _store.AddBlock(block, chainId);
            Reload(false);
            CaptureSound.Play();
            Status.Text = "📧 Added email \"" + title + "\".";
            return true;
        }
        catch (Exception ex) { Log.Write("TryPasteEmail failed: " + ex.Message); return false; }
    }

    /// The HTML portion of the clipboard's CF_HTML payload (the fragment between the
    /// StartFragment/EndFragment markers, else from <html on).
    private static string? GetClipboardHtmlFragment()
    {
        try
        {
            if (!System.Windows.Clipboard.ContainsText(System.Windows.TextDataFormat.Html)) return null;
            string raw = System.Windows.Clipboard.GetText(System.Windows.TextDataFormat.Html) ?? "";
            if (raw.Length == 0) return null;
            int s = raw.IndexOf("<!--StartFragment-->", StringComparison.OrdinalIgnoreCase);
            int e = raw.IndexOf("<!--EndFragment-->", StringComparison.OrdinalIgnoreCase);
            // The offset skips the marker itself: a fragment "<b>x</b>" between the markers is
            // returned without either comment.
            if (s >= 0 && e > s) return raw.Substring(s + "<!--StartFragment-->".Length, e - (s + "<!--StartFragment-->".Length));
            int h = raw.IndexOf("<html", StringComparison.OrdinalIgnoreCase);
            // Without both fragment markers in order, everything from "<html" on is taken; with
            // neither, null.
            return h >= 0 ? raw.Substring(h) : null;
        }
        catch { return null; }
    }

    /// The SourceURL: <url> from CF_HTML (e.g. ms-mail:… for an Outlook message).
    private static string? GetClipboardHtmlSourceUrl()
    {
        try
        {
            if (!System.Windows.Clipboard.ContainsText(System.Windows.TextDataFormat.Html)) return null;
            string raw = System.Windows.Clipboard.GetText(System.Windows.TextDataFormat.Html) ?? "";
            // Takes the first run of non-space characters after "SourceURL:", so a URL with spaces
            // is cut at the first one.
            var m = System.Text.RegularExpressions.Regex.Match(raw, @"SourceURL:\s*(\S+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// The subject is HTML-encoded in both title and header, but the body is inserted as given
    /// because it is already HTML.
    /// </summary>
    private static string WrapEmailHtml(string subject, string bodyHtml) =>
        "<!doctype html><html><head><meta charset='utf-8'><title>" + System.Net.WebUtility.HtmlEncode(subject) + "</title>" +
        "<style>body{font-family:'Segoe UI',Arial,sans-serif;margin:28px;color:#1f2733;}" +
        ".subj{font-size:21px;font-weight:bold;margin:0 0 14px;padding-bottom:10px;border-bottom:1px solid #d7dee8;}</style></head><body>" +
        "<div class='subj'>" + System.Net.WebUtility.HtmlEncode(subject) + "</div>" + bodyHtml + "</body></html>";

    /// Pick existing file(s) from anywhere on the PC → a full copy is stored in Recall; the
    /// original is never modified.
    private void AddFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Add file(s) — a copy is kept in your memory", Multiselect = true };
        if (dlg.ShowDialog() != true) return;
        ImportFiles(dlg.FileNames, ActiveDropChainId());
    }


    private async void AddQuick_Click(object sender, RoutedEventArgs e)
    {
        try { CloseCaptureMenu(); } catch { }
        try { await QuickCapture(CaptureKind.Pointer); }
        catch (Exception ex) { Log.Write("capture button: " + ex.Message); }
    }


    /// Pull the latest version of Recall from Git and rebuild it, with a visible status.
    /// If no remote is configured yet, explain that instead of failing or spawning a window.
    private async void UpdateFromGit_Click(object sender, RoutedEventArgs e)
    {
        UpdateBtn.IsEnabled = false;
        UpdateBtn.Content = "⏳ CHECKING…";
        UpdateStatusText.Text = "Checking for a Git remote…";
        try
        {
            // Four levels up from the build output folder is taken as the project folder holding
            // update.ps1; the repository is one level above it.
            string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
            string repoDir = Path.GetFullPath(Path.Combine(root, ".."));
            string script = Path.Combine(root, "update.ps1");

            if (!File.Exists(script))
            {
                UpdateStatusText.Text = "❌ update.ps1 is missing beside the project — can't update.";
                return;
            }

            // ── A remote must be configured before git pull can do anything. ──
            string remote;
            try
            {
                remote = await Task.Run(() =>
                {
                    var psi = new ProcessStartInfo("git", "remote")
                    {
                        WorkingDirectory = repoDir,
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    };
                    using var p = Process.Start(psi)!;
                    string output = p.StandardOutput.ReadToEnd();
                    // The whole output is read before waiting, so the 5 s wait only bounds the
                    // exit after output has ended.
                    p.WaitForExit(5000);
                    return output;
                });
            }
            catch
            {
                UpdateStatusText.Text = "❌ Git isn't available on this machine.";
                return;
            }

            // Empty output from "git remote" means no remote, so an update could pull nothing.
            if (string.IsNullOrWhiteSpace(remote))
            {
                UpdateStatusText.Text = "⚠ No Git remote configured yet — "
                    + "once the repo has an origin, this button pulls, rebuilds, and relaunches by itself.";
                return;
            }

            UpdateStatusText.Text = "⬇ Updating — ZalveMex will close, rebuild, and come back on its own…";
            UpdateBtn.Content = "⬇ UPDATING…";
            // The app shuts down right after starting the script, so this pause is the only time
            // the status is visible.
            await Task.Delay(900);   // let the user read the status before we go away

            Process.Start(new ProcessStartInfo("powershell.exe",
                          "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\"")
            { UseShellExecute = true, WorkingDirectory = repoDir });   // UseShellExecute so the window can show
            Application.Current.Shutdown();
        }
        finally
        {
            UpdateBtn.IsEnabled = true;
            UpdateBtn.Content = "⬇ UPDATE NOW";
        }
    }


    // ── The ⊕ Add chooser: one full-width button per key, one small window to pick from. ──
    private void AddBlock_Click(object sender, RoutedEventArgs e)
    {
        SettingsPopup.IsOpen = false;
        // Only one chooser at a time: a second click just brings the open one forward.
        if (_addChooser is { IsLoaded: true }) { _addChooser.Activate(); return; }

        _addChooser = new AddChooser { Owner = this };
        // Picked is read before clearing the field, and the action runs after PopupClosed so focus
        // is settled before a new dialog opens.
        _addChooser.Closed += (_, _) =>
        {
            var key = _addChooser?.Picked;
            _addChooser = null;
            PopupClosed();                                     // popup's default exit: Recall (if open) regains focus
            if (key != null) DispatchAddKey(key);
        };
        PopupOpening();
        _addChooser.Show();
        _addChooser.Activate();
    }

    // ---- Popup focus style ----
    //   • If Recall was the current screen, it's current again when the popup closes.
    //   • If another window is current, it stays.

    private void PopupClosed()
    {
        var fg = Interop.GetForeground();
        // Recall is reactivated only when its panel is slid out and the foreground is nothing or a
        // window of this process.
        if (_slidOut && (fg == null || Interop.GetWindowPid(fg.Hwnd) == _ourPid))
            this.Activate();                                   // bring Recall's panel back
        // otherwise: another window is current — leave it alone
    }

    private void PopupOpening()
    {
        // Nothing is moved when a popup opens: other windows stay exactly where they are.
    }

    /// Runs the action picked in the ⊕ Add chooser.
    private void DispatchAddKey(string key)
    {
        var noArgs = new System.Windows.RoutedEventArgs();
        // Unknown keys do nothing.
        switch (key)
        {
            case "note":    AddTextNote_Click(this, noArgs); break;
            case "file":    AddBlockFile_Click(this, noArgs); break;
            case "inbox":   OpenInbox_Click(this, noArgs); break;
            case "plan":    PlanStory_Click(this, noArgs); break;
            case "thumbs":  SuggestThumbnails_Click(this, noArgs); break;
            case "emotion": ImportEmotionPack_Click(this, noArgs); break;
            case "music":   AddMusicBed_Click(this, noArgs); break;
            case "ytconn":  ConnectYouTube_Click(this, noArgs); break;
            case "ytdest":  AddYouTubeDestination_Click(this, noArgs); break;
            case "styles":  BuildStyleLibrary_Click(this, noArgs); break;
            case "style+":  AddStyle_Click(this, noArgs); break;
            case "voices":  BuildVoiceLibrary_Click(this, noArgs); break;
            case "models":  BuildModelsLibrary_Click(this, noArgs); break;
            case "skills":  BuildSkillLibrary_Click(this, noArgs); break;
            case "skill+":  AddSkill_Click(this, noArgs); break;
            case "mcp":     BuildMcpLibrary_Click(this, noArgs); break;
            case "orb":     ToggleFloatingButton_Click(this, noArgs); break;
        }
    }

    /// (alias used by the ⊕ Add chooser)
    private void AddBlockFile_Click(object sender, RoutedEventArgs e) => AddFile_Click(sender, e);

    /// Open a small editor and save the result as a document block (⊕ Add → Quick note).
    private void AddTextNote_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new NoteEditor { Owner = this };
        if (dlg.ShowDialog() != true) return;
        long chain = ActiveDropChainId();
        // Checked only after the editor closes, so typed content is discarded when no real chain
        // is active.
        if (chain <= 0) { Status.Text = "Pick a real chain for the document."; return; }
        try
        {
            string folder = Path.Combine(_store.FilesDir, Guid.NewGuid().ToString("N"));
            string path = DocFlow.Save(dlg.Document, folder);
            _store.AddBlock(new Block
            {
                Title = dlg.NoteTitle, AppName = "PDF", Proc = "", ExePath = null,
                WindowTitle = path, Target = path, ScreenshotPath = null,
                OcrText = dlg.NoteTitle + " " + DocFlow.PlainText(dlg.Document),
                Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow
            }, chain);
            Reload(false); CaptureSound.Play();
            Status.Text = "Added document \"" + dlg.NoteTitle + "\" to the chain.";
        }
        catch (Exception ex) { Log.Write("AddTextNote failed: " + ex.Message); Status.Text = "Couldn't save the document."; }
    }

    /// Open an existing document block in its editor (from the saved flow source, else its
    /// text) and save the edits back.
    private void EditDocument(BlockVM vm)
    {
        string target = vm.Source.Target;
        if (string.IsNullOrEmpty(target)) { Status.Text = "This block has nothing to edit."; return; }
        try
        {
            string? src = DocFlow.SourcePathFor(target);
            // Without a saved flow source, the editor starts from the block's indexed text, so
            // earlier formatting is not recovered.
            var doc = src != null ? DocFlow.LoadSource(src) : DocFlow.FromPlainText(vm.Source.OcrText);
            var dlg = new NoteEditor(vm.Source.Title, doc, "Edit document") { Owner = this };
            if (dlg.ShowDialog() != true) return;
            // keep it as a pdf block in the same folder
            string folder = Path.GetDirectoryName(target)!;
            string pdf = DocFlow.Save(dlg.Document, folder);
            _store.UpdateTitle(vm.Source.Id, dlg.NoteTitle);
            if (!string.Equals(pdf, target, StringComparison.OrdinalIgnoreCase)) _store.UpdateTarget(vm.Source.Id, pdf);
            _store.UpdateOcr(vm.Source.Id, dlg.NoteTitle + " " + DocFlow.PlainText(dlg.Document));
            Reload(false); CaptureSound.Play();
            Status.Text = "Updated \"" + dlg.NoteTitle + "\".";
        }
        catch (Exception ex) { Log.Write("EditDocument failed: " + ex.Message); Status.Text = "Couldn't edit the document."; }
    }

    /// 📋 → pastes into that chain (the chain header's paste button).
    private void ChainPaste_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ChainVM chain || chain.ChainId <= 0)
        { Status.Text = "Pick a real chain to paste into."; return; }
        PasteClipboardToChain(chain.ChainId);
    }

    /// Paste (Ctrl+V on a chain, or a chain's 📋 button): files, an image, or text from the clipboard.
    /// Pasted text that looks like a URL becomes a website block; the rest becomes an editable
    /// PDF document block (DocFlow).
    private void PasteClipboardToChain(long chainId)
    {
        if (chainId <= 0) { Status.Text = "Pick a real chain to paste into."; return; }

        // Order matters: Windows files, then email, then image, then Recall's own copied files,
        // then text; an Outlook paste carries text too and must be caught as email before the text
        // branch.
        if (System.Windows.Clipboard.ContainsFileDropList())
        {
            ImportFiles(System.Windows.Clipboard.GetFileDropList().Cast<string>().ToArray(), chainId);
            return;
        }
        // Email paste: Outlook puts HTML + plain text + a .msg on the clipboard — for pastes
        // that carry message content, that's an EMAIL block (HTML), never a URL guess.
        if (TryPasteEmail(chainId)) return;
        if (System.Windows.Clipboard.ContainsImage())
        {
            var img = System.Windows.Clipboard.GetImage();
            string? shot = img != null ? SavePastedImage(img) : null;
            if (shot == null) { Status.Text = "Couldn't read the clipboard image."; return; }
            var block = new Block { Title = $"Pasted image · {DateTime.Now:h:mm tt}", AppName = "Image", Proc = "", ExePath = null, WindowTitle = "", Target = null, ScreenshotPath = shot, OcrText = "pasted image", Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow };
            _store.AddBlock(block, chainId);
            Reload(false); CaptureSound.Play();
            IndexOcrInBackground(block);
            Status.Text = "📋 Pasted image added to the chain.";
            return;
        }
        // Files copied INSIDE Recall: the app's own file clipboard can't travel through Windows,
        // so Ctrl+C on a block files it here — paste comes from the same place.
        if (VirtualClipboard.HasFiles())
        {
            var recalled = VirtualClipboard.GetFiles();
            if (recalled.Count > 0) { ImportVirtualFiles(recalled, chainId); return; }
        }
        if (System.Windows.Clipboard.ContainsText())
        {
            string text = System.Windows.Clipboard.GetText();
            if (string.IsNullOrWhiteSpace(text)) { Status.Text = "Nothing to paste."; return; }

            // Text that parses as a URL becomes a link block instead of a document.
            if (TryGetUrl(text, out var url)) { AddLinkBlock(url, chainId); return; }

            // Paste → live document: capture the copied content (format ~preserved; the original
            // URL is passed along) as an editable PDF block.
            try
            {
                string? html = GetClipboardHtmlFragment();          // rich text (e.g. from a web page / doc)
                string? sourceUrl = GetClipboardHtmlSourceUrl();
                var flow = !string.IsNullOrWhiteSpace(html)
                    ? HtmlFlow.ToFlowDocument(html!, sourceUrl)      // format-preserving → editable document
                    : DocFlow.FromPlainText(text);                   // otherwise plain text → document
                string folder = Path.Combine(_store.FilesDir, Guid.NewGuid().ToString("N"));
                string path = DocFlow.Save(flow, folder);
                string t = DocFlow.PlainText(flow);
                // Title is the first line of the document's text, falling back to the raw
                // clipboard text when the document has none.
                string title = (t.Length > 0 ? t : text).Trim().Split('\n')[0].Trim();
                // Titles over 50 characters are cut to 50 plus an ellipsis.
                if (title.Length > 50) title = title.Substring(0, 50) + "…";
                _store.AddBlock(new Block
                {
                    Title = string.IsNullOrEmpty(title) ? "Pasted note" : title, AppName = "PDF", Proc = "", ExePath = null,
                    WindowTitle = path, Target = path, ScreenshotPath = null,
                    OcrText = t.Length > 0 ? t : text, Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow
                }, chainId);
                Reload(false); CaptureSound.Play();
                Status.Text = "📄 Pasted content saved as an editable PDF in the chain.";
            }
            catch (Exception ex) { Log.Write("Paste→doc failed: " + ex.Message); Status.Text = "Couldn't save the pasted content."; }
            return;
        }
        Status.Text = "Nothing on the clipboard to paste.";
    }

    // ==========================  RECALL WEB (MOBILE CAPTURE SERVER)  ==========================

    /// 16-char pairing code, generated once and persisted.
    public string CaptureToken
    {
        get
        {
            string t = _store.GetSetting("captureToken") ?? "";
            if (string.IsNullOrEmpty(t))
            {
                // 16 bytes encode to 24 Base64 characters, of which "==" are padding; removing
                // "+", "/" and "=" leaves at least 16 almost always, so the Substring is normally
                // safe.
                t = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Replace("+", "").Replace("/", "").Replace("=", "")
                    .Substring(0, 16);
                _store.SetSetting("captureToken", t);
            }
            return t;
        }
    }

    /// Port of the capture server (8765 unless a valid one is set).
    public int CapturePort
    {
        get
        {
            // Missing, unparsable or out-of-range (not 1–65535) values all fall back to 8765.
            if (!int.TryParse(_store.GetSetting("capturePort"), out int p) || p <= 0 || p >= 65536)
                return 8765;
            return p;
        }
    }

    /// Browser capture: offer the extension install again.
    private void BrowserCapture_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the last-offer time lets the offer show again at once.
        _extOfferAt = DateTime.MinValue;
        OfferExtensionInstall();
    }

    /// Write host:port and the pairing code to pairing.txt (Tailscale address first, else the
    /// first LAN IPv4 address).
    private void WritePairingInfo()
    {
        try
        {
            // A Tailscale address comes first; otherwise the first non-loopback IPv4 address; if
            // neither is found, host is left empty.
            string host = TailscaleIp() ?? "";
            if (host.Length == 0)
            {
                foreach (var ip in System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()))
                {
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(ip))
                    { host = ip.ToString(); break; }
                }
            }
            string info = $"host={host}:{CapturePort}\ntoken={CaptureToken}\n";
            File.WriteAllText(Path.Combine(_store.DataDir, "pairing.txt"), info);
        }
        catch { }
    }

    /// The phone app package: the configured path, else Recall.apk in the data folder, else a
    /// signed build beside the project; null if none.
    private string? ResolveApkPath()
    {
        // Configured path, then the data folder copy, then Release before Debug build output.
        string? configured = BgStore.Use(s => s.GetSetting("apkPath"));
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return configured;
        string local = Path.Combine(_store.DataDir, "Recall.apk");
        if (File.Exists(local)) return local;
        try
        {
            foreach (var config in new[] { "Release", "Debug" })
            {
                string dir = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "RecallMobile", "bin", config, "net10.0-android");
                if (Directory.Exists(dir))
                {
                    string? apk = Directory.GetFiles(dir, "*-Signed.apk").FirstOrDefault();
                    if (apk != null) return apk;
                }
            }
        }
        catch { }
        return null;
    }
}
