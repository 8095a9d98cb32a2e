using Recall;
using Xunit;

namespace Recall.Tests;

public class CaptureTests
{
    // The capture column builds one chip per row and starts the capture kind its kind string
    // names (BuildCaptureGutter → QuickCapture → RunCaptureKind): every row must name a kind.
    [Fact]
    public void EveryCaptureRowStartsACaptureKind() =>
        Assert.All(CaptureRows.All, r => Assert.NotNull(CaptureRows.ToKind(r.Kind)));

    [Fact]
    public void KindStringsMapToTheirCapture()
    {
        Assert.Equal(CaptureKind.Point, CaptureRows.ToKind("file"));        // a file is picked by clicking it
        Assert.Equal(CaptureKind.Element, CaptureRows.ToKind("element"));   // "Page" grabs part of a web page
        Assert.Equal(CaptureKind.FullScreen, CaptureRows.ToKind("screen"));
    }

    [Fact]
    public void UnknownKindIsLeftToTheCaller() => Assert.Null(CaptureRows.ToKind("stop"));
}
