/*
 * Serves the phone's music page from the PC: it searches a song index into JSON lists of songs,
 * artists and albums, works out which tracks are liked, produces cover-art bytes for a song, and
 * applies playlist edits. Search only reads a prebuilt SongIndex and a set of liked targets. Liked
 * targets are resolved through BgStore from the track list stored on the Liked Songs playlist.
 * Edits arrive through ApiMusicEdit, which parses the JSON body and resolves the "list" argument
 * with PhoneListArg before dispatching. They work on _store and flag each list they touch with
 * MarkForPhone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace Recall;

public partial class MainWindow
{
    // ─── Music for the phone ───────────────────────────────────────────────────
    // Search, art and list edits for the phone's music page.
    // ───────────────────────────────────────────────────────────────────────────

    // ─── Search ────────────────────────────────────────────────────────────────
    private static string MusicSearchJson(SongIndex idx, HashSet<string> liked, string query, int n)
    {
        // The stopwatch only feeds the timing in the log line below.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The query is folded once and split into tokens; a query with no tokens returns empty
        // lists but still reports the library size.
        string fq = Fold(query);
        var toks = Words(fq);
        if (toks.Length == 0)
            return JsonSerializer.Serialize(new { ok = true, songsInLibrary = idx.Songs.Count,
                songs = Array.Empty<object>(), artists = Array.Empty<object>(), albums = Array.Empty<object>() });
        // The compact key is built from the raw query and later compared against artist keys and
        // album Artist fields.
        string compact = ArtistKey(query);

        // Songs with a zero score are dropped. Ties go to more plays, then songs with art, then
        // artist name, and at most n are kept.
        var songs = idx.Songs
            .Select(song => (song, score: MatchScore(fq, song.KeyArtist, song.KeyAlbum, song.Song, toks)))
            .Where(p => p.score > 0)
            .OrderByDescending(p => p.score).ThenByDescending(p => p.song.Plays).ThenByDescending(p => p.song.HasArt)
            .ThenBy(p => p.song.Artist)
            .Take(n).ToList();

        // At most six artists are scored and kept, ties going to the artist with more songs.
        var artists = idx.Artists
            .Select(a => (a, score: MatchScore(fq, a.Key, null, a.Name, toks)))
            .Where(p => p.score > 0)
            .OrderByDescending(p => p.score).ThenByDescending(p => p.a.SongCount)
            .Take(6).ToList();

        // An album matches on its OWN name, or on the name of the artist that did it.
        List<(PhoneAlbum al, double score)> albums;
        if (artists.Count > 0)
        {
            // Artists are trimmed against the top score: with a best of 1500, an artist scoring
            // 900 falls below 1000 and is dropped.
            double best = artists[0].score;
            artists = artists.Where(p => p.score >= best - 500).ToList();   // drop "jo" at "jon b"
        }
        // Word lists are keyed by artist key, so artist keys must be unique or ToDictionary
        // throws.
        var artistWords = idx.Artists.ToDictionary(a => a.Key, a => Words(a.Name));
        albums = idx.Albums.Select(al =>
        {
            double sc = MatchScore(fq, al.Key, null, al.Name, toks);
            // An album's Artist is looked up as an artist key; an artist-word match counts at 90%,
            // so WordScore 1000 gives 900, and the album keeps whichever score is higher.
            if (artistWords.TryGetValue(al.Artist, out var aw))
                sc = Math.Max(sc, WordScore(fq, compact, toks, al.Artist, aw, prefixOnly: true) * 0.9);
            return (al, score: sc);
        })
        .Where(p => p.score > 0)
        .OrderByDescending(p => p.score).ThenByDescending(p => p.al.TrackCount)
        .Take(6).ToList();
        // This only runs when the top artist's key equals the compact query. Extra albums join
        // with score 0, skip ones already listed, and stop at eight, so six matches leave room for
        // two more.
        if (artists.Count > 0 && artists[0].a.Key == compact)
        {
            // A query that IS an artist's name also lists that artist's albums, biggest first.
            foreach (var al in idx.Albums.Where(pr => pr.Artist == compact).OrderByDescending(pr => pr.TrackCount))
                if (albums.Count < 8 && albums.All(p => p.al.Key != al.Key)) albums.Add((al, 0));
        }

        // Songs show their artist's display name from this map, and SongJson falls back to the
        // song's own Artist when the key has no entry.
        var shown = idx.Artists.ToDictionary(a => a.Key, a => a.Name);
        Log.Write($"[phone-music] search \"{query}\" → {songs.Count} song(s), {artists.Count} artist(s), {albums.Count} album(s) of {idx.Songs.Count} in {sw.ElapsedMilliseconds} ms");
        return JsonSerializer.Serialize(new
        {
            ok = true,
            songsInLibrary = idx.Songs.Count,
            songs = songs.Select(p => SongJson(p.song, liked, shown.GetValueOrDefault(p.song.KeyArtist))),
            artists = artists.Select(p => new { name = p.a.Name, songCount = p.a.SongCount, art = p.a.ArtId }),
            albums = albums.Select(p => new
            {
                artist = p.al.Artist,
                name = p.al.Name,
                trackCount = p.al.TrackCount,
                art = p.al.ArtId
            })
        });
    }

    /// <summary>
    /// Liked is tested by the song's target against the liked set, and playable is checked against
    /// the file system at the moment of serialising.
    /// </summary>
    private static object SongJson(PhoneSong s, HashSet<string> liked, string artistName = null) =>
        new { id = s.Id, title = s.Song, artist = artistName ?? s.Artist, album = s.Album, ext = s.Ext,
              hasArt = s.HasArt, liked = liked.Contains(s.Target), playable = SafeExists(s.Target) };

    /// <summary>
    /// Any exception from the existence check counts as not playable instead of failing the whole
    /// response.
    /// </summary>
    private static bool SafeExists(string path)
    {
        try { return System.IO.File.Exists(path); } catch { return false; }
    }

    // ─── The liked set ─────────────────────────────────────────────────────────
    private static List<long> TrackIdsOf(string meta)
    {
        // Only the first "@tracks=" line is read, and a null meta gives an empty list. Entries
        // that fail to parse or are not positive are dropped, so "@tracks=5,x,0,7" gives [5, 7].
        foreach (var line in (meta ?? "").Split('\n'))
            if (line.StartsWith("@tracks="))
                return line.Substring(8).Split(',', StringSplitOptions.RemoveEmptyEntries)
                           .Select(x => long.TryParse(x, out var d) ? d : 0L).Where(id => id > 0).ToList();
        // Meta with no "@tracks=" line means an empty list.
        return new List<long>();
    }

    /// <summary>
    /// The set ignores case, matching how SongJson and the add path compare targets.
    /// </summary>
    private static HashSet<string> LikedTargetsBg(SongIndex idx)
    {
        var liked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ids = BgStore.Use(s => {
            string raw = s.GetSetting(LikedKey);
            // The Liked Songs setting holds a playlist id; if it is missing, unparsable, not
            // positive or trashed, nothing counts as liked.
            return long.TryParse(raw, out var id) && id > 0 && !s.IsTrashed(id)
                ? TrackIdsOf(s.GetMeta(id)) : new List<long>(); });
        // Ids with no entry in the index's TargetOf map are skipped.
        foreach (long id in ids)
            if (idx.TargetOf.TryGetValue(id, out var target)) liked.Add(target);
        return liked;
    }

    /// <summary>
    /// Returns re-encoded JPEG bytes, the file's decrypted bytes when it can't be loaded as a
    /// bitmap, or null when there is no art or an error occurs.
    /// </summary>
    private byte[] ApiMusicArt(long id)
    {
        try
        {
            // The song's own capture, else the art known for its target.
            var (path, block) = BgStore.Use(s => { var b = s.GetBlock(id); string t = b?.Target;
                // A missing block or an empty target yields no path, and the block may be null
                // here.
                if (t == null || t.Length == 0) return (path: (string)null, block: b);
                // The song's own screenshot wins when it exists on disk; otherwise the first item
                // of ArtKnownForTarget is used, which may be null.
                if (!string.IsNullOrEmpty(b.ScreenshotPath) && File.Exists(b.ScreenshotPath))
                    return (b.ScreenshotPath, b);
                return (s.ArtKnownForTarget(t).Item1, b); });
            if (path != null)
            {
                // The bitmap is loaded within LibEmbedBudget and re-encoded as a JPEG at quality
                // 86.
                var src = ShotCrypto.LoadBitmapMax(path, LibEmbedBudget);
                if (src != null)
                {
                    var enc = new JpegBitmapEncoder { QualityLevel = 86 };
                    enc.Frames.Add(BitmapFrame.Create(src));
                    using var ms = new MemoryStream(); enc.Save(ms);
                    return ms.ToArray();
                }
                return ShotCrypto.DecryptFile(path);     // an unrecognised format, verbatim
            }

            // No art yet: let the UI thread look for it.
            if (block != null && IsPlayableSong(block))
                Dispatcher.BeginInvoke(() => EnsureTrackArt(new[] { block }));
            // When art lookup has been queued on the UI thread, this request still gets null; only
            // a later request can find the art.
            return null;
        }
        catch (Exception ex)
        {
            // Failures are logged with the song id and treated like missing art.
            Log.Write($"[phone-music] art {id}: {ex.Message}");
            return null;
        }
    }

    // ─── Playlist editing ───────────────────────────────────────────────────────
    // "list": a playlist id, or "liked" — Liked Songs is made on demand.

    private static string Said(bool ok, string text) =>
        JsonSerializer.Serialize(new { ok, error = ok ? null : text, message = ok ? text : null });

    /// <summary>The phone's list edits: add/remove take {list, songs:[…]}, newlist takes
    /// {title?}, deletelist takes {list}.</summary>
    private string ApiMusicEdit(string route, string body)
    {
        try
        {
            // An empty or blank body counts as "{}". Invalid JSON throws and comes back as an
            // error carrying the exception message.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var dat = doc.RootElement;
            // Song ids keep only JSON numbers, drop values not above zero and drop repeats, so [3,
            // 3, "a", -1, 8] gives [3, 8]. A non-integer number makes GetInt64 throw, and that
            // reaches the catch below.
            var ids = dat.TryGetProperty("songs", out var arr) && arr.ValueKind == JsonValueKind.Array
                ? arr.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Number).Select(e => e.GetInt64()).Where(i => i > 0).Distinct().ToList()
                : new List<long>();

            switch (route)
            {
                // Add may create Liked Songs when the list is "liked"; remove never creates it.
                case "add": return PhoneAdd(PhoneListArg(dat, create: true), ids);
                case "remove": return PhoneRemove(PhoneListArg(dat, create: false), ids);
                // A missing or non-string title is passed as an empty string.
                case "newlist": return PhoneNewList(dat.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() ?? "" : "", ids);
                case "deletelist":
                {
                    var pl = PhoneListArg(dat, create: false);
                    if (pl == null) return Said(false, "That chain isn't on your PC any more.");
                    // The display name is taken before the delete so the reply can still use it.
                    string name = ListName(pl.Title);
                    if (!DeleteMusicLists(new() { pl }, false)) return Said(false, "Your PC couldn't delete it — see its log.");
                    // When the deleted list was Liked Songs, the setting is cleared so the next
                    // "liked" add creates a new one.
                    if (_store.GetSetting(LikedKey) == pl.Id.ToString()) _store.SetSetting(LikedKey, "");
                    Log.Write($"[phone-music] ✕ the phone deleted list {pl.Id} \"{pl.Title}\"");
                    return Said(true, $"Deleted “{name}” — every song is still on your PC. Undo is on the PC for 20 seconds.");
                }
                default: return Said(false, "unknown music route");
            }
        }
        catch (Exception ex) { Log.Write($"[phone-music] {route}: {ex.Message}"); return Said(false, ex.Message); }
    }

    private Block PhoneListArg(JsonElement root, bool create)
    {
        // Without a "list" property there is no list. A "liked" string routes to LikedList, and
        // other values must be a number or a numeric string.
        if (!root.TryGetProperty("list", out var l)) return null;
        if (l.ValueKind == JsonValueKind.String && l.GetString() == "liked") return LikedList(create);
        // Any other JSON kind makes GetString throw, which ApiMusicEdit catches and reports.
        long id = l.ValueKind == JsonValueKind.Number ? l.GetInt64() : (long.TryParse(l.GetString(), out var d) ? d : 0);
        if (id <= 0 || _store.IsTrashed(id)) return null;
        var b = _store.GetBlock(id);
        // Only a music playlist block is accepted; anything else reads as gone.
        return b != null && b.Proc == PlaylistProc && PlaylistKind(b.Id) == "music" ? b : null;
    }

    /// <summary>Liked Songs, made if it does not exist and <paramref name="create"/> is set.</summary>
    private Block LikedList(bool create)
    {
        // The stored Liked Songs id is reused when it is valid, not trashed and still a playlist
        // block.
        if (long.TryParse(_store.GetSetting(LikedKey), out var id) && id > 0 && !_store.IsTrashed(id))
        { var b = _store.GetBlock(id); if (b != null && b.Proc == PlaylistProc) return b; }
        if (!create) return null;
        // The setting is written only after the list records are created successfully.
        var made = CreateMusicListRecords(LikedTitle);
        if (made == null) return null;
        _store.SetSetting(LikedKey, made.Id.ToString());
        Log.Write($"[phone-music] ❤ Liked Songs made — list {made.Id}");
        return made;
    }

    /// <summary>The append: playable songs not yet in the list go in, and a twin list
    /// is reported only when it gained one of them.</summary>
    private PhoneAdded PhoneAddCore(Block pl, List<long> songIds)
    {
        // Missing or unplayable songs are dropped, and null comes back when none remain.
        var songs = songIds.Select(_store.GetBlock).Where(b => b != null && IsPlayableSong(b)).Select(b => b!).ToList();
        if (songs.Count == 0) return null;
        var have = PlaylistTrackIds(pl.Id).Select(_store.GetBlock).OfType<Block>().Select(b => b.Target ?? "")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Songs already in the list by target are skipped, and repeats of one target in the
        // request go in once. With four songs, one already present and two sharing a file, two are
        // fresh and two count as already.
        var fresh = songs.Where(s => !have.Contains(s.Target ?? "")).GroupBy(s => s.Target ?? "", StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()).ToList();
        int already = songs.Count - fresh.Count;
        if (fresh.Count == 0) return new PhoneAdded(pl, 0, already, null);

        // These snapshots let added and twin gains be measured as ids that were not present before
        // the append.
        var before = PlaylistTrackIds(pl.Id).ToHashSet();
        var twinBefore = ArtistHomeOfList(pl) is { } ah && TwinOf(ah) is { } tw0
            ? PlaylistTrackIds(tw0.Id).ToHashSet() : new HashSet<long>();
        bool twinned = AddSongsToPlayer(fresh, PhoneHow, pl);
        var now = _store.GetBlock(pl.Id) ?? pl;             // AddSongsToPlayer may have renamed the list
        // Added counts only ids new to this list, so songs routed to a twin can leave it below the
        // fresh count.
        int added = PlaylistTrackIds(pl.Id).Count(id => !before.Contains(id));
        // The twin is looked up only when the append reports one, through the list as re-read
        // after a possible rename.
        Block twin = twinned && ArtistHomeOfList(now) is { } h ? TwinOf(h) : null;
        // A twin claims the request only when it gained one of THESE songs.
        if (twin != null && !PlaylistTrackIds(twin.Id).Any(id => fresh.Exists(s => s.Id == id) && !twinBefore.Contains(id)))
            twin = null;
        // Both the list and any twin that gained songs are flagged for the phone.
        MarkForPhone(pl.Id);
        if (twin != null) MarkForPhone(twin.Id);
        return new PhoneAdded(now, added, already, twin);
    }

    private string PhoneAdd(Block pl, List<long> songIds)
    {
        if (pl == null) return Said(false, "That chain isn't on your PC any more.");
        var r = PhoneAddCore(pl, songIds);
        if (r == null) return Said(false, "Those songs aren't on your PC any more.");
        string name = ListName(r.List.Title);
        Log.Write($"[phone-music] ➕ {songIds.Count} song(s) → list {r.List.Id} \"{r.List.Title}\": +{r.Added}, {r.Already} already there{(r.Twin != null ? $", the rest → twin {r.Twin.Id} \"{r.Twin.Title}\"" : "")}");
        // With no twin, two added and one present gives "Added to “X” (1 already there)."; with a
        // twin, the reply says the list stays with its artist and names the twin.
        string said = r.Twin == null
            ? (r.Added > 0 ? $"Added to “{name}”" + (r.Already > 0 ? $" ({r.Already} already there)." : ".")
                         : $"Already in “{name}”.")
            : $"“{name}” stays {ArtistCore(r.List.Title)} only — {(songIds.Count == 1 ? "it" : "they")} went to “{ListName(r.Twin.Title)}”"
              + (r.Added > 0 ? $"; {r.Added} by the artist joined both." : ".");
        return JsonSerializer.Serialize(new
        {
            ok = true, message = said, added = r.Added, already = r.Already,
            list = new { id = r.List.Id, title = r.List.Title },
            twin = r.Twin == null ? null : new { id = r.Twin.Id, title = r.Twin.Title }
        });
    }

    private string PhoneRemove(Block pl, List<long> songIds)
    {
        if (pl == null) return Said(false, "That chain isn't on your PC any more.");
        // This is the list's current track order, used as the base to rewrite.
        var before = PlaylistTrackIds(pl.Id);

        // Tracks to remove: the named ids, plus entries whose target is in that set.
        var targets = songIds.Select(id => _store.GetBlock(id)?.Target ?? "").Where(t => t.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Besides the named ids, any entry whose target matches a named song's target also goes,
        // so every copy of that file leaves the list.
        var remove = before.Where(id => songIds.Contains(id)
            || (_store.GetBlock(id)?.Target is string t && t.Length > 0 && targets.Contains(t))).Distinct().ToList();
        string name = ListName(pl.Title);
        // With nothing to remove, the reply succeeds with removed 0 and nothing is written.
        if (remove.Count == 0) return JsonSerializer.Serialize(new { ok = true, message = $"Not in “{name}”.", removed = 0, list = new { id = pl.Id, title = pl.Title } });

        // When this list is the one loaded in the player, each track is removed through
        // RemoveTrackAt to keep the queue in step. Otherwise the stored order is simply rewritten
        // without the removed ids.
        if (_musicBlock?.Id == pl.Id && _music != null)
        {
            foreach (long id in remove)
            {
                int i = _musicTracks.FindIndex(t => t.Id == id);
                if (i >= 0) RemoveTrackAt(i);
                if (_music == null) break;                    // the removal stopped what was playing
            }
            // The order is re-read, and written only if removed ids are still in it.
            var ordCurrent = PlaylistTrackIds(pl.Id);
            if (ordCurrent.Any(remove.Contains)) { ordCurrent.RemoveAll(remove.Contains); WritePlaylistOrder(pl, ordCurrent); }
        }
        else { before.RemoveAll(remove.Contains); WritePlaylistOrder(pl, before); }

        // A list tied to a chain also has those blocks taken out of the chain, and the chain view
        // is refreshed.
        long chain = ChainOfList(pl);
        if (chain > 0) { _store.RemoveBlocksFromChain(chain, remove); RefreshChainIfShown(chain); }

        MarkForPhone(pl.Id);
        Log.Write($"[phone-music] − {remove.Count} song(s) out of list {pl.Id} \"{pl.Title}\" from the phone");
        // The status line shows the list name cut to 40 characters.
        Status.Text = $"📱 −{remove.Count} from \"{Trunc(ListName(pl.Title), 40)}\"";
        return JsonSerializer.Serialize(new { ok = true, message = $"Removed from “{name}”.", removed = remove.Count, list = new { id = pl.Id, title = pl.Title } });
    }
}
