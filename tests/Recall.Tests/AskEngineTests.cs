using Recall;
using Recall.Stubs;
using Xunit;

namespace Recall.Tests;

// One class: the stand-in Ollama owns port 11434 while a test runs.
public class AskEngineTests
{
    [Fact]
    public async Task PlannerReplyBecomesAPlan()
    {
        using var ollama = new OllamaStub(_ => "<think>they want films</think>Here you go: " +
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
        using var ollama = new OllamaStub(_ => "I am not sure what you mean.");
        Assert.Null(await AskEngine.PlanAsync("hmm"));
    }

    [Fact]
    public async Task ChainNamingRejectsOnlyAnExplicitFalse()
    {
        string reply = "{\"name\":\"Tax Papers\",\"why\":\"All 2023 tax forms.\",\"worth\":false}";
        using var ollama = new OllamaStub(_ => reply);
        Assert.Equal(("Tax Papers", "All 2023 tax forms.", false), await AskEngine.NameChainAsync("w2.pdf 1099.pdf"));
        reply = "{\"name\":\"Trip\",\"why\":\"\",\"worth\":\"no\"}";
        Assert.Equal(("Trip", "", true), await AskEngine.NameChainAsync("a b"));
        reply = "no json here";
        Assert.Null(await AskEngine.NameChainAsync("a b"));
    }

    // Ask my blocks: the answer comes back without its thinking and citation marks, and only
    // blocks that were sent count as cited.
    [Fact]
    public async Task AnAnswerCitesOnlyTheBlocksItWasGiven()
    {
        using var ollama = new OllamaStub(_ => "<think>the bill says it</think>The plumber charged $180 [block 7] [block 99].");
        var blocks = new List<(Block, string, string?)>
        {
            (new Block { Id = 7, Title = "Plumber invoice", OcrText = "Invoice total $180" }, "House", null),
            (new Block { Id = 8, Title = "Grocery list", OcrText = "eggs milk" }, "", null),
        };
        var r = await AskEngine.AskAsync("what did the plumber charge?", blocks);
        Assert.Equal("The plumber charged $180.", r.Answer);
        Assert.Equal(new long[] { 7 }, r.CitedIds);
        Assert.Contains("[block 7] Plumber invoice", ollama.Requests.Single());
    }

    // Captions for pictures lose the model's lead-in; digests are one line, without quotes.
    [Fact]
    public async Task CaptionsAndDigestsAreOneCleanLine()
    {
        string reply = "Here's a description of the image:\nA red kayak on a dock.";
        using var ollama = new OllamaStub(_ => reply);
        Assert.Equal("A red kayak on a dock.", await AskEngine.SeeAsync(new byte[] { 1, 2, 3 }));
        reply = "<think>hmm</think>\"Dentist bill from Dr Ray,\nMarch 2026, $120\"";
        Assert.Equal("Dentist bill from Dr Ray, March 2026, $120", await AskEngine.DigestAsync("bill", null, "ocr"));
        reply = "   ";
        Assert.Null(await AskEngine.SeeAsync(new byte[] { 1 }));
    }

    // A receipt's total is the first amount with two decimals; a decimal comma becomes a dot.
    [Fact]
    public async Task AReceiptTotalIsReadOrRefused()
    {
        string reply = "Total: 175.84";
        using var ollama = new OllamaStub(_ => reply);
        Assert.Equal("175.84", await AskEngine.ReadTotalAsync(new byte[] { 1 }));
        reply = "12,50";
        Assert.Equal("12.50", await AskEngine.ReadTotalAsync(new byte[] { 1 }));
        reply = "Total: 1,234.56";   // the thousands comma breaks the run: the amount after it is read
        Assert.Equal("234.56", await AskEngine.ReadTotalAsync(new byte[] { 1 }));
        reply = "NONE";
        Assert.Null(await AskEngine.ReadTotalAsync(new byte[] { 1 }));
    }

    // AI research on a block, local motor: the first installed model gets the skill and the notes.
    [Fact]
    public async Task LocalResearchUsesTheFirstInstalledModel()
    {
        using var store = TempStore();
        using var ollama = new OllamaStub(_ => "  Herons hunt by standing still.  ", "llama3.2:3b", "qwen3:8b");
        Assert.Equal("Herons hunt by standing still.", await AiResearch.RunAsync("ollama", "heron notes", store, "Find facts."));
        var sent = ollama.Requests.Last();
        Assert.Contains("\"model\":\"llama3.2:3b\"", sent);
        Assert.Contains("Find facts.\\n\\nNOTES:\\nheron notes", sent);
    }

    // The paid motors refuse without the user's own key; a motor nobody knows is an error.
    [Fact]
    public async Task ResearchWithoutAKeyOrAServerIsRefused()
    {
        foreach (var env in new[] { "ANTHROPIC_API_KEY", "OPENAI_API_KEY", "GEMINI_API_KEY" }) Environment.SetEnvironmentVariable(env, null);
        using var store = TempStore();
        foreach (var motor in new[] { "claude", "openai", "gemini" })
            Assert.Contains("key", (await Assert.ThrowsAsync<InvalidOperationException>(() => AiResearch.RunAsync(motor, "x", store))).Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => AiResearch.RunAsync("Claude", "x", store));
        using (new OllamaStub(_ => "unused"))     // a server with no models pulled
            Assert.Contains("isn't running", (await Assert.ThrowsAsync<InvalidOperationException>(() => AiResearch.RunAsync("ollama", "x", store))).Message);
    }

    static Store TempStore()
    {
        Environment.SetEnvironmentVariable("ZALVEMEX_DATA_DIR", Directory.CreateTempSubdirectory("zmx-ai-").FullName);
        return new Store();
    }
}
