using System.Net;
using System.Net.Sockets;
using System.Text;
using Recall;
using Xunit;

namespace Recall.Tests;

// The app's own HTTP server, spoken to over a loopback port the test picks.
public class CaptureServerTests : IDisposable
{
    readonly int _port;
    readonly CaptureServer _server;
    readonly HttpClient _http = new();
    CapturePayload? _ingested;
    readonly List<string> _calls = new();

    public CaptureServerTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start(); _port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        _server = new CaptureServer(_port, "tok123",
            p => { _ingested = p; return "{\"ok\":true,\"chain\":\"Inbox\"}"; },
            () => "Inbox", since => "{\"since\":" + since + "}", () => null, () => "{\"chains\":[]}",
            () => Task.FromResult("{\"ai\":1}"), (r, b) => Task.FromResult("factory " + r),
            b => "remind", (b, ip) => "peer", b => "activate",
            (route, body) => { _calls.Add("read " + route); return "{\"read\":\"" + route + "\"}"; },
            route => "music " + route, id => null, id => null, b => "dev", (r, b, ip) => "share " + r);
        _server.Start();
    }

    public void Dispose() { _server.Dispose(); _http.Dispose(); }

    Task<HttpResponseMessage> Send(HttpMethod m, string path, string? body = null, string? token = null, string? agent = null)
    {
        var req = new HttpRequestMessage(m, $"http://127.0.0.1:{_port}{path}");
        if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        if (token != null) req.Headers.Add(CaptureServer.TokenHeader, token);
        if (agent != null) req.Headers.Add(CaptureServer.AgentHeader, agent);
        return _http.SendAsync(req);
    }

    [Fact]
    public async Task CaptureNeedsThePairingCodeAndReachesIngest()
    {
        var refused = await Send(HttpMethod.Post, "/capture", "{\"type\":\"link\",\"url\":\"https://a.example/x\",\"title\":\"A\"}", "wrong");
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Null(_ingested);

        var ok = await Send(HttpMethod.Post, "/capture", "{\"type\":\"link\",\"url\":\"https://a.example/x\",\"title\":\"A\",\"via\":\"bookmarklet\"}", "tok123");
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        Assert.Contains("\"chain\":\"Inbox\"", await ok.Content.ReadAsStringAsync());
        Assert.Equal(("link", "https://a.example/x", "A", "bookmarklet"), (_ingested!.Type, _ingested.Url, _ingested.Title, _ingested.Via));
    }

    [Fact]
    public async Task RoutesReachTheirHandlersWithTheTokenInTheQuery()
    {
        Assert.Equal("{\"since\":42}", await (await Send(HttpMethod.Get, "/since?t=42&token=tok123")).Content.ReadAsStringAsync());
        Assert.Equal("music lists", await (await Send(HttpMethod.Get, "/music/lists?token=tok123")).Content.ReadAsStringAsync());
        Assert.Equal("share offer", await (await Send(HttpMethod.Post, "/peer/offer?token=tok123", "{}")).Content.ReadAsStringAsync());
        Assert.Equal("factory plan", await (await Send(HttpMethod.Post, "/factory/plan?token=tok123", "{}")).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await Send(HttpMethod.Get, "/nowhere?token=tok123")).StatusCode);
        // The liveness ping and the relay page need no code.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Get, "/ping")).StatusCode);
        Assert.Contains("tok123", await (await Send(HttpMethod.Get, "/grab-post")).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task OutsideAiReadsGoThroughConsentTrimAndTheLedger()
    {
        var outside = new List<string>();
        _server.Consent = (who, route, body) => who == "blocked" ? "{\"ok\":false,\"error\":\"no\"}" : null;
        _server.AgentRead = (route, body) => "{\"secret\":1,\"text\":\"hi\"}";
        _server.AgentTrim = (route, json) => json.Replace("\"secret\":1,", "");
        _server.Outside = (who, route, body) => outside.Add(who + " " + route);

        var no = await (await Send(HttpMethod.Post, "/search", "{\"query\":\"x\"}", "tok123", "blocked")).Content.ReadAsStringAsync();
        Assert.Contains("\"error\":\"no\"", no);
        Assert.Empty(outside);

        var yes = await (await Send(HttpMethod.Post, "/search", "{\"query\":\"x\"}", "tok123", "claude")).Content.ReadAsStringAsync();
        Assert.Equal("{\"text\":\"hi\"}", yes);
        Assert.Equal(new[] { "claude /search" }, outside);

        // Without an agent name the phone's own read handler answers.
        Assert.Equal("{\"read\":\"/search\"}", await (await Send(HttpMethod.Post, "/search", "{}", "tok123")).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task PickerRequestIsTakenOnceByTheExtensionPoll()
    {
        Assert.False(_server.ExtensionEverSeen);
        _server.RequestPicker();
        Assert.True(_server.PickerPending);
        Assert.Equal("{\"picker\":true}", await (await Send(HttpMethod.Get, "/ext/poll?token=tok123")).Content.ReadAsStringAsync());
        Assert.False(_server.PickerPending);
        Assert.True(_server.ExtensionAlive && _server.ExtensionEverSeen);
        Assert.Equal("{\"picker\":false}", await (await Send(HttpMethod.Get, "/ext/poll?token=tok123")).Content.ReadAsStringAsync());
    }
}
