using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Recall;

/// <summary>
/// The Mail chain's <em>"what is this email?"</em> prompt — asked per sender, in the user's own terms
/// ("which chain should this go to?"). It shows the recommended chain, the alternates beneath it, and
/// a quiet "skip" link. Any pick hands the choice to the host; skipping leaves the email in the mail.
/// A card for an email that was already filed offers to open that chain, change it, or undo the filing.
/// </summary>
public sealed class MailOfferToast : Window
{
    /// <summary>
    /// A null ChainId means a chain that does not exist yet and would be created under Title.
    /// </summary>
    public readonly record struct Pick(long? ChainId, string Title);

    /// <summary>
    /// These callbacks go to the host. Every path out of the card calls at most one of them before
    /// closing.
    /// </summary>
    private readonly Action<Pick> _pick;
    // When set, the toast is placed at this device-pixel point (vertically centred on it) and kept
    // inside the virtual screen. Unset, it sits near the left of the work area, vertically centred.
    private readonly (int X, int Y)? _anchorPx;
    private readonly Action _undo;               // Undo: take the filing back, forget the sender
    private readonly Action _skip;
    private readonly StackPanel _panel = new()
    {
        Margin = new Thickness(22, 18, 22, 16),
        Width = 340,
        // Stretch, not Center: the choice buttons reach across the whole card.
        HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// Set by any answer. The timer tick and MouseLeave read it so that a card that was already
    /// answered never counts as skipped.
    /// </summary>
    private bool _answered;
    private readonly DispatcherTimer _life = new();

    /// <param name="filed">
    /// True when the email was already filed: the card then shows where it went, with Change… and Undo,
    /// instead of asking.
    /// </param>
    public MailOfferToast(string fromName, string fromAddr, string subject,
        Pick lead, IReadOnlyList<Pick> alternates, bool filed, Action<Pick> pick, Action undo, Action skip, (int X, int Y)? anchorPx = null)
    {
        _pick = pick; _undo = undo; _skip = skip;
        _anchorPx = anchorPx;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // AllowsTransparency works only with WindowStyle.None, which is set just above. Both are
        // set here in the constructor, before the window is shown.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        // The toast does not take focus from whatever the user is typing in. Keys reach it only
        // once the user has clicked into it.
        ShowActivated = false;
        FontFamily = (FontFamily)Application.Current.FindResource("Sans");
        WindowStartupLocation = WindowStartupLocation.Manual;
        // The window follows the card's size, so Place reads the real size only after layout.
        SizeToContent = SizeToContent.WidthAndHeight;

        var card = new Border
        {
            Child = _panel, CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1.6),
            Background = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop((Color)ColorConverter.ConvertFromString("#1E2A48")!, 0.0),
                new GradientStop((Color)ColorConverter.ConvertFromString("#2A2454")!, 0.7),
                new GradientStop((Color)ColorConverter.ConvertFromString("#3A2A5E")!, 1.0),
            }, new Point(0, 0), new Point(1, 1)),
            // Mail's accent, so the prompt reads as "this email" before a word of it is read.
            BorderBrush = new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#9CC5FF")!,
                (Color)ColorConverter.ConvertFromString("#FF9A5C")!, 0),
            Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 22, ShadowDepth = 4, Opacity = .55 },
            Margin = new Thickness(14),
        };
        // Animated margin would reflow the window — nudge via a transform instead. It slides in
        // from the LEFT.
        card.RenderTransformOrigin = new Point(0, 0.5);
        // The starting offset of -18 matches the From value of the slide animation, so nothing
        // jumps on the first frame.
        var slide = new TranslateTransform(-18, 0);
        card.RenderTransform = slide;
        Content = card;

        Render(fromName, fromAddr, subject, lead, alternates, filed);

        Loaded += (_, _) =>
        {
            // This first pass runs before layout has the final size. It is kept so the card does
            // not flash at the OS default spot.
            Place();
            // Place again once layout has settled and the real size is known.
            Dispatcher.BeginInvoke(new Action(Place), DispatcherPriority.Loaded);
            // Fast in (200ms), gentle slide.
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
            slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-18, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
            // The countdown starts only once the card is loaded, so time spent before it is shown
            // does not count.
            _life.Start();
        };

        // An unanswered card takes itself away and counts as skipped: a filed card after 12s,
        // a question after 60s. Hovering holds the timer.
        _life.Interval = TimeSpan.FromSeconds(filed ? 12 : 60);
        // The _answered check keeps one card from reporting twice. A click that already answered
        // it stops the timer, but a tick already queued would otherwise call _skip a second time.
        _life.Tick += (_, _) => { _life.Stop(); if (!_answered) { _answered = true; _skip(); } CloseNow(); };
        MouseEnter += (_, _) => _life.Stop();
        // Once the card is answered, leaving it must not restart the countdown, or a closing card
        // could fire a late skip.
        MouseLeave += (_, _) => { if (!_answered) _life.Start(); };

        // Keyboard parity on the option card (Mail's Esc convention).
        KeyDown += (_, e) =>
        {
            // Escape is answered as a skip on both kinds of card.
            if (e.Key == Key.Escape)
            { Answer(); _skip(); CloseNow(); }
        };
        // Stopping the timer on close keeps a tick from arriving after the window is gone.
        Closed += (_, _) => _life.Stop();
    }

    /// <summary>
    /// Every answer goes through here, so the timer can no longer turn the card into a skip.
    /// </summary>
    private void Answer() { _answered = true; _life.Stop(); }

    /// <summary>
    /// Positions the toast: at the anchor when one was given (device pixels, clamped inside the
    /// virtual screen), otherwise near the left edge of the work area, vertically centred.
    /// </summary>
    private void Place()
    {
        // Placement can fail while the handle or layout is not ready yet. Errors are swallowed, so
        // the window stays where the OS put it.
        try
        {
            var me = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (_anchorPx is var (ax, ay))
            {
                // Device pixels, centred vertically on the anchor and clamped so it never hangs off-screen.
                var w = Interop.GetWindowRectPx(me);
                var area = Interop.VirtualBounds();
                // The upper bound is wrapped in Math.Max because Math.Clamp throws when max < min,
                // which happens when the window is wider than the area. For example, with an area
                // of 0..1920, a width of 400 and ax of 1800, x becomes 1520.
                var x = Math.Clamp(ax, area.Left, Math.Max(area.Left, area.Right - w.Width));
                // The window is centred on the anchor, then kept inside. For example, with ay of
                // 100 and a height of 300, y would be -50, so it is clamped to area.Top.
                var y = Math.Clamp(ay - w.Height / 2, area.Top, Math.Max(area.Top, area.Bottom - w.Height));
                Interop.MoveWindowPx(me, x, y);
            }
            else
            {
                // Vertical center, left margin, in WPF logical units.
                var work = SystemParameters.WorkArea;
                Left = work.Left + 64;
                // ActualHeight can still be 0 on the first pass, which leaves the card low. The
                // second Place queued at Loaded priority corrects it.
                Top = work.Top + (work.Height - ActualHeight) / 2;
            }
        }
        catch { /* handle race — the OS default position is an acceptable fallback */ }
    }

    private void Render(string fromName, string fromAddr, string subject, Pick lead, IReadOnlyList<Pick> alternates, bool filed)
    {
        // Render runs again when Change… turns a filed card into a question, so the old content
        // has to go first.
        _panel.Children.Clear();

        // Header — accented, with a close ×.
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var title = new TextBlock
        {
            Text = filed ? "✉   F I L E D" : "✉   N E W   E M A I L", FontSize = 10.5,
            FontWeight = FontWeights.Black, VerticalAlignment = VerticalAlignment.Center,
            Foreground = new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#9CC5FF")!,
                (Color)ColorConverter.ConvertFromString("#FF9A5C")!, 0),
        };
        var close = new Border
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Cursor = Cursors.Hand,
            Background = RouteToast.B("#22FFFFFF"), BorderBrush = RouteToast.B("#3DFFFFFF"), BorderThickness = new Thickness(1),
            ToolTip = filed ? "Close — it stays where it was filed" : "Skip — leave this email in your mail, not in ZalveMex",
            Child = new TextBlock { Text = "✕", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = RouteToast.B("#DCE7FF"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        // × — on a filed card it just closes; on a question it skips, leaving the email in the mail.
        close.MouseEnter += (_, _) => close.Background = RouteToast.B("#44FFFFFF");
        close.MouseLeave += (_, _) => close.Background = RouteToast.B("#22FFFFFF");
        close.MouseLeftButtonUp += (_, e) => { e.Handled = true; Answer(); if (!filed) _skip(); CloseNow(); }; // a filed card: no "skipped" report to the host
        DockPanel.SetDock(close, Dock.Right);
        // The close button is docked right and added before the title. DockPanel fills with its
        // last child, so the title takes the rest of the row.
        header.Children.Add(close);
        header.Children.Add(title);
        _panel.Children.Add(header);

        _panel.Children.Add(new TextBlock
        {
            Text = fromName, FontSize = 15.5, FontWeight = FontWeights.Bold,
            Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // The address line is shown only when it adds something. The comparison ignores case, so a
        // name that is just the address in other letters is not shown twice.
        if (!string.Equals(fromName, fromAddr, StringComparison.OrdinalIgnoreCase))
            _panel.Children.Add(new TextBlock
            {
                Text = fromAddr, FontSize = 11, Foreground = RouteToast.B("#8FA2BE"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        _panel.Children.Add(new TextBlock
        {
            Text = subject, FontSize = 12.5, Foreground = RouteToast.B("#CFE0F2"),
            Margin = new Thickness(0, 5, 0, 0), TextWrapping = TextWrapping.Wrap, MaxHeight = 36,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        _panel.Children.Add(new Border
        {
            Height = 2, CornerRadius = new CornerRadius(1), Margin = new Thickness(0, 10, 0, 12),
            Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#2D6CDF")!,
                (Color)ColorConverter.ConvertFromString("#E1662B")!, 0),
        });

        if (filed)
        {
            // An already-filed email: show where it went, with one button to open that chain.
            _panel.Children.Add(new TextBlock
            {
                Text = "Filed where you sent this person's mail last time:", FontSize = 12,
                Foreground = RouteToast.B("#B9C4D4"), Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap,
            });
            var findBtn = RouteToast.Btn3D((RouteToast.V("#7C3AED", "#2A6BE0")), RouteToast.B("#251B54"),
                new TextBlock { Text = "⛓  " + lead.Title, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Center },
                new Thickness(14, 9, 14, 10),
                stretch: HorizontalAlignment.Center);
            findBtn.ToolTip = "Open it on the second stage";
            // Opening the filed chain goes back to the host as the lead Pick, the same as
            // accepting it.
            findBtn.Click += (_, _) => { Answer(); _pick(lead); CloseNow(); };
            _panel.Children.Add(findBtn);

            // Two ways off the card: Change… (ask again, with the alternates) or Undo — which takes this
            // email back out and forgets the rule, so the next mail from this person is asked about again.
            var row = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(0, 10, 0, 0) };
            var changeBtn = RouteToast.Btn3D((RouteToast.V("#46587A", "#36435C")), RouteToast.B("#232E40"),
                new TextBlock { Text = "Change…", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White },
                new Thickness(10, 7, 10, 8),
                stretch: HorizontalAlignment.Center);
            changeBtn.Margin = new Thickness(0, 0, 5, 0);
            changeBtn.ToolTip = "Pick a different chain for this email — and for this sender from now on";
            changeBtn.Click += (_, _) =>
            {
                // Answer stops the timer and marks the card answered while it is rebuilt. The
                // lines after it re-arm the 60s question timer and clear the flag, so the new
                // question can still time out as a skip.
                Answer();
                // The alternates are passed again unchanged, so Change… offers the same choices a
                // fresh question would.
                Render(fromName, fromAddr, subject, lead, alternates, filed: false);
                _life.Interval = TimeSpan.FromSeconds(60);
                // The order matters. Answer has just set _answered, and MouseLeave only restarts
                // the timer while _answered is false, so the flag has to be cleared here as well
                // as the timer started.
                _life.Start(); _answered = false; // an answered card won't time out — arm the long one again
            };
            var undoBtn = RouteToast.Btn3D((RouteToast.V("#8E1F1A", "#6E1512")), RouteToast.B("#3A0E0C"),
                new TextBlock { Text = "Undo", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White },
                new Thickness(10, 7, 10, 8),
                stretch: HorizontalAlignment.Center);
            undoBtn.Margin = new Thickness(5, 0, 0, 0);
            undoBtn.ToolTip = "Take it back out of ZalveMex and forget the rule for this sender";
            // Undo may be null here; in that case the card simply closes as answered.
            undoBtn.Click += (_, _) => { Answer(); _undo?.Invoke(); CloseNow(); };
            row.Children.Add(changeBtn);
            row.Children.Add(undoBtn);
            _panel.Children.Add(row);
            return;
        }

        // A null ChainId on the lead means no existing chain fits, so the question and the lead
        // button turn into an offer to start one.
        _panel.Children.Add(new TextBlock
        {
            FontSize = 12, Foreground = RouteToast.B("#B9C4D4"), Margin = new Thickness(0, 0, 0, 8),
            Text = lead.ChainId == null ? "No chain fits — start one for this person?" : "Which chain should this go to?",
        });

        // The recommended chain — or, when none fits, a new one named for this sender.
        var isNew = lead.ChainId == null;
        var leadBtn = RouteToast.Btn3D(isNew ? RouteToast.V("#1FA36E", "#0E7A55") : RouteToast.V("#7C3AED", "#2A6BE0"),
            isNew ? RouteToast.B("#0B4A36") : RouteToast.B("#251B54"),
            new TextBlock { Text = (isNew ? "✚  New chain   " : "⛓  ") + lead.Title, FontSize = 15.5, FontWeight = FontWeights.Bold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Center },
            new Thickness(14, 10, 14, 11),
            stretch: HorizontalAlignment.Center);
        leadBtn.ToolTip = isNew
            ? "Create \"" + lead.Title + "\" and file this email there — later mail from this sender follows it"
            : "File this email in \"" + lead.Title + "\" — later mail from this sender follows it";
        leadBtn.Click += (_, _) => { Answer(); _pick(lead); CloseNow(); };
        _panel.Children.Add(leadBtn);

        // The alternates, one above the other, each across the whole card.
        foreach (var alt in alternates)
        {
            var altNew = alt.ChainId == null;
            var content = new DockPanel { LastChildFill = true };
            content.Children.Add(new TextBlock
            {
                Text = altNew ? "✚" : "➜", FontSize = 15, FontWeight = FontWeights.ExtraBold,
                Foreground = altNew ? RouteToast.B("#9DF2C8") : RouteToast.B("#FFD9A8"),
                Margin = new Thickness(2, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
            });
            content.Children.Add(new TextBlock
            {
                Text = (altNew ? "New chain  " : "") + alt.Title, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            });
            var altBtn = RouteToast.Btn3D(RouteToast.V("#46587A", "#36435C"), RouteToast.B("#232E40"),
                content,
                new Thickness(12, 7, 12, 8),
                stretch: HorizontalAlignment.Stretch);
            altBtn.Margin = new Thickness(0, 8, 0, 0);
            altBtn.ToolTip = altNew ? "Create \"" + alt.Title + "\" for this sender" : "File it in \"" + alt.Title + "\"";
            // Each button's lambda captures this local, which holds that alternate's Pick.
            var picked = alt;
            altBtn.Click += (_, _) => { Answer(); _pick(picked); CloseNow(); };
            _panel.Children.Add(altBtn);
        }

        // A quiet way out: leave the email where it is.
        var skip = new TextBlock
        {
            Text = "skip — leave it in my mail", FontSize = 11, Foreground = RouteToast.B("#8A93A3"),
            Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0),
        };
        skip.MouseEnter += (_, _) => skip.Foreground = RouteToast.B("#CFE0F2");
        skip.MouseLeave += (_, _) => skip.Foreground = RouteToast.B("#8A93A3");
        skip.MouseLeftButtonUp += (_, e) => { e.Handled = true; Answer(); _skip(); CloseNow(); };
        _panel.Children.Add(skip);
    }

    /// <summary>Fades the card out quickly and closes the window; closes at once if the fade can't run.</summary>
    private void CloseNow()
    {
        // The timer stops before the 140ms fade, so a tick cannot start a second close in the
        // middle of it.
        _life.Stop();
        try
        {
            // There is no From value, so the fade starts at whatever opacity the card has, even
            // midway through the fade-in.
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(140))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
            };
            // Close can throw if the window is already closing. This is the last step, so the
            // error is ignored.
            fade.Completed += (_, _) => { try { Close(); } catch { } };
            ((UIElement)Content).BeginAnimation(OpacityProperty, fade);
        }
        catch
        {
            // If the animation cannot start, the window closes at once without a fade.
            try { Close(); } catch { }
        }
    }
}
