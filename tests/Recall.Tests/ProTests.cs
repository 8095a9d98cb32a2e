using Recall;
using Recall.Stubs;
using Xunit;

namespace Recall.Tests;

[Collection("process-env")]
public class ProTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("zmx-pro-").FullName;
    readonly LicenceServerStub _server = new(TestPorts.Free());

    public ProTests() => Environment.SetEnvironmentVariable("ZALVEMEX_DATA_DIR", _dir);

    public void Dispose()
    {
        _server.Dispose();
        Environment.SetEnvironmentVariable("ZALVEMEX_DATA_DIR", null);
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public void AnEndedTrialWithoutAKeyIsTheFreeEdition()
    {
        using var store = new Store();
        store.SetSetting("pro:trialStart", DateTime.UtcNow.AddDays(-(Pro.TrialDays + 1)).ToString("o"));
        Assert.False(Pro.TrialActive(store));
        Assert.Equal(0, Pro.TrialDaysLeft(store));
        Assert.False(Pro.IsActive(store));
        Assert.Equal(Pro.FreeChains, Pro.ChainSlots(store));
    }

    [Fact]
    public async Task TheLicenceServerRefusesAndNothingIsLicensed()
    {
        using var store = new Store();
        store.SetSetting("pro:licenceBase", _server.BaseUrl + "/");
        Assert.Equal(_server.BaseUrl, Pro.LicenceBase(store));
        // A typed key that isn't one is refused locally and never stored.
        Assert.False(Pro.TryActivate(store, "LORE-SABCD-EFGHJ-KMNPQ"));
        Assert.False(Pro.IsLicensed(store));
        Assert.Null(await Pro.AskAsync(Pro.LicenceBase(store), "LORE-SABCD-EFGHJ-KMNPQ", true));
        var (url, error) = await Pro.ManageUrlAsync(Pro.LicenceBase(store), "LORE-SABCD-EFGHJ-KMNPQ");
        Assert.Null(url);
        Assert.False(string.IsNullOrEmpty(error));
        Assert.Equal(2, _server.Requests);
        // An answer for a key this vault doesn't hold is dropped.
        Assert.False(Pro.ApplyAnswer(store, "LORE-SABCD-EFGHJ-KMNPQ", new Pro.SubState("active", DateTime.UtcNow.AddDays(30), "year", false, DateTime.UtcNow)));
        Assert.Equal("", Pro.ReadSub(store).State);
    }

    [Fact]
    public void SubscriptionGraceDependsOnTheLastAnswer()
    {
        var now = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        Pro.SubState S(string state, int paidDaysAgo, bool ending = false) => new(state, now.AddDays(-paidDaysAgo), "month", ending, now);
        Assert.True(Pro.SubCurrent(S("active", 29), now));         // offline grace: 30 days
        Assert.False(Pro.SubCurrent(S("active", 31), now));
        Assert.True(Pro.SubCurrent(S("past_due", 6), now));        // a failed payment: 7 days
        Assert.False(Pro.SubCurrent(S("past_due", 8), now));
        Assert.False(Pro.SubCurrent(S("active", 1, ending: true), now));   // cancelled: none past the paid date
        Assert.False(Pro.SubCurrent(S("ended", -30), now));
        Assert.False(Pro.SubCurrent(new Pro.SubState("pending", null, null, false, null), now));
    }

    [Fact]
    public void KeysAreReadLeniently()
    {
        Assert.Equal("ABCDE12345SXYZ0", Pro.Normalize(" lore-abcde 12345-sxyz0 "));
        Assert.True(Pro.IsSubscriptionKey("LORE-SABCD-EFGHJ-KMNPQ"));
        Assert.False(Pro.IsSubscriptionKey("LORE-ABCDE-EFGHJ-KMNPQ"));
        Assert.Equal("", Pro.Format("LORE-ABC"));
    }
}
