using System.Net.Http;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Recall;

/// <summary>
/// The app's own HTTP server (port 8765 unless the <c>capturePort</c> setting says otherwise) for
/// the phone, the browser grab bookmark / extension and outside AIs. Every route but
/// <c>/ping</c> and the <c>/grab-post</c> relay page needs the pairing code, sent as the
/// <c>X-Recall-Token</c> header or a <c>token</c> query value. A request naming an outside AI in
/// <c>X-Recall-Agent</c> goes through <see cref="Consent"/>, the ledger and <see cref="AgentTrim"/>.
/// It listens on every interface when Windows allows it (the phone reaches it over Wi-Fi or the
/// tailnet), else on 127.0.0.1 only.
/// </summary>
public sealed class CaptureServer : IDisposable
{
    public const string TokenHeader = "X-Recall-Token";
    public const string AgentHeader = "X-Recall-Agent";

    readonly int _port;
    readonly string _token;
    readonly Func<CapturePayload, string> _ingest;
    readonly Func<string> _activeChain;
    readonly Func<long, string> _blocksSince;
    readonly Func<string?> _apkPath;
    readonly Func<string> _chains;
    readonly Func<Task<string>> _aiStatus;
    readonly Func<string, string, Task<string>> _factory;
    readonly Func<string, string> _remind;
    readonly Func<string, string, string> _peerReceive;
    readonly Func<string, string> _activate;
    readonly Func<string, string, string> _read;
    readonly Func<string, string> _music;
    readonly Func<long, string?> _songPath;
    readonly Func<long, string?> _filePath;
    readonly Func<string, string> _dev;
    readonly Func<string, string, string, string> _peerShare;
    HttpListener? _listener;

    // Phone chat and outbox (v2.20), music search/art/edits, outside-AI agent hooks.
    public Func<string, string>? PhoneChat { get; set; }
    public Func<string>? PhoneOutbox { get; set; }
    public Func<long, (string? Path, bool Encrypted, string Name)>? PhoneOutboxFile { get; set; }
    public Func<string, string>? PhoneOutboxAck { get; set; }
    public Func<string, string, string>? PhoneDebug { get; set; }
    public Func<string, string, string>? PhoneDebugPair { get; set; }
    public Func<string, string>? MusicQuery { get; set; }
    public Func<long, byte[]>? MusicArt { get; set; }
    public Func<string, string, string>? MusicEdit { get; set; }
    /// <summary>(route, body, who) → reply, for the AI write routes.</summary>
    public Func<string, string, string, string>? Agent { get; set; }
    /// <summary>(who, route, body): note in the ledger what an outside AI was given.</summary>
    public Action<string, string, string>? Outside { get; set; }
    /// <summary>(who, route, body) → null when allowed, else the refusal reply.</summary>
    public Func<string, string, string, string?>? Consent { get; set; }
    public Func<string, string, string>? AgentRead { get; set; }
    public Func<string, string, string>? AgentTrim { get; set; }

    /// <summary>When the phone last reached the server (MinValue: never since start).</summary>
    public static DateTime LastPhonePingUtc { get; private set; } = DateTime.MinValue;

    public bool ListensOnAllInterfaces { get; private set; }

    public CaptureServer(int port, string token,
        Func<CapturePayload, string> ingest, Func<string> activeChain, Func<long, string> blocksSince,
        Func<string?> apkPath, Func<string> chains, Func<Task<string>> aiStatus,
        Func<string, string, Task<string>> factory, Func<string, string> remind,
        Func<string, string, string> peerReceive, Func<string, string> activate,
        Func<string, string, string> read, Func<string, string> music,
        Func<long, string?> songPath, Func<long, string?> filePath, Func<string, string> dev,
        Func<string, string, string, string> peerShare)
    {
        _port = port; _token = token; _ingest = ingest; _activeChain = activeChain; _blocksSince = blocksSince;
        _apkPath = apkPath; _chains = chains; _aiStatus = aiStatus; _factory = factory; _remind = remind;
        _peerReceive = peerReceive; _activate = activate; _read = read; _music = music; _songPath = songPath;
        _filePath = filePath; _dev = dev; _peerShare = peerShare;
    }

    public void Start()
    {
        if (_listener != null) return;
        // Every interface first (needs a URL reservation on Windows), then the loopback names.
        foreach (var hosts in new[] { new[] { "+" }, new[] { "127.0.0.1", "localhost" }, new[] { "localhost" } })
        {
            var l = new HttpListener();
            foreach (var h in hosts) l.Prefixes.Add($"http://{h}:{_port}/");
            try { l.Start(); }
            catch (Exception ex) when (ex is HttpListenerException or InvalidOperationException)
            {
                Log.Write($"[server] {string.Join(", ", hosts)}:{_port} refused ({ex.Message})");
                l.Close();
                continue;
            }
            _listener = l;
            ListensOnAllInterfaces = hosts[0] == "+";
            Log.Write($"[server] listening on {string.Join(", ", hosts)}:{_port}");
            _ = Task.Run(() => AcceptLoop(l));
            return;
        }
        throw new InvalidOperationException("port " + _port + " could not be opened");
    }

    public void Stop()
    {
        var l = _listener; _listener = null;
        try { l?.Close(); } catch { }
        lock (_lines) { foreach (var s in _lines) try { s.Close(); } catch { } _lines.Clear(); }
    }

    public void Dispose() => Stop();

    async Task AcceptLoop(HttpListener l)
    {
        while (l.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await l.GetContextAsync(); }
            catch { if (!l.IsListening) return; continue; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    async Task Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request; var res = ctx.Response;
        string path = req.Url?.AbsolutePath ?? "/";
        try
        {
            res.AddHeader("Access-Control-Allow-Origin", "*");
            if (req.HttpMethod == "OPTIONS")
            {
                res.AddHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                res.AddHeader("Access-Control-Allow-Headers", "Content-Type, " + TokenHeader + ", " + AgentHeader);
                res.AddHeader("Access-Control-Allow-Private-Network", "true");
                res.StatusCode = 204; res.Close(); return;
            }
            if (path == "/ping") { await Text(res, "{\"ok\":true,\"app\":\"ZalveMex\"}"); return; }
            if (path == "/grab-post")
            {
                res.Headers.Remove("Access-Control-Allow-Origin");   // the page holds the token: no other origin may read it
                await Text(res, GrabBookmarklet.RelayPage(_token), "text/html; charset=utf-8"); return;
            }
            if (!TokenOk(req)) { res.StatusCode = 401; await Text(res, "{\"ok\":false,\"error\":\"bad token\"}"); return; }
            string ip = req.RemoteEndPoint?.Address.ToString() ?? "";
            if (req.RemoteEndPoint != null && !IPAddress.IsLoopback(req.RemoteEndPoint.Address)) LastPhonePingUtc = DateTime.UtcNow;
            string body = req.HasEntityBody ? await new StreamReader(req.InputStream, Encoding.UTF8).ReadToEndAsync() : "";
            await Route(ctx, path, body, ip);
        }
        catch (Exception ex)
        {
            Log.Write($"[server] {req.HttpMethod} {path}: {ex.Message}");
            try { res.StatusCode = 500; await Text(res, JsonSerializer.Serialize(new { ok = false, error = ex.Message })); } catch { }
        }
    }

    internal bool TokenOk(HttpListenerRequest req)
    {
        string? t = req.Headers[TokenHeader] ?? req.QueryString["token"];
        return !string.IsNullOrEmpty(_token) && string.Equals(t, _token, StringComparison.Ordinal);
    }

    static readonly JsonSerializerOptions PayloadJson = new() { PropertyNameCaseInsensitive = true };

    async Task Route(HttpListenerContext ctx, string path, string body, string ip)
    {
        var res = ctx.Response; var q = ctx.Request.QueryString;
        string? who = ctx.Request.Headers[AgentHeader];
        if (who != null && IsAgentRoute(path)) { await Text(res, AgentCall(who, path, body)); return; }

        string Tail(string prefix) => Uri.UnescapeDataString(path[prefix.Length..]);
        switch (path)
        {
            case "/capture":
                var p = JsonSerializer.Deserialize<CapturePayload>(string.IsNullOrWhiteSpace(body) ? "{}" : body, PayloadJson)
                        ?? throw new InvalidDataException("empty capture");
                await Text(res, _ingest(ResolveImage(p))); return;
            case "/active": await Text(res, JsonSerializer.Serialize(new { chain = _activeChain() })); return;
            case "/since": await Text(res, _blocksSince(long.TryParse(q["t"], out var t) ? t : 0)); return;
            case "/chains": await Text(res, _chains()); return;
            case "/ai/status": await Text(res, await _aiStatus()); return;
            case "/remind": await Text(res, _remind(body)); return;
            case "/activate": await Text(res, _activate(body)); return;
            case "/search": case "/chain": case "/block": await Text(res, _read(path, body)); return;
            case "/peer": await Text(res, _peerReceive(body, ip)); return;
            case "/dev": await Text(res, _dev(body)); return;
            case "/apk":
                var apk = _apkPath();
                if (apk == null || !File.Exists(apk)) { res.StatusCode = 404; await Text(res, "{\"ok\":false,\"error\":\"no apk\"}"); return; }
                await SendFile(res, apk, "application/vnd.android.package-archive", Path.GetFileName(apk)); return;
            case "/phone/chat" when PhoneChat != null: await Text(res, PhoneChat(body)); return;
            case "/phone/outbox" when PhoneOutbox != null: await Text(res, PhoneOutbox()); return;
            case "/phone/outbox/ack" when PhoneOutboxAck != null: await Text(res, PhoneOutboxAck(body)); return;
            case "/phone/debug" when PhoneDebug != null: await Text(res, PhoneDebug(body, ip)); return;
            case "/phone/debug/pair" when PhoneDebugPair != null: await Text(res, PhoneDebugPair(body, ip)); return;
            case "/music/query" when MusicQuery != null: await Text(res, MusicQuery(q["q"] ?? body)); return;
            case "/ext/line": await HoldLine(res); return;
            case "/ext/poll": await Text(res, ExtPoll()); return;
        }
        if (path.StartsWith("/factory/")) { await Text(res, await _factory(Tail("/factory/"), body)); return; }
        if (path.StartsWith("/peer/")) { await Text(res, _peerShare(Tail("/peer/"), body, ip)); return; }
        if (path.StartsWith("/music/edit/") && MusicEdit != null) { await Text(res, MusicEdit(Tail("/music/edit/"), body)); return; }
        if (path.StartsWith("/music/art/") && MusicArt != null && long.TryParse(Tail("/music/art/"), out var artId))
        {
            var art = MusicArt(artId);
            if (art == null || art.Length == 0) { res.StatusCode = 404; res.Close(); return; }
            res.ContentType = "image/png"; res.ContentLength64 = art.Length;
            await res.OutputStream.WriteAsync(art); res.Close(); return;
        }
        if (path.StartsWith("/music/")) { await Text(res, _music(Tail("/music/"))); return; }
        if (TryId(path, "/song/", out var songId)) { await SendPath(res, _songPath(songId)); return; }
        if (TryId(path, "/file/", out var fileId)) { await SendPath(res, _filePath(fileId)); return; }
        if (TryId(path, "/phone/outbox/", out var outId) && PhoneOutboxFile != null) { await SendOutboxFile(res, outId); return; }
        res.StatusCode = 404;
        await Text(res, "{\"ok\":false,\"error\":\"unknown route\"}");
    }

    async Task SendOutboxFile(HttpListenerResponse res, long id)
    {
        var (file, enc, name) = PhoneOutboxFile!(id);
        var bytes = file == null ? null : MainWindow.PhoneOutboxBytes(file, enc);
        if (bytes == null) { res.StatusCode = 404; res.Close(); return; }
        res.ContentType = MimeOf(name);
        res.AddHeader("Content-Disposition", "attachment; filename=\"" + name.Replace("\"", "") + "\"");
        res.ContentLength64 = bytes.Length;
        await res.OutputStream.WriteAsync(bytes); res.Close();
    }

    static bool TryId(string path, string prefix, out long id)
    {
        id = 0;
        return path.StartsWith(prefix) && long.TryParse(path[prefix.Length..], out id);
    }

    internal static bool IsAgentRoute(string path) =>
        path is "/search" or "/chain" or "/block" or "/chains" or "/remind" or "/activate" || path.StartsWith("/agent/");

    /// <summary>An outside AI's call: asked for consent first; a read is trimmed of what must not
    /// leave and noted in the ledger; a write goes to <see cref="Agent"/>.</summary>
    internal string AgentCall(string who, string route, string body)
    {
        if (Consent?.Invoke(who, route, body) is { } refusal) return refusal;
        if (route.StartsWith("/agent/") || route == "/activate")
            return Agent?.Invoke(route, body, who) ?? "{\"ok\":false,\"error\":\"agent writes are off\"}";
        string json = AgentRead?.Invoke(route, body) ?? (route == "/chains" ? _chains() : _read(route, body));
        if (AgentTrim != null) json = AgentTrim(route, json);
        Outside?.Invoke(who, route, body);
        return json;
    }

    // ── the browser extension's lines: a held-open response the server writes "picker" lines to ──
    readonly List<Stream> _lines = new();
    DateTime _pushOnNextLineUntil = DateTime.MinValue;
    DateTime _pickerRequestedUntil = DateTime.MinValue;
    DateTime _extLastSeenUtc = DateTime.MinValue;

    public int ExtensionLines { get { lock (_lines) return _lines.Count; } }
    public bool ExtensionEverSeen => _extLastSeenUtc != DateTime.MinValue;
    /// <summary>The extension called in within the last 5 seconds or holds a line open.</summary>
    public bool ExtensionAlive => ExtensionLines > 0 || (DateTime.UtcNow - _extLastSeenUtc).TotalSeconds < 5;
    /// <summary>A picker request no extension poll has taken yet (requests lapse after 30 s).</summary>
    public bool PickerPending => DateTime.UtcNow < _pickerRequestedUntil;

    public void PushPickerOnNextLine(TimeSpan within) => _pushOnNextLineUntil = DateTime.UtcNow + within;
    public void RequestPicker() => _pickerRequestedUntil = DateTime.UtcNow.AddSeconds(30);

    /// <summary>Writes a picker line to every open extension line; true when one took it.</summary>
    public bool PushPicker()
    {
        bool any = false;
        lock (_lines)
            foreach (var s in _lines.ToList())
                try { var b = Encoding.UTF8.GetBytes("picker\n"); s.Write(b); s.Flush(); any = true; }
                catch { _lines.Remove(s); }
        return any;
    }

    string ExtPoll()
    {
        _extLastSeenUtc = DateTime.UtcNow;
        bool take = PickerPending;
        if (take) _pickerRequestedUntil = DateTime.MinValue;
        return take ? "{\"picker\":true}" : "{\"picker\":false}";
    }

    async Task HoldLine(HttpListenerResponse res)
    {
        _extLastSeenUtc = DateTime.UtcNow;
        res.ContentType = "text/plain; charset=utf-8";
        res.SendChunked = true;
        var s = res.OutputStream;
        lock (_lines) _lines.Add(s);
        if (DateTime.UtcNow < _pushOnNextLineUntil) { _pushOnNextLineUntil = DateTime.MinValue; PushPicker(); }
        try
        {
            // A keep-alive line every 20 s; a failed write means the browser let go.
            while (_listener != null)
            {
                await Task.Delay(20_000);
                await s.WriteAsync(Encoding.UTF8.GetBytes("\n"));
                await s.FlushAsync();
                _extLastSeenUtc = DateTime.UtcNow;
            }
        }
        catch { }
        finally { lock (_lines) _lines.Remove(s); try { res.Close(); } catch { } }
    }

    /// <summary>A payload naming an http(s) picture (ImgSrc) becomes a screenshot capture of that
    /// picture, fetched and carried as a PNG data URL; when the fetch fails it is returned as it was.</summary>
    public static CapturePayload ResolveImage(CapturePayload p)
    {
        if (string.IsNullOrWhiteSpace(p.ImgSrc) || !p.ImgSrc.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return p;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 ZalveMex");
            if (Uri.TryCreate(p.Url, UriKind.Absolute, out var referer)) http.DefaultRequestHeaders.Referrer = referer;
            var bytes = http.GetByteArrayAsync(p.ImgSrc).GetAwaiter().GetResult();
            var png = ToPng(bytes);
            if (png == null) return p;
            return p with { Type = "screenshot", Png = "data:image/png;base64," + Convert.ToBase64String(png) };
        }
        catch (Exception ex)
        {
            Log.Write("[server] picture " + p.ImgSrc + ": " + ex.Message);
            return p with { ShotError = ex.Message };
        }
    }

    static byte[]? ToPng(byte[] bytes)
    {
        if (bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47) return bytes;
        var frame = System.Windows.Media.Imaging.BitmapFrame.Create(new MemoryStream(bytes),
            System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(frame);
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    static async Task Text(HttpListenerResponse res, string text, string type = "application/json; charset=utf-8")
    {
        var b = Encoding.UTF8.GetBytes(text ?? "");
        res.ContentType = type;
        res.ContentLength64 = b.Length;
        await res.OutputStream.WriteAsync(b);
        res.Close();
    }

    static async Task SendPath(HttpListenerResponse res, string? path)
    {
        if (path == null || !File.Exists(path)) { res.StatusCode = 404; res.Close(); return; }
        await SendFile(res, path, MimeOf(path), null);
    }

    static async Task SendFile(HttpListenerResponse res, string path, string type, string? downloadName)
    {
        res.ContentType = type;
        if (downloadName != null) res.AddHeader("Content-Disposition", "attachment; filename=\"" + downloadName + "\"");
        using var f = File.OpenRead(path);
        res.ContentLength64 = f.Length;
        await f.CopyToAsync(res.OutputStream);
        res.Close();
    }

    static string MimeOf(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".mp3" => "audio/mpeg", ".m4a" => "audio/mp4", ".aac" => "audio/aac", ".wav" => "audio/wav",
        ".ogg" or ".opus" => "audio/ogg", ".flac" => "audio/flac", ".mp4" => "video/mp4", ".webm" => "video/webm",
        ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif", ".webp" => "image/webp",
        ".pdf" => "application/pdf", ".txt" => "text/plain; charset=utf-8", ".html" or ".htm" => "text/html; charset=utf-8",
        _ => "application/octet-stream",
    };
}
