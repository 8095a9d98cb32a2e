// STAND-IN for the parcel relay (relay.zalvemex.app /v1/parcels), which can't be had. A small working relay
// kept in memory, speaking the calls Parcel.cs makes: POST /v1/parcels {parts, bytes, fetchKey} → {id, uploadToken};
// PUT /v1/parcels/{id}/{n} (x-upload-token) stores a sealed part; POST …/{id}/seal completes the upload once every
// part is in; GET …/{id}/{n} (x-fetch-key, whose SHA-256 must match the fetchKey given at creation) serves a part of
// a sealed parcel; DELETE …/{id} with either key removes it. It sees only sealed bytes, never a key.
// Point ZALVEMEX_RELAY at Start()'s address. Used in-process by tests/Recall.Tests.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Recall.Stubs;

public sealed class ParcelRelayStub : IDisposable
{
    sealed class Stored
    {
        public required string Token, FetchHash;
        public required byte[]?[] Parts;
        public bool Sealed;
    }

    readonly HttpListener _http = new();
    readonly ConcurrentDictionary<string, Stored> _parcels = new();
    public string BaseUrl { get; }
    public int Count => _parcels.Count;
    public long MaxBytes { get; set; } = 1L << 30;

    public ParcelRelayStub(int port)
    {
        BaseUrl = $"http://127.0.0.1:{port}";
        _http.Prefixes.Add(BaseUrl + "/");
        _http.Start();
        _ = Task.Run(Loop);
    }

    /// <summary>Every stored part of every parcel, for checking that only sealed bytes arrive.</summary>
    public IEnumerable<byte[]> AllParts() => _parcels.Values.SelectMany(p => p.Parts).OfType<byte[]>();

    async Task Loop()
    {
        while (_http.IsListening)
        {
            HttpListenerContext c;
            try { c = await _http.GetContextAsync(); } catch { return; }
            try { await Handle(c); }
            catch (Exception ex) { await Reply(c, 500, new { error = ex.Message }); }
        }
    }

    async Task Handle(HttpListenerContext c)
    {
        var seg = c.Request.Url!.AbsolutePath.Trim('/').Split('/');
        string m = c.Request.HttpMethod;
        string? up = c.Request.Headers["x-upload-token"], fk = c.Request.Headers["x-fetch-key"];
        if (seg is ["health"]) { await Reply(c, 200, new { ok = true }); return; }
        if (seg.Length < 2 || seg[0] != "v1" || seg[1] != "parcels") { await Reply(c, 404, new { error = "no such route" }); return; }

        if (seg.Length == 2 && m == "POST")
        {
            using var doc = JsonDocument.Parse(await new StreamReader(c.Request.InputStream).ReadToEndAsync());
            var r = doc.RootElement;
            int parts = r.GetProperty("parts").GetInt32();
            long bytes = r.GetProperty("bytes").GetInt64();
            if (parts < 1 || parts > 10_000) { await Reply(c, 400, new { error = "bad part count" }); return; }
            if (bytes > MaxBytes) { await Reply(c, 413, new { error = "that parcel is bigger than this relay takes" }); return; }
            var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            _parcels[id] = new Stored { Token = token, FetchHash = r.GetProperty("fetchKey").GetString()!, Parts = new byte[]?[parts] };
            await Reply(c, 200, new { id, uploadToken = token });
            return;
        }
        if (!_parcels.TryGetValue(seg.ElementAtOrDefault(2) ?? "", out var p)) { await Reply(c, 404, new { error = "no such parcel" }); return; }
        bool owner = up == p.Token;
        bool reader = fk is not null && Hash(fk) == p.FetchHash;

        if (seg.Length == 3 && m == "DELETE")
        {
            if (!owner && !reader) { await Reply(c, 403, new { error = "not yours" }); return; }
            _parcels.TryRemove(seg[2], out _);
            await Reply(c, 200, new { ok = true });
            return;
        }
        if (seg.Length == 4 && seg[3] == "seal" && m == "POST")
        {
            if (!owner) { await Reply(c, 403, new { error = "not yours" }); return; }
            if (p.Parts.Any(x => x is null)) { await Reply(c, 409, new { error = "parts are missing" }); return; }
            p.Sealed = true;
            await Reply(c, 200, new { ok = true });
            return;
        }
        if (seg.Length == 4 && int.TryParse(seg[3], out var n))
        {
            if (n < 0 || n >= p.Parts.Length) { await Reply(c, 400, new { error = "no such part" }); return; }
            if (m == "PUT")
            {
                if (!owner) { await Reply(c, 403, new { error = "not yours" }); return; }
                if (p.Sealed) { await Reply(c, 409, new { error = "already sealed" }); return; }
                using var ms = new MemoryStream();
                await c.Request.InputStream.CopyToAsync(ms);
                p.Parts[n] = ms.ToArray();
                await Reply(c, 200, new { ok = true });
                return;
            }
            if (m == "GET")
            {
                if (!reader) { await Reply(c, 403, new { error = "wrong key" }); return; }
                if (!p.Sealed) { await Reply(c, 404, new { error = "not ready" }); return; }
                c.Response.StatusCode = 200;
                c.Response.ContentType = "application/octet-stream";
                await c.Response.OutputStream.WriteAsync(p.Parts[n]!);
                c.Response.Close();
                return;
            }
        }
        await Reply(c, 405, new { error = "method not allowed" });
    }

    static string Hash(string hexKey)
    {
        try { return Convert.ToHexString(SHA256.HashData(Convert.FromHexString(hexKey))).ToLowerInvariant(); }
        catch { return ""; }
    }

    static async Task Reply(HttpListenerContext c, int status, object body)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
        c.Response.StatusCode = status;
        c.Response.ContentType = "application/json";
        await c.Response.OutputStream.WriteAsync(bytes);
        c.Response.Close();
    }

    public void Dispose() { try { _http.Stop(); _http.Close(); } catch { } }
}
