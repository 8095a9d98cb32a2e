/*
 * Part of the main window that builds the hover "send to" action card for ticked blocks, files
 * sent emails into per-recipient mail chains, drives the privacy settings toggles and runs a
 * developer self-test of the select-all chip. The card path runs like this: pointer or click
 * events call ShowSendTo, which rebuilds the card and slides it open. Leaving starts a short timer
 * that may call CloseSendTo, and a generation counter keeps an old close animation from shutting a
 * newer card. While the card is up, the nearest tooltip above its anchor is switched off and
 * stashed, and RestoreTileTip puts it back when the card closes or moves to another anchor.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Drawing = System.Drawing;
using Point = System.Windows.Point;
using WinForms = System.Windows.Forms;

namespace Recall;

public partial class MainWindow : Window
{
/// <summary>
/// Developer check of the select-all chip. It builds a throwaway chain of three notes and opens it
/// on the second lane, then logs the chip text with nothing ticked, with one tile ticked, after one
/// chip click and after a second click. It is async void, so every failure is caught and logged
/// here, and the finally block always removes the test data.
/// </summary>
private async void DevSelectTest()
{
// Backs off when the second lane is in use for music: a second playlist, a mix that is not Gone,
// or a second chain that is fresh or owned by a list.
if (this._secondPlaylistId > 0 || (this._mix != null && !this._mix.Gone) || (this._secondChainId > 0 && (this.IsFresh(this._secondChainId) || this.ListOwningChain(this._secondChainId) != null)))
{
Log.Write("[dev] selecttest: the 2nd holds music — not taking it");
return;
}
// The snapshot is taken before anything changes, so that RestoreTourSnap in the cleanup can put
// the screen back as it was.
MainWindow.TourSnap snap = this.TakeTourSnap();
Chain test = this._store.CreateChain("🧪 Select all test", ChainKind.Topic);
List<long> ids = new List<long>();
// Runs for n = 1..3 and keeps every new id so the cleanup can delete exactly these blocks.
for (int n = 1; n <= 3; n++)
{
ids.Add(this._store.AddBlock(new Block
{
Title = $"🧪 Test note {n}",
AppName = "Note",
Proc = "",
WindowTitle = "test",
OcrText = "a Select All test note",
CreatedUtc = DateTime.UtcNow
}, test.Id).Id);
}
// Everything after the test data exists sits inside this try, so the finally block runs even when
// a step returns early.
try
{
this.OpenSecondChain(test.Id, 0L, false);
// These pauses (700 ms here, 400 ms later) give the lane time to build and the bindings time to
// update before the chip text is read.
await Task.Delay(700);
ChainVM? lane = this.SecondHost.Content as ChainVM;
if (lane == null)
{
Log.Write("[dev] selecttest: the 2nd didn't open");
return;
}
Log.Write("[dev] selecttest · nothing ticked → " + Chips());
// Matches on source ids so that only a tile from the test notes is ticked, never some other block
// shown in the lane.
BlockVM? blockVM = lane.FilteredBlocks.FirstOrDefault((BlockVM b) => ids.Contains(b.Source.Id));
if (blockVM == null)
{
Log.Write("[dev] selecttest: no test tile on the 2nd");
return;
}
blockVM.IsSelected = true;
await Task.Delay(400);
Log.Write("[dev] selecttest · one ticked → " + Chips());
Button? button = ChipButton();
if (button == null)
{
Log.Write("[dev] selecttest: no Select All button showed");
return;
}
// Raising ClickEvent directly runs the button's click handlers without any real mouse input.
button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
await Task.Delay(400);
Log.Write("[dev] selecttest · after Select all → " + Chips());
// The button is looked up again because the chip can be rebuilt after Select all; the log calls
// the state after this second click "Clear".
Button? button2 = ChipButton();
if (button2 != null)
{
button2.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button2));
}
await Task.Delay(400);
Log.Write("[dev] selecttest · after Clear → " + Chips());
}
catch (Exception ex)
{
Log.Write("dev:selecttest: " + ex.Message);
}
finally
{
try
{
ChainVM? chainVM = this.SecondHost.Content as ChainVM;
if (chainVM != null)
{
// Unticks anything the test left selected in the lane before its blocks are deleted.
foreach (BlockVM blockVM2 in Enumerable.Where<BlockVM>(chainVM.FilteredBlocks, (BlockVM b) => b.IsSelected))
{
blockVM2.IsSelected = false;
}
}
// Order is blocks, then their chain, then restoring the snapshot. A failure anywhere in the
// cleanup is logged apart from any failure in the test itself.
this._store.DeleteBlocks(ids);
this._store.DeleteChain(test.Id);
this.RestoreTourSnap(snap);
Log.Write($"[dev] selecttest: cleaned up — notes {string.Join<long>(",", ids)} and chain {test.Id} deleted");
}
catch (Exception ex)
{
Log.Write("dev:selecttest cleanup: " + ex.Message);
}
}
}

/// <summary>
/// Asks every lane in _chains, plus the second host when it holds a ChainVM, to recompute its
/// select-all state.
/// </summary>
private void RefreshSelectAlls()
{
foreach (ChainVM chain in this._chains)
{
chain.RefreshSelectAll();
}
ChainVM chainVM = this.SecondHost.Content as ChainVM;
if (chainVM == null)
{
return;
}
chainVM.RefreshSelectAll();
}

/// <summary>
/// Hovering an anchor cancels a pending close. If the card is already open on this same anchor it
/// is left alone; otherwise it is rebuilt and aimed here.
/// </summary>
private void SendTo_Enter(object sender, MouseEventArgs e)
{
FrameworkElement? frameworkElement = sender as FrameworkElement;
if (frameworkElement == null)
{
return;
}
DispatcherTimer sendToLeave = this._sendToLeave;
if (sendToLeave != null)
{
sendToLeave.Stop();
}
Popup sendToPop = this._sendToPop;
if (sendToPop != null && sendToPop.IsOpen && this._sendToAnchor == frameworkElement)
{
return;
}
this.ShowSendTo(frameworkElement, "SendTo_Enter");
}

/// <summary>
/// Same behaviour as hovering. Marking the event handled stops the click from bubbling on to the
/// tile underneath.
/// </summary>
private void SendTo_Click(object sender, RoutedEventArgs e)
{
e.Handled = true;
FrameworkElement frameworkElement = sender as FrameworkElement;
if (frameworkElement == null)
{
return;
}
DispatcherTimer sendToLeave = this._sendToLeave;
if (sendToLeave != null)
{
sendToLeave.Stop();
}
Popup sendToPop = this._sendToPop;
if (sendToPop != null && sendToPop.IsOpen && this._sendToAnchor == frameworkElement)
{
return;
}
this.ShowSendTo(frameworkElement, "SendTo_Click");
}

private void SendTo_Leave(object sender, MouseEventArgs e)
{
this.ScheduleSendToClose();
}

/// <summary>
/// Creates the 350 ms timer on first use. Removing the Tick handler before adding it keeps exactly
/// one subscription however often this runs, and Stop then Start restarts the countdown. So leaving
/// and coming back within 350 ms keeps the card open.
/// </summary>
private void ScheduleSendToClose()
{
DispatcherTimer dispatcherTimer = this._sendToLeave;
if (dispatcherTimer == null)
{
DispatcherTimer dispatcherTimer2 = new DispatcherTimer();
dispatcherTimer2.Interval = TimeSpan.FromMilliseconds(350);
this._sendToLeave = dispatcherTimer2;
}
this._sendToLeave.Stop();
this._sendToLeave.Tick -= new EventHandler(SendToLeave_Tick);
this._sendToLeave.Tick += new EventHandler(SendToLeave_Tick);
this._sendToLeave.Start();
}

/// <summary>
/// Works as a one-shot: it stops the timer first. The card then closes only if the pointer is
/// neither inside it (_sendToInside) nor back over the anchor.
/// </summary>
private void SendToLeave_Tick(object s, EventArgs e)
{
DispatcherTimer sendToLeave = this._sendToLeave;
if (sendToLeave != null)
{
sendToLeave.Stop();
}
if (this._sendToInside)
{
return;
}
FrameworkElement? sendToAnchor = this._sendToAnchor;
if (sendToAnchor != null && sendToAnchor.IsMouseOver)
{
return;
}
this.CloseSendTo(false);
}

/// <summary>
/// Restores any tooltip hushed earlier, so at most one element is hushed at a time. It then walks
/// up from the anchor to the first ancestor that has a ToolTip, stopping at the Window, switches
/// that tooltip off, stashes its value and closes any tooltip already showing.
/// </summary>
private void HushTileTip(FrameworkElement anchor)
{
this.RestoreTileTip();
for (DependencyObject dependencyObject = VisualTreeHelper.GetParent(anchor); dependencyObject != null; dependencyObject = VisualTreeHelper.GetParent(dependencyObject))
{
FrameworkElement frameworkElement = dependencyObject as FrameworkElement;
if (frameworkElement != null && frameworkElement.ToolTip != null)
{
ToolTipService.SetIsEnabled(frameworkElement, false);
this._sendToHushedTip = frameworkElement.ToolTip;
// SetCurrentValue clears the shown value but leaves a binding on ToolTip in place, which lets
// RestoreTileTip refresh that binding later.
frameworkElement.SetCurrentValue(FrameworkElement.ToolTipProperty, null);
this._sendToHushed = frameworkElement;
MainWindow.CloseOpenToolTips();
return;
}
if (dependencyObject is Window)
{
return;
}
}
}

/// <summary>
/// Open tooltips live in their own presentation sources, so the root of every HwndSource is
/// searched. ToList copies the sources before looping, and errors are only logged.
/// </summary>
private static void CloseOpenToolTips()
{
try
{
foreach (HwndSource hwndSource in Enumerable.ToList<HwndSource>(PresentationSource.CurrentSources.OfType<HwndSource>()))
{
Visual visual = hwndSource.RootVisual;
if (visual != null)
{
ToolTip toolTip = MainWindow.FindToolTip(visual, 0);
if (toolTip != null && toolTip.IsOpen)
{
toolTip.IsOpen = false;
}
}
}
}
catch (Exception ex)
{
Log.Write("[send-to] tooltip close: " + ex.Message);
}
}

/// <summary>
/// Does nothing when nothing is hushed. A bound ToolTip is refreshed from its binding; otherwise
/// the stashed object is put back. The stash is then emptied either way.
/// </summary>
private void RestoreTileTip()
{
object sendToHushed = this._sendToHushed;
FrameworkElement frameworkElement = sendToHushed as FrameworkElement;
if (frameworkElement == null)
{
return;
}
frameworkElement.ClearValue(ToolTipService.IsEnabledProperty);
BindingExpression bindingExpression = BindingOperations.GetBindingExpression(frameworkElement, FrameworkElement.ToolTipProperty);
if (bindingExpression != null)
{
bindingExpression.UpdateTarget();
}
else
{
frameworkElement.SetCurrentValue(FrameworkElement.ToolTipProperty, this._sendToHushedTip);
}
this._sendToHushed = null;
this._sendToHushedTip = null;
}

/// <summary>
/// Stopping the timer, resetting the inside flag and restoring the tooltip happen even when the
/// card is already closed. With instant set, or with no stored slide, the popup shuts at once.
/// Otherwise the clip shrinks to zero height and the card rises by 40% of its height over 170 ms,
/// and the popup closes when that finishes.
/// </summary>
private void CloseSendTo(bool instant = false)
{
DispatcherTimer sendToLeave = this._sendToLeave;
if (sendToLeave != null)
{
sendToLeave.Stop();
}
this._sendToInside = false;
this.RestoreTileTip();
Popup sendToPop = this._sendToPop;
if (sendToPop == null || !sendToPop.IsOpen)
{
return;
}
(RectangleGeometry, TranslateTransform, Size)? sendToSlide = this._sendToSlide;
if (instant || sendToSlide == null)
{
sendToPop.IsOpen = false;
return;
}
(RectangleGeometry item, TranslateTransform translateTransform, Size size) = sendToSlide.GetValueOrDefault();
// The generation is captured here. If ShowSendTo runs again before the animation ends, for example
// moving _sendToGen from 5 to 6, the Completed handler sees the mismatch and leaves the new card
// open.
int gen = this._sendToGen;
CubicEase cubicEase = new CubicEase
{
EasingMode = EasingMode.EaseIn
};
RectAnimation rectAnimation = new RectAnimation(new Rect(0, 0, size.Width, 0), TimeSpan.FromMilliseconds(170))
{
EasingFunction = cubicEase
};
rectAnimation.Completed += delegate(object? _, EventArgs _)
{
if (gen != this._sendToGen)
{
return;
}
Popup sendToPop2 = this._sendToPop;
if (sendToPop2 == null)
{
return;
}
sendToPop2.IsOpen = false;
};
item.BeginAnimation(RectangleGeometry.RectProperty, rectAnimation);
translateTransform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-size.Height * 0.4, TimeSpan.FromMilliseconds(170))
{
EasingFunction = cubicEase
});
}

/// <summary>
/// Gathers tiles from every lane in _chains, the second host and AllRailItems, keeps the ticked
/// ones with a positive id and counts distinct ids. A block ticked both in a chain and on the
/// second lane therefore counts once.
/// </summary>
private int TickedCountAllRails()
{
return Enumerable.Concat<BlockVM>(Enumerable.SelectMany<ChainVM, BlockVM>(this._chains, (ChainVM c) => c.Blocks), (this.SecondHost.Content as ChainVM)?.Blocks ?? Enumerable.Empty<BlockVM>()).Concat(this.AllRailItems).Where((BlockVM b) => b.IsSelected && b.Source.Id > 0L).Select((BlockVM b) => b.Source.Id).Distinct<long>()
.Count<long>();
}

/// <summary>
/// Rebuilds the whole card on every call. why is filled with the caller's name and used only in the
/// log line.
/// </summary>
private void ShowSendTo(FrameworkElement anchor, [CallerMemberName] string why = "")
{
try
{
Popup sendToPop = this._sendToPop;
// flag records whether the card was already open and flag2 whether it was on this anchor, both
// read before the anchor is replaced. Together they produce the "re-aimed" log note.
bool? flag = (sendToPop != null) ? new bool?(sendToPop.IsOpen) : new bool?(false);
bool flag2 = this._sendToAnchor == anchor;
this._sendToAnchor = anchor;
this._sendToInside = false;
int ticked = this.TickedCountAllRails();
bool flag3 = Pro.IsActive(this._store);
StackPanel stackPanel = new StackPanel
{
Margin = new Thickness(6, 2, 6, 6)
};
StackPanel headerBox = new StackPanel
{
Margin = new Thickness(12, 10, 12, 6)
};
headerBox.Children.Add(new TextBlock
{
Text = "S E N D   T O",
FontSize = 10,
FontWeight = FontWeights.Black,
Foreground = Ui.Brush("#185FA5")
});
headerBox.Children.Add(new TextBlock
{
Text = ((ticked == 1) ? "1 ticked block" : string.Format("{0:N0} ticked blocks", ticked)),
FontSize = 11.5,
Foreground = Ui.Brush("#6E86A8"),
Margin = new Thickness(0, 1, 0, 0)
});
// num is passed by reference through every BuildSendToRow call.
int num = 0;
List<Block> list = this.TickedLists();
// The tracks row appears only when lists are ticked. Its count covers the tracks of all those
// lists, and it names the current music list, cut to 26 characters, or else a new chain.
if (list.Count > 0)
{
List<Block> list2 = this.TracksOfLists(list);
int num2 = list2.Count;
Block? block = this.CurrentMusicList();
string text = ((block != null) ? ("into \"" + MainWindow.Trunc(MainWindow.ListName(block.Title), 26) + "\" on the player") : "into a new chain on the player");
stackPanel.Children.Add(this.BuildSendToRow("🎵", "#FFE6F3", "#F5A9CF", "#D6246E", "Add tracks to current Music chain", string.Format("{0} track{1} {2}", num2, (num2 == 1) ? "" : "s", text), null, new Action(AddTickedListsToCurrent), ref num));
}
List<Block> list3 = this.TickedSongs();
if (list3.Count > 0)
{
Block? block2 = this.CurrentMusicList();
// Counts the ticked songs not yet in the current list. For example, 3 ticked with 2 already
// present reads "1 song into …". With none missing, the row instead says they are already there
// and offers to show them.
HashSet<long> hashSet = ((block2 != null) ? this.PlaylistTrackIds(block2.Id).ToHashSet<long>() : new HashSet<long>());
int num3 = Enumerable.Count<Block>(list3, (Block s) => !hashSet.Contains(s.Id));
int count = list3.Count;
string text2 = ((block2 != null) ? ("\"" + MainWindow.Trunc(MainWindow.ListName(block2.Title), 26) + "\"") : "a new chain");
string text3;
if (num3 == 0)
{
text3 = ((count == 1) ? "It's" : "They're") + " in " + text2 + " ✓ — show it on the player";
}
else
{
text3 = string.Format("{0} song{1} into {2} on the player", num3, (num3 == 1) ? "" : "s", text2);
}
string text4 = text3;
stackPanel.Children.Add(this.BuildSendToRow("🎵", "#FFE6F3", "#F5A9CF", "#D6246E", (count == 1) ? "Add music track to current Music chain" : "Add music tracks to current Music chain", text4, null, new Action(AddTickedSongsToCurrent), ref num));
}
// The peer row appears only when PeerSendEnabled is set. Its PRO badge shows when Pro is not
// active (flag3 false) and is null otherwise.
if (MainWindow.PeerSendEnabled)
{
stackPanel.Children.Add(this.BuildSendToRow("📤", "#FFF0E6", "#F2B48E", "#E1662B", "Another ZalveMex user", "By their email — encrypted, opens in their ZalveMex", flag3 ? null : "PRO", new Action(SendToLoreFriend), ref num));
}
stackPanel.Children.Add(this.BuildSendToRow("🌐", "#FFECEC", "#F5B5B5", "#D4161E", "Engage External AI", (ticked == 1) ? "Claude, ChatGPT, Gemini… build a chain from it — it leaves this PC" : string.Format("Claude, ChatGPT, Gemini… build a chain from these {0} — they leave this PC", ticked), "OUTSIDE", new Action(EngageExternalAi), ref num));
stackPanel.Children.Add(this.BuildSendToRow("✦", "#F1EEFF", "#C9BDF7", "#6B4FE0", "Ask Gemini", (ticked == 1) ? "Ask about it — the answer comes back as a block" : string.Format("Ask about all {0} — the answer comes back as a block", ticked), "☁ FREE", new Action(this.AskGeminiAboutTicked), ref num));
stackPanel.Children.Add(this.BuildSendToRow("✦", "#F6EAFE", "#DDB4F5", "#9D23B8", "Ask a free AI", (ticked == 1) ? "No account, no key — its words go, the answer comes back as a block" : "No account, no key — their words go, the answer comes back as a block", "NO KEY", new Action(this.AskFreeAiAboutTicked), ref num));
stackPanel.Children.Add(this.BuildSendToRow("✦", "#FBEDE6", "#EDBFA9", "#C15F3C", "Ask Claude", "Opens your Claude app with these blocks — on your own Claude plan", "YOUR PLAN", new Action(this.AskClaudeAboutTicked), ref num));
stackPanel.Children.Add(this.BuildSendToRow("🔭", "#E3F4F1", "#9FD8CB", "#0F8A6E", "Scout the web", (ticked == 1) ? "Agents find the best sites for it — a chain of real grabs" : string.Format("Agents find the best sites for these {0} — a chain of real grabs", ticked), flag3 ? null : "PRO", new Action(this.ScoutTicked), ref num));
// Counts the ticked tiles that carry a file: entries, screenshots or file chains. The text covers
// three cases: none, all, or some. For example, 5 ticked with 3 files reads "The 3 with a file go
// … (2 without one stay here)".
int num4 = Enumerable.Count<BlockVM>(this.TickedBlocksAllRails(), (BlockVM b) => b.Source.IsEntry || b.Source.ScreenshotPath != null || b.IsFileChain);
stackPanel.Children.Add(this.BuildSendToRow("📱", "#E8F4FF", "#A9CDF2", "#1F6FC5", "Phone", (num4 == 0) ? "None of these has a file — pictures, PDFs, songs and videos go" : ((num4 == ticked) ? ((ticked == 1) ? "Into ZalveMex on your phone — it lands when the phone checks in" : string.Format("All {0} into ZalveMex on your phone — they land when it checks in", ticked)) : string.Format("The {0} with a file go to ZalveMex on your phone ({1} without one stay here)", num4, ticked - num4)), null, new Action(this.SendTickedToPhone), ref num));
stackPanel.Children.Add(this.BuildSendToRow("✉", "#EAF1FB", "#B9CCE8", "#2D6CDF", "Email", (ticked == 1) ? "As an email, pictures inside" : "One email with all of them, pictures inside", null, new Action(SendTickedAsMail), ref num));
stackPanel.Children.Add(this.BuildSendToRow("⇢", "#F2EEFF", "#C4B5F5", "#5B3FE0", "Move", "Into the chain you pick — out of this one", null, new Action(PickTarget), ref num));
stackPanel.Children.Add(this.BuildSendToRow("⧉", "#E6F6EF", "#A8DCC4", "#0F9D7A", "Move Copy", "Into the chain you pick — stays here too", null, new Action(PickCopyTarget), ref num));
// Column of fixed width 300 holding the header, a 1 px divider, then the rows.
StackPanel stackPanel2 = new StackPanel
{
Width = 300
};
stackPanel2.Children.Add(headerBox);
stackPanel2.Children.Add(new Border
{
Height = 1,
Background = Ui.Brush("#D3E1F4"),
Margin = new Thickness(12, 0, 12, 4)
});
stackPanel2.Children.Add(stackPanel);
Border border = new Border
{
CornerRadius = new CornerRadius(14, 4, 14, 14),
Child = stackPanel2,
Background = new LinearGradientBrush(Color.FromRgb(246, 249, byte.MaxValue), Color.FromRgb(230, 239, 251), 90.0),
BorderBrush = Ui.Brush("#C6D8F0"),
BorderThickness = new Thickness(1)
};
// Shadow layer drawn behind the content border in the same grid. BitmapCache keeps the blurred
// shadow from being redrawn on every animation frame.
Border border2 = new Border
{
Background = Ui.Brush("#E6EFFB"),
CornerRadius = new CornerRadius(14, 4, 14, 14),
Effect = new DropShadowEffect
{
Color = Color.FromRgb(30, 58, 102),
BlurRadius = 18,
ShadowDepth = 4,
Direction = 270.0,
Opacity = 0.22
},
CacheMode = new BitmapCache()
};
Grid grid = new Grid();
// The padding, including 22 px below, widens the area around the card. A nearly transparent brush
// still takes hit tests, so mouse enter and leave fire over that whole padded area.
Border border3 = new Border
{
Padding = new Thickness(14, 0, 14, 22),
Background = Ui.Brush("#01FFFFFF")
};
border3.Child = grid;
Border border4 = border3;
grid.Children.Add(border2);
grid.Children.Add(border);
border4.MouseEnter += new MouseEventHandler(this.Hand_MouseEnter);
border4.MouseLeave += new MouseEventHandler(this.Hand_MouseLeave);
// The popup is created once and reused, so the IsVisibleChanged handler is attached only once.
if (this._sendToPop == null)
{
this._sendToPop = new Popup
{
AllowsTransparency = true,
StaysOpen = true,
PopupAnimation = PopupAnimation.None
};
base.IsVisibleChanged += new DependencyPropertyChangedEventHandler(this.SendTo_AppStateChanged);
}
this._sendToPop.PlacementTarget = this._sendToAnchor;
this._sendToPop.Placement = PlacementMode.Bottom;
// Measuring with unlimited space gives the card's natural size before it opens. The horizontal
// offset lines up the card's right edge with the anchor's right edge, shifted by the 14 px
// padding. For example, a 40 px anchor and a 328 px card give -274.
border4.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
Size desiredSize = border4.DesiredSize;
this._sendToPop.HorizontalOffset = this._sendToAnchor.ActualWidth - desiredSize.Width + 14.0;
this._sendToPop.VerticalOffset = -2.0;
this._sendToPop.Child = border4;
// Bumping the generation makes any close animation still running ignore its completion.
this._sendToGen++;
this.HushTileTip(this._sendToAnchor);
// Opening starts with the clip at zero height and grows it to full height over 300 ms. At the same
// time the grid starts 55% of its height up and settles to 0 over 340 ms with a slight overshoot.
// The pieces are stored for CloseSendTo.
RectangleGeometry rectangleGeometry = new RectangleGeometry(new Rect(0, 0, desiredSize.Width, 0));
border4.Clip = rectangleGeometry;
TranslateTransform translateTransform = new TranslateTransform(0, -desiredSize.Height * 0.55);
grid.RenderTransform = translateTransform;
CubicEase cubicEase = new CubicEase
{
EasingMode = EasingMode.EaseOut
};
RectAnimation rectAnimation = new RectAnimation(new Rect(0, 0, desiredSize.Width, desiredSize.Height), TimeSpan.FromMilliseconds(300))
{
EasingFunction = cubicEase
};
DoubleAnimation doubleAnimation = new DoubleAnimation(0.0, TimeSpan.FromMilliseconds(340));
doubleAnimation.EasingFunction = new BackEase
{
EasingMode = EasingMode.EaseOut,
Amplitude = 0.18
};
DoubleAnimation doubleAnimation2 = doubleAnimation;
rectangleGeometry.BeginAnimation(RectangleGeometry.RectProperty, rectAnimation);
translateTransform.BeginAnimation(TranslateTransform.YProperty, doubleAnimation2);
this._sendToSlide = new ValueTuple<RectangleGeometry, TranslateTransform, Size>?(new ValueTuple<RectangleGeometry, TranslateTransform, Size>(rectangleGeometry, translateTransform, desiredSize));
// When the card is re-aimed while open, the same popup keeps showing its new child and placement.
if (!this._sendToPop.IsOpen)
{
this._sendToPop.IsOpen = true;
}
Log.Write(string.Concat(new string[]
{
"[send-to] card up for ",
ticked.ToString(),
" ticked block(s) (",
why,
((flag.GetValueOrDefault() && flag2) ? ", re-aimed" : ""),
")"
}));
}
catch (Exception ex)
{
Log.Write("[send-to] " + ex.Message);
}
}

/// <summary>
/// Turns a captured sent mail into an EMAIL block. With no recipients, or an off-limits subject,
/// nothing is stored and the active chain name is returned. Otherwise a single block goes into the
/// first recipient's mail chain and is linked into the chain of every other recipient. The return
/// value names the first recipient.
/// </summary>
private string IngestSentMail(CapturePayload c)
{
List<string> source = MainWindow.SplitRecipients(c.To);
if (source.Count == 0)
{
Log.Write("[sentwatch] no recipients — ignored");
return this._activeChainName();
}
string text = (string.IsNullOrWhiteSpace(c.Title) ? "(no subject)" : c.Title.Trim());
string text2 = (c.Text ?? "").Trim();
// Local time is used for the shown text and the searchable text, while CreatedUtc stays in UTC.
DateTime now = DateTime.Now;
if (Privacy.OffLimitsTitle(text))
{
Log.Write("[sentwatch] quiet — ignored");
return this._activeChainName();
}
Block block = new Block
{
Title = "✉ " + MainWindow.Squash(text, 90),
AppName = "EMAIL",
Proc = "",
ExePath = null,
WindowTitle = string.Format("To {0} · {1:MMM d, h:mm tt}", string.Join(", ", source), now),
Target = (string.IsNullOrWhiteSpace(c.Url) ? null : c.Url),
ScreenshotPath = null,
OcrText = string.Format("email sent to {0} subject {1} on {2:yyyy-MM-dd h:mm tt}\n{3}", new object[]
{
string.Join(" ", source),
text,
now,
text2
}),
Hwnd = IntPtr.Zero,
CreatedUtc = DateTime.UtcNow
};
// The block is stored once and then reused by id, so all recipients' chains share the same block.
long num = this.MailChainFor(source[0]);
Block block2 = this._store.AddBlock(block, num);
foreach (string to in Enumerable.Skip<string>(source, 1))
{
this._store.AddExistingToChain(this.MailChainFor(to), block2.Id);
}
foreach (string to2 in source)
{
this.RefreshSecondStageIfShowing(this.MailChainFor(to2), block2.Id);
}
Log.Write(string.Concat(new string[]
{
"[sentwatch] \"",
text,
"\" → ",
source.Count.ToString(),
" chain(s): ",
string.Join(", ", source)
}));
return "✉ " + source[0];
}

private static List<string> SplitRecipients(string? to)
{
List<string> list = new List<string>();
string[] array = (to ?? "").Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
for (int i = 0; i < array.Length; i++)
{
string item = array[i];
int num = item.IndexOf('<');
int num2 = item.IndexOf('>');
if (num >= 0 && num2 > num)
{
item = item.Substring(num + 1, num2 - num - 1);
}
item = item.Trim().Trim('"').Trim();
if (item.Length != 0)
{
if (!Enumerable.Any<string>(list, (string x) => string.Equals(x, item, StringComparison.OrdinalIgnoreCase)))
{
list.Add(item);
}
if (list.Count >= 12)
{
break;
}
}
}
return list;
}

/// <summary>
/// Opens the privacy page through the shell. If that fails, the address is shown in the status bar
/// instead.
/// </summary>
private void PrivacyPolicy_Click(object sender, RoutedEventArgs e)
{
try
{
Process.Start(new ProcessStartInfo(PrivacyPolicyUrl)
{
UseShellExecute = true
});
}
catch (Exception ex)
{
Log.Write("[settings] privacy page: " + ex.Message);
this.Status.Text = "Couldn't open the browser — the page is https://app-site.example/privacy";
}
}

/// <summary>
/// The check-in toggle shows whether Pulse is on. The usage opt-in can only be changed while the
/// check-in is on.
/// </summary>
private void LoadPrivacyCard()
{
bool info = !Pulse.Off(this._store);
this.PulseToggle.IsChecked = new bool?(info);
this.UsageOptInToggle.IsEnabled = info;
this.RefreshNeverRecord();
this.CaptureColumnToggle.IsChecked = new bool?(this.CaptureColumnShown);
}

/// <summary>
/// _settingsInit keeps values set while the card loads from being written back. Turning the
/// check-in off also unticks and locks the usage opt-in. Turning it on sends a check-in right away
/// if one is due.
/// </summary>
private void PulseToggle_Changed(object sender, RoutedEventArgs e)
{
if (this._settingsInit)
{
return;
}
bool info = this.PulseToggle.IsChecked.GetValueOrDefault();
Pulse.SetOff(this._store, !info);
if (!info && this.UsageOptInToggle.IsChecked.GetValueOrDefault())
{
this.UsageOptInToggle.IsChecked = new bool?(false);
}
this.UsageOptInToggle.IsEnabled = info;
if (info)
{
Pulse.SendIfDue(this._store, new Func<object>(this.UsagePayload), false);
}
this.Status.Text = (info ? "📡 Daily check-in on — once a day, and never your files." : "📡 Daily check-in off — ZalveMex sends no check-in, no usage summary and no uninstall note.");
}

/// <summary>
/// Rebuilds one chip per app on the never-record list, and shows the empty label only when that
/// list has no entries.
/// </summary>
private void RefreshNeverRecord()
{
this.NeverRecordChips.Children.Clear();
foreach (string app in Privacy.NeverList)
{
this.NeverRecordChips.Children.Add(this.NeverChip(app));
}
this.NeverRecordEmpty.Visibility = ((Privacy.NeverList.Count == 0) ? Visibility.Visible : Visibility.Collapsed);
}
}
