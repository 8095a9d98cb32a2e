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

    private static SongIndex _songIndex;
    private static (long, int) _songIndexStamp;

    /// <summary>The phone's song index (a SongIndex), built once per library change — a new
    /// or removed block — and reused by every later search until then. Runs off the UI thread.</summary>
    private static SongIndex SongIndexNow()
    {
        lock (_songIndexGate)
        {
            var stamp = BgStore.Use(s => (s.MaxBlockId(), s.CountAllBlocks()));
            if (_songIndex != null && stamp == _songIndexStamp) return _songIndex;
            var rows = BgStore.Use(s => s.SongRows());
            var idx = new SongIndex { At = DateTime.UtcNow };
            foreach (var r in rows) idx.TargetOf[r.Item1] = r.Item3;
            foreach (var g in rows.GroupBy(r => r.Item3, StringComparer.OrdinalIgnoreCase))
            {
                var lead = g.First();
                var (title, artist, album) = PhoneSongParts(lead.Item2, lead.Item3, lead.Item5);
                idx.Songs.Add(new PhoneSong(lead.Item1, title, artist, album, lead.Item3,
                    Path.GetExtension(lead.Item3).TrimStart('.').ToLowerInvariant(), g.Any(r => r.Item4.Length > 0 && SafeExists(r.Item4)), Fold(title), Fold(artist),
                    ArtistKey(artist), Words(title), Words(artist), Words(album), g.Count()));
            }
            foreach (var g in idx.Songs.Where(s => s.AKey.Length > 0).GroupBy(s => s.AKey))
            {
                string name = g.GroupBy(s => s.Artist).OrderByDescending(x => x.Count()).First().Key;
                idx.Artists.Add(new PhoneArtist(g.Key, name, Words(name), g.Count(), g.FirstOrDefault(s => s.HasArt)?.Id ?? 0));
                foreach (var al in g.Where(s => ArtistKey(s.Album).Length > 0).GroupBy(s => ArtistKey(s.Album)))
                    idx.Albums.Add(new PhoneAlbum(al.Key, g.Key, al.First().Album, Words(al.First().Album), al.Count(),
                        al.FirstOrDefault(s => s.HasArt)?.Id ?? 0));
            }
            Log.Write($"[phone-music] song index: {idx.Songs.Count} song(s), {idx.Artists.Count} artist(s), {idx.Albums.Count} album(s)");
            _songIndexStamp = stamp;
            return _songIndex = idx;
        }
    }
}
