using Recall;
using Xunit;

namespace Recall.Tests;

[Collection("process-env")]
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

    // The quiet list saved in the vault is read again at start: a site covers its sub-domains,
    // a program matches by name, and neither matches the other kind.
    [Fact]
    public void TheQuietListIsReadBackAtStart()
    {
        var dir = Directory.CreateTempSubdirectory("zmx-quiet-").FullName;
        Environment.SetEnvironmentVariable("ZALVEMEX_DATA_DIR", dir);
        try
        {
            using (var before = new Store())
            {
                Privacy.Load(before);                       // a fresh vault: nothing is off limits
                Assert.False(Privacy.OffLimitsUrl("https://login.mybank.com/"));
                before.SetSetting(Privacy.SettingKey, "mybank.com\nQuicken");   // what the last run saved
            }
            using var store = new Store();
            Privacy.Load(store);
            Assert.True(Privacy.OffLimitsUrl("https://login.mybank.com/accounts"));
            Assert.False(Privacy.OffLimitsUrl("https://notmybank.com/"));
            Assert.True(Privacy.OffLimitsProgram("quicken.exe"));
            Assert.False(Privacy.OffLimitsProgram("mybank.com"));
            Privacy.SaveNever(store, Array.Empty<string>());
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZALVEMEX_DATA_DIR", null);
            try { Directory.Delete(dir, true); } catch { }
        }
    }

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
