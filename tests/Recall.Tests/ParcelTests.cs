using System.IO.Compression;
using System.Text;
using Recall;
using Recall.Stubs;
using Xunit;

namespace Recall.Tests;

[Collection("process-env")]
public class ParcelTests : IDisposable
{
    readonly ParcelRelayStub _relay = new(TestPorts.Free());
    readonly string _dir = Directory.CreateTempSubdirectory("zmx-parcel-").FullName;

    public ParcelTests()
    {
        Environment.SetEnvironmentVariable("ZALVEMEX_DATA_DIR", _dir);
        Environment.SetEnvironmentVariable("ZALVEMEX_RELAY", _relay.BaseUrl);
    }

    public void Dispose()
    {
        _relay.Dispose();
        Environment.SetEnvironmentVariable("ZALVEMEX_RELAY", null);
        Environment.SetEnvironmentVariable("ZALVEMEX_DATA_DIR", null);
        try { Directory.Delete(_dir, true); } catch { }
    }

    Block FileBlock(string name, string content)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, content);
        return new Block { Id = 7, Title = name, AppName = "Notepad", Proc = "notepad", Target = path, OcrText = "words " + name };
    }

    [Fact]
    public async Task ParcelGoesThroughTheRelaySealedAndComesBackWhole()
    {
        const string secretWords = "the quarterly numbers nobody else may read";
        var blocks = new List<Block> { FileBlock("notes.txt", secretWords), new Block { Title = "A page", Target = "https://example.com/a" } };
        var (zip, items, _, unreadable) = Parcel.Pack(blocks);
        Assert.Equal((2, 0), (items, unreadable));

        var link = await Parcel.UploadAsync(zip, new Parcel.Manifest { Title = "For you", Count = items }, null, CancellationToken.None);
        // The relay holds only sealed bytes: the file's words are in no stored part.
        Assert.DoesNotContain(_relay.AllParts(), p => Encoding.UTF8.GetString(p).Contains(secretWords));

        var man = await Parcel.PeekAsync(link);
        Assert.Equal(("For you", 2), (man.Title, man.Count));
        var back = await Parcel.DownloadAsync(link, man, null);
        using var za = ZipFile.OpenRead(back);
        var got = Parcel.Unpack(za).ToList();
        Assert.Equal(new[] { "notes.txt", "A page" }, got.Select(g => g.meta.Title));
        using (var r = new StreamReader(got[0].file!.Open())) Assert.Equal(secretWords, r.ReadToEnd());
        Assert.Null(got[1].file);
        Assert.Equal("https://example.com/a", got[1].meta.Url);
    }

    [Fact]
    public async Task AWrongSecretOpensNothing()
    {
        var (zip, items, _, _) = Parcel.Pack(new List<Block> { FileBlock("a.txt", "hello") });
        var link = await Parcel.UploadAsync(zip, new Parcel.Manifest { Count = items }, null, CancellationToken.None);
        var forged = new Parcel.Link(link.Id, new byte[32]);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Parcel.PeekAsync(forged));
    }

    [Fact]
    public async Task WithdrawTakesTheUploadBackAndAReceiverCannot()
    {
        var (zip, items, _, _) = Parcel.Pack(new List<Block> { FileBlock("b.txt", "bye") });
        var link = await Parcel.UploadAsync(zip, new Parcel.Manifest { Count = items }, null, CancellationToken.None);
        await Parcel.WithdrawAsync(link with { UploadToken = null });   // a received link holds no token: nothing happens
        Assert.Equal(1, _relay.Count);
        await Parcel.WithdrawAsync(link);
        Assert.Equal(0, _relay.Count);
    }

    [Fact]
    public void LinksParseOnlyWithAWholeSecret()
    {
        var secret = Parcel.B64Url(Enumerable.Range(0, 32).Select(i => (byte)i).ToArray());
        var link = Parcel.TryParse($"open this: zalvemex://p/abcdefghij0123456789ab/{secret} thanks");
        Assert.Equal("abcdefghij0123456789ab", link?.Id);
        Assert.Equal(32, link!.Secret.Length);
        Assert.Null(Parcel.TryParse("zalvemex://p/abcdefghij0123456789ab/" + Parcel.B64Url(new byte[31])));
        Assert.Null(Parcel.TryParse(""));
    }

    [Fact]
    public void OnlyWebLinksTravelAsLinks()
    {
        Assert.Equal("https://x.org/p", Parcel.SafeWebUrl("https://x.org/p"));
        Assert.Null(Parcel.SafeWebUrl("file:///C:/secret.txt"));
        Assert.Null(Parcel.SafeWebUrl(@"C:\secret.txt"));
    }

    [Fact]
    public void AZipWithoutAManifestIsRefused()
    {
        using var ms = new MemoryStream();
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true)) z.CreateEntry("other.txt");
        ms.Position = 0;
        using var za = new ZipArchive(ms, ZipArchiveMode.Read);
        Assert.Throws<InvalidDataException>(() => Parcel.Unpack(za).ToList());
    }

    // A share for a peer (ApiPeerShare): the upload lists which block became which item.
    [Fact]
    public async Task AListedUploadNamesEachBlockItCarries()
    {
        using var store = new Store();
        var page = new Block { Id = 9, Title = "A page", Target = "https://example.com/a" };
        var up = await Parcel.UploadAsListedAsync(new Block?[] { FileBlock("notes.txt", "hello"), null, page }, "Shared", store, CancellationToken.None);
        Assert.Equal(new[] { (7L, "notes.txt", true), (9L, "A page", true) }, up.Items.Select(i => (i.BlockId, i.Title, i.ReadOk)));
        Assert.Equal(0, up.Dropped);
        Assert.StartsWith(_relay.BaseUrl.TrimEnd('/') + "/p#", up.Url);
        Assert.NotEmpty(_relay.AllParts());
    }
}
