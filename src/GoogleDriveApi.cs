using System.Net.Http;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Recall;

/// <summary>
/// The Google Drive API with the user's own OAuth client (desktop loopback sign-in, read-only
/// scope): finds files by name or content for dossiers. The refresh token is kept in
/// drive-token.txt in the data folder.
/// </summary>
public sealed class GoogleDriveApi
{
    public sealed record DriveHit(string Name, string Url, DateTime? Modified);

    const string Scope = "https://www.googleapis.com/auth/drive.readonly";
    const string AuthUrl = "https://accounts.google.com/o/oauth2/v2/auth";
    const string TokenUrl = "https://oauth2.googleapis.com/token";
    string? _clientId, _clientSecret, _refresh, _access;
    DateTime _accessUntil;

    public bool Connected => !string.IsNullOrEmpty(_refresh);

    static string TokenFile(string dataDir) => Path.Combine(dataDir, "drive-token.txt");

    /// <summary>Reconnects with a refresh token saved by an earlier sign-in, if there is one.</summary>
    public async Task TryResumeAsync(string clientId, string clientSecret, string dataDir)
    {
        var f = TokenFile(dataDir);
        if (!File.Exists(f)) return;
        _clientId = clientId; _clientSecret = clientSecret;
        _refresh = File.ReadAllText(f).Trim();
        if (_refresh.Length == 0) { _refresh = null; return; }
        await AccessTokenAsync(default);   // proves the saved token still works
    }

    /// <summary>Opens the browser for Google sign-in and keeps the refresh token; throws on failure.</summary>
    public async Task ConnectAsync(string clientId, string clientSecret, string dataDir, CancellationToken ct)
    {
        int port;
        using (var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
        var redirect = $"http://127.0.0.1:{port}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(redirect);
        listener.Start();
        try
        {
            var url = $"{AuthUrl}?client_id={Uri.EscapeDataString(clientId)}&redirect_uri={Uri.EscapeDataString(redirect)}&response_type=code"
                    + $"&scope={Uri.EscapeDataString(Scope)}&access_type=offline&prompt=consent";
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            var ctxTask = listener.GetContextAsync();
            if (await Task.WhenAny(ctxTask, Task.Delay(TimeSpan.FromMinutes(10), ct)) != ctxTask)
                throw new TimeoutException("Sign-in timed out.");
            var ctx = await ctxTask;
            string? code = ctx.Request.QueryString["code"];
            var page = Encoding.UTF8.GetBytes("<html><body style='font:16px system-ui;text-align:center;padding:60px'>"
                + (code != null ? "✅ Google Drive connected. You can close this tab." : "❌ Sign-in failed or was cancelled.") + "</body></html>");
            ctx.Response.ContentType = "text/html";
            ctx.Response.OutputStream.Write(page);
            ctx.Response.Close();
            if (code == null) throw new InvalidOperationException("Sign-in cancelled (" + ctx.Request.QueryString["error"] + ").");
            using var doc = await PostTokenAsync(new()
            {
                ["code"] = code, ["client_id"] = clientId, ["client_secret"] = clientSecret,
                ["redirect_uri"] = redirect, ["grant_type"] = "authorization_code",
            }, ct);
            if (!doc.RootElement.TryGetProperty("refresh_token", out var rt))
                throw new InvalidOperationException("No refresh token returned — revoke the app's access in your Google account and connect again.");
            _clientId = clientId; _clientSecret = clientSecret; _refresh = rt.GetString();
            Remember(doc.RootElement);
            File.WriteAllText(TokenFile(dataDir), _refresh ?? "");
        }
        finally { try { listener.Stop(); } catch { } }
    }

    public void SignOut(string dataDir)
    {
        _refresh = _access = null;
        try { File.Delete(TokenFile(dataDir)); } catch { }
    }

    /// <summary>Files whose name or text holds the topic, newest first; empty when not connected or on error.</summary>
    public async Task<List<DriveHit>> SearchAsync(string topic, int max)
    {
        var hits = new List<DriveHit>();
        if (!Connected || string.IsNullOrWhiteSpace(topic)) return hits;
        try
        {
            string esc = topic.Replace("\\", "\\\\").Replace("'", "\\'");
            string q = $"(name contains '{esc}' or fullText contains '{esc}') and trashed = false";
            string url = "https://www.googleapis.com/drive/v3/files?pageSize=" + Math.Clamp(max, 1, 100)
                       + "&fields=files(name,webViewLink,modifiedTime)&q=" + Uri.EscapeDataString(q);
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await AccessTokenAsync(default));
            using var doc = JsonDocument.Parse(await http.GetStringAsync(url));
            foreach (var f in doc.RootElement.GetProperty("files").EnumerateArray())
            {
                DateTime? mod = f.TryGetProperty("modifiedTime", out var m) && m.TryGetDateTime(out var d) ? d : null;
                hits.Add(new DriveHit(f.GetProperty("name").GetString() ?? "",
                    f.TryGetProperty("webViewLink", out var l) ? l.GetString() ?? "" : "", mod));
            }
        }
        catch (Exception ex) { Log.Write("[drive] search: " + ex.Message); }
        return hits;
    }

    async Task<string> AccessTokenAsync(CancellationToken ct)
    {
        if (_access != null && DateTime.UtcNow < _accessUntil) return _access;
        if (_refresh == null || _clientId == null || _clientSecret == null) throw new InvalidOperationException("Google Drive is not connected.");
        using var doc = await PostTokenAsync(new()
        {
            ["client_id"] = _clientId, ["client_secret"] = _clientSecret,
            ["refresh_token"] = _refresh, ["grant_type"] = "refresh_token",
        }, ct);
        Remember(doc.RootElement);
        return _access!;
    }

    void Remember(JsonElement tok)
    {
        _access = tok.GetProperty("access_token").GetString();
        int secs = tok.TryGetProperty("expires_in", out var e) && e.TryGetInt32(out var s) ? s : 3600;
        _accessUntil = DateTime.UtcNow.AddSeconds(secs - 60);
    }

    static async Task<JsonDocument> PostTokenAsync(Dictionary<string, string> form, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var resp = await http.PostAsync(TokenUrl, new FormUrlEncodedContent(form), ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException("Google token request failed: " + body[..Math.Min(200, body.Length)]);
        return JsonDocument.Parse(body);
    }
}
