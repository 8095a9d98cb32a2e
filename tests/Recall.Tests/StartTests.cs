using Recall;
using Xunit;

namespace Recall.Tests;

// The start's rule that runs without WPF: run-at-login is ON by default once, and a decision stands.
// (On Linux the Run key can't be written; the decision kept in the vault is what these check.)
[Collection("DataDir")]
public class StartTests
{
    public StartTests() =>
        Environment.SetEnvironmentVariable("ZALVEMEX_DATA_DIR", Directory.CreateTempSubdirectory("zalvemex-start-").FullName);

    [Fact]
    public void FreshInstallRecordsTheOneTimeDefault()
    {
        using var store = new Store();
        StartupEntry.ApplyDefaultOnce(store);
        Assert.Equal("1", store.GetSetting("startWithWindows"));
    }

    [Fact]
    public void DeclinedStartupIsNeverTurnedBackOn()
    {
        using var store = new Store();
        store.SetSetting("startWithWindows", "0");
        StartupEntry.ApplyDefaultOnce(store);
        Assert.Equal("0", store.GetSetting("startWithWindows"));
    }
}
