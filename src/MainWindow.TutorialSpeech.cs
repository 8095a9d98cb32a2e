/*
 * Keyword popup, hint glyph animation, tour helpers and the teach-by-example editor, built from
 * small objects that hold a back-reference to the window (or to each other) and expose methods
 * wired up as event handlers or callbacks. In the keyword popup, KeywordEditor tracks pointer and
 * focus so the popup closes on a delay, KeywordTags keeps the live tag list, saves it and rebuilds
 * the chips after each change, and each KeywordChip removes its own tag. The tour steps set window
 * state directly, such as hover targets and ticks, and the editor edits its script text box in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Recall
{
    public partial class MainWindow
    {
        // ===== keyword popup =====
        private sealed class KeywordEditor
        {
            public MainWindow owner;
            public BlockVM vm;

            internal void OnFocusLeft(object sender, KeyboardFocusChangedEventArgs e)
            {
                // Losing keyboard focus schedules a close rather than closing at once, the same
                // way leaving with the mouse does.
                owner.ScheduleKeywordClose();
            }

            internal void OnMouseEnter(object sender, MouseEventArgs e)
            {
                // Being inside cancels any pending close so the popup stays open while the pointer
                // is over it.
                owner._kwInside = true;
                owner._kwLeaveTimer?.Stop();
            }

            internal void OnMouseLeave(object sender, MouseEventArgs e)
            {
                owner._kwInside = false;
                owner.ScheduleKeywordClose();
            }
        }

        private sealed class KeywordTags
        {
            public List<string> tags;
            public TextBlock hint;
            public KeywordEditor editor;

            internal void Render()
            {
                // Rebuilds every chip from the current list; each chip gets its own KeywordChip so
                // its ✕ removes exactly that tag.
                editor.owner._kwChips.Children.Clear();
                foreach (string t in tags)
                {
                    var chip = new KeywordChip { owner = this, t = t };
                    editor.owner._kwChips.Children.Add(Chip(chip.t, chip.Remove));
                }
                hint.Text = tags.Count == 0
                    ? "None yet. Type a word and press Enter — the block will show up when you search for it."
                    : "These find this block. ✕ removes one; type to add another.";
            }

            /// <summary>Esc closes; Enter, comma or Tab turns what was typed into keywords.</summary>
            internal void OnKey(object sender, KeyEventArgs ke)
            {
                // Escape closes the popup and is marked handled so it goes no further.
                if (ke.Key == Key.Escape)
                {
                    editor.owner.KeywordPopup.IsOpen = false;
                    ke.Handled = true;
                    return;
                }
                // Tab is handled too, so it commits words instead of moving focus out of the box.
                if (ke.Key == Key.Enter || ke.Key == Key.OemComma || ke.Key == Key.Tab)
                {
                    ke.Handled = true;
                    IEnumerable<string> words = editor.owner._kwBox.Text
                        .Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(w => w.Trim())
                        .Where(w => w.Length > 0);
                    bool added = false;
                    // Case-insensitive check against the growing list, so repeats within one entry
                    // are also skipped: with "lasagna" already kept, typing "pasta, Lasagna;oven"
                    // adds only pasta and oven.
                    foreach (string word in words)
                        if (!tags.Contains(word, StringComparer.OrdinalIgnoreCase))
                        {
                            tags.Add(word);
                            added = true;
                        }
                    // The box is cleared even when nothing new was added, but saving and
                    // re-rendering happen only when the list changed.
                    editor.owner._kwBox.Clear();
                    if (added)
                    {
                        editor.owner.SaveTags(editor.vm, tags);
                        Render();
                    }
                }
            }
        }

        private sealed class KeywordChip
        {
            public string t;
            public KeywordTags owner;

            internal void Remove()
            {
                // List.Remove drops the first exact, case-sensitive match, and then the shorter
                // list is saved and the chips are redrawn.
                owner.tags.Remove(t);
                owner.editor.owner.SaveTags(owner.editor.vm, owner.tags);
                owner.Render();
            }
        }

        // ===== hint glyph bob =====
        private sealed class GlyphEase
        {
            /// <summary>
            /// One SineEase instance that several GlyphBob objects can share.
            /// </summary>
            public SineEase ease;
        }

        /// <summary>Swings a hint glyph sideways while it is visible, and stops when it is not.</summary>
        private sealed class GlyphBob
        {
            public System.Windows.Shapes.Path glyph;
            public TranslateTransform t;
            public double to;
            public GlyphEase shared;

            internal void Sync()
            {
                // Each call while visible restarts the 1.1 s swing from 0 to the target offset,
                // reversing forever; when hidden, passing null removes the animation so X falls
                // back to its base value.
                if (glyph.IsVisible)
                {
                    t.BeginAnimation(TranslateTransform.XProperty,
                        new DoubleAnimation(0, to, TimeSpan.FromMilliseconds(1100))
                        {
                            AutoReverse = true,
                            RepeatBehavior = RepeatBehavior.Forever,
                            EasingFunction = shared.ease,
                        });
                    return;
                }
                t.BeginAnimation(TranslateTransform.XProperty, null);
            }

            internal void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) => Sync();
        }

        // ===== tour targets =====
        /// <summary>The capture gutter row whose label contains a word, else the capture head button.</summary>
        private sealed class GutterRowFinder
        {
            public string w;
            public MainWindow owner;

            /// <summary>
            /// Returns the first Border row that matches, or the capture head button when none
            /// does.
            /// </summary>
            internal FrameworkElement Find() =>
                (FrameworkElement)owner.CaptureGutterRows.Children.OfType<Border>().FirstOrDefault(Matches) ?? owner.CaptureHeadBtn;

            internal bool Matches(Border r)
            {
                // Rows whose child is not a DockPanel, or has no TextBlock, count as empty text;
                // an empty w therefore matches every row.
                string text = (r.Child as DockPanel)?.Children.OfType<TextBlock>().FirstOrDefault()?.Text ?? "";
                return text.Contains(w, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class TourSearchStep
        {
            public MainWindow owner;
            public TourCtx t;

            internal bool HasResults()
            {
                ChainVM vm = owner.FirstVm;
                // True only for a first view that exists, is a search and has at least one block.
                return vm != null && vm.IsSearch && vm.Blocks.Count > 0;
            }
        }

        private sealed class LearnTargetStep
        {
            public LearnTarget target;
            public TourSearchStep search;

            internal void Run()
            {
                target.Do?.Invoke(search.t);
            }
        }

        private sealed class LearnHover
        {
            public FrameworkElement tile;
            public LearnTargetStep step;

            internal void Show()
            {
                // Does nothing unless the tile carries a BlockVM in its Tag.
                if (tile?.Tag is not BlockVM vm) return;
                MainWindow owner = step.search.owner;
                owner._hoverVm = vm;
                owner._hoverTile = tile;
                // The permission flag is true only for the duration of ShowHover; finally clears
                // it even if ShowHover throws.
                owner._tourHoverAllowed = true;
                try
                {
                    owner.ShowHover();
                }
                finally
                {
                    owner._tourHoverAllowed = false;
                }
            }
        }

        private sealed class LearnTick
        {
            public BlockVM bv;
            public bool was;
            public bool on;
            public LearnTargetStep step;

            internal void Undo()
            {
                // Undo restores the tick state saved in was, while Apply sets the state in on.
                step.search.owner.TourTick(bv, was);
            }

            internal void Apply()
            {
                step.search.owner.TourTick(bv, on);
            }
        }

        private sealed class LearnDrop
        {
            public BlockVM bv;
            public LearnTargetStep step;

            internal void Drop()
            {
                step.search.owner.LearnDropTile(step.search.t, bv);
            }
        }

        // ===== teach-by-example editor =====
        private sealed partial class LearnEditor
        {
            public MainWindow owner;
            public TextBox scriptBox;
            public TextBox nameBox;
            public long editId;
            public TextBlock namePh;
            public TextBlock scriptPh;
            public StackPanel rows;
            public bool valid;
            public TextBlock verdict;
            public Border saveBtn;
            public Border tryBtn;
            public System.Windows.Threading.DispatcherTimer reread;

            internal void OnCancel(object sender, MouseButtonEventArgs e)
            {
                e.Handled = true;
                // Marks the click handled so it does not reach anything under the button.
                owner.CloseLearnEditor(true, false);
            }

            internal void OnExample(object sender, MouseButtonEventArgs e)
            {
                e.Handled = true;
                scriptBox.Text = LearnExample;
                scriptBox.Focus();
                // Caret goes to the end of the example text.
                scriptBox.CaretIndex = scriptBox.Text.Length;
            }

            /// <summary>Puts a line at the caret on a line of its own, leaving the caret caretBack characters before its end.</summary>
            internal void InsertLine(string line, int caretBack = 0)
            {
                int at = scriptBox.CaretIndex;
                string before = scriptBox.Text.Substring(0, at);
                string after = scriptBox.Text.Substring(at);
                // A newline is added only when text before the caret exists and does not already
                // end in one; with "abc", the caret at 3, line "x()" and caretBack 1, the text
                // becomes "abc\nx()" with the caret at 6, between the brackets.
                string gap = before.Length > 0 && !before.EndsWith("\n") ? "\n" : "";
                scriptBox.Text = before + gap + line + after;
                scriptBox.Focus();
                // Math.Max keeps the caret from going negative if caretBack is longer than the
                // text up to the end of the line.
                scriptBox.CaretIndex = Math.Max(0, (before + gap + line).Length - caretBack);
            }

            internal void OnPick(object sender, MouseButtonEventArgs e)
            {
                e.Handled = true;
                // Name, script and edit id are stashed on the window before picking starts, so the
                // draft can be restored afterwards.
                owner._learnDraft = (nameBox.Text, scriptBox.Text, editId);
                owner.StartPicking();
            }
        }
    }
}
