using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Recall;

// The phone's music search (MainWindow.Api.cs, MusicSearchJson): the names it reads on the
// index rows and the scoring it ranks them by.
public partial class MainWindow
{
    private sealed partial record PhoneSong
    {
        /// <summary>The song's artist key (ArtistKey form), the key artist rows are listed by.</summary>
        public string KeyArtist => AKey;
        public string KeyAlbum => ArtistKey(Album ?? "");
        /// <summary>Ranks a song kept in more copies first.</summary>
        public int Plays => Copies;
    }

    private sealed partial record PhoneArtist
    {
        public int SongCount => Count;
    }

    private sealed partial record PhoneAlbum
    {
        public string Key => AKey;
        public int TrackCount => Count;
    }

    /// <summary>Lower case, accents off, anything not a letter or digit a single space.</summary>
    internal static string Fold(string? s)
    {
        var d = (s ?? "").Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        bool space = true;
        foreach (var ch in d)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(ch)) { sb.Append(char.ToLowerInvariant(ch)); space = false; }
            else if (!space) { sb.Append(' '); space = true; }
        }
        return sb.ToString().Trim();
    }

    /// <summary>The folded words of a text.</summary>
    internal static string[] Words(string? s) => Fold(s).Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>How well a row matches the folded query: its key spelled out whole (2000) or
    /// begun (1600), else every query word found among the row's words (see WordScore);
    /// a second key (the album) counts at 60%. 0 = no match.</summary>
    internal static double MatchScore(string fq, string key, string? key2, string name, string[] toks)
    {
        string compact = fq.Replace(" ", "");
        if (compact.Length == 0) return 0;
        double best = 0;
        if (!string.IsNullOrEmpty(key))
        {
            if (key == compact) best = 2000;
            else if (key.StartsWith(compact, StringComparison.Ordinal)) best = 1600;
        }
        best = Math.Max(best, WordScore(fq, compact, toks, key ?? "", Words(name), prefixOnly: false));
        if (!string.IsNullOrEmpty(key2) && key2.StartsWith(compact, StringComparison.Ordinal))
            best = Math.Max(best, 1600 * 0.6);
        return best;
    }

    /// <summary>Every query word must begin (or, unless <paramref name="prefixOnly"/>, sit inside)
    /// one of the row's words: 1000, plus 100 per word that is whole, plus 200 when the row's
    /// key holds the query run together. Any word not found → 0.</summary>
    internal static double WordScore(string fq, string compact, string[] toks, string key, string[] words, bool prefixOnly)
    {
        if (toks.Length == 0 || words.Length == 0) return 0;
        double score = 1000;
        foreach (var t in toks)
        {
            if (words.Contains(t)) { score += 100; continue; }
            if (words.Any(w => w.StartsWith(t, StringComparison.Ordinal))) continue;
            if (!prefixOnly && words.Any(w => w.Contains(t, StringComparison.Ordinal))) { score -= 200; continue; }
            return 0;
        }
        if (key.Length > 0 && key.Contains(compact, StringComparison.Ordinal)) score += 200;
        return score;
    }
}
