/*
 * Declares private nested types that other parts of the partial MainWindow class use. There are
 * immutable records for phone chat messages, title rows, stage stops and tours, and mutable
 * holders for a scout run and its rows, a slide timing run and a stage draft. Two types carry
 * logic of their own: a word matcher that tolerates simple English plurals, and an easing wrapper
 * that rounds in-between positions to fixed steps. Within this file the only links between them
 * are that SnapEase wraps another easing function and that JudgeText reuses one word comparison
 * for both single words and phrases.
 */
using System;
using System.Collections.Generic;
using Microsoft.Web.WebView2.Core;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Reflection.Metadata;
using System.Windows.Automation;
using System.Windows.Documents;
using System.Windows.Documents.DocumentStructures;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;
using ForegroundListBox = System.Windows.Controls.ListBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using BrushConverter = System.Windows.Media.BrushConverter;
using ForegroundColor = System.Windows.Media.Color;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using TextBlock = System.Windows.Controls.TextBlock;

namespace Recall;

public partial class MainWindow
{
    private sealed record PhoneChatMsg(string App, string Thread, string Sender, string Dir, string Text, string Time,
        long Seen, string Hash);

    private sealed class ScoutRun
    {
        public long ChainId;
        public bool Done;
        public int Review;
        public int Skipped;
        public Border Card;
        public TextBlock Step;
        public TextBlock Sub;
        public StackPanel Rows;
        public Border StopBtn;
        public Border ShowBtn;
        public Border WatchBtn;
        public ScoutBrowser Web;
        public bool WatchOnce;
        public int Pictures;
        public int GooglePictures;
        /// <summary>
        /// Each run gets its own token source at construction, and the field cannot be replaced
        /// later.
        /// </summary>
        public readonly CancellationTokenSource Cts = new CancellationTokenSource();
        public List<Block> Concept = new List<Block>();
        public string Name = "";
        public readonly List<(long, double)> Kept = new List<(long, double)>();
        public string SiteLine = "";
    }

    private sealed class ScoutChainGone : Exception
    {
    }

    private sealed class ScoutRowUi
    {
        public Border Root;
        public Border Coin;
        public Border Thumb;
        public TextBlock Glyph;
        public TextBlock Title;
        public TextBlock Sub;
        public StackPanel Actions;
        public long BlockId;
        public double Conf;
        public string Url = "";
    }

    private sealed class JudgeText
    {
        private readonly string[] _tokens;
        private readonly HashSet<string> _set;

        /// <summary>
        /// Lowercases with the invariant culture and splits on runs of anything other than letters
        /// or decimal digits, dropping empty pieces left by leading or trailing separators. For
        /// example, "Red-Apples, 2x!" yields the tokens red, apples and 2x.
        /// </summary>
        public JudgeText(string text)
        {
            _tokens = Regex.Split(text.ToLowerInvariant(), "[^\\p{L}\\p{Nd}]+")
                .Where(t => t.Length > 0)
                .ToArray();
            _set = _tokens.ToHashSet();
        }

        public bool Has(string w)
        {
            w = w.ToLowerInvariant();
            // An exact hit is found through the set; only a miss falls through to the linear scan
            // for plural variants, so Has("apple") is true for the token "apples".
            if (_set.Contains(w)) return true;
            return _tokens.Any(t => Same(t, w));
        }

        public bool HasPhrase(string phrase)
        {
            // The phrase is split on spaces only, so a word that keeps punctuation cannot equal
            // any token, because tokens never contain punctuation.
            var words = phrase.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return false;
            // The bound keeps the whole phrase window inside the token array; a phrase longer than
            // the text never enters the loop. For example, with the tokens [the, red, berries] and
            // the phrase "red berry", the match succeeds at i = 1.
            for (int i = 0; i + words.Length <= _tokens.Length; i++)
            {
                int k = 0;
                while (k < words.Length && Same(_tokens[i + k], words[k])) k++;
                if (k == words.Length) return true;
            }
            return false;
        }

        /// <summary>
        /// The comparison is made symmetric by trying Plural both ways, because Plural only tests
        /// whether its first argument is a plural of its second.
        /// </summary>
        private static bool Same(string a, string b) => a == b || Plural(a, b) || Plural(b, a);

        private static bool Plural(string p, string s)
        {
            // Without this guard, the one-letter token "s" would count as the plural of an empty
            // word under the next rule.
            if (s.Length == 0) return false;
            if (p.Length == s.Length + 1 && p.EndsWith('s') && p.StartsWith(s, StringComparison.Ordinal)) return true;
            // Covers forms such as "boxes" for "box", checking that the length is exactly two more
            // and that the plural starts with the singular.
            if (p.Length == s.Length + 2 && p.EndsWith("es", StringComparison.Ordinal) && p.StartsWith(s, StringComparison.Ordinal)) return true;
            // Covers forms such as "berries" for "berry": both lengths are 7 and 5, and the first
            // four letters "berr" match. The check s.Length >= 2 keeps s.Length - 1 meaningful.
            return s.Length >= 2 && s.EndsWith('y') && p.Length == s.Length + 2 && p.EndsWith("ies", StringComparison.Ordinal)
                && string.CompareOrdinal(p, 0, s, 0, s.Length - 1) == 0;
        }
    }

    private sealed class SlideRun
    {
        public int Gc0;
        public int Gc1;
        public int Gc2;
        public double FromX;
        public double PlannedMs;
        public string Waited;
        public SlideGlide Glide;
        public Task<Dictionary<int, double>> Cpu0;
        public EventHandler Tick;
        public DispatcherHookEventHandler Started;
        public DispatcherHookEventHandler Completed;
        public DispatcherHookEventHandler Aborted;
        public string Kind = "";
        public readonly Stopwatch Sw = Stopwatch.StartNew();
        public readonly List<double> T = new List<double>(160);
        public readonly List<double> X = new List<double>(160);
        public readonly Dictionary<string, (int, double, double, double)> Ops = new Dictionary<string, (int, double, double, double)>();
        public readonly Dictionary<DispatcherOperation, long> Starts = new Dictionary<DispatcherOperation, long>();
        public double Scale = 1.0;
        public double SinceAskMs = -1.0;
        public double ShotMs = -1.0;
    }

    private sealed class SnapEase : IEasingFunction
    {
        private readonly IEasingFunction _inner;
        private readonly bool _snap;
        private readonly double _from;
        private readonly double _to;
        private readonly double _scale;

        /// <summary>
        /// With this constructor _snap stays false, so Ease passes the inner result straight
        /// through.
        /// </summary>
        public SnapEase(IEasingFunction inner)
        {
            _inner = inner;
        }

        public SnapEase(IEasingFunction inner, double from, double to, double scale)
        {
            _inner = inner;
            // Snapping applies only when the distance is at least 1. This also keeps the division
            // in Ease away from zero.
            _snap = Math.Abs(to - from) >= 1.0;
            _from = from;
            _to = to;
            // A scale of zero or less falls back to 1, which rounds to whole units.
            _scale = scale > 0 ? scale : 1.0;
        }

        public double Ease(double t)
        {
            double eased = _inner.Ease(t);
            // The endpoints are returned unrounded, so the animation still starts and ends exactly
            // at from and to.
            if (!_snap || t <= 0 || t >= 1) return eased;
            double x = _from + eased * (_to - _from);
            // The value is mapped to a position, rounded to a step of 1/scale, and mapped back to
            // progress. For example, from 0 to 10 with scale 1 and eased 0.37 gives 3.7, which
            // rounds to 4 and returns 0.4. Math.Round rounds midpoints to even.
            return (Math.Round(x * _scale) / _scale - _from) / (_to - _from);
        }
    }

    private sealed class StageDraft
    {
        public long Chain;
        public long Base;
        public bool Dirty;
        public string BaseName = "";
        public readonly List<string> Joined = new List<string>();
        public List<long> BaseOrder = new List<long>();
        public readonly List<(long, int, bool)> Hidden = new List<(long, int, bool)>();
        public readonly HashSet<long> HiddenIds = new HashSet<long>();
        public readonly HashSet<long> Portals = new HashSet<long>();
        public readonly List<long> Front = new List<long>();
    }

    private readonly record struct StageStop(long ChainId, long PlaylistId, long FocusId)
    {
        /// <summary>
        /// A stop counts as a playlist stop only when PlaylistId is positive.
        /// </summary>
        public bool IsPlaylist => PlaylistId > 0;

        /// <summary>
        /// FocusId is ignored, so two stops on the same chain and playlist match even when they
        /// focus on different items.
        /// </summary>
        public bool SameTarget(StageStop o) => ChainId == o.ChainId && PlaylistId == o.PlaylistId;
    }

    private sealed record TitleRow(string Label, string Sub, Action Go, Action Remove = null, bool Header = false,
        bool Hint = false, bool Strong = false);

    private sealed partial record TourDef(string Key, string Title, string Blurb, string Glyph, string C1, string C2,
        int Steps, int Seconds, Func<TourCtx, Task> Run);
}
