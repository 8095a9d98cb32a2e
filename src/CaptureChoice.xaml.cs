using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Recall;

public partial class CaptureChoice : Window
{
    // Suggested chains: the lead first, then other likely ones. Picking one only
    // changes where this pop-up's capture goes.
    private readonly IReadOnlyList<ChainSuggestion> _suggestions;
    /// <summary>
    /// Set on the first Choose so that later calls do nothing. Close raises Deactivated, and Escape
    /// can come after a button click, so without this flag the first Result would be overwritten by
    /// Cancel.
    /// </summary>
    private bool _closing;
    // the Remind pop-up is a dialog ON TOP of this one — it must not read as "the
    // user backed out" and close this chooser while they are editing
    private bool _holdOpen;
    public sealed record ChainOption(long Id, string Title);
    public sealed record ChainSuggestion(long Id, string Title, string Reason, bool IsLead);

    private const string PillIdle       = "⏰  REMIND ME";
    private const string PillTipAsleep  = "Type the note first — then pick a time and the reminder attaches when you press CAPTURE";
    private const string PillTipAwake   = "Set a time — the reminder attaches to the note when you press CAPTURE";
    private const string PillTipSet     = "Reminder held — click to change it, ✕ drops it; it attaches when you press CAPTURE";
    public CaptureKind Result { get; private set; } = CaptureKind.Cancel;

    /// <summary>
    /// A text that is blank, not a number, zero or negative falls back to 3 seconds. For example
    /// "0" or "abc" gives 3, and " 2.5 " gives 2.5.
    /// </summary>
    public double IntervalSeconds =>
        double.TryParse(SecsBox.Text.Trim(), out var v) && v > 0 ? v : 3;

    // the chain THIS popup's captures go to
    public long SelectedChainId => _selectedChainId;
    private long _selectedChainId;
    private readonly IReadOnlyList<ChainOption> _chains;
    private readonly bool _pro;
    // opened to set a reminder: the idea box takes the focus first
    private readonly bool _startWithReminder;
    public string? NewChainTitle { get; private set; }
    public string IdeaText => IdeaBox.Text.Trim();
    /// <summary>Always empty.</summary>
    public string? MusicUrl => "";
    public ReminderMode ReminderMode   { get; private set; }
    public ReminderRepeat ReminderRepeat { get; private set; }
    // every moment the reminder fires
    public List<DateTime> ReminderDues { get; } = new();
    /// <summary>Whether the pop-up carries a reminder.</summary>
    public bool HasReminder => ReminderDues.Count > 0;
    public int ReminderEvery  { get; private set; }
    public int ReminderTimes  { get; private set; }
    /// <summary>Whether the reminder also loads its chain.</summary>
    public bool ReminderLoadChain { get; private set; }

    public CaptureChoice(string presetSeconds,
                         IReadOnlyList<ChainOption> chains, long activeChainId,
                         bool pro = true,
                         IReadOnlyList<ChainSuggestion>? suggestions = null,
                         bool startWithReminder = false)
    {
        InitializeComponent();
        _startWithReminder = startWithReminder;

        SecsBox.Text = presetSeconds;
        _chains = chains;
        _suggestions = suggestions ?? Array.Empty<ChainSuggestion>();
        // the lead suggestion (else the first one) picks the chain; without
        // suggestions the active chain stands in and is shown in the box
        var lead = _suggestions.FirstOrDefault(s => s.IsLead) ?? _suggestions.FirstOrDefault();
        // Without suggestions the active chain is selected. With suggestions the lead is selected
        // even though the box stays empty, so the placeholder shows while a chain is already
        // chosen.
        _selectedChainId = lead?.Id ?? activeChainId;
        ChainBox.Text = "";
        if (lead == null)
            ChainBox.Text = chains.FirstOrDefault(c => c.Id == activeChainId)?.Title ?? "";
        PaintChips();
        Loaded += (_, _) =>
        {
            // opened for a reminder: the caret goes to the idea, not the chain
            var first = _startWithReminder ? (Control)IdeaBox : ChainBox;
            // Focus and Keyboard.Focus are both called so that the caret lands in the chosen box
            // as soon as the window is shown.
            first.Focus();
            Keyboard.Focus(first);
        };
        _pro = pro;
        // Free users keep an enabled button, so the click still reaches SongPick_Click and records
        // the gate.
        if (!_pro)
        {
            // free: the song pick shows as locked
            SongPickBtn.Opacity = 0.42;
            SongPickBadge.Visibility = Visibility.Visible;
            SongPickBtn.ToolTip = "PRO — enter a key in Settings and this wakes up";
        }
        // click-away backs out, except while the reminder dialog is open
        Deactivated += (_, _) => { if (!_holdOpen) Choose(CaptureKind.Cancel); };
        // save a render of the window as it is shown
        ContentRendered += (_, _) =>
        {
            try
            {
                // Nothing is saved when the window has no measured size yet.
                if (Content is not FrameworkElement fe || fe.ActualWidth < 1) return;
                var b = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    (int)Math.Ceiling(fe.ActualWidth), (int)Math.Ceiling(fe.ActualHeight),
                    96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                b.Render(fe);
                var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
                png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(b));
                // File.Create does not create missing folders. If the folder is absent, the catch
                // below logs the failure.
                using var fs = System.IO.File.Create(System.IO.Path.Combine(
                    System.IO.Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData), "TotalRecall"),
                    "capture_choice_render.png"));
                png.Save(fs);
                Log.Write("CaptureChoice self-render saved");
            }
            catch (Exception ex) { Log.Write("CaptureChoice render dump failed: " + ex.Message); }
        };
    }

    // ── the chain box: type to filter or create, or pick a row.

    private void Chain_Focus(object s, KeyboardFocusChangedEventArgs e)
    {
        ChainBox.SelectAll();
        RebuildChainRows();
    }

    // a click on the unfocused box only focuses it, so the selection made on
    // focus stays
    private void Chain_Down(object s, MouseButtonEventArgs e)
    {
        // The first click only focuses the box and is swallowed, so the SelectAll from Chain_Focus
        // survives. Later clicks place the caret as usual.
        if (ChainBox.IsKeyboardFocused) return;   // already editing: an ordinary caret click
        ChainBox.Focus();
        e.Handled = true;
    }

    private void Chain_Blur(object s, KeyboardFocusChangedEventArgs e) => CloseChainList();

    private void Chain_Typed(object s, TextChangedEventArgs e)
    {
        ChainPlaceholder.Visibility = string.IsNullOrEmpty(ChainBox.Text)
            ? Visibility.Visible : Visibility.Collapsed;
        // PickChain and the constructor set Text while the box holds no focus. Without this guard,
        // picking a "Create" row would clear the NewChainTitle it had just set and hide the NEW
        // badge.
        if (!ChainBox.IsKeyboardFocusWithin) return;   // programmatic set — not "creating"
        // Typing throws away a pending create and leaves _selectedChainId as it was until a row or
        // chip is picked again.
        NewChainTitle = null;                           // typed → an existing chain again
        ChainNewBadge.Visibility = Visibility.Collapsed;
        RebuildChainRows();
    }

    private void Chain_Key(object s, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && ChainRows.Children.Count > 0)
        {
            if (ChainRows.Children[0] is Button first)
            {
                e.Handled = true;
                // Enter picks the first row even when that row is the "Create" row, which happens
                // when no title matches the query.
                first.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));   // Enter picks the first row
                return;
            }
        }
        if (e.Key == Key.Escape && ChainList.Visibility == Visibility.Visible)
        {
            e.Handled = true;
            CloseChainList();
            // Clearing focus also runs Chain_Blur. The typed text stays in the box, but the
            // selected chain changes only through PickChain.
            Keyboard.ClearFocus();              // close the list without discarding what's there
        }
    }

    private void RebuildChainRows()
    {
        ChainRows.Children.Clear();
        var q = ChainBox.Text.Trim();
        // While the query is empty and there are suggestions, the chips are the only picker.
        // Without suggestions, an empty query lists the first six chains.
        if (q.Length == 0 && _suggestions.Count > 0)
        {
            // empty query + likely chains → the chips ARE the picker; no list
            ChainList.Visibility = Visibility.Collapsed;
            return;
        }
        // Matching is a case-insensitive substring match, and at most six rows are shown. The
        // create row below can add a seventh.
        foreach (var c in _chains.Where(c => q.Length == 0
                || c.Title.Contains(q, StringComparison.OrdinalIgnoreCase)).Take(6))
        {
            var row = MakeChainRow(c.Title, false);
            var id = c.Id; var title = c.Title;
            row.Click += (_, _) => PickChain(id, title, created: false);
            ChainRows.Children.Add(row);
        }
        // no chain by exactly this name: offer to create it
        if (q.Length > 0 && !_chains.Any(c => c.Title.Equals(q, StringComparison.OrdinalIgnoreCase)))
        {
            var create = MakeChainRow("+  Create \"" + q + "\"", true);
            // A new chain is given id 0. Callers should read NewChainTitle, not SelectedChainId,
            // whenever that title is set.
            create.Click += (_, _) => PickChain(0, q, created: true);
            ChainRows.Children.Add(create);
        }
        ChainList.Visibility = ChainRows.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // one row template for the chain rows and the create row
    private Button MakeChainRow(string text, bool isCreate) => new()
    {
        Style = (Style)FindResource("ChainRow"),
        Content = new TextBlock { Text = text, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(isCreate
                ? Color.FromRgb(143, 227, 168) : Colors.White),
            TextTrimming = TextTrimming.CharacterEllipsis },
    };

    private void PickChain(long id, string title, bool created)
    {
        ChainBox.Text = title;
        _selectedChainId = id;
        NewChainTitle = created ? title : null;
        ChainNewBadge.Visibility = created ? Visibility.Visible : Visibility.Collapsed;
        CloseChainList();
        // Clearing focus closes the list and keeps the next Chain_Typed from treating the text set
        // above as typing.
        Keyboard.ClearFocus();
        PaintChips();
    }

    private void CloseChainList() => ChainList.Visibility = Visibility.Collapsed;

    // ── suggested chains: a chip sets the chain for this pop-up's capture only.
    private void PaintChips()
    {
        SuggestRow.Children.Clear();
        SuggestRow.Visibility = _suggestions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var s in _suggestions)
        {
            // A chip shows as selected only when no new chain is pending, because a pending create
            // uses id 0.
            bool on = s.Id == _selectedChainId && NewChainTitle == null;
            var name = new TextBlock { Text = s.Title, FontSize = 12.5, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(on ? Colors.White : Color.FromRgb(220, 230, 244)),
                TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 190 };
            // the reason line
            var why = new TextBlock { Text = s.Reason, FontSize = 10.5,
                Margin = new Thickness(0, 1, 0, 0),
                Foreground = new SolidColorBrush(on ? Color.FromRgb(191, 214, 245) : Color.FromRgb(143, 163, 194)),
                TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 190 };
            var body = new StackPanel();
            body.Children.Add(name);
            body.Children.Add(why);
            var chip = new Border
            {
                CornerRadius = new CornerRadius(11), Padding = new Thickness(13, 6, 13, 7),
                Margin = new Thickness(0, 0, 8, 0), Cursor = System.Windows.Input.Cursors.Hand, Tag = s,
                Background = new SolidColorBrush(on ? Color.FromRgb(36, 61, 102) : Color.FromRgb(26, 37, 55)),
                BorderBrush = new SolidColorBrush(on ? Color.FromRgb(90, 155, 232) : Color.FromRgb(51, 65, 90)),
                BorderThickness = new Thickness(on ? 1.6 : 1.2),
                Child = body, ToolTip = on ? "Selected — every capture on this popup lands here"
                                          : "Click to save into this chain instead"
            };
            if (on) chip.Effect = new DropShadowEffect { Color = Color.FromRgb(90, 155, 232),
                BlurRadius = 14, ShadowDepth = 0, Opacity = 0.45 };
            // The hover colour is skipped on the selected chip so its highlight stays. Every pick
            // repaints all chips anyway.
            chip.MouseEnter += (o, _) => { if (((Border)o).Tag is ChainSuggestion sg && sg.Id != _selectedChainId)
                ((Border)o).Background = new SolidColorBrush(Color.FromRgb(34, 48, 74)); };
            chip.MouseLeave += (o, _) => { if (((Border)o).Tag is ChainSuggestion sg && sg.Id != _selectedChainId)
                ((Border)o).Background = new SolidColorBrush(Color.FromRgb(26, 37, 55)); };
            var id = s.Id; var title = s.Title;
            // Handled stops the click from reaching anything behind the chip.
            chip.MouseLeftButtonDown += (_, e) => { e.Handled = true; PickChain(id, title, false); };
            SuggestRow.Children.Add(chip);
        }
    }

    // Sets, changes or drops the reminder held on this pop-up; it attaches to
    // the note when the note is captured.
    private void Remind_Click(object sender, RoutedEventArgs e)
    {
        // the reminder being edited, or none yet
        var start = HasReminder ? new Reminder
        {
            DueUtc = ReminderDues[0], Mode = ReminderMode,
            Repeat = ReminderRepeat, EveryMinutes = ReminderEvery, Times = ReminderTimes
        } : null;
        // keep this pop-up open while the dialog is up
        _holdOpen = true;
        // _holdOpen has to be true before ShowDialog. Opening the owned dialog deactivates this
        // window, and the Deactivated handler would otherwise cancel and close it under the
        // dialog.
        var dlg = new ReminderDialog(Toast.PullUp, start) { Owner = this };
        // the chain the reminder can load: a new chain's title, else the selected one
        var rideChain = !string.IsNullOrWhiteSpace(NewChainTitle) ? NewChainTitle!.Trim()
            : _chains.FirstOrDefault(ch => ch.Id == _selectedChainId)?.Title;
        if (!string.IsNullOrWhiteSpace(rideChain))
            dlg.OfferLoadChain(rideChain!, ReminderLoadChain || !HasReminder);
        bool ok = dlg.ShowDialog() == true;
        // The flag is cleared only after the dialog returns. Activate then gives this window focus
        // back, so a later click-away cancels as usual.
        _holdOpen = false;
        Activate();
        // If the dialog is dismissed, a held reminder stays exactly as it was.
        if (!ok) return;
        if (dlg.RemoveRequested)                        // ✕ means don't remind
        {
            ClearPendingReminder(); return;
        }
        ReminderDues.Clear();
        // A dialog that gives no list of due times still yields one due time, so HasReminder is
        // true after every confirmed edit.
        if (dlg.DueList.Count > 0) ReminderDues.AddRange(dlg.DueList);
        else ReminderDues.Add(dlg.DueUtc);
        ReminderMode   = dlg.Mode;
        ReminderRepeat = dlg.Repeat;
        ReminderEvery  = dlg.EveryMinutes;
        ReminderTimes  = dlg.Times;
        ReminderLoadChain = dlg.LoadChainWanted;
        // The pill always shows the first due time in local time, such as "⏰  Tue 3:05 PM",
        // followed by the repeat in words when there is one.
        var next = ReminderDues[0].ToLocalTime();
        RemindPillText.Text = $"⏰  {next:ddd h:mm tt}"
            + (ReminderRepeat == ReminderRepeat.None
                ? "" : " · " + ReminderMath.Words(new Reminder { Repeat = ReminderRepeat, EveryMinutes = ReminderEvery }));
        RemindClear.Visibility  = Visibility.Visible;
        RemindPill.ToolTip      = PillTipSet;
    }

    // ✕ beside the pill — drop the reminder without re-opening the dialog
    private void RemindClear_Click(object sender, RoutedEventArgs e) => ClearPendingReminder();

    private void ClearPendingReminder()
    {
        ReminderDues.Clear();
        RemindPillText.Text     = PillIdle;
        RemindClear.Visibility  = Visibility.Collapsed;
        // The tooltip follows whether the pill is enabled, because this method runs both from the
        // ✕ button and when the idea box is emptied.
        RemindPill.ToolTip      = RemindPill.IsEnabled ? PillTipAwake : PillTipAsleep;
    }

    // the reminder needs a typed idea; emptying the box drops a held one
    private void Idea_Typed(object sender, TextChangedEventArgs e)
    {
        bool typed = IdeaBox.Text.Trim().Length > 0;
        RemindPill.IsEnabled = typed;
        RemindPill.Opacity   = typed ? 1.0 : 0.42;
        // Emptying the box drops a held reminder, which cannot outlive its note. When no reminder
        // is held, only the tooltip is updated.
        if (!typed && HasReminder) ClearPendingReminder();
        else if (!HasReminder) RemindPill.ToolTip = typed ? PillTipAwake : PillTipAsleep;
    }

    // the whole box is the target and any click-down selects its value
    private void Secs_Down(object sender, MouseButtonEventArgs e)
    { SecsBox.Focus(); SecsBox.SelectAll(); e.Handled = true; }

    // Enter in the seconds box starts the timer — the whole flow without the mouse
    private void Secs_Key(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { e.Handled = true; Choose(CaptureKind.Interval); }
    }

    private void Choose(CaptureKind k)
    {
        if (_closing) return;
        _closing = true;
        Result = k;
        Close();
    }

    // files the typed idea; with an empty box it just focuses the box
    private void Idea_Click(object sender, RoutedEventArgs e)
    {
        // An empty note never closes the pop-up, whether it comes from the button or from
        // Ctrl+Enter.
        if (IdeaBox.Text.Trim().Length == 0) { IdeaBox.Focus(); return; }
        Choose(CaptureKind.Idea);
    }

    // Ctrl+Enter in the idea box files the note
    private void Idea_Key(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            e.Handled = true;
            // Plain Enter is not handled here, so it reaches the box and adds a new line because
            // AcceptsReturn is set.
            Idea_Click(sender, e);   // empty box still just focuses it
        }
    }

    /// <summary>Set when a free user clicks a pro-only option.</summary>
    public string? GateHit { get; private set; }

    // pro picks a song; free only records which gate was hit
    private void SongPick_Click(object sender, RoutedEventArgs e)
    {
        if (_pro)
        {
            Choose(CaptureKind.SongPick);
            return;
        }
        // A free user gets only GateHit. The pop-up stays open and Result is unchanged.
        GateHit = "song-pick";
    }

    private void ClipWatch_Click(object sender, RoutedEventArgs e) => Choose(CaptureKind.ClipWatch);
    private void Mp3Watch_Click(object sender, RoutedEventArgs e)  => Choose(CaptureKind.Mp3Watch);
    private void Pointer_Click(object sender, RoutedEventArgs e)   => Choose(CaptureKind.Pointer);
    private void Voice_Click(object sender, RoutedEventArgs e)     => Choose(CaptureKind.Voice);

    private void Full_Click(object sender, RoutedEventArgs e)     => Choose(CaptureKind.FullScreen);
    private void Box_Click(object sender, RoutedEventArgs e)       => Choose(CaptureKind.Box);
    private void Point_Click(object sender, RoutedEventArgs e)     => Choose(CaptureKind.Point);
    private void Interval_Click(object sender, RoutedEventArgs e)  => Choose(CaptureKind.Interval);
    private void Video_Click(object sender, RoutedEventArgs e)     => Choose(CaptureKind.Video);
    private void Element_Click(object sender, RoutedEventArgs e)   => Choose(CaptureKind.Element);
    private void Email_Click(object sender, RoutedEventArgs e)     => Choose(CaptureKind.Email);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape that the chain box handles while its list is open never gets here. Only an
        // unhandled Escape cancels.
        if (e.Key == Key.Escape) Choose(CaptureKind.Cancel);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Choose(CaptureKind.Cancel);
}
