using Recall;
using Xunit;

namespace Recall.Tests;

public class VideoTests
{
    const string Reply = """
        Here's the plan.
        ```json
        {"thesis":"Carving shaped cultures","hook":"One chisel, ten thousand years",
         "segments":[{"title":"Origins","role":"set up","beats":["first tools","stone"],"handoff":"then metal"},
                     {"title":"Metal","role":"turn","beats":["bronze"],"handoff":"ignored at the end"}]}
        ```
        """;

    [Fact]
    public void AStoryPlanIsParsedAndEachSectionGetsItsPart()
    {
        var plan = StoryPlanner.Parse(Reply)!;
        Assert.Equal("Carving shaped cultures", plan.Thesis);
        Assert.Equal(new[] { "Origins", "Metal" }, plan.Segments.Select(s => s.Title));
        var first = StoryPlanner.ContextFor(plan, 0);
        Assert.Contains("OPEN THE VIDEO WITH THIS HOOK: One chisel", first);
        Assert.Contains("LEAD INTO THE NEXT SEGMENT: then metal", first);
        var last = StoryPlanner.ContextFor(plan, 1);
        Assert.DoesNotContain("HOOK", last);
        Assert.DoesNotContain("LEAD INTO", last);                 // no next section after the last
        Assert.Contains("(\"Origins\") already covered: first tools; stone", last);
        Assert.Equal("", StoryPlanner.ContextFor(plan, 2));
    }

    [Fact]
    public void SectionsFindTheirSegmentByTitleBeforeOrder()
    {
        var plan = StoryPlanner.Parse(Reply)!;
        Assert.Equal(1, StoryPlanner.IndexOf(plan, "metal", 0));
        Assert.Equal(0, StoryPlanner.IndexOf(plan, "Unknown", 0));
        Assert.Equal(-1, StoryPlanner.IndexOf(plan, "Unknown", 5));
        Assert.Null(StoryPlanner.Parse("no json at all"));
        Assert.Empty(StoryPlanner.Parse("{\"thesis\":\"t\"}")!.Segments);
    }

    [Fact]
    public void PaceWordsMapToTheEditPace()
    {
        Assert.Equal(VideoKit.Pace.Fast, VideoKit.ParsePace(" Punchy "));
        Assert.Equal(VideoKit.Pace.Cinematic, VideoKit.ParsePace("epic"));
        Assert.Equal(VideoKit.Pace.Slow, VideoKit.ParsePace("slow"));
        Assert.Equal(VideoKit.Pace.Medium, VideoKit.ParsePace(null!));
    }

    [Fact]
    public void ChaptersStartAtZeroAndCountOnInMinutes()
    {
        Assert.Equal("0:00 Intro\n0:05 Origins\n1:15 Metal",
            VideoKit.ChapterList(new[] { ("Origins", 70.0), ("Metal", 3000.0) }, 5).ReplaceLineEndings("\n"));
        Assert.Equal("0:00 Only", VideoKit.ChapterList(new[] { ("Only", 10.0) }));
    }

    [Fact]
    public void CaptionsComeInSixWordCuesWrittenAsSrt()
    {
        var cues = new List<(double s, double e, string t)>();
        VideoKit.AddCaptionCues(cues, "one two three four five six seven eight nine ten eleven twelve", 3600, 3606);
        VideoKit.AddCaptionCues(cues, "ignored", 5, 5);      // an empty span adds nothing
        Assert.Equal(2, cues.Count);
        Assert.Equal((3600.0, 3603.0, "one two three four five six"), cues[0]);
        var srt = Path.Combine(Path.GetTempPath(), $"zmx-{Guid.NewGuid():N}.srt");
        try
        {
            VideoKit.WriteSrt(new[] { (3661.5, 3662.9996, "Hello") }, srt);
            Assert.Equal("1\n01:01:01,500 --> 01:01:02,999\nHello\n\n", File.ReadAllText(srt).ReplaceLineEndings("\n"));
        }
        finally { File.Delete(srt); }
    }

    // The video's look: the chosen pack with the project's overrides laid over a copy of it.
    [Fact]
    public void TheProjectStyleIsThePackWithItsOverrides()
    {
        Environment.SetEnvironmentVariable("ZALVEMEX_DATA_DIR", Directory.CreateTempSubdirectory("zmx-style-").FullName);
        using var store = new Store();
        store.SetSetting("stylePack", " DOC ");
        foreach (var (k, v) in new[] { ("sp.pace", "fast"), ("sp.kenBurnsZoom", "1.5"), ("sp.grain", "heavy"), ("sp.letterbox", "true"), ("sp.sfx", "1") })
            store.SetSetting(k, v);
        var p = StylePack.Effective(store);
        Assert.Equal(("documentary", VideoKit.Pace.Fast, 1.5, 9.0, false, true), (p.Id, p.Pace, p.KenBurnsZoom, p.Grain, p.Letterbox, p.Sfx));
        Assert.Equal(1.06, StylePack.Documentary.KenBurnsZoom);
        StylePack.ClearOverrides(store);
        Assert.Same(StylePack.Documentary, StylePack.Effective(store));
        store.SetSetting("stylePack", "unknown");
        Assert.Same(StylePack.NewsExplainer, StylePack.Effective(store));
    }
}
