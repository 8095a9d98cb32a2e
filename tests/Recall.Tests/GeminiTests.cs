using Recall;
using Xunit;

namespace Recall.Tests;

// Ask Gemini / the free AI (GeminiClient): which model a key is asked with. The service itself can't be had.
public class GeminiTests
{
    static readonly string[] Listed = { "gemini-1.5-flash", "gemini-2.5-flash-lite", "gemini-2.5-flash-preview-05",
        "gemini-2.5-flash", "gemini-2.0-flash", "gemini-2.5-pro", "gemini-2.0-flash-image" };

    [Fact]
    public void TheNewestPlainFlashIsChosenAndTheRestQueueBehindIt()
    {
        Assert.Equal("gemini-2.5-flash", GeminiClient.ChooseFlash(Listed));
        Assert.Equal("gemini-flash-latest", GeminiClient.ChooseFlash(Listed.Append("gemini-flash-latest")));
        Assert.Equal(new[] { "gemini-2.5-flash", "gemini-2.5-flash-preview-05", "gemini-2.5-flash-lite", "gemini-2.0-flash", "gemini-1.5-flash" },
            GeminiClient.FlashFamily(Listed));
    }

    [Fact]
    public async Task AChosenModelStandsForAWeekWithoutAsking()
    {
        Environment.SetEnvironmentVariable("ZALVEMEX_DATA_DIR", Directory.CreateTempSubdirectory("zmx-gemini-").FullName);
        using var store = new Store();
        store.SetSetting("gemini:model", "gemini-2.0-flash|" + DateTime.UtcNow.AddDays(-6).ToString("o"));
        Assert.Equal("gemini-2.0-flash", await GeminiClient.ModelAsync("no-key", store));
    }
}
