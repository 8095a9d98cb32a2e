using System.Net;
using System.Text;
using Recall;
using Xunit;

namespace Recall.Tests;

/// <summary>The Digester's posters and song covers (PosterFetch), against a local stand-in of
/// the search service: a hit brings the big art back; a failure says whether to rest or give up.</summary>
[Collection("process-env")]
public class PosterFetchTests : IDisposable
{
    readonly HttpListener _http = new();
    readonly string _base;
    readonly string _dir = Directory.CreateTempSubdirectory("zmx-poster-").FullName;
    readonly string _realBase = PosterFetch.SearchBase;
    int _searchStatus = 200;
    string? _lastTerm;
    static readonly byte[] Art = Encoding.ASCII.GetBytes("big-art-bytes");

    public PosterFetchTests()
    {
        Environment.SetEnvironmentVariable("ZALVEMEX_DATA_DIR", _dir);
        int port = TestPorts.Free();
        _base = $"http://127.0.0.1:{port}/";
        _http.Prefixes.Add(_base);
        _http.Start();
        _ = Task.Run(Serve);
        PosterFetch.SearchBase = _base + "search";
    }

    async Task Serve()
    {
        while (_http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _http.GetContextAsync(); } catch { return; }
            var path = ctx.Request.Url!.AbsolutePath;
            byte[] body = Array.Empty<byte>();
            if (path == "/search")
            {
                _lastTerm = ctx.Request.QueryString["term"];
                ctx.Response.StatusCode = _searchStatus;
                if (_searchStatus == 200)
                    body = Encoding.UTF8.GetBytes(_lastTerm!.Contains("nothing")
                        ? "{\"results\":[]}"
                        : $"{{\"results\":[{{\"trackName\":\"x\"}},{{\"artworkUrl100\":\"{_base}art/100x100bb.jpg\"}}]}}");
            }
            else if (path == "/art/600x600bb.jpg") body = Art;
            else ctx.Response.StatusCode = 404;
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        }
    }

    public void Dispose()
    {
        PosterFetch.SearchBase = _realBase;
        _http.Stop();
        Environment.SetEnvironmentVariable("ZALVEMEX_DATA_DIR", null);
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public async Task ASongCoverComesBackAtItsBigSize()
    {
        var bytes = await PosterFetch.FetchMusicAsync("Queen", "Innuendo", "Innuendo");
        Assert.Equal(Art, bytes);
        Assert.Equal("Queen Innuendo Innuendo", _lastTerm);
        Assert.False(PosterFetch.LastWasTransient || PosterFetch.LastWasRefusal || PosterFetch.LastWasOffline);
    }

    [Fact]
    public async Task FailuresSayWhetherToRestOrGiveUp()
    {
        Assert.Null(await PosterFetch.FetchAsync("nothing at all.mkv", movie: true));
        Assert.False(PosterFetch.LastWasTransient);          // simply not there: mark it missing

        _searchStatus = 503;
        Assert.Null(await PosterFetch.FetchAsync("Heat.1995.mkv", movie: true));
        Assert.True(PosterFetch.LastWasTransient);           // busy: rest and come back
        Assert.False(PosterFetch.LastWasRefusal);

        _searchStatus = 403;
        Assert.Null(await PosterFetch.FetchAsync("Heat.1995.mkv", movie: true));
        Assert.True(PosterFetch.LastWasRefusal);             // refused: don't ask again
        Assert.False(PosterFetch.LastWasTransient);

        PosterFetch.SearchBase = $"http://127.0.0.1:{TestPorts.Free()}/search";
        Assert.Null(await PosterFetch.FetchMusicAsync("Queen", "Innuendo", ""));
        Assert.True(PosterFetch.LastWasTransient && PosterFetch.LastWasOffline);   // no web at all
    }

    [Theory]
    [InlineData("Heat.1995.1080p.BluRay.x264.mkv", "Heat")]
    [InlineData("The_Big_Lebowski [Remastered] (1998).mp4", "The Big Lebowski")]
    [InlineData("Spirited Away 2160p HEVC.mkv", "Spirited Away")]
    [InlineData("home movie.avi", "home movie")]
    public void AFileNameIsReadAsATitle(string file, string title) => Assert.Equal(title, PosterFetch.CleanTitle(file));
}
