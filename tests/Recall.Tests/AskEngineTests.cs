using Recall;
using System.Net;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Recall.Tests;

// One class: the test's Ollama listener owns port 11434 while a test runs. AskEngine's reading of
// the model's answer is what is tested; the listener hands back the answer each test names.
public class AskEngineTests
{
    [Fact]
    public async Task PlannerReplyBecomesAPlan()
    {
        using var ollama = new ModelReply(_ => "<think>they want films</think>Here you go: " +
            "{\"action\":\"BUILD_CHAIN\",\"kinds\":[\"video\",\"\"],\"min_mb\":200,\"name_terms\":[],\"topic_terms\":[\"holiday\"],\"chain_title\":\"🎬 Movies\",\"reply\":\"\"}");
        var plan = await AskEngine.PlanAsync("list my movies");
        Assert.NotNull(plan);
        Assert.Equal("build_chain", plan!.Action);
        Assert.Equal(new[] { "video" }, plan.Kinds);          // blank entries dropped
        Assert.Equal(200, plan.MinMb);
        Assert.Equal(new[] { "holiday" }, plan.TopicTerms);
        Assert.Equal("🎬 Movies", plan.ChainTitle);
        Assert.Null(plan.Options);                             // a missing list stays null
        Assert.Contains("list my movies", ollama.Requests.Single());
    }

    [Fact]
    public async Task PlannerWithoutJsonGivesNull()
    {
        using var ollama = new ModelReply(_ => "I am not sure what you mean.");
        Assert.Null(await AskEngine.PlanAsync("hmm"));
    }

    [Fact]
    public async Task ChainNamingRejectsOnlyAnExplicitFalse()
    {
        string reply = "{\"name\":\"Tax Papers\",\"why\":\"All 2023 tax forms.\",\"worth\":false}";
        using var ollama = new ModelReply(_ => reply);
        Assert.Equal(("Tax Papers", "All 2023 tax forms.", false), await AskEngine.NameChainAsync("w2.pdf 1099.pdf"));
        reply = "{\"name\":\"Trip\",\"why\":\"\",\"worth\":\"no\"}";
        Assert.Equal(("Trip", "", true), await AskEngine.NameChainAsync("a b"));
        reply = "no json here";
        Assert.Null(await AskEngine.NameChainAsync("a b"));
    }

    sealed class ModelReply : IDisposable
    {
        readonly HttpListener _http = new();
        readonly Func<string, string> _reply;
        readonly string[] _models;
        public List<string> Requests { get; } = new();

        /// <param name="reply">The assistant's content for a chat request, given the request body.</param>
        public ModelReply(Func<string, string> reply, params string[] models)
        {
            _reply = reply; _models = models;
            _http.Prefixes.Add("http://127.0.0.1:11434/");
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
}
