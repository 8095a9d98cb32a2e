using Recall;
using Xunit;
using K = Recall.TextStruct.Kind;

namespace Recall.Tests;

// The pure rules under the document jobs: the new-file watcher's categories (DocTaxonomy, called by
// DailyFeed, whose timer is WPF's) and the shape of a plain-text note (TextStruct, read by DocFlow's
// note → PDF page, a WPF FlowDocument).
public class DocTests
{
    [Fact]
    public void DocumentsAreFiledByTheFirstCueOnTheLadder()
    {
        Assert.Equal("🧾 Receipts & Invoices", DocTaxonomy.Classify("lease.pdf", "INVOICE 12 for the lease", out var cue));
        Assert.Equal("invoice", cue);
        Assert.Equal("✈ Trips & Tickets", DocTaxonomy.Classify("AC123 Boarding Pass.pdf", null, out cue));
        Assert.Null(DocTaxonomy.Classify("holiday.jpg", "sunset over the lake", out cue));
        Assert.Equal("", cue);
    }

    [Fact]
    public void PlainNotesAreReadAsTitleHeadingsListsAndFields()
    {
        var segs = TextStruct.Parse("Trip to Lisbon\r\n\r\n# Packing\n- boots\n2) a **map**\n\nFlight: TP 123\nGate: 42\n\nDAILY COSTS\nabout forty euros a day.");
        Assert.Equal(new[] { K.Title, K.Heading1, K.Bullet, K.Numbered, K.KeyValue, K.KeyValue, K.Heading2, K.Para }, segs.Select(s => s.Kind));
        Assert.Equal("2.", segs[3].Marker);
        Assert.Contains(segs[3].Spans, s => s is { Text: "map", Bold: true });
        Assert.Equal(("Flight", "TP 123"), (segs[4].Marker, segs[4].Spans.Single().Text));
    }
}
