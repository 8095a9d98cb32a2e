/*
 * Shows a pulsing red frame around a given rectangle in a borderless, transparent, topmost window
 * that never takes focus. The frame's brush opacity fades from 1.0 to 0.45 and back, forever. Once
 * the native handle exists, Interop helpers make the window click-through, exclude it from capture
 * and set its bounds to the stored rectangle. Bounds and click-through are applied again on
 * Loaded, at idle priority, and on ContentRendered.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Drawing;
using System;

namespace Recall
{
    // Pulsing 4px red border around the chosen recording region — the always-on "I'm recording
    // this" cue. Click-through and excluded from capture so it never blocks or shows in video.
    public sealed class RecordBorder : Window
    {
        /// <summary>
        /// Kept so the handle-based event handlers below can apply it after construction.
        /// </summary>
        private readonly Rectangle _regionPx;

        public RecordBorder(Rectangle regionPx)
        {
            _regionPx = regionPx;
            // The SourceInitialized handler sizes/positions it.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // WPF requires WindowStyle.None, set above, whenever AllowsTransparency is true.
            AllowsTransparency = true;
            Background = System.Windows.Media.Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            IsHitTestVisible = false;
            Focusable = false;

            var box = new Border
            {
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE5, 0x2B, 0x2B)),
                BorderThickness = new Thickness(4),
                CornerRadius = new CornerRadius(2),
            };
            Content = box;

            // Each half-cycle takes 1.1 s, so one full bright-dim-bright pulse takes 2.2 s.
            var pulse = new DoubleAnimation(1.0, 0.45, TimeSpan.FromSeconds(1.1))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase(),
            };
            (box.BorderBrush as SolidColorBrush)?.BeginAnimation(SolidColorBrush.OpacityProperty, pulse);

            // The window handle first exists here, so native styles cannot be applied in the
            // constructor.
            SourceInitialized += (_, _) =>
            {
                var h = new WindowInteropHelper(this).Handle;
                Interop.MakeClickThrough(h);
                Interop.ExcludeFromCapture(h);
                Interop.SetWindowBoundsPx(h, _regionPx);
            };
            Loaded += (_, _) =>
            {
                var h = new WindowInteropHelper(this).Handle;
                Interop.SetWindowBoundsPx(h, _regionPx);
                Interop.MakeClickThrough(h);
                Dispatcher.BeginInvoke(new Action(() => Interop.MakeClickThrough(h)),
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            };
            ContentRendered += (_, _) => Interop.MakeClickThrough(new WindowInteropHelper(this).Handle);
        }
    }
}
