using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Recall;

// Music list naming, YouTube windows, the video's intro/outro cards, the phone's music search.
public partial class MainWindow
{
    /// <summary>A freshly made music list opens its name box, so it can be named at once.</summary>
    private void BeginNameMusicList()
    {
        if (_musicBlock == null || _musicNameBox == null) return;
        _musicNameBox.Text = ListName(_musicBlock.Title);
        if (_musicNameText != null) _musicNameText.Visibility = Visibility.Hidden;
        _musicNameBox.Visibility = Visibility.Visible;
        _musicNameBox.Focus();
        _musicNameBox.SelectAll();
    }

    /// <summary>A browser window showing YouTube is open.</summary>
    private static bool HasLiveYouTubeWindow()
    {
        try
        {
            return Process.GetProcesses().Any(p =>
            {
                try { return p.MainWindowHandle != IntPtr.Zero && p.MainWindowTitle.Contains("YouTube", StringComparison.OrdinalIgnoreCase); }
                catch { return false; }
            });
        }
        catch { return false; }
    }

    /// <summary>A 1920×1080 call-to-action card for the video's intro or outro: big title, a line
    /// under it and the channel name.</summary>
    private static byte[] CtaCardPng(string title, string line, string channel, bool outro)
    {
        const int W = 1920, H = 1080;
        return OfficeThumb.Draw(W, H, dc =>
        {
            var bg = new LinearGradientBrush(outro ? Color.FromRgb(0x5B, 0x3F, 0xE0) : Color.FromRgb(0x0F, 0x15, 0x22),
                                             outro ? Color.FromRgb(0xE1, 0x66, 0x2B) : Color.FromRgb(0x2D, 0x6C, 0xDF), 30);
            dc.DrawRectangle(bg, null, new Rect(0, 0, W, H));
            var face = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Black, FontStretches.Normal);
            var body = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
            double dpi = 1.0;
            FormattedText Text(string s, Typeface t, double size, Brush b) =>
                new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, t, size, b, dpi) { MaxTextWidth = W - 240, TextAlignment = TextAlignment.Center };
            var big = Text(title, face, 120, Brushes.White);
            var sub = Text(line, body, 54, new SolidColorBrush(Color.FromArgb(0xDD, 0xFF, 0xFF, 0xFF)));
            double top = (H - big.Height - sub.Height - 40) / 2;
            dc.DrawText(big, new Point(120, top));
            dc.DrawText(sub, new Point(120, top + big.Height + 40));
            if (!string.IsNullOrWhiteSpace(channel))
                dc.DrawText(Text(channel, body, 40, new SolidColorBrush(Color.FromArgb(0xAA, 0xFF, 0xFF, 0xFF))), new Point(120, H - 120));
        });
    }

    /// <summary>The phone's music search: songs whose title, artist or album holds every word of
    /// the query, as JSON (id, title, artist, album); runs off the UI thread on its own store connection.</summary>
    private string ApiMusicQuery(string query)
    {
        try
        {
            var words = (query ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "{\"ok\":true,\"songs\":[]}";
            var songs = BgStore.Use(s => s.Search(string.Join(" ", words), 200, true))
                .Where(b => b.Proc != PlaylistProc && (IsPlayableSong(b) || IsYouTubeTrack(b)))
                .Select(b => (b, parts: PhoneSongParts(b.Title ?? "", b.Target ?? "", b.OcrText ?? "")))
                .Where(x => words.All(w => (x.parts.Title + " " + x.parts.Artist + " " + x.parts.Album).ToLowerInvariant().Contains(w)))
                .Take(100)
                .Select(x => new { id = x.b.Id, title = x.parts.Title, artist = x.parts.Artist, album = x.parts.Album })
                .ToList();
            return System.Text.Json.JsonSerializer.Serialize(new { ok = true, songs });
        }
        catch (Exception ex) { return System.Text.Json.JsonSerializer.Serialize(new { ok = false, error = ex.Message }); }
    }
}
