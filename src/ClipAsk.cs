using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Recall;

/// <summary>
/// The clip dialog shown when a video captures. From→to fields take seconds or 1:23;
/// "whole video" captures it all, "just the song" takes the audio only.
/// </summary>
public sealed class ClipAsk : Window
{
	private readonly TextBox _start, _end;
	private readonly TextBlock _hint;
	private readonly Action<string, string> _clip;
	private readonly Action _whole;
	private readonly Action _mp3;
	private bool _closing;
	// Multi-monitor: the dialog opens on whichever monitor the capture came from. <c>_centerOn</c> is
	// in WPF device-independent units (it goes to WPF's Left/Top); <c>_centerOnPx</c> is raw physical
	// pixels for the direct-HWND move (a high-DPI monitor may not have the same DPI as the primary,
	// so WPF's Left/Top can't be trusted there).
	private readonly Rect? _centerOn;
	private readonly System.Drawing.Rectangle? _centerOnPx;

	/// <summary>
	/// Each action button, Esc, Enter and ✕ can all end up here; the flag keeps Close from running
	/// more than once.
	/// </summary>
	private void CloseOnce() { if (_closing) return; _closing = true; Close(); }

	public ClipAsk(string videoTitle, Rect? centerOn, Action<string, string> clip, Action whole, Action mp3,
		System.Drawing.Rectangle? centerOnPx = null)
	{
		_clip = clip; _whole = whole; _mp3 = mp3; _centerOn = centerOn; _centerOnPx = centerOnPx;
		WindowStyle = WindowStyle.None;
		ResizeMode = ResizeMode.NoResize;
		Topmost = true;
		ShowInTaskbar = false;
		SizeToContent = SizeToContent.WidthAndHeight;
		AllowsTransparency = true;
		Background = Brushes.Transparent;
		// A floating panel, not a regular window — the monitor is resolved in Loaded from `centerOn`.
		WindowStartupLocation = WindowStartupLocation.Manual;

		// Placed in the Loaded handler: WindowStartupLocation alone landed this in the middle of
		// the screen, which read as modal — it isn't.

		Button Btn(string text, Color bg, Action onClick)
		{
			var b = new Button
			{
				Content = text,
				Cursor = Cursors.Hand,
				Margin = new Thickness(0, 0, 10, 0),
				Padding = new Thickness(22, 10, 22, 10),
				FontSize = 14.5,
				FontWeight = FontWeights.SemiBold,
				Foreground = Brushes.White,
				BorderThickness = new Thickness(0),
				Background = new SolidColorBrush(bg),
			};
			b.Click += (_, _) => onClick();
			return b;
		}

		// Compact time fields; focus lands here, so typing goes straight in.
		TextBox Time(TextBox tb, string tip)
		{
			tb.Width = 92;
			tb.FontSize = 17;
			tb.Padding = new Thickness(7, 6, 7, 6);
			tb.TextAlignment = TextAlignment.Center;
			tb.FontWeight = FontWeights.SemiBold;
			tb.Background = Brushes.White;
			tb.Foreground = new SolidColorBrush(Color.FromRgb(22, 32, 46));
			tb.CaretBrush = tb.Foreground;
			tb.BorderBrush = new SolidColorBrush(Color.FromRgb(74, 55, 98));
			tb.BorderThickness = new Thickness(1.2);
			tb.ToolTip = tip;
			// Press Enter in either time box to clip, the same as the Clip button.
			tb.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; TryClip(); } };
			return tb;
		}

		var content = new StackPanel { Margin = new Thickness(34, 26, 34, 26), MinWidth = 440 };
		content.Children.Add(new TextBlock
		{
			Text = "🎬 Record this video",
			Foreground = Brushes.White,
			FontSize = 19,
			FontWeight = FontWeights.SemiBold,
			HorizontalAlignment = HorizontalAlignment.Center,
		});
		content.Children.Add(new TextBlock
		{
			Text = videoTitle.Length > 70 ? videoTitle[..70] + "…" : videoTitle,
			Foreground = new SolidColorBrush(Color.FromRgb(161, 143, 192)),
			FontSize = 13.5,
			HorizontalAlignment = HorizontalAlignment.Center,
			Margin = new Thickness(0, 6, 0, 0),
			MaxWidth = 430,
			TextTrimming = TextTrimming.CharacterEllipsis,
		});

		_start = new TextBox();
		_end = new TextBox();
		var timeRow = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			HorizontalAlignment = HorizontalAlignment.Center,
			Margin = new Thickness(0, 16, 0, 0),
		};
		timeRow.Children.Add(new TextBlock
		{
			Text = "from",
			Foreground = new SolidColorBrush(Color.FromRgb(203, 187, 228)),
			FontSize = 14.5,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(0, 0, 9, 0),
		});
		timeRow.Children.Add(Time(_start, "start — 1:23 or plain seconds"));
		timeRow.Children.Add(new TextBlock
		{
			Text = "to",
			Foreground = new SolidColorBrush(Color.FromRgb(203, 187, 228)),
			FontSize = 14.5,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(9, 0, 9, 0),
		});
		timeRow.Children.Add(Time(_end, "end — 2:45 or plain seconds"));
		content.Children.Add(timeRow);

		_hint = new TextBlock
		{
			FontSize = 12,
			Foreground = new SolidColorBrush(Color.FromRgb(224, 138, 138)),
			HorizontalAlignment = HorizontalAlignment.Center,
			Margin = new Thickness(0, 8, 0, 0),
			Visibility = Visibility.Collapsed,
		};
		content.Children.Add(_hint);

		var row = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			HorizontalAlignment = HorizontalAlignment.Center,
			Margin = new Thickness(0, 18, 0, 0),
		};
		row.Children.Add(Btn("🎬 Record the clip", Color.FromRgb(124, 58, 237), TryClip));
		// The callback runs before the dialog closes, so it fires even if closing is already under
		// way.
		row.Children.Add(Btn("Record Entire Video", Color.FromRgb(180, 83, 9), () => { _whole(); CloseOnce(); }));
		var mp3Btn = Btn("🎵 Just the song", Color.FromRgb(30, 98, 200), () => { _mp3(); CloseOnce(); });
		mp3Btn.Margin = new Thickness(0);
		// This path never reads the time fields, so invalid times don't block it.
		mp3Btn.ToolTip = "Audio only, the whole track — lands in 🎵 Music; the times above are ignored";
		row.Children.Add(mp3Btn);
		content.Children.Add(row);

		var close = new Button
		{
			Content = "✕",
			Cursor = Cursors.Hand,
			FontSize = 11,
			FontWeight = FontWeights.Bold,
			Foreground = new SolidColorBrush(Color.FromRgb(199, 210, 224)),
			Background = Brushes.Transparent,
			BorderThickness = new Thickness(0),
			HorizontalAlignment = HorizontalAlignment.Right,
			VerticalAlignment = VerticalAlignment.Top,
			Padding = new Thickness(6, 2, 6, 2),
			ToolTip = "Never mind (Esc)",
		};
		close.Click += (_, _) => CloseOnce();

		var panel = new Border
		{
			Background = new SolidColorBrush(Color.FromRgb(29, 22, 43)),
			BorderBrush = new SolidColorBrush(Color.FromRgb(124, 58, 237)),
			BorderThickness = new Thickness(1.5),
			CornerRadius = new CornerRadius(14),
			Margin = new Thickness(12),
			Effect = new DropShadowEffect { BlurRadius = 20, ShadowDepth = 4, Opacity = 0.4 },
			Child = new Grid { Children = { content, close } },
		};
		Content = panel;

		// Centred on the capture, on the same monitor. With physical pixels (centerOnPx) the window is
		// moved natively by its real pixel size, and again a tick later once SizeToContent has settled,
		// since each monitor can have its own DPI. Otherwise WPF's Left/Top is used, clamped to the work
		// area. The bottom-right default only applies when no position was given.
		Loaded += (_, _) =>
		{
			if (_centerOnPx is { } px)
			{
				// Physical pixels, both sides: placed now, and again once layout has settled.
				var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
				void PlaceNative()
				{
					var ws = Interop.GetWindowRectPx(h);
					// The capture's centre picks the monitor, so the clamp uses that monitor's
					// bounds rather than the primary's.
					var wm = Interop.MonitorBoundsAt(px.Left + px.Width / 2, px.Top + px.Height / 2, interactiveScope: true);
					// Clamped to the monitor's work area with an 8 px inset. Math.Max keeps max ≥
					// min, since Math.Clamp throws when min exceeds max; a window wider than the
					// work area then pins to the left edge. Example: work area 0–1920 and window
					// 600 wide gives a range of 8 to 1312.
					int left = Math.Clamp(px.Left + (px.Width - ws.Width) / 2, wm.Left + 8, Math.Max(wm.Left + 8, wm.Right - ws.Width - 8));
					int top = Math.Clamp(px.Top + (px.Height - ws.Height) / 2, wm.Top + 8, Math.Max(wm.Top + 8, wm.Bottom - ws.Height - 8));
					Interop.MoveWindowPx(h, left, top);
				}
				PlaceNative();
				// SizeToContent may still change the size after Loaded, so placing again at Loaded
				// priority re-centres using the settled pixel size.
				Dispatcher.BeginInvoke(new Action(PlaceNative), System.Windows.Threading.DispatcherPriority.Loaded);
			}
			else
			{
				var w = System.Windows.SystemParameters.WorkArea;
				if (_centerOn is { } c)
				{
					// Same centring and clamping in WPF units, but against the primary work area
					// only, so a capture on another monitor may end up pulled onto the primary.
					Left = Math.Clamp(c.Left + (c.Width - ActualWidth) / 2, w.Left + 8, Math.Max(w.Left + 8, w.Right - ActualWidth - 8));
					Top = Math.Clamp(c.Top + (c.Height - ActualHeight) / 2, w.Top + 8, Math.Max(w.Top + 8, w.Bottom - ActualHeight - 8));
				}
				else
				{
					// With no position given, the dialog sits 18 units in from the bottom-right
					// corner of the work area.
					Left = w.Right - ActualWidth - 18;
					Top = w.Bottom - ActualHeight - 18;
				}
			}
			// Focus goes to the start field so typing goes straight in.
			_start.Focus();
		};
		// PreviewKeyDown catches Esc before any focused text box handles it.
		PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) CloseOnce(); };
	}

	private void TryClip()
	{
		// Both fields must parse and the end must come strictly after the start; equal times are
		// rejected as well.
		if (!YouTubeAudio.TryParseTime(_start.Text, out int a) ||
			!YouTubeAudio.TryParseTime(_end.Text, out int b) || b <= a)
		{
			_hint.Text = "times look off — 1:23 style (or plain seconds), end after start";
			_hint.Visibility = Visibility.Visible;
			return;
		}
		// The trimmed raw text is passed on rather than the parsed seconds, so the callback gets
		// the user's own format.
		_clip(_start.Text.Trim(), _end.Text.Trim());
		CloseOnce();
	}
}
