using System;
using System.Collections.Generic;
using System.Linq;

namespace Recall;

internal static class ChainNominator
{
 // Words that ask for something without naming it; a query drops them.
 internal static readonly HashSet<string> FillerWords = new(StringComparer.OrdinalIgnoreCase)
 {"show","find","get","give","locate","bring","open","play","search","see","look","want",
  "by","for","all","stuff","things","thing","other","every","each","any","some",
  "count","counts","many","much","number","amount","anything","something","everything",
  "please","tell"};

 internal sealed record Token(string Text, Role Role);
 internal enum Role { Filler, Kind, Number, Subject }

 // Words of a chain title, cached by title.
 static readonly System.Collections.Concurrent.ConcurrentDictionary<string, NameInfo> _nameWords = new();
 sealed record NameInfo(string[] W, HashSet<string> Set, HashSet<string> Forms);

 // Media kind words and the family they belong to: music, video, pictures
 // or documents.
 static readonly Dictionary<string, string> KindFamily = new(StringComparer.OrdinalIgnoreCase)
 {["music"]="m",["song"]="m",["songs"]="m",["hits"]="m",["hit"]="m",
  ["track"]="m",["tracks"]="m",["album"]="m",["albums"]="m",["audio"]="m",
  ["playlist"]="m",["playlists"]="m",["mix"]="m",["mixes"]="m",["mixed"]="m",
  ["soundtrack"]="m",["soundtracks"]="m",["tunes"]="m",
  ["movie"]="v",["movies"]="v",["film"]="v",["films"]="v",["video"]="v",
  ["videos"]="v",["clip"]="v",["clips"]="v",
  ["photo"]="p",["photos"]="p",["picture"]="p",["pictures"]="p",["image"]="p",
  ["images"]="p",["pic"]="p",["pics"]="p",
  ["document"]="d",["documents"]="d",["doc"]="d",["docs"]="d",["file"]="d",
  ["files"]="d",["spreadsheet"]="d",["spreadsheets"]="d"};

 // Lowercase words of letters and digits; apostrophes are removed first.
 internal static string[] Words(string s) =>
     System.Text.RegularExpressions.Regex.Split((s ?? "").ToLowerInvariant()
         .Replace("'", "").Replace("’", ""), @"[^\p{L}\p{Nd}]+")
     .Where(t => t.Length > 0).ToArray();

 static NameInfo NameWords(string title)
 {
  if (_nameWords.TryGetValue(title, out var n)) return n;
  // The title cache is emptied once it passes 5000 entries, so it never grows without bound. Later
  // calls rebuild the entries they need.
  if (_nameWords.Count > 5000) _nameWords.Clear();
  var words = Words(title);
  var set = words.ToHashSet(StringComparer.Ordinal);
  var forms = new HashSet<string>(StringComparer.Ordinal);
  foreach (var u in words) foreach (var f in Store.WordForms(u)) forms.Add(f);
  return _nameWords[title] = new NameInfo(words, set, forms);
 }

 enum Hit { None, Prefix, Typo, Whole }

 // Is the word one of the media kind words?
 internal static bool IsMediaKindWord(string w) => KindFamily.ContainsKey(w);

 // Is a token the whole of a word in the name? Either the token is a form
 // of a name word, or one of the token's forms is a name word.
 static bool WholeIn(string tok, string[] tokForms, NameInfo nm)
 {
  if (nm.Forms.Contains(tok)) return true;
  return tokForms.Any(nm.Set.Contains);
 }

 /// <summary>
 /// The token must be exactly a followed by b. For example, "jazzclub" equals "jazz" + "club"
 /// because 4 + 4 = 8 and both parts line up.
 /// </summary>
 static bool ConcatEquals(string tok, string a, string b) =>
     a.Length + b.Length == tok.Length
     && tok.StartsWith(a, StringComparison.Ordinal)
     && string.CompareOrdinal(tok, a.Length, b, 0, b.Length) == 0;

 internal static List<Token> Parse(string query)
 {
  var tokens = new List<Token>();
  // Repeated words in the query count once.
  foreach (var w in Words(query).Distinct())
  {
   // The checks run in order. Grammar and filler words win even if they are digits or kind words,
   // and digits become numbers before any kind lookup.
   Role r = MainWindow.GrammarWords.Contains(w) || FillerWords.Contains(w) ? Role.Filler
       : w.All(char.IsDigit) ? Role.Number
       : Store.IsChainKindWord(w) ? Role.Kind : Role.Subject;
   tokens.Add(new Token(w, r));
  }
  return tokens;
 }

 static bool SameWord(string q, string t) => q == t || Store.WordForms(q).Contains(t) || Store.WordForms(t).Contains(q);

 static Hit Match(string tok, string[] tokForms, bool tokDigits, NameInfo nm, bool allowPrefix)
 {
  if (WholeIn(tok, tokForms, nm)) return Hit.Whole;
  // The token may be two or three consecutive words of the name written
  // as one word.
  var nw = nm.W;
  var best = Hit.None;
  for (int i = 0; i < nw.Length; i++)
  {
   var w = nw[i];
   // A first-letter check cheaply rejects most names before any join is built. A joined form of
   // two or three name words counts as a whole hit at once.
   if (tok.Length >= 3 && i + 1 < nw.Length && tok[0] == w[0]
       && (ConcatEquals(tok, w, nw[i + 1])
           || (i + 2 < nw.Length && tok == w + nw[i + 1] + nw[i + 2])))
    return Hit.Whole;
   // A typo: same first letter, and both the length gap and the edit
   // distance within one (two for long tokens). Never for numbers.
   if (best < Hit.Typo && tok.Length >= 5 && w.Length >= 4 && w[0] == tok[0] && !tokDigits)
   { int tol = tok.Length >= 8 ? 2 : 1;
     // The length gap is checked first so the edit count only runs on near lengths. Tokens of 8 or
     // more letters allow two edits, and shorter ones allow one.
     if (Math.Abs(w.Length - tok.Length) <= tol && MainWindow.Edits(tok, w, tol) <= tol) best = Hit.Typo; }
   // A prefix of a longer word, for a word that is still being typed.
   if (best < Hit.Prefix && allowPrefix && tok.Length >= 3 && w.Length > tok.Length
       && w.StartsWith(tok, StringComparison.Ordinal))
    best = Hit.Prefix;
  }
  return best;
 }

 internal static List<Chain> Nominate(Store store, string query, Func<IReadOnlyDictionary<long, int>> owning = null)
 {
  var cw = Parse(query);
  var chains = store.GetTopicChains();
  var names = chains.Select(c => NameWords(c.Title)).ToArray();
  var nameW = names.Select(i => i.W).ToArray();
  var onMedia = chains.Select(c => c.Title.TrimStart().StartsWith("🎵", StringComparison.Ordinal)).ToArray();
  int n = chains.Count;

  // A kind word right before or after a subject word, where the two stand
  // side by side in some chain name, is part of that name and not a kind
  // asked for. Media kinds never attach.
  var toks = cw.Where(t => t.Role != Role.Filler).ToList();
  for (int ti = 0; ti < toks.Count; ti++)
  {
   var t = toks[ti];
   if (t.Role != Role.Kind || KindFamily.ContainsKey(t.Text)) continue;
   // A neighbour attaches only if it is a subject and the pair stands in that order in some name,
   // compared through word forms.
   bool attach(Token nb, bool before) => nb is { Role: Role.Subject }
                             && nameW.Any(nm => { for (int a = 0; a + 1 < nm.Length; a++)
                                                   if (before ? SameWord(nb.Text, nm[a]) && SameWord(t.Text, nm[a + 1])
                                                              : SameWord(t.Text, nm[a]) && SameWord(nb.Text, nm[a + 1])) return true; return false; });
   if (attach(ti > 0 ? toks[ti - 1] : null, true) || attach(ti + 1 < toks.Count ? toks[ti + 1] : null, false))
    toks[ti] = t with { Role = Role.Subject };
  }

  var subj = toks.Where(t => t.Role is Role.Subject or Role.Number).ToList();
  var kinds = toks.Where(t => t.Role == Role.Kind).Select(t => t.Text).ToList();
  if (subj.Count == 0)
  {
   // "music" alone must still find the chain
   subj = toks.Where(t => t.Role == Role.Kind).ToList();
   kinds.Clear();
  }
  // A short trailing word of a longer query may still be in the middle of
  // being typed.
  string typing = toks.Count > 1 && toks[^1].Text.Length < 3 && !toks[^1].Text.All(char.IsDigit) ? toks[^1].Text : "";
  // One-letter subjects are dropped. They would match too widely.
  subj = subj.Where(t => t.Text.Length >= 2).ToList();
  if (subj.Count == 0) return new List<Chain>();
  int M = subj.Count;
  var tokForms = subj.Select(t => Store.WordForms(t.Text).ToArray()).ToArray();
  var tokDigits = subj.Select(t => t.Text.All(char.IsDigit)).ToArray();
  // Tokens that are a whole word of some chain name.
  var nameShape = new bool[M];
  int ki = 0;
  while (ki < M)
   { nameShape[ki] = names.Any(nm => WholeIn(subj[ki].Text, tokForms[ki], nm)); ki++; }

  var hits = new Hit[n, M];
  var cdf = new int[M];
  var soundCdf = new int[M];
  for (int c = 0; c < n; c++)
    for (int k = 0; k < M; k++)
    {
      // Prefix matches are allowed only for the last subject, and only when it is not already a
      // whole word of some name.
      bool lastWordMayBePrefix = k == M - 1 && !nameShape[k] && subj[k].Role == Role.Subject;
      var h = Match(subj[k].Text, tokForms[k], tokDigits[k], names[c], lastWordMayBePrefix);
      // A single token that is a whole word somewhere does not also count as a typo.
      if (h == Hit.Typo && M == 1 && nameShape[k]) h = Hit.None;
      hits[c, k] = h;
      if (h != Hit.None) cdf[k]++;
      // A prefix or a whole word is a sound match; a typo is not.
      if (h == Hit.Prefix || h == Hit.Whole) soundCdf[k]++;
    }

  // Tokens no chain matches at all are left out of every bar.
  var matchable = Enumerable.Range(0, M).Where(k => cdf[k] > 0).ToList();
  if (matchable.Count == 0) return new List<Chain>();
  // Tokens with a prefix or whole hit somewhere are required of every chain. If none has one,
  // every matchable token is required instead.
  var required = matchable.Where(k => soundCdf[k] > 0).ToList();
  if (required.Count == 0) required = matchable;
  // A finished subject word that soundly matches no chain limits the answer to a few.
  bool unsounded = Enumerable.Range(0, M)
      .Any(k => soundCdf[k] == 0 && (subj[k].Role is Role.Number or Role.Subject) && subj[k].Text != typing);
  // When only numbers are required, only chains the caller owns count.
  bool numbersOnly = required.All(k => subj[k].Role == Role.Number) && subj.Any(t => t.Role == Role.Subject);

  IReadOnlyDictionary<long, int> own = null;
  // The owning callback runs at most once, and only when needed. A missing or null result becomes
  // an empty map.
  IReadOnlyDictionary<long, int> Own() => own ??= owning?.Invoke() ?? new Dictionary<long, int>();

  var wantFam = kinds.Select(k => KindFamily.GetValueOrDefault(k)).Where(f => f != null).ToHashSet();

  // A chain whose name belongs to another media family than the one asked for.
  bool OtherFamily(int c)
  {
   if (wantFam.Count == 0) return false;
   var fams = nameW[c].Select(u => KindFamily.GetValueOrDefault(u)).Where(f => f != null).ToHashSet();
   // A title starting with the note sign counts as music even without a music word.
   if (onMedia[c]) fams.Add("m");
   // A name with no kind word at all is never excluded by the asked-for family.
   return fams.Count > 0 && !fams.Overlaps(wantFam);
  }

  // The first word of a name that is not grammar.
  string FirstWord(int idx)
  {
   var nm = nameW[idx];
   int i = 0;
   while (i < nm.Length && MainWindow.GrammarWords.Contains(nm[i])) i++;
   return i < nm.Length ? nm[i] : null;
  }

  bool LeadsWithRequired(int idx)
  {
   var first = FirstWord(idx);
   return first != null && required.Any(k => SameWord(subj[k].Text, first));
  }

  // Candidates: chain, index, count of whole-word hits, weight of the hits.
  var cands = new List<(Chain, int, int, double)>();
  for (int c = 0; c < n; c++)
  {
   int whole = matchable.Count(k => hits[c, k] == Hit.Whole);
   if (matchable.All(k => hits[c, k] == Hit.None)) continue;
   // With several tokens, fuzzy hits alone are not enough. At least one must be a whole word.
   if (M > 1 && whole == 0) continue;
   if (OtherFamily(c)) continue;
   // Each matched token adds log(1 + n/(1 + cdf)), so rare tokens weigh more. With 9 chains, a
   // token matched by 2 adds log(4) ≈ 1.39, and one matched by 8 adds log(2) ≈ 0.69.
   double score = matchable.Where(k => hits[c, k] != Hit.None).Sum(k => Math.Log(1d + n / (1d + cdf[k])));
   cands.Add((chains[c], c, whole, score));
  }

  // These candidates satisfy every required token.
  var every = cands.Where(x => required.All(k => hits[x.Item2, k] != Hit.None)).ToList();
  if (numbersOnly)
   every = every.Where(x => Own().ContainsKey(x.Item1.Id)).ToList();
  var picked = every;
  // If a finished subject word matched nothing soundly, at most 3 chains are returned.
  int r = unsounded ? 3 : int.MaxValue;

  // Too few: add owned chains with a whole-word hit on a required token.
  if (picked.Count < 3 && owning != null)
  {
   var inPicked = picked.Select(x => x.Item2).ToHashSet();
   var ev = Own();
   var extra = cands.Where(x => !inPicked.Contains(x.Item2) && x.Item3 > 0 && ev.ContainsKey(x.Item1.Id)
                                && required.Any(k => hits[x.Item2, k] == Hit.Whole))
       .OrderByDescending(x => LeadsWithRequired(x.Item2))
       .ThenByDescending(x => ev[x.Item1.Id])
       .ThenByDescending(x => x.Item4)
       .ThenBy(x => x.Item2)
       .Take(3 - picked.Count).ToList();
   if (extra.Count > 0) picked = picked.Concat(extra).ToList();
  }

  // Two picks that share a leading word the query asked for: add a sibling
  // with the same leading word.
  int got = picked.Count;
  // This applies only when exactly two are picked and all fully matching chains share the same
  // first non-grammar word, which the query names.
  if (got >= 2 && got < 3 && every.Count >= 2)
  {
   var fam = FirstWord(every[0].Item2);
   if (fam != null && every.All(x => FirstWord(x.Item2) == fam) && required.Any(k => SameWord(subj[k].Text, fam)))
   {
    var inPicked = picked.Select(x => x.Item2).ToHashSet();
    var ev = owning == null ? new Dictionary<long, int>() : Own();
    var siblings = cands.Where(x => !inPicked.Contains(x.Item2) && FirstWord(x.Item2) == fam)
        .OrderByDescending(x => ev.GetValueOrDefault(x.Item1.Id))
        .ThenBy(x => x.Item2)
        .Take(3 - picked.Count).ToList();
    if (siblings.Count > 0) picked = picked.Concat(siblings).ToList();
   }
  }

  if (picked.Count == 0) return new List<Chain>();
  var everySet = every.Select(x => x.Item2).ToHashSet();
  var qWords = toks.Select(t => t.Text).ToArray();
  // Full matches rank above any extras or siblings. Ties fall through exact title, same word set,
  // the half-typed word, whole hits, kind words, then shorter names. The chain index keeps the
  // order stable.
  var s = picked.OrderByDescending(x => everySet.Contains(x.Item2))
      .ThenByDescending(x => Store.IsExactChainName(x.Item1.Title, query))
      // A name made of exactly the query's words.
      .ThenByDescending(x => nameW[x.Item2].Length == qWords.Length
          && qWords.All(w => nameW[x.Item2].Any(u => SameWord(w, u))))
      .ThenByDescending(x => typing.Length > 0 && nameW[x.Item2].Any(u => u.StartsWith(typing, StringComparison.Ordinal)))
      .ThenByDescending(x => x.Item3)
      // The user's kind words found in the name, counted.
      .ThenByDescending(x => kinds.Count(kw => nameW[x.Item2].Any(u => SameWord(kw, u))))
      // Shorter names first.
      .ThenBy(x => nameW[x.Item2].Length)
      .ThenBy(x => x.Item2)
      .Select(x => x.Item1);
  // The cap applies after ranking, so only the best 3 survive.
  return (r < int.MaxValue ? s.Take(r) : s).ToList();
 }

 internal static string Explain(string query)
  => string.Join(" · ", Parse(query).Select(t => t.Text + "=" + t.Role.ToString().ToLowerInvariant()));
}
