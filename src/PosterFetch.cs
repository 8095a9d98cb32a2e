using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Recall;

/// <summary>
/// Finds cover art on the web: song/album covers and movie or show posters, through the iTunes
/// Search API (no key). Returns the image bytes, or null; the Last* flags say why a null came back
/// so callers can rest (transient, offline) or give up (refusal, nothing found).
/// </summary>
public static class PosterFetch
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>The search endpoint; the setting-free default is Apple's public search.</summary>
    public static string SearchBase { get; set; } = "https://itunes.apple.com/search";

    /// <summary>The last lookup failed for a reason that may pass (throttled, server error, offline).</summary>
    public static bool LastWasTransient { get; private set; }
    /// <summary>The last lookup could not reach the web at all.</summary>
    public static bool LastWasOffline { get; private set; }
    /// <summary>The service refused the request outright (403 and the like).</summary>
    public static bool LastWasRefusal { get; private set; }

    /// <summary>A song's cover: searched by artist and the given title/album words, album art preferred.</summary>
    public static Task<byte[]?> FetchMusicAsync(string artist, string title, string album)
    {
        var words = string.Join(" ", new[] { artist, album, title }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
        return FetchAsync(words, "music", "song");
    }

    /// <summary>A poster for a file's name: a movie when <paramref name="movie"/>, else any media.</summary>
    public static Task<byte[]?> FetchAsync(string fileName, bool movie)
        => FetchAsync(CleanTitle(fileName), movie ? "movie" : "all", movie ? "movie" : null);

    /// <summary>A file name as a title: no extension, release tags, brackets or year suffix.</summary>
    public static string CleanTitle(string fileName)
    {
        var t = System.IO.Path.GetFileNameWithoutExtension(fileName ?? "");
        t = Regex.Replace(t, @"[\[\(].*?[\]\)]", " ");
        t = Regex.Replace(t, @"[._]+", " ");
        t = Regex.Replace(t, @"\b(19|20)\d{2}\b.*$", " ");
        t = Regex.Replace(t, @"\b(2160p|1080p|720p|480p|x264|x265|h264|h265|hevc|bluray|brrip|webrip|web-dl|dvdrip|hdtv|aac|dts)\b.*$", " ", RegexOptions.IgnoreCase);
        return Regex.Replace(t, @"\s+", " ").Trim();
    }

    static async Task<byte[]?> FetchAsync(string term, string media, string? entity)
    {
        LastWasTransient = LastWasOffline = LastWasRefusal = false;
        if (string.IsNullOrWhiteSpace(term)) return null;
        try
        {
            var url = $"{SearchBase}?term={Uri.EscapeDataString(term)}&media={media}&limit=5" + (entity != null ? "&entity=" + entity : "");
            using var resp = await Http.GetAsync(url);
            if (!resp.IsSuccessStatusCode) { Note(resp.StatusCode); return null; }
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            foreach (var r in doc.RootElement.GetProperty("results").EnumerateArray())
            {
                if (!r.TryGetProperty("artworkUrl100", out var art) || art.GetString() is not { Length: > 0 } small) continue;
                // The 100 px art URL serves larger sizes by its size segment.
                var big = small.Replace("100x100bb", "600x600bb");
                using var img = await Http.GetAsync(big);
                if (!img.IsSuccessStatusCode) { Note(img.StatusCode); return null; }
                return await img.Content.ReadAsByteArrayAsync();
            }
            return null;
        }
        catch (HttpRequestException ex)
        {
            LastWasTransient = true;
            LastWasOffline = ex.StatusCode == null;
            Log.Write("[poster] " + ex.Message);
            return null;
        }
        catch (TaskCanceledException)
        {
            LastWasTransient = true;
            return null;
        }
        catch (Exception ex)
        {
            Log.Write("[poster] " + ex.Message);
            return null;
        }
    }

    static void Note(HttpStatusCode code)
    {
        if ((int)code == 429 || (int)code >= 500) LastWasTransient = true;
        else if (code is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized or HttpStatusCode.UnavailableForLegalReasons) LastWasRefusal = true;
    }
}
