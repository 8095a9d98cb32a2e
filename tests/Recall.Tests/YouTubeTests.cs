using Recall;
using Xunit;

namespace Recall.Tests;

public class YouTubeTests
{
    [Theory]
    [InlineData("https://www.youtube.com/watch?v=dQw4w9WgXcQ&t=42", "dQw4w9WgXcQ")]
    [InlineData("https://youtu.be/dQw4w9WgXcQ?si=abc", "dQw4w9WgXcQ")]
    [InlineData("https://www.youtube.com/shorts/dQw4w9WgXcQ", "dQw4w9WgXcQ")]
    [InlineData("https://music.youtube.com/watch?list=RD1&v=dQw4w9WgXcQ", "dQw4w9WgXcQ")]
    [InlineData("https://www.youtube.com/@somechannel", null)]
    [InlineData("https://www.youtube.com/playlist?list=PL123", null)]
    [InlineData("https://vimeo.com/12345678901", null)]
    public void AVideoIsKnownByItsId(string url, string? id)
    {
        Assert.Equal(id, YouTubeAudio.VideoIdOf(url));
        Assert.Equal(id is null ? null : "https://www.youtube.com/watch?v=" + id, YouTubeAudio.NormalizeYouTube(url));
    }

    [Fact]
    public void SongLinksAreRecognised()
    {
        Assert.True(YouTubeAudio.LooksLikeYouTube("https://youtu.be/abc"));
        Assert.True(YouTubeAudio.LooksLikeYouTube("https://music.youtube.com/playlist"));
        Assert.False(YouTubeAudio.LooksLikeYouTube("https://example.com/watch"));
        Assert.False(YouTubeAudio.LooksLikeYouTube(null));
    }

    [Fact]
    public void ClipTimesReadSecondsMinutesAndHours()
    {
        Assert.True(YouTubeAudio.TryParseTime("1:02:03", out var a));
        Assert.Equal(3723, a);
        Assert.True(YouTubeAudio.TryParseTime(" 90 ", out var b));
        Assert.Equal(90, b);
        Assert.False(YouTubeAudio.TryParseTime("1:2:3:4", out _));
        Assert.False(YouTubeAudio.TryParseTime("1:-5", out _));
        Assert.False(YouTubeAudio.TryParseTime("", out _));
        Assert.Equal("01:02:03", YouTubeAudio.FormatTime(3723));
    }

    [Fact]
    public void DownloaderErrorsBecomeOneHumanLine()
    {
        Assert.StartsWith("the downloader needs a JavaScript runtime",
            YouTubeAudio.DiagnoseFixable("ERROR: Video unavailable; no JavaScript runtime found"));
        Assert.Equal("that video is private", YouTubeAudio.DiagnoseFixable("ERROR: Private video"));
        Assert.Null(YouTubeAudio.DiagnoseFixable("HTTP Error 403 in id x403y"));   // a bare 403 is no stale tool
        Assert.Null(YouTubeAudio.DiagnoseFixable("something else"));
    }
}
