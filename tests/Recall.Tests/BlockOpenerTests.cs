using Recall;
using Xunit;

namespace Recall.Tests;

/// <summary>A tile click opens by kind (BlockOpener): what a block points at decides what starts.</summary>
[Collection("process-env")]
public class BlockOpenerTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("zmx-open-").FullName;
    readonly List<string> _launched = new();
    readonly Func<string, bool> _realLaunch = BlockOpener.Launch;

    public BlockOpenerTests()
    {
        Environment.SetEnvironmentVariable("ZALVEMEX_DATA_DIR", _dir);
        BlockOpener.Launch = t => { _launched.Add(t); return true; };
    }

    public void Dispose()
    {
        BlockOpener.Launch = _realLaunch;
        Environment.SetEnvironmentVariable("ZALVEMEX_DATA_DIR", null);
        try { Directory.Delete(_dir, true); } catch { }
    }

    string MakeFile(string name) { var p = Path.Combine(_dir, name); File.WriteAllText(p, "x"); return p; }

    [Fact]
    public void EachKindOpensWhatItPointsAt()
    {
        var doc = MakeFile("report.txt");
        var exe = MakeFile("tool.exe");
        var shot = MakeFile("shot.png");
        var cases = new (Block Block, BlockOpener.Kind Kind, string Launched)[]
        {
            (new Block { Target = "https://example.com/page", ScreenshotPath = shot }, BlockOpener.Kind.Link, "https://example.com/page"),
            (new Block { Target = "mailto:someone@example.com" }, BlockOpener.Kind.Link, "mailto:someone@example.com"),
            (new Block { Target = doc, ExePath = exe }, BlockOpener.Kind.File, doc),
            (new Block { Target = _dir }, BlockOpener.Kind.Folder, _dir),
            (new Block { Target = "", ExePath = exe, ScreenshotPath = shot }, BlockOpener.Kind.App, exe),
            (new Block { Target = null!, ScreenshotPath = shot }, BlockOpener.Kind.Shot, shot),
        };
        foreach (var (b, kind, launched) in cases)
        {
            _launched.Clear();
            Assert.Equal(kind, BlockOpener.KindOf(b));
            Assert.Equal(kind != BlockOpener.Kind.Shot, BlockOpener.HasReopenTarget(b));
            Assert.True(BlockOpener.Open(b));
            Assert.Equal(new[] { launched }, _launched);
            Assert.Null(BlockOpener.LastNote);
        }
    }

    [Fact]
    public void AMovedFileFallsBackToItsPictureOrFolderAndSaysSo()
    {
        var gone = Path.Combine(_dir, "moved-away.docx");
        var shot = MakeFile("thumb.png");

        // The picture taken of it comes first…
        Assert.Equal(BlockOpener.Kind.Shot, BlockOpener.KindOf(new Block { Target = gone, ScreenshotPath = shot }));
        Assert.True(BlockOpener.Open(new Block { Target = gone, ScreenshotPath = shot }));
        Assert.Equal(shot, _launched.Single());
        Assert.Contains("gone", BlockOpener.LastNote);

        // …then the folder it lived in.
        _launched.Clear();
        Assert.Equal(BlockOpener.Kind.None, BlockOpener.KindOf(new Block { Target = gone }));
        Assert.True(BlockOpener.Open(new Block { Target = gone }));
        Assert.Equal(_dir, _launched.Single());
        Assert.Contains("folder", BlockOpener.LastNote);

        // A drive path is never taken for a link, and with nothing left there is nothing to open.
        _launched.Clear();
        Assert.False(BlockOpener.Open(new Block { Target = @"Q:\nowhere\at-all.txt" }));
        Assert.Empty(_launched);
    }

    [Fact]
    public void AShellThatRefusesMeansNotOpened()
    {
        BlockOpener.Launch = _ => throw new InvalidOperationException("no handler");
        Assert.False(BlockOpener.Open(new Block { Id = 3, Target = "https://example.com" }));
        Assert.Null(BlockOpener.LastNote);
    }

    // A block's Details: what is known about its window and program, one line each, blanks left out.
    [Fact]
    public void DetailsListWhatIsKnownAndLeaveOutTheBlanks()
    {
        var b = new Block { AppName = "Notepad", WindowTitle = "todo.txt - Notepad", Proc = "", Target = MakeFile("todo.txt"),
                            CreatedUtc = new DateTime(2026, 12, 11, 15, 4, 5, DateTimeKind.Utc) };
        var lines = BlockMeta.Gather(b).Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        Assert.Equal(new[] { "App: Notepad", "Window title: todo.txt - Notepad", "Reopen target: " + b.Target,
                             "Captured: " + b.CreatedLocal.ToString("dddd, MMMM d, yyyy  h:mm:ss tt") }, lines);
    }
}
