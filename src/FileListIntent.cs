using System.Text.RegularExpressions;

namespace Recall;

/// <summary>Spots "list my excel files from last month"-style questions — a KIND of
/// file plus, optionally, a date span and a few subject words. Deterministic on
/// purpose: which PROGRAM a file belongs to (excel ≠ word), which KIND (file vs.
/// picture), and which way "last/this month" points.</summary>
public static class FileListIntent
{
    /// <summary>A program/file type asked for. Media kinds (Media = true) need a
    /// date or a file word because they're unbounded; documents/spreadsheets can be
    /// listed with just a listing verb.</summary>
    private sealed record Program(string Label, string Emoji, string[] Exts, string[] Words, bool Media);

    /// <summary>Chain title = Emoji + Label + date + subject words, so the chain's card
    /// mirrors what was asked ("listing epi photos from Jul 2024" → "🖼 Photos · July 2024 · epi").</summary>
    public sealed record Ask(string Label, string Emoji, string[] Exts, DateRangeWords.Window? When, string[] Subject)
    {
        /// <summary>
        /// "🖼 Photos", then " · July 2024" when a window is set, then " · epi" when subject words
        /// exist.
        /// </summary>
        public string ChainTitle => $"{Emoji} {Label}{(When != null ? " · " + DateLabel(When) : "")}"
            + (Subject.Length > 0 ? " · " + string.Join(" ", Subject) : "");
    }

    /// <summary>Each kind of file: its label, emoji, extensions and the words that name it.</summary>
    private static readonly Program[] Programs =
    [
        new("Excel files", "📊", [".xlsx", ".xls", ".xlsm", ".xlsb"],
            ["excel", "xlsx", "xls", "xlsm", "workbook", "workbooks"], false),
        new("Spreadsheets", "📊", [".xlsx", ".xls", ".xlsm", ".xlsb", ".csv", ".ods"],
            ["spreadsheet", "spreadsheets"], false),
        new("Word documents", "📝", [".docx", ".doc", ".rtf", ".odt"],
            ["word", "docx", "doc"], false),
        new("PDFs", "📕", [".pdf"], ["pdf", "pdfs"], false),
        new("PowerPoint files", "📽", [".pptx", ".ppt"],
            ["powerpoint", "powerpoints", "pptx", "ppt", "presentation", "presentations", "slideshow", "slideshows"], false),
        new("CSV files", "📄", [".csv"], ["csv", "csvs"], false),
        new("Text files", "📄", [".txt", ".md"], ["txt", "notepad", "text"], false),
        new("Photoshop files", "🎨", [".psd"], ["photoshop", "psd", "psds"], false),
        new("LightBurn files", "✂", [".lbrn", ".lbrn2"], ["lightburn", "lbrn"], false),
        new("SVG files", "✏", [".svg"], ["svg", "svgs"], false),
        new("CAD drawings", "📐", [".dwg", ".dxf"], ["autocad", "dwg", "dxf", "cad"], false),
        new("Zip files", "🗜", [".zip", ".rar", ".7z"], ["zip", "zips", "rar"], false),
        new("Photos", "🖼", [".jpg", ".jpeg", ".png", ".heic", ".gif", ".bmp", ".webp", ".tif", ".tiff"],
            ["photo", "photos", "picture", "pictures", "image", "images", "jpg", "jpeg", "png", "jpgs", "pngs"], true),
        new("Videos", "🎞", [".mp4", ".mov", ".avi", ".mkv", ".webm", ".wmv", ".m4v"],
            ["video", "videos", "movie", "movies", "mp4", "mp4s"], true),
        new("Music files", "🎵", [".mp3", ".m4a", ".wav", ".flac", ".ogg", ".aac", ".wma"],
            ["music", "song", "songs", "mp3", "mp3s", "audio"], true),
    ];

    /// <summary>Rides along with a matching program name — "pdf file", "excel
    /// spreadsheets from …" — but never one by itself ("what's a pdf" stays out).</summary>
    private static readonly HashSet<string> FileWords = new(StringComparer.OrdinalIgnoreCase)
    { "file", "files", "document", "documents", "docs", "sheet", "sheets",
      "workbook", "workbooks", "spreadsheet", "spreadsheets", "presentation",
      "presentations", "deck", "decks" };

    /// <summary>Listing verbs/words — "show", "chain", "make" (naming the chain).
    /// "show me the pdfs from last month" works.</summary>
    private static readonly HashSet<string> ListWords = new(StringComparer.OrdinalIgnoreCase)
    { "show", "list", "listing", "listings", "find", "give", "get", "open", "all",
      "every", "each", "chain", "make", "create", "build", "see", "view", "pull",
      "bring" };

    /// <summary>Date words and question cruft that are never taken as a subject.</summary>
    private static readonly HashSet<string> DateWords = new(StringComparer.OrdinalIgnoreCase)
    { "last", "this", "past", "previous", "week", "weeks", "month", "months",
      "year", "years", "day", "days", "today", "yesterday", "from", "since",
      "during", "in", "on", "of", "ago", "the", "between", "and", "to", "until",
      "few", "couple", "january", "february", "march", "april", "may", "june",
      "july", "august", "september", "october", "november", "december", "jan",
      "feb", "mar", "apr", "jun", "jul", "aug", "sep", "sept", "oct", "nov", "dec",
      // The verb in front — "list the excel files <last week> that were changed",
      // "the spreadsheets I changed yesterday"; nearly everything here is cruft,
      // not the subject: user verbs, manner, determiners.
      "changed", "modified", "edited", "saved", "worked", "made", "created",
      "updated", "opened", "used", "touched", "change", "changes", "edit",
      "edits", "save", "work", "working", "use", "using", "modify", "update",
      "touch", "recent", "recently", "latest", "newest", "new", "got", "can",
      "could", "you", "your", "want", "need", "like", "kind", "type", "where",
      "what", "which", "how", "there", "here", "any", "some", "lot", "lots",
      "bunch", "put", "together", "into", "up", "about", "named", "called",
      "with", "for", "containing", "mentioning", "me", "my", "i", "we", "our",
      "please", "that", "which" };

    /// <summary>Reads a listing question: the first program word picks the kind of
    /// file, then a date window and up to three subject words. Null when the
    /// question isn't a listing.</summary>
    public static Ask? Parse(string query, DateTime? nowOverride = null)
    {
        if (string.IsNullOrWhiteSpace(query)
            || query.TrimStart().StartsWith("dev:", StringComparison.OrdinalIgnoreCase))
            return null;
        var now = nowOverride ?? DateTime.Now;
        // Apostrophes are dropped before splitting so "what's" stays one word, "whats", instead of
        // becoming "what" plus a one-letter "s".
        var words = Regex.Split(query.ToLowerInvariant().Replace("'", "").Replace("’", ""),
                @"[^\p{L}\p{Nd}]+")
            .Where(w => w.Length > 0).ToList();
        // More than 14 words reads as a sentence, not a listing request.
        if (words.Count == 0 || words.Count > 14) return null;

        // The first program word decides the kind of file.
        Program? prog = null;
        string? progWord = null;
        // Order matters: Programs is scanned in declaration order for each word, so "workbook"
        // matches Excel files before Spreadsheets, and the earliest program word in the query
        // wins.
        foreach (var w in words)
            if ((prog = Programs.FirstOrDefault(p => p.Words.Contains(w))) != null) { progWord = w; break; }
        if (prog == null || progWord == null) return null;

        // A single one being a filing question ("what's a pdf / word doc?").
        var window = Window(query, now);
        // The program word itself is excluded, so "spreadsheets" or "workbook" alone does not
        // count as its own file word.
        bool hasFileWord = words.Any(w => FileWords.Contains(w) && w != progWord);
        // …or the program word in PLURAL ("pdfs"/"jpgs") — unambiguously a listing
        // (filing is singular: "a pdf"/"a jpg").
        if (!hasFileWord && progWord.EndsWith('s') && progWord is "pdfs" or "csvs" or "psds"
            or "svgs" or "jpgs" or "pngs" or "zips" or "mp3s" or "mp4s"
            or "powerpoints" or "workbooks" or "spreadsheets" or "presentations") hasFileWord = true;
        // Only non-media kinds use this; "show me the photos" still needs a date or a file word.
        bool listy = words.Any(ListWords.Contains);
        // "word"/"text" alone are too common; only a file word makes them the program.
        if (progWord is "word" or "text" && !hasFileWord) return null;
        // Media is unbounded: without a date or a file word ("show me the photos")
        // it stays out.
        if (prog.Media)
        {
            // Media needs a date or a file word; a listing verb alone is not enough.
            if (window == null && !hasFileWord) return null;
        }
        else if (!hasFileWord && window == null && !listy)
        {
            // A document kind needs at least one of a file word, a date window or a listing verb.
            return null;
        }

        // Program words, file/list/date cruft, grammar and filler words, numbers and
        // single letters are ignorable; any other word is a SUBJECT — "list the epi
        // pdf files" → epi pdfs. More than three subject words is a question, not a
        // listing — decline.
        var progWords = Programs.SelectMany(p => p.Words).ToHashSet();
        // Whatever survives every word list, has two or more letters and isn't all digits becomes
        // a subject word, each counted once.
        var subject = words.Where(w => !progWords.Contains(w) && !FileWords.Contains(w)
            && !ListWords.Contains(w) && !DateWords.Contains(w)
            && !MainWindow.GrammarWords.Contains(w) && !ChainNominator.FillerWords.Contains(w)
            && !w.All(char.IsDigit) && w.Length >= 2).Distinct().ToArray();
        // Up to three subject words are kept; four or more return null.
        return subject.Length > 3
            ? null   // "what's our filing/billing/appeal process…" — questions, not name words
            : new Ask(prog.Label, prog.Emoji, prog.Exts, window, subject);
    }

    /// <summary>The date window of a listing question: "this week", "the last few
    /// days", "the past week", then the general range parser, then a month name
    /// with an optional year. Null when none is named.</summary>
    public static DateRangeWords.Window? Window(string query, DateTime now)
    {
        var q = query.ToLowerInvariant();
        if (Regex.IsMatch(q, @"\bthis week\b"))
        {
            // Monday-based offset: Sunday (0) → 6, Monday (1) → 0, so the week runs Monday through
            // the next Monday, exclusive.
            int off = ((int)now.DayOfWeek + 6) % 7;
            var thisMon = now.Date.AddDays(-off);
            return new(thisMon, thisMon.AddDays(7), "this week");
        }
        // Covers three days back through the end of today; for example, on the 10th the window is
        // the 7th to the 11th, half-open.
        if (Regex.IsMatch(q, @"\b(?:the\s+)?(?:past|last)\s+(?:few|couple(?:\s+of)?)\s+days\b"))
            return new(now.Date.AddDays(-3), now.Date.AddDays(1), "the last few days");
        if (Regex.IsMatch(q, @"\b(?:the\s+)?past\s+week\b"))
            return new(now.Date.AddDays(-7), now.Date.AddDays(1), "the past week");
        // The fixed phrases above are checked before the general parser so they get these exact
        // spans and labels.
        var d = DateRangeWords.Parse(query, now);
        if (d != null) return d;
        var mon = Regex.Match(q, @"\b(january|february|march|april|may|june|july|august|september|october|november|december|jan|feb|mar|apr|jun|jul|aug|sept?|oct|nov|dec)\b(?:\s+(\d{4}))?");
        // A bare "may" is skipped because it is usually the verb; "may 2024" still counts as a
        // month.
        if (mon.Success && !(mon.Groups[1].Value == "may" && !mon.Groups[2].Success))
        {
            // Trailing 't' is trimmed so "sept" becomes "sep" and prefix-matches "september"; full
            // names and three-letter forms match by prefix.
            int m = Array.FindIndex(MonthNames, n => n.StartsWith(mon.Groups[1].Value.TrimEnd('t'), StringComparison.Ordinal)) + 1;
            if (m > 0)
            {
                // Bare month: the most recent one — a month still ahead means last year's.
                int year = mon.Groups[2].Success ? int.Parse(mon.Groups[2].Value) : (m > now.Month ? now.Year - 1 : now.Year);
                var monthStart = new DateTime(year, m, 1);
                return new(monthStart, monthStart.AddMonths(1), monthStart.ToString("MMMM yyyy"));
            }
        }
        return null;
    }

    private static readonly string[] MonthNames =
        ["january", "february", "march", "april", "may", "june",
         "july", "august", "september", "october", "november", "december"];

    /// <summary>Human label for a window, for chain titles: whole month → "July 2024",
    /// Jan 1–Dec 31 year → "2025", one day → "Aug 1, 2026"; inclusive end-of-range
    /// formatting otherwise.</summary>
    public static string DateLabel(DateRangeWords.Window w)
    {
        // The window is half-open, so end is the last day included; for example, To = Aug 2 gives
        // end = Aug 1.
        var end = w.To.AddDays(-1); // the window is half-open
        // The year check comes before the month check; a whole year starting on Jan 1 would
        // otherwise fall through as a multi-month range.
        if (w.From.Month == 1 && w.From.Day == 1 && w.To == w.From.AddYears(1)) return w.From.Year.ToString();
        if (w.From.Day == 1 && w.To == w.From.AddMonths(1)) return w.From.ToString("MMMM yyyy");
        // A single-day window (To = From + 1 day) makes end equal to From.
        if (end.Date <= w.From.Date) return w.From.ToString("MMM d, yyyy");
        if (w.From.Year != end.Year) return $"{w.From:MMM d, yyyy} – {end:MMM d, yyyy}";
        if (w.From.Month != end.Month) return $"{w.From:MMM d} – {end:MMM d, yyyy}";
        // Same month: "Jul 3–9, 2024".
        return $"{w.From:MMM d}–{end.Day}, {end.Year}";
    }
}
