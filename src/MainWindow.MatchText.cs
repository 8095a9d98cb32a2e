using System.Text.RegularExpressions;

namespace Recall;

public partial class MainWindow
{
    /// <summary>
    /// A block's (or a title's) words for the search: JudgeText's word and phrase matching (same
    /// tokens, plural either way), plus prefix matching for a word that is still being typed.
    /// </summary>
    private sealed class MatchText
    {
        private readonly JudgeText _judge;
        private readonly string[] _tokens;

        public MatchText(string? text)
        {
            text ??= "";
            _judge = new JudgeText(text);
            _tokens = Regex.Split(text.ToLowerInvariant(), "[^\\p{L}\\p{Nd}]+").Where(t => t.Length > 0).ToArray();
        }

        /// <summary>The word is in the text; with <paramref name="prefix"/> a token starting with it counts too.</summary>
        public bool Has(string w, bool prefix = false)
        {
            if (_judge.Has(w)) return true;
            if (!prefix || w.Length == 0) return false;
            w = w.ToLowerInvariant();
            return _tokens.Any(t => t.StartsWith(w, StringComparison.Ordinal));
        }

        public bool HasPhrase(string phrase) => _judge.HasPhrase(phrase);
    }
}
