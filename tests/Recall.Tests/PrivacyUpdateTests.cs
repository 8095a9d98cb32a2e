using Recall;
using Xunit;

namespace Recall.Tests;

public class PrivacyUpdateTests
{
    // What is typed into the never-record box is kept as the thing's name.
    [Theory]
    [InlineData("https://www.mybank.com/login?x=1", "mybank.com")]
    [InlineData("www.example.org/path", "example.org")]
    [InlineData(@"C:\Program Files\Quicken\qw.exe", "qw")]
    [InlineData("  Quicken  ", "Quicken")]
    public void NeverRecordEntriesAreBoiledDownToTheirName(string typed, string kept) =>
        Assert.Equal(kept, Privacy.CleanNever(typed));

    // Three launches of an updated version, each within two minutes of the last, roll it back.
    [Fact]
    public void OnlyRapidRelaunchesCountAsACrashLoop()
    {
        var now = new DateTime(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);
        var rapid = new List<DateTime> { now.AddMinutes(-3), now.AddMinutes(-2), now.AddMinutes(-1) };
        Assert.True(UpdateService.IsCrashLoop(rapid, now));
        var spread = new List<DateTime> { now.AddHours(-5), now.AddMinutes(-2), now.AddMinutes(-1) };
        Assert.False(UpdateService.IsCrashLoop(spread, now));
        Assert.False(UpdateService.IsCrashLoop(rapid.Skip(1).ToList(), now));
    }

    // The start's rollback guard as App.OnStartup runs it: the version before an update is the
    // target, and only the fourth quick launch of the updated version asks for the rollback.
    [Fact]
    public void QuickRelaunchesOfAnUpdatedVersionAskForTheOneBefore()
    {
        Environment.SetEnvironmentVariable("ZALVEMEX_DATA_DIR", Directory.CreateTempSubdirectory("zmx-update-").FullName);
        using var store = new Store();
        store.SetSetting("update:version", "0.9.0");            // what ran before this version
        for (int launch = 0; launch < 3; launch++)
        {
            Assert.False(UpdateService.ShouldRollBackOnLaunch(store, out _));
            UpdateService.RememberVersion(store);
            UpdateService.MarkLaunchAttempt(store);
        }
        Assert.True(UpdateService.ShouldRollBackOnLaunch(store, out var target));
        Assert.Equal("0.9.0", target);
    }
}
