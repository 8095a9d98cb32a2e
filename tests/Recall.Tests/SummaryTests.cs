using Recall;
using Xunit;

namespace Recall.Tests;

public class SummaryTests
{
    [Fact]
    public void AChainSummaryKeepsTheSentencesAboutItsSubjectInReadingOrder()
    {
        var texts = new List<string>
        {
            "Solar panels convert sunlight into electricity for the house. The cat sat on the warm mat today.",
            "Modern solar panels lose some efficiency in the heat of summer. Panels facing south collect the most sunlight.",
            "   ",
        };
        var r = Summarizer.Summarize(texts);
        Assert.Equal(3, r.BlockCount);
        Assert.Contains("solar", r.KeyTerms);
        Assert.Contains("panels", r.KeyTerms);
        Assert.Equal("Solar panels convert sunlight into electricity for the house.", r.Points[0]);
        Assert.Equal("Panels facing south collect the most sunlight.", r.Points[1]);
        Assert.DoesNotContain(r.Points, p => p.Contains("cat"));
        Assert.Empty(Summarizer.Summarize(new List<string> { "too short" }).Points);
    }

    [Fact]
    public void AHeadlineIsTheFirstReadableLineCutAtAWord()
    {
        Assert.Equal("Quarterly report draft", Summarizer.Headline("|| 12:04 ||\n  Quarterly   report draft \nmore", 64));
        Assert.Equal("Quarterly report…", Summarizer.Headline("Quarterly report draft for the board", 20));
        Assert.Null(Summarizer.Headline("123 456\n--", 64));
    }

    [Fact]
    public async Task WithoutAKeyTheScriptIsDraftedFromTheMaterial()
    {
        var material = "- A short one\n- The first carving tools were made of flint and bone.\n" + new string('w', 10) + " " + string.Join(" ", Enumerable.Repeat("long", 80));
        var script = await ScriptGen.WriteAsync("", "calm", "Origins", material);
        Assert.StartsWith("Origins. The first carving tools were made of flint and bone. ", script);
        Assert.DoesNotContain("A short one", script);
        Assert.True(script.Length < "Origins. ".Length + 60 + 245);   // the long line is cut near 240 at a word
        Assert.EndsWith("long.", script);
    }
}
