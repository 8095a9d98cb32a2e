/*
 * Shows the chain's name on a plate drawn in FxLayer over SecondFrame, then plays it out on a
 * fixed timeline. The entrance animations start at once. Callbacks scheduled through After, each
 * passed gen, then lift and shrink the plate at 2750 ms, swap realVm into SecondHost at 3600 ms,
 * land the plate on the card's title at 4650 ms, and launch the comet at 5450 ms. The steps share
 * state with the rest of the window through _showText, _secondChainId, _stageHeightLock,
 * _showRunning and _showArrow. The swap and the legend-chip steps run only while _secondChainId
 * still equals chainId.
 */
using System;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using ComponentModel = System.ComponentModel;
using Path = System.IO.Path;
using Clipboard = System.Windows.Clipboard;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Brushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;
using Pen = System.Windows.Media.Pen;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Orientation = System.Windows.Controls.Orientation;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using TextBlock = System.Windows.Controls.TextBlock;
using Image = System.Windows.Controls.Image;
using UserControl = System.Windows.Controls.UserControl;
using DragEventArgs = System.Windows.DragEventArgs;
using Keys = System.Windows.Forms.Keys;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using ListBox = System.Windows.Controls.ListBox;
using CheckBox = System.Windows.Controls.CheckBox;
using RichTextBox = System.Windows.Controls.RichTextBox;

namespace Recall
{
    public partial class MainWindow : Window
    {
        // ─────────────────────────  CHAIN name plate  ─────────────────────────
        //
        // The chain's name is shown on a plate over the stage. The plate then lifts,
        // the chain's own card crossfades in behind it, and the plate shrinks onto the
        // card's title. Last, the running block's comet is launched into the chain.

        private void ShowChainNamePlate(BlockVM vm, long chainId, FrameworkElement srcTile, Color accentColor, string chainName, int gen, ChainVM realVm)
        {
            // The stage rectangle is taken in FxLayer coordinates so the plate can be placed on
            // that canvas. Its width is at least 300 and its height at least DwellSeconds, even
            // before SecondFrame has been laid out.
            var frameRect = new Rect(
                SecondFrame.TranslatePoint(new Point(0, 0), FxLayer),
                new Size(Math.Max(300, SecondFrame.ActualWidth), Math.Max(DwellSeconds, SecondFrame.ActualHeight)));

            var eyebrow = new TextBlock
            {
                Text = EyebrowText("Loading the full chain"),
                FontSize = 12.5,
                FontWeight = FontWeights.Bold,
                Foreground = Ui.Brush("#5A6A85"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Opacity = 0,
            };
            var eyebrow2 = new TextBlock
            {
                Text = "this block belongs to",
                FontSize = HandoffMargin,
                FontStyle = FontStyles.Italic,
                Foreground = Ui.Brush("#7E8CA0"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Opacity = 0,
                Margin = new Thickness(0, 2, 0, 12),
            };
            var label = new TextBlock
            {
                Text = "C H A I N   N A M E",
                FontSize = LaneArrowGap,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromArgb(176, accentColor.R, accentColor.G, accentColor.B)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Opacity = 0,
                Margin = new Thickness(0, 0, 0, 2),
            };
            var name = new TextBlock
            {
                Text = chainName,
                FontSize = 40,
                FontFamily = new FontFamily("Segoe UI Black"),
                Foreground = new SolidColorBrush(accentColor),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 760,
                Opacity = 0,
                RenderTransformOrigin = new Point(0.5, 0.5),
                Effect = new DropShadowEffect { Color = accentColor, BlurRadius = 22, ShadowDepth = 0, Opacity = 0.35 },
            };
            // The name starts 18 px low and later animates up to 0, so it rises into place as it
            // fades in.
            var rise = new TranslateTransform(0, 18);
            name.RenderTransform = rise;

            var rule = new Border
            {
                Height = 4,
                Width = 0,
                CornerRadius = new CornerRadius(2),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0),
            };
            // The angle of 0 makes the gradient run left to right. The added stops fade the rule
            // to alpha 48 at both ends and keep the full accent in the middle. The constructor's
            // own start and end stops share offsets 0 and 1 with the added ones.
            var ruleBrush = new LinearGradientBrush(Color.FromArgb(0, accentColor.R, accentColor.G, accentColor.B), accentColor, 0);
            ruleBrush.GradientStops.Add(new GradientStop(Color.FromArgb(48, accentColor.R, accentColor.G, accentColor.B), 0));
            ruleBrush.GradientStops.Add(new GradientStop(accentColor, 0.5));
            ruleBrush.GradientStops.Add(new GradientStop(Color.FromArgb(48, accentColor.R, accentColor.G, accentColor.B), 1));
            rule.Background = ruleBrush;

            var stack = new StackPanel();
            stack.Children.Add(eyebrow);
            stack.Children.Add(eyebrow2);
            stack.Children.Add(label);
            stack.Children.Add(name);
            stack.Children.Add(rule);

            var plate = new Border
            {
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(34, 18, 34, 18),
                Child = stack,
                Background = new LinearGradientBrush(Color.FromArgb(242, 255, 255, 255), Color.FromArgb(230, 247, 245, 239), 90),
                BorderBrush = new SolidColorBrush(Color.FromArgb(112, accentColor.R, accentColor.G, accentColor.B)),
                BorderThickness = new Thickness(RemZoomDefault),
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 30, ShadowDepth = 6, Opacity = 0.16 },
                RenderTransformOrigin = new Point(0.5, 0.5),
                Opacity = 0,
                IsHitTestVisible = false,
            };
            var st = new ScaleTransform(0.94, 0.94);
            plate.RenderTransform = st;
            // The plate is measured with unbounded space before it is added, so DesiredSize is
            // ready for centring and for sizing the rule. This measure also gives the name its
            // DesiredSize.
            plate.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            double w = plate.DesiredSize.Width;
            double h = plate.DesiredSize.Height;
            double cx = frameRect.X + frameRect.Width / 2;
            // The plate's centre sits 46 px below the stage top plus half the plate's height, and
            // never less than 60. For example, with h = 200 the centre is at frame top + 146 and
            // the plate's top at frame top + 46.
            double cy = frameRect.Y + 46 + Math.Max(h / 2, 60);
            Canvas.SetLeft(plate, cx - w / 2);
            Canvas.SetTop(plate, cy - h / 2);
            FxLayer.Children.Add(plate);
            // The plate is kept in _showText as well as on FxLayer.
            _showText = plate;

            // Entrance: the plate pops in, then the lines follow one after another.
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            plate.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(520L)) { EasingFunction = ease });
            st.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.94, 1, TimeSpan.FromMilliseconds(620L)) { EasingFunction = ease });
            st.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.94, 1, TimeSpan.FromMilliseconds(620L)) { EasingFunction = ease });
            eyebrow.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(520L)) { BeginTime = TimeSpan.FromMilliseconds(180L) });
            eyebrow2.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(520L)) { BeginTime = TimeSpan.FromMilliseconds(320L) });

            // The stagger is keyed off nameAt: the label starts at 350 ms, the name and its rise
            // at 430 ms, and the rule at 770 ms.
            int nameAt = 350;
            label.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(400L)) { BeginTime = TimeSpan.FromMilliseconds((long)nameAt) });
            name.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(620L)) { BeginTime = TimeSpan.FromMilliseconds((long)(nameAt + 80)) });
            rise.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(18, 0, TimeSpan.FromMilliseconds(720L)) { BeginTime = TimeSpan.FromMilliseconds((long)(nameAt + 80)), EasingFunction = ease });

            // If measuring gave the name no width, 240 is used instead. The rule width is at least
            // DwellSeconds and at most w − 68, which is the plate's horizontal padding of 34 on
            // each side. For example, with w = 500 and a name 300 wide, the rule is min(432,
            // max(DwellSeconds, 300)).
            double nameWidth = name.DesiredSize.Width > 0 ? name.DesiredSize.Width : 240;
            double ruleWidth = Math.Min(w - 68, Math.Max(DwellSeconds, nameWidth));
            rule.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(0, ruleWidth, TimeSpan.FromMilliseconds(680L)) { BeginTime = TimeSpan.FromMilliseconds((long)(nameAt + 420)), EasingFunction = ease });

            // Lift the plate above the stage to make room for the chain card.
            After(2750, gen, () =>
            {
                // The new Canvas top is measured from the stage top, and the scale to 0.58 happens
                // about the plate's centre. With h = 200 the top becomes Y − 118, so the centre
                // sits at Y − 18 and the scaled plate spans about Y − 76 to Y + 40.
                double lift = frameRect.Y - h * 0.58 - 2;
                var glide = new CubicEase { EasingMode = EasingMode.EaseInOut };
                var dur = TimeSpan.FromMilliseconds(780L);
                plate.BeginAnimation(Canvas.TopProperty, new DoubleAnimation(cy - h / 2, lift, dur) { EasingFunction = glide });
                st.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, 0.58, dur) { EasingFunction = glide });
                st.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, 0.58, dur) { EasingFunction = glide });
            });

            // Crossfade the real chain card onto the stage.
            After(3600, gen, () =>
            {
                // If another chain has taken the second stage since this was scheduled, the card
                // is not swapped in.
                if (_secondChainId != chainId)
                    return;
                SecondHost.Content = realVm;
                // The stage's MinHeight is pinned to the locked height so it cannot collapse while
                // the new content lays out. At Loaded priority, after layout, the lock is raised
                // to the measured height, so the stage never shrinks.
                SecondFrame.MinHeight = Math.Max(210, _stageHeightLock);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    HideLegendChip(true, false);
                    _stageHeightLock = Math.Max(_stageHeightLock, SecondFrame.ActualHeight);
                    SecondFrame.MinHeight = Math.Max(210, _stageHeightLock);
                }), DispatcherPriority.Loaded);
                // The card fades from 0.2 rather than 0, so the stage never looks empty during the
                // swap.
                SecondHost.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.2, 1, TimeSpan.FromMilliseconds(760L))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                });
            });

            // Shrink the plate onto the card's title, or fade it out if there is none.
            After(4650, gen, () =>
            {
                // The plate's remaining lines fade out quickly here, leaving only the name to
                // travel.
                realVm.SetBanner(null, null);
                var glide = new CubicEase { EasingMode = EasingMode.EaseInOut };
                foreach (UIElement part in new UIElement[] { eyebrow, eyebrow2, label, rule })
                    part.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(240L)) { EasingFunction = glide });

                var chip = FindByTag(SecondHost, "LegendChip") as FrameworkElement;
                // The target is the element named StageTitleText, or the element tagged LegendChip
                // if no title is found.
                var title = FindByName(SecondHost, "StageTitleText") as FrameworkElement ?? chip;
                // If there is no visible target, the plate just fades. The legend chip is handled
                // only if this chain still owns the stage, and the show is marked finished early.
                if (title == null || !title.IsVisible)
                {
                    plate.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(plate.Opacity, 0, TimeSpan.FromMilliseconds(620L)));
                    if (_secondChainId == chainId)
                        HideLegendChip(false, false);
                    _showRunning = false;
                    return;
                }

                // ScaleX reads the current animated value, normally 0.58 because the lift ended at
                // 3530 ms.
                double scale = st.ScaleX;
                double top = Canvas.GetTop(plate);
                double left = Canvas.GetLeft(plate);
                var centre = new Point(left + w / 2, top + h / 2);
                var nameCentre = name.TranslatePoint(new Point(name.ActualWidth / 2, name.ActualHeight / 2), FxLayer);
                var target = title.TranslatePoint(new Point(title.ActualWidth / 2, title.ActualHeight / 2), FxLayer);
                // nameCentre already includes the current scale, so its offset from the plate's
                // centre is multiplied by 0.4/scale to predict where it lands after the shrink. At
                // scale 0.58, k is about 0.69, so a 50 px offset becomes about 34.5 px.
                double k = 0.4 / scale;
                var landed = new Point(centre.X + k * (nameCentre.X - centre.X), centre.Y + k * (nameCentre.Y - centre.Y));

                var shift = new TranslateTransform(0, 0);
                // The scale runs before the shift inside the group, so the shift moves the plate
                // in plain canvas pixels. st keeps its animated value when it moves into the
                // group.
                plate.RenderTransform = new TransformGroup { Children = { st, shift } };
                var dur = TimeSpan.FromMilliseconds(760L);
                st.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(scale, 0.4, dur) { EasingFunction = glide });
                st.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(scale, 0.4, dur) { EasingFunction = glide });
                shift.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, target.X - landed.X, dur) { EasingFunction = glide });
                shift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, target.Y - landed.Y, dur) { EasingFunction = glide });
                // The border turns fully transparent so only the name is visible at the title.
                plate.BorderBrush = new SolidColorBrush(Color.FromArgb(0, accentColor.R, accentColor.G, accentColor.B));

                // Once the new card has laid out, its legend chip fades in alongside the plate's
                // shrink, but only if this chain still owns the stage.
                if (_secondChainId == chainId)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var legendChip = FindByTag(SecondHost, "LegendChip") as FrameworkElement;
                        if (legendChip != null)
                            legendChip.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, dur) { EasingFunction = glide });
                    }), DispatcherPriority.Loaded);
                }

                // The plate starts to fade 560 ms into the 760 ms shrink, so it dissolves as it
                // lands on the title.
                var settle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(560L) };
                settle.Tick += (_, _) =>
                {
                    settle.Stop();
                    plate.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(plate.Opacity, 0, TimeSpan.FromMilliseconds(260L)) { EasingFunction = glide });
                };
                settle.Start();
                // The show is marked finished without waiting for the fade.
                _showRunning = false;
            });

            // Hand off: the running block shoots into the chain.
            After(5450, gen, () =>
            {
                // _showArrow is set aside before ClearShowProps and put back after it, so the
                // arrow outlives the clean-up.
                var arrow = _showArrow;
                _showArrow = null;
                ClearShowProps();
                _showArrow = arrow;
                // The comet flies from the source tile into chainId's chain, passing 40 to
                // LaunchTwinComet.
                LaunchTwinComet(srcTile, vm, chainId, 40);
                if (arrow != null)
                {
                    // A kept arrow is handed to ExpireShowArrow after 180000 ms, which is three
                    // minutes, along with the timer that fired.
                    var linger = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180000L) };
                    linger.Tick += (_, _) => ExpireShowArrow(linger, arrow);
                    linger.Start();
                }
            });
        }
    }
}
