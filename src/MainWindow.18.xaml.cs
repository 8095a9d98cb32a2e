/*
 * Turns one stored picture block into a Librarian thought: a short sentence, up to four label
 * chips, quoted words, an optional shelf and a list of reasons. It can then file the block into a
 * chain, or take it back out. Label text vectors are embedded once through the CLIP service and
 * cached in settings under a hash of the prompts. The block's int8 picture vector is read from the
 * shared _picIds/_picVecs snapshot taken under _picGate. LibRead combines a softmax over the
 * vocabulary, a file-name candidate, look-alike counts, OCR money and date cues, camera detection
 * and a taken date. LibFile writes the shelf through BgStore, LibUndo reverses or restores it
 * through _store, and a settings timestamp records when the feed was last seen.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using SQLite = Microsoft.Data.Sqlite.SqliteConnection;
using UserControl = System.Windows.Controls.UserControl;
using Velopack;
using MessageBox = System.Windows.MessageBox;

namespace Recall;

public partial class MainWindow : Window
{
    /// <summary>Text vectors for every vocabulary prompt, cached in the settings under a hash of the prompts.</summary>
    private float[][] LibLabelVectors(ClipService clip)
    {
        // The field is set on both the cache-hit path and the freshly embedded path, so later
        // calls return at once.
        if (_libLabelVecs != null)
            return _libLabelVecs;

        // This is an FNV-1a style 32-bit hash over all prompts joined with "|". Changing any
        // prompt or their order gives a different key, and the stored vectors are then ignored.
        uint hash = 2166136261u;
        foreach (char ch in string.Join("|", LibVocab.Select(l => l.Prompt)))
        {
            hash ^= ch;
            hash *= 16777619u;
        }
        // The stored setting has the form "key;base64". Matching the key plus the semicolon as a
        // prefix ties the vectors to this exact vocabulary.
        string key = "clip-b32-q8:" + hash.ToString("x8");

        try
        {
            string cached = BgStore.Use<string>(s => s.GetSetting("liblive:labels"));
            if (cached != null && cached.StartsWith(key + ";"))
            {
                // Skips the key and the ';' separator to reach the base64 payload.
                byte[] raw = Convert.FromBase64String(cached.Substring(key.Length + 1));
                // Each label is 512 floats of 4 bytes, so 40 prompts need 81,920 bytes. A payload
                // of any other size falls through to re-embedding.
                if (raw.Length == LibVocab.Length * 512 * 4)
                {
                    var vecs = new float[LibVocab.Length][];
                    for (int i = 0; i < vecs.Length; i++)
                    {
                        vecs[i] = new float[512];
                        // 2048 bytes is one row of 512 floats, copied out of the flat buffer at
                        // row offset i*2048.
                        Buffer.BlockCopy(raw, i * 512 * 4, vecs[i], 0, 2048);
                    }
                    return _libLabelVecs = vecs;
                }
            }
        }
        catch (Exception ex)
        {
            // A malformed base64 string or a failed settings read is only logged, and control goes
            // on to re-embed the labels.
            Log.Write("[librarian-live] label cache: " + ex.Message);
        }

        var watch = Stopwatch.StartNew();
        var learned = new float[LibVocab.Length][];
        for (int i = 0; i < learned.Length; i++)
        {
            // If any prompt fails to embed or gives a vector that isn't 512 long, the whole set is
            // dropped. Null is returned and nothing is cached, so the next call tries again.
            float[] vec = clip.EmbedText(LibVocab[i].Prompt);
            if (vec == null || vec.Length != 512)
                return null;
            learned[i] = vec;
        }
        // Rows are laid back to back in the same layout the cache reader above expects.
        var bytes = new byte[learned.Length * 512 * 4];
        for (int i = 0; i < learned.Length; i++)
            Buffer.BlockCopy(learned[i], 0, bytes, i * 512 * 4, 2048);
        string b64 = key + ";" + Convert.ToBase64String(bytes);
        // The vectors are saved with the key prefix so the next session can reuse them while the
        // prompts stay the same.
        BgStore.Use(s => s.SetSetting("liblive:labels", b64));
        Log.Write($"[librarian-live] {learned.Length} words learned in {watch.ElapsedMilliseconds} ms");
        return _libLabelVecs = learned;
    }

    /// <summary>
    /// Copies the array references and the count under _picGate, then scans that snapshot without
    /// holding the lock. The snapshot goes back through the out parameters so LibRead compares
    /// against the same set. Returns a new 512-byte copy of the matching row, or null when the id
    /// is absent.
    /// </summary>
    private sbyte[] PicVecOf(long id, out long[] ids, out sbyte[] vecs, out int count)
    {
        lock (_picGate)
        {
            ids = _picIds;
            vecs = _picVecs;
            count = _picCount;
        }
        for (int i = 0; i < count; i++)
        {
            if (ids[i] != id)
                continue;
            var vec = new sbyte[512];
            // Row i starts at byte i*512 because each sbyte element takes one byte.
            Buffer.BlockCopy(vecs, i * 512, vec, 0, 512);
            return vec;
        }
        return null;
    }

    /// <summary>Reads every stored signal about a block and returns what the Librarian thinks it is; null when
    /// there is no picture vector or no picture file.</summary>
    private LibThought LibRead(Block b, float[][] labels)
    {
        sbyte[] vec = PicVecOf(b.Id, out long[] ids, out sbyte[] vecs, out int count);
        if (vec == null)
            return null;
        // Prefers the screenshot file, then the target. A block with neither file on disk is
        // skipped, because the camera check later reads this picture.
        string pic = !string.IsNullOrEmpty(b.ScreenshotPath) && File.Exists(b.ScreenshotPath) ? b.ScreenshotPath
            : !string.IsNullOrEmpty(b.Target) && File.Exists(b.Target) ? b.Target : "";
        if (pic.Length == 0)
            return null;
        // orig falls back to Target. It is the path used for name words, folder, camera check and
        // the EXIF date.
        string orig = string.IsNullOrEmpty(b.Origin) ? b.Target ?? "" : b.Origin;

        // softmax over the vocabulary
        var logits = new float[labels.Length];
        // Tracks the largest logit so the exponentials below can be taken relative to it.
        float top = float.MinValue;
        for (int i = 0; i < labels.Length; i++)
        {
            float dot = 0f;
            float[] label = labels[i];
            for (int k = 0; k < 512; k++)
                dot += vec[k] * label[k];
            // The picture vector is int8 scaled by 127, so dividing by 127 brings the dot product
            // back toward float scale before LibScale sharpens it.
            logits[i] = LibScale * dot / 127f;
            if (logits[i] > top)
                top = logits[i];
        }
        double sum = 0d;
        var p = new float[labels.Length];
        for (int i = 0; i < p.Length; i++)
        {
            // Subtracting the top logit keeps each Exp at or below 1, which avoids overflow. The
            // shared factor cancels when dividing by sum, so the probabilities don't change.
            p[i] = (float)Math.Exp(logits[i] - top);
            sum += p[i];
        }
        for (int i = 0; i < p.Length; i++)
            p[i] = (float)(p[i] / sum);
        // Label indices sorted by probability, highest first. This order drives the chips, the
        // best label and the thing and place choices.
        List<int> order = Enumerable.Range(0, p.Length).OrderByDescending(i => p[i]).ToList();

        // Probabilities of kind 'X' labels pool into ownWords, and other labels add into their
        // shelf's total. For example, two receipt-shelf labels at 0.3 and 0.2 give that shelf 0.5.
        var shelves = new Dictionary<string, float>();
        float ownWords = 0f;
        for (int i = 0; i < p.Length; i++)
        {
            if (LibVocab[i].Kind == 'X')
                ownWords += p[i];
            else if (LibVocab[i].Shelf.Length > 0)
                shelves[LibVocab[i].Shelf] = shelves.GetValueOrDefault(LibVocab[i].Shelf) + p[i];
        }
        // When no label has a shelf, this is a default pair with a null Key, which the shelf check
        // later tests for.
        KeyValuePair<string, float> topShelf = shelves.OrderByDescending(kv => kv.Value).FirstOrDefault();

        // the file name as one more candidate word
        string nameWords = LibNameWords(b, orig);
        float nameStrength = 0f;
        bool nameFits = false;
        if (nameWords != null)
        {
            float[] nameVec = LibNameVector(nameWords);
            if (nameVec != null)
            {
                float dot = 0f;
                for (int k = 0; k < 512; k++)
                    dot += vec[k] * nameVec[k];
                // The name vector is scored exactly like one extra vocabulary word.
                float logit = LibScale * dot / 127f;
                double rest = 0d;
                for (int i = 0; i < logits.Length; i++)
                    rest += Math.Exp(logits[i] - logit);
                // This is the name's softmax share among the vocabulary plus itself, 1/(1 + Σ
                // exp(logit_i − name logit)). If 9 vocabulary logits all equal the name's, the
                // strength is 1/10.
                nameStrength = (float)(1d / (1d + rest));
                // The name only counts as fitting when it beats the best vocabulary word outright.
                nameFits = logit > top;
            }
        }

        int lookAlikes = 0;
        for (int n = 0; n < count; n++)
        {
            if (ids[n] == b.Id)
                continue;
            int offset = n * 512;
            int dot = 0;
            for (int k = 0; k < 512; k++)
                dot += vec[k] * vecs[offset + k];
            // Both vectors are int8 scaled by 127, so dividing the integer dot by 16129 (127²)
            // approximates the float dot product. Every other stored picture at or above
            // LibLookAlike is counted.
            if (dot / 16129f >= LibLookAlike)
                lookAlikes++;
        }

        string text = SplitTags(b.OcrText).Item1;
        Match seen = LibSeen.Match(text);
        string caption;
        // A LibSeen caption comes first, and LibEye's first group is the fallback. Both can leave
        // caption null.
        if (seen == null || !seen.Success)
        {
            Match eye = LibEye.Match(text);
            caption = eye != null && eye.Success ? eye.Groups[1].Value.Trim() : null;
        }
        else
        {
            caption = seen.Groups[1].Value.Trim();
        }
        // Caption markers and the block's own title, target and origin are blanked out so they
        // aren't read as content words.
        text = LibEye.Replace(LibSeen.Replace(text, " "), " ");
        foreach (string own in new[] { b.Title, b.Target, b.Origin })
        {
            if (!string.IsNullOrEmpty(own))
                text = text.Replace(own, " ");
        }
        // Lower-cased tokens from the origin path and title, split on path and punctuation
        // separators, keeping tokens longer than one character.
        HashSet<string> pathWords = Regex.Split((orig + " " + b.Title).ToLowerInvariant(), @"[\\/:\s_\-\.\(\),]+")
            .Where(w => w.Length > 1)
            .ToHashSet();
        // Keeps OCR words that don't look like paths and don't repeat a path or title token once
        // punctuation is trimmed.
        string words = string.Join(" ", text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => !LibPathish.IsMatch(w) && !pathWords.Contains(w.Trim(',', '.', '(', ')', '-').ToLowerInvariant())));
        caption = LibTidyCaption(caption);

        int receiptWords = LibReceiptWords.Matches(words).Count;
        double amount = 0d;
        string amountText = null;
        // An amount with "total" just before it wins and stops the search; otherwise the largest
        // value seen is kept. For "3.50 … total 12.00 … 20.00", 3.50 is taken first, then 12.00
        // replaces it and the loop stops.
        foreach (Match money in LibMoney.Matches(words))
        {
            // Group 1 is the whole part with commas removed and group 2 the fraction, joined by
            // '.' and parsed invariantly. So "1,234" and "56" give 1234.56.
            if (!double.TryParse(money.Groups[1].Value.Replace(",", "") + "." + money.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                continue;
            // The look-back covers up to NudgeWindowDays characters before the match, clamped at
            // the start of the text.
            int from = Math.Max(0, money.Index - NudgeWindowDays);
            bool isTotal = words.Substring(from, money.Index - from).Contains("total", StringComparison.OrdinalIgnoreCase);
            if (isTotal || value > amount)
            {
                amount = value;
                amountText = money.Value.Replace(" ", "");
                if (isTotal)
                    break;
            }
        }
        Match dateMention = LibDate.Match(words);
        bool camera = LibIsCameraPhoto(b, pic, orig);

        var thought = new LibThought { BlockId = b.Id, Pic = pic, Name = b.Title ?? "", AtUtc = DateTime.UtcNow, Folder = LibFolderOf(orig) };
        // A fitting file name always becomes the first chip.
        if (nameFits)
            thought.Chips.Add(new LibChip { Text = nameWords, Strength = nameStrength });
        foreach (int i in order)
        {
            // Because order is descending, the first label below LibChipP ends the chips, as does
            // reaching four chips.
            if (p[i] < LibChipP || thought.Chips.Count >= 4)
                break;
            string alone = LibVocab[i].Alone;
            // A leading "a " or "an " is dropped. A chip whose text already appears is skipped.
            string chip = alone.StartsWith("a ") ? alone.Substring(2) : alone.StartsWith("an ") ? alone.Substring(3) : alone;
            if (!thought.Chips.Any(c => c.Text == chip))
                thought.Chips.Add(new LibChip { Text = chip, Strength = p[i] });
        }
        LibLabel best = LibVocab[order[0]];
        int statementWords = LibStatementWords.Matches(words).Count;
        // A statement needs an amount plus at least two statement words, no fewer than the receipt
        // words. A statement rules out a receipt.
        bool statement = amount > 0d && statementWords >= 2 && statementWords >= receiptWords;
        // A receipt needs an amount above 0 and below 5000. It also needs either two receipt
        // words, or one receipt word with the receipts shelf at 0.25 or more.
        bool receipt = !statement && amount > 0d && amount < 5000d
            && (receiptWords >= 2 || (receiptWords >= 1 && shelves.GetValueOrDefault(ShReceipts) >= 0.25f));
        if ((receipt || statement) && amountText != null)
            thought.Quotes.Add(amountText);
        string quote = LibQuote(words, amountText);
        if (quote != null)
            thought.Quotes.Add(quote);
        // Picks the most likely 'D' or 'S' label at 0.12 or more, and the most likely 'P' label at
        // 0.1 or more. Each is -1 when nothing qualifies.
        int thing = order.FirstOrDefault(i => (LibVocab[i].Kind == 'D' || LibVocab[i].Kind == 'S') && p[i] >= 0.12f, -1);
        int place = order.FirstOrDefault(i => LibVocab[i].Kind == 'P' && p[i] >= 0.1f, -1);

        static string Cap(string s) => s.Length == 0 ? s : char.ToUpper(s[0]) + s.Substring(1);

        // The block's creation time is the default. An EXIF taken time replaces it only for an
        // existing original file that PhotoDate supports, and errors are ignored.
        DateTime taken = b.CreatedUtc;
        try
        {
            if (orig.Length > 0 && !ScanIndex.IsShotBlobPath(orig) && File.Exists(orig) && PhotoDate.Supports(orig))
            {
                DateTime? exif = PhotoDate.TakenUtc(orig);
                if (exif.HasValue)
                    taken = exif.Value;
            }
        }
        catch
        {
        }
        // A time that differs from CreatedUtc can only have come from EXIF.
        bool hasTakenDate = taken != b.CreatedUtc;
        // A month is shown only for times after 1995, and only for camera photos or EXIF-dated
        // pictures. The tail then reads ", <month> <year>.".
        string month = taken > new DateTime(1995, 1, 1) && (camera || hasTakenDate) ? taken.ToLocalTime().ToString("MMMM yyyy") : "";
        string tail = month.Length > 0 ? ", " + month + "." : ".";

        // The branches are tried in order: receipt, statement, own words, nothing recognised, then
        // the thing and place description.
        if (receipt)
        {
            thought.Shelf = ShReceipts;
            thought.Money = amount;
            thought.Thought = "A receipt for " + amountText + tail;
            thought.Extra = "💰 " + amountText + " added to what you've spent";
        }
        else if (statement)
        {
            thought.Shelf = ShPapers;
            thought.Thought = "A bill or statement showing " + amountText + tail;
        }
        else if (ownWords >= 0.5f || (!camera && best.Kind == 'X'))
        {
            int own = order.First(i => LibVocab[i].Kind == 'X');
            LibLabel label = LibVocab[own];
            // A caption wins, then a fitting name, then the top 'X' label. That label is stated
            // plainly at DossierSuggest or above and hedged with "Probably" below it.
            thought.Thought = caption ?? (nameFits
                ? Cap(nameWords) + ", just as its name says."
                : (p[own] >= DossierSuggest ? Cap(label.Alone) : "Probably " + label.Alone) + ".");
        }
        else if (thing < 0 && place < 0)
        {
            // Used when no thing or place passed its threshold. The top label is offered only at
            // 5% or more.
            thought.Thought = caption ?? (nameFits
                ? Cap(nameWords) + ", just as its name says."
                : order.Count > 0 && p[order[0]] >= 0.05f ? "Hard to say — maybe " + LibVocab[order[0]].Alone + "." : "Not sure what this is.");
        }
        else
        {
            string what;
            // When both exist and the place has a With phrase, they are joined as thing plus
            // phrase. Otherwise whichever one exists is used.
            if (thing >= 0 && place >= 0 && LibVocab[place].With.Length > 0)
            {
                what = Cap(LibVocab[thing].Alone) + " " + LibVocab[place].With;
            }
            else if (thing >= 0)
            {
                what = Cap(LibVocab[thing].Alone);
            }
            else
            {
                // A scenery place can borrow the With phrase of a second scenery place label that
                // is at LibChipP or above.
                int more = LibVocab[place].Shelf != ShScenery ? -1
                    : order.FirstOrDefault(i => i != place && LibVocab[i].Shelf == ShScenery && LibVocab[i].Kind == 'P' && p[i] >= LibChipP, -1);
                what = Cap(LibVocab[place].Alone) + (more >= 0 ? " " + LibVocab[more].With : "");
            }
            bool paper = topShelf.Key == ShReceipts || topShelf.Key == ShPapers || topShelf.Key == ShNotes;
            // A shelf is set only when the top shelf holds 0.55 or more. The picture must also be
            // a camera photo, or a paper shelf with at least 20 characters of remaining words.
            if (topShelf.Key != null && topShelf.Value >= 0.55f && (camera || (paper && words.Length >= 20)))
                thought.Shelf = topShelf.Key;
            // Without a shelf, the caption is preferred, then the fitting name. With a shelf, the
            // thing and place wording is used.
            thought.Thought = thought.Shelf.Length == 0 && caption != null ? caption
                : thought.Shelf.Length == 0 && nameFits ? Cap(nameWords) + ", just as its name says" + tail
                : what + tail;
        }

        // A match from LibLessonFor overrides the shelf with the user's earlier chain: Item1 is
        // its id, Item2 its name and Item3 the similarity. Its reason is placed first.
        if (LibLessonFor(vec, ids, vecs, count, b.Id) is { } lesson)
        {
            thought.Shelf = lesson.Item2;
            thought.YourChainId = lesson.Item1;
            thought.Thought += " It looks like the one you put in " + lesson.Item2 + ", so it goes there too.";
            thought.Reasons.Insert(0, $"🧑\u200D🏫 You put one like it in {lesson.Item2} ({lesson.Item3:P0} alike)");
        }
        if (lookAlikes >= 2)
            thought.Thought += $" {lookAlikes:N0} other pictures look like it.";
        else if (lookAlikes == 1)
            thought.Thought += " One other picture looks just like it.";

        // Reasons are added in a fixed order: date, photo kind, look-alikes, money or words, date
        // mention, caption, name, folder.
        if (month.Length > 0)
            thought.Reasons.Add("📅 " + taken.ToLocalTime().ToString("MMM d yyyy"));
        thought.Reasons.Add(camera ? "📷 A camera photo" : "🖼 A saved image, not a camera photo");
        if (lookAlikes >= 1)
            thought.Reasons.Add($"🧬 {lookAlikes:N0} look-alike{(lookAlikes == 1 ? "" : "s")} in your vault");
        if (receipt)
            thought.Reasons.Add($"💰 Total {amountText} · {receiptWords} receipt word{(receiptWords == 1 ? "" : "s")} read");
        else if (statement)
            thought.Reasons.Add($"🧾 {amountText} owed, not spent · {statementWords} statement word{(statementWords == 1 ? "" : "s")} read");
        else if (thought.Quotes.Count > 0)
            thought.Reasons.Add("🔎 Read the words on it");
        if (dateMention.Success && (receipt || statement || best.Kind == 'D'))
        {
            thought.Dated = true;
            thought.Reasons.Add("📆 Mentions " + dateMention.Value);
        }
        // A caption that doesn't open the thought is shown as a reason, cut to 90 characters with
        // an ellipsis. Otherwise a credit line is added instead.
        if (!string.IsNullOrEmpty(caption) && !thought.Thought.StartsWith(caption))
            thought.Reasons.Add("👁 Earlier look: " + (caption.Length > 90 ? caption.Substring(0, 90).TrimEnd() + "…" : caption));
        else if (!string.IsNullOrEmpty(caption))
            thought.Reasons.Add("👁 Described by ZalveMex's eye (Deep Look), on this PC");
        if (nameFits)
            thought.Reasons.Add("🏷 Its name says “" + nameWords + "” — and the picture fits that better than any word I know");
        if (thought.Folder.Length > 0)
            thought.Reasons.Add("📁 Found in " + thought.Folder);
        return thought;
    }

    /// <summary>Up to four distinct lower-case words from the file name; null for camera-style names.</summary>
    private static string LibNameWords(Block b, string orig)
    {
        // An empty origin or a shot-blob origin falls back to the target path.
        string path = string.IsNullOrEmpty(orig) || ScanIndex.IsShotBlobPath(orig) ? b.Target ?? "" : orig;
        string name = path.Length > 0 ? System.IO.Path.GetFileNameWithoutExtension(path) : "";
        if (name.Length == 0 || LibCameraTitle.IsMatch(name))
            return null;
        // Inserts a space at each lower-to-upper case boundary, so "beachTrip" becomes "beach
        // Trip" before splitting on non-letters.
        name = Regex.Replace(name, @"(?<=\p{Ll})(?=\p{Lu})", " ");
        // Keeps words of three or more letters that aren't in LibNameNoise, lower-cases them,
        // removes duplicates and takes at most four.
        List<string> words = Regex.Split(name, @"[^\p{L}]+")
            .Where(w => w.Length >= 3 && !LibNameNoise.Contains(w))
            .Select(w => w.ToLowerInvariant())
            .Distinct()
            .Take(4)
            .ToList();
        return words.Count != 0 ? string.Join(" ", words) : null;
    }

    /// <summary>
    /// Results are cached per word string, including null results, so a failed embedding isn't
    /// retried. The whole cache is cleared once it grows past LibMaxRows. Embedding runs outside
    /// the lock, so concurrent callers may both embed the same words and the later write wins.
    /// </summary>
    private float[] LibNameVector(string words)
    {
        lock (_libNameVecs)
        {
            if (_libNameVecs.TryGetValue(words, out float[] known))
                return known;
            if (_libNameVecs.Count > LibMaxRows)
                _libNameVecs.Clear();
        }
        float[] vec = null;
        try
        {
            // When _clip is null the result stays null and that null is cached.
            vec = _clip?.EmbedText("a picture of " + words);
        }
        catch
        {
        }
        if (vec != null && vec.Length != 512)
            vec = null;
        lock (_libNameVecs)
            _libNameVecs[words] = vec;
        return vec;
    }

    /// <summary>
    /// Builds a one-line text of the thought, chips with percentages, shelf and reasons for a block
    /// id. Plain messages are returned when the service or labels aren't ready, the block is
    /// missing or nothing can be read.
    /// </summary>
    private string LibWhy(long id)
    {
        if (_clip == null || _libLabelVecs == null)
            return "the Librarian isn't ready yet";
        Block b = BgStore.Use<Block>(s => s.GetBlocksByIds(new List<long> { id }).FirstOrDefault());
        if (b == null)
            return $"no block {id}";
        LibThought t = LibRead(b, _libLabelVecs);
        if (t == null)
            return $"block {id}: nothing to look at";
        string chips = string.Join(", ", t.Chips.Select(c => $"{c.Text} {c.Strength:P0}"));
        string shelf = t.Shelf.Length > 0 ? t.Shelf : "—";
        return $"block {id} \"{b.Title}\" → {t.Thought}  | chips: {chips}  | shelf: {shelf}  | {string.Join(" · ", t.Reasons)}";
    }

    /// <summary>
    /// An existing original file is judged by PhotoJudge.IsPersonal. Otherwise excluded origins or
    /// titles give false and camera-style titles give true. Last, the picture is decrypted and any
    /// camera make or model in its metadata gives true. Any exception gives false.
    /// </summary>
    private static bool LibIsCameraPhoto(Block b, string pic, string orig)
    {
        try
        {
            if (orig.Length > 0 && !ScanIndex.IsShotBlobPath(orig) && File.Exists(orig))
                return PhotoJudge.IsPersonal(orig);
            if ((orig.Length > 0 && PhotoJudge.Excluded(orig)) || PhotoJudge.Excluded(b.Title ?? ""))
                return false;
            if (LibCameraTitle.IsMatch(b.Title ?? ""))
                return true;
            if (pic.Length > 0)
            {
                byte[] bytes = ShotCrypto.DecryptFile(pic);
                if (bytes != null && bytes.Length > 0)
                {
                    using var stream = new MemoryStream(bytes);
                    // DelayCreation with no caching is used so the metadata can be read without
                    // decoding the pixels up front.
                    if (BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Metadata is BitmapMetadata meta)
                    {
                        string make = null;
                        string model = null;
                        try { make = meta.CameraManufacturer; } catch { }
                        try { model = meta.CameraModel; } catch { }
                        if (!string.IsNullOrWhiteSpace(make) || !string.IsNullOrWhiteSpace(model))
                            return true;
                    }
                }
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Strips the LibCaptionLead prefix, cuts at the first ". " found past 20 characters, and drops
    /// trailing dots. Over 120 characters, the text is cut at the last space before 118 if that
    /// space is past 60, then an ellipsis is added. Shorter text gets a period. A 150-character
    /// caption with its last space at 110 keeps 110 characters plus "…".
    /// </summary>
    private static string LibTidyCaption(string c)
    {
        if (string.IsNullOrWhiteSpace(c))
            return null;
        c = LibCaptionLead.Replace(c.Trim(), "");
        int stop = c.IndexOf(". ", StringComparison.Ordinal);
        if (stop > 20)
            c = c.Substring(0, stop);
        c = c.Trim().TrimEnd('.');
        if (c.Length > 120)
        {
            int space = c.LastIndexOf(' ', 118);
            c = c.Substring(0, space > 60 ? space : 118).TrimEnd(',', ' ') + "…";
        }
        else
        {
            c += ".";
        }
        // Results shorter than LibMaxSuggestions characters are dropped as null. Others get a
        // capital first letter.
        return c.Length >= LibMaxSuggestions ? char.ToUpper(c[0]) + c.Substring(1) : null;
    }

    /// <summary>
    /// Keeps words of three or more characters that are at least 80% letters, aren't the amount
    /// text and aren't house words. It needs three such words, then joins the first five and cuts
    /// the result to 32 characters with an ellipsis.
    /// </summary>
    private static string LibQuote(string words, string skip)
    {
        if (words.Length < 8)
            return null;
        List<string> kept = words.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length >= 3
                        && w.Count(char.IsLetter) >= w.Length * 0.8
                        && w != skip
                        && !LibHouseWords.Contains(w.Trim('.', ',', ':', '·').ToLowerInvariant()))
            .ToList();
        if (kept.Count < 3)
            return null;
        string quote = string.Join(" ", kept.Take(5));
        return quote.Length <= 32 ? quote : quote.Substring(0, 32).TrimEnd() + "…";
    }

    /// <summary>
    /// Shows the directory relative to the user profile. A path longer than 48 characters is cut to
    /// its last 46 with a leading ellipsis, and any failure gives an empty string.
    /// </summary>
    private static string LibFolderOf(string path)
    {
        if (string.IsNullOrEmpty(path))
            return "";
        try
        {
            string dir = System.IO.Path.GetDirectoryName(path) ?? "";
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (dir.StartsWith(home, StringComparison.OrdinalIgnoreCase))
                dir = dir.Substring(home.Length).TrimStart('\\');
            return dir.Length > 48 ? "…" + dir.Substring(dir.Length - 46) : dir;
        }
        catch
        {
            return "";
        }
    }

    /// <summary>Files the block into the chain its thought names, creating the shelf chain once.</summary>
    private void LibFile(LibThought t)
    {
        if (t.Shelf.Length == 0)
            return;
        string shelf = t.Shelf;
        long lessonChain = t.YourChainId;
        string refused = BgStore.Use<string>(s =>
        {
            if (!s.BlockLive(t.BlockId))
                return "gone";
            long chain;
            if (lessonChain > 0)
            {
                if (s.GetChain(lessonChain) == null)
                    return "gone";
                chain = lessonChain;
                t.ShelfNew = false;
            }
            else
            {
                long? existing = s.ChainIdByExactTitle(shelf);
                if (existing == null && s.GetSetting("liblive:made:" + shelf) == "1")
                    return "removed";
                t.ShelfNew = existing == null;
                chain = existing ?? s.GetOrCreateChainByExactTitle(shelf, ChainKind.Topic);
                if (t.ShelfNew)
                    s.SetSetting("liblive:made:" + shelf, "1");
            }
            t.Added = !s.IsInChain(chain, t.BlockId);
            if (t.Added == true)
                s.AddExistingToChain(chain, t.BlockId);
            return null;
        });
        // On refusal the shelf, new-shelf flag, money, extra line and lesson chain are cleared, so
        // the thought no longer claims a filing.
        if (refused != null)
        {
            t.Shelf = "";
            t.ShelfNew = false;
            t.Money = 0d;
            t.Extra = null;
            t.YourChainId = 0;
            if (refused == "removed")
                t.Thought += " (It belongs in " + shelf + ", but you deleted that chain — so it stays put.)";
            return;
        }
        // A newly made chain needs the topic bar rebuilt. That work is posted to the UI thread,
        // and its errors are ignored.
        if (t.ShelfNew)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    BuildTopicBar();
                    PaintChainPickCount();
                }
                catch
                {
                }
            }));
        }
    }

    /// <summary>
    /// With undo true, the block leaves the shelf chain and returns to its earlier pick. With undo
    /// false, it is filed again and leaves the pick. The chain is the lesson chain if that still
    /// exists, otherwise the shelf found by exact title. It returns false when no chain remains or
    /// the store throws.
    /// </summary>
    internal bool LibUndo(LibThought t, bool undo)
    {
        if (t.Shelf.Length == 0)
            return false;
        try
        {
            long? found;
            if (t.YourChainId <= 0)
                found = _store.ChainIdByExactTitle(t.Shelf);
            else if (_store.GetChain(t.YourChainId) == null)
                found = null;
            else
                found = t.YourChainId;
            if (found is not long chain)
            {
                Log.Write($"[librarian-live] {(undo ? "not right" : "put back")}: block {t.BlockId} — the {t.Shelf} shelf no longer exists");
                Status.Text = "📚 The " + t.Shelf + " chain was deleted — nothing to take this out of.";
                return false;
            }
            // Only a block this filing placed is moved. When Added is unknown (null), membership
            // in LibShelfNames stands in for it.
            bool placed = t.Added == true || (t.Added == null && LibShelfNames.Contains(t.Shelf));
            bool hadPick = t.LibPickId > 0 && _store.GetChain(t.LibPickId) != null;
            // Re-filing stores t.Shelf. Undoing stores the earlier pick's name, or "-" when that
            // pick is gone or unnamed.
            _store.SetLibShelf(t.BlockId, !undo ? t.Shelf : !hadPick ? "-" : t.LibPick ?? "-");
            if (placed)
            {
                if (undo)
                    _store.RemoveBlocksFromChain(chain, new[] { t.BlockId });
                else if (!_store.IsInChain(chain, t.BlockId))
                    _store.AddExistingToChain(chain, t.BlockId);
            }
            if (hadPick)
            {
                if (undo)
                {
                    if (!_store.IsInChain(t.LibPickId, t.BlockId))
                        _store.AddExistingToChain(t.LibPickId, t.BlockId);
                }
                else
                {
                    _store.RemoveBlocksFromChain(t.LibPickId, new[] { t.BlockId });
                }
                RefreshChainIfShown(t.LibPickId);
            }
            t.NotRight = undo;
            RefreshChainIfShown(chain);
            Log.Write($"[librarian-live] {(undo ? "not right" : "put back")}: block {t.BlockId} {(undo ? "out of" : "into")} {t.Shelf}{(placed ? "" : " (it was there before — left in)")}{(hadPick ? " · " + (undo ? "back to" : "out of") + " " + t.LibPick : "")}");
            return true;
        }
        catch (Exception ex)
        {
            Log.Write("[librarian-live] undo: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The last-seen time is stored as UTC ticks. A missing or unparseable value counts as one day
    /// ago.
    /// </summary>
    private DateTime LibSeenAt()
    {
        if (!long.TryParse(_store.GetSetting("liblive:seenAt"), out long ticks))
            return DateTime.UtcNow.AddDays(-1d);
        return new DateTime(ticks, DateTimeKind.Utc);
    }

    /// <summary>
    /// A failed write is ignored, and the unseen count is reset either way.
    /// </summary>
    private void MarkLibSeen()
    {
        try
        {
            _store.SetSetting("liblive:seenAt", DateTime.UtcNow.Ticks.ToString());
        }
        catch
        {
        }
        _libUnseen = 0;
    }

    private void PaintLibTab()
    {
        try
        {
            // The unseen count is passed only while _libFeed is null; otherwise 0 is shown.
            _pullTab?.SetLibrarian(_libLiveWorking, _libFeed is null ? _libUnseen : 0, true);
        }
        catch
        {
        }
    }
}
