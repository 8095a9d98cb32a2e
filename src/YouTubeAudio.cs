using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace Recall;

/// Downloads the audio from a YouTube video as an MP3 — for use as background music.
///
/// Uses yt-dlp (an actively-maintained open-source downloader that keeps up with YouTube's
/// constant cipher changes). It's a single self-contained EXE — no Python needed — fetched
/// from the official GitHub release on first use and cached under %LOCALAPPDATA%/TotalRecall/tools.
public static class YouTubeAudio
{
    const string YtDlpUrl = "https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp.exe";

    /// Turns a raw yt-dlp error into a short, human line — or null when it doesn't recognise
    /// the failure.
    public static string? DiagnoseFixable(string error)
    {
        // Checks run in order and the first match wins. The runtime and bot checks come before the
        // generic "Video unavailable" and "cannot find" checks, because those generic phrases can
        // appear alongside them.
        if (error.Contains("JavaScript runtime", StringComparison.OrdinalIgnoreCase) || error.Contains("js-runtimes", StringComparison.OrdinalIgnoreCase))
            return "the downloader needs a JavaScript runtime — install Deno once:  winget install DenoLand.Deno";
        if (error.Contains("Sign in to confirm", StringComparison.OrdinalIgnoreCase) || error.Contains("not a bot", StringComparison.OrdinalIgnoreCase))
            return "YouTube wants to check you're human — sign in to YouTube in your browser and try again";
        // Both parts must be present, so a bare "403" inside a video id or URL does not set off a
        // tool refresh.
        if (error.Contains("403", StringComparison.Ordinal) && error.Contains("Forbidden", StringComparison.OrdinalIgnoreCase))
        {
            // yt-dlp lagging the signature format — drop the marker so the next run self-updates.
            try { File.Delete(Path.Combine(ToolsDir, "yt-dlp.updated")); } catch { }
            return "the downloader had gone stale — it's updating itself; try the list again in a moment";
        }
        if (error.Contains("Private video", StringComparison.OrdinalIgnoreCase)) return "that video is private";
        if (error.Contains("members-only", StringComparison.OrdinalIgnoreCase)) return "that video is members-only";
        if (error.Contains("Video unavailable", StringComparison.OrdinalIgnoreCase)) return "that video is unavailable";
        if (error.Contains("yt-dlp failed to start", StringComparison.OrdinalIgnoreCase) || error.Contains("cannot find", StringComparison.OrdinalIgnoreCase))
            return "yt-dlp isn't installed or isn't on PATH";
        return null;
    }

    /// True if the URL looks like a YouTube page Recall can pull a song from.
    public static bool LooksLikeYouTube(string? url) =>
        url is not null && (url.Contains("youtube.com/watch", StringComparison.OrdinalIgnoreCase)
            || url.Contains("youtu.be/", StringComparison.OrdinalIgnoreCase)
            || url.Contains("youtube.com/shorts/", StringComparison.OrdinalIgnoreCase)
            || url.Contains("music.youtube.com/", StringComparison.OrdinalIgnoreCase));

    static string ToolsDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TotalRecall", "tools");
    static string YtDlpPath => Path.Combine(ToolsDir, "yt-dlp.exe");

    /// yt-dlp must stay current or YouTube's ever-changing stream signatures get a 403.
    /// Once a week, runs yt-dlp's own self-update before the tool is handed out;
    /// a failure (e.g. offline) is just logged.
    static async Task MaybeUpdateYtDlpAsync()
    {
        try
        {
            var stamp = Path.Combine(ToolsDir, "yt-dlp.updated");
            // The file's last-write time decides the week; its text content is never read. If the
            // stamp is missing, an update runs.
            if (File.Exists(stamp) && DateTime.UtcNow - File.GetLastWriteTimeUtc(stamp) < TimeSpan.FromDays(7))
                return;
            // The stamp is written before updating, so a failed or offline update is not retried
            // until a week later. Deleting the stamp forces the next call to update again.
            await File.WriteAllTextAsync(stamp, DateTime.UtcNow.ToString("o")); // claim the week up front
            var psi = new ProcessStartInfo(YtDlpPath, "-U") { UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true };
            using var proc = Process.Start(psi);
            if (proc is null) return;
            var outp = await proc.StandardOutput.ReadToEndAsync();
            // If the update takes longer than 3 minutes, the wait throws. The catch below logs
            // that as a skipped update.
            await proc.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromMinutes(3)).Token);
            var last = outp.Trim().Split('\n').LastOrDefault()?.Trim(); // "Updated yt-dlp to …" / "already up to date"
            if (!string.IsNullOrWhiteSpace(last)) Log.Write("[songs] yt-dlp update: " + last);
        }
        catch (Exception ex) { Log.Write("[songs] yt-dlp update skipped: " + ex.Message); }
    }

    /// Makes sure yt-dlp exists, downloading it (~18 MB, once) if this is the first run.
    static async Task<string> EnsureYtDlpAsync(Action<string> status)
    {
        // An existing EXE is returned after the weekly update check. A first download is not
        // updated in the same run.
        if (File.Exists(YtDlpPath)) { await MaybeUpdateYtDlpAsync(); return YtDlpPath; }

        status("🎵 First run — fetching yt-dlp (official GitHub release)…");
        Directory.CreateDirectory(ToolsDir);
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        // The whole EXE is buffered in memory and written only after the download completes. A
        // timeout or HTTP error throws before any file is created, so YtDlpPath never points at a
        // partial file.
        var bytes = await http.GetByteArrayAsync(YtDlpUrl);   // the EXE is a single self-contained file
        await File.WriteAllBytesAsync(YtDlpPath, bytes);
        // Integer division rounds down, so an 18.9 MB file is logged as 18 MB.
        Log.Write($"YouTubeAudio: installed yt-dlp ({bytes.Length / 1024 / 1024} MB) to {YtDlpPath}");
        return YtDlpPath;
    }

    /// Searches YouTube and returns video-id / title / channel triples. Tries a direct HTTPS
    /// request first — no process, no Python — and keeps yt-dlp as a fallback
    /// for when YouTube changes its result format. The fallback is timed out so a
    /// search can never hang.
    public static async Task<List<(string Id, string Title, string Channel)>> SearchAsync(string query, int n = 15)
    {
        var fast = await SearchFastAsync(query, n);
        // The fast path returns an empty list on any failure, so only an empty result falls
        // through to yt-dlp.
        if (fast.Count > 0) return fast;
        var results = new List<(string, string, string)>();
        try
        {
            var tool = await EnsureYtDlpAsync(_ => { });
            var psi = new ProcessStartInfo(tool) { UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
            foreach (var a in new[] { $"ytsearch{n}:{query}", "--flat-playlist", "--no-warnings", "--ignore-errors",
                                      "--print", "%(id)s\t%(title)s\t%(channel)s" })
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            var outTask = p.StandardOutput.ReadToEndAsync();
            // After 15 seconds the whole process tree is killed and an empty list is returned.
            // Results printed before the kill are discarded.
            if (await Task.WhenAny(outTask, Task.Delay(15000)) != outTask)
            {
                try { p.Kill(true); } catch { }
                Log.Write("[ytsearch] timed out");
                return results;
            }
            foreach (var line in (await outTask).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var f = line.TrimEnd('\r').Split('\t');
                // Lines whose first field is not 11 characters are dropped, such as error text or
                // a missing id. yt-dlp prints "NA" for a missing channel, and that becomes an
                // empty string.
                if (f.Length >= 2 && f[0].Length == 11)               // a YouTube video id is 11 chars
                    results.Add((f[0], f[1], f.Length > 2 && f[2] != "NA" ? f[2] : ""));
            }
        }
        catch (Exception ex) { Log.Write("[ytsearch] " + ex.Message); }
        return results;
    }

    /// <summary>
    /// Shared across searches so connections are reused. A 6-second timeout keeps the fast path
    /// short before the fallback runs.
    /// </summary>
    static readonly HttpClient SearchHttp = new() { Timeout = TimeSpan.FromSeconds(6) };

    /// YouTube's own search endpoint, asking for Videos only (the `params` filter), read out of
    /// its JSON response. Any failure or a changed response shape returns an empty list and the
    /// caller falls back to yt-dlp.
    static async Task<List<(string Id, string Title, string Channel)>> SearchFastAsync(string query, int n)
    {
        var list = new List<(string Id, string Title, string Channel)>();
        try
        {
            var body = System.Text.Json.JsonSerializer.Serialize(
                new { context = new { client = new { clientName = "WEB", clientVersion = "2.20250101.00.00", hl = "en", gl = "US" } },
                      query, @params = "EgIQAQ==" });
            using var req = new HttpRequestMessage(HttpMethod.Post, "https://www.youtube.com/youtubei/v1/search?prettyPrint=false");
            req.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            using var resp = await SearchHttp.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return list;
            using var doc = System.Text.Json.JsonDocument.Parse(await resp.Content.ReadAsStreamAsync());
            var seen = new HashSet<string>();
            Walk(doc.RootElement);
            void Walk(System.Text.Json.JsonElement e)
            {
                // Every level stops once n results exist. This check runs before any recursion, so
                // the walk never goes deeper after the limit is reached.
                if (list.Count >= n) return;
                if (e.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    foreach (var prop in e.EnumerateObject())
                    {
                        if (prop.Name == "videoRenderer" && prop.Value.ValueKind == System.Text.Json.JsonValueKind.Object)
                        {
                            var v = prop.Value;
                            var id = v.TryGetProperty("videoId", out var vid) ? vid.GetString() : null;
                            var title = Text(v, "title");
                            var channel = Text(v, "ownerText");
                            if (channel.Length == 0) channel = Text(v, "longBylineText");
                            // Entries need an 11-character id and a non-empty title. The seen set
                            // drops repeats of the same id that appear elsewhere in the response.
                            if (id is { Length: 11 } && title.Length > 0 && seen.Add(id)) list.Add((id, title, channel));
                            if (list.Count >= n) return;
                            // A videoRenderer's children are not walked, so nested renderers
                            // inside it are never counted.
                            continue;
                        }
                        Walk(prop.Value);
                    }
                }
                else if (e.ValueKind == System.Text.Json.JsonValueKind.Array)
                    foreach (var child in e.EnumerateArray()) { Walk(child); if (list.Count >= n) return; }
            }
        }
        catch (Exception ex) { Log.Write("[ytsearch] fast path: " + ex.Message); list.Clear(); }
        return list;
    }

    internal static string Text(System.Text.Json.JsonElement v, string name)
    {
        if (!v.TryGetProperty(name, out var o)) return "";
        // Text comes either as a "runs" array of fragments, which are joined, or as a single
        // "simpleText". Anything else gives an empty string.
        if (o.TryGetProperty("runs", out var runs) && runs.ValueKind == System.Text.Json.JsonValueKind.Array)
            return string.Concat(runs.EnumerateArray().Select(r => r.TryGetProperty("text", out var t) ? t.GetString() : ""));
        return o.TryGetProperty("simpleText", out var s) ? s.GetString() ?? "" : "";
    }

    /// Downloads the audio and converts it to MP3 with the ffmpeg Recall already ships.
    /// Returns (mp3 path, metadata).
    public static async Task<(string Path, SongMeta Meta)> DownloadAsync(string url, string destDir, Action<string> status)
    {
        var tool = await EnsureYtDlpAsync(status);
        Directory.CreateDirectory(destDir);
        status("🎵 Fetching the song…");
        var ffDir = Path.GetDirectoryName(VideoKit.FfmpegPath)!;   // yt-dlp needs the folder, not the exe
        var args = new List<string> { "-x", "--audio-format", "mp3", "--audio-quality", "0", "--no-playlist", "--write-info-json",
                                      "--ffmpeg-location", ffDir, "-o", Path.Combine(destDir, "%(id)s.%(ext)s"), "--", url };
        await RunToolAsync(tool, args);
        // Takes the first MP3 in destDir. The folder needs to hold only this download, or some
        // other file may be picked.
        var mp3 = Directory.GetFiles(destDir, "*.mp3").FirstOrDefault()
                  ?? throw new InvalidOperationException("yt-dlp finished but no song file appeared");
        var meta = await ReadInfoJsonAsync(destDir, Path.GetFileNameWithoutExtension(mp3));
        return (mp3, meta);
    }

    /// Reads yt-dlp's info JSON and deletes it (it's an intermediate the converter
    /// doesn't want sitting next to the MP3).
    static async Task<SongMeta> ReadInfoJsonAsync(string destDir, string fallbackTitle)
    {
        string title = fallbackTitle;
        string? artist = null, track = null, album = null, channel = null, thumbUrl = null;
        // The info JSON is found by pattern rather than by id, so the same single-download folder
        // rule applies.
        string? infoPath = Directory.GetFiles(destDir, "*.info.json").FirstOrDefault();
        if (infoPath is not null)
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(infoPath));
                var r = doc.RootElement;
                title = Str("title") ?? title;
                artist = Str("artist");
                track = Str("track");
                album = Str("album");
                channel = Str("channel") ?? Str("uploader");
                thumbUrl = Str("thumbnail");

                string? Str(string k) => r.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : null;
            }
            catch (Exception ex) { Log.Write("YouTubeAudio: info.json parse: " + ex.Message); }
            // The JSON is deleted even if parsing failed, so it does not linger next to the
            // output.
            try { File.Delete(infoPath); } catch { }
        }
        // YouTube Music-style "Artist - Title" titles fill in whatever the extractor
        // didn't supply (artist/track are the fields YouTube Music sets on real songs).
        if (artist is null && track is null)
        {
            // Splits "Artist - Title" at the first " - " only. For example, "A - B - C" gives
            // artist "A" and track "B - C". A dash at position 0 is skipped.
            var dash = title.IndexOf(" - ", StringComparison.Ordinal);
            if (dash > 0) { artist = title[..dash].Trim(); track = title[(dash + 3)..].Trim(); }
        }

        byte[]? thumb = null;
        if (thumbUrl is not null)
        {
            // A failed thumbnail download leaves thumb null and does not fail the download. The
            // bytes are stored as fetched, in whatever image format the server sends.
            try { using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) }; thumb = await http.GetByteArrayAsync(thumbUrl); }
            catch (Exception ex) { Log.Write("YouTubeAudio: thumbnail fetch: " + ex.Message); }
        }
        return new SongMeta(title, artist, track, album, channel, thumb);
    }

    public sealed record SongMeta(string Title, string? Artist, string? Track, string? Album, string? Channel, byte[]? ThumbPng);

    /// Downloads just the video/audio between <paramref name="start"/> and <paramref name="end"/>
    /// (each "mm:ss" or "h:mm:ss") from a YouTube URL, as one file, via yt-dlp + ffmpeg.
    public static async Task<(string Path, SongMeta Meta)> DownloadClipAsync(string url, string start, string end, string destDir, Action<string> status)
    {
        var tool = await EnsureYtDlpAsync(status);
        Directory.CreateDirectory(destDir);
        status($"🎬 Clipping {start}–{end}…");
        var ffDir = Path.GetDirectoryName(VideoKit.FfmpegPath)!;
        var args = new List<string> { "--download-sections", $"*{start}-{end}", "--force-keyframes-at-cuts",
                                      "-f", "bv*[height<=1080][ext=mp4]+ba[ext=m4a]/b[height<=1080][ext=mp4]/b", "--merge-output-format", "mp4",
                                      "--concurrent-fragments", "4", "--downloader-args", "ffmpeg:-preset veryfast", "--postprocessor-args", "ffmpeg:-preset veryfast",
                                      "--no-playlist", "--write-info-json",
                                      "--ffmpeg-location", ffDir, "-o", Path.Combine(destDir, "%(id)s.%(ext)s"), "--", url };
        await RunToolAsync(tool, args);
        // With the fallback formats, the merge can produce mkv or webm, so those are checked after
        // mp4.
        var mp4 = Directory.GetFiles(destDir, "*.mp4").FirstOrDefault()
                  ?? Directory.GetFiles(destDir, "*.mkv").FirstOrDefault()
                  ?? Directory.GetFiles(destDir, "*.webm").FirstOrDefault()
                  ?? throw new InvalidOperationException("yt-dlp finished but no video file appeared");
        var meta = await ReadInfoJsonAsync(destDir, Path.GetFileNameWithoutExtension(mp4));
        return (mp4, meta);
    }

    /// Downloads the whole video from a YouTube URL as one local file, via yt-dlp.
    public static async Task<(string Path, SongMeta Meta)> DownloadVideoAsync(string url, string destDir, Action<string> status)
    {
        var tool = await EnsureYtDlpAsync(status);
        Directory.CreateDirectory(destDir);
        status("🎬 Downloading the whole video…");
        var ffDir = Path.GetDirectoryName(VideoKit.FfmpegPath)!;
        var args = new List<string> { "-f", "bv*[height<=1080][ext=mp4]+ba[ext=m4a]/b[height<=1080][ext=mp4]/b", "--merge-output-format", "mp4",
                                      "--concurrent-fragments", "4", "--no-playlist", "--write-info-json",
                                      "--ffmpeg-location", ffDir, "-o", Path.Combine(destDir, "%(id)s.%(ext)s"), "--", url };
        await RunToolAsync(tool, args);
        var mp4 = Directory.GetFiles(destDir, "*.mp4").FirstOrDefault()
                  ?? Directory.GetFiles(destDir, "*.mkv").FirstOrDefault()
                  ?? Directory.GetFiles(destDir, "*.webm").FirstOrDefault()
                  ?? throw new InvalidOperationException("yt-dlp finished but no video file appeared");
        var meta = await ReadInfoJsonAsync(destDir, Path.GetFileNameWithoutExtension(mp4));
        return (mp4, meta);
    }

    /// <summary>The song of a YouTube link as an MP3 in destDir (the song path and its tags); progress goes to the log.</summary>
    public static Task<(string Path, SongMeta Meta)> FetchAsync(string url, string destDir) =>
        DownloadAsync(url, destDir, s => Log.Write("[song] " + s));

    /// <summary>A YouTube video into destDir: the start–end clip when both times are given, else the whole video.</summary>
    public static Task<(string Path, SongMeta Meta)> FetchVideo(string url, string start, string end, string destDir) =>
        string.IsNullOrWhiteSpace(start) || string.IsNullOrWhiteSpace(end)
            ? DownloadVideoAsync(url, destDir, s => Log.Write("[video] " + s))
            : DownloadClipAsync(url, start, end, destDir, s => Log.Write("[video] " + s));

    /// <summary>A video's title, channel and thumbnail from YouTube's oEmbed, without downloading
    /// it; "Artist - Title" titles fill Artist and Track. Offline or refused: the link itself as title.</summary>
    public static async Task<SongMeta> FetchMetaAsync(string url)
    {
        string title = url, channel = "", thumbUrl = "";
        try
        {
            var json = await SearchHttp.GetStringAsync("https://www.youtube.com/oembed?format=json&url=" + Uri.EscapeDataString(NormalizeYouTube(url) ?? url));
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var r = doc.RootElement;
            title = r.TryGetProperty("title", out var t) ? t.GetString() ?? title : title;
            channel = r.TryGetProperty("author_name", out var a) ? a.GetString() ?? "" : "";
            thumbUrl = r.TryGetProperty("thumbnail_url", out var th) ? th.GetString() ?? "" : "";
        }
        catch (Exception ex) { Log.Write("YouTubeAudio: oEmbed: " + ex.Message); }
        string? artist = null, track = null;
        var dash = title.IndexOf(" - ", StringComparison.Ordinal);
        if (dash > 0) { artist = title[..dash].Trim(); track = title[(dash + 3)..].Trim(); }
        byte[]? thumb = null;
        if (thumbUrl.Length > 0)
            try { thumb = await SearchHttp.GetByteArrayAsync(thumbUrl); }
            catch (Exception ex) { Log.Write("YouTubeAudio: thumbnail fetch: " + ex.Message); }
        return new SongMeta(title, artist, track, null, channel.Length > 0 ? channel : null, thumb);
    }

    static readonly System.Text.RegularExpressions.Regex IdRx = new(
        @"(?:youtube\.com/(?:watch\?(?:.*&)?v=|shorts/|embed/|live/|v/)|youtu\.be/)([A-Za-z0-9_-]{11})(?![A-Za-z0-9_-])",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>The 11-character video id of a YouTube link (watch, youtu.be, shorts, embed, live,
    /// music.youtube.com); null for anything else, a channel or playlist page included.</summary>
    public static string? VideoIdOf(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var m = IdRx.Match(url);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>The one canonical link for a video (https://www.youtube.com/watch?v=ID), so the same
    /// video picked through different links counts once; null when the link names no video.</summary>
    public static string? NormalizeYouTube(string? url) =>
        VideoIdOf(url) is { } id ? "https://www.youtube.com/watch?v=" + id : null;

    /// Accepts `seconds`, `m:ss`, or `h:mm:ss`. Returns false if unparseable.
    public static bool TryParseTime(string? s, out int seconds)
    {
        seconds = 0;
        s = (s ?? "").Trim();
        // Empty or whitespace-only input is rejected, and so is anything with more than two
        // colons.
        if (s.Length == 0) return false;
        var parts = s.Split(':');
        if (parts.Length > 3) return false;
        int total = 0;
        foreach (var p in parts)
        {
            if (!int.TryParse(p.Trim(), out var v) || v < 0) return false;
            // Parts are combined from the left, so "1:02:03" gives (1*60+2)*60+3 = 3723 and "90"
            // gives 90. Components are not range-checked, so "1:75" gives 135. A very large value
            // can overflow the int.
            total = total * 60 + v;
        }
        seconds = total;
        return true;
    }

    /// <summary>
    /// The format shows hours as "hh", so a duration of 24 hours or more drops the day part.
    /// </summary>
    public static string FormatTime(int seconds) => TimeSpan.FromSeconds(seconds).ToString(@"hh\:mm\:ss");

    /// The folder holding deno.exe — the JavaScript runtime the current yt-dlp calls
    /// for to work out YouTube's stream URLs. Found in standard install locations
    /// (winget / the deno installer / Program Files), null when none.
    public static string? DenoDir()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var d in new[] { Path.Combine(local, @"Microsoft\WinGet\Links"),
                                  Path.Combine(home, @".deno\bin"),
                                  @"C:\Program Files\deno" })
            if (File.Exists(Path.Combine(d, "deno.exe"))) return d;
        // Last resort: anywhere under winget's own package directory.
        try
        {
            var pkgs = Path.Combine(local, @"Microsoft\WinGet\Packages");
            if (Directory.Exists(pkgs))
                foreach (var f in Directory.EnumerateFiles(pkgs, "deno.exe", SearchOption.AllDirectories))
                    return Path.GetDirectoryName(f);
        }
        catch { }
        return null;
    }

    static async Task RunToolAsync(string tool, IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo(tool) { UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        var deno = DenoDir();
        // Puts Deno's folder first on the child's PATH only, so yt-dlp can find the JavaScript
        // runtime. The app's own PATH is left unchanged.
        if (deno is not null) psi.Environment["PATH"] = deno + ";" + Environment.GetEnvironmentVariable("PATH");
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("yt-dlp failed to start");
        // Both pipes are drained while the process runs. If one of them filled up, yt-dlp would
        // block on its write and never exit.
        var stderr = p.StandardError.ReadToEndAsync();
        _ = p.StandardOutput.ReadToEndAsync();
        // A download running past 10 minutes cancels the wait with OperationCanceledException. The
        // yt-dlp process is not killed when that happens.
        await p.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromMinutes(10)).Token);
        if (p.ExitCode != 0)
        {
            var err = (await stderr).Trim();
            // Keeps only the last 400 characters of stderr, where yt-dlp puts the final error. For
            // example, a 1,000-character stderr is cut to characters 600 to 999, and a
            // 50-character one is kept whole. DiagnoseFixable matches on this tail.
            throw new InvalidOperationException("yt-dlp exited " + p.ExitCode + ": " + err[^Math.Min(400, err.Length)..]);
        }
    }
}
