/*
 * Private nested types that hold state for the main window: targets and steps for a guided
 * walkthrough, chain suggestions, library deletion and sweep bookkeeping, and a preview history.
 * Most are plain data holders. PreviewHist is the one with logic: it turns a list of block ids
 * into a view of a chain that has not been created, leaving out trashed or missing blocks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Recall;

public partial class MainWindow : Window
{
    private sealed partial class LanePair
    {
        public string Sig = "";
    }

    private sealed record PickHit(FrameworkElement El, LearnTarget Target, string Phrase, string Label, string Kind, bool Song = false);

    private sealed class LearnTarget
    {
        public Action<TourCtx>? Do;
        public string? LookOnly;
        public Func<TextBox>? Box;
        public bool Drop;
        public bool Real;
        public string Key = "";
        public string Name = "";
        public string Blurb = "";
        public string[] Aliases = Array.Empty<string>();
        /// <summary>
        /// Defaults to a lambda returning null, so callers can invoke Find without a null check and
        /// simply get no element when none was configured.
        /// </summary>
        public Func<FrameworkElement?> Find = () => null;
        public int Tile = -99;
    }

    private sealed record LearnStep(int Line, string Raw, LearnVerb Verb, LearnTarget Target, LearnTarget To, string Text,
        string Title, string Words, string Problem, string Reads, bool Warn = false, double Secs = 0);

    private sealed class ChainSuggestion
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public string Why { get; set; } = "";
        public List<long> BlockIds { get; set; } = new();
        public List<string> Samples { get; set; } = new();
        public string Apps { get; set; } = "";
        public List<long> LeftOut { get; set; } = new();
    }

    private sealed class PreviewHist : Hist
    {
        private readonly string _name;
        private readonly string _accent;
        private readonly List<long> _ids;

        /// <summary>
        /// The ids list is kept by reference, so later changes made by the caller show up in both
        /// Key and Build.
        /// </summary>
        public PreviewHist(string name, string accent, List<long> ids)
        {
            _name = name;
            _accent = accent;
            _ids = ids;
        }

        /// <summary>
        /// Only the first eight ids form the key; for ids 1 through 10 it is
        /// "preview:1,2,3,4,5,6,7,8", so lists that share those eight ids get equal keys.
        /// </summary>
        public override string Key => "preview:" + string.Join(",", _ids.Take(8));

        public override ChainVM Build(Store s)
        {
            // Trashed ids are skipped before lookup, and lookups that return null are dropped, so
            // the list holds only live blocks, newest CreatedUtc first.
            var blocks = _ids.Where(id => !s.IsTrashed(id))
                .Select(s.GetBlock)
                .Where(b => b != null)
                .Select(b => b!)
                .OrderByDescending(b => b.CreatedUtc)
                .ToList();
            return ChainVM.CategoryChain("👁 " + _name + "  ·  suggested, not created yet", _accent, blocks, 0L);
        }
    }

    private sealed class LibDeleting
    {
        public LibThought? T;
        public Store.TrashBatch? Trash;
        public DispatcherTimer? Timer;
        public List<string> Keys = new();
        public List<string> Files = new();
        public List<string> Paths = new();
    }

    private sealed record LibLabel(string Prompt, string Alone, string With, string Shelf, char Kind);

    private sealed record LibLesson(long b, long c);

    private sealed class LibSweep
    {
        public long Chain;
        public bool Cancelled;
        public string Title = "";
        public readonly List<(long, string, long)> Moved = new();
        /// <summary>
        /// Starts as an already completed task, so awaiting Done before any sweep has been assigned
        /// returns at once.
        /// </summary>
        public Task Done = Task.CompletedTask;
    }

}
