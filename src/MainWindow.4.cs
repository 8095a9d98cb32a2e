/*
 * Builds and animates the ALERT lamp, a round button that crossfades from grey to red while
 * OutsideLedger reports a recent outside send or an engage card is open. It also shows a pulsing
 * ring, a badge counting unseen sends, a short red callout and a flyout opened by clicking.
 * BuildAlertButton creates the visuals and, for the live button only, stores them in fields that
 * RefreshAlert later changes. RefreshAlert returns early until _alertSlot is set, arms a timer
 * that calls it back when the 60-second hot window ends, and rebuilds the open flyout.
 * ToggleAlertFlyout and CloseAlertFlyout manage that flyout and mark sends as seen.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Velopack;
using Microsoft.Win32;

namespace Recall
{
    public partial class MainWindow
    {
        // ── ALERT lamp + pull-out callout ────────────────────────────

        // The ALERT button: grey when nothing has left this PC, red (hot)
        // while something was just sent to an outside AI. A small red dot
        // counts unseen sends when not hot. Only the live button is wired.
        Grid BuildAlertButton(bool live, bool hot = false, int unseen = 0)
        {
            // The slot stacks three layers in one cell: the pulse ring, the face and the badge.
            var slot = new Grid { Width = 28, Height = 28,
                                  VerticalAlignment = VerticalAlignment.Center,
                                  Margin = new Thickness(0, 0, LaneArrowGap, 0),
                                  Cursor = Cursors.Hand };
            // MOTION LIGHT — a red ring that expands and fades while hot.
            var ePulse = new Ellipse { Width = 28, Height = 28,
                Stroke = new SolidColorBrush(AlertRed), StrokeThickness = 2.2, Opacity = 0,
                IsHitTestVisible = false, RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new ScaleTransform(1, 1) };

            var frame = new Border
            {
                CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(1.6),
                Background = new LinearGradientBrush(
                    Color.FromRgb(68, 68, 76), Color.FromRgb(36, 36, 41), 90),
                BorderBrush = Ui.Brush("#5E5E68")
            };
            var redGrad = new RadialGradientBrush(Color.FromRgb(255, 107, 107),
                                                   Color.FromRgb(200, 16, 24))
                          { GradientOrigin = new Point(0.35, 0.3) };
            // Only this layer's opacity changes between grey and hot, so the grey frame beneath
            // shows through as it fades.
            var red = new Border
            {
                CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(1.6), Opacity = hot ? 1 : 0,
                Background = redGrad, BorderBrush = Ui.Brush("#FFC9C9"),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                { Color = AlertRed, BlurRadius = 14, ShadowDepth = 0, Opacity = 0.85 }
            };
            var glyph = new TextBlock
            {
                Text = "!", FontSize = 16, FontWeight = FontWeights.Black,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -1, 0, 0),
                Foreground = hot ? Brushes.White : Ui.Brush("#A4A4B0"),
                IsHitTestVisible = false
            };
            var faceg = new Grid { RenderTransformOrigin = new Point(0.5, 0.5),
                                   RenderTransform = new ScaleTransform(1, 1) };
            faceg.Children.Add(frame); faceg.Children.Add(red); faceg.Children.Add(glyph);
            var dotText = new TextBlock { FontSize = 9.5, FontWeight = FontWeights.Bold,
                Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
                Text = unseen.ToString() };
            // The negative top and right margins push the badge past the slot's top-right corner,
            // and MinWidth keeps single digits round.
            var dot = new Border {
                MinWidth = 15, Height = 15, CornerRadius = new CornerRadius(7.5),
                Padding = new Thickness(3, 0, 3, 0),
                Background = new SolidColorBrush(AlertRed), BorderBrush = Ui.Brush("#0D0D0D"),
                BorderThickness = new Thickness(1.5), HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, -6, -7, 0),
                IsHitTestVisible = false, Child = dotText,
                Visibility = (!hot && unseen > 0) ? Visibility.Visible : Visibility.Collapsed
            };
            // Adding the children in this order sets their z-order, so the ring sits behind the
            // face and the badge sits on top.
            slot.Children.Add(ePulse);
            slot.Children.Add(faceg);
            slot.Children.Add(dot);
            slot.ToolTip = "ALERT — grey: nothing is leaving this PC. RED: something was just sent to an AI outside this PC, and it is not private any more. Click to see what, to whom — and to Engage External AI.";
            // Non-live copies return here before any field is assigned, so RefreshAlert only ever
            // drives the live button.
            if (!live) return slot;

            // Each live build overwrites these fields, so RefreshAlert animates whichever live
            // button was built last.
            _alertRed = red; _alertGlyph = glyph; _alertPulse = ePulse; _alertDot = dot;
            _alertDotText = dotText;
            // The cast matches the ScaleTransform given to faceg above.
            var faceScale = (ScaleTransform)faceg.RenderTransform;
            slot.MouseEnter += (s, e) =>
            {
                // Hover reads _alertIsHot rather than the hot argument, so the colour follows
                // later refreshes.
                _alertGlyph.Foreground = Ui.Brush(_alertIsHot ? "#FF3B45" : "#F0F0F4");
                faceScale.BeginAnimation(ScaleTransform.ScaleXProperty, NullTickr.Spring(1.12, 0.6, 0.12));
                faceScale.BeginAnimation(ScaleTransform.ScaleYProperty, NullTickr.Spring(1.12, 0.6, 0.12));
                frame.BorderBrush = Ui.Brush("#7A7A88");
            };
            slot.MouseLeave += (s, e) =>
            {
                // Restores the resting glyph colour for the current hot state, matching what
                // RefreshAlert sets.
                _alertGlyph.Foreground = _alertIsHot ? Brushes.White : Ui.Brush("#A4A4B0");
                faceScale.BeginAnimation(ScaleTransform.ScaleXProperty, NullTickr.Spring(1.0, 0.6, 0.12));
                faceScale.BeginAnimation(ScaleTransform.ScaleYProperty, NullTickr.Spring(1.0, 0.6, 0.12));
                frame.BorderBrush = Ui.Brush("#5E5E68");
            };
            slot.MouseLeftButtonUp += (s, e) => ToggleAlertFlyout();
            return slot;
        }

        // Update every lamp to the current truth.
        void RefreshAlert()
        {
            if (_alertSlot == null) return;
            // The lamp is hot while the ledger is hot or while an engage card is open.
            bool hot = OutsideLedger.Hot || _engageCard != null;
            // Animations restart only when the state flips, so repeated refreshes do not reset the
            // running pulse.
            if (hot != _alertIsHot)
            {
                _alertIsHot = hot;
                // Crossfade the red face: cubic ease-in-out, 220ms in, 600ms out.
                _alertRed.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(hot ? 1 : 0, TimeSpan.FromMilliseconds(hot ? 220 : 600))
                    { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } });
                _alertGlyph.Foreground = hot ? Brushes.White : Ui.Brush("#A4A4B0");
                var pscale = (ScaleTransform)_alertPulse.RenderTransform;
                if (hot)
                {
                    // The ring grows from 1.0 to 1.9 times its size while its opacity falls from
                    // 0.9 to 0 over the same 1400 ms, and both repeat forever. Sharing one
                    // animation for X and Y keeps the ring round.
                    var glow = new DoubleAnimation(1.0, 1.9, TimeSpan.FromMilliseconds(1400))
                    { RepeatBehavior = RepeatBehavior.Forever,
                      EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
                    pscale.BeginAnimation(ScaleTransform.ScaleXProperty, glow);
                    pscale.BeginAnimation(ScaleTransform.ScaleYProperty, glow);
                    _alertPulse.BeginAnimation(OpacityProperty,
                        new DoubleAnimation(0.9, 0, TimeSpan.FromMilliseconds(1400)) { RepeatBehavior = RepeatBehavior.Forever });
                }
                else
                {
                    // Passing null removes the running animations so that base values apply again,
                    // and the opacity is then set to 0 to hide the ring.
                    pscale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                    pscale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                    _alertPulse.BeginAnimation(OpacityProperty, null);
                    _alertPulse.Opacity = 0;
                }
            }
            int n = OutsideLedger.Unseen;
            // Caps the label, so 150 unseen sends show as "99+".
            _alertDotText.Text = n > 99 ? "99+" : n.ToString();
            // The badge is hidden while hot, because the red face already signals the send.
            _alertDot.Visibility = (!hot && n > 0) ? Visibility.Visible : Visibility.Collapsed;
            // The timer is stopped before it is re-armed, so at most one tick-back is pending.
            _alertCool?.Stop();
            if (OutsideLedger.Hot)
            {
                // Time left is 60 s minus the time since the last send, plus 300 ms. For example,
                // a send 45 s ago gives 15.3 s. A negative result falls back to 300 ms.
                var left = TimeSpan.FromSeconds(60) - (DateTime.UtcNow - OutsideLedger.LastOutUtc)
                           + TimeSpan.FromMilliseconds(300);
                _alertCool ??= new System.Windows.Threading.DispatcherTimer();
                _alertCool.Interval = left > TimeSpan.Zero ? left : TimeSpan.FromMilliseconds(300);
                // Removing the handler before adding it keeps a single handler on the reused
                // timer.
                _alertCool.Tick -= AlertCool_Tick;
                _alertCool.Tick += AlertCool_Tick;
                _alertCool.Start();
            }
            // The callout: a NEW single outside exchange just happened.
            var newest = OutsideLedger.Recent(1).FirstOrDefault();
            // A callout fires only for an outgoing entry with Count 1 that is newer than the last
            // callout and under 5 seconds old.
            if (newest != null && newest.Out && newest.Count == 1
                && newest.Utc > _alertCalloutUtc
                && (DateTime.UtcNow - newest.Utc).TotalSeconds < 5)
            {
                // Throttle: a second send 10 s after a callout gets none, and _alertCalloutUtc is
                // only advanced when a callout or beacon is actually shown.
                if ((DateTime.UtcNow - _alertCalloutUtc).TotalSeconds > 20)
                {
                    _alertCalloutUtc = DateTime.UtcNow;
                    // The callout needs the window slid out and visible; otherwise the tab beacon
                    // carries the warning.
                    if (_slidOut && IsVisible)
                        ShowAlertCallout(newest.Who);
                    else
                    {
                        string who = newest.Who.ToUpperInvariant();
                        // Names over 12 characters are cut to 11 plus an ellipsis, so a
                        // 15-character name shows as 12 characters.
                        ShowTabBeacon("⚠ SENT TO " + (who.Length > 12 ? who.Substring(0, 11) + "…" : who), false, 0);
                    }
                }
            }
            // Keep the open flyout live.
            if (_alertPop is { IsOpen: true })
                _alertPop.Child = BuildAlertCard();
        }

        /// <summary>
        /// A one-shot handler: it stops the timer, then RefreshAlert rereads the ledger and re-arms
        /// the timer if the lamp is still hot.
        /// </summary>
        void AlertCool_Tick(object sender, EventArgs e)
        {
            _alertCool?.Stop();
            RefreshAlert();                                     // the 60s tick-back
        }

        /// <summary>
        /// Shows a non-interactive popup under the lamp that fades in over 220 ms, holds for 6 s,
        /// fades out over 400 ms and then closes.
        /// </summary>
        void ShowAlertCallout(string who)
        {
            if (_alertSlot == null) return;
            var text = new TextBlock { FontSize = 12.5, Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap, MaxWidth = 260 };
            text.Inlines.Add(new Run("Sent to " + who + " — ") { FontWeight = FontWeights.Bold });
            text.Inlines.Add(new Run("it has left this PC and is not private any more."));
            var card = new Border
            {
                CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 8, 13, 9),
                Margin = new Thickness(10),
                Background = new LinearGradientBrush(
                    Color.FromRgb(229, 27, 35), Color.FromRgb(168, 12, 20), 90),
                BorderBrush = Ui.Brush("#FFB3B3"), BorderThickness = new Thickness(1.2),
                Child = text, Opacity = 0,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                { Color = Color.FromRgb(80, 0, 0), BlurRadius = 16, ShadowDepth = 3, Opacity = 0.45 }
            };
            // Hides any earlier callout so that only the newest one shows.
            if (_alertCallout != null) _alertCallout.IsOpen = false;
            _alertCallout = new Popup { PlacementTarget = _alertSlot,
                Placement = PlacementMode.Bottom, AllowsTransparency = true,
                StaysOpen = true, IsHitTestVisible = false,
                HorizontalOffset = -150, VerticalOffset = -2, Child = card };
            // Because the popup is captured here, this timer closes its own popup even after
            // _alertCallout points to a newer one.
            var pop = _alertCallout;              // local capture — pop itself closed below
            pop.IsOpen = true;
            card.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(220)));
            var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            // Stopping the timer first makes the fade-out run once.
            t.Tick += (_, __) => { t.Stop();
                var fo = new DoubleAnimation(0, TimeSpan.FromMilliseconds(400));
                fo.Completed += (___, ____) => pop.IsOpen = false;
                card.BeginAnimation(OpacityProperty, fo); };
            t.Start();
        }

        void ToggleAlertFlyout()
        {
            if (_alertPop is { IsOpen: true }) { CloseAlertFlyout(); return; }
            // With StaysOpen false, a click on the lamp can close the flyout as an outside click
            // and then reach this toggle. Ignoring reopens within 350 ms of closing stops it from
            // popping straight back.
            if ((DateTime.UtcNow - _alertPopClosedUtc).TotalMilliseconds < 350) return;
            // The callout is hidden so that it does not overlap the flyout.
            if (_alertCallout != null) _alertCallout.IsOpen = false;
            _alertPop = new Popup { PlacementTarget = _alertSlot,
                Placement = PlacementMode.Bottom, AllowsTransparency = true,
                StaysOpen = false, PopupAnimation = PopupAnimation.Fade,
                HorizontalOffset = -372, VerticalOffset = 4,
                Child = BuildAlertCard() };
            // This records the close time that the 350 ms guard reads.
            _alertPop.Closed += (s, e) => _alertPopClosedUtc = DateTime.UtcNow;
            _alertPop.IsOpen = true;
            // Opening the flyout marks sends as seen, and the badge picks up the new Unseen count
            // on the next RefreshAlert.
            OutsideLedger.MarkSeen();
        }

        void CloseAlertFlyout()
        {
            // Clearing the field makes RefreshAlert and the toggle treat the flyout as closed.
            if (_alertPop != null) _alertPop.IsOpen = false;
            _alertPop = null;
        }
    }
}
