using Recall;
using Xunit;

namespace Recall.Tests;

// The ledger of what outside AIs were given (Out) and did here (In).
public class OutsideLedgerTests
{
    [Fact]
    public void RepeatsCountOnOneEntryAndTheLedgerSurvivesARestart()
    {
        var dir = Directory.CreateTempSubdirectory("ledger").FullName;
        OutsideLedger.Init(dir);
        OutsideLedger.Clear();
        int changed = 0;
        Action bump = () => changed++;
        OutsideLedger.Changed += bump;
        try
        {
            OutsideLedger.Out("Claude", "got your search “taxes”");
            OutsideLedger.Out("Claude", "got your search “taxes”");
            OutsideLedger.In("Claude", "made the chain “Taxes”");
            var recent = OutsideLedger.Recent(10);
            Assert.Equal(2, recent.Count);
            Assert.Equal(("Claude", false, 1), (recent[0].Who, recent[0].Out, recent[0].Count));   // newest first
            Assert.Equal((true, 2), (recent[1].Out, recent[1].Count));
            Assert.True(OutsideLedger.Hot);
            Assert.Equal(1, OutsideLedger.Unseen);
            Assert.Equal(3, changed);

            OutsideLedger.MarkSeen();
            Assert.Equal(0, OutsideLedger.Unseen);

            OutsideLedger.Init(dir);                       // as on the next start
            Assert.Equal(2, OutsideLedger.Recent(10).Count);
            Assert.Equal(0, OutsideLedger.Unseen);
            Assert.True(OutsideLedger.LastOutUtc > DateTime.UtcNow.AddMinutes(-1));
        }
        finally { OutsideLedger.Changed -= bump; OutsideLedger.Clear(); }
    }
}
