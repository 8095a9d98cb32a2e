using System.IO;
using System.Net.Http;
using System.Windows.Media.Imaging;

namespace Recall;

/// <summary>Song art: YouTube's clean still of a video (no play-button overlay), for a song card.</summary>
public static class Mp3Tag
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>The largest still YouTube has for the video, saved as a PNG in the temp folder (the
    /// caller owns the file); null for an empty id or when YouTube has none.</summary>
    public static string? FetchYouTubeStill(string videoId)
    {
        if (string.IsNullOrWhiteSpace(videoId)) return null;
        foreach (var name in new[] { "maxresdefault", "hq720", "sddefault", "hqdefault" })
        {
            try
            {
                using var r = Http.GetAsync($"https://i.ytimg.com/vi/{Uri.EscapeDataString(videoId)}/{name}.jpg").GetAwaiter().GetResult();
                if (!r.IsSuccessStatusCode) continue;
                var jpg = r.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                var frame = BitmapDecoder.Create(new MemoryStream(jpg), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(frame);
                var path = Path.Combine(Path.GetTempPath(), $"zalvemex-still-{Guid.NewGuid():N}.png");
                using (var fs = File.Create(path)) enc.Save(fs);
                return path;
            }
            catch (Exception ex) { Log.Write($"[song] still {name}: {ex.Message}"); }
        }
        return null;
    }
}
