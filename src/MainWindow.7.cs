/*
 * Builds the catalogue of on-screen things a guided tour can point at, matches a typed or spoken
 * phrase to one of them, and runs the few actions the tour may take on the user's behalf.
 * LearnTargets returns fixed targets plus generated ones: one per capture kind, one per Working
 * History chip and one per leading tile on the 1st rail. ResolveTarget tries a "block N" reference
 * first and otherwise falls back to alias matching. Actions that change stored data, such as
 * creating the tour's chain or dropping a tile onto it, register undo steps on the TourCtx so that
 * ending the tour can reverse them. EnsureBlockShown and BlockTileAnywhere bring a block's tile
 * onto the screen so that it can be pointed at.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Recall
{
    public partial class MainWindow : Window
    {
        // Everything the tour can point at: a key, a spoken name, a short
        // blurb, the phrases that reach it, how to find it on screen and,
        // where it is safe, what pressing it does.
        private List<LearnTarget> LearnTargets()
        {
            // List order matters: MatchTarget only replaces its best match when a longer alias is
            // found, so when aliases tie in length, the target that appears earlier in this list
            // wins.
            var list = new List<LearnTarget>
            {
                new LearnTarget
                {
                    Key = "search",
                    Name = "the search field",
                    Blurb = "Type anything you remember — a word, a name, a place. Results come as you type.",
                    Aliases = new[] { "search field", "search box", "search bar", "search" },
                    Find = SearchCapsule,
                    Box = () => RecallBox,
                    Do = _ =>
                    {
                        // Sets both the element's logical focus and the keyboard focus, so the
                        // caret lands in the box and typing goes straight into it.
                        RecallBox.Focus();
                        Keyboard.Focus(RecallBox);
                    }
                },
                new LearnTarget
                {
                    Key = "clear",
                    Name = "✕ CLEAR",
                    Blurb = "Clears the search and the 1st rail. Nothing is deleted — your chains keep every block.",
                    Aliases = new[] { "clear", "clear button", "x clear", "✕ clear", "clear search", "clear it" },
                    Find = () => ClearBtn,
                    Do = _ => ClearFilter_Click(this, new RoutedEventArgs())
                },
                new LearnTarget
                {
                    Key = "loadchain",
                    Name = "⛓ Load a chain",
                    Blurb = "Every chain you've made is behind this button.",
                    Aliases = new[] { "load a chain", "load chain", "all chains", "all your chains", "chain gallery", "gallery", "chains button" },
                    Find = PrimaryLoadDoor,
                    Do = _ => OpenChainPick(false)
                },
                new LearnTarget
                {
                    Key = "loadchain2",
                    Name = "⛓ Load a chain, on the 2nd rail",
                    Blurb = "The 2nd rail has its own door — what you pick opens down there.",
                    Aliases = new[] { "load a chain on the 2nd", "load a chain on the 2nd rail", "2nd load a chain", "load chain on 2nd rail" },
                    Find = StageLoadDoor,
                    Do = _ => OpenChainPick(true)
                },
                new LearnTarget
                {
                    Key = "finder",
                    Name = "the chain finder",
                    Blurb = "Type a few letters and the chains narrow down.",
                    Aliases = new[] { "finder", "chain finder", "gallery search", "chain search" },
                    Find = () => ChainPickBox,
                    Box = () => ChainPickBox
                },
                new LearnTarget
                {
                    Key = "ticket",
                    Name = "the first chain in the list",
                    Blurb = "Pick one and it opens on the rail whose button you pressed.",
                    Aliases = new[] { "first ticket", "first chain ticket", "first chain in the list", "top chain", "a ticket" },
                    Find = () => _pickCards.FirstOrDefault(c => c.IsVisible),
                    Do = _ =>
                    {
                        // The card is looked up again when the button is pressed, not taken from
                        // Find, because the visible cards may have changed since. Nothing happens
                        // if there is no visible card or if its Tag is not a PickRow.
                        var card = _pickCards.FirstOrDefault(c => c.IsVisible);
                        if (card != null && card.Tag is PickRow row)
                            PickInto(row, card);
                    }
                },
                new LearnTarget
                {
                    Key = "favorites",
                    Name = "✦ Smart Chains",
                    Blurb = "Chains ZalveMex builds for you — on the 1st rail's border, beside its title.",
                    Aliases = new[] { "smart chains", "smart chain", "smart chains menu", "favorites", "favourites", "favorites tab", "favourites tab", "favorites menu", "favourites menu", "star" },
                    Find = FavTabEl,
                    Do = t =>
                    {
                        // Do can be called without a tour context, which is why t is null-checked.
                        // When there is a context, the menu is raised above the tour overlay and
                        // closing it is registered as an undo step, so ending the tour also closes
                        // the menu.
                        var tab = FavTabEl();
                        if (tab == null) return;
                        ToggleFavorites(tab);
                        t?.O.Raise();
                        t?.OnUndo("smart chains menu", CloseFavMenu);
                    }
                },
                new LearnTarget
                {
                    Key = "yesterdayswork",
                    Name = WorkSetTitle,
                    Blurb = "The files, sites and programs you really spent time in yesterday.",
                    Aliases = new[] { "yesterday's work", "yesterdays work" },
                    Find = () => FavRowEl("yesterdayswork"),
                    Do = _ =>
                    {
                        // The favourites menu is closed first so that the view it opens is not
                        // left covered by the menu.
                        CloseFavMenu();
                        ShowYesterdaysWork(false);
                    }
                },
                new LearnTarget
                {
                    Key = "yesterday",
                    Name = "☀ Yesterday",
                    Blurb = "Yesterday's chain — the day's brief first, then what's worth going back to.",
                    Aliases = new[] { "yesterday", "yesterday's brief", "yesterday chain" },
                    Find = () => FavRowEl("yesterday"),
                    Do = _ =>
                    {
                        CloseFavMenu();
                        DayBrief_Click(this, new RoutedEventArgs());
                    }
                },
                new LearnTarget
                {
                    Key = "sent",
                    Name = "✉ Sent",
                    Blurb = "Every email you've sent from ZalveMex, newest first.",
                    Aliases = new[] { "sent", "sent emails", "emails sent", "sent mail" },
                    Find = () => FavRowEl("sent"),
                    Do = _ =>
                    {
                        CloseFavMenu();
                        ShowSentOnFirst();
                    }
                },
                new LearnTarget
                {
                    Key = "reminders",
                    Name = "⏰ Reminders",
                    Blurb = "What's coming up, soonest first.",
                    Aliases = new[] { "reminders", "reminder list", "my reminders" },
                    Find = () => FavRowEl("reminders"),
                    Do = _ =>
                    {
                        CloseFavMenu();
                        ShowReminders_Click(this, new RoutedEventArgs());
                    }
                },
                new LearnTarget
                {
                    Key = "musiclists",
                    Name = MusicListsChain,
                    Blurb = "Every music chain you've made, each with its cover.",
                    Aliases = new[] { "music chains", "music chain", "my music chains", "music lists", "music list", "my music lists", "all lists" },
                    Find = () => FavRowEl("musiclists"),
                    Do = _ =>
                    {
                        CloseFavMenu();
                        ShowAllMusicLists(false);
                    }
                },
                new LearnTarget
                {
                    Key = "newchain",
                    Name = "+ New Chain",
                    Blurb = "A fresh, empty chain — it opens on the 2nd rail, ready to fill.",
                    Aliases = new[] { "new chain", "+ new chain", "make a chain", "create a chain", "new chain button" },
                    Find = () => NewChainPill,
                    Do = t =>
                    {
                        // Runs only with a context, because LearnNewChain records the chain it
                        // makes on t and registers its removal there.
                        if (t != null) LearnNewChain(t);
                    }
                },
                new LearnTarget
                {
                    Key = "capture",
                    Name = "🎯 CAPTURE",
                    Blurb = "Keep anything on your screen in one click — a program, a box you draw, a page, a video.",
                    Aliases = new[] { "capture", "capture menu", "capture button", "capture list" },
                    Find = () => CaptureHeadBtn,
                    LookOnly = "a capture waits for you to choose what to keep"
                },
                new LearnTarget
                {
                    Key = "rail1",
                    Name = "the 1st rail",
                    Blurb = "Where searches, chains and favourites show up.",
                    Aliases = new[] { "1st rail", "first rail", "the 1st", "results", "search results" },
                    Find = () => ActiveHost
                },
                new LearnTarget
                {
                    Key = "rail2",
                    Name = "the 2nd rail",
                    Blurb = "Your build bench — the chain you're working on lives here.",
                    Aliases = new[] { "2nd rail", "second rail", "the 2nd", "stage", "build bench", "bench", "builder" },
                    Find = () => SecondHost,
                    Drop = true
                },
                new LearnTarget
                {
                    Key = "title",
                    Name = "the title",
                    Blurb = "It always says what the rail is showing.",
                    Aliases = new[] { "title", "title chip", "rail title", "title block" },
                    Find = FirstTitleChip
                },
                new LearnTarget
                {
                    Key = "back",
                    Name = "◀ Back",
                    Blurb = "Like a browser: every view you open is a step you can go back to.",
                    Aliases = new[] { "back", "back arrow", "go back", "back button" },
                    Find = () => NavBackBtn,
                    Do = _ => NavBack_Click(this, new RoutedEventArgs())
                },
                new LearnTarget
                {
                    Key = "forward",
                    Name = "▶ Forward",
                    Blurb = "…and forward again.",
                    Aliases = new[] { "forward", "forward arrow", "forward button" },
                    Find = () => NavFwdBtn,
                    Do = _ => NavFwd_Click(this, new RoutedEventArgs())
                },
                new LearnTarget
                {
                    Key = "history",
                    Name = "the Working History",
                    Blurb = "Everything you open lands here, newest first.",
                    Aliases = new[] { "working history", "history", "trail" },
                    Find = () => ViewedHost
                },
                new LearnTarget
                {
                    Key = "filters",
                    Name = "the history filters",
                    Blurb = "Show just the kinds you want: Sites, Programs, Emails, Files, Videos, Music.",
                    Aliases = new[] { "filters", "history filters", "kind chips", "chips", "filter chips" },
                    Find = () => TrailKinds
                },
                new LearnTarget
                {
                    Key = "helpcenter",
                    Name = LegacyHelpChainTitle,
                    Blurb = "Tours and videos — come back any time.",
                    Aliases = new[] { "help center", "help centre", "help button", "help" },
                    Find = () => TrailFold,
                    LookOnly = "it's where this tour started"
                },
                new LearnTarget
                {
                    Key = "player",
                    Name = "the music player",
                    Blurb = "Your music, in the Working History.",
                    Aliases = new[] { "player", "music player" },
                    Find = () => _musicTile,
                    LookOnly = "a tour never touches your music"
                },
                new LearnTarget
                {
                    Key = "blockmenu",
                    Name = "the Block Menu",
                    Blurb = "Ticked tiles get a menu along their foot — it acts on all of them.",
                    Aliases = new[] { "block menu", "menu" },
                    Find = TickedTile
                },
                new LearnTarget
                {
                    Key = "remind",
                    Name = "⏰ Remind me",
                    Blurb = "Brings it back at the time you pick.",
                    Aliases = new[] { "remind", "remind me", "reminder button", "clock" },
                    Find = () => InTickedTile(f => f.Tag as string == "QuickRemind"),
                    LookOnly = "you pick the time"
                },
                new LearnTarget
                {
                    Key = "keywords",
                    Name = "🔑 Keywords",
                    Blurb = "Teach it your own words, so a search finds it by them.",
                    Aliases = new[] { "keywords", "keyword", "key" },
                    Find = () => InTickedTile(f => f.Tag as string == "KeyTag"),
                    LookOnly = "you type the words"
                },
                new LearnTarget
                {
                    Key = "send",
                    Name = "📤 Send",
                    Blurb = "Email it, move it to another chain, or send it to another ZalveMex user.",
                    Aliases = new[] { "send", "send button", "send to" },
                    Find = () => InTickedTile(f => f is Button
                        && (f.ToolTip as string ?? "").Contains("Send", StringComparison.OrdinalIgnoreCase)),
                    LookOnly = "a tour never sends anything"
                },
                new LearnTarget
                {
                    Key = "delete",
                    Name = "✕ Delete",
                    Blurb = "Asks first — and ↶ undo brings it back.",
                    Aliases = new[] { "delete", "delete button", "remove" },
                    Find = () => InTickedTile(f => f is Button
                        && (f.ToolTip as string ?? "").StartsWith("Delete the ticked")),
                    LookOnly = "a tour never deletes anything"
                }
            };

            // One target per capture kind.
            var captures = new (string Word, string Label)[]
            {
                ("program", "PROGRAM"), ("application", "PROGRAM"), ("box", "BOX"), ("file", "FILE"),
                ("page", "PAGE"), ("video", "VIDEO"), ("youtube", "YOUTUBE"), ("pointer", "POINTER")
            };
            // "program" and "application" share the PROGRAM label. That gives two targets with the
            // same display name, but with different keys, aliases and CaptureRowEl arguments.
            foreach (var (word, label) in captures)
            {
                // Each Find lambda captures this per-iteration w, so every target looks up its own
                // capture row.
                string w = word;
                list.Add(new LearnTarget
                {
                    Key = "cap-" + w,
                    Name = "🎯 Capture " + label.ToLowerInvariant(),
                    Blurb = "Keeps a " + w + " — one click.",
                    Aliases = new[] { "capture " + w, "capture a " + w, "capture the " + w, w + " capture" },
                    Find = () => CaptureRowEl(w),
                    LookOnly = "a capture waits for you to choose what to keep"
                });
            }

            // One target per Working History filter chip.
            foreach (var def in TrailKindDefs)
            {
                // Only Item1 (key), Item3 (display label) and Item4 (what the kind is) are used
                // from each TrailKindDefs entry. The spoken form is the lowercased label, e.g. a
                // label "Sites" gives the aliases "sites chip", "sites filter" and "sites".
                string key = def.Item1;
                string label = def.Item3;
                string what = def.Item4;
                string spoken = label.ToLowerInvariant();
                // The chip is found when the lambda runs, by matching its Tag string to the key.
                // That way a chip that has been rebuilt since the list was made is still found,
                // and the result is null if no chip has that key.
                Border Chip() => TrailKinds.Children.OfType<Border>().FirstOrDefault(c => c.Tag as string == key);
                list.Add(new LearnTarget
                {
                    Key = "chip-" + key,
                    Name = "the " + label + " filter",
                    Blurb = "Untick it and " + what + " step aside; tick it and they're back.",
                    Aliases = new[] { spoken + " chip", spoken + " filter", spoken },
                    Find = Chip,
                    Do = _ =>
                    {
                        // Flips the chip only if it exists at press time, so a missing chip does
                        // nothing instead of throwing.
                        var chip = Chip();
                        if (chip != null) FlipTrailKind(chip, key);
                    }
                });
            }

            // The tiles on the 1st rail, by position.
            for (int i = 0; i < TileWords.Length; i++)
            {
                // A for-loop variable is a single variable shared across all iterations, so
                // without this copy every Find lambda would see the final value of i.
                int n = i;
                // For n = 0 this gives TileWords[0] + " tile", "1st tile" and "tile 1", plus the
                // generic "a tile", "tile" and "top tile". Later tiles get only their three
                // positional aliases.
                var aliases = new[] { TileWords[n] + " tile", Ordinal(n + 1) + " tile", $"tile {n + 1}" }
                    .Concat(n == 0 ? new[] { "a tile", "tile", "top tile" } : Array.Empty<string>())
                    .ToArray();
                // Find re-queries the rail each time and yields null when the rail has fewer than
                // n + 1 qualifying tiles. Tile = n records the position on the target.
                list.Add(new LearnTarget
                {
                    Key = "tile" + n,
                    Name = "the " + TileWords[n] + " tile",
                    Blurb = "Rest on a tile and it shows big — nothing opens until you click.",
                    Tile = n,
                    Aliases = aliases,
                    Find = () => RailTiles(ActiveHost, TourSafeTile, 8).ElementAtOrDefault(n)
                });
            }
            // Tile = -1 sets this apart from the positional tiles 0..N and from block targets
            // (-2). Find yields null when the rail has no qualifying tiles.
            list.Add(new LearnTarget
            {
                Key = "tilelast",
                Name = "the last tile",
                Blurb = "Rest on a tile and it shows big — nothing opens until you click.",
                Tile = -1,
                Aliases = new[] { "last tile" },
                Find = () => RailTiles(ActiveHost, TourSafeTile, 8).LastOrDefault()
            });
            // The list is rebuilt on every call, so the lambdas inside it capture the current
            // window and are not shared between calls.
            return list;
        }

        /// <summary>
        /// Makes the short ordinal used in tile aliases: 1, 2 and 3 get "st", "nd" and "rd", and
        /// any other number gets "th", e.g. 4 gives "4th".
        /// </summary>
        private static string Ordinal(int n)
        {
            switch (n)
            {
                case 1: return "1st";
                case 2: return "2nd";
                case 3: return "3rd";
                default: return n + "th";
            }
        }

        // The tour's own chain on the 2nd rail — undone with the tour.
        private void LearnNewChain(TourCtx t)
        {
            // The tour will not replace the 2nd rail when it is tied up with music. That is the
            // case when a playlist is open there, when the chain passes IsFresh, or when a live
            // _mix is bound to that chain either as its chain or as the chain it plays.
            long second = _secondChainId;
            bool musicHeld = _secondPlaylistId > 0
                || (second > 0 && IsFresh(second))
                || (_mix != null && !_mix.Gone && second > 0 && (_mix.Chain == second || _mix.PlaysChain == second));
            if (musicHeld)
            {
                // Returns without creating anything, so no undo step is registered and t.MadeChain
                // stays as it was.
                Log.Write("[learn] + New Chain skipped — the 2nd rail holds a music list");
                return;
            }
            // The chain is recorded on the context before it is opened, so that LearnDropTile can
            // tell drops into the tour's own chain apart from drops into the user's chains.
            Chain made = _store.CreateChain(TourChainTitle, ChainKind.Topic);
            t.MadeChain = made.Id;
            // The undo lambda reads t.MadeLinks only when it runs, so tiles dropped into this
            // chain later are included. It passes the snapshot's 2nd-rail chain id, or 0 when
            // there is no snapshot.
            t.OnUndo("the tour's chain", () => RemoveTourChain(made.Id, t.MadeLinks, t.Snap?.Second ?? 0));
            OpenSecondChain(made.Id, 0, false);
        }

        /// <summary>
        /// Adds a block to whatever chain is open on the 2nd rail. It gives up silently when no
        /// chain is open (id &lt;= 0), or when the rail is held by music under the same tests
        /// LearnNewChain uses.
        /// </summary>
        private void LearnDropTile(TourCtx t, BlockVM bv)
        {
            long chainId = _secondChainId;
            if (chainId <= 0 || _secondPlaylistId > 0 || IsFresh(chainId)
                || (_mix != null && !_mix.Gone && (_mix.Chain == chainId || _mix.PlaysChain == chainId)))
                return;
            long blockId = bv.Source.Id;
            // A block that is already in the chain is left alone, so an undo step can never take
            // out a link that existed before the tour.
            if (_store.IsInChain(chainId, blockId)) return;
            _store.AddExistingToChain(chainId, blockId);
            // Drops into the tour's own chain are only added to MadeLinks, because that chain's
            // single undo step covers them. Drops into any other chain get their own undo step,
            // which removes just this block.
            if (chainId == t.MadeChain)
                t.MadeLinks.Add(blockId);
            else
                t.OnUndo("a dropped tile", () => _store.RemoveBlocksFromChain(chainId, new[] { blockId }));
            // The 2nd rail is redrawn so that the dropped tile appears at once.
            RefreshSecondChain();
        }

        /// <summary>
        /// Normalises a phrase for alias matching. It lowercases, turns curly single quotes into
        /// straight ones so "yesterday’s work" can match "yesterday's work", and turns runs of . ,
        /// ! ? ; into spaces. It then collapses whitespace and trims, e.g. "The Search Bar,
        /// please!" becomes "the search bar please". Other characters such as + and ✕ are kept.
        /// </summary>
        private static string NormPhrase(string s)
        {
            s = s.ToLowerInvariant().Replace('’', '\'').Replace('‘', '\'');
            s = Regex.Replace(s, "[.,!?;]+", " ");
            return Regex.Replace(s, "\\s+", " ").Trim();
        }

        // The longest alias heard as whole words wins.
        private static LearnTarget MatchTarget(string phrase, List<LearnTarget> targets)
        {
            // Padding with spaces and searching for " alias " forces whole-word matches. "the
            // research bar" therefore does not match "search", while "show me the search bar"
            // matches both "search" and "search bar", and "search bar" wins as the longer alias.
            string padded = " " + NormPhrase(phrase) + " ";
            LearnTarget best = null;
            int bestLength = 0;
            foreach (var target in targets)
            {
                foreach (string alias in target.Aliases)
                {
                    // Aliases are compared as written, without NormPhrase, so they only match if
                    // they are already lowercase and free of the stripped punctuation. Because the
                    // comparison is strict, an alias no longer than the current best never
                    // displaces it.
                    if (alias.Length > bestLength && padded.Contains(" " + alias + " ", StringComparison.Ordinal))
                    {
                        best = target;
                        bestLength = alias.Length;
                    }
                }
            }
            // Null when no alias occurs in the phrase.
            return best;
        }

        /// <summary>
        /// Recognises a block reference anywhere in the phrase, case-insensitively: "block 42",
        /// "Block #42" and "block42" all give id 42. A number too large for a long fails TryParse,
        /// so the result is null and the phrase goes on to alias matching.
        /// </summary>
        private LearnTarget BlockTarget(string phrase)
        {
            var m = Regex.Match(phrase, "\\bblock\\s*#?\\s*(\\d+)", RegexOptions.IgnoreCase);
            if (!m.Success || !long.TryParse(m.Groups[1].Value, out long id)) return null;
            Block block = _store.GetBlock(id);
            // A block id with no stored block still yields a target, so the tour can name it. It
            // has no Find or aliases, and its "gone:" key keeps EnsureBlockShown from trying to
            // show it.
            if (block == null)
                return new LearnTarget { Key = "gone:" + id, Name = $"block #{id}" };
            return BlockTargetFor(block);
        }

        private LearnTarget BlockTargetFor(Block b)
        {
            // "A block" stands in for the app name in the blurb when the block has none.
            string app = string.IsNullOrWhiteSpace(b.AppName) ? "A block" : b.AppName;
            // The display name uses the block's title, or the app name when the title is blank,
            // cut to 36 characters by Trunc. Tile = -2 sets block targets apart from positional
            // tiles and the last tile.
            return new LearnTarget
            {
                Key = "block:" + b.Id,
                Name = "“" + Trunc(string.IsNullOrWhiteSpace(b.Title) ? b.AppName : b.Title, 36) + "”",
                Tile = -2,
                Blurb = $"{app} · {b.CreatedUtc.ToLocalTime():MMM d, yyyy} — rest on it to see it big.",
                Find = () => BlockTileAnywhere(b.Id)
            };
        }

        // Looks for a visible tile of the block on the 1st rail, the 2nd rail,
        // then the Working History, and scrolls it into view.
        private FrameworkElement BlockTileAnywhere(long id)
        {
            // A depth-first walk that stops as soon as found is set. The loop condition stops
            // later siblings, and the early return stops the current level. A match must be
            // visible, and its Tag must be either a BlockVM whose Source has the id or a Block
            // with the id.
            FrameworkElement found = null;
            void Walk(DependencyObject parent)
            {
                int count = VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < count && found == null; i++)
                {
                    var child = VisualTreeHelper.GetChild(parent, i);
                    if (child is FrameworkElement fe && fe.IsVisible
                        && ((fe.Tag is BlockVM vm && vm.Source.Id == id) || (fe.Tag is Block blk && blk.Id == id)))
                    {
                        found = fe;
                        return;
                    }
                    Walk(child);
                }
            }
            // The search order gives the 1st rail priority, then the 2nd. The Working History
            // strip is searched only while its scroller is visible.
            Walk(ActiveHost);
            if (found == null) Walk(SecondHost);
            if (found == null && ViewedScroll.IsVisible) Walk(ViewedStrip);
            if (found == null) return null;
            // BringIntoView is followed by UpdateLayout so that the element's position is current
            // before the tour measures it. Any exception from either call is ignored, and the
            // element is still returned.
            try
            {
                found.BringIntoView();
                found.UpdateLayout();
            }
            catch { }
            return found;
        }

        // A block not on screen is shown through its main chain first.
        private async Task EnsureBlockShown(TourCtx t, LearnTarget target)
        {
            // Only "block:" targets qualify. "block:" is six characters, so Substring(6) of
            // "block:42" gives "42".
            if (!target.Key.StartsWith("block:") || !long.TryParse(target.Key.Substring(6), out long id)) return;
            // A tile already on screen needs no navigation.
            if (BlockTileAnywhere(id) != null) return;
            // A result of zero or below means the block has no main chain, so there is nowhere to
            // show it.
            long chainId = _store.PrimaryChainForBlock(id);
            if (chainId <= 0) return;
            Chain chain = _store.GetChain(chainId);
            if (chain == null) return;
            // The chain is opened on the 1st rail. Until then polls for the tile, with 3500 as its
            // limit, and a further wait of 500 follows, which also happens when the tile never
            // appears.
            ShowTopicChain(chainId, chain.Title);
            await t.Until(() => BlockTileAnywhere(id) != null, 3500);
            await t.Wait(500);
        }

        /// <summary>
        /// The block reference is tried first, so "block 5 menu" resolves to block 5 rather than to
        /// the "block menu" alias. A phrase such as "block menu", which has no number, falls
        /// through to alias matching.
        /// </summary>
        private LearnTarget ResolveTarget(string phrase, List<LearnTarget> targets)
            => BlockTarget(phrase) ?? MatchTarget(phrase, targets);
    }
}
