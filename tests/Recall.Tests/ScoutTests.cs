using Recall;
using Xunit;

namespace Recall.Tests;

public class ScoutTests
{
    [Fact]
    public void TheJudgesVerdictIsReadOutOfProseAndFences()
    {
        var e = ScoutJson.Parse("Sure! Here it is:\n```json\n{\"verdict\":\" keep \",\"score\":\"0.8\",\"n\":3}\n```\nHope that helps.");
        Assert.NotNull(e);
        Assert.Equal("keep", ScoutJson.Str(e!.Value, "verdict"));
        Assert.Equal(0.8, ScoutJson.Num(e.Value, "score"));
        Assert.Equal(3, ScoutJson.Num(e.Value, "n"));
    }

    [Fact]
    public void MissingOrMistypedFieldsReadEmpty()
    {
        var e = ScoutJson.Parse("{\"n\":3,\"s\":\"x\"}")!.Value;
        Assert.Equal("", ScoutJson.Str(e, "n"));       // a number is not a string
        Assert.Equal("", ScoutJson.Str(e, "missing"));
        Assert.Equal(0, ScoutJson.Num(e, "s"));
        Assert.Null(ScoutJson.Parse("no object here"));
        Assert.Null(ScoutJson.Parse("{broken"));
        Assert.Null(ScoutJson.Parse("{\"a\":1} and a stray }"));
    }
}
