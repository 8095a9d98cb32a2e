// Stand-in for the Ollama server (http://127.0.0.1:11434) that AskEngine talks to; for tests only.
// It speaks Ollama's own shapes: POST /api/chat → {"model","message":{"role":"assistant","content"},"done":true}
// with the content the test hands it, POST /api/generate → {"model","response","done":true} likewise, and
// GET /api/tags → the model names the test hands it. It thinks nothing itself. Requests are kept in Requests so a test can read what was sent.
using System.Net;
using System.Text;
using System.Text.Json;

namespace Recall.Stubs;

public sealed class OllamaStub : IDisposable
{
    readonly HttpListener _http = new();
    readonly Func<string, string> _reply;
    readonly string[] _models;
    public List<string> Requests { get; } = new();

    /// <param name="reply">The assistant's content for a chat request, given the request body.</param>
    public OllamaStub(Func<string, string> reply, params string[] models)
    {
        _reply = reply; _models = models;
        _http.Prefixes.Add("http://127.0.0.1:11434/");
        _http.Prefixes.Add("http://localhost:11434/");     // AiResearch names the host so
        _http.Start();
        _ = Task.Run(Serve);
    }

    async Task Serve()
    {
        while (_http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _http.GetContextAsync(); } catch { return; }
            string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            lock (Requests) Requests.Add(body);
            object answer = ctx.Request.Url!.AbsolutePath switch
            {
                "/api/chat" => new { model = JsonDocument.Parse(body).RootElement.GetProperty("model").GetString(),
                                     message = new { role = "assistant", content = _reply(body) }, done = true },
                "/api/generate" => new { model = JsonDocument.Parse(body).RootElement.GetProperty("model").GetString(),
                                         response = _reply(body), done = true },
                "/api/tags" => new { models = _models.Select(m => new { name = m, model = m }) },
                _ => new { error = "not found" },
            };
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    public void Dispose() { try { _http.Stop(); _http.Close(); } catch { } }
}
