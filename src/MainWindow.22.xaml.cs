using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Recall
{
    public partial class MainWindow
    {
        /// <summary>Files scanned songs into their artists' chains in the background: skips small files, recordings,
        /// system folders and anything already chained, keeps one reachable copy per song, and puts artists with
        /// fewer than two songs into the shared 🎵 Music chain.</summary>
        private void RunMusicFiler()
        {
            // This check-then-set runs on the calling thread. It relies on RunMusicFiler being
            // called from a single thread.
            if (_musicFilerRunning) return;
            _musicFilerRunning = true;
            Task.Run(async () =>
            {
                try
                {
                    try
                    {
                        using var store = new Store();
                        var rows = store.ScanAudioUnfiled(20000);
                        if (rows.Count == 0) return;
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        var vault = store.DataDir;
                        var skipped = new List<long>();
                        var candidates = new List<(long Id, string Path, string Name, long Size, DateTime Modified, string Tag,
                                                   string Artist, string Song, string Album, bool Exists)>();
                        var alreadyChained = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // Targets are looked up in batches of FileListMax, so the number of paths
                        // per store query stays bounded even with 20,000 rows.
                        foreach (var chunk in rows.Chunk(FileListMax))
                            alreadyChained.UnionWith(store.TargetsWithBlocks(chunk.Select(r => r.Item2)));

                        foreach (var (id, path, name, size, modified, tag) in rows)
                        {
                            // Under 500,000 bytes counts as too small to be a song. Every rejected
                            // row is still collected so it gets marked as filed and is not scanned
                            // again next run.
                            if (size < 500_000 || SkipMusicPath(path, vault) || alreadyChained.Contains(path)) { skipped.Add(id); continue; }
                            var (artist, song, album) = SongParts(tag, name, path);
                            // With no artist found, only a file inside a music-library folder is
                            // kept. It goes to the shared 🎵 Music chain rather than being skipped.
                            if (artist.Length == 0 && !UnderMusicFolder(path)) { skipped.Add(id); continue; }
                            candidates.Add((id, path, name, size, modified, tag, artist, song, album, File.Exists(path)));
                        }
                        store.MarkMusicFiled(skipped);

                        // one entry per song: prefer a copy that exists, then one without a copy marker
                        var songs = candidates
                            .GroupBy(t => t.Artist.Length > 0 ? ArtistKey(t.Artist) + "|" + SongKey(t.Song)
                                                              : "?|" + t.Name.ToLowerInvariant() + "|" + t.Size)
                            .Select(g => (Best: g.OrderBy(t => t.Exists ? 0 : 1)
                                                 .ThenBy(t => CopyMark.IsMatch(System.IO.Path.GetFileNameWithoutExtension(t.Path)) ? 1 : 0)
                                                 .First(),
                                          Ids: g.Select(t => t.Id).ToList()))
                            .Where(s => s.Best.Exists)
                            .ToList();

                        // per artist: display the spelling with lower-case letters, then the most common one
                        var byArtist = songs
                            .GroupBy(s => ArtistKey(s.Best.Artist))
                            .Select(g => (Artist: g.Key.Length == 0 ? ""
                                                  : g.GroupBy(s => s.Best.Artist)
                                                     .OrderBy(x => x.Key.Any(char.IsLower) ? 0 : 1)
                                                     .ThenByDescending(x => x.Count())
                                                     .First().Key,
                                          Songs: g.ToList()))
                            .OrderByDescending(g => g.Songs.Count)
                            .ToList();

                        // The dry run returns before any chain is created or block added. Skipped
                        // rows have already been marked as filed above, so they stay marked.
                        if (Environment.GetEnvironmentVariable("ZALVEMEX_MUSICFILER_DRY") == "1")
                        {
                            // The candidate count minus the song count gives duplicates and
                            // missing files together. With 10 candidates and 7 songs, 3 were
                            // copies or unreachable.
                            Log.Write($"[musicfiler] DRY: {rows.Count} scanned, {candidates.Count} candidates, {songs.Count} songs after copies/unreachable, " +
                                      $"{byArtist.Count(g => g.Artist.Length > 0 && g.Songs.Count >= 2)} artist chain(s), " +
                                      $"{byArtist.Where(g => g.Artist.Length == 0 || g.Songs.Count < 2).Sum(g => g.Songs.Count)} → 🎵 Music");
                            foreach (var g in byArtist.Take(80))
                                Log.Write($"[musicfiler] DRY   {g.Songs.Count,4}  \"{(g.Artist.Length > 0 ? g.Artist : "(unknown)")}\"  e.g. {g.Songs[0].Best.Song} | {g.Songs[0].Best.Path}");
                            return;
                        }

                        int filed = 0, chainsMade = 0;
                        long musicChain = 0;
                        foreach (var (artist, list) in byArtist)
                        {
                            var title = artist.Length > 0 ? artist + " Music" : "";
                            long chainId;
                            // An existing artist chain is reused even for a single song. A new
                            // artist chain is only created once the artist has at least two songs.
                            if (title.Length > 0 && store.FindChainByTitle(title) is { } existing) chainId = existing;
                            else if (title.Length > 0 && list.Count >= 2) { chainId = store.GetOrCreateChainByTitle(title); chainsMade++; }
                            else
                            {
                                // The shared chain is looked up once and then reused for every
                                // remaining artist.
                                if (musicChain <= 0) musicChain = store.GetOrCreateChainByTitle("🎵 Music");
                                chainId = musicChain;
                            }

                            foreach (var (song, ids) in list.OrderBy(s => s.Best.Album).ThenBy(s => s.Best.Name))
                            {
                                store.AddBlock(new Block
                                {
                                    Title = song.Song,
                                    AppName = "Music",
                                    Proc = "",
                                    ExePath = null,
                                    WindowTitle = song.Path,
                                    Target = song.Path,
                                    ScreenshotPath = null,
                                    OcrText = $"{song.Tag} {song.Name} music song mp3 audio {song.Artist} {song.Album}".Trim(),
                                    Hwnd = IntPtr.Zero,
                                    CreatedUtc = song.Modified
                                }, chainId);
                                // Every id in the group is marked, the dropped copies included, so
                                // duplicates are not picked up again on a later run.
                                store.MarkMusicFiled(ids);
                                // After every 40 songs the loop pauses for 60 ms, so a large
                                // library does not keep the store busy continuously.
                                if (++filed % 40 == 0)
                                    await Task.Delay(60);
                            }
                        }

                        Log.Write($"[musicfiler] {rows.Count} scanned song(s) → {filed} filed, {chainsMade} new artist chain(s), {skipped.Count} skipped, in {sw.ElapsedMilliseconds} ms");
                        if (filed > 0)
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // A failure while rebuilding the topic bar is swallowed, so Reload
                                // and the status text still run.
                                try { BuildTopicBar(); } catch { }
                                Reload(false);
                                Status.Text = $"🎵 Filed {filed} song{(filed == 1 ? "" : "s")} from your drives into their artists' chains.";
                            }));
                    }
                    catch (Exception ex)
                    {
                        Log.Write("[musicfiler] " + ex.Message);
                    }
                }
                finally
                {
                    // The flag is cleared only once the whole background job has finished. A
                    // second call made while the job is still running returns at the guard.
                    _musicFilerRunning = false;
                }
            });
        }

        /// <summary>Artist key: lower-cased, trimmed, leading "the" dropped, punctuation removed, so "The Beatles"
        /// and "Beatles" chain together.</summary>
        private static string ArtistKey(string a)
            => System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(a.ToLowerInvariant().Trim(), @"^the\s+", ""),
                                                            @"[^\p{L}\p{N}]", "");

        /// <summary>Song key: lower-cased, trailing download copy marker removed ("Song (2)" → "song"), punctuation dropped
        /// — so a downloaded copy groups with its original.</summary>
        private static string SongKey(string s)
            => System.Text.RegularExpressions.Regex.Replace(
                System.Text.RegularExpressions.Regex.Replace(s.ToLowerInvariant(), @"\s*\(\d+\)\s*$", ""), @"[^\p{L}\p{N}]", "");

        /// <summary>True when the path is inside a folder literally named like a music library
        /// ("Music\", "iTunes\", "My Music\", "Music2\"), so a bare filename there is a safe artist signal.</summary>
        private static bool UnderMusicFolder(string path)
            => System.Text.RegularExpressions.Regex.IsMatch(path,
                @"[\\/](my )?(music|itunes( media| music)?|mp3s?|songs|albums|discography)[^\\/]*[\\/]",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>Skip paths under the app's own data folder and under sound-capture, system and tool folders — those aren't someone's music library.</summary>
        private static bool SkipMusicPath(string path, string vault)
        {
            // This is a prefix match on the raw path, so any path that merely starts with the
            // vault string is skipped too.
            if (path.StartsWith(vault, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (var frag in new[] { @"\Zoom\", @"\Sound Recordings\", @"\Recordings\", @"\Voice Memos\", @"\Call Recordings\",
                                         @"\Audacity\", @"\Windows\", @"\Program Files", @"\ProgramData\", @"\AppData\", @"\$Recycle.Bin\", @"\node_modules\" })
                if (path.Contains(frag, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Pull artist / song / album out of an embedded tag plus the file. Precedence: embedded tags win, then an explicit
        /// "Artist - Song" filename convention, then a folder that actually names the artist.
        /// </summary>
        internal static (string Artist, string DisplayTitle, string Album) SongParts(string tag, string fileName, string path)
        {
            string CleanSongTitle(string s)
            {
                // A leading bracketed track number such as "[03] - " is removed before the title
                // is cleaned.
                var x = ScanIndex.CleanSongTitle(System.Text.RegularExpressions.Regex.Replace(System.IO.Path.GetFileNameWithoutExtension(s),
                        @"^\s*\[\d+\]\s*[-._]*\s*", ""));
                return x;
            }
            // A folder counts as generic when its name is under 2 chars, is listed in
            // GenericFolders, or is a drive root like "D:\".
            bool Generic(string s) => s.Length < 2 || GenericFolders.Contains(s.ToLowerInvariant()) || s.EndsWith(":\\");

            var title = CleanSongTitle(fileName);
            string artist = "", song = "", album = "";
            // Substring(2) skips the note emoji, which is two UTF-16 chars. The "artist — title"
            // part comes before " · " and the album after it.
            if (tag.StartsWith("🎵"))  // embedded tags: 🎵 artist — title · album
            {
                var kv = tag.Substring(2).Trim().Split(" · ");
                var triple = kv[0];
                var dash = triple.IndexOf(" — ", StringComparison.Ordinal);
                // If dash is 0 or missing, there is no artist text before the dash, so the
                // filename and folder fallbacks get a chance.
                if (dash > 0) { artist = triple.Substring(0, dash).Trim(); song = triple.Substring(dash + 3).Trim(); }
                if (kv.Length > 1) album = kv[1].Trim();
            }
            if (artist.Length == 0)   // the explicit "Artist - Song" filename convention
            {
                var fm = ArtistDashSong.Match(title);
                // The match must hold at least two letters in a row. Without this, names like "01
                // - Intro" would make "01" the artist.
                if (fm.Success && System.Text.RegularExpressions.Regex.IsMatch(fm.Groups["a"].Value, @"\p{L}{2}")   // not punctuation/numbers
                               && !System.Text.RegularExpressions.Regex.IsMatch(fm.Groups["a"].Value, @"^\s*[\[(]"))  // not a [bracketed] tag
                { artist = fm.Groups["a"].Value.Trim(); if (song.Length == 0) song = fm.Groups["s"].Value.Trim(); }
            }
            if (artist.Length == 0 && UnderMusicFolder(path))   // artist folder convention: …\Music\Artist\Album\…
            {
                var dir = System.IO.Path.GetDirectoryName(path);
                var parent = dir == null ? "" : System.IO.Path.GetFileName(dir);
                var gp = dir == null ? ""
                       : System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(dir) ?? "");
                // For a path like …\Music\Queen\Innuendo\song.mp3, the grandparent "Queen" becomes
                // the artist and the parent "Innuendo" the album, unless a tag already set the
                // album.
                if (!Generic(gp) && !Generic(parent)) { artist = gp; if (album.Length == 0) album = parent; }
                else if (!Generic(parent)) { artist = parent; }   // only the file's own folder names the artist
            }
            // Featured-artist suffixes are cut off, so "A feat. B" chains with A.
            artist = System.Text.RegularExpressions.Regex.Replace(artist, @"\s+(feat\.?|ft\.?|featuring)\s.*$", "",
                                                                  System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
            // The artist is capped at 60 chars and the song at 120 chars. The song falls back to
            // the cleaned filename when no tag or dash pattern gave a title.
            if (artist.Length > 60) artist = artist.Substring(0, 60).Trim();
            if (song.Length == 0) song = title;
            return (artist, song.Length > 120 ? song.Substring(0, 120) : song, album);
        }

        private static string MusicChainKey(long plId) => "music:chain:" + plId;

        private static double MusicTileWidth(double h) => h * 3.6;

        /// <summary>A song block, not a playlist: a local audio file by extension, or a YouTube track.</summary>
        private static bool IsPlayableSong(Block b)
            => b != null && b.Proc != PlaylistProc
               && ((b.Target is { Length: > 0 } t && !t.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    && SongExts.Any(x => t.EndsWith(x, StringComparison.OrdinalIgnoreCase)))
                   || IsYouTubeTrack(b));

        private int NextPlayableIndex(int from, bool wrap)
        {
            var n = _musicTracks.Count;
            // When the list is empty, n is 0, the loop never runs, and the method returns -1.
            for (int step = 1; step <= n; step++)
            {
                // At most n steps are taken. With wrapping, j stays in range by subtracting n.
                // Without wrapping, running past the end returns -1. Getting back to from stops
                // the search.
                var j = from + step; if (j >= n) { if (!wrap) return -1; j -= n; } if (j == from) break;
                if (CanPlayNow(_musicTracks[j])) return j;
            }
            return -1;
        }

        /// <summary>Playable on this machine right now: a YouTube track, or a file that exists.</summary>
        private static bool CanPlayNow(Block b)
            => IsYouTubeTrack(b) || (b.Target is { Length: > 0 } t && File.Exists(t));

        /// <summary>A music file on a drive that isn't plugged in right now (null when it's playable here, a link or
        /// network path, or its drive is present).</summary>
        private string OfflineDriveName(Block b)
        {
            try
            {
                var t = b.Target;
                // UNC paths, relative paths and YouTube tracks have no drive letter to report.
                if (string.IsNullOrEmpty(t) || IsYouTubeTrack(b) || t.StartsWith(@"\\") || !System.IO.Path.IsPathRooted(t)) return null;
                if (File.Exists(t)) return null;   // playable here
                var root = System.IO.Path.GetPathRoot(t);
                // If the root exists, the drive is present and only the file is gone, so there is
                // no offline drive to name.
                if (root == null || root.Length < 2 || Directory.Exists(root)) return null;   // the drive itself is present, file's just gone
                // The first two chars of a rooted local path like "E:\" give "E:". This is the key
                // used for the saved label.
                var letter = root.Substring(0, 2).ToUpperInvariant();
                var label = _store.GetSetting("driveLabel:" + letter);
                return label is { Length: > 0 } ? letter + " (" + label + ")" : letter;
            }
            catch { return null; }
        }
    }
}
