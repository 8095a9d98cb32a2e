using Recall;
using Xunit;

namespace Recall.Tests;

// App.OnStartup refuses to open the vault when the app's local-data writes are redirected into
// another package's LocalCache. On Linux the local-data folder follows XDG_DATA_HOME; a package
// whose LocalCache\Local is a link back to it is what a redirected view looks like.
[Collection("DataDir")]
public class SandboxGuardTests
{
    private static T WithLocalData<T>(string dir, Func<T> run)
    {
        var was = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        try { return run(); }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", was); }
    }

    [Fact]
    public void PlainLocalDataIsNotRedirectedAndLeavesNoProbe()
    {
        var home = Directory.CreateTempSubdirectory("zalvemex-sbx-").FullName;
        Directory.CreateDirectory(Path.Combine(home, "Packages", "Other.App_1x2y3z", "LocalCache", "Local"));
        Assert.Null(WithLocalData(home, SandboxGuard.RedirectedInto));
        Assert.Empty(Directory.GetFiles(home, "zalvemex-sbx-probe-*"));
    }

    [Fact]
    public void ProbeSeenInsideAPackageNamesThatPackage()
    {
        var home = Directory.CreateTempSubdirectory("zalvemex-sbx-").FullName;
        var cache = Path.Combine(home, "Packages", "Launcher.Wrap_8wekyb3d8bbwe", "LocalCache");
        Directory.CreateDirectory(cache);
        Directory.CreateSymbolicLink(Path.Combine(cache, "Local"), home);
        Assert.Equal("Launcher.Wrap_8wekyb3d8bbwe", WithLocalData(home, SandboxGuard.RedirectedInto));
    }
}
