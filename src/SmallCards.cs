using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Recall;

/// <summary>A small toast in the work area's bottom-right corner: a heading and a line; a click
/// runs its action with the block it is about; it leaves by itself after ten seconds.</summary>
public sealed class NudgeToast : Window
{
    readonly DispatcherTimer _life = new() { Interval = TimeSpan.FromSeconds(10) };

    public NudgeToast(string head, string body, Block? block, Action<Block?>? click)
    {
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; AllowsTransparency = true;
        Background = Brushes.Transparent; Topmost = true; ShowInTaskbar = false; ShowActivated = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        var text = new StackPanel { MaxWidth = 340 };
        text.Children.Add(new TextBlock { Text = head, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#F5A524") });
        text.Children.Add(new TextBlock { Text = body, FontSize = 13, Foreground = Ui.Brush("#E8EDF4"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
        var card = new Border
        {
            Child = text, Padding = new Thickness(14, 10, 14, 12), Margin = new Thickness(10), CornerRadius = new CornerRadius(12),
            Background = Ui.Brush("#F01A2433"), BorderBrush = Ui.Brush("#2B3A52"), BorderThickness = new Thickness(1),
            Cursor = click != null ? Cursors.Hand : Cursors.Arrow
        };
        card.MouseLeftButtonUp += (_, _) => { _life.Stop(); Close(); click?.Invoke(block); };
        card.MouseEnter += (_, _) => _life.Stop();
        card.MouseLeave += (_, _) => _life.Start();
        Content = card;
        Loaded += (_, _) =>
        {
            var wa = SystemParameters.WorkArea;
            Left = wa.Right - ActualWidth - 8;
            Top = wa.Bottom - ActualHeight - 8;
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
            _life.Start();
        };
        _life.Tick += (_, _) => { _life.Stop(); Close(); };
    }

    /// <summary>A reminder coming up soon: when it rings and what it is about.</summary>
    public NudgeToast(Block? block, Reminder r, Action<Block?> open)
        : this($"⏰ In {Math.Max(1, (int)Math.Ceiling((r.DueUtc - DateTime.UtcNow).TotalMinutes))} min · {r.DueUtc.ToLocalTime():t}",
               string.IsNullOrWhiteSpace(r.Message) ? block?.Title ?? "A reminder" : r.Message, block, open)
    { }
}

/// <summary>The big flip clock's window helpers.</summary>
public static class ClockCard
{
    /// <summary>Brings the clock window forward with a short shake, so the eye finds it.</summary>
    public static void WakeUp(Window win)
    {
        if (win.WindowState == WindowState.Minimized) win.WindowState = WindowState.Normal;
        win.Activate();
        double left = win.Left;
        var shake = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(360), FillBehavior = FillBehavior.Stop };
        foreach (var (ms, dx) in new[] { (0, 0.0), (60, -8.0), (120, 8.0), (180, -6.0), (240, 6.0), (300, -3.0), (360, 0.0) })
            shake.KeyFrames.Add(new LinearDoubleKeyFrame(left + dx, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms))));
        win.BeginAnimation(Window.LeftProperty, shake);
    }
}

/// <summary>"Pick a time…": a small dialog with a date and a time, opened just under a given
/// screen top; returns the chosen local time, or null when cancelled.</summary>
public static class DateTimePickHost
{
    public static DateTime? Ask(double top)
    {
        var start = DateTime.Now.AddHours(1);
        var date = new DatePicker { SelectedDate = start.Date, DisplayDateStart = DateTime.Today, FontSize = 14, Margin = new Thickness(0, 0, 0, 8) };
        var time = new TextBox { Text = start.ToString("HH:mm"), FontSize = 16, Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
        var err = new TextBlock { Foreground = Ui.Brush("#D9483B"), FontSize = 12, Margin = new Thickness(0, 4, 0, 0) };
        DateTime? result = null;
        var win = new Window
        {
            Title = "Pick a time", SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.Manual, Topmost = true, ShowInTaskbar = false,
            Top = top, Left = Math.Max(0, SystemParameters.WorkArea.Right / 2 - 140)
        };
        var ok = new Button { Content = "Remind me then", IsDefault = true, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(12, 4, 12, 4) };
        ok.Click += (_, _) =>
        {
            if (date.SelectedDate is not DateTime d || !TimeSpan.TryParse(time.Text.Trim(), out var tod) || tod < TimeSpan.Zero || tod >= TimeSpan.FromDays(1))
            { err.Text = "Pick a day and a time like 18:30."; return; }
            var at = d.Date + tod;
            if (at <= DateTime.Now) { err.Text = "That time has passed — pick a later one."; return; }
            result = at;
            win.DialogResult = true;
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        buttons.Children.Add(ok); buttons.Children.Add(cancel);
        var body = new StackPanel { Margin = new Thickness(16) };
        body.Children.Add(date); body.Children.Add(time); body.Children.Add(err); body.Children.Add(buttons);
        win.Content = body;
        if (win.Top + 220 > SystemParameters.WorkArea.Bottom) win.Top = Math.Max(0, SystemParameters.WorkArea.Bottom - 220);
        return win.ShowDialog() == true ? result : null;
    }
}

/// <summary>Which music chain ticked songs go to: one of the given lists, or a new one.</summary>
public static class PlaylistPick
{
    public sealed record Result(bool Cancelled, bool NewList, Block? Chosen);

    public static Result Ask(Window owner, IReadOnlyList<Block> lists, int count)
    {
        var result = new Result(true, false, null);
        var win = new Window
        {
            Title = "Add to which music chain?", Owner = owner, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false
        };
        var body = new StackPanel { Margin = new Thickness(16), MinWidth = 300 };
        body.Children.Add(new TextBlock { Text = $"Add {count} song{(count == 1 ? "" : "s")} to…", FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
        foreach (var pl in lists)
        {
            var b = new Button { Content = "🎵 " + MainWindow.ListName(pl.Title), HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 0, 4) };
            var chosen = pl;
            b.Click += (_, _) => { result = new Result(false, false, chosen); win.DialogResult = true; };
            body.Children.Add(b);
        }
        var fresh = new Button { Content = "＋ A new music chain", HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 6, 0, 4) };
        fresh.Click += (_, _) => { result = new Result(false, true, null); win.DialogResult = true; };
        body.Children.Add(fresh);
        var cancel = new Button { Content = "Cancel", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 6, 0, 0) };
        body.Children.Add(cancel);
        win.Content = new ScrollViewer { Content = body, MaxHeight = 520, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        return win.ShowDialog() == true ? result : new Result(true, false, null);
    }
}

/// <summary>A block's card in a lane's grid: the element the reflow animation finds by its block.</summary>
public class BlockCard : ContentControl
{
    public Block Block { get; }
    /// <summary>This card's stagger in a reflow: how long it holds its old place before gliding.</summary>
    public int AnimDelayMs { get; set; }
    public BlockCard(Block block) { Block = block; }
}
