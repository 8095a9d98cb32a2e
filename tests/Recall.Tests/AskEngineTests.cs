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
}
