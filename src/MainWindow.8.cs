/*
 * Turns a plain-text tour script, one instruction per line, into a list of LearnStep records and
 * then plays them back as a tour. ParseLearn splits the script and skips blank and comment lines,
 * while ParseLearnLine finds each line's verb by its longest leading phrase and resolves a target
 * through BlockTarget, ChainTarget, MatchTarget, ResolveTarget or LabelTarget. Every line yields a
 * step, either ready to run or carrying a Problem text. LearnTourDef keeps only the problem-free
 * steps and wraps them in a TourDef whose runner, RunLearn, walks them in order and drives the
 * tour context for each verb. RunLearnBlock and LearnBlocks read scripts stored as blocks of the
 * help chain.
 */
namespace Recall;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

public partial class MainWindow
{
    // ═══ Learn — a tour you write yourself ═══════════════════════════════════════════
    //
    // One line per step: say, wait, point at, click, type, tick/untick, drag. Words after
    // a dash are what the bubble says; a quoted part is the text to type or a label to find.

    // "chain holiday", "the chain called holiday", "open my holiday chain" → that chain.
    private LearnTarget ChainTarget(string phrase)
    {
        // The explicit "chain called X" form is tried first; otherwise the filler words are
        // stripped, so "open my holiday chain" leaves "holiday".
        string name;
        string norm = NormPhrase(phrase);
        Match named = Regex.Match(norm, "^(?:the\\s+)?chain\\s+(?:called\\s+|named\\s+)?(.+)$");
        if (named.Success)
        {
            name = named.Groups[1].Value.Trim();
        }
        else
        {
            if (!Regex.IsMatch(norm, "\\bchain\\b"))
                return null;
            name = Regex.Replace(norm, "\\b(the|my|chain|called|named|open|load|on|1st|rail)\\b", " ");
            name = Regex.Replace(name, "\\s+", " ").Trim();
        }
        // A name shorter than two characters is refused, so a stray letter cannot prefix-match or
        // substring-match some unrelated chain below.
        if (name.Length < 2)
            return null;

        Chain found = null;
        try
        {
            // Matching runs exact first, then prefix, then substring, and the first hit in the
            // store's list wins. If the store throws, found stays null and the phrase counts as
            // naming no chain.
            List<Chain> chains = _store.GetFileableChains();
            found = chains.FirstOrDefault(x => NormPhrase(ChainDisplayName(x.Title)) == name)
                 ?? chains.FirstOrDefault(x => NormPhrase(ChainDisplayName(x.Title)).StartsWith(name))
                 ?? chains.FirstOrDefault(x => NormPhrase(ChainDisplayName(x.Title)).Contains(name));
        }
        catch
        {
        }
        if (found == null)
            return null;

        Chain chain = found;
        string display = ChainDisplayName(chain.Title);
        // The "chain:" key prefix is what ParseLearnLine checks to force a Click and to label the
        // step "Open"; Do opens the chain on the first rail.
        return new LearnTarget
        {
            Key = "chain:" + chain.Id,
            Name = "the “" + display + "” chain",
            Blurb = "It opens on the 1st rail — its blocks in your order, its name on the title.",
            Find = PrimaryLoadDoor,
            Do = _ => ShowTopicChain(chain.Id, chain.Title),
        };
    }

    // "click search — this is where you look" → ("click search", "this is where you look")
    private static (string, string) SplitLearnWords(string line)
    {
        // Spaced dashes are tried before bare ones. A dash at position 0 is ignored because at
        // must be positive, and a line with no usable dash becomes all head with empty words.
        foreach (string dash in new[] { " — ", " – ", " -- ", " - ", "—", "–" })
        {
            int at = line.IndexOf(dash, StringComparison.Ordinal);
            if (at > 0)
                return (line.Substring(0, at).Trim(), line.Substring(at + dash.Length).Trim());
        }
        return (line.Trim(), "");
    }

    private List<LearnStep> ParseLearn(string script)
    {
        List<LearnTarget> targets = LearnTargets();
        var steps = new List<LearnStep>();
        // Carriage returns are dropped so CRLF scripts split the same way, and i + 1 gives each
        // step a 1-based line number.
        string[] lines = (script ?? "").Replace("\r", "").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            // Lines starting with # or // are comments and produce no step at all.
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith("//"))
                continue;
            try
            {
                // A throwing line still becomes a Say step carrying a Problem, so one unreadable
                // line never stops the rest; LearnTourDef later drops it.
                steps.Add(ParseLearnLine(i + 1, line, targets));
            }
            catch (Exception ex)
            {
                steps.Add(new LearnStep(i + 1, line, LearnVerb.Say, null, null, "", line, "",
                    "I couldn't read this line (" + ex.Message + ")", line, false, 0));
            }
        }
        return steps;
    }

    private LearnStep ParseLearnLine(int n, string raw, List<LearnTarget> targets)
    {
        string quoted = null;
        string line = raw;
        Match q = Regex.Match(raw, "[\"“]([^\"“”]*)[\"”]");
        if (q.Success)
        {
            quoted = q.Groups[1].Value.Trim();
            line = raw.Remove(q.Index, q.Length).Insert(q.Index, " \u0001 ");
        }
        var (head, words) = SplitLearnWords(line);
        words = words.Replace("\u0001", quoted ?? "").Trim();
        string shown = Regex.Replace(head.Replace("\u0001", " "), "\\s+", " ").Trim();
        string norm = NormPhrase(shown);

        LearnVerb verb = LearnVerb.Look;
        string rest = norm;
        string restShown = shown;
        bool search = false;
        bool matched = false;
        // Verb groups are checked in LearnVerbs order, and within a group the longest phrase goes
        // first so it beats a shorter phrase that prefixes it. A phrase must match the whole head
        // or be followed by a space; with no match, the verb stays Look and the whole head is the
        // target phrase.
        foreach (var (phrases, v) in LearnVerbs)
        {
            foreach (string p in phrases.OrderByDescending(x => x.Length))
            {
                if (norm == p || norm.StartsWith(p + " "))
                {
                    verb = v;
                    matched = true;
                    search = p.StartsWith("search");
                    rest = norm.Length > p.Length ? norm.Substring(p.Length + 1) : "";
                    restShown = shown.Length > p.Length ? shown.Substring(Math.Min(shown.Length, p.Length)).Trim() : "";
                    break;
                }
            }
            if (matched)
                break;
        }

        switch (verb)
        {
            case LearnVerb.Say:
            {
                // With text after "say", that text is the title and the dash words go under it.
                // With nothing after it, the dash words become the title: "say — Hello!" gives
                // title "Hello!" and no line under. A leading colon is trimmed, so "say: Hi" works
                // too.
                string title = (restShown.Length > 0 ? restShown : words).Trim().TrimStart(':').Trim();
                string under = restShown.Length > 0 ? words : "";
                if (title.Length == 0)
                    return new LearnStep(n, raw, verb, null, null, "", "", "",
                        "What should the bubble say? — say Hello! — and a line under it", "💬 Say …", false, 0);
                return new LearnStep(n, raw, verb, null, null, "", title, under, null,
                    "💬 Say “" + Trunc(title, 48) + "”", false, 0);
            }
            case LearnVerb.Wait:
            {
                // The first number after the verb sets the seconds, clamped to 0.5–15: "wait 20"
                // gives 15, and a bare "wait" gives 2.
                Match num = Regex.Match(rest, "(\\d+(\\.\\d+)?)");
                double secs = num.Success
                    ? Math.Clamp(double.Parse(num.Groups[1].Value, CultureInfo.InvariantCulture), 0.5, 15)
                    : 2;
                return new LearnStep(n, raw, verb, null, null, "", "", "", null, $"⏳ Wait {secs:0.#} s", false, secs);
            }
            case LearnVerb.Type:
            {
                string where = null;
                string text;
                // For a search verb, "search field", "search box" or "search bar" with no quote
                // means pointing at the field, not typing. Otherwise the quote, or failing that
                // the rest of the head, is the text to type.
                if (search)
                {
                    if (quoted == null)
                    {
                        LearnTarget field = MatchTarget(rest, targets);
                        if (field != null && field.Key == "search" && Regex.IsMatch(rest, "^(field|box|bar)$"))
                            return Looked(n, raw, targets.First(x => x.Key == "search"), words);
                    }
                    text = quoted ?? restShown.Trim();
                    where = "search";
                }
                else
                {
                    // Spaces are added around rest so an "into", "in" or "on" at either end still
                    // matches. In type "beach" into search, where becomes "search" and the quote
                    // supplies the text; with no where, the search field is used.
                    Match into = Regex.Match(" " + rest + " ", "\\s(into|in|on)\\s(.+)$");
                    if (into.Success)
                        where = into.Groups[2].Value.Trim();
                    text = quoted ?? (into.Success
                        ? restShown.Substring(0, Math.Max(0, Math.Min(restShown.Length, into.Index))).Trim()
                        : restShown.Trim());
                }
                LearnTarget box = where == null ? targets.First(x => x.Key == "search") : MatchTarget(where, targets);
                if (box == null)
                    return Bad(n, raw, verb, "I don't know where “" + where + "” is — try: search · load a chain · smart chains · first tile · 2nd rail · new chain · clear · back · working history");
                // Only targets that supply a Box can be typed into.
                if (box.Box == null)
                    return Bad(n, raw, verb, "I can only type into the search field or the chain finder, not " + box.Name);
                if (string.IsNullOrWhiteSpace(text))
                    return Bad(n, raw, verb, "What should I type? Put it in quotes — type \"beach\" into search");
                return new LearnStep(n, raw, verb, box, null, text, "Typing “" + Trunc(text, 30) + "”",
                    words.Length > 0 ? words : box.Blurb, null,
                    "⌨ Type “" + Trunc(text, 30) + "” into " + box.Name, false, 0);
            }
            case LearnVerb.Tick:
            case LearnVerb.Untick:
            {
                // With no target named, the first tile is used. A "gone:" key marks a target that
                // no longer exists, and a Tile of -99 is refused with the "only tiles" message.
                LearnTarget tile = ResolveTarget(rest, targets) ?? targets.First(x => x.Key == "tile0");
                if (tile.Key.StartsWith("gone:"))
                    return Bad(n, raw, verb, "There's no " + tile.Name + " any more — 🎯 pick another one");
                if (tile.Tile == -99)
                    return Bad(n, raw, verb, "Only tiles can be ticked — " + (verb == LearnVerb.Tick ? "tick" : "untick") + " the first tile");
                bool on = verb == LearnVerb.Tick;
                return new LearnStep(n, raw, verb, tile, null, "",
                    on ? "Tick " + tile.Name : "Untick " + tile.Name,
                    words.Length > 0 ? words : on ? "A tick selects it — and the Block Menu comes up along its foot." : "Untick it and the menu steps away.",
                    null, (on ? "☑ Tick" : "☐ Untick") + " " + tile.Name, false, 0);
            }
            case LearnVerb.Drag:
            {
                // The phrase splits at the first to/into/onto/on. The drop place defaults to "2nd
                // rail", an empty source defaults to the first tile, and the drop target must have
                // Drop set.
                Match to = Regex.Match(" " + rest + " ", "^(.*?)\\s(to|into|onto|on)\\s(.+)$");
                string fromWords = to.Success ? to.Groups[1].Value : rest;
                string toWords = to.Success ? to.Groups[3].Value : "2nd rail";
                LearnTarget from = ResolveTarget(fromWords, targets);
                if (from == null && fromWords.Trim().Length == 0)
                    from = targets.First(x => x.Key == "tile0");
                LearnTarget drop = MatchTarget(toWords, targets);
                if (from != null && from.Key.StartsWith("gone:"))
                    return Bad(n, raw, verb, "There's no " + from.Name + " any more — 🎯 pick another one");
                if (from == null || from.Tile == -99)
                    return Bad(n, raw, verb, "Drag a tile — drag the first tile to the 2nd rail");
                if (drop == null || !drop.Drop)
                    return Bad(n, raw, verb, "Tiles drop on the 2nd rail — drag the first tile to the 2nd rail");
                return new LearnStep(n, raw, verb, from, drop, "", "Drag " + from.Name + " to " + drop.Name,
                    words.Length > 0 ? words : "Grab it and drop it — it's linked, not copied, so it stays where it was too.",
                    null, "✋ Drag " + from.Name + " to " + drop.Name, false, 0);
            }
            default:
            {
                // The default branch covers Look and Click. Resolution order is BlockTarget, then
                // ChainTarget when the phrase literally starts with "chain" (failing with its own
                // message), then MatchTarget on rest, then on the whole phrase if a verb matched,
                // then a chain guess, then the quoted label.
                bool namesChain = Regex.IsMatch(rest, "^(the\\s+)?chain\\s+\\S");
                LearnTarget target = BlockTarget(rest);
                if (target == null && namesChain)
                {
                    target = ChainTarget(rest);
                    if (target == null)
                        return Bad(n, raw, verb, "There's no chain called “" + Trunc(Regex.Replace(restShown, "^(?i)(the\\s+)?chain\\s+", ""), 30) + "” — check its name in ⛓ Load a chain");
                }
                if (target == null)
                    target = MatchTarget(rest, targets)
                          ?? (matched ? MatchTarget(norm, targets) : null)
                          ?? ChainTarget(rest.Length > 0 ? rest : norm);
                if (target == null && !string.IsNullOrWhiteSpace(quoted))
                    target = LabelTarget(quoted);
                if (target != null && target.Key.StartsWith("gone:"))
                    return Bad(n, raw, verb, "There's no " + target.Name + " any more — 🎯 pick another one");
                if (target == null)
                    return Bad(n, raw, verb, rest.Length == 0
                        ? "Point at what? — try: search · load a chain · smart chains · first tile · 2nd rail · new chain · clear · back · working history"
                        : "I don't know “" + Trunc(restShown.Length > 0 ? restShown : shown, 30) + "” yet — try: search · load a chain · smart chains · first tile · 2nd rail · new chain · clear · back · working history");
                // Chain targets are always clicked, even when the line said to point at them.
                if (target.Key.StartsWith("chain:"))
                    verb = LearnVerb.Click;
                if (verb == LearnVerb.Look)
                    return Looked(n, raw, target, words);
                // A target with no action that is not a tile cannot be clicked, so the step is
                // downgraded to Look and its label gives the reason.
                if (target.Do == null && target.Tile == -99)
                {
                    string why = target.LookOnly ?? "it's there to look at";
                    return new LearnStep(n, raw, LearnVerb.Look, target, null, "", target.Name,
                        words.Length > 0 ? words : target.Blurb, null,
                        $"👀 Point at {target.Name} — shown, not clicked ({why})", true, 0);
                }
                // Chains read "Open", tiles note they show big, and Real targets warn that the
                // click's effects may outlast the tour; Real is also passed on in the step.
                string label = target.Key.StartsWith("chain:") ? "📂 Open " + target.Name
                    : target.Tile != -99 ? "👆 Click " + target.Name + " (it shows big)"
                    : target.Real ? "👆 Click " + target.Name + " — a real click (some of what it does may stay after the tour)"
                    : "👆 Click " + target.Name;
                return new LearnStep(n, raw, LearnVerb.Click, target, null, "", target.Name,
                    words.Length > 0 ? words : target.Blurb, null, label, target.Real, 0);
            }
        }
    }

    /// <summary>
    /// Builds a pointing step, falling back to the target's Blurb when the line has no dash words.
    /// </summary>
    private static LearnStep Looked(int n, string raw, LearnTarget t, string words)
        => new LearnStep(n, raw, LearnVerb.Look, t, null, "", t.Name, words.Length > 0 ? words : t.Blurb, null,
            "👀 Point at " + t.Name, false, 0);

    /// <summary>
    /// A problem step keeps the raw line as its label, so the editor can show the line next to its
    /// message.
    /// </summary>
    private static LearnStep Bad(int n, string raw, LearnVerb verb, string problem)
        => new LearnStep(n, raw, verb, null, null, "", "", "", problem, raw, false, 0);

    private TourDef LearnTourDef(string name, string script, long blockId = 0)
    {
        // Steps with a Problem are dropped here, so a script with errors still runs its good
        // lines. Waits are excluded from the move count. Three moves give 3 and 15 for the two
        // counts passed on, and zero moves still give 1 and 10.
        List<LearnStep> steps = ParseLearn(script).Where(s => s.Problem == null).ToList();
        int moves = steps.Count(s => s.Verb != LearnVerb.Wait);
        var (ink, paper) = LearnColors(blockId);
        return new TourDef(
            blockId > 0 ? "learn:" + blockId : "learn:draft",
            string.IsNullOrWhiteSpace(name) ? "Your tour" : name.Trim(),
            LearnBlurb(script),
            "\uE70F",
            ink,
            paper,
            Math.Max(1, moves),
            Math.Max(10, moves * 5),
            t => RunLearn(t, steps));
    }

    // The first "say" line's words make the blurb.
    private static string LearnBlurb(string script)
    {
        // Only lines beginning with "say " are considered, and dash words win over the head: "say
        // Hello — welcome" gives "welcome". A say line with no text is skipped in favour of the
        // next.
        foreach (string raw in (script ?? "").Replace("\r", "").Split('\n'))
        {
            string line = raw.Trim();
            if (!line.StartsWith("say ", StringComparison.OrdinalIgnoreCase))
                continue;
            var (head, words) = SplitLearnWords(line.Substring(4));
            string blurb = words.Length > 0 ? words : head;
            if (blurb.Length > 0)
                return blurb;
        }
        return "a tour you wrote";
    }

    private static (string, string) LearnColors(long id)
        => LearnPalette[(int)(Math.Abs(id) % LearnPalette.Length)];

    private async Task RunLearn(TourCtx t, List<LearnStep> steps)
    {
        foreach (LearnStep s in steps)
        {
            // Cancellation is checked before every step, so stopping takes effect between steps,
            // not in the middle of one.
            t.Ct.ThrowIfCancellationRequested();
            LearnTarget target = s.Target;
            // Block targets are brought on screen before any verb acts on them.
            if (target != null && target.Key.StartsWith("block:"))
                await EnsureBlockShown(t, target);

            switch (s.Verb)
            {
                case LearnVerb.Say:
                    await t.Say(s.Title, s.Words, null);
                    break;
                case LearnVerb.Wait:
                    await t.Wait((int)(s.Secs * 1000));
                    break;
                case LearnVerb.Look:
                    // The block menu target is shown with 0.9 instead of 0.5 for the second
                    // fraction.
                    await t.Show(target?.Find(), s.Title, s.Words, 0.5, target?.Key == "blockmenu" ? 0.9 : 0.5, null);
                    break;
                case LearnVerb.Click:
                    if (target == null)
                        break;
                    if (target.Tile != -99)
                    {
                        FrameworkElement tile = target.Find();
                        // A tile click opens the tile big and then hides the hover, holding 2600
                        // instead of the 1100 used for other clicks.
                        await t.Click(tile, s.Title, s.Words, () => ShowTileBig(tile), 0.5, 0.5, 2600);
                        HideHover();
                    }
                    else
                    {
                        // Other clicks run the target's Do, if any, then pause 250 before the next
                        // step.
                        await t.Click(target.Find(), s.Title, s.Words, () => target.Do?.Invoke(t), 0.5, 0.5, 1100);
                        await t.Wait(250);
                    }
                    break;
                case LearnVerb.Type:
                {
                    TextBox box = target?.Box?.Invoke();
                    if (box != null)
                    {
                        await t.Type(box, s.Text, s.Title, s.Words);
                        // After typing into RecallBox, the tour waits up to 4000 for the search to
                        // settle and then pauses 1200 more.
                        if (box == RecallBox)
                            await t.Until(() => SearchSettled(t), 4000);
                        await t.Wait(1200);
                    }
                    break;
                }
                case LearnVerb.Tick:
                case LearnVerb.Untick:
                {
                    FrameworkElement tile = target?.Find();
                    BlockVM bv = tile?.Tag as BlockVM;
                    // If the tile's Tag holds no BlockVM, the bubble says so instead of failing
                    // the tour.
                    if (bv == null)
                    {
                        await t.Say(s.Title, "(There's no tile there to tick right now.)", null);
                    }
                    else
                    {
                        // The previous selection is registered for undo before the click changes
                        // it, so the tour can put it back.
                        bool was = bv.IsSelected;
                        bool on = s.Verb == LearnVerb.Tick;
                        t.OnUndo("tick", () => bv.IsSelected = was);
                        await t.Click(TourFind<CheckBox>(tile, null) ?? tile, s.Title, s.Words, () => bv.IsSelected = on, 0.5, 0.5, 800);
                    }
                    break;
                }
                case LearnVerb.Drag:
                {
                    FrameworkElement from = target?.Find();
                    FrameworkElement to = s.To?.Find();
                    BlockVM bv = from?.Tag as BlockVM;
                    // If the source tile or drop place is missing, a bubble explains it; otherwise
                    // the drag ends in LearnDropTile.
                    if (bv == null || to == null)
                        await t.Say(s.Title, "(There's no tile there to drag right now.)", null);
                    else
                        await t.Drag(from, to, s.Title, s.Words, () => LearnDropTile(t, bv), 0.25, 0.55);
                    break;
                }
            }
        }
    }

    private void RunLearnBlock(Block b)
    {
        // The block is reread from the store to pick up its latest text, falling back to the
        // passed block. Its title names the tour and its OcrText is the script.
        Block block = _store.GetBlock(b.Id) ?? b;
        StartTour(LearnTourDef(block.Title, block.OcrText, block.Id));
    }

    // The written tours live as blocks in the help chain.
    private List<Block> LearnBlocks()
    {
        // With no help chain id above zero, an empty list is returned; otherwise only blocks whose
        // Proc equals LearnProc count as written tours.
        long helpId = HelpChainId();
        if (helpId > 0)
            return _store.GetBlocks(helpId).Where(b => b.Proc == LearnProc).ToList();
        return new List<Block>();
    }
}
