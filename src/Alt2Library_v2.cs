/*
 * Watches every root from ScanIndex.Roots for files that are created or renamed, debounces those
 * paths, and adds each file that survives the filters to the store's scan index. Watcher callbacks
 * only record a path and a timestamp in _pending under _gate. A dispatcher timer later drains the
 * entries that have gone quiet and runs the checks, the indexing and, when BlocksEnabled is set,
 * the creation of a feed block routed to a chain. Weather blocks are a separate path behind
 * WeatherEnabled. DateRangeWords turns phrases like "last month" or "in march" in a question into
 * a half-open date window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Recall
{
    public sealed class DailyFeed : IDisposable
    {
        public const string ChainTitle = "📰 Daily Feed";

        public static readonly bool WeatherEnabled = false;
        public static readonly bool BlocksEnabled = false;

        /// <summary>
        /// Lowercase fragments of release-site boilerplate. TorrentJunk matches them only against
        /// .txt and image file names, so a document whose name contains "yify" is still kept.
        /// </summary>
        private static readonly string[] JunkTxtBits =
        {
            "torrent downloaded from", "downloaded from", "ahashare", "demonoid", "extratorrent", "rarbg", "yify",
            "yts.", "1337x", "torrentgalaxy", "limetorrents", "share the fun", "important! read", "verified torrent"
        };

        /// <summary>
        /// TorrentJunk uses these extensions only to drop "sample" clips, so "show.sample.mkv" is
        /// rejected but "sample.pdf" is not.
        /// </summary>
        private static readonly HashSet<string> VideoExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".mkv", ".mp4", ".avi", ".mov", ".wmv", ".webm", ".m4v", ".mpg", ".mpeg", ".ts"
        };

        private readonly Store _store;
        private readonly Action<Block, string> _thumbnail;
        private readonly Action _reload;
        /// <summary>
        /// Optional router. Item1 is used as a chain id, Item2 as that chain's display name, and
        /// Item3 as a score. Item4 must be false before the suggestion is used at all.
        /// </summary>
        private readonly Func<string, (long, string, double, bool)?> _suggest;
        /// <summary>
        /// Re-entry guard. The timer keeps ticking while an async drain is suspended in an await,
        /// and without this flag a second drain could run alongside the first.
        /// </summary>
        private bool _draining;
        /// <summary>
        /// Zero means not yet resolved; FeedChainId fills it in on first use.
        /// </summary>
        private long _feedChainId;
        private readonly List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly object _gate = new object();
        /// <summary>
        /// Path to the UTC time of its latest event. Keys compare case-insensitively, so events
        /// that differ only in path casing share one entry. A repeated event refreshes the time,
        /// which pushes processing later.
        /// </summary>
        private readonly Dictionary<string, DateTime> _pending = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A DispatcherTimer raises Tick on the dispatcher thread that created it, so drains are
        /// serialized with _draining on that thread, apart from the watcher threads.
        /// </summary>
        private readonly DispatcherTimer _drain = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };

        public DailyFeed(Store store, Action<Block, string> thumbnail, Action reload, Func<string, (long, string, double, bool)?> suggest = null)
        {
            _store = store;
            _thumbnail = thumbnail;
            _reload = reload;
            _suggest = suggest;
            _drain.Tick += (_, _) => DrainPending();
        }

        /// <summary>
        /// Creates one watcher per root, starts the drain timer and, if enabled, launches the
        /// weather check without awaiting it.
        /// </summary>
        public void Start()
        {
            foreach (var (label, root) in ScanIndex.Roots())
            {
                try
                {
                    // A root that cannot be watched, for example a missing folder, throws here. It
                    // is logged and skipped, so the other roots still get watchers.
                    var watcher = new FileSystemWatcher(root)
                    {
                        IncludeSubdirectories = true,
                        NotifyFilter = NotifyFilters.FileName
                    };
                    watcher.Created += (_, e) => Enqueue(e.FullPath);
                    // Renames are watched too, so a download written under a .crdownload or .part
                    // name (rejected by Interesting) is picked up once it is renamed to its final
                    // name.
                    watcher.Renamed += (_, e) => Enqueue(e.FullPath);
                    watcher.EnableRaisingEvents = true;
                    _watchers.Add(watcher);
                }
                catch (Exception ex)
                {
                    Log.Write("DailyFeed watcher " + label + ": " + ex.Message);
                }
            }

            _drain.Start();
            if (WeatherEnabled)
            {
                // The discard drops the task. MorningWeatherAsync catches and logs its own
                // exceptions, so nothing goes unobserved.
                _ = MorningWeatherAsync();
            }
            Log.Write($"DailyFeed sentry watching {_watchers.Count} roots"
                + (WeatherEnabled ? "" : " (weather off)")
                + (BlocksEnabled ? "" : " — indexing new files only, no feed blocks"));
        }

        /// <summary>
        /// Runs on a watcher thread. Cheap name-based filtering happens here, while the file-system
        /// checks wait for the drain.
        /// </summary>
        private void Enqueue(string path)
        {
            if (!Interesting(path))
            {
                return;
            }
            lock (_gate)
            {
                _pending[path] = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Checks the name only and never touches the disk. It rejects Office lock files ("~$"),
        /// dot files, temporary or partial download extensions, files with no extension, kinds
        /// ScanIndex reports as "other", torrent leftovers, and anything under a "\TotalRecall"
        /// path.
        /// </summary>
        private static bool Interesting(string path)
        {
            string name = Path.GetFileName(path);
            if (name.StartsWith("~$") || name.StartsWith('.'))
            {
                return false;
            }

            string ext = Path.GetExtension(path).ToLowerInvariant();
            switch (ext)
            {
                case ".tmp":
                case ".lnk":
                case ".ini":
                case ".crdownload":
                case ".part":
                case ".partial":
                // An empty extension means names like "README" or "Makefile" are ignored.
                case "":
                    return false;
            }

            if (ScanIndex.KindOf(ext) == "other")
            {
                return false;
            }
            if (TorrentJunk(name, ext))
            {
                return false;
            }
            if (path.Contains("\\TotalRecall", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true for release side files by extension alone. It also returns true for .txt or
        /// image files whose lowercased name contains a JunkTxtBits fragment, and for video files
        /// with "sample" in the name.
        /// </summary>
        private static bool TorrentJunk(string name, string ext)
        {
            switch (ext)
            {
                case ".nfo":
                case ".sfv":
                case ".diz":
                case ".url":
                case ".srr":
                case ".idx":
                case ".torrent":
                    return true;
            }

            string lower = name.ToLowerInvariant();
            bool textOrImage = ext == ".txt" || ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".gif";
            if (textOrImage && JunkTxtBits.Any(lower.Contains))
            {
                return true;
            }
            if (VideoExt.Contains(ext) && lower.Contains("sample"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Async void because it is a timer handler. Both try levels log instead of throwing, since
        /// an exception escaping here would reach the dispatcher.
        /// </summary>
        private async void DrainPending()
        {
            if (_draining)
            {
                return;
            }
            _draining = true;
            try
            {
                List<string> ready;
                lock (_gate)
                {
                    // Only entries quiet for more than 6 seconds are taken. With a 4-second tick,
                    // a file is processed roughly 6 to 10 seconds after its last event. An entry
                    // stamped at t=0 misses the tick at t=4 and is drained at t=8.
                    DateTime cutoff = DateTime.UtcNow - TimeSpan.FromSeconds(6);
                    // ToList copies the keys so they can be removed from _pending while the lock
                    // is still held, and the slow work below runs outside the lock.
                    ready = _pending.Where(kv => kv.Value < cutoff).Select(kv => kv.Key).ToList();
                    foreach (string path in ready)
                    {
                        _pending.Remove(path);
                    }
                }

                foreach (string path in ready)
                {
                    try
                    {
                        // The file may be gone, still empty or hidden by the time the drain
                        // reaches it. Each such case is skipped silently and the path is not
                        // re-queued.
                        if (!File.Exists(path))
                        {
                            continue;
                        }
                        var fi = new FileInfo(path);
                        if (fi.Length == 0)
                        {
                            continue;
                        }
                        if (fi.Attributes.HasFlag(FileAttributes.Hidden))
                        {
                            continue;
                        }
                        if (!IndexRules.FileIncluded(fi.FullName))
                        {
                            continue;
                        }
                        if (ScanIndex.InSkippedFolder(fi.DirectoryName))
                        {
                            continue;
                        }
                        // Files the store marks as permanently deleted are logged and never
                        // re-indexed or shown.
                        if (_store.IsNeverAgainFile(fi.FullName))
                        {
                            Log.Write("[never-again] new file skipped — " + fi.FullName + " was deleted for good");
                            continue;
                        }

                        string ext = fi.Extension.ToLowerInvariant();
                        // Indexing happens before the size and BlocksEnabled checks, so every
                        // accepted file becomes searchable even when no tile is made.
                        _store.ScanUpsert(fi.FullName, fi.Name, ext, ScanIndex.KindOf(ext), fi.Length, fi.LastWriteTimeUtc);
                        ScanIndex.StartBackground(_store, EmbeddingHolder.Instance, null);

                        // The limit is 200 × 1024 × 1024 = 209,715,200 bytes. The log uses integer
                        // MB, so a 314,572,800-byte file reads "300 MB".
                        if (fi.Length > 200L * 1024 * 1024)
                        {
                            Log.Write($"[sentry] indexed \"{fi.Name}\" ({fi.Length / (1024L * 1024):N0} MB) — searchable now; too big for a feed tile");
                            continue;
                        }
                        if (!BlocksEnabled)
                        {
                            continue;
                        }

                        // If a feed block already targets this path, it is not created again. This
                        // covers a file that is renamed away and back.
                        long? existing = _store.FindBlockByTargetInChain(FeedChainId(), fi.FullName);
                        if (existing.HasValue)
                        {
                            continue;
                        }

                        string head = "";
                        try
                        {
                            // Reads up to 2000 characters of text for routing and classification.
                            // A read failure is logged and leaves head empty, so the file still
                            // gets a title.
                            head = await ScanIndex.ExtractTextAsync(fi.FullName, fi.Length, 2000);
                        }
                        catch (Exception ex)
                        {
                            Log.Write("DailyFeed read " + fi.Name + ": " + ex.Message);
                        }
                        if (head.Length > 1500)
                        {
                            head = head.Substring(0, 1500);
                        }

                        (long, string, double, bool)? suggestion = _suggest?.Invoke($"{fi.Name} {head} {fi.DirectoryName}");
                        // Routed only when the router scores 9 or more and Item4 is false. The
                        // taxonomy is consulted only when routing fails, so a strong router match
                        // always wins over a category.
                        bool routed = suggestion is { } strong && strong.Item3 >= 9 && !strong.Item4;

                        string category = null;
                        string reason = "";
                        if (!routed)
                        {
                            category = DocTaxonomy.Classify(fi.Name, head, out reason);
                        }

                        string title;
                        if (routed)
                        {
                            title = "⛓ Filed to " + suggestion.Value.Item2 + " · " + fi.Name;
                        }
                        else if (category != null)
                        {
                            title = "⛓ Filed to " + category + " · " + fi.Name;
                        }
                        else if (suggestion is { } hint && hint.Item3 >= 4 && !hint.Item4)
                        {
                            title = $"Chain it? · {fi.Name} → {hint.Item2}?";
                        }
                        else
                        {
                            title = "Chain it? · " + fi.Name;
                        }

                        var block = new Block
                        {
                            Title = title,
                            AppName = "New file",
                            Proc = "",
                            ExePath = null,
                            WindowTitle = "appeared in " + fi.DirectoryName,
                            Target = fi.FullName,
                            ScreenshotPath = null,
                            OcrText = $"new file appeared {fi.Name} {fi.DirectoryName} chain it " + (head.Length > 800 ? head.Substring(0, 800) : head),
                            Hwnd = IntPtr.Zero,
                            CreatedUtc = DateTime.UtcNow
                        };
                        // The block always goes into the feed chain first. Routing or taxonomy
                        // then adds the same block to a second chain using block.Id, so it appears
                        // in both.
                        _store.AddBlock(block, FeedChainId());

                        string filedTo = "feed only";
                        string why = "no signal";
                        if (routed)
                        {
                            _store.AddExistingToChain(suggestion.Value.Item1, block.Id);
                            filedTo = suggestion.Value.Item2;
                            why = $"router {suggestion.Value.Item3:0.0}";
                        }
                        else if (category != null)
                        {
                            long chainId = _store.GetOrCreateChainByTitle(category);
                            _store.AddExistingToChain(chainId, block.Id);
                            // The note records the phrase the taxonomy matched, so the reason for
                            // filing stays visible on the block.
                            _store.AppendNote(block.Id, $"[⛓ filed to “{category}” because page 1 says “{reason}”]");
                            filedTo = category;
                            why = "taxonomy “" + reason + "”";
                        }

                        _thumbnail(block, fi.FullName);
                        Log.Write($"DailyFeed file: {fi.Name} → {filedTo} ({why}; read {head.Length} chars)");
                        // Reload runs once per created block. Files that stop at an earlier
                        // continue trigger no reload.
                        _reload();
                    }
                    catch (Exception ex)
                    {
                        Log.Write("DailyFeed drain: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("DailyFeed drain outer: " + ex.Message);
            }
            finally
            {
                _draining = false;
            }
        }

        /// <summary>
        /// Looks up or creates the chain titled ChainTitle once and caches its id for the life of
        /// this instance.
        /// </summary>
        private long FeedChainId()
        {
            if (_feedChainId <= 0)
            {
                _feedChainId = _store.GetOrCreateChainByTitle(ChainTitle);
            }
            return _feedChainId;
        }

        /// <summary>
        /// Adds at most one weather block per local calendar day. Nothing is done when no city is
        /// set, and the day is recorded only after the forecast parses, so a failed attempt is
        /// retried on the next Start.
        /// </summary>
        private async Task MorningWeatherAsync()
        {
            try
            {
                string city = _store.GetSetting("weatherCity");
                if (string.IsNullOrWhiteSpace(city))
                {
                    return;
                }
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                if (_store.GetSetting("weatherShown") == today)
                {
                    return;
                }

                string cachedCoords = _store.GetSetting("weatherCoords");
                string cachedCity = _store.GetSetting("weatherCoordsCity");
                string coords;
                // Geocoding is skipped while the cached coordinates belong to the same city,
                // compared case-insensitively. Changing the city setting forces a fresh lookup.
                if (cachedCoords != null && string.Equals(cachedCity, city, StringComparison.OrdinalIgnoreCase))
                {
                    coords = cachedCoords;
                }
                else
                {
                    // Asks Open-Meteo's geocoding search for a single best match. An empty or
                    // missing "results" array ends the method with a log line and stores nothing.
                    string geoJson = await _http.GetStringAsync("https://geocoding-api.open-meteo.com/v1/search?name=" + Uri.EscapeDataString(city) + "&count=1");
                    using (JsonDocument geo = JsonDocument.Parse(geoJson))
                    {
                        if (!geo.RootElement.TryGetProperty("results", out JsonElement results) || results.GetArrayLength() == 0)
                        {
                            Log.Write("weather: city '" + city + "' not found");
                            return;
                        }
                        JsonElement first = results[0];
                        // Invariant culture guarantees a '.' decimal separator, so the ',' joining
                        // latitude and longitude can be split safely later. For example, 52.52 and
                        // 13.405 become "52.52,13.405", with at most four decimals.
                        coords = first.GetProperty("latitude").GetDouble().ToString("0.####", CultureInfo.InvariantCulture)
                            + ","
                            + first.GetProperty("longitude").GetDouble().ToString("0.####", CultureInfo.InvariantCulture);
                        _store.SetSetting("weatherCoords", coords);
                        _store.SetSetting("weatherCoordsCity", city);
                    }
                }

                string[] parts = coords.Split(',');
                string url = "https://api.open-meteo.com/v1/forecast?latitude=" + parts[0] + "&longitude=" + parts[1]
                    + "&daily=temperature_2m_max,temperature_2m_min,precipitation_probability_max,weather_code&timezone=auto&forecast_days=1";
                using (JsonDocument forecast = JsonDocument.Parse(await _http.GetStringAsync(url)))
                {
                    JsonElement daily = forecast.RootElement.GetProperty("daily");
                    double high = daily.GetProperty("temperature_2m_max")[0].GetDouble();
                    double low = daily.GetProperty("temperature_2m_min")[0].GetDouble();
                    int rain = daily.GetProperty("precipitation_probability_max")[0].GetInt32();
                    var (icon, text) = Describe(daily.GetProperty("weather_code")[0].GetInt32());

                    _store.SetSetting("weatherShown", today);
                    var block = new Block
                    {
                        Title = $"{icon} {DateTime.Now:dddd}: {high:0}° / {low:0}°, {text}" + (rain >= 20 ? $", {rain}% rain" : ""),
                        AppName = "Weather",
                        Proc = "",
                        ExePath = null,
                        WindowTitle = city,
                        Target = null,
                        ScreenshotPath = null,
                        OcrText = $"weather {city} {DateTime.Now:dddd MMMM d} {text} high {high:0} low {low:0} rain {rain}%",
                        Hwnd = IntPtr.Zero,
                        CreatedUtc = DateTime.UtcNow
                    };
                    _store.AddBlock(block, FeedChainId());
                    Log.Write("DailyFeed weather: " + block.Title);
                    _reload();
                }
            }
            catch (Exception ex)
            {
                Log.Write("DailyFeed weather: " + ex.Message);
            }
        }

        /// <summary>
        /// Maps Open-Meteo weather codes to an icon and a short phrase. Codes not listed, such as 4
        /// or 90, fall through to "mixed".
        /// </summary>
        private static (string, string) Describe(int code)
        {
            return code switch
            {
                0 => ("☀\uFE0F", "clear"),
                1 or 2 => ("🌤", "mostly sunny"),
                3 => ("☁\uFE0F", "overcast"),
                45 or 48 => ("🌫", "foggy"),
                >= 51 and <= 57 => ("🌦", "drizzle"),
                >= 61 and <= 67 => ("🌧", "rain"),
                >= 71 and <= 77 => ("🌨", "snow"),
                >= 80 and <= 82 => ("🌧", "showers"),
                85 or 86 => ("🌨", "snow showers"),
                95 => ("⛈", "thunderstorms"),
                96 or 99 => ("⛈", "thunderstorms with hail"),
                _ => ("🌡", "mixed")
            };
        }

        public void Dispose()
        {
            // The timer is stopped before the watchers are disposed, so no new drain starts during
            // teardown. Errors from individual watchers are swallowed so that one failure does not
            // stop the rest or skip disposing the HTTP client.
            _drain.Stop();
            foreach (FileSystemWatcher watcher in _watchers)
            {
                try
                {
                    watcher.Dispose();
                }
                catch
                {
                }
            }
            _http.Dispose();
        }
    }

    public static class DateRangeWords
    {
        private static readonly string[] Months =
        {
            "january", "february", "march", "april", "may", "june",
            "july", "august", "september", "october", "november", "december"
        };

        /// <summary>
        /// From is inclusive and To is exclusive. Label is the human-readable name of the span.
        /// </summary>
        public sealed record Window(DateTime From, DateTime To, string Label);

        /// <summary>
        /// Returns the first phrase that matches, in a fixed order: named relative spans, then
        /// "last/past N units", then "in &lt;month&gt; [year]", then a bare year. Returns null for
        /// blank input or no match. Because of this order, "last year in march" yields the previous
        /// calendar year.
        /// </summary>
        public static Window Parse(string question, DateTime? nowOverride = null)
        {
            if (string.IsNullOrWhiteSpace(question))
            {
                return null;
            }

            // nowOverride lets callers pin "now" for repeatable results. Windows are built from
            // local calendar dates.
            DateTime now = nowOverride ?? DateTime.Now;
            string q = question.ToLowerInvariant();

            if (Has(q, "\\blast year\\b"))
            {
                return new Window(new DateTime(now.Year - 1, 1, 1), new DateTime(now.Year, 1, 1), $"{now.Year - 1}");
            }
            if (Has(q, "\\bthis year\\b"))
            {
                return new Window(new DateTime(now.Year, 1, 1), new DateTime(now.Year + 1, 1, 1), $"{now.Year}");
            }
            if (Has(q, "\\blast month\\b"))
            {
                // Taking the first of the current month before subtracting a month avoids day
                // overflow. On the 31st of a month, the window still starts on the 1st of the
                // previous month.
                DateTime start = new DateTime(now.Year, now.Month, 1).AddMonths(-1);
                return new Window(start, start.AddMonths(1), start.ToString("MMMM yyyy"));
            }
            if (Has(q, "\\bthis month\\b"))
            {
                DateTime start = new DateTime(now.Year, now.Month, 1);
                return new Window(start, start.AddMonths(1), start.ToString("MMMM yyyy"));
            }
            if (Has(q, "\\blast week\\b"))
            {
                // Converts DayOfWeek (Sunday = 0) to days since Monday. Wednesday gives (3 + 6) %
                // 7 = 2, so start is 9 days back, the Monday of the previous week. Sunday gives 6,
                // so it counts as the end of its week.
                int sinceMonday = ((int)now.DayOfWeek + 6) % 7;
                DateTime start = now.Date.AddDays(-sinceMonday - 7);
                return new Window(start, start.AddDays(7), "last week");
            }
            if (Has(q, "\\byesterday\\b"))
            {
                return new Window(now.Date.AddDays(-1), now.Date, "yesterday");
            }
            if (Has(q, "\\btoday\\b"))
            {
                return new Window(now.Date, now.Date.AddDays(1), "today");
            }

            // Accepts 1 to 3 digits with an optional plural. For example, "past 3 weeks" gives
            // From = today minus 21 days and To = tomorrow's midnight, so today is included. The
            // label is "last 3 weeks".
            Match span = Regex.Match(q, "\\b(?:last|past)\\s+(\\d{1,3})\\s+(day|week|month|year)s?\\b");
            // A count of zero fails this test, so "last 0 days" falls through to the later
            // patterns.
            if (span.Success && int.TryParse(span.Groups[1].Value, out int count) && count > 0)
            {
                DateTime from;
                switch (span.Groups[2].Value)
                {
                    case "day":
                        from = now.Date.AddDays(-count);
                        break;
                    case "week":
                        from = now.Date.AddDays(-7 * count);
                        break;
                    case "month":
                        from = now.Date.AddMonths(-count);
                        break;
                    default:
                        from = now.Date.AddYears(-count);
                        break;
                }
                return new Window(from, now.Date.AddDays(1), $"last {count} {span.Groups[2].Value}{(count == 1 ? "" : "s")}");
            }

            // Needs a preposition before the month name. Without a year, the current year is used,
            // so "in march" means March of this year. The label's month name is formatted in the
            // current culture.
            Match month = Regex.Match(q, "\\b(?:in|from|during|of)\\s+(" + string.Join("|", Months) + ")\\b(?:\\s+(\\d{4}))?");
            if (month.Success)
            {
                int monthNumber = Array.IndexOf(Months, month.Groups[1].Value) + 1;
                int year = month.Groups[2].Success ? int.Parse(month.Groups[2].Value) : now.Year;
                DateTime start = new DateTime(year, monthNumber, 1);
                return new Window(start, start.AddMonths(1), start.ToString("MMMM yyyy"));
            }

            // Matches only 1990–1999 or 2000–2099. The lookarounds reject years joined to digits,
            // '/' or '-', so "12/2021" and "2021-05" do not count as a year.
            Match bareYear = Regex.Match(q, "(?<![\\d/\\-])\\b(19[9]\\d|20\\d\\d)\\b(?![\\d/\\-])");
            if (bareYear.Success)
            {
                int year = int.Parse(bareYear.Groups[1].Value);
                return new Window(new DateTime(year, 1, 1), new DateTime(year + 1, 1, 1), year.ToString());
            }

            return null;
        }

        /// <summary>
        /// The question is already lowercased, so the lowercase patterns need no case-insensitive
        /// option.
        /// </summary>
        private static bool Has(string q, string pattern)
        {
            return Regex.IsMatch(q, pattern);
        }
    }
}
