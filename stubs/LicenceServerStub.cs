// STAND-IN for the ZalveMex licence server (zalvemex.app /api/licence and /api/manage), which can't be had.
// It refuses every key: /api/licence answers 403 with no state (Pro.AskAsync reads that as "no usable answer",
// so nothing is licensed), /api/manage answers 403 with an error line. It never hands out a key or a paid state.
// Point the app's "pro:licenceBase" setting at Start()'s address. Used in-process by tests/Recall.Tests.
using System.Net;
using System.Text;

namespace Recall.Stubs;

public sealed class LicenceServerStub : IDisposable
{
    readonly HttpListener _http = new();
    public string BaseUrl { get; }
    public int Requests;

    public LicenceServerStub(int port)
    {
        BaseUrl = $"http://127.0.0.1:{port}";
        _http.Prefixes.Add(BaseUrl + "/");
        _http.Start();
        _ = Task.Run(Loop);
    }

    async Task Loop()
    {
        while (_http.IsListening)
        {
            HttpListenerContext c;
            try { c = await _http.GetContextAsync(); } catch { return; }
            Interlocked.Increment(ref Requests);
            var body = Encoding.UTF8.GetBytes("{\"error\":\"this licence server stand-in refuses every key\"}");
            c.Response.StatusCode = 403;
            c.Response.ContentType = "application/json";
            await c.Response.OutputStream.WriteAsync(body);
            c.Response.Close();
        }
    }

    public void Dispose() { try { _http.Stop(); _http.Close(); } catch { } }
}
