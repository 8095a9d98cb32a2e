/*
 * Handles the Librarian's teaching flow: undoing a hand filing, adding search keywords to a
 * picture, and "lessons" that pull look-alike pictures onto the chain you chose. Lessons live in a
 * shared list guarded by _libTeachGate. Each background sweep is kept in _libSwept under its
 * lesson's picture id, and each pending put-back is kept in _libPutBacks. LibTeachSweep first
 * waits on LibUndoSweep for the same picture, so an old sweep's moves go back before a new sweep
 * starts. Similarity everywhere is an integer dot product over 512 sbyte components divided by
 * 16129.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace Recall;

public partial class MainWindow : Window
{
    /// <summary>Takes back a filing you made by hand: the picture leaves your chain, goes back to
    /// where the Librarian had it, and the lesson (with every look-alike it moved) is forgotten.</summary>
    private bool LibUnfile(LibThought t)
    {
        // Only cards for filings you made can be undone; Librarian cards return false untouched.
        if (!t.ByYou)
            return false;
        try
        {
            var lesson = LibLessonOf(t.BlockId);
            // If a lesson for this picture exists and points at a different chain, a newer filing
            // replaced this card's, so undoing it would undo the wrong chain.
            if (lesson is not null && lesson.c != t.YourChainId)
            {
                Log.Write($"[lib-teach] undo: block {t.BlockId} — this card is older than your last filing (chain {lesson.c}); left as is");
                Status.Text = "↺ You've filed this one again since — undo it from its newest card.";
                return false;
            }
            long chainId = t.YourChainId;
            // Added == true means the filing put the picture into the chain; when it was already
            // there, it stays.
            if (chainId > 0 && t.Added == true)
                _store.RemoveBlocksFromChain(chainId, new[] { t.BlockId });
            lock (_libTeachGate)
            {
                // All lessons for this picture are dropped, not only the first, so later
                // look-alikes stop following it.
                LibLessons().RemoveAll(x => x.b == t.BlockId);
            }
            SaveLibLessons();
            // Calls off this lesson's sweep and starts putting its followers back; the returned
            // task ends when they are all back.
            var undone = LibUndoSweep(t.BlockId);
            // Passing the put-back task lets the drop see the chain only after the followers have
            // left it.
            if (t.ShelfNew && chainId > 0)
                LibDropIfEmptyLater(chainId, undone);

            bool putBack = false;
            // The Librarian's original chain gets the picture back only if that chain still
            // exists; putBack records whether this call actually re-added it.
            if (t.LibPickId > 0 && _store.GetChain(t.LibPickId) != null)
            {
                if (!_store.IsInChain(t.LibPickId, t.BlockId))
                {
                    _store.AddExistingToChain(t.LibPickId, t.BlockId);
                    putBack = true;
                }
                RefreshChainIfShown(t.LibPickId);
            }
            if (t.PrevCaptured)
                _store.RestoreLibShelf(t.BlockId, t.PrevLibShelf);
            if (chainId > 0)
                RefreshChainIfShown(chainId);

            // A pick name is used only when a pick chain id was recorded; otherwise pick is empty
            // and the messages say "where it was".
            string pick = t.LibPickId <= 0 ? "" : t.LibPick ?? "";
            Log.Write($"[lib-teach] ↺ block {t.BlockId} out of chain {chainId}{(t.Added == true ? "" : " (it was there before — left in)")} — back to {(pick.Length > 0 ? pick : "where it was")}, lesson forgotten");
            Status.Text = pick.Length > 0 ? "↺ Back in " + pick + ", where the Librarian had it." : "↺ Back where it was.";

            t.ByYou = false;
            t.ShelfNew = false;
            string? prev = t.PrevLibShelf;
            // A previous shelf of "-" or a single character is not treated as a shelf name. For
            // example, PrevLibShelf "-" with pick "Receipts" gives Shelf "Receipts" and NotRight
            // true.
            t.Shelf = prev != null && prev.Length > 1 && prev != "-" ? prev : pick;
            t.NotRight = t.PrevLibShelf == "-";
            // The card points at the pick chain only when that chain has a name that is not one of
            // the Librarian's own shelf names.
            t.YourChainId = t.LibPickId > 0 && pick.Length > 0 && !LibShelfNames.Contains(pick) ? t.LibPickId : 0;
            // Null rather than false: the card claims neither that it added the picture nor that
            // it was already there.
            t.Added = putBack ? true : null;
            t.LibPick = null;
            t.LibPickId = 0;
            // The rewritten card is logged as JSON; a logging failure does not turn a finished
            // undo into a false result.
            try
            {
                _store.AddLibLog(JsonSerializer.Serialize(t), LibEmbedBudget);
            }
            catch
            {
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Write("[lib-teach] undo: " + ex.Message);
            return false;
        }
    }

    /// <summary>Adds the given words to the picture's tags so a search for them finds it, and
    /// re-embeds it. Returns the new tag list, or null when nothing was kept.</summary>
    private List<string>? LibKeepKeywords(LibThought t, List<string> words)
    {
        try
        {
            var block = _store.GetBlock(t.BlockId);
            if (block == null)
            {
                Log.Write($"[lib-teach] keywords: block {t.BlockId} is gone");
                return null;
            }
            var (text, tags) = SplitTags(block.OcrText);
            // Each entry is split on spaces and checked case-insensitively against the growing
            // list, so duplicates are skipped. For example, words ["red car", "Car"] with tags
            // ["car"] add only "red".
            foreach (string word in words.SelectMany(w => w.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            {
                if (!tags.Contains(word, StringComparer.OrdinalIgnoreCase))
                    tags.Add(word);
            }
            // Tags are stored inside the OCR text, so they are written back through ComposeOcr
            // together with the untouched text part.
            _store.UpdateOcr(block.Id, Store.ComposeOcr(text, string.Join(" ", tags)));
            // Embedding failures are caught here on their own, so the saved tags stand even when
            // re-embedding fails.
            try
            {
                if (_embed.Available)
                {
                    float[]? vec = _embed.Embed(block.Title + "  " + string.Join(" ", tags));
                    if (vec != null)
                        _store.SetEmbedding(block.Id, vec);
                }
            }
            catch (Exception ex)
            {
                Log.Write("keyword embed: " + ex.Message);
            }
            Log.Write($"[lib-teach] 🏷 block {block.Id}: {string.Join(",", tags)}");
            Status.Text = $"🏷 \"{string.Join(", ", words)}\" now find{(words.Count == 1 ? "s" : "")} \"{Trunc(block.Title, 40)}\".";
            return tags;
        }
        catch (Exception ex)
        {
            Log.Write("[lib-teach] keywords: " + ex.Message);
            return null;
        }
    }

    /// <summary>After a hand filing, moves the pictures that look like it onto the same chain, in
    /// the background. The moves are remembered so the lesson's undo can put them back.</summary>
    private void LibTeachSweep(long fromId, long chainId, string title, Task prior)
    {
        // ids holds count block ids, and vecs holds their vectors back to back at 512 sbytes each;
        // v is the lesson picture's own vector.
        sbyte[]? v = PicVecOf(fromId, out long[] ids, out sbyte[] vecs, out int count);
        if (v == null)
        {
            Log.Write($"[lib-teach] lesson {fromId} → \"{title}\": the picture isn't in the picture index yet — no look-alikes moved now (later reads still follow it)");
            return;
        }
        // The new sweep starts only after the caller's prior work and after any earlier sweep for
        // this same picture has been put back.
        prior = Task.WhenAll(prior, LibUndoSweep(fromId));
        var sw = new LibSweep { Chain = chainId, Title = title };
        // The sweep is registered before it runs, so an undo arriving at any point can find and
        // cancel it.
        lock (_libTeachGate)
        {
            _libSwept[fromId] = sw;
        }
        sw.Done = Task.Run(async () =>
        {
            try
            {
                await prior;
            }
            catch
            {
            }
            try
            {
                var alike = new List<(long id, float sim)>();
                for (int f = 0; f < count; f++)
                {
                    if (ids[f] == fromId)
                        continue;
                    int off = f * 512;
                    int dot = 0;
                    for (int j = 0; j < 512; j++)
                        dot += v[j] * vecs[off + j];
                    // 16129 is 127 × 127, which scales the integer dot product before it is
                    // compared with LibLookAlike.
                    float sim = dot / 16129f;
                    if (sim >= LibLookAlike)
                        alike.Add((ids[f], sim));
                }
                HashSet<long> taught;
                lock (_libTeachGate)
                {
                    // Pictures that are lessons themselves are never moved by another lesson's
                    // sweep.
                    taught = LibLessons().Select(x => x.b).ToHashSet();
                }

                var show = new List<LibThought>();
                int moved = 0;
                // At most the 200 most similar pictures are tried, most similar first;
                // cancellation is checked before each one.
                foreach (var (id, sim) in alike.OrderByDescending(h => h.sim).Take(200))
                {
                    lock (_libTeachGate)
                    {
                        if (sw.Cancelled)
                            break;
                    }
                    if (taught.Contains(id))
                        continue;
                    string? from = null;
                    long shelfId = 0;
                    Block? blk = null;
                    bool took = BgStore.Use<bool>(s =>
                    {
                        // All checks and moves for one picture run inside a single store call.
                        // Pictures that are gone, or already in the chain, are skipped.
                        if (!s.BlockLive(id) || s.IsInChain(chainId, id))
                            return false;
                        from = s.LibShelfOf(id);
                        if (from != null && from.Length > 1)
                        {
                            // A picture sitting on a shelf that is not one of the Librarian's
                            // shelf names is left alone.
                            if (!LibShelfNames.Contains(from))
                                return false;
                            // It is taken off its shelf chain only when that chain, found by exact
                            // title, actually holds it; shelfId stays 0 otherwise.
                            if (s.ChainIdByExactTitle(from) is long shelf && s.IsInChain(shelf, id))
                            {
                                s.RemoveBlocksFromChain(shelf, new[] { id });
                                shelfId = shelf;
                            }
                        }
                        s.AddExistingToChain(chainId, id);
                        s.SetLibShelfByYou(id, title);
                        blk = s.GetBlock(id);
                        return true;
                    });
                    if (!took)
                        continue;

                    bool cancelled;
                    lock (_libTeachGate)
                    {
                        // Moved is read by LibUndoSweep once the sweep ends. A move made after
                        // cancellation is left out of it and put back right here, or it would
                        // never be undone.
                        cancelled = sw.Cancelled;
                        if (!cancelled)
                            sw.Moved.Add((id, from, shelfId));
                    }
                    if (cancelled)
                    {
                        LibPutBack(id, chainId, title, from, shelfId);
                        break;
                    }
                    moved++;
                    if (show.Count < LibMaxSuggestions && blk != null)
                    {
                        // The thumbnail prefers the screenshot, then the target file, and is empty
                        // when neither exists on disk.
                        string pic = !string.IsNullOrEmpty(blk.ScreenshotPath) && File.Exists(blk.ScreenshotPath) ? blk.ScreenshotPath
                            : !string.IsNullOrEmpty(blk.Target) && File.Exists(blk.Target) ? blk.Target
                            : "";
                        show.Add(new LibThought
                        {
                            BlockId = id,
                            Pic = pic,
                            Name = blk.Title ?? "",
                            AtUtc = DateTime.UtcNow,
                            Folder = LibFolderOf(!string.IsNullOrEmpty(blk.Origin) ? blk.Origin : blk.Target),
                            Thought = "Looks like the one you put in " + title + " — so it goes there too.",
                            Reasons = { $"🧑\u200D🏫 Following your pick ({sim:P0} alike)" },
                            Shelf = title,
                            YourChainId = chainId,
                            Added = true,
                            LibPick = shelfId > 0 ? from : null,
                            LibPickId = shelfId,
                        });
                    }
                }

                bool calledOff;
                lock (_libTeachGate)
                {
                    calledOff = sw.Cancelled;
                }
                Log.Write($"[lib-teach] lesson {fromId} → \"{title}\": {moved} of {alike.Count} look-alike(s) followed{(calledOff ? " (called off)" : "")}");
                // A called-off sweep shows nothing, since its moves are being put back.
                if (moved == 0 || calledOff)
                    return;
                // Shelves that lost pictures are refreshed too, alongside the taught chain, on the
                // UI thread.
                var touched = show.Where(x => x.LibPickId > 0).Select(x => x.LibPickId).Distinct().ToList();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    RefreshChainIfShown(chainId);
                    foreach (long shelf in touched)
                        RefreshChainIfShown(shelf);
                    Status.Text = $"📚 {moved} more that look{(moved == 1 ? "s" : "")} like it went into ⛓ {title} too.";
                    _libFeed?.PlayFollowers(show);
                }));
            }
            catch (Exception ex)
            {
                Log.Write("[lib-teach] sweep: " + ex.Message);
            }
        });
    }

    /// <summary>Moves one look-alike back off the taught chain and onto the shelf it came from —
    /// only while it still sits where the sweep put it.</summary>
    private bool LibPutBack(long id, long chain, string title, string? from, long shelfId)
    {
        return BgStore.Use<bool>(s =>
        {
            // The put-back happens only while the picture is still in the chain with the lesson's
            // title as its shelf, so a later hand filing is not overwritten.
            if (!s.IsInChain(chain, id) || s.LibShelfOf(id) != title)
                return false;
            s.RemoveBlocksFromChain(chain, new[] { id });
            // The picture returns to its shelf chain only if that chain still exists and does not
            // already hold it.
            if (shelfId > 0 && s.GetChain(shelfId) != null && !s.IsInChain(shelfId, id))
                s.AddExistingToChain(shelfId, id);
            s.RestoreLibShelf(id, from);
            return true;
        });
    }

    /// <summary>
    /// Returns the put-back still running for this picture, or a finished task, so callers can
    /// always await the result.
    /// </summary>
    private Task LibPendingPutBack(long blockId)
    {
        lock (_libTeachGate)
        {
            return _libPutBacks.TryGetValue(blockId, out var pending) ? pending : Task.CompletedTask;
        }
    }

    /// <summary>Calls off a lesson's sweep and puts back what it moved. The returned task ends when
    /// everything is back.</summary>
    private Task LibUndoSweep(long fromId)
    {
        LibSweep? sw;
        lock (_libTeachGate)
        {
            // Removal and cancellation happen under the same lock the sweep checks, so the sweep
            // cannot record a move after this point.
            if (_libSwept.Remove(fromId, out sw))
                sw.Cancelled = true;
        }
        if (sw == null)
            return LibPendingPutBack(fromId);

        Task task = Task.Run(async () =>
        {
            try
            {
                // Waiting for the sweep to end makes Moved final before it is copied.
                await sw.Done;
            }
            catch
            {
            }
            try
            {
                List<(long id, string? from, long shelfId)> moved;
                HashSet<long> taught;
                lock (_libTeachGate)
                {
                    moved = sw.Moved.ToList();
                    taught = LibLessons().Select(x => x.b).ToHashSet();
                }
                int back = 0;
                foreach (var (id, from, shelfId) in moved)
                {
                    // Pictures that have since become lessons stay where they are.
                    if (!taught.Contains(id) && LibPutBack(id, sw.Chain, sw.Title, from, shelfId))
                        back++;
                }
                Log.Write($"[lib-teach] {back} of {moved.Count} follower(s) of lesson {fromId} put back");
                if (back == 0)
                    return;
                var shelves = moved.Where(m => m.shelfId > 0).Select(m => m.shelfId).Distinct().ToList();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    RefreshChainIfShown(sw.Chain);
                    foreach (long shelf in shelves)
                        RefreshChainIfShown(shelf);
                }));
            }
            catch (Exception ex)
            {
                Log.Write("[lib-teach] put back: " + ex.Message);
            }
        });
        lock (_libTeachGate)
        {
            _libPutBacks[fromId] = task;
        }
        // The entry is removed only if it is still this task, so a newer put-back registered for
        // the same picture is kept.
        task.ContinueWith(_ =>
        {
            lock (_libTeachGate)
            {
                if (_libPutBacks.TryGetValue(fromId, out var current) && current == task)
                    _libPutBacks.Remove(fromId);
            }
        }, TaskScheduler.Default);
        return task;
    }

    /// <summary>Lessons newest first: the picture, its title and the chain it taught.</summary>
    private List<(long blockId, string picture, string chain)> LibListLessons()
    {
        List<LibLesson> lessons;
        lock (_libTeachGate)
        {
            lessons = LibLessons().ToList();
        }
        var list = new List<(long blockId, string picture, string chain)>();
        // Lessons are stored oldest first, so reversing the list gives newest first. Missing
        // pictures or chains get placeholder names.
        foreach (var lesson in Enumerable.Reverse(lessons))
            list.Add((lesson.b, _store.GetBlock(lesson.b)?.Title ?? $"picture {lesson.b}", _store.GetChain(lesson.c)?.Title ?? "(a deleted chain)"));
        return list;
    }

    /// <summary>
    /// Removes the lesson only; everything it already filed stays in place. Saves and reports only
    /// when a lesson was actually removed.
    /// </summary>
    private bool LibForgetLesson(long blockId)
    {
        bool removed;
        lock (_libTeachGate)
        {
            removed = LibLessons().RemoveAll(x => x.b == blockId) > 0;
        }
        if (!removed)
            return false;
        SaveLibLessons();
        Log.Write($"[lib-teach] lesson {blockId} forgotten (what it filed stays)");
        Status.Text = "🧑\u200D🏫 Forgotten — new pictures won't follow that one any more.";
        return true;
    }

    /// <summary>The lesson whose picture looks most like this one (at least
    /// <see cref="LibLookAlike"/>), with its chain's title. A lesson whose chain is gone is
    /// forgotten on the spot.</summary>
    private (long chainId, string title, float alike)? LibLessonFor(sbyte[] v, long[] ids, sbyte[] vecs, int count, long selfId)
    {
        List<LibLesson> lessons;
        lock (_libTeachGate)
        {
            lessons = LibLessons().ToList();
        }
        if (lessons.Count == 0)
            return null;

        (LibLesson lesson, float sim)? best = null;
        foreach (var lesson in lessons)
        {
            if (lesson.b == selfId)
                continue;
            // Only the first count entries are searched; a lesson picture that is not in the index
            // cannot match.
            int at = Array.IndexOf(ids, lesson.b, 0, count);
            if (at < 0)
                continue;
            int off = at * 512;
            int dot = 0;
            for (int n = 0; n < 512; n++)
                dot += v[n] * vecs[off + n];
            float sim = dot / 16129f;
            // The strictly highest similarity at or above LibLookAlike wins; on a tie, the earlier
            // lesson is kept.
            if (sim >= LibLookAlike && (best == null || sim > best.Value.sim))
                best = (lesson, sim);
        }
        if (best is not { } hit)
            return null;

        string? title = BgStore.Use<string?>(s => s.GetChain(hit.lesson.c)?.Title);
        // When the best lesson's chain is gone, every lesson pointing at that chain is dropped and
        // no match is returned, even if another lesson was close.
        if (title == null)
        {
            lock (_libTeachGate)
            {
                LibLessons().RemoveAll(x => x.c == hit.lesson.c);
            }
            SaveLibLessons();
            Log.Write($"[lib-teach] chain {hit.lesson.c} is gone — its lesson is forgotten");
            return null;
        }
        return (hit.lesson.c, title, hit.sim);
    }

    /// <summary>The lane showing this tile: the second lane if it holds it, else the first-rail
    /// chain that does.</summary>
    private ChainVM? LaneHolding(BlockVM tile)
    {
        // The second lane is checked before the rail chains, so a tile shown in both resolves to
        // the second lane.
        if (SecondHost.Content is ChainVM second && second.Blocks.Contains(tile))
            return second;
        return _chains.FirstOrDefault(c => c.Blocks.Contains(tile));
    }
}
