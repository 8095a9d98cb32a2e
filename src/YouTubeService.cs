/*
 * Connects a Google account to YouTube and uploads videos and thumbnails through the YouTube Data
 * API, using the client id and secret stored in Store settings. ConnectAsync runs the
 * authorization code flow against a loopback HttpListener and saves only the refresh token.
 * AccessTokenAsync then trades that token for a fresh access token on every upload or thumbnail
 * call. UploadAsync needs a prior successful connect; it posts the video metadata, then streams
 * the file to the session URL Google returns. Connect failures come back as (false, message),
 * thumbnail failures as false, and upload and token failures as exceptions.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Recall;

/// OAuth + resumable upload for the YouTube Data API. Own client id/secret
/// (saved in settings).
public static class YouTubeService {
    const string Scope = "https://www.googleapis.com/auth/youtube.upload";
    const string AuthUrl = "https://accounts.google.com/o/oauth2/v2/auth";
    const string TokenUrl = "https://oauth2.googleapis.com/token";
    const string UploadUrl = "https://www.googleapis.com/upload/youtube/v3/videos?uploadType=resumable&part=snippet,status";

    /// <summary>
    /// True only when both the id and the secret are non-blank.
    /// </summary>
    public static bool HasCredentials(Store s)
        => !string.IsNullOrWhiteSpace(s.GetSetting("ytClientId"))
        && !string.IsNullOrWhiteSpace(s.GetSetting("ytClientSecret"));

    /// <summary>
    /// Checks only that a refresh token is stored, not that Google still accepts it.
    /// </summary>
    public static bool IsConnected(Store s)
        => !string.IsNullOrWhiteSpace(s.GetSetting("ytRefreshToken"));

    /// Desktop loopback OAuth: local server + browser, authorization code flow.
    public static async Task<(bool ok, string message)> ConnectAsync(Store s) {
        // Sign-in needs both credentials; without them nothing is started.
        var clientId = s.GetSetting("ytClientId");
        var clientSecret = s.GetSetting("ytClientSecret");
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
            return (false, "Paste your Google OAuth client id and secret first.");
        // The redirect uses loopback plus a free port, and the exact same string must be sent
        // again as redirect_uri in the token exchange.
        var port = FreePort();
        var redirect = $"http://127.0.0.1:{port}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(redirect);
        try { listener.Start(); }
        catch (Exception ex) { return (false, "Couldn't open the sign-in listener: " + ex.Message); }
        // access_type=offline together with prompt=consent asks Google to return a refresh token,
        // which is the only thing this flow keeps.
        var authUrl = $"{AuthUrl}?client_id={Uri.EscapeDataString(clientId)}&redirect_uri={Uri.EscapeDataString(redirect)}&response_type=code"
            + $"&scope={Uri.EscapeDataString(Scope)}&access_type=offline&prompt=consent";
        // UseShellExecute hands the URL to the default browser.
        try { Process.Start(new ProcessStartInfo(authUrl) { UseShellExecute = true }); }
        catch {
            // This early return happens before the try whose finally stops the listener, so the
            // listener is stopped here.
            listener.Stop();
            return (false, "Couldn't open your browser. Copy this URL manually: " + authUrl);
        }
        try {
            // Only the first request to the listener is handled; if none arrives within ten
            // minutes, the finally block stops the listener.
            var ctxTask = listener.GetContextAsync();
            if (await Task.WhenAny(ctxTask, Task.Delay(TimeSpan.FromMinutes(10))) != ctxTask)
                return (false, "Sign-in timed out — click Connect again and complete it in the tab that opens.");
            var ctx = await ctxTask;
            var code = ctx.Request.QueryString["code"];
            var err = ctx.Request.QueryString["error"];
            // The browser tab gets a result page before the code is checked, so the user sees the
            // outcome either way.
            var page = Encoding.UTF8.GetBytes("<html><body style='font:16px system-ui;text-align:center;padding:60px'>"
                + (code != null ? "✅ Connected to YouTube. You can close this tab and return to ZalveMex."
                               : "❌ Sign-in failed or was cancelled. Return to ZalveMex and try again.")
                + "</body></html>");
            ctx.Response.ContentType = "text/html";
            ctx.Response.OutputStream.Write(page, 0, page.Length);
            ctx.Response.Close();
            // A redirect without code is a refusal; Google's error value, for example
            // access_denied, is appended when present.
            if (code == null)
                return (false, "Sign-in cancelled" + (err != null ? " (" + err + ")" : "") + ".");
            // Exchanges the one-time code at the token endpoint; a failure returns at most 200
            // characters of the response body.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            var form = new FormUrlEncodedContent(new Dictionary<string, string> {
                ["code"] = code, ["client_id"] = clientId, ["client_secret"] = clientSecret,
                ["redirect_uri"] = redirect, ["grant_type"] = "authorization_code"
            });
            var resp = await http.PostAsync(TokenUrl, form);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode) return (false, "Token exchange failed: " + body[..Math.Min(200, body.Length)]);
            using var doc = JsonDocument.Parse(body);
            // Without a refresh_token nothing is saved, so IsConnected stays as it was.
            if (!doc.RootElement.TryGetProperty("refresh_token", out var rt))
                return (false, "No refresh token returned — revoke the app's access in your Google account and Connect again.");
            // Access tokens are not stored; AccessTokenAsync fetches a new one whenever it is
            // needed.
            s.SetSetting("ytRefreshToken", rt.GetString() ?? "");
            return (true, "✅ Connected to YouTube.");
        } catch (Exception ex) {
            return (false, "Connect failed: " + ex.Message);
        } finally { try { listener.Stop(); } catch { } }
    }

    /// <summary>
    /// Clears the token locally only; the grant is not revoked at Google.
    /// </summary>
    public static void Disconnect(Store s) => s.SetSetting("ytRefreshToken", "");

    /// <summary>
    /// Posts the stored refresh token to the token endpoint on each call, with no caching. It
    /// throws when no refresh token is stored, when the exchange fails, or when access_token is
    /// missing or null.
    /// </summary>
    static async Task<string> AccessTokenAsync(Store s) {
        var clientId = s.GetSetting("ytClientId");
        var clientSecret = s.GetSetting("ytClientSecret");
        var refresh = s.GetSetting("ytRefreshToken");
        if (string.IsNullOrWhiteSpace(refresh)) throw new InvalidOperationException("Not connected to YouTube — click Connect first.");
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var form = new FormUrlEncodedContent(new Dictionary<string, string> {
            ["client_id"] = clientId, ["client_secret"] = clientSecret,
            ["refresh_token"] = refresh, ["grant_type"] = "refresh_token"
        });
        var resp = await http.PostAsync(TokenUrl, form);
        var body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException("Token refresh failed: " + body[..Math.Min(200, body.Length)]);
        using var doc = JsonDocument.Parse(body);
        return doc.RootElement.GetProperty("access_token").GetString()
            ?? throw new InvalidOperationException("no access token");
    }

    /// <summary>Sets a custom thumbnail (the editor's thumbnail-layer PNG) for an uploaded video.</summary>
    public static async Task<bool> SetThumbnailAsync(Store s, string videoId, byte[] png) {
        // Returns false for a blank id or an empty image without touching the network.
        if (string.IsNullOrWhiteSpace(videoId) || png == null || png.Length == 0) return false;
        // Token and HTTP errors are logged and reported as false rather than thrown.
        try {
            var token = await AccessTokenAsync(s);
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Thumbnails go to the upload host, with the raw PNG bytes as the request body.
            var url = $"https://www.googleapis.com/upload/youtube/v3/thumbnails/set?videoId={Uri.EscapeDataString(videoId)}";
            using var content = new ByteArrayContent(png);
            content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            var resp = await http.PostAsync(url, content);
            if (resp.IsSuccessStatusCode) return true;
            var txt = await resp.Content.ReadAsStringAsync();
            Log.Write($"thumbnails.set failed ({(int)resp.StatusCode}): {txt[..Math.Min(200, txt.Length)]}");
            return false;
        } catch (Exception ex) { Log.Write("thumbnails.set error: " + ex.Message); return false; }
    }

    /// Resumable upload of a local file → returns the YouTube watch URL.
    public static async Task<string> UploadAsync(Store s, string filePath, string title, string description,
        IEnumerable<string>? tags = null, string privacy = "private") {
        // The file is checked before the token refresh, so a missing file costs no network call.
        if (!File.Exists(filePath)) throw new FileNotFoundException("video not found", filePath);
        var token = await AccessTokenAsync(s);
        // Any other value, including a differently cased one such as "Public", falls back to
        // private.
        if (privacy != "private" && privacy != "unlisted" && privacy != "public") privacy = "private";
        // A null title becomes "Untitled"; the title is trimmed and cut to 100 characters, so a
        // 130-character title keeps its first 100. Only the first 20 tags are sent.
        var meta = new {
            snippet = new {
                title = (title ?? "Untitled").Trim() is { Length: > 100 } t ? t[..100] : (title ?? "Untitled").Trim(),
                description = description ?? "",
                tags = (tags ?? Array.Empty<string>()).Take(20).ToArray(),
                categoryId = "25" // News & Politics
            },
            status = new { privacyStatus = privacy, selfDeclaredMadeForKids = false }
        };
        // This timeout covers the whole upload, including streaming the file.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var json = JsonSerializer.Serialize(meta);
        // Step one of the resumable protocol: the metadata is posted, and the X-Upload headers
        // announce the type and byte length of the file to follow.
        var initReq = new HttpRequestMessage(HttpMethod.Post, UploadUrl)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        var fileLen = new FileInfo(filePath).Length;
        initReq.Content.Headers.Add("X-Upload-Content-Type", "video/*");
        initReq.Content.Headers.Add("X-Upload-Content-Length", fileLen.ToString());
        var initResp = await http.SendAsync(initReq);
        if (!initResp.IsSuccessStatusCode) {
            var txt = await initResp.Content.ReadAsStringAsync();
            throw new InvalidOperationException($"Upload init failed ({(int)initResp.StatusCode}): {txt[..Math.Min(200, txt.Length)]}");
        }
        // Google returns the upload session address in the Location header; without it there is
        // nowhere to send the file.
        var sessionUrl = initResp.Headers.Location
            ?? throw new InvalidOperationException("No resumable upload URL returned.");
        // Step two sends the entire file in one PUT whose Content-Length equals the length
        // announced in step one; a failed PUT throws and is not resumed here.
        using var fs = File.OpenRead(filePath);
        var putReq = new HttpRequestMessage(HttpMethod.Put, sessionUrl) { Content = new StreamContent(fs) };
        putReq.Content.Headers.ContentType = new MediaTypeHeaderValue("video/*");
        putReq.Content.Headers.ContentLength = fileLen;
        var putResp = await http.SendAsync(putReq);
        var body = await putResp.Content.ReadAsStringAsync();
        if (!putResp.IsSuccessStatusCode)
            throw new InvalidOperationException($"Upload failed ({(int)putResp.StatusCode}): {body[..Math.Min(200, body.Length)]}");
        // A successful PUT returns the video resource, and its id forms the watch URL.
        using var doc = JsonDocument.Parse(body);
        var id = doc.RootElement.GetProperty("id").GetString() ?? "";
        return "https://youtube.com/watch?v=" + id;
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free loopback port, which is released again so
    /// HttpListener can take it.
    /// </summary>
    static int FreePort() {
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start(); var p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
    }
}
