/*
 * A borderless, transparent, topmost window that shows one question next to a given point, with a
 * "Show me" control and a "Not now" control. The constructor builds the card, places the window on
 * the side of the point that faces the middle of the work area, and on Loaded fades and slides the
 * card in, then schedules a one-shot PNG render of it. Both controls call Spend, which lets only
 * the first click count, fades the window out, closes it and only then runs the accept callback
 * when asked to.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Recall;

/// <summary>
/// The lantern's invitation: a single magazine-slide question that floats out BESIDE the orb,
/// sliding in softly. One honest sentence — what we'd project — with "Show me" to run it or
/// "Not now" to let it pass. Never a stack of suggestion boxes; she asks once, answered or not.
/// </summary>
public sealed class MemoryInvite : Window
{
    readonly Action _accept;
    /// <summary>
    /// Set once by Spend, so a second click during the 200 ms fade-out can't close the window twice
    /// or run the callback again.
    /// </summary>
    bool _spent;

    public MemoryInvite(string question, Point orbCenterDip, Action accept)
    {
        _accept = accept;

        // No focus, ever: the invite must not steal the keyboard from what you're typing.
        WindowStyle = WindowStyle.None;
        // WPF requires WindowStyle.None before AllowsTransparency can be true, which is why the
        // style is set on the line above.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Width = 264;
        Height = 118;

        // The honest question, framed like a magazine cover line.
        var head = new TextBlock { FontSize = 12.5, FontWeight = FontWeights.Black, VerticalAlignment = VerticalAlignment.Center };
        head.Inlines.Add(new Run("Link") { Foreground = Ui.Brush("#2D6CDF") });   // the brand's split:
        head.Inlines.Add(new Run("Lore") { Foreground = Ui.Brush("#E1662B") });    // blue + red, inline
        var flame = new Ellipse { Width = 11, Height = 11, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
            Fill = new LinearGradientBrush(Color.FromRgb(255, 217, 138), Color.FromRgb(225, 102, 43), 45) };
        var kicker = new TextBlock { Text = "M E M O R I E S", FontSize = 8.5, FontWeight = FontWeights.Bold,
            Foreground = Ui.Brush("#8FA2BE"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 1, 0, 0) };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(flame);
        row.Children.Add(head);
        row.Children.Add(kicker);
        var body = new TextBlock { Text = question, FontSize = 13.5, FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("#F2F5FA"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 7, 0, 9), LineHeight = 18 };
        var show = new Border { CornerRadius = new CornerRadius(999), Padding = new Thickness(13, 4.5, 13, 5.5), Cursor = Cursors.Hand,
            Background = new LinearGradientBrush(Color.FromRgb(225, 102, 43), Color.FromRgb(240, 138, 60), 90),
            Child = new TextBlock { Text = "✨ Show me", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Brushes.White },
            ToolTip = "Project them around the orb" };
        // Scales by 5% about a fixed point (40, 12) near the pill's middle rather than its
        // measured centre.
        show.MouseEnter += (_, __) => show.RenderTransform = new ScaleTransform(1.05, 1.05) { CenterX = 40, CenterY = 12 };
        show.MouseLeave += (_, __) => show.RenderTransform = null;
        // Marking the click handled keeps it from bubbling on to the card and window.
        show.MouseLeftButtonUp += (_, e) => { e.Handled = true; Spend(run: true); };
        var notNow = new TextBlock { Text = "Not now", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#8FA2BE"),
            Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0),
            ToolTip = "Maybe another day — the orb won't nag" };
        notNow.MouseEnter += (_, __) => notNow.Foreground = Ui.Brush("#C9D6EA");
        notNow.MouseLeave += (_, __) => notNow.Foreground = Ui.Brush("#8FA2BE");
        notNow.MouseLeftButtonUp += (_, e) => { e.Handled = true; Spend(run: false); };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        actions.Children.Add(show);
        actions.Children.Add(notNow);
        var stack = new StackPanel { Margin = new Thickness(15, 11, 15, 12) };
        stack.Children.Add(row);
        stack.Children.Add(body);
        stack.Children.Add(actions);
        var card = new Border
        {
            Child = stack,
            CornerRadius = new CornerRadius(14),
            Background = Ui.Brush("#F2101826"),
            BorderThickness = new Thickness(1.4),
            BorderBrush = new LinearGradientBrush(Color.FromArgb(170, 255, 217, 138), Color.FromArgb(136, 225, 102, 43), 45),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, BlurRadius = 18, ShadowDepth = 3, Opacity = 0.45 }
        };
        Content = card;
        // Stow it on the side of HER that has room — beside the orb, never over her.
        var work = SystemParameters.WorkArea;
        // Worked example with a 1920-wide work area at 0: an orb at X=1500 is past 960, so Left =
        // 1500 - 264 - 34 = 1202; an orb at X=300 gives Left = 334.
        bool leftSide = orbCenterDip.X > work.Left + work.Width * 0.5;
        Left = leftSide ? orbCenterDip.X - Width - 34 : orbCenterDip.X + 34;
        // Keeps the top edge 8 DIP below the work area top; an orb at Y=30 gives 30 - 59 = -29, so
        // Top becomes 8.
        Top = Math.Max(work.Top + 8, orbCenterDip.Y - Height / 2);

        Opacity = 0;
        // The card starts 18 DIP to one side and eases back to 0 over 380 ms while the window
        // fades in over 340 ms.
        var slide = new TranslateTransform(leftSide ? 18 : -18, 0);   // glide in toward the lantern
        card.RenderTransform = slide;
        // The native handle and the window's DPI are only available once the window is shown, so
        // capture exclusion, the animations and the render timer all wait for Loaded.
        Loaded += (_, __) =>
        {
            Interop.ExcludeFromCapture(new WindowInteropHelper(this).Handle);   // her remarks stay out
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(340)));
            slide.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(slide.X, 0, TimeSpan.FromMilliseconds(380))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            // Self-check: dump the card's own pixels a beat later so the layout is provable.
            var dump = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
            // Stopping in the first tick makes this a one-shot delay.
            dump.Tick += (_, __) => { dump.Stop(); DumpRender(); };
            dump.Start();
        };
    }

    /// <summary>Renders this card to a PNG (offscreen) and writes it next to the logs — the visible self-check.</summary>
    void DumpRender()
    {
        try
        {
            // A window that has not been laid out yet has no size to render, so the render is
            // skipped.
            if (ActualWidth < 1) return;
            var dpi = VisualTreeHelper.GetDpi(this);
            // Pixel size is DIP times the DPI scale, for example 264 DIP at 150% becomes 396 px.
            // The 144 DPI passed in lets the bitmap map back to 264 DIP.
            var rtb = new RenderTargetBitmap((int)Math.Ceiling(ActualWidth * dpi.DpiScaleX), (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY),
                                             96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
            // Renders only the card, not the transparent window around it.
            rtb.Render(Content as Visual);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            // Overwrites the same file on every render. A missing folder or a locked file throws,
            // and the catch below logs it.
            using var fs = System.IO.File.Create(System.IO.Path.Combine(
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TotalRecall"),
                "invite_render.png"));
            enc.Save(fs);
            Log.Write("MemoryInvite: self-render saved");
        }
        catch (Exception ex) { Log.Write("MemoryInvite render: " + ex.Message); }
    }

    void Spend(bool run)
    {
        if (_spent) return;
        _spent = true;
        // With no From value, the fade starts at the current opacity, so a click during the
        // fade-in doesn't make the window jump.
        var hide = new DoubleAnimation(0, TimeSpan.FromMilliseconds(200));
        hide.Completed += (_, __) =>
        {
            // The window is closed before the callback runs. An exception from the callback is
            // logged and not rethrown.
            Close();
            if (run) try { _accept(); } catch (Exception ex) { Log.Write("MemoryInvite: " + ex.Message); }
        };
        BeginAnimation(OpacityProperty, hide);
    }
}
