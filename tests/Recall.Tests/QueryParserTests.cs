using Recall;
using Xunit;

namespace Recall.Tests;

public class QueryParserTests
{
    [Theory]
    [InlineData("give me 8 files", 8)]
    [InlineData("the top ten photos", 10)]
    [InlineData("a dozen receipts please", 12)]
    [InlineData("5 pdfs are pictures of my children", 5)]
    [InlineData("give me 900 songs", 500)]          // capped
    public void CountWordsReadsTheAskedCount(string q, int want) => Assert.Equal(want, CountWords.Parse(q));

    [Theory]
    [InlineData("give me 5 GB of disk")]            // a unit, not a count
    [InlineData("show 4k video")]
    [InlineData("what did I pay in 2023")]
    [InlineData("")]
    public void CountWordsIgnoresUnitsAndBareNumbers(string q) => Assert.Null(CountWords.Parse(q));

    [Fact]
    public void KeywordSuggestPrefersTitleWordsInTitleOrder()
    {
        var k = KeywordSuggest.From("Sourdough starter feeding schedule - Google Chrome", "https://www.bakery.example/bread/sourdough",
            "sourdough sourdough starter flour water flour login cookies");
        Assert.Equal("sourdough starter feeding", k);   // title words that recur get the bonus; the browser tail and "login" are dropped
    }

    [Fact]
    public void KeywordSuggestFromSpeechUsesTheFirstSentence()
    {
        Assert.Equal("remember call dentist", KeywordSuggest.FromSpeech("Remember to call the dentist. Also buy milk and eggs and bread."));
        Assert.Equal("", KeywordSuggest.FromSpeech("  "));
    }
}
