/*
 * Keeps two ways of naming a chain that plays without being saved, and moves the player between
 * lists. The first is the title box on the 2nd: its text is held in _nameDraft so a rebuilt box
 * gets it back, and Enter, leaving the box or the Yes pill all lead to NameUnsavedChain. That
 * method finds which pending state owns the chain id (the live mix, the fresh state, or a stage
 * draft) and saves through it. The second is the "New chain name?" popup over the player:
 * ShowMixAsk builds it with BuildMixCard and pins it to _musicListBar, ReaimMixAsk moves it again
 * on scroll, CloseMixAsk fades it out, and MixReopenTick brings it back after the window is shown
 * again. HandPlayerTo and DropListsOnClearSecond move the running player onto a list or mix
 * dropped lists together.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaImage = System.Windows.Controls.Image;
using TextBox = System.Windows.Controls.TextBox;


namespace Recall;

public partial class MainWindow
{
    // ── 🔗 Unsaved chains: naming them in the 2nd's title block ─────────

    void OpenUnsavedNameBox(ChainVM vm)
    {
        // The flag is set first and the box is looked up later at Loaded priority, because the box
        // may not be in SecondHost yet; if it is still missing, only the flag changes.
        vm.NameEditing = true;
        // A draft counts only if it belongs to this chain and is not empty: a draft of (7, "Road")
        // gives "Road" for chain 7, while chain 8 gets UnsavedName(8).
        var start = _nameDraft.Item1 == vm.ChainId && _nameDraft.Item2.Length > 0
            ? _nameDraft.Item2 : UnsavedName(vm.ChainId);
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var box = FindByTag<TextBox>(SecondHost, "PlNameBox");
            if (box == null) return;
            box.Text = start;
            box.SelectAll();
            box.Focus();
            Keyboard.Focus(box);
        }), DispatcherPriority.Loaded);
        Log.Write($"[mix] 🔗 naming unsaved chain {vm.ChainId} in the 2nd's title block");
    }

    void UnsavedNameBoxLoaded(TextBox box, ChainVM vm)
    {
        // Fills a box that has just loaded in the same way as OpenUnsavedNameBox, so a box rebuilt
        // in the middle of an edit gets the draft back.
        box.Text = _nameDraft.Item1 == vm.ChainId && _nameDraft.Item2.Length > 0
            ? _nameDraft.Item2 : UnsavedName(vm.ChainId);
        box.SelectAll();
    }

    /// Keeps what is typed in the title block, so a rebuilt box picks it up again.
    void BenchNameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Only records text while NameEditing is on; the text set when the box opens is recorded
        // as well, since the flag is already on by then.
        if (sender is TextBox box && box.DataContext is ChainVM vm && vm.NameEditing)
            _nameDraft = (vm.ChainId, box.Text);
    }

    void UnsavedNameBoxKey(TextBox box, ChainVM vm, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            // Esc drops the draft, so the next time the box opens it shows the default name again.
            _nameDraft = default;
            vm.NameEditing = false;
            return;
        }
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        var name = box.Text.Trim();
        // A blank or all-space name saves nothing; the box stays open and the status line explains
        // what to do.
        if (name.Length == 0)
        {
            Status.Text = "🔗 Type its name, then Enter — or Esc to leave it as it is (it plays either way).";
            return;
        }
        NameUnsavedChain(vm.ChainId, name);
    }

    void UnsavedNameBoxLeft(TextBox box, ChainVM vm)
    {
        // When focus leaves the whole window, or the chain is no longer unsaved, leaving the box
        // changes nothing and editing stays on.
        if (!IsActive || !IsUnsavedChain(vm.ChainId)) return;
        var name = box.Text.Trim();
        // Leaving saves only a name that differs from the default; an empty or unchanged name just
        // ends editing, and the draft is kept.
        if (name.Length > 0 && name != UnsavedName(vm.ChainId))
        {
            NameUnsavedChain(vm.ChainId, name);
            return;
        }
        vm.NameEditing = false;
    }

    void SaveAskYes_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if ((sender as FrameworkElement)?.DataContext is not ChainVM vm || !IsUnsavedChain(vm.ChainId)) return;
        // Yes saves the chain under its default unsaved name.
        NameUnsavedChain(vm.ChainId, UnsavedName(vm.ChainId));
    }

    void SaveAskNo_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if ((sender as FrameworkElement)?.DataContext is not ChainVM vm) return;
        // No marks each pending state that owns this chain as dismissed, so the ask stays away
        // while the chain keeps playing.
        if (_mix is { } mix && mix.Chain == vm.ChainId) mix.Dismissed = true;
        if (_fresh is { } fresh && fresh.Chain == vm.ChainId) fresh.Dismissed = true;
        vm.NotifyNaming();
        Log.Write($"[mix] 🔗 \"Save as new chain?\" → No (chain {vm.ChainId} plays on unsaved)");
        Status.Text = "🔗 Not saved — it all keeps playing. Click its name on the 2nd any time to keep it.";
    }

    void NameUnsavedChain(long chainId, string name)
    {
        // A nested call made while one is still running returns at once; the finally block always
        // clears the flag, even after an exception.
        if (_namingUnsaved) return;
        _namingUnsaved = true;
        try
        {
            _nameDraft = default;
            // Owners are tried in order: the live mix, then the fresh state, then a stage draft.
            if (_mix is { Gone: false } mix && mix.Chain == chainId)
            {
                // Marking the mix name as typed keeps the chosen name if the popup card is
                // rebuilt.
                _mixTyped = true;
                SaveMix(name);
            }
            else if (_fresh is { Gone: false } fresh && fresh.Chain == chainId)
            {
                fresh.Suggested = name;
                fresh.SuggestedDefault = false;
                KeepMixState(fresh, "named in the title block");
            }
            else if (!IsDraftChain(chainId) || SaveStageDraft(name, true) <= 0L)
                return;
            Log.Write($"[mix] 🔗 chain {chainId} saved as \"{name}\" from the 2nd's title block");
            // Editing is turned off only if the 2nd still shows a chain.
            if (SecondHost.Content is ChainVM vm)
            {
                vm.NameEditing = false;
                vm.NotifyNaming();
            }
            RefreshSecondChain();
        }
        catch (Exception e)
        {
            Log.Write("[mix] title name: " + e.Message);
        }
        finally
        {
            _namingUnsaved = false;
        }
    }

    /// Moves the running player onto another list without a skip — only
    /// when the track playing now is also on that list.
    bool HandPlayerTo(Block pl)
    {
        // Needs both a running player and a current list; otherwise nothing is handed over.
        if (_music == null || _musicBlock == null) return false;
        var tracks = ReadPlaylist(pl).Item1;
        var playingId = Current()?.Id ?? 0L;
        // An id of 0 means nothing is playing and gives -1; if playing id 42 sits at index 3 of
        // the new list, _musicIdx becomes 3 and the log says "track 4 of N".
        var idx = playingId == 0L ? -1 : tracks.FindIndex(t => t.Id == playingId);
        if (idx < 0) return false;
        _musicTracks = tracks;
        _musicIdx = idx;
        _musicBlock = pl;
        if (_musicTile != null) _musicTile.Tag = pl;
        if (_musicFloat != null) _musicFloat.Title = pl.Title;
        // Saves the new list's id as the current music setting, so it is remembered.
        _store.SetSetting(MusicCurrentKey, pl.Id.ToString());
        BuildQueueRows();
        PaintMusicName();
        Log.Write($"[mix] the player hands over to \"{pl.Title}\" — still playing track {idx + 1} of {tracks.Count}");
        return true;
    }

    /// The first dropped list opens on the clear 2nd; the songs of the
    /// others are mixed onto it.
    void DropListsOnClearSecond(List<Block> lists)
    {
        // Expects at least one list; lists[0] throws on an empty list.
        var first = lists[0];
        Log.Write($"[mix] 🔗 {lists.Count} chain(s) dropped on the clear 2nd → \"{first.Title}\" itself opens there");
        OpenListOnRails(first);
        // Copies of the first list are removed, so it is never mixed onto itself.
        var others = lists.Skip(1).Where(l => l.Id != first.Id).ToList();
        // Nothing is mixed when no other list is left or when the first list has no tracks.
        if (others.Count == 0 || PlaylistTrackIds(first.Id).Count == 0) return;
        // Track ids from all the other lists are merged without duplicates, ids with no block are
        // dropped, and only playable songs are kept.
        var songs = others
            .SelectMany(l => PlaylistTrackIds(l.Id))
            .Distinct()
            .Select(id => _store.GetBlock(id))
            .OfType<Block>()
            .Where(b => IsPlayableSong(b))
            .ToList();
        if (songs.Count > 0) StartMix(first, songs, others);
    }

    // ── ✨ The "New chain name?" ask over the player ────────────────────

    void ShowMixAsk(bool animate = true)
    {
        // With the setting off, an open ask is closed at once and nothing is shown.
        if (!MixAskOnPlayer)
        {
            if (_mixPop?.IsOpen ?? false) CloseMixAsk(true);
            return;
        }
        if (_mix == null || _musicListBar == null || !_musicListBar.IsLoaded || !IsVisible) return;
        try
        {
            // The scale comes from the player face height, with 220 used before the height is
            // known.
            var k = MusicK(_musicFaceH > 0 ? _musicFaceH : 220);
            // The popup and its window and scroll handlers are made only once, so the handlers are
            // never added twice.
            if (_mixPop == null)
            {
                _mixPop = new Popup
                {
                    AllowsTransparency = true,
                    StaysOpen = true,
                    PopupAnimation = PopupAnimation.None,
                    Placement = PlacementMode.Top
                };
                IsVisibleChanged += (_, _) =>
                {
                    if (!IsVisible)
                    {
                        CloseMixAsk(true);
                        return;
                    }
                    // Showing the window again restarts a 1.3 s timer; removing MixReopenTick
                    // before adding it keeps a single subscription.
                    _mixReopen ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1300) };
                    _mixReopen.Tick -= MixReopenTick;
                    _mixReopen.Tick += MixReopenTick;
                    _mixReopen.Stop();
                    _mixReopen.Start();
                };
                ViewedScroll.ScrollChanged += (_, _) => ReaimMixAsk();
            }
            // The card is rebuilt on each call, and BuildMixCard also replaces _mixBox.
            var card = BuildMixCard(k);
            _mixPop.Child = card;
            _mixPop.PlacementTarget = _musicListBar;
            _mixPop.HorizontalOffset = 0;
            // The popup sits above the strip, 4 units higher again (−4k).
            _mixPop.VerticalOffset = -4 * k;
            if (!_mixPop.IsOpen) _mixPop.IsOpen = true;
            if (animate)
            {
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                // The card starts 12k lower and fully transparent, fades in over 260 ms and rises
                // over 320 ms with a slight overshoot.
                var lift = new TranslateTransform(0, 12 * k);
                card.RenderTransform = lift;
                card.Opacity = 0;
                card.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(1, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
                lift.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(0, TimeSpan.FromMilliseconds(320))
                    {
                        EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.25 }
                    });
            }
            // Focus is given at Input priority, after the popup has opened; text the user typed
            // keeps its caret at the end instead of being selected.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_mixBox == null) return;
                _mixBox.Focus();
                Keyboard.Focus(_mixBox);
                if (_mixTyped)
                {
                    _mixBox.CaretIndex = _mixBox.Text.Length;
                    return;
                }
                _mixBox.SelectAll();
            }), DispatcherPriority.Input);
            ReaimMixAsk();
            Log.Write("[mix] ✨ \"New list name?\" up over the player (suggested \"" + _mix.Suggested + "\")");
        }
        catch (Exception e)
        {
            Log.Write("[mix] ask: " + e.Message);
        }
    }

    void MixReopenTick(object s, EventArgs e)
    {
        _mixReopen?.Stop();
        // Reopens only if the mix is not dismissed, the player is still on the mix's list, the
        // window is visible and _slidOut is set.
        if (_mix != null && !_mix.Dismissed
            && _musicBlock?.Id == _mix.List.Id && IsVisible && _slidOut)
            ShowMixAsk(true);
    }

    void CloseMixAsk(bool instant)
    {
        _mixReopen?.Stop();
        var pop = _mixPop;
        if (pop == null || !pop.IsOpen) return;
        // An instant close, or a child that is not a FrameworkElement, closes the popup right away
        // with no fade.
        if (instant || pop.Child is not FrameworkElement card)
        {
            pop.IsOpen = false;
            _mixBox = null;
            return;
        }
        // The fading card stops taking clicks.
        card.IsHitTestVisible = false;
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(180));
        fade.Completed += (_, _) =>
        {
            // If ShowMixAsk put a newer card in during the fade, the popup stays open for that
            // card.
            if (pop.Child == card)
            {
                pop.IsOpen = false;
                _mixBox = null;
            }
        };
        card.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// Keeps the ask pinned over the "Next up" strip while it scrolls,
    /// hiding it when the strip is out of view.
    void ReaimMixAsk()
    {
        var pop = _mixPop;
        if (pop == null || _mix == null || _musicListBar == null) return;
        // Does nothing when the player is on another list, or when the ask was dismissed and is
        // closed; && binds before ||.
        if (_musicBlock?.Id != _mix.List.Id || _mix.Dismissed && !pop.IsOpen) return;
        try
        {
            var onScreen = true;
            // Only the horizontal position is checked, with a 20 px margin: with a viewport 800
            // wide, a strip at X = 790 fails 790 < 780 and is hidden.
            if (IsWithin(_musicListBar, ViewedScroll))
            {
                var at = _musicListBar.TransformToAncestor(ViewedScroll).Transform(new System.Windows.Point(0, 0));
                onScreen = at.X + _musicListBar.ActualWidth > 20 && at.X < ViewedScroll.ViewportWidth - 20;
            }
            if (pop.PlacementTarget != _musicListBar) pop.PlacementTarget = _musicListBar;
            if (pop.Child is FrameworkElement card)
                card.Visibility = onScreen ? Visibility.Visible : Visibility.Hidden;
            // a changed offset makes the popup place itself again
            pop.HorizontalOffset = pop.HorizontalOffset == 0 ? 0.01 : 0;
        }
        catch { }
    }

    FrameworkElement BuildMixCard(double k)
    {
        var m = _mix;
        var stack = new StackPanel();
        var head = new TextBlock
        {
            FontSize = FontK(15, k),
            FontWeight = FontWeights.Bold,
            Foreground = MediaBrushes.White,
            Margin = new Thickness(2 * k, 0, 0, 7 * k)
        };
        head.Inlines.Add(new Run("✨  New chain name?") { Foreground = PlayerGrad });
        // The subtitle has three wordings: one for a fresh chain, one when PlaysChain is set, and
        // one for a new mix.
        head.Inlines.Add(new Run(m.Fresh ? "   keep this chain — or just play it"
            : m.PlaysChain > 0L ? "   keep these songs as a chain — or just play them"
            : "   keep this new chain — or just play it")
        {
            FontSize = FontK(11.5, k),
            FontWeight = FontWeights.SemiBold,
            Foreground = Frozen(new SolidColorBrush(MediaColor.FromArgb(176, 255, 255, 255)))
        });
        stack.Children.Add(head);

        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Text the user typed carries over into the rebuilt box; otherwise the suggested name is
        // used.
        string? typed = _mixTyped && _mixBox != null ? _mixBox.Text : null;
        var box = new TextBox
        {
            Text = typed ?? m.Suggested,
            Width = 250 * k,
            FontSize = FontK(14, k),
            FontWeight = FontWeights.Bold,
            Foreground = MediaBrushes.White,
            CaretBrush = MediaBrushes.White,
            Background = Frozen(new SolidColorBrush(MediaColor.FromArgb(51, 255, 255, 255))),
            BorderBrush = PlayerGrad,
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(8 * k, 3 * k, 8 * k, 3 * k),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10 * k, 0),
            Template = RoundBoxTemplate(12 * k),
            ToolTip = "The new chain's name — type it, then Enter (or ✓ Save)"
        };
        _mixBox = box;
        // Resets the typed flag to match whether the typed text carried over.
        _mixTyped = typed != null;
        _mixBox.TextChanged += (_, _) =>
        {
            // Only counts as typed when the text changes while the box has focus and differs from
            // the suggestion, so the text set in code does not count.
            if (_mixBox != null && _mixBox.IsKeyboardFocusWithin && _mixBox.Text != m.Suggested)
                _mixTyped = true;
        };
        _mixBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                SaveMix(_mixBox?.Text ?? "");
                return;
            }
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Esc dismisses the mix, so MixReopenTick won't show it again, and the card fades
                // out.
                if (_mix != null) _mix.Dismissed = true;
                CloseMixAsk(false);
            }
        };
        row.Children.Add(_mixBox);

        // The Save pill is drawn at 0.9 of the scale.
        var save = AskPill("✓  Save as new chain", k * 0.9, true,
            "Keep it as a new music chain — it joins your others on the 1st",
            () => SaveMix(_mixBox?.Text ?? ""), null);
        save.Margin = new Thickness(0, 0, 8 * k, 0);
        save.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(save);

        var play = AskPill("▶  Just play", k, false,
            "Don't keep it — it plays on the player until another chain goes on",
            PlayMix, null);
        play.Margin = new Thickness(0);
        play.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(play);
        stack.Children.Add(row);

        var card = new Border
        {
            CornerRadius = new CornerRadius(16 * k),
            Padding = new Thickness(16 * k, 11 * k, 14 * k, 12 * k),
            Background = Frozen(new LinearGradientBrush(
                MediaColor.FromArgb(247, 34, 12, 62),
                MediaColor.FromArgb(247, 48, 11, 44), 35)),
            BorderBrush = PlayerGrad,
            BorderThickness = new Thickness(1.8),
            Child = stack
        };
        // the little pointer under the card, aimed at the player's strip
        var tail = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M0,0 L9,9 L18,0 Z"),
            Fill = Frozen(new SolidColorBrush(MediaColor.FromArgb(247, 42, 12, 54))),
            Stroke = PlayerGrad,
            StrokeThickness = 1.6,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(46 * k, -2, 0, 0),
            RenderTransform = new ScaleTransform(k, k)
        };
        // The tail comes after the card in the stack, and its −2 top margin makes it overlap the
        // card's lower border.
        return new StackPanel
        {
            Background = MediaBrushes.Transparent,
            Children = { card, tail }
        };
    }
}
