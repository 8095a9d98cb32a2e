/*
 * A day's journal window: it shows a headline, summary, themes and reminders parsed from a stored
 * brief, then a list of the day's blocks to go back to. It does no storage or writing of its own;
 * every fetch, write, mute, open and remind goes through the delegates handed to the constructor.
 * ShowDay is the entry point: it fetches or waits for a brief, then calls Fill, which rebuilds the
 * tracking panel, text, reminder cards, greeting and rows from scratch. The mute switches,
 * Done/Undo buttons and the name prompt all change state through their delegates and then call
 * Fill or ShowDay again. The async paths compare _day before painting, so a late result for a day
 * the user has left is dropped.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Recall;

/// <summary>The day's record as a journal: a headline, a short summary, and only the
/// moments worth coming back to.</summary>
public sealed class DayBriefWindow : Window
{
    /// <summary>
    /// Returns the stored brief for a date, or null when none exists yet; ShowDay polls it while a
    /// brief is being written.
    /// </summary>
    private readonly Func<DateTime, MainWindow.DayBrief?> _fetch;
    /// <summary>
    /// Returns every block captured on a date, muted sources included; Fill does the muting filter
    /// itself.
    /// </summary>
    private readonly Func<DateTime, List<Block>> _blocksFor;
    /// <summary>
    /// Asks for the brief to be written. ShowDay's first attempt passes false; refresh, a mute
    /// toggle and a saved name pass true. The result may be null, and callers then read it back
    /// through _fetch.
    /// </summary>
    private readonly Func<DateTime, bool, Task<MainWindow.DayBrief?>> _write;
    /// <summary>
    /// Receives the day and the ids of the shown rows, in display order, when LOAD UP is clicked.
    /// </summary>
    private readonly Action<DateTime, List<long>> _loadUp;
    private readonly Action<Block> _open;
    private readonly Action<Block> _resume;
    /// <summary>
    /// Gets the block and the button that was clicked, so the remind choice can be placed against
    /// that element.
    /// </summary>
    private readonly Action<Block, UIElement> _remind;
    private readonly Func<HashSet<string>> _muted;
    private readonly Action<string, bool> _setMuted;
    /// <summary>
    /// Per-source seconds for a date, keyed by the same names as MainWindow.SourceKey. FillTracking
    /// merges it with the block counts.
    /// </summary>
    private readonly Func<DateTime, Dictionary<string, int>> _ledger;
    /// <summary>
    /// Rows of the tracking guide, one per source. FillTracking clears and rebuilds it on every
    /// Fill.
    /// </summary>
    private readonly StackPanel _tracking = new();
    /// <summary>
    /// The full, unmuted-and-muted block list last passed to Fill, kept so toggles, Done and Undo
    /// can redraw without fetching again.
    /// </summary>
    private List<Block> _blocks = new();
    /// <summary>
    /// The brief last passed to Fill; null while waiting or when the day has none.
    /// </summary>
    private MainWindow.DayBrief? _brief;
    /// <summary>
    /// Always a midnight date, since ShowDay stores day.Date. Async paths compare against it to see
    /// whether the user has moved to another day.
    /// </summary>
    private DateTime _day;
    /// <summary>The user's name, for the greeting; saving one rewrites the day.</summary>
    public Func<string>? CallName { get; set; }
    /// <summary>
    /// When null, FillGreeting shows no name prompt at all, only the plain greeting.
    /// </summary>
    public Action<string>? SaveCallName { get; set; }
    /// <summary>The day's finished items.</summary>
    public Func<DateTime, HashSet<string>>? DoneFor { get; set; }
    /// <summary>
    /// Called from a reminder card's Done button with the day and the line's RemindKey. The same
    /// key is what DoneFor must return for Fill to hide the card.
    /// </summary>
    public Action<DateTime, string>? MarkDone { get; set; }
    /// <summary>Undo, for one item.</summary>
    public Action<DateTime, string>? UnmarkDone { get; set; }

    /// <summary>
    /// Only stores the callbacks and builds the visual tree; nothing is shown until ShowDay is
    /// called. The window is borderless and transparent, so the rounded shell Border draws the
    /// frame, and the mouse handler below provides dragging.
    /// </summary>
    public DayBriefWindow(Func<DateTime, MainWindow.DayBrief?> fetch, Func<DateTime, List<Block>> blocksFor,
        Func<DateTime, bool, Task<MainWindow.DayBrief?>> write,
        Action<DateTime, List<long>> loadUp, Action<Block> open, Action<Block> resume,
        Action<Block, UIElement> remind, Func<HashSet<string>> muted, Action<string, bool> setMuted,
        Func<DateTime, Dictionary<string, int>> ledger)
    {
        _fetch = fetch; _blocksFor = blocksFor; _write = write; _loadUp = loadUp; _open = open; _resume = resume; _remind = remind; _muted = muted; _setMuted = setMuted; _ledger = ledger;

        // WindowStyle.None together with AllowsTransparency lets the Border's corner radius show;
        // WPF requires AllowsTransparency to be paired with WindowStyle.None.
        Title = "ZalveMex — Day brief"; Width = 1040; Height = 900; MinWidth = 720; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResizeWithGrip; AllowsTransparency = true; Background = Brushes.Transparent;


        var dateTb = new TextBlock { FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#8FB3E8"), VerticalAlignment = VerticalAlignment.Center };
        var prev = NavBtn("◀", "The day before", () => ShowDay(_day.AddDays(-1)));
        var next = NavBtn("▶", "The day after", () => ShowDay(_day.AddDays(1)));
        // Forces a new brief, then reloads the whole day so the tracking, text and rows all come
        // from the new brief.
        var refresh = NavBtn("↻", "Write this day's brief again", async () => { await _write(_day, true); ShowDay(_day); });
        var close = NavBtn("✕", "Close", Close);

        // A DockPanel lays out children in the order they are added. Close is added first of the
        // right-docked buttons, so it ends up rightmost, followed leftward by refresh, next and
        // prev. dateTb is added last and fills the remaining middle space.
        var bar = new DockPanel { Margin = new Thickness(22, 16, 16, 6) };
        DockPanel.SetDock(close, Dock.Right); DockPanel.SetDock(refresh, Dock.Right);
        DockPanel.SetDock(next, Dock.Right); DockPanel.SetDock(prev, Dock.Right);
        var glyph = new TextBlock { Text = "☀", FontSize = 20, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = Ui.Brush("#F4B860") };
        DockPanel.SetDock(glyph, Dock.Left);
        bar.Children.Add(glyph); bar.Children.Add(close); bar.Children.Add(refresh); bar.Children.Add(next); bar.Children.Add(prev); bar.Children.Add(dateTb);
        // The readonly fields are created by their initializers before this body runs, so _dateTb
        // can be assigned here and _headTb and the others can be styled here.
        _dateTb = dateTb;

        _headTb.FontSize = 27; _headTb.FontFamily = new FontFamily("Bahnschrift SemiBold"); _headTb.FontWeight = FontWeights.SemiBold;
        _headTb.Foreground = Ui.Brush("#F6FAFF"); _headTb.TextWrapping = TextWrapping.Wrap; _headTb.Margin = new Thickness(22, 0, 22, 6);
        _summaryTb.FontSize = 16; _summaryTb.Foreground = Ui.Brush("#F2F6FC"); _summaryTb.LineHeight = 25;
        _summaryTb.Margin = new Thickness(22, 0, 22, 8);
        _themes.Margin = new Thickness(22, 0, 22, 10);
        _sourceTb.FontSize = 11.5; _sourceTb.Foreground = Ui.Brush("#6E7F98"); _sourceTb.Margin = new Thickness(22, 0, 22, 8);

        var rule = new TextBlock { Text = "W O R T H   G O I N G   B A C K   T O", FontSize = 11, FontWeight = FontWeights.Black,
            Foreground = Ui.Brush("#F4B860"), Margin = new Thickness(22, 4, 22, 6) };

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Margin = new Thickness(4, 0, 4, 0) };
        _countTb.FontSize = 12; _countTb.Foreground = Ui.Brush("#93A3BE"); _countTb.VerticalAlignment = VerticalAlignment.Center;
        var load = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(18, 8, 18, 9), Cursor = Cursors.Hand,
            Background = Ui.Brush("#E1662B"), BorderBrush = Ui.Brush("#FFB08A"), BorderThickness = new Thickness(1.2),
            Child = new TextBlock { Text = "LOAD UP  ▸", FontSize = 13, FontWeight = FontWeights.Black, Foreground = Brushes.White },
            ToolTip = "The ticked blocks become a chain on the second stage" };
        // _loadBtn is readonly and can only be assigned inside the constructor.
        _loadBtn = load;
        _loadBtn.MouseEnter += (_, _) => _loadBtn.Background = Ui.Brush("#F07A3E");
        _loadBtn.MouseLeave += (_, _) => _loadBtn.Background = Ui.Brush("#E1662B");
        _loadBtn.ToolTip = "All the picks below become one chain on the second stage";
        // Does nothing when no rows are shown. Otherwise it sends a copy of _shown, so later Fill
        // calls clearing the list cannot change what the callback received.
        _loadBtn.MouseLeftButtonUp += (_, _) => { if (_shown.Count > 0) _loadUp(_day, _shown.ToList()); };
        var footer = new DockPanel { Margin = new Thickness(22, 10, 22, 18) };
        // The button docks right and the count text, added last, takes the rest of the footer.
        DockPanel.SetDock(load, Dock.Right);
        footer.Children.Add(load); footer.Children.Add(_countTb);

        var lead = new StackPanel();
        lead.Children.Add(_greet); lead.Children.Add(_headTb); lead.Children.Add(_summaryTb);
        lead.Children.Add(_themes); lead.Children.Add(_sourceTb);

        // What the writing passes over is up to you: caption and rows top to bottom inside the panel.
        var guideCol = new StackPanel();
        guideCol.Children.Add(new TextBlock { Text = "T R A C K I N G", FontSize = 11, FontWeight = FontWeights.Black,
            Foreground = Ui.Brush("#F4B860"), Margin = new Thickness(0, 0, 0, 4) });
        guideCol.Children.Add(new TextBlock { Text = "Untick what is noise to you — it stays out of every day's brief.",
            FontSize = 11, Foreground = Ui.Brush("#6E7F98"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        // Scrolls on its own past ~8 rows — the picks stay in sight.
        guideCol.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 300, Content = _tracking });
        // The right-hand column of the top area: tracking switches beside the lead text, at a
        // fixed 270-pixel width.
        var guide = new Border { Margin = new Thickness(0, 0, 22, 8), Padding = new Thickness(14, 10, 14, 12),
            CornerRadius = new CornerRadius(12), Background = Ui.Brush("#0E1522"), BorderBrush = Ui.Brush("#2E4468"),
            BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Top, Child = guideCol };

        var main = new Grid();
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(270) });
        Grid.SetColumn(lead, 0); Grid.SetColumn(guide, 1);
        main.Children.Add(lead); main.Children.Add(guide);
        _rows.Margin = new Thickness(10, 0, 10, 0);
        // Everything except the title bar and footer scrolls together: lead and guide, the rule
        // heading, then the rows.
        scroll.Content = new StackPanel { Children = { main, rule, _rows } };

        // The app's scrollbar, in the app's colours — slim, rounded, no arrows.
        Resources.Add(typeof(ScrollBar), (Style)System.Windows.Markup.XamlReader.Parse(@"
<Style TargetType='ScrollBar' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
       xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <Setter Property='Width' Value='22'/>
  <Setter Property='MinWidth' Value='22'/>
  <Setter Property='Template'>
    <Setter.Value>
      <ControlTemplate TargetType='ScrollBar'>
        <Grid Background='Transparent'>
          <Border Width='14' CornerRadius='7' Background='#1AFFFFFF' HorizontalAlignment='Center'/>
          <Track x:Name='PART_Track' IsDirectionReversed='True'>
            <Track.DecreaseRepeatButton>
              <RepeatButton Command='ScrollBar.PageUpCommand' Focusable='False'>
                <RepeatButton.Template><ControlTemplate TargetType='RepeatButton'><Border Background='Transparent'/></ControlTemplate></RepeatButton.Template>
              </RepeatButton>
            </Track.DecreaseRepeatButton>
            <Track.Thumb>
              <Thumb>
                <Thumb.Template>
                  <ControlTemplate TargetType='Thumb'>
                    <Border x:Name='th' Width='18' CornerRadius='9' Background='#4E6EA0' HorizontalAlignment='Center'/>
                    <ControlTemplate.Triggers>
                      <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='th' Property='Background' Value='#6E92CC'/></Trigger>
                      <Trigger Property='IsDragging' Value='True'><Setter TargetName='th' Property='Background' Value='#88ABE4'/></Trigger>
                    </ControlTemplate.Triggers>
                  </ControlTemplate>
                </Thumb.Template>
              </Thumb>
            </Track.Thumb>
            <Track.IncreaseRepeatButton>
              <RepeatButton Command='ScrollBar.PageDownCommand' Focusable='False'>
                <RepeatButton.Template><ControlTemplate TargetType='RepeatButton'><Border Background='Transparent'/></ControlTemplate></RepeatButton.Template>
              </RepeatButton>
            </Track.IncreaseRepeatButton>
          </Track>
        </Grid>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
</Style>"));

        // Top bar and footer are added before the scroll viewer. That way they keep their docked
        // places and the viewer, as the last child, fills the middle.
        var panel = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(bar); panel.Children.Add(footer); panel.Children.Add(scroll);
        var shell = new Border { CornerRadius = new CornerRadius(16), BorderBrush = Ui.Brush("#2E4468"), BorderThickness = new Thickness(1.5),
            Background = new LinearGradientBrush(Color.FromRgb(16, 23, 38), Color.FromRgb(11, 16, 27), 90), Child = panel };
        Content = shell;

        // Dragging starts from any empty spot. The walk up the visual tree stops it for
        // checkboxes, scrollbars and anything with a hand cursor, which is how every clickable
        // Border here is marked. DragMove throws when the button is no longer down, and the empty
        // catch absorbs that.
        MouseLeftButtonDown += (_, e) => { if (e.ButtonState != MouseButtonState.Pressed) return;
            for (var s = e.OriginalSource as DependencyObject; s != null && s != this; s = System.Windows.Media.VisualTreeHelper.GetParent(s))
            { if (s is CheckBox || s is System.Windows.Controls.Primitives.ScrollBar) return;
              if (s is FrameworkElement fe && fe.Cursor == Cursors.Hand) return; }
            try { DragMove(); } catch { } };
        // Escape closes; the left and right arrow keys step one day, just like the ◀ and ▶
        // buttons.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); else if (e.Key == Key.Left) ShowDay(_day.AddDays(-1)); else if (e.Key == Key.Right) ShowDay(_day.AddDays(1)); };
    }




    /// <summary>
    /// _summaryTb wraps from its initializer; the constructor sets wrapping on _headTb separately.
    /// </summary>
    private readonly TextBlock _dateTb = new(), _headTb = new(), _sourceTb = new(), _summaryTb = new() { TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel _themes = new();
    private readonly StackPanel _rows = new();
    /// <summary>
    /// Ids of the rows on screen, in display order. Row appends to it and Fill clears it, so it
    /// always matches what LOAD UP sends.
    /// </summary>
    private readonly List<long> _shown = new();
    private readonly TextBlock _countTb = new();
    private readonly Border _loadBtn;
    /// <summary>
    /// The last reminder marked Done, kept for the undo strip. The strip only appears while Fill
    /// redraws the same day.
    /// </summary>
    private (DateTime day, string key, string text)? _justDone;
    /// <summary>
    /// Holds the greeting line and, when no name is known, the name prompt; FillGreeting rebuilds
    /// it.
    /// </summary>
    readonly StackPanel _greet = new() { Margin = new Thickness(22, 0, 22, 8) };

    /// <summary>
    /// Round title-bar button. Marking the click handled stops it from bubbling to parent handlers,
    /// and the hand cursor keeps the window-drag handler off it.
    /// </summary>
    private Border NavBtn(string glyph, string tip, Action click)
    {
        var b = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(15), Margin = new Thickness(6, 0, 0, 0), Cursor = Cursors.Hand,
            Background = Ui.Brush("#1B2740"), BorderBrush = Ui.Brush("#33507A"), BorderThickness = new Thickness(1), ToolTip = tip,
            Child = new TextBlock { Text = glyph, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#CFE0FF"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        b.MouseEnter += (_, _) => b.Background = Ui.Brush("#27405E");
        b.MouseLeave += (_, _) => b.Background = Ui.Brush("#1B2740");
        b.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
        return b;
    }

    /// <summary>
    /// Plain rectangular button used for the actions beside each row. It also handles its own
    /// click, so the row's open-chain handler does not fire as well.
    /// </summary>
    private Border SmallBtn(string text, Action click)
    {
        var b = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 5, 10, 6), Margin = new Thickness(0, 0, 8, 0), Cursor = Cursors.Hand,
            Background = Ui.Brush("#1B2740"), BorderBrush = Ui.Brush("#33507A"), BorderThickness = new Thickness(1),
            Child = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#BAD3F2") } };
        b.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
        return b;
    }

    /// <summary>
    /// Updates the footer from _shown; call it after the rows are built. With zero picks the button
    /// is dimmed to 45% opacity, and its click handler ignores the press.
    /// </summary>
    private void Recount()
    {
        var n = _shown.Count;
        _countTb.Text = n == 1 ? "1 pick  ·  click a row to open its chain" : $"{n} picks  ·  click a row to open its chain";
        _loadBtn.Opacity = n == 0 ? 0.45 : 1;
    }

    /// <summary>
    /// async void, so callers do not wait for it. Any number of calls can overlap, and each checks
    /// _day after every await, so only the latest day paints. With no brief and no blocks it says
    /// nothing was captured. With blocks it starts a write and then polls _fetch every 3 s, up to
    /// 60 times, for at most about three minutes before giving up with a retry hint.
    /// </summary>
    public async void ShowDay(DateTime day)
    {
        _day = day.Date;
        // Yesterday gets a prefixed label with the date in its original casing; every other date,
        // today included, is shown fully upper-cased.
        _dateTb.Text = _day == DateTime.Today.AddDays(-1) ? $"YESTERDAY  ·  {_day:dddd, MMMM d yyyy}"
            : _day.ToString("dddd, MMMM d yyyy").ToUpperInvariant();
        // No brief behind this day yet: the model writes it now.
        var br = _fetch(_day);
        var blocks = _blocksFor(_day);
        if (br is null)
        {
            // No blocks means there is nothing to write from, so no write is attempted.
            if (blocks.Count == 0) { Fill(null, blocks, "Nothing was captured on this day."); return; }
            // The note becomes the headline while the tracking panel and rows still fill from the
            // blocks.
            Fill(null, blocks, "Writing this day's brief…");
            // A failed or null write is not final: the loop below keeps reading, in case the brief
            // is stored later.
            try { br = await _write(_day, false); } catch { }
            for (int i = 0; br is null && i < 60; i++)
            {
                await Task.Delay(3000);
                if (_day != day.Date) return;                             // moved on — don't overwrite it
                br = _fetch(_day);
            }
            // The first write can also finish after the user has changed day, which this catches
            // when the loop never ran.
            if (_day != day.Date) return;
            if (br is null) { Fill(null, blocks, "The brief didn't come — press ↻ to try again."); return; }
        }
        Fill(br, blocks, null);
    }

    /// <summary>The guide: every app and site seen on the day, with a switch each.
    /// Untick one and it stays out of every brief.</summary>
    private void FillTracking(List<Block> all)
    {
        _tracking.Children.Clear();
        var muted = _muted();
        // Counts the blocks per source without regard to letter case, so "Code" and "code" count
        // as one row.
        var counts = all.GroupBy(MainWindow.SourceKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        var secs = _ledger(_day);
        // The union of sources with blocks and sources with logged time, so an app that only has
        // time still gets a switch.
        var keys = new HashSet<string>(counts.Keys, StringComparer.OrdinalIgnoreCase);
        foreach (var k in secs.Keys) keys.Add(k);
        // By how the day went — the time first, the snapshots only break a tie.
        var ordered = keys.Select(k => (name: k,
                n: counts.GetValueOrDefault(k), secs: secs.GetValueOrDefault(k)))
            .OrderByDescending(g => g.secs).ThenByDescending(g => g.n).ThenBy(g => g.name).ToList();
        // Each row's checkbox starts ticked unless the source is muted. Unticking greys the label
        // and mutes the source for every day.
        foreach (var (name, n, s) in ordered)
        {
            var on = !muted.Contains(name);
            var box = new CheckBox { IsChecked = on, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            var label = new TextBlock { Text = name.ToUpperInvariant(), FontSize = 12.5, FontWeight = FontWeights.Bold,
                Foreground = Ui.Brush(on ? "#EAF1FB" : "#6E7F98"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            // Seconds are shown as whole minutes from 60 up, as seconds below that, and left out
            // at zero. For example, s = 125 and n = 1 give "2 min · 1 block"; s = 0 and n = 3 give
            // "3 blocks".
            var timeTxt = s >= 60 ? $"{(s / 60)} min" : s > 0 ? $"{s} s" : "";
            var picksTxt = n > 0 ? $"{(s > 0 ? " · " : "")}{n} block{(n == 1 ? "" : "s")}" : "";
            var tally = new TextBlock { Text = timeTxt + picksTxt, FontSize = 11,
                Foreground = Ui.Brush("#8193AC"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 5),
                ToolTip = on ? $"Tracked — untick to leave {name} out of every brief" : $"Muted — tick to bring {name} back" };
            DockPanel.SetDock(box, Dock.Left); DockPanel.SetDock(tally, Dock.Right);
            // The tally docks right before the label is added, so the label fills the middle and
            // is trimmed with an ellipsis when it is long.
            row.Children.Add(box); row.Children.Add(tally); row.Children.Add(label);
            box.Checked += (_, _) => Toggle(true); box.Unchecked += (_, _) => Toggle(false);
            // Fill rebuilds _tracking, so this row and checkbox are replaced right after the
            // click. The closure holds name, so the new row acts the same way.
            void Toggle(bool nowOn)
            {
                _setMuted(name, !nowOn);
                label.Foreground = Ui.Brush(nowOn ? "#EAF1FB" : "#6E7F98");
                // The list itself, at once — it's what the user is reading. The brief
                // is a second, slower thing: the model rewrites it in the background
                // and the page picks that up when it lands (RewriteAfterToggle).
                Fill(_brief, _blocks);
                // Set after Fill, because Fill overwrites _sourceTb from the brief and would erase
                // this notice.
                _sourceTb.Text = "Rewriting the brief without the noise…";
                // Runs without being awaited, so the list updates at once while the rewrite runs
                // in the background.
                _ = RewriteAfterToggle();
            }
            _tracking.Children.Add(row);
        }
        // Only empty when there are no blocks and the ledger has no entries for the day.
        if (ordered.Count == 0)
            _tracking.Children.Add(new TextBlock { Text = "Nothing seen on this day.", FontSize = 12, Foreground = Ui.Brush("#6E7F98") });
    }

    /// <summary>A switch changes what the brief may say — rewrite it.</summary>
    private async Task RewriteAfterToggle()
    {
        // Captures the day before awaiting, so the comparison below can see whether the user
        // navigated while the write ran.
        var day = _day;
        try { await _write(day, true); } catch { }
        if (_day != day) return;                 // moved on — don't overwrite that day
        var fresh = _fetch(day);
        if (fresh is not null)                   // only replace what's showing if there is something to show
        { _brief = fresh; Fill(fresh, _blocks); }
    }

    /// <summary>
    /// Rebuilds the whole page from a brief, which may be null, and the day's full block list.
    /// note, when given, becomes the headline in place of the brief's own text. It records both
    /// arguments as _brief and _blocks, so every later redraw calls Fill(_brief, _blocks) again.
    /// </summary>
    private void Fill(MainWindow.DayBrief? brief, List<Block> allBlocks, string? note = null)
    {
        _brief = brief; _blocks = allBlocks;
        FillTracking(allBlocks);
        var muted = _muted();
        // Rows and picks leave out whatever the user has muted.
        var blocks = allBlocks.Where(b => !muted.Contains(MainWindow.SourceKey(b))).ToList();
        _themes.Children.Clear();
        _rows.Children.Clear();
        _shown.Clear();

        var headline = note ?? "";
        var summary = "";
        var themes = new List<string>();
        var remind = new List<string>();
        // The summary is parsed line by line. A HEADLINE: or SUMMARY: line sets its field, with 9
        // and 8 being the prefix lengths. A REMIND… line makes the following "- " items reminders,
        // and a THEMES… line makes them themes again. For example, "HEADLINE: Busy\nSUMMARY: Wrote
        // code.\nand tests\nTHEMES:\n- Parser\nREMIND:\n- Reply to #42" gives headline "Busy",
        // summary "Wrote code. and tests", themes ["Parser"] and reminders ["Reply to #42"].
        if (brief is not null)
        {
            var inRemind = false;
            foreach (var raw in brief.Summary.Split('\n'))
            {
                var line = raw.Trim();
                if (line.StartsWith("HEADLINE:", StringComparison.OrdinalIgnoreCase)) { headline = line[9..].Trim(); inRemind = false; }
                else if (line.StartsWith("SUMMARY:", StringComparison.OrdinalIgnoreCase)) { summary = line[8..].Trim(); inRemind = false; }
                else if (line.StartsWith("REMIND", StringComparison.OrdinalIgnoreCase)) { inRemind = true; }
                else if (line.StartsWith("THEMES", StringComparison.OrdinalIgnoreCase)) { inRemind = false; }
                else if (line.StartsWith("- ")) (inRemind ? remind : themes).Add(line[2..].Trim());
                else if (line.Length > 0 && summary.Length > 0 && themes.Count == 0 && !inRemind) summary += " " + line;
            }
            // If the text has none of the expected markers, the raw summary is shown whole.
            if (headline.Length == 0 && summary.Length == 0) summary = brief.Summary;
            // Any Source other than "ollama" gets the fallback notice with the retry hint.
            _sourceTb.Text = brief.Source == "ollama"
                ? $"Written by your local model · {brief.WrittenUtc.ToLocalTime():MMM d, h:mm tt}"
                : "Written without the model (Ollama was away) · ↻ to try again";
        }
        else _sourceTb.Text = "";

        // The writer sometimes cites ids that are not there
        // ("(#165,#404,…)") — those should never reach the screen.
        headline = CodeSpans(headline); summary = CodeSpans(summary);
        // Reminders are not passed through CodeSpans here: their ids are still needed by
        // BlockForLine, and RemindCard strips them from the text it shows.
        themes = themes.Select(CodeSpans).ToList();
        _headTb.Text = headline;
        _summaryTb.Text = summary;
        foreach (var theme in themes)
        {
            var themeRow = new DockPanel { Margin = new Thickness(0, 0, 0, 3) };
            var dot = new TextBlock { Text = "●", FontSize = 9, Foreground = Ui.Brush("#F4B860"), Margin = new Thickness(2, 5, 8, 0), VerticalAlignment = VerticalAlignment.Top };
            DockPanel.SetDock(dot, Dock.Left);
            themeRow.Children.Add(dot);
            themeRow.Children.Add(new TextBlock { Text = theme, FontSize = 14.5, Foreground = Ui.Brush("#DCE6F3"), TextWrapping = TextWrapping.Wrap });
            _themes.Children.Add(themeRow);
        }

        // The surprises. A surprise you've already dealt with is spent.
        var done = DoneFor?.Invoke(_day) ?? new HashSet<string>();
        // Reminders are compared by RemindKey, so the same line matches whether or not the brief
        // cites an id next to it.
        var pending = remind.Where(r => !done.Contains(RemindKey(r))).ToList();
        if (pending.Count > 0)
        {
            _themes.Children.Add(new TextBlock { Text = "W O R T H   R E M E M B E R I N G", FontSize = 11, FontWeight = FontWeights.Black,
                Foreground = Ui.Brush("#F4B860"), Margin = new Thickness(0, 10, 0, 6) });
            foreach (var line in pending) _themes.Children.Add(RemindCard(line, allBlocks));
        }
        else if (remind.Count > 0)
            _themes.Children.Add(new TextBlock { Text = "✓ You've dealt with everything worth remembering from this day.",
                FontSize = 13, FontStyle = FontStyles.Italic, Foreground = Ui.Brush("#8FD9B6"), Margin = new Thickness(0, 10, 0, 4) });

        // Only shown for the day the Done was pressed on, and only when an UnmarkDone callback
        // exists to undo it.
        if (_justDone is { } jd && jd.day == _day && UnmarkDone is not null)
        {
            // A dealt-with surprise is spent, not destroyed — undo puts it back.
            var undo = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 6) };
            undo.Children.Add(new TextBlock { Text = "✓ Done: " + (jd.text.Length > 60 ? jd.text[..60] + "…" : jd.text), FontSize = 12,
                FontStyle = FontStyles.Italic, Foreground = Ui.Brush("#8FD9B6"), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0) });
            undo.Children.Add(ActBtn("↶  Undo", "Put it back on the list", () =>
            { UnmarkDone!(jd.day, jd.key); _justDone = null; if (_brief is not null) Fill(_brief, _blocks); }));
            _themes.Children.Add(undo);
        }

        // The greeting — by name when there is one, otherwise a one-time ask for it.
        FillGreeting();

        // Key ids from the brief come first, in the brief's order, but only when the block exists
        // and is not muted. All other blocks follow, passed through MainWindow.Distinct and kept
        // only when they have a target or a screenshot path. They are sorted by
        // MainWindow.Importance, then newest first.
        var rows = brief?.KeyIds ?? new List<long>();
        // Grouping by id before building the dictionary keeps the first block for a repeated id
        // instead of throwing on the duplicate key.
        var byId = blocks.GroupBy(b => b.Id).ToDictionary(g => g.Key, g => g.First());
        var plan = new List<(Block b, bool key)>();
        foreach (var id in rows)
            if (byId.TryGetValue(id, out var b)) plan.Add((b, true));
        foreach (var b in MainWindow.Distinct(blocks.Where(b => !rows.Contains(b.Id)))
                                 .Where(b => !string.IsNullOrWhiteSpace(b.Target) || !string.IsNullOrWhiteSpace(b.ScreenshotPath))
                                 .OrderByDescending(MainWindow.Importance).ThenByDescending(b => b.CreatedUtc))
            plan.Add((b, false));
        var n = 0;
        // At most 30 rows; key rows count toward that limit. n alternates the background of
        // non-key rows.
        foreach (var (b, key) in plan.Take(30))
            _rows.Children.Add(Row(b, key, n++ % 2 == 0));
        Recount();
    }

    /// <summary>Drops the id lists the writer copies from its input — "(#1263, #1320, …)";
    /// the reader has no use for them.</summary>
    internal static string CodeSpans(string s) =>
        System.Text.RegularExpressions.Regex.Replace(s, @"\s*[\[(]#?\d{2,}(?:\s*,\s*#?\d{2,})*[\])]", "").Trim();

    /// <summary>
    /// Removes "#12" and "[#12]" forms and lower-cases the rest. That way a reminder line keys the
    /// same for Done lookups whether or not the writer cited an id.
    /// </summary>
    static string RemindKey(string line) =>
        System.Text.RegularExpressions.Regex.Replace(line, @"\[?#\d+\]?", "").Trim().ToLowerInvariant();

    // Each surprise card has to open a real chain — the writer doesn't reliably cite
    // a block id in every line, so find the block the line is talking about instead:
    // 1. a #id in the line (exact), 2. the block whose title/target shares the most
    // words with it, ignoring ids and filler.
    static Block? BlockForLine(string line, List<Block> blocks)
    {
        // The first #number in the line wins, when a block with that id is in the list. An id that
        // matches no block falls through to word matching.
        var m = System.Text.RegularExpressions.Regex.Match(line, @"#(\d+)");
        if (m.Success && long.TryParse(m.Groups[1].Value, out var id))
            if (blocks.FirstOrDefault(b => b.Id == id) is { } exact) return exact;
        // Words are runs of at least four letters, digits, dots or hyphens, with dots and hyphens
        // trimmed from the ends. For example, "Reply to the invoice email" gives "reply",
        // "invoice" and "email".
        var words = System.Text.RegularExpressions.Regex.Matches(line.ToLowerInvariant(), @"[a-z0-9][a-z0-9.\-]{3,}")
            .Select(x => x.Value.Trim('.', '-')).Where(w => w.Length >= 4).Distinct().ToList();
        if (words.Count == 0) return null;
        // Because bestScore starts at 1 and the test is strictly greater, a block needs at least
        // two shared words to be chosen. On a tie the earliest block in the list is kept.
        Block? best = null; int bestScore = 1;
        foreach (var b in blocks)
        {
            // Contains is a substring test, so "port" also counts inside "report".
            var hay = $"{b.Title} {b.Target} {b.AppName} {b.WindowTitle}".ToLowerInvariant();
            var score = words.Count(w => hay.Contains(w));
            if (score > bestScore) { bestScore = score; best = b; }
        }
        return best;
    }

    /// <summary>
    /// Builds one reminder card. Its text is the line without ids, and its actions appear only for
    /// a matched block. The Done button is always present.
    /// </summary>
    private FrameworkElement RemindCard(string line, List<Block> blocks)
    {
        var b = BlockForLine(line, blocks);
        // Strips "#12" and "[#12]" ids, and the space before them, from what the user reads.
        var text = System.Text.RegularExpressions.Regex.Replace(line, @"\s*\[?#\d+\]?", "").Trim();
        var card = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 9, 12, 10), Margin = new Thickness(0, 0, 0, 7),
            Background = Ui.Brush("#1E1A12"), BorderBrush = Ui.Brush("#5A4526"), BorderThickness = new Thickness(1) };
        var col = new StackPanel();
        var head = new DockPanel();
        var sun = new TextBlock { Text = "☀", FontSize = 13, Foreground = Ui.Brush("#F4B860"), Margin = new Thickness(0, 1, 8, 0), VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(sun, Dock.Left);
        head.Children.Add(sun);
        head.Children.Add(new TextBlock { Text = text, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#FFE7C2"), TextWrapping = TextWrapping.Wrap });
        col.Children.Add(head);
        var acts = new WrapPanel { Margin = new Thickness(21, 7, 0, 0) };
        if (b is not null)
        {
            acts.Children.Add(ActBtn("↗  Pick it up", "Open “" + b.Title + "” right where you left off", () => _resume(b)));
            acts.Children.Add(ActBtn("⛓  Its chain", "Open the chain it lives in, on the second stage", () => _open(b)));
            // Remind me — the lead comes back at the time chosen.
            Border? remindBtn = null;
            remindBtn = ActBtn("⏰  Remind me", "Pick when ZalveMex should bring this back to you", () => _remind(b, remindBtn!));
            acts.Children.Add(remindBtn);
        }
        acts.Children.Add(ActBtn("✓  Done", "Dealt with — it leaves this day's list", () =>
        {
            // The key comes from the raw line, ids included, which RemindKey removes. That way it
            // equals the key Fill computes when it filters pending reminders.
            MarkDone?.Invoke(_day, RemindKey(line));
            // Remembered for the undo strip.
            _justDone = (_day, RemindKey(line), text);
            // The redraw drops this card, because DoneFor now holds its key, and shows the undo
            // strip from _justDone.
            if (_brief is not null) Fill(_brief, _blocks);
        }, true));
        col.Children.Add(acts);
        card.Child = col;
        return card;
    }

    /// <summary>A small filled action, the same family as the app's other buttons.</summary>
    private static Border ActBtn(string text, string tip, Action click, bool green = false)
    {
        var bg = green ? "#15301F" : "#2A2317"; var hov = green ? "#1F4A2F" : "#3D321F";
        var b = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 4, 11, 5), Margin = new Thickness(0, 0, 7, 0),
            Cursor = Cursors.Hand, Background = Ui.Brush(bg), BorderBrush = Ui.Brush(green ? "#3F8A5F" : "#7A5E33"), BorderThickness = new Thickness(1), ToolTip = tip,
            Child = new TextBlock { Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush(green ? "#A8F0C8" : "#FFD9A0") } };
        b.MouseEnter += (_, _) => b.Background = Ui.Brush(hov);
        b.MouseLeave += (_, _) => b.Background = Ui.Brush(bg);
        b.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
        return b;
    }

    /// <summary>
    /// The opener follows the current clock, not the day shown: before 5 it is "Hi there", then
    /// 5–11 morning, 12–16 afternoon, and 17 onward evening. The second sentence names yesterday,
    /// today, or the weekday and date.
    /// </summary>
    private void FillGreeting()
    {
        _greet.Children.Clear();
        var hour = DateTime.Now.Hour;
        var opener = hour < 5 ? "Hi there" : hour < 12 ? "Good morning" : hour < 17 ? "Good afternoon" : "Good evening";
        var when = _day.Date == DateTime.Today.AddDays(-1) ? "Here's how yesterday went."
            : _day.Date == DateTime.Today ? "Here's your day so far."
            : $"Here's your {_day:dddd, MMMM d}.";
        // A null delegate and an empty name are treated alike: no name, so the prompt may appear.
        string name = CallName?.Invoke() ?? "";
        if (name.Length > 0)
        {
            _greet.Children.Add(new TextBlock { Text = $"{opener}, {name}. {when}", FontSize = 15, FontStyle = FontStyles.Italic, Foreground = Ui.Brush("#F4B860") });
            return;
        }
        _greet.Children.Add(new TextBlock { Text = opener + "! " + when, FontSize = 15, FontStyle = FontStyles.Italic, Foreground = Ui.Brush("#F4B860") });
        if (SaveCallName is null) return;
        // Nothing to greet anyone with, so ask once — and mention that this is what
        // ZalveMex calls you whenever it talks to you.
        TextBox? box = null;
        box = new TextBox { Width = 170, FontSize = 13, Padding = new Thickness(8, 3, 8, 3),
            Background = Ui.Brush("#0E1522"), Foreground = Ui.Brush("#F2F6FC"), BorderBrush = Ui.Brush("#33507A"),
            CaretBrush = Ui.Brush("#F4B860"), MaxLength = 30, VerticalAlignment = VerticalAlignment.Center };
        // async void, fired from Return or the Save button. Blank input is ignored. After
        // SaveCallName, FillGreeting redraws at once and so drops the prompt once CallName returns
        // the saved name. The day is then rewritten with force and reloaded.
        async void save()
        {
            var n = box.Text.Trim();
            if (n.Length == 0) return;
            SaveCallName!(n);
            FillGreeting();
            _sourceTb.Text = $"Rewriting this day for {n}…";
            try { await _write(_day, true); } catch { }
            ShowDay(_day);
        }
        box.KeyDown += (_, e) => { if (e.Key == Key.Return) { e.Handled = true; save(); } };
        // The tooltip adds the Send remark only when MainWindow.PeerSendEnabled is true.
        var ok = ActBtn("Save", MainWindow.PeerSendEnabled
            ? "ZalveMex will use this name when it talks to you (it's also your call name when you Send)"
            : "ZalveMex will use this name when it talks to you", save);
        ok.Margin = new Thickness(8, 0, 0, 0);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 7, 0, 0) };
        row.Children.Add(new TextBlock { Text = "What should I call you?", FontSize = 13, Foreground = Ui.Brush("#DCE6F3"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
        row.Children.Add(box);
        row.Children.Add(ok);
        _greet.Children.Add(row);
    }

    /// <summary>
    /// Builds one clickable row and, as a side effect, appends the block's id to _shown, which is
    /// what keeps the footer count and LOAD UP in step with the screen. Key rows get bold titles
    /// and a fixed highlight; the others alternate by even.
    /// </summary>
    private FrameworkElement Row(Block b, bool key, bool even)
    {
        _shown.Add(b.Id);
        var thumb = new Border { Width = 260, Height = 150, CornerRadius = new CornerRadius(8), Background = Ui.Brush("#1B2740"), Margin = new Thickness(0, 0, 14, 0),
            ClipToBounds = true, BorderBrush = Ui.Brush("#2E4468"), BorderThickness = new Thickness(1) };
        // The Border's CornerRadius does not clip its child image, so a rounded clip of the same
        // size is set to keep the picture's corners round.
        thumb.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, 260, 150), 8, 8);
        var path = MainWindow.FacePathOf(b);
        if (path is not null)
        {
            // Decoding a shot takes tens of ms — the day brief shows dozens of rows,
            // and decoding them all on the UI thread means the window is slow to open
            // and stutters as rows arrive. Decode on a worker, show when ready.
            var p = path;
            var container = thumb;
            // Runs without being awaited. If the row is replaced before decoding ends, the image
            // is set on a thumb that is no longer shown.
            _ = Task.Run(() =>
            {
                try
                {
                    var bmp = ShotCrypto.LoadBitmapMax(p, 640);
                    if (bmp == null) return;
                    // Freezing makes the bitmap usable from the UI thread, which did not create
                    // it; without it, setting it as an Image source would throw.
                    bmp.Freeze();
                    Dispatcher.BeginInvoke(() => container.Child = new Image
                    { Source = bmp, Stretch = Stretch.UniformToFill, VerticalAlignment = VerticalAlignment.Top });
                }
                catch { /* leave the plain thumb */ }
            });
        }
        // Web targets show just the host, other targets just the file name, and rows with no
        // target show the window title.
        var where = !string.IsNullOrWhiteSpace(b.Target) ? (b.Target.StartsWith("http") ? SiteOf(b.Target) : Path.GetFileName(b.Target))
                 : b.WindowTitle;
        var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        col.Children.Add(new TextBlock { Text = b.Title, FontSize = 16, FontWeight = key ? FontWeights.Bold : FontWeights.SemiBold,
            Foreground = Ui.Brush(key ? "#F6FAFF" : "#D6E1F0"), TextWrapping = TextWrapping.Wrap, MaxHeight = 44, TextTrimming = TextTrimming.CharacterEllipsis });
        col.Children.Add(new TextBlock { Text = $"{b.CreatedLocal:h:mm tt}  ·  {b.AppName}  ·  {where}", FontSize = 13,
            Foreground = Ui.Brush("#A9B8CE"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        var excerpt = (b.OcrText ?? "").Replace('\n', ' ').Trim();
        if (excerpt.Length > 0)
            col.Children.Add(new TextBlock { Text = excerpt.Length > 160 ? excerpt[..160] + "…" : excerpt, FontSize = 11,
                Foreground = Ui.Brush("#6E7F98"), TextWrapping = TextWrapping.Wrap, MaxHeight = 34, Margin = new Thickness(0, 4, 0, 0) });
        var resume = SmallBtn("↗  resume", () => _resume(b));
        resume.ToolTip = "Reopen this exactly where you left off";
        // Declared before assignment, so the click lambda can hand the button itself to _remind.
        Border? remindBtn2 = null;
        remindBtn2 = SmallBtn("⏰  remind", () => _remind(b, remindBtn2!));
        remindBtn2.ToolTip = "Remind me about this — tonight, tomorrow, the weekend…";
        var actions = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 2, 0) };
        resume.Margin = new Thickness(0, 0, 0, 6);
        remindBtn2.Margin = new Thickness(0);
        actions.Children.Add(resume);
        actions.Children.Add(remindBtn2);
        var inner = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(thumb, Dock.Left); DockPanel.SetDock(actions, Dock.Right);
        inner.Children.Add(thumb); inner.Children.Add(actions); inner.Children.Add(col);
        // Key rows keep one fixed colour; other rows alternate between two shades by position.
        var restBg = key ? Ui.Brush("#1A2236") : even ? Ui.Brush("#121A2A") : Ui.Brush("#0E1522");
        var restBorder = key ? Ui.Brush("#3A4F78") : Ui.Brush("#1C2942");
        var row = new Border { Child = inner, Padding = new Thickness(8, 6, 10, 6), CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 0, 0, 5), Background = restBg, BorderBrush = restBorder, BorderThickness = new Thickness(1.2),
            Cursor = Cursors.Hand, ToolTip = "Open the chain this lives in — on the stage, with this block in focus" };
        row.MouseEnter += (_, _) => { row.Background = Ui.Brush("#27405E"); row.BorderBrush = Ui.Brush("#F4B860"); thumb.BorderBrush = Ui.Brush("#F4B860"); };
        row.MouseLeave += (_, _) => { row.Background = restBg; row.BorderBrush = restBorder; thumb.BorderBrush = Ui.Brush("#2E4468"); };
        // Handled, so the click does not also reach the window's drag handler or any parent. The
        // buttons in actions handle their own clicks first.
        row.MouseLeftButtonUp += (_, e) => { e.Handled = true; _open(b); };
        return row;
    }

    internal static string SiteOf(string url)
    {
        try { return new Uri(url).Host.Replace("www.", ""); } catch { return url; }
    }
}
