using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace Recall;

// The ⊕ Add chooser's targets and the watchers' ingest (MainWindow.42.xaml.cs).
public partial class MainWindow
{
    private void OpenInbox_Click(object sender, RoutedEventArgs e) => new DropWindow(this) { Owner = this }.Show();

    /// <summary>A file that arrived from outside (a synced Drive folder): copied into the vault
    /// and added to the chain, with a status line naming where it came from.</summary>
    private void IngestExternalFile(string path, long chainId, string icon, string label)
    {
        if (!File.Exists(path) || chainId <= 0) return;
        try
        {
            string dest = _store.ImportFileCopy(path);
            var b = _store.AddBlock(BuildImportedBlock(Path.GetFileName(path), dest, path), chainId);
            if (b.Id <= 0) return;
            IndexOcrInBackground(b);
            ReadImportedPdfInBackground(b, dest);
            Reload(false);
            Status.Text = $"{icon} {label} “{Path.GetFileName(path)}” → {ChainDisplayName(_store.GetChain(chainId)?.Title)}.";
        }
        catch (Exception ex) { Log.Write($"IngestExternalFile {path}: {ex.Message}"); }
    }

    /// <summary>The browser picker: at most once an hour, offers the extension (Load unpacked from
    /// the chrome-extension folder beside the app) or, instead, the grab bookmark.</summary>
    private void OfferExtensionInstall()
    {
        if ((DateTime.UtcNow - _extOfferAt).TotalHours < 1) return;
        _extOfferAt = DateTime.UtcNow;
        string dir = Path.Combine(AppContext.BaseDirectory, "chrome-extension");
        bool have = Directory.Exists(dir);
        var r = MessageBox.Show(this,
            have ? "PAGE grabs part of a web page through ZalveMex's Chrome extension.\n\nYes: open chrome://extensions and the extension's folder — turn on Developer mode, press “Load unpacked” and pick that folder.\nNo: use the ⛏ Grab bookmark instead (no extension)."
                 : "PAGE grabs part of a web page. The extension isn't beside this copy of ZalveMex — set up the ⛏ Grab bookmark instead?",
            "Grab from the browser", have ? MessageBoxButton.YesNoCancel : MessageBoxButton.OKCancel, MessageBoxImage.Information);
        try
        {
            if (have && r == MessageBoxResult.Yes)
            {
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
                Process.Start(new ProcessStartInfo(ChromePath() ?? "chrome.exe", "chrome://extensions") { UseShellExecute = true });
            }
            else if (r is MessageBoxResult.No or MessageBoxResult.OK) OpenGrabInstallPage();
        }
        catch (Exception ex) { Log.Write("[page] extension offer: " + ex.Message); }
    }

    /// <summary>The ⛏ Grab bookmark's install page, written to the data folder and opened in the browser.</summary>
    private void OpenGrabInstallPage()
    {
        try
        {
            string page = Path.Combine(_store.DataDir, "grab-install.html");
            File.WriteAllText(page, GrabBookmarklet.InstallPage(CapturePort, CaptureToken, UpdateService.CurrentVersion));
            Process.Start(new ProcessStartInfo(page) { UseShellExecute = true });
        }
        catch (Exception ex) { Log.Write("[grab] install page: " + ex.Message); }
    }

    // ── video factory pieces ──

    /// <summary>☁ Destination: the chain's finished video is uploaded to YouTube (kept last in the chain).</summary>
    private void AddDestinationBlock(long chainId)
    {
        _store.AddBlock(new Block
        {
            Title = "☁ YouTube", AppName = "Destination", Proc = Block.DestinationProc,
            WindowTitle = "📤 the finished video is uploaded here (private)", OcrText = "destination youtube upload",
            Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow, ExePath = null, ScreenshotPath = null, Target = "youtube",
        }, chainId);
        _store.PinDestinationLast(chainId);
    }

    private void AddYouTubeDestination_Click(object sender, RoutedEventArgs e)
    {
        long cid = ActiveDropChainId();
        if (cid <= 0) { Status.Text = "Open the video's chain first."; return; }
        if (_store.GetBlocks(cid).Any(b => b.Proc == Block.DestinationProc)) { Status.Text = "☁ This chain already uploads to YouTube."; return; }
        AddDestinationBlock(cid);
        Reload(false);
        Status.Text = YouTubeService.IsConnected(_store) ? "☁ Added — the finished video goes to YouTube (private)."
                                                        : "☁ Added — connect YouTube (⊕ Add → Connect YouTube) before assembling.";
    }

    private async void ConnectYouTube_Click(object sender, RoutedEventArgs e)
    {
        if (!YouTubeService.HasCredentials(_store))
        {
            var id = new NameDialog("Your Google OAuth client id (console.cloud.google.com → Credentials → Desktop app)", _store.GetSetting("ytClientId") ?? "") { Owner = this };
            if (id.ShowDialog() != true || id.Value.Length == 0) return;
            var secret = new NameDialog("…and its client secret", "") { Owner = this };
            if (secret.ShowDialog() != true || secret.Value.Length == 0) return;
            _store.SetSetting("ytClientId", id.Value);
            _store.SetSetting("ytClientSecret", secret.Value);
        }
        Status.Text = "📺 Sign in to Google in your browser…";
        var (ok, message) = await YouTubeService.ConnectAsync(_store);
        Status.Text = message;
        if (!ok) Log.Write("[youtube] connect: " + message);
    }

    private void AddMusicBed_Click(object sender, RoutedEventArgs e)
    {
        long cid = ActiveDropChainId();
        if (cid <= 0) { Status.Text = "Open the video's chain first."; return; }
        var dlg = new OpenFileDialog { Title = "Music under the video", Filter = "Audio|*.mp3;*.m4a;*.wav;*.aac;*.ogg;*.flac|All files|*.*" };
        if (dlg.ShowDialog(this) != true) return;
        string dest = _store.ImportFileCopy(dlg.FileName);
        _store.AddBlock(new Block
        {
            Title = Path.GetFileNameWithoutExtension(dlg.FileName), AppName = "Music", Proc = Block.MusicProc,
            WindowTitle = "🎵 music bed — plays under the assembled video", Target = dest, ExePath = null, ScreenshotPath = null,
            OcrText = "music bed " + Path.GetFileNameWithoutExtension(dlg.FileName), Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow,
        }, cid);
        Reload(false);
        Status.Text = "🎵 Music bed added — the assembled video plays it underneath.";
    }

    /// <summary>Faces for thumbnails: a folder of pictures named by emotion (happy.png, shocked.jpg…)
    /// becomes face cards, one per emotion.</summary>
    private void ImportEmotionPack_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "A folder of face pictures named by emotion (happy, shocked, …)" };
        if (dlg.ShowDialog(this) != true) return;
        long cid = _store.GetOrCreateChainByTitle("😀 Faces");
        var have = _store.GetBlocks(cid).Where(b => b.Proc == Block.FaceProc).Select(b => b.Target).ToHashSet(StringComparer.OrdinalIgnoreCase);
        int added = 0;
        foreach (var f in Directory.GetFiles(dlg.FolderName).Where(f => KindOfFile(f) == "image"))
        {
            string emotion = Path.GetFileNameWithoutExtension(f).Trim().ToLowerInvariant();
            if (!ArtDirector.Emotions.Contains(emotion) || have.Contains(emotion)) continue;
            string shot = Path.Combine(_store.ShotsDir, $"{Guid.NewGuid():N}{Path.GetExtension(f)}");
            ShotCrypto.EncryptToFile(File.ReadAllBytes(f), shot);
            _store.AddBlock(new Block
            {
                Title = "Face — " + emotion, AppName = "Image", Proc = Block.FaceProc, Target = emotion, ScreenshotPath = shot,
                WindowTitle = "😀 face for thumbnails", OcrText = "face emotion " + emotion, Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow,
            }, cid);
            added++;
        }
        Reload(false);
        Status.Text = added > 0 ? $"😀 {added} face{(added == 1 ? "" : "s")} added — thumbnails can wear them."
                                : "😀 No new faces: name the pictures by emotion (" + string.Join(", ", ArtDirector.Emotions.Take(5)) + "…).";
    }

    const string ThumbCandidate = "⭐ thumbnail candidate";

    /// <summary>Thumbnail candidates for the chain's video: the title over each layout (with a face
    /// card when there is one), each scored; the best is set on upload.</summary>
    private async void SuggestThumbnails_Click(object sender, RoutedEventArgs e)
    {
        long cid = ActiveDropChainId();
        var chain = _store.GetChain(cid);
        if (chain == null) { Status.Text = "Open the video's chain first."; return; }
        string title = ChainDisplayName(chain.Title);
        var dir = await ArtDirector.DirectAsync(ApiKeyOrNull() ?? "", title, Trunc(string.Join("\n", _store.GetBlocks(cid).Select(b => b.Title + " " + b.OcrText)), 6000));
        var faceBlock = _store.GetBlocks(cid).Concat(_store.GetBlocks(_store.GetOrCreateChainByTitle("😀 Faces")))
            .OrderByDescending(b => b.Target == dir.Emotion).FirstOrDefault(b => b.Proc == Block.FaceProc && File.Exists(b.ScreenshotPath ?? ""));
        byte[]? face = faceBlock != null ? ShotCrypto.DecryptFile(faceBlock.ScreenshotPath!) : null;
        int made = 0;
        for (int v = 0; v < 4; v++)
        {
            try
            {
                var png = ThumbnailKit.Compose(dir.Headline, face, v);
                string shot = Path.Combine(_store.ShotsDir, $"{Guid.NewGuid():N}.png");
                ShotCrypto.EncryptToFile(png, shot);
                var b = _store.AddBlock(new Block
                {
                    Title = $"Thumbnail {v + 1}", AppName = "Image", Proc = "", WindowTitle = ThumbCandidate, ScreenshotPath = shot,
                    OcrText = "thumbnail " + title, Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow,
                }, cid);
                _store.SetMeta(b.Id, "thumb:score=" + ThumbnailKit.Score(png).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
                made++;
            }
            catch (Exception ex) { Log.Write("thumbnail " + v + ": " + ex.Message); }
        }
        Reload(false);
        Status.Text = $"⭐ {made} thumbnail candidate{(made == 1 ? "" : "s")} added — the best scored is set when the video uploads.";
    }

    /// <summary>The best-scored thumbnail candidate of the chain, as PNG bytes; null when there is none.</summary>
    private byte[]? FindBestThumbnailPng(long chainId)
    {
        var best = _store.GetBlocks(chainId).Where(b => b.WindowTitle == ThumbCandidate && File.Exists(b.ScreenshotPath ?? ""))
            .Select(b => (b, score: double.TryParse((_store.GetMeta(b.Id) ?? "").Replace("thumb:score=", ""),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : 0))
            .OrderByDescending(x => x.score).FirstOrDefault();
        return best.b == null ? null : ShotCrypto.DecryptFile(best.b.ScreenshotPath!);
    }

    // ── libraries ──

    private void BuildStyleLibrary_Click(object sender, RoutedEventArgs e)
    {
        long cid = _store.GetOrCreateChainByTitle("🎨 Styles");
        var have = _store.GetBlocks(cid).Where(b => b.Proc == Block.StyleProc).Select(b => b.Title).ToHashSet();
        int added = 0;
        foreach (var (name, tone, pace) in new[]
        {
            ("Documentary", "serious, calm, factual", "medium"), ("Explainer", "friendly, clear, upbeat", "fast"),
            ("Cinematic", "dramatic, vivid, slow reveals", "cinematic"), ("Comedy", "funny, sarcastic, quick", "fast"),
            ("Storyteller", "warm, personal, curious", "slow"),
        })
        {
            if (have.Contains(name)) continue;
            AddStyleBlock(cid, name, tone, pace);
            added++;
        }
        Reload(false);
        Activate(new ChainHist(cid));
        Status.Text = added > 0 ? $"🎨 Style library ready — {added} styles. Drag one in front of a producer." : "🎨 Style library is already built.";
    }

    private void BuildSkillLibrary_Click(object sender, RoutedEventArgs e)
    {
        long cid = _store.GetOrCreateChainByTitle("🛠 Skills");
        var have = _store.GetBlocks(cid).Where(b => b.Proc == Block.SkillProc).Select(b => b.Title).ToHashSet();
        int added = 0;
        foreach (var (name, prompt) in DefaultSkills)
        {
            if (have.Contains(name)) continue;
            AddSkillBlock(cid, name, prompt);
            added++;
        }
        Reload(false);
        Activate(new ChainHist(cid));
        Status.Text = added > 0 ? $"🛠 Skills ready — {added} skills. Drag one in front of a model." : "🛠 Skills library is already built.";
    }

    private void AddSkill_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SkillEditor("", "", isNew: true) { Owner = this };
        if (dlg.ShowDialog() != true || dlg.SkillName.Length == 0) return;
        long cid = ActiveDropChainId();
        if (cid <= 0) cid = _store.GetOrCreateChainByTitle("🛠 Skills");
        AddSkillBlock(cid, dlg.SkillName, dlg.Instruction);
        Reload(false);
        Status.Text = $"🛠 Skill “{dlg.SkillName}” added — drag it in front of a model.";
    }

    private void AddSkillBlock(long chainId, string name, string instruction)
    {
        var b = _store.AddBlock(new Block
        {
            Title = name, AppName = "Skill", Proc = Block.SkillProc, WindowTitle = "🛠 skill — drag in front of a model",
            OcrText = "skill " + name + " " + instruction, Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow,
        }, chainId);
        _store.SetMeta(b.Id, instruction);
    }
}
