/*
 * Builds the calendar card and keeps its selection highlight and status line in step with the
 * selected day. BuildCalCard assembles the card and stores its live parts in fields: month and
 * year text, the previous and next buttons, the subtitle, a grid canvas holding a gradient
 * highlight (the puck), and the footer text. CalMovePuck and CalFootLoaded later read the shared
 * state (_calMonth, _calDay, _calChains, _calCounts, _calForTrail) to move that puck and rewrite
 * that footer. Both null-guard their targets, so calling them before BuildCalCard does nothing.
 * Mouse-wheel notches and the round buttons all route month changes through CalShowMonth.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Data.Sqlite;

namespace Recall;

// The calendar — the left lane, and on Trail the Working History itself.

public partial class MainWindow
{
    // — the ring & header area ——————————————————————————————————————————

    // Each cell is 46px with a 5px gutter, so a day sits on a 51px step.
    private void CalMovePuck(bool animate)
    {
        // Nothing to move until BuildCalCard has created the puck.
        if (_calPuck == null) return;

        // The puck is shown only when the selected day falls inside the month on screen; Hidden
        // hides it while it keeps its place in layout.
        bool inMonth = _calDay is DateTime day && day.Year == _calMonth.Year && day.Month == _calMonth.Month;
        _calPuck.Visibility = inMonth ? Visibility.Visible : Visibility.Hidden;
        if (!inMonth) return;

        // This treats _calMonth's weekday as the column of day 1, with Sunday as column 0.
        // Example: a month whose first day is a Wednesday (3), with day 10 selected, gives slot 3
        // + 10 - 1 = 12, so x = 5 × 51 = 255 and y = 1 × 51 = 51.
        int slot = (int)_calMonth.DayOfWeek + _calDay!.Value.Day - 1;
        double x = slot % 7 * 51.0;
        double y = slot / 7 * 51.0;

        // These casts depend on the order BuildCalCard uses: ScaleTransform at index 0 and
        // TranslateTransform at index 1. Reordering those children breaks this method.
        var group = (TransformGroup)_calPuck.RenderTransform;
        var move = (TranslateTransform)group.Children[1];
        var scale = (ScaleTransform)group.Children[0];

        if (!animate)
        {
            // A held animation overrides the local value, so any running slide is cleared first;
            // otherwise setting X and Y below would have no visible effect.
            move.BeginAnimation(TranslateTransform.XProperty, null);
            move.BeginAnimation(TranslateTransform.YProperty, null);
            move.X = x;
            move.Y = y;
            return;
        }

        // The puck slides to its new cell over 190 ms with an ease-out.
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        move.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(x, TimeSpan.FromMilliseconds(190)) { EasingFunction = ease });
        move.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(y, TimeSpan.FromMilliseconds(190)) { EasingFunction = ease });

        // At the same time a 260 ms pop runs: the puck shrinks to 0.9 by 90 ms, then a BackEase
        // returns it to 1.0 with a small overshoot. It scales around its centre because
        // RenderTransformOrigin is (0.5, 0.5).
        var pop = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(260) };
        pop.KeyFrames.Add(new EasingDoubleKeyFrame(0.9, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(90))));
        pop.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(260)),
            new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 }));
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
    }

    private void CalFoot(string text)
    {
        // Silently ignored if the footer does not exist yet.
        if (_calFoot != null) _calFoot.Text = text;
    }

    private void CalFootLoaded()
    {
        // First case: the selected day has a chain. Its block count comes from the _calCounts
        // cache when present; otherwise the store counts that one chain, and 0 is used if the
        // store returns no entry.
        if (_calDay is DateTime day && _calChains.TryGetValue(day, out long chain))
        {
            int blocks = _calCounts.TryGetValue(chain, out int known) ? known
                : _store.CountBlocksIn(new[] { chain }).TryGetValue(chain, out int counted) ? counted : 0;
            // The count uses N0, so it gets culture group separators (1234 becomes "1,234" in
            // en-US). Only exactly 1 takes the singular, so 0 reads "0 blocks".
            CalFoot($"{day:ddd, MMM d} · {blocks:N0} block{(blocks == 1 ? "" : "s")} · {(_calForTrail ? "in your Working History" : "on the 1st")}");
            return;
        }

        // Second case: in Trail mode, a picked day with no chain still gets its date, but no
        // count.
        if (_calForTrail && _calDay is DateTime picked)
        {
            CalFoot($"{picked:ddd, MMM d} · in your Working History");
            return;
        }

        // Third case: with nothing to report, the footer shows a prompt that matches the mode.
        CalFoot(_calForTrail ? "Click a day to see it in your Working History" : "Click a day to load its chain into the 1st");
    }

    private Border BuildCalCard()
    {
        // eyebrow
        var eyebrow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        // The chip is docked right and added before the label, because a DockPanel's last child
        // fills the remaining space.
        var noteChip = new Border
        {
            CornerRadius = new CornerRadius(9),
            BorderBrush = Ui.Brush("#E1662B"),
            BorderThickness = new Thickness(1.2),
            Padding = new Thickness(8, 1, 8, 2),
            Background = Ui.Brush("#1AE1662B"),
        };
        _calEyebrowNote = new TextBlock
        {
            Text = "opens in the 1st",
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("#F7B08A"),
        };
        noteChip.Child = _calEyebrowNote;
        DockPanel.SetDock(noteChip, Dock.Right);
        eyebrow.Children.Add(noteChip);
        eyebrow.Children.Add(new TextBlock
        {
            Text = "Y O U R   D A Y S",
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = Ui.Brush("#F0A070"),
            VerticalAlignment = VerticalAlignment.Center,
        });

        // month header
        var monthStops = new GradientStopCollection
        {
            new GradientStop(CalC("#9CC5FF"), 0),
            new GradientStop(CalC("#C4B5FD"), 0.55),
            new GradientStop(CalC("#FFA36E"), 1),
        };
        _calMonthText = new TextBlock
        {
            FontSize = 27,
            FontWeight = FontWeights.Black,
            VerticalAlignment = VerticalAlignment.Bottom,
            Foreground = CalFrozen(new LinearGradientBrush(monthStops, 0)),
        };
        _calYearText = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("#7F92B3"),
            Margin = new Thickness(9, 0, 0, 4),
            VerticalAlignment = VerticalAlignment.Bottom,
        };

        // Both arrows pass the step direction along with the new month.
        _calPrev = CalRound("‹", "Previous month", () => CalShowMonth(_calMonth.AddMonths(-1), -1));
        _calNext = CalRound("›", "Next month", () => CalShowMonth(_calMonth.AddMonths(1), 1));
        var today = CalChip("Today", "Today's chain", CalJumpToday);

        var nav = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        nav.Children.Add(_calPrev);
        nav.Children.Add(today);
        nav.Children.Add(_calNext);

        // As in the eyebrow, the docked nav must be added before the title so the title takes the
        // leftover width.
        var header = new DockPanel();
        DockPanel.SetDock(nav, Dock.Right);
        header.Children.Add(nav);
        var title = new StackPanel { Orientation = Orientation.Horizontal };
        title.Children.Add(_calMonthText);
        title.Children.Add(_calYearText);
        header.Children.Add(title);

        _calSub = new TextBlock
        {
            FontSize = 12.5,
            Foreground = Ui.Brush("#8EA0BE"),
            Margin = new Thickness(1, 3, 0, 14),
        };

        // weekday row
        var weekdays = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 7) };
        // The row starts on Sunday so its columns line up with the DayOfWeek offset used in
        // CalMovePuck.
        string[] names = { "SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT" };
        for (int i = 0; i < names.Length; i++)
        {
            bool weekend = i == 0 || i == 6;
            // Each label is 46 px wide with a 5 px gap after it (none after the last), which
            // reproduces the 51 px step the puck is placed on.
            weekdays.Children.Add(new TextBlock
            {
                Text = names[i],
                Width = 46,
                Margin = new Thickness(0, 0, i < 6 ? 5 : 0, 0),
                TextAlignment = TextAlignment.Center,
                FontSize = 9.5,
                FontWeight = FontWeights.Bold,
                Foreground = Ui.Brush(weekend ? "#6E7FA6" : "#7F92AB"),
            });
        }

        // the puck
        var puckStops = new GradientStopCollection
        {
            new GradientStop(CalC("#2D6CDF"), 0),
            new GradientStop(CalC("#7C3AED"), 0.62),
            new GradientStop(CalC("#F0763A"), 1.05),
        };
        // Hit testing is off so the puck never takes mouse input meant for whatever lies under it
        // on the grid.
        _calPuck = new Border
        {
            Width = 46,
            Height = 46,
            CornerRadius = new CornerRadius(12),
            IsHitTestVisible = false,
            Background = CalFrozen(new LinearGradientBrush(puckStops, new Point(0, 0), new Point(1, 1))),
            BorderBrush = Ui.Brush("#66FFFFFF"),
            BorderThickness = new Thickness(1),
            Effect = new DropShadowEffect { Color = CalC("#8B5CF6"), BlurRadius = 18, ShadowDepth = 0, Opacity = 0.85 },
            RenderTransformOrigin = new Point(0.5, 0.5),
        };
        // Scale is added before translate so the pop scales around the puck's own centre and its
        // offset is not scaled. CalMovePuck reads these children by index.
        var puckTransform = new TransformGroup();
        puckTransform.Children.Add(new ScaleTransform(1, 1));
        puckTransform.Children.Add(new TranslateTransform());
        _calPuck.RenderTransform = puckTransform;

        // The transparent background keeps empty areas of the canvas hit-testable. ClipToBounds is
        // off so the puck's glow can spill past the edges.
        _calGrid = new Canvas
        {
            Width = CalGridW,
            Height = CalGridH,
            ClipToBounds = false,
            Background = Brushes.Transparent,
        };
        // Added first, so later children of the canvas draw above it.
        _calGrid.Children.Add(_calPuck);

        // divider
        var dividerStops = new GradientStopCollection
        {
            new GradientStop(CalC("#002D6CDF"), 0),
            new GradientStop(CalC("#AA7C3AED"), 0.35),
            new GradientStop(CalC("#AAF0763A"), 0.7),
            new GradientStop(CalC("#00F0763A"), 1),
        };
        var divider = new Border
        {
            Height = 1,
            Margin = new Thickness(0, 14, 0, 11),
            Background = CalFrozen(new LinearGradientBrush(dividerStops, 0)),
        };

        // footer
        var keys = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        keys.Children.Add(CalKey("←"));
        keys.Children.Add(CalKey("→"));
        keys.Children.Add(new Border { Width = 4 });
        keys.Children.Add(CalKey("Esc"));

        _calFoot = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("#D5DEEE"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var dot = new Ellipse
        {
            Width = 7,
            Height = 7,
            Margin = new Thickness(1, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Fill = CalFrozen(new LinearGradientBrush(CalC("#7C3AED"), CalC("#F0763A"), 0)),
        };
        // Keys go right and the dot goes left; _calFoot is added last so it fills the middle and
        // is trimmed with an ellipsis when space runs short.
        var footer = new DockPanel();
        DockPanel.SetDock(keys, Dock.Right);
        footer.Children.Add(keys);
        DockPanel.SetDock(dot, Dock.Left);
        footer.Children.Add(dot);
        footer.Children.Add(_calFoot);

        var content = new StackPanel { Width = CalGridW };
        content.Children.Add(eyebrow);
        content.Children.Add(header);
        content.Children.Add(_calSub);
        content.Children.Add(weekdays);
        content.Children.Add(_calGrid);
        content.Children.Add(divider);
        content.Children.Add(footer);

        // card body
        var body = new Grid();
        // The grid's children stack in order: base gradient, violet glow, stars, then the padded
        // content on top.
        body.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(18.5),
            Background = CalFrozen(new LinearGradientBrush(CalC("#1B2338"), CalC("#0D111A"), 90)),
        });
        var glow = new RadialGradientBrush
        {
            Center = new Point(0.3, 0),
            GradientOrigin = new Point(0.3, 0),
            RadiusX = 0.9,
            RadiusY = 0.55,
        };
        glow.GradientStops.Add(new GradientStop(CalC("#447C3AED"), 0));
        glow.GradientStops.Add(new GradientStop(CalC("#002D6CDF"), 1));
        body.Children.Add(new Border { CornerRadius = new CornerRadius(18.5), Background = CalFrozen(glow) });

        var stars = new Canvas { IsHitTestVisible = false };
        // The fixed seed makes the star field identical on every build.
        var rng = new Random(1108);
        for (int i = 0; i < 16; i++)
        {
            // Each star is 1.2 to 2.8 px across with opacity 0.12 to 0.42. Stars are scattered
            // from 14 to 26 + CalGridW across and from 8 to 128 down.
            double size = 1.2 + rng.NextDouble() * 1.6;
            var star = new Ellipse
            {
                Width = size,
                Height = size,
                Fill = Brushes.White,
                Opacity = 0.12 + rng.NextDouble() * 0.3,
            };
            Canvas.SetLeft(star, 14 + rng.NextDouble() * (CalGridW + 12));
            Canvas.SetTop(star, 8 + rng.NextDouble() * 120);
            stars.Children.Add(star);
        }
        body.Children.Add(stars);
        body.Children.Add(new Border { Padding = new Thickness(20, 16, 20, 14), Child = content });

        // ring
        var ringStops = new GradientStopCollection
        {
            new GradientStop(CalC("#2D6CDF"), 0),
            new GradientStop(CalC("#7C3AED"), 0.5),
            new GradientStop(CalC("#F0763A"), 1),
        };
        // The 1.6 px padding lets the ring's gradient show around the body as a thin border. The
        // body's 18.5 radius sits just inside the ring's 20.
        _calRing = new Border
        {
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(1.6),
            Background = CalFrozen(new LinearGradientBrush(ringStops, new Point(0, 0), new Point(1, 1))),
            Effect = new DropShadowEffect { Color = CalC("#0A0720"), BlurRadius = 30, ShadowDepth = 8, Direction = 270, Opacity = 0.55 },
            Child = body,
        };

        // The 22 px padding leaves room for the ring's 30 px blurred shadow. The transparent
        // background also lets the wheel handler catch events over that margin.
        var outer = new Border
        {
            Padding = new Thickness(22),
            Background = Brushes.Transparent,
            Child = _calRing,
        };
        // Font family is an inherited property, so setting it here reaches every TextBlock in the
        // card.
        TextElement.SetFontFamily(outer, new FontFamily("Segoe UI"));
        outer.MouseWheel += (_, args) =>
        {
            // Marked handled so a parent scroll area does not scroll as well.
            args.Handled = true;
            _calWheel += args.Delta;
            // Deltas accumulate, and each 120 units moves one month. A positive (upward) delta
            // goes back a month. The remainder is kept, so small touchpad deltas add up: 60 then
            // 90 gives 150, which moves back one month and leaves 30.
            while (Math.Abs(_calWheel) >= 120)
            {
                int step = _calWheel > 0 ? -1 : 1;
                _calWheel += step * 120;
                CalShowMonth(_calMonth.AddMonths(step), step);
            }
        };
        return outer;
    }

    private static Button CalRound(string glyph, string name, Action click)
    {
        // The glyph is nudged up 4 px to sit visually centred in the 32 px circle. The
        // ScaleTransform is what CalGlassButton's press effect looks for.
        var face = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(16),
            Background = Ui.Brush("#14FFFFFF"),
            BorderBrush = Ui.Brush("#26FFFFFF"),
            BorderThickness = new Thickness(1),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(1, 1),
            Child = new TextBlock
            {
                Text = glyph,
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush("#DCE6F5"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -4, 0, 0),
            },
        };
        return CalGlassButton(face, name, click);
    }

    private static Button CalChip(string text, string name, Action click)
    {
        // This pill uses the same colours and ScaleTransform as CalRound. Its side margins space
        // it from the arrow buttons on either side.
        var face = new Border
        {
            Height = 32,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(13, 0, 13, 0),
            Margin = new Thickness(6, 0, 6, 0),
            Background = Ui.Brush("#14FFFFFF"),
            BorderBrush = Ui.Brush("#26FFFFFF"),
            BorderThickness = new Thickness(1),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(1, 1),
            Child = new TextBlock
            {
                Text = text,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush("#F2F5FA"),
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        return CalGlassButton(face, name, click);
    }

    private static Button CalGlassButton(Border face, string name, Action click)
    {
        // The button is not focusable, so clicking it does not move keyboard focus onto it.
        var button = new Button
        {
            Template = CalBare(),
            Content = face,
            Focusable = false,
            Cursor = Cursors.Hand,
        };
        // Gives assistive tools a readable name, since the visible content may be only a glyph.
        AutomationProperties.SetName(button, name);
        button.MouseEnter += (_, _) =>
        {
            face.Background = Ui.Brush("#2AFFFFFF");
            face.BorderBrush = Ui.Brush("#889CC5FF");
        };
        button.MouseLeave += (_, _) =>
        {
            // These restore colours must match the starting colours set in CalRound and CalChip,
            // or a face changes after its first hover.
            face.Background = Ui.Brush("#14FFFFFF");
            face.BorderBrush = Ui.Brush("#26FFFFFF");
        };
        button.PreviewMouseLeftButtonDown += (_, _) =>
        {
            // Pressing shrinks the face to 0.93 and release restores it. A face without a
            // ScaleTransform simply gets no press effect.
            if (face.RenderTransform is ScaleTransform s) s.ScaleX = s.ScaleY = 0.93;
        };
        button.PreviewMouseLeftButtonUp += (_, _) =>
        {
            if (face.RenderTransform is ScaleTransform s) s.ScaleX = s.ScaleY = 1.0;
        };
        button.Click += (_, _) => click();
        return button;
    }

    private static Border CalKey(string k)
    {
        // A small keycap for the footer hints. Its 4 px right margin spaces keys apart, and the
        // caller adds an extra 4 px spacer before Esc.
        return new Border
        {
            CornerRadius = new CornerRadius(5),
            Background = Ui.Brush("#12FFFFFF"),
            BorderBrush = Ui.Brush("#2BFFFFFF"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 0, 6, 1),
            Margin = new Thickness(0, 0, 4, 0),
            Child = new TextBlock
            {
                Text = k,
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush("#B7C3D9"),
            },
        };
    }
}
