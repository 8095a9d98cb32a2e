/*
 * Handles music work for the main window: it builds music lists on request from the phone, turns
 * tracks into JSON rows for the phone, animates a pulse on the now-playing label, and decides
 * which lists and chains are an artist's home. Artist matching runs through SongArtists, whose
 * owner and credited key sets drive ByArtist, ByOtherArtist, NamedArtist and ArtistGate. An artist
 * home can be linked to a mixed "twin" list through a pair of store settings written in both
 * directions, and TwinOf trusts a link only when both directions agree. Store lookups and UI
 * refreshes are wrapped so that failures are logged or ignored and never stop the phone reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Recall;

public partial class MainWindow
{
    /// <summary>
    /// Creates a music list from a phone request and returns a JSON reply with ok, msg, the added
    /// count, the new list, and the twin list when other artists' songs were split off to it.
    /// Failures before the list exists return through Said instead.
    /// </summary>
    string PhoneNewList(string title, List<long> songIds)
    {
        // The note emoji is stripped so a name that already carries it doesn't get a second one
        // from the prefix added below.
        title = title.Replace("🎵", "").Trim();
        if (title.Length == 0) return Said(false, "A chain needs a name.");
        // Trimming again after the cut drops any space left at the 80-character edge.
        if (title.Length > 80) title = title.Substring(0, 80).Trim();
        var pl = CreateMusicListRecords("🎵 " + title);
        if (pl == null) return Said(false, "Your PC couldn't make the chain — see its log.");
        MarkForPhone(pl.Id);
        // added stays null when no songs are sent, so every later use goes through
        // null-conditional access.
        var added = songIds.Count > 0 ? PhoneAddCore(pl, songIds) : null;
        // The list is read back from the store for the reply, falling back to the record just
        // created if the lookup finds nothing.
        var list = _store.GetBlock(pl.Id) ?? pl;
        try
        {
            // A failed UI refresh is swallowed on purpose, because the list already exists and the
            // phone still needs its reply.
            if (_store.FindChainByTitle(MusicListsChain) is long musicChain) RefreshChainIfShown(musicChain);
            BuildTopicBar();
        }
        catch { }
        Log.Write($"[phone-music] ＋ the phone made list {list.Id} \"{list.Title}\" with {added?.Added ?? 0} song(s)");
        Status.Text = "📱 New chain \"" + Trunc(ListName(list.Title), 40) + "\" from the phone";
        // With 3 songs added and no twin this reads "Made “X” with 3 songs."; with 1 song it reads
        // "song"; with none it ends at "."; when a twin exists the count is left out and the twin
        // is named instead.
        string said = added?.Twin == null
            ? "Made “" + ListName(list.Title) + "”" + (added == null || added.Added <= 0 ? "." : $" with {added.Added} song{(added.Added == 1 ? "" : "s")}.")
            : $"Made “{ListName(list.Title)}” — the other artists' songs went to “{ListName(added.Twin.Title)}”.";
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            ok = true,
            msg = said,
            added = added?.Added ?? 0,
            list = new { id = list.Id, title = list.Title },
            twin = added?.Twin == null ? null : new { id = added.Twin.Id, title = added.Twin.Title },
        });
    }
    /// <summary>
    /// Builds one anonymous track row for the phone. ext is the lower-cased extension without its
    /// dot, so "Song.MP3" gives "mp3". art is true whenever a screenshot path is set. liked is a
    /// lookup of the target path in the set from LikedTargetsUi.
    /// </summary>
    object PhoneTrackJson(Block t, HashSet<string> liked)
    {
        var (name, artist, album) = PhoneSongParts(t.Title, t.Target ?? "", t.OcrText ?? "");
        return new
        {
            id = t.Id,
            title = t.Title,
            name,
            artist,
            album,
            size = SafeFileLen(t.Target),
            ext = System.IO.Path.GetExtension(t.Target ?? "").TrimStart('.').ToLowerInvariant(),
            art = !string.IsNullOrEmpty(t.ScreenshotPath),
            liked = liked.Contains(t.Target ?? ""),
        };
    }
    /// <summary>
    /// Gathers the file targets of every song in the liked list, ignoring case so paths differing
    /// only in case still match. Tracks that no longer load or have no target are skipped, and with
    /// no liked list the set is empty.
    /// </summary>
    HashSet<string> LikedTargetsUi()
    {
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var likedList = LikedList(false);
        if (likedList != null)
            foreach (var song in PlaylistTrackIds(likedList.Id).Select(_store.GetBlock).OfType<Block>())
                if (song.Target is { Length: > 0 } target) targets.Add(target);
        return targets;
    }

    async void OnYouTubeTick(BlockVM vm, bool on)
    {
        // Acts only for the YouTube player still current and still owned by the same block, so
        // ticks from a replaced player do nothing.
        if (!ReferenceEquals(vm, _yt) || vm.Source.Id != _ytOwner) return;
        // An async void method has no caller to catch for it, so script errors are logged here.
        try { await YtRun("(function(){return document.querySelector('video')&&document.querySelector('video').paused? 'paused':'playing';})()"); }
        catch (Exception ex) { Log.Write("[ytp] tick: " + ex.Message); }   // browser winding down
    }
    /// <summary>
    /// Plays a one-shot effect on the music face: three staggered rings, an optional "+ song" tag
    /// that floats up, and a bounce of the now-playing label. Everything is drawn on a temporary
    /// canvas that a timer removes. Any failure is logged and not rethrown.
    /// </summary>
    void RadioPulse(string addedName, int count = 1)
    {
        try
        {
            if (_musicFace == null || _musicNow == null || !_musicNow.IsLoaded) return;
            var loc = _musicFace;
            // The bar's mouth: the x the top text actually ENDS at, so the glints come out
            // of the letters whatever the line width. Face coords.
            var ft = new System.Windows.Media.FormattedText(_musicNow.Text ?? "",
                System.Globalization.CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface(_musicNow.FontFamily, _musicNow.FontStyle, _musicNow.FontWeight, _musicNow.FontStretch),
                _musicNow.FontSize, System.Windows.Media.Brushes.White,
                System.Windows.Media.VisualTreeHelper.GetDpi(_musicNow).PixelsPerDip);
            // Capped at the control's width, so clipped long text can't push the point past the
            // label.
            double mouth = Math.Min(_musicNow.ActualWidth, ft.WidthIncludingTrailingWhitespace);
            // The effect is centred at half of that width and mid-height, converted into the
            // face's coordinates.
            var o = _musicNow.TranslatePoint(new Point(mouth / 2, _musicNow.ActualHeight / 2), loc);
            var layer = new Canvas { IsHitTestVisible = false, ClipToBounds = false };
            // The layer spans four columns and sits at z-index 30 so it draws over the face's
            // other children; hit testing is off so it never steals clicks.
            Grid.SetColumnSpan(layer, 4); Panel.SetZIndex(layer, 30);
            loc.Children.Add(layer);
            // With a face 160 px tall: max(160, 200) × 1.25 = 250, so each 40 px ring scales to
            // 250 / 40 = 6.25.
            double far = Math.Max(loc.ActualHeight, 200) * 1.25;      // every ripple fades GLASS-CLEAR before the box's edge
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            // Three staggered rings swell out from the words and fade to clear.
            for (int i = 0; i < 3; i++)
            {
                // PulseInk needs at least three colours. Each stroke blends colour i into the
                // next, with the index wrapping through % 3.
                var c = PulseInk[i];
                var ring = new System.Windows.Shapes.Ellipse
                {
                    Width = 40, Height = 40, StrokeThickness = 3.2 - i * ScoutStrong,
                    Stroke = Frozen(new LinearGradientBrush(c, PulseInk[(i + 1) % 3], 45)),
                    Fill = i == 0 ? Frozen(new RadialGradientBrush(Color.FromArgb(0x30, c.R, c.G, c.B), Color.FromArgb(0, c.R, c.G, c.B))) : null,
                    RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new ScaleTransform(0.3, 0.3),
                    Opacity = 0,
                };
                // Offset by half of the 40 px ring size so the ring's centre sits on the point.
                Canvas.SetLeft(ring, o.X - 20); Canvas.SetTop(ring, o.Y - 20);
                layer.Children.Add(ring);
                // Rings start at 0, 170 and 340 ms.
                var start = TimeSpan.FromMilliseconds(i * 170);
                var grow = new DoubleAnimation(0.3, far / 40, TimeSpan.FromMilliseconds(1050)) { BeginTime = start, EasingFunction = ease };
                ring.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
                ring.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
                // Opacity times count from each ring's BeginTime: it flashes to 0.95 by 90 ms,
                // then eases to clear at 1050 ms, ending together with the growth.
                ring.BeginAnimation(OpacityProperty, new DoubleAnimationUsingKeyFrames
                {
                    BeginTime = start,
                    KeyFrames =
                    {
                        new LinearDoubleKeyFrame(0.95, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(90))),
                        new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1050)), new QuadraticEase { EasingMode = EasingMode.EaseIn }),
                    },
                });
            }
            // count > 1 shows "+ N songs"; otherwise the name is shown, cut to 42 characters.
            if (!string.IsNullOrWhiteSpace(addedName))   // the add, in the light's own colors
            {
                var tag = new Border
                {
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(11, 3, 12, 4), Background = PlayerGrad,
                    BorderBrush = Frozen(new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF))), BorderThickness = new Thickness(1),
                    Child = new TextBlock { Text = count > 1 ? $"+ {count} songs" : "+ " + Trunc(addedName, 42), FontSize = 12.5,
                        FontWeight = FontWeights.Bold, Foreground = Brushes.White },
                    RenderTransform = new TranslateTransform(), Opacity = 0,
                };
                // The tag hasn't been laid out yet, so it is measured here to get the size needed
                // to centre it. Math.Max keeps its left edge at least 4 px inside.
                tag.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(tag, Math.Max(4, o.X - tag.DesiredSize.Width / 2));
                Canvas.SetTop(tag, o.Y - tag.DesiredSize.Height / 2);
                layer.Children.Add(tag);
                // The tag rises 46 px over 1150 ms. Its opacity reaches 1 by 140 ms, holds until
                // 800 ms, and fades out by 1250 ms.
                var up = new DoubleAnimation(0, -46, TimeSpan.FromMilliseconds(1150)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                tag.RenderTransform.BeginAnimation(TranslateTransform.YProperty, up);
                tag.BeginAnimation(OpacityProperty, new DoubleAnimationUsingKeyFrames
                {
                    KeyFrames = { new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(140))), new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(800))), new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1250))) },
                });
            }
            // The label WAKES with the beat: a little bounce from the tab side,
            // snapping back as the word settles.
            if (!(_musicNow.RenderTransform is ScaleTransform))
            { _musicNow.RenderTransformOrigin = new Point(0, 0.5); _musicNow.RenderTransform = new ScaleTransform(1, 1); }
            // Starts at 108% and settles to 100% with a slight BackEase overshoot. The
            // ScaleTransform above is installed only once, with its origin at the left middle.
            var bounce = new DoubleAnimation(1.08, 1, TimeSpan.FromMilliseconds(420)) { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.6 } };
            _musicNow.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, bounce);
            _musicNow.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, bounce);
            // At 1500 ms every animation has ended (the last ring at 340 + 1050 = 1390 ms, the tag
            // at 1250 ms), so removing the layer then cuts nothing short.
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
            t.Tick += (_, _) => { t.Stop(); loc.Children.Remove(layer); };
            t.Start();
        }
        catch (Exception ex) { Log.Write("[music] pulse: " + ex.Message); }
    }

    /// <summary>
    /// TwinKey maps a home key to its twin's list id, and TwinOfKey maps a twin id back to its home
    /// key. TwinOf accepts a link only when both settings agree.
    /// </summary>
    static string TwinKey(string homeKey) => "music:twin:" + homeKey;
    static string TwinOfKey(long twinId) => "music:twinof:" + twinId;

    /// <summary>
    /// Works out a song's artists from its title after stripping the note emoji, a leading ▶ and a
    /// track number. Owners come from the fie part and credited from the art part, each as the
    /// whole key plus every split credit. The returned Artist is the first credit, or else the
    /// whole key.
    /// </summary>
    static (string Artist, HashSet<string> All, HashSet<string> Credited) SongArtists(Block song)
    {
        // Splits on commas, &, " x ", "feat", "ft" and "featuring" without regard to case, so "A
        // feat. B & C" yields keys for A, B and C.
        static IEnumerable<string> Credits(string s) =>
            System.Text.RegularExpressions.Regex.Split(s, @"\s*(?:,|&|\sx\s|\sfeat\.?\s|\sft\.?\s|\sfeaturing\s)\s*",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                .Select(ArtistKey).Where(o => o.Length > 0);
        var owners = new HashSet<string>();
        var credited = new HashSet<string>();
        // The leading-number pattern turns "07. Name" or "3) Name" into "Name" before splitting.
        var (art, fie) = SongParts(System.Text.RegularExpressions.Regex.Replace(
            CleanSong(song.Title).Replace("🎵","").TrimStart('▶',' '), @"^\s*\d{1,3}\s*[-._)\]]*\s*", ""));
        // Phone-made rows may not carry the artist in their title: the target's filename
        // knows the artist, so key on the file too.
        if (fie.Length == 0 && song.Target is { Length: > 0 } t0 && !t0.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            // For a local file with nothing in fie, the artist read from the file replaces fie and
            // art is cleared.
            var (_, pa, _) = PhoneSongParts(song.Title, t0, song.OcrText ?? "");
            if (pa.Length > 0) { fie = pa; art = ""; }
        }
        // All() is true for an empty key too, so a fie whose key is empty or only digits yields no
        // artist and two empty sets.
        if (fie.Length == 0 || ArtistKey(fie).All(char.IsDigit)) return ("", owners, credited);
        var key = ArtistKey(fie);
        var list = Credits(fie).ToList();
        // Equal billing: every co-artist owns the song, not just the lead.
        if (key.Length > 0) owners.Add(key);
        foreach (var c in list) owners.Add(c);
        var audKey = ArtistKey(art); if (audKey is { Length: > 0 }) credited.Add(audKey);
        foreach (var c in Credits(art)) credited.Add(c);
        return (list.FirstOrDefault() ?? key, owners, credited);
    }
    static bool ByArtist(Block song, string artist)
    {
        var (_, all, credit) = SongArtists(song);
        return all.Contains(artist) || credit.Contains(artist);
    }
    /// <summary>
    /// A song with no artist is never "other", so untagged songs don't count as mixing a list.
    /// </summary>
    static bool ByOtherArtist(Block song, string artist)
    {
        var (a, all, credit) = SongArtists(song);
        return a.Length > 0 && !all.Contains(artist) && !credit.Contains(artist);
    }
    /// <summary>
    /// Counts distinct lead artists among the other-artist songs, so several songs by one outsider
    /// count once.
    /// </summary>
    static int OtherArtistCount(IEnumerable<Block> songs, string artist) =>
        songs.Where(s => ByOtherArtist(s, artist)).Select(s => SongArtists(s).Artist).Distinct().Count();
    /// <summary>
    /// Returns the title's artist key only when at least one incoming song belongs to someone else.
    /// It returns null for keys shorter than two characters or when no song is by another artist.
    /// </summary>
    static string ArtistGate(string title, IEnumerable<Block> incoming)
    {
        var key = ArtistKey(ArtistCore(title));
        return key.Length >= 2 && incoming.Any(s => ByOtherArtist(s, key)) ? key : null;
    }
    /// <summary>
    /// n = 1 gives "Foo (Mixed, 1 other artist)"; n = 2 gives "... 2 other artists".
    /// </summary>
    static string MixedName(string origName, int n) => $"{origName} (Mixed, {n} other artist{(n == 1 ? "" : "s")})";
    /// <summary>
    /// Strips the emoji, a trailing "(Mixed, …)", trailing numbers, then a generic trailing word,
    /// and then numbers again. For example, "🎵 Queen Greatest Hits 2" becomes "Queen Greatest Hits"
    /// and then "Queen".
    /// </summary>
    static string ArtistCore(string title) =>
        System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(
        System.Text.RegularExpressions.Regex.Replace(title.Replace("🎵","").Replace("🎶","").Trim(), @"\s*\(Mixed,[^)]*\)\s*$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase),
            @"\s+\d+$", ""), @"\s+(music|songs|hits|greatest hits|playlist|list|mix|collection)$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase), @"\s+\d+$", "").Trim();
    /// <summary>
    /// Returns the artist key named by the title when it has at least two characters and at least
    /// one song is by or credits that artist; otherwise null.
    /// </summary>
    static string NamedArtist(string title, IEnumerable<Block> songs)
    {
        var key = ArtistKey(ArtistCore(title));
        if (key.Length < 2) return null;
        if (!songs.Any(s => ByArtist(s, key))) return null;
        return key;   // even when songs from OTHER artists are also there: an artist-named
                      // list is the artist's HOME
    }
    /// <summary>
    /// A list is a twin when its back-link setting is non-empty.
    /// </summary>
    bool IsTwin(long listId) => (_store.GetSetting(TwinOfKey(listId)) ?? "").Length > 0;
    /// <summary>
    /// Returns the artist home for a music playlist, or null when the list is a twin, the fresh
    /// list, a mix, has no usable artist name, holds none of that artist's songs, or sits in a
    /// chain that isn't all music. The home key is "l" plus the list id.
    /// </summary>
    ArtistHome ArtistHomeOfList(Block pl)
    {
        try
        {
            if (pl.Proc != PlaylistProc || PlaylistKind(pl.Id) != "music" || IsTwin(pl.Id)
                || pl.Id == _fresh?.List.Id || IsMix(pl.Id)) return null;
            if (ArtistKey(ArtistCore(pl.Title)).Length < 2) return null;
            var songs = PlaylistTrackIds(pl.Id).Select(_store.GetBlock).OfType<Block>().ToList();
            var named = NamedArtist(pl.Title, songs); if (named == null) return null;
            // A list owned by a NON-music chain keeps its placement.
            long ch = ChainOfList(pl);
            if (ch > 0 && _store.GetChain(ch) is { } own && !ChainIsAllMusic(_store.GetChainOrder(ch))) return null;
            return new ArtistHome("l" + pl.Id, ListName(pl.Title), named, songs, pl, ch);
        }
        catch (Exception ex) { Log.Write("[music] artist list: " + ex.Message); return null; }
    }
    /// <summary>
    /// Returns true only when every entry that still loads is a playable song or a music playlist.
    /// An empty order counts as all music, and entries missing from the store are skipped.
    /// </summary>
    bool ChainIsAllMusic(List<long> order)
    {   // bounded
        // Chains longer than PreviewCacheCap are treated as not all music, which keeps the scan
        // bounded.
        if (order.Count > PreviewCacheCap) return false;
        foreach (var id in order)
        {
            var x = _store.GetBlock(id);
            if (x != null && !IsPlayableSong(x) && (x.Proc != PlaylistProc || PlaylistKind(x.Id) != "music")) return false;
        }
        return true;
    }
    /// <summary>
    /// Returns the artist home for a top-level chain with key "c" plus the chain id. A chain owned
    /// by a list defers to that list's check.
    /// </summary>
    ArtistHome ArtistHomeOfChain(ChainVM vm)
    {
        try
        {
            long id = vm.ChainId;
            if (id <= 0 || vm.IsSearch || IsDraftChain(id)) return null;
            // A chain owned by a music list is judged as that list.
            if (ListOwningChain(id) is { } owner) return ArtistHomeOfList(owner);
            var ch = _store.GetChain(id); if (ch == null || ch.Title == MusicListsChain) return null;
            // The chain of the live mix is never an artist home.
            if (_mix is { Gone: false } && _mix.Chain == id) return null;
            if (ArtistKey(ArtistCore(ch.Title)).Length < 2) return null;
            // Only original (not expanded) playable blocks shown on the card are used to confirm
            // the artist. The home's song list comes from the store order below.
            var songs = vm.Blocks.Where(b => b.ExpandedFrom == 0 && b.Source.Id > 0 && IsPlayableSong(b.Source)).Select(b => b.Source);
            var named = NamedArtist(ch.Title, songs); if (named == null) return null;
            var order = _store.GetChainOrder(id);
            if (order.Count > PreviewCacheCap) return null;           // bounded: too big to guard/reconcile now
            if (!ChainIsAllMusic(order)) return null;                 // a mixed top-level chain isn't an artist home
            order.Reverse();                                          // oldest-first ↔ newest-first like the card
            var clean = order.Select(_store.GetBlock).OfType<Block>().Where(IsPlayableSong).ToList();
            return new ArtistHome("c" + id, ListName(ch.Title), named, clean, null, id);
        }
        catch (Exception ex) { Log.Write("[music] artist chain: " + ex.Message); return null; }
    }
    /// <summary>
    /// Follows the home's forward link and rejects it unless the twin links back to this exact
    /// home, isn't trashed, is a music playlist whose text starts with the mixed marker, and, if it
    /// has a "(Mixed," name, is named for the same artist.
    /// </summary>
    Block TwinOf(ArtistHome home)
    {
        if (!long.TryParse(_store.GetSetting(TwinKey(home.Key)), out long id) || id <= 0) return null;
        if (_store.GetSetting(TwinOfKey(id)) != home.Key || _store.IsTrashed(id)) return null;
        var pl = _store.GetBlock(id);
        if (pl == null || pl.Proc != PlaylistProc || PlaylistKind(id) != "music") return null;
        if (!(pl.OcrText ?? "").StartsWith("music list mixed ", StringComparison.Ordinal)) return null;
        // A mixed twin NAMED for a different artist is not this home's.
        if (ListName(pl.Title).Contains("(Mixed,", StringComparison.Ordinal) && ArtistKey(ArtistCore(pl.Title)) != home.Artist)
            return null;
        return pl;
    }
    /// <summary>
    /// Clears only this list's own keys, both as a twin and as an "l" home. A partner still
    /// pointing here is then rejected by TwinOf's two-way check. Writes happen only when a value is
    /// present.
    /// </summary>
    void ForgetTwinLinks(long listId)
    {
        var back = _store.GetSetting(TwinOfKey(listId));
        if (back is { Length: > 0 }) _store.SetSetting(TwinOfKey(listId), "");
        back = _store.GetSetting(TwinKey("l" + listId));
        if (back is { Length: > 0 }) _store.SetSetting(TwinKey("l" + listId), "");
    }
}
