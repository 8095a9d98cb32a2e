/*
 * Builds the HTML page that plays a queue of video ids in one embedded YouTube player and reports
 * the title and position back through the WebView2 message channel. It also keeps a pull tab on
 * the left edge of the open panel, level with the Chain Builder column. A 700 ms dispatcher timer
 * re-checks the panel's state, hides the tab, shows it again or moves it as the column shifts.
 * Chain titles can be dragged onto the other stage. The title menus combine rail rows, favourites,
 * a search history stored as a single newline-separated setting, and a stage history.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Expander = System.Windows.Controls.Expander;
using Grid = System.Windows.Controls.Grid;
using ListView = System.Windows.Controls.ListView;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Web.WebView2.Wpf;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;
using TextDataFormat = System.Windows.TextDataFormat;
using UserControl = System.Windows.Controls.UserControl;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBlock = System.Windows.Controls.TextBlock;
using Border = System.Windows.Controls.Border;
using Image = System.Windows.Controls.Image;
using Path = System.IO.Path;
using Pen = System.Windows.Media.Pen;
using Cursor = System.Windows.Input.Cursor;
using System.Windows.Controls;
using DrawingColor = System.Drawing.Color;
using DrawingFont = System.Drawing.Font;
using DrawingPoint = System.Drawing.Point;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingSize = System.Drawing.Size;
using DrawingStyle = System.Drawing.FontStyle;
using WmiSearcher = System.Management.ManagementObjectSearcher;

namespace Recall;

public partial class MainWindow
{
    /// <summary>The stream's page (a clean card in the lightbox): the queue as one clean
    /// YouTube player (cuePlaylist — autoplay), with the playing video's title and position
    /// sent back over the web message channel.</summary>
    private static string StreamPage(List<(string, string)> ids, int startSec = 0)
    {
        // Only the first item of each tuple reaches the page, as a quoted JavaScript array
        // literal: [("a","x"),("b","y")] becomes 'a','b'.
        string list = string.Join(",", ids.Select(x => "'" + x.Item1 + "'"));
        // The player opens on ids[0]. With more than one id, onReady cues the whole list from
        // index 0 at startSec before playing. State 2 (paused) and state 0 (ended) save the
        // position, and a 10 s interval saves it while the state is 1 (playing). savePos posts
        // "pos:id:seconds" and sends 0 when the video is done or within 60 s of its end: with a
        // duration of 600 and t at 545, 55 is under 60, so 0 is sent.
        return "<!doctype html><html><head><meta charset=\"utf-8\">\r\n"
             + "<style>html,body{margin:0;height:100%;background:#000;overflow:hidden}#p{width:100%;height:100%}</style>\r\n"
             + "</head><body><div id=\"p\"></div>\r\n"
             + "<script src=\"https://www.youtube.com/iframe_api\"></script>\r\n"
             + "<script>\r\n"
             + $"var ids=[{list}], player;\r\n"
             + "function onYouTubeIframeAPIReady(){\r\n"
             + "  player=new YT.Player('p',{\r\n"
             + "    width:'100%',height:'100%',videoId:ids[0],\r\n"
             + $"    playerVars:{{autoplay:1,playsinline:1,rel:0,modestbranding:1,start:{startSec},origin:'https://{StreamHost}'}},\r\n"
             + "    events:{\r\n"
             + $"      onReady:function(e){{ if(ids.length>1) e.target.cuePlaylist(ids,0,{startSec}); e.target.playVideo(); }},\r\n"
             + "      onStateChange:function(e){\r\n"
             + "        try{ var d=player.getVideoData(); if(d&&d.title) window.chrome.webview.postMessage('now:'+d.title); }catch(x){}\r\n"
             + "        if(e.data===2) savePos();                     // paused → remember the spot now\r\n"
             + "        if(e.data===0) savePos(true);                 // finished → next time starts from the top\r\n"
             + "      }\r\n"
             + "    }\r\n"
             + "  });\r\n"
             + "  setInterval(function(){ try{ if(player && player.getPlayerState && player.getPlayerState()===1) savePos(); }catch(x){} }, 10000);\r\n"
             + "}\r\n"
             + "// ⏯ where the viewer is, for ZalveMex to keep (a minute from the end counts as finished)\r\n"
             + "function savePos(done){\r\n"
             + "  try{\r\n"
             + "    var d=player.getVideoData(), t=Math.floor(player.getCurrentTime()||0), dur=Math.floor(player.getDuration()||0);\r\n"
             + "    if(!d||!d.video_id) return;\r\n"
             + "    if(done || (dur>0 && dur-t<60)) t=0;\r\n"
             + "    window.chrome.webview.postMessage('pos:'+d.video_id+':'+t);\r\n"
             + "  }catch(x){}\r\n"
             + "}\r\n"
             + "</script></body></html>";
    }

    // #357 the tab rides over the open panel, level with the Chain Builder
    private void ShowTabOverPanel(string why)
    {
        // Any failure is only logged, so a layout or interop error never escapes into the caller.
        try
        {
            // The tab shows only while the panel is fully out, visible, not covered, not being
            // pulled, and the window is neither minimized nor away.
            if (!_slidOut || _pulling || _panelCovered || !IsVisible || WindowState == WindowState.Minimized
                || Interop.WindowIsAway(_edgeHwnd))
                return;
            // The tab waits until the generation recorded at landing matches the current slide
            // generation.
            if (_landedGen != _slideGen)
                return;
            // When suppressed or buried, the watch is started rather than showing the tab; a later
            // tick calls back here once PanelBuried is false.
            if (_tabSuppressed || PanelBuried())
            {
                if (!_tabOverPanel)
                {
                    _overPanelWatch ??= NewOverPanelWatch();
                    _overPanelWatch.Start();
                }
                return;
            }

            // Each wiring call has its own guard, so calling them on every show subscribes
            // handlers only once. The PullTab is created a single time with the pull callbacks.
            WireTabOverPanel();
            if (_pullTab == null)
            {
                _pullTab = new PullTab(PullBegin, PullUpdate, PullEnd, OnPullTabCapture);
                _pullTab.FaceHover += PullTabHover;
            }
            WireTabTapOverPanel();
            WireLibTab();
            LoadWaiting();
            WireWaitingTab();
            KeepPulsing();

            // The work area is in physical pixels; mon is the scale of the monitor at its centre,
            // and dpi below is this window's own scale.
            DrawingRectangle wa = _lastPanelWa ?? SummonWorkAreaPx();
            double mon = Interop.MonitorScaleAt(wa.X + wa.Width / 2, wa.Y + wa.Height / 2);
            ReserveTabRoom(mon);
            // This fallback is used when the Chain Builder can't be measured: the centre minus 109
            // DIP at monitor scale. With Y 0, height 1040 and scale 1.5, 520 − 163.5 = 356.5,
            // which Math.Round makes 356.
            int top = TabOverPanelTopPx(wa, mon) ?? (int)Math.Round(wa.Y + wa.Height / 2d - 109d * mon);
            // alreadyUp lets ShowSlide skip the entrance when the tab is already showing, and
            // limits the log line to the first appearance.
            bool alreadyUp = _tabOverPanel && _pullTab.IsVisible;
            double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;

            _tabWa = wa;
            _tabScale = mon;
            // Pixel positions are turned into DIPs with this window's dpi, while sizes stay in
            // monitor pixels.
            _pullTab.HomeLeftDip = wa.X / dpi;
            _pullTab.MonWPx = wa.Width;
            _pullTab.MonScale = mon;
            _pullTab.HomeLeftPx = wa.X;
            _pullTab.HomeTopPx = top;
            _pullTab.PxPlaced = true;
            _pullTab.Top = top / dpi;
            _pullTab.OverPanel = true;
            _tabOverPanel = true;
            _pullTab.ShowSlide(alreadyUp);
            _pullTab.Persist(true);

            // The watch runs in both paths so the tab follows later moves of the Chain Builder.
            _overPanelWatch ??= NewOverPanelWatch();
            _overPanelWatch.Start();
            if (!alreadyUp)
                Log.Write($"[pulltab] over the open panel ({why}) → at the left edge, CAPTURE level with the Chain Builder (top {top}px, room {_tabRoom:0})");
        }
        catch (Exception ex)
        {
            Log.Write("tab over panel: " + ex.Message);
        }
    }

    private void TuckTabOverPanel(string why)
    {
        // The watch is stopped even when the tab was not over the panel.
        _overPanelWatch?.Stop();
        if (!_tabOverPanel)
            return;
        // The flags are cleared before the slide, so a failure in SlideAwayHome, which is
        // swallowed, still leaves the state tucked.
        _tabOverPanel = false;
        _tabUp = false;
        try
        {
            _pullTab?.SlideAwayHome(120);
        }
        catch
        {
        }
        Log.Write("[pulltab] tab over the panel → away (" + why + ")");
    }

    private void OnTabTappedOverPanel()
    {
        // A tap only puts the panel away while the tab is over it and the panel is out.
        if (!_tabOverPanel || !_slidOut)
            return;
        Log.Write("[pulltab] the face clicked over the open panel → putting ZalveMex away");
        SlideAway(300d);
    }

    private void WireTabTapOverPanel()
    {
        // The ReferenceEquals check subscribes once per PullTab instance, so a newly created tab
        // still gets wired.
        if (_pullTab == null || ReferenceEquals(_tapWiredOn, _pullTab))
            return;
        _pullTab.TappedOverPanel += OnTabTappedOverPanel;
        _tapWiredOn = _pullTab;
    }

    private void WireTabOverPanel()
    {
        // This is a one-time subscription: whenever this window becomes hidden while the tab is
        // over it, the tab is hidden as well.
        if (_tabOverPanelWired)
            return;
        _tabOverPanelWired = true;
        IsVisibleChanged += (_, e) =>
        {
            if (!(bool)e.NewValue && _tabOverPanel)
            {
                HidePullTab();
                Log.Write("[pulltab] the panel hid → the tab over it hid too");
            }
        };
    }

    // Room at the Chain Builder's left edge so the tab's face never covers it
    private void ReserveTabRoom(double mon)
    {
        try
        {
            double room = 0d;
            // Nothing is reserved until the frame has a width and is attached to a presentation
            // source.
            if (SecondFrame.ActualWidth <= 0d || PresentationSource.FromVisual(SecondFrame) == null)
                return;
            double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
            double frameLeft = SecondFrame.TranslatePoint(new Point(0d, 0d), RootGrid).X;
            // room is the tab's width in DIPs plus 4, minus the frame's left edge plus 3, rounded
            // up and floored at 0. If the tab came to 60 DIP with frameLeft 20, room = ceil(64 −
            // 23) = 41.
            room = Math.Max(0d, Math.Ceiling(PullTab.WindowW * mon / dpi + 4d - (frameLeft + 3d)));
            // Changes under half a DIP are ignored, so PlaceCaptureColumn re-runs only on a real
            // change.
            if (Math.Abs(room - _tabRoom) < 0.5)
                return;
            Log.Write($"[pulltab] the Chain Builder makes room for the tab: {_tabRoom:0} → {room:0} DIP");
            _tabRoom = room;
            PlaceCaptureColumn(_lastFullList);
        }
        catch (Exception ex)
        {
            Log.Write("tab room: " + ex.Message);
        }
    }

    private void ReserveTabRoomFor(DrawingRectangle wa)
    {
        ReserveTabRoom(Interop.MonitorScaleAt(wa.X + wa.Width / 2, wa.Y + wa.Height / 2));
    }

    /// <summary>
    /// Returns a top in screen pixels that centres the tab on the Chain Builder frame. It returns
    /// null when the second chain is hidden, the frame is under 60 DIP tall or not attached, and
    /// callers then use their own fallback.
    /// </summary>
    private int? TabOverPanelTopPx(DrawingRectangle wa, double mon)
    {
        if (SecondChainWrap.Visibility != Visibility.Visible || SecondFrame.ActualHeight < 60d
            || PresentationSource.FromVisual(SecondFrame) == null)
            return null;
        double frameMid = SecondFrame.PointToScreen(new Point(0d, SecondFrame.ActualHeight / 2d)).Y;
        double above = 192d + PullTab.CaptureH / 2d;
        double below = 192d + PullTab.CaptureH + LaneArrowGap;
        // above and below are DIP offsets scaled by the monitor. The clamp keeps the capture area
        // plus LaneArrowGap inside the work area, and Math.Max keeps the range valid when the work
        // area is too short.
        double top = frameMid - above * mon;
        double maxTop = wa.Y + wa.Height - below * mon;
        return (int)Math.Round(Math.Clamp(top, (double)wa.Y, Math.Max((double)wa.Y, maxTop)));
    }

    private bool HandOnTab()
    {
        try
        {
            PullTab tab = _pullTab;
            if (tab == null || !tab.IsVisible)
                return false;
            DrawingRectangle r = Interop.GetWindowRectPx(new System.Windows.Interop.WindowInteropHelper(tab).Handle);
            var (x, y) = Interop.CursorPos();
            // This is a hit test in physical pixels against the tab window's rectangle, with the
            // right and bottom edges excluded.
            return x >= r.Left && x < r.Right && y >= r.Top && y < r.Bottom;
        }
        catch
        {
            return false;
        }
    }

    private DispatcherTimer NewOverPanelWatch()
    {
        // The timer runs at Background priority, so its checks wait behind input and rendering
        // work.
        var watch = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(700) };
        watch.Tick += (_, _) =>
        {
            try
            {
                // While pulling or suppressed, a tick does nothing at all; it neither tucks nor
                // shows the tab.
                if (_pulling || _tabSuppressed)
                    return;
                // These are the show guards apart from the minimized check. If any of them fails,
                // the tab is tucked and, through TuckTabOverPanel, the watch stops itself.
                if (!_slidOut || !IsVisible || _panelCovered || _landedGen != _slideGen || Interop.WindowIsAway(_edgeHwnd))
                {
                    TuckTabOverPanel("the panel is not out");
                    return;
                }
                if (!_tabOverPanel || _pullTab == null)
                {
                    if (!PanelBuried())
                        ShowTabOverPanel("the panel is clear again");
                    return;
                }
                // The work area saved at show time comes first, so the tab stays on the monitor it
                // was placed on.
                DrawingRectangle wa = _tabWa ?? _lastPanelWa ?? SummonWorkAreaPx();
                ReserveTabRoom(_tabScale);
                int? top = TabOverPanelTopPx(wa, _tabScale);
                // The tab only moves when it has drifted more than 2 px and the cursor is not on
                // it, so it never slides out from under the hand.
                if (top is int px && Math.Abs(px - _pullTab.HomeTopPx) > 2 && !HandOnTab())
                {
                    _pullTab.MoveHomeTop(px);
                    Log.Write($"[pulltab] the Chain Builder moved → the tab over the panel follows (top {px}px)");
                }
            }
            catch (Exception ex)
            {
                Log.Write("tab over panel watch: " + ex.Message);
            }
        };
        return watch;
    }

    private static bool FindAncestorTextBox(DependencyObject d)
    {
        // Visual parents are followed for Visuals and logical parents otherwise, so a source that
        // is not a Visual still reaches an enclosing TextBox.
        for (DependencyObject node = d; node != null;
             node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
        {
            if (node is TextBox)
                return true;
        }
        return false;
    }

    // #355 dragging a chain's TITLE to a stage
    private void ChainTitle_DragStart(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // This mouse-move handler starts a drag only once ChainTitle_DragArm has recorded a press
        // point and the pointer has moved at least 6 DIP along either axis.
        if (e.LeftButton != MouseButtonState.Pressed || _titleDragging)
            return;
        if (sender is not FrameworkElement title || title.DataContext is not ChainVM chain)
            return;
        // Chains without a positive id, or marked TitleInert, can't be dragged.
        if (chain.ChainId <= 0L || chain.TitleInert)
            return;
        // While a name is being edited, movement that starts inside its TextBox is left to text
        // selection.
        if (chain.NameEditing && e.OriginalSource is DependencyObject source && FindAncestorTextBox(source))
            return;
        Point at = e.GetPosition(this);
        if (Math.Abs(at.X - _titleDragFrom.X) < 6d && Math.Abs(at.Y - _titleDragFrom.Y) < 6d)
            return;
        // Draft chains are refused with a hint instead of starting a drag.
        if (IsDraftChain(chain.ChainId))
        {
            Status.Text = "✎ The 2nd has unsaved changes — Save as… first, then drag it anywhere.";
            return;
        }

        // DoDragDrop blocks until the drop ends, and _titleDragging stops a second drag from
        // starting during it.
        _titleDragging = true;
        try
        {
            // The chain id travels under "chainId", and a flag records which stage the drag came
            // from.
            var data = new System.Windows.DataObject("chainId", chain.ChainId);
            if (chain.IsStage)
            {
                ShowUpperInstructions("Drop it on the ACTIVE chain above — ", "it loads up there too — the stage stays put.", false);
                data.SetData("fromStageTitle", true);
            }
            else
            {
                // The hint depends on whether the 2nd holds a saved, non-playlist, non-music
                // chain, which the title can join as a tile.
                if (_secondPlaylistId <= 0L && _secondChainId > 0L && !IsUnsavedMusicChain(_secondChainId))
                    ShowUpperInstructions("Drop it on the 2nd below — ", "it joins that chain as one » tile; the 1st keeps it.", false);
                else
                    ShowUpperInstructions("Drop it on the second stage below — ", "the chain moves down there.", false);
                data.SetData("fromActiveTitle", true);
            }
            System.Windows.DragDrop.DoDragDrop(title, data, System.Windows.DragDropEffects.Copy);
        }
        catch (Exception ex)
        {
            Log.Write("title drag: " + ex.Message);
        }
        finally
        {
            _titleDragging = false;
            _titleClickSuppressed = true;   // …so the click that DoDragDrop leaves can't load the chain
        }
    }

    private void ChainTitle_DragArm(object sender, MouseButtonEventArgs e)
    {
        // The press records the start point and re-enables the title click that the last drag
        // suppressed.
        _titleDragFrom = e.GetPosition(this);
        _titleDragging = false;
        _titleClickSuppressed = false;
    }

    private void ClearActiveChain(long movedChainId)
    {
        _related = null;
        _transientSearch = null;
        _primaryOpen = false;
        _foundChains = new();
        _foundHitIds = new HashSet<long>();
        _hoverChainId = null;
        HideChainPointer();
        // _suppressRecall is raised only while RecallBox is cleared, then lowered before Reload.
        _suppressRecall = true;
        RecallBox.Clear();
        _suppressRecall = false;
        Reload(false);
        Log.Write($"[stage] chain {movedChainId} dragged DOWN from ACTIVE → stage; the primary was veiled");
    }

    private List<string> LoadSearchHistory()
    {
        try
        {
            // The setting holds newest-first lines. A missing setting gives an empty list, and
            // blank lines are dropped.
            return (_store.GetSetting("searchHistory") ?? "")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    private void RecordSearchHistory(string query)
    {
        try
        {
            string q = (query ?? "").Trim();
            // Queries shorter than 3 characters, or starting with "dev:" in any case, are not
            // recorded.
            if (q.Length < 3 || q.StartsWith("dev:", StringComparison.OrdinalIgnoreCase))
                return;
            List<string> history = LoadSearchHistory();
            // a refinement of the newest search replaces it
            if (history.Count > 0)
            {
                string newest = history[0];
                // With newest "beet" and q "beethoven", or the reverse, the newest entry is
                // dropped and q takes its place at the top.
                if (newest.StartsWith(q, StringComparison.OrdinalIgnoreCase) || q.StartsWith(newest, StringComparison.OrdinalIgnoreCase))
                    history.RemoveAt(0);
            }
            // A case-insensitive duplicate anywhere in the list is removed, so q appears once,
            // first.
            history.RemoveAll(s => s.Equals(q, StringComparison.OrdinalIgnoreCase));
            history.Insert(0, q);
            // Only the 30 newest entries are kept.
            if (history.Count > 30)
                history.RemoveRange(30, history.Count - 30);
            _store.SetSetting("searchHistory", string.Join("\n", history));
        }
        catch (Exception ex)
        {
            Log.Write("search history: " + ex.Message);
        }
    }

    private void TitleHistory_Press(object sender, MouseButtonEventArgs e)
    {
        // Marking the press handled keeps it from reaching the title beneath the history button.
        e.Handled = true;
    }

    private void TitleHistory_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement anchor)
            return;
        // A stage title opens the chain history; any other title opens the search history.
        if (anchor.DataContext is ChainVM { IsStage: true })
        {
            ShowStageHistory(anchor);
            return;
        }
        ShowSearchHistory(anchor);
    }

    private void ShowSearchHistory(FrameworkElement anchor)
    {
        List<TitleRow> rows = RailChainRows(false);
        rows.Add(new TitleRow("S E A R C H   H I S T O R Y", "", null, null, true, false, false));
        List<string> history = LoadSearchHistory();
        if (history.Count == 0)
            rows.Add(new TitleRow("no searches yet — type one above", "", null, null, false, true, false));
        // Choosing an entry puts the query back into RecallBox with the caret at its end, and
        // focuses the box.
        rows.AddRange(history.Select(q => new TitleRow(q, "", () =>
        {
            RecallBox.Text = q;
            RecallBox.CaretIndex = q.Length;
            RecallBox.Focus();
        }, null, false, false, false)));
        ShowTitleMenu(anchor, "Y O U R   C H A I N S", "#2D6CDF", rows);
    }

    private List<TitleRow> RailChainRows(bool toStage)
    {
        var rows = new List<TitleRow>();
        string count = ChainAccordionCount.Text;
        // A count of "0" or an empty count is not shown.
        string shownCount = !string.IsNullOrEmpty(count) && count != "0" ? count : "";
        rows.Add(new TitleRow("⛓  All your chains", shownCount, () => OpenChainPick(toStage), null, false, false, true));
        int musicCount = MusicLists(0L).Count;
        rows.Add(new TitleRow("🎵  Your music chains", musicCount > 0 ? musicCount.ToString() : "", () => ShowAllMusicLists(toStage), null, false, false, true));

        rows.Add(new TitleRow("★   F A V O U R I T E S", "", null, null, true, false, false));
        // A copy of _favs is iterated; favourites whose chain no longer exists in the store are
        // skipped.
        foreach (long id in _favs.ToList())
        {
            Chain chain = _store.GetChain(id);
            if (chain == null)
                continue;
            string name = ChainDisplayName(chain.Title);
            rows.Add(new TitleRow(name, "", () => LoadIntoRail(id, chain.Title, toStage), () => Unfavourite(id, name), false, false, false));
        }

        long cur = RailChainId(toStage);
        // Adding is offered only for the chain currently in the rail, and only when it is saved or
        // music, not a draft and not already a favourite.
        bool offer = cur > 0L && !_favs.Contains(cur) && !IsDraftChain(cur)
                     && _store.GetChain(cur)?.Kind is ChainKind.Saved or ChainKind.Music;
        if (offer)
        {
            string name = ChainDisplayName(_store.GetChain(cur).Title);
            rows.Add(new TitleRow("☆  Add “" + name + "”", "to favourites", () => AddFavourite(cur, name), null, false, false, false));
        }
        else if (_favs.Count == 0)
        {
            rows.Add(new TitleRow("none yet — load a chain, then ☆ it here", "", null, null, false, true, false));
        }
        return rows;
    }

    private long RailChainId(bool toStage)
    {
        // The stage counts as holding a chain only while its empty panel is not visible.
        if (toStage)
            return StageEmptyPanel.Visibility != Visibility.Visible ? _secondChainId : 0L;
        // The first rail gives 0 when veiled, empty or showing a search.
        if (PrimaryVeiled)
            return 0L;
        ChainVM first = _chains.FirstOrDefault();
        if (first == null || first.IsSearch)
            return 0L;
        return first.ChainId;
    }

    private void LoadIntoRail(long id, string title, bool toStage)
    {
        Log.Write($"[fav] load chain {id} → {(toStage ? "2nd" : "1st")}");
        if (toStage)
            OpenSecondChain(id, 0L, false);
        else
            ShowTopicChain(id, title);
        // The player then follows whichever rail the chain was loaded into.
        PlayerFollowsListChain(id);
    }

    private void AddFavourite(long id, string name)
    {
        // A duplicate add is ignored, as is removing an id that isn't a favourite. Otherwise both
        // methods persist the list, rebuild the shelf and warm the gallery.
        if (_favs.Contains(id))
            return;
        _favs.Add(id);
        SaveFavourites();
        BuildFavShelf();
        ScheduleGalleryWarm();
        Log.Write($"[fav] + chain {id} \"{name}\"");
        Status.Text = "★ “" + name + "” is a favourite — it's in both rails' ▾ menus now.";
    }

    private void Unfavourite(long id, string name)
    {
        if (!_favs.Remove(id))
            return;
        SaveFavourites();
        BuildFavShelf();
        ScheduleGalleryWarm();
        Log.Write($"[fav] − chain {id} \"{name}\"");
        Status.Text = "“" + name + "” is no longer a favourite — load it and ☆ it again any time.";
    }

    // Chains the stage showed (newest first), then the ones opened lately
    private List<(long Id, string Title, string Why)> StageHistoryRows(int max = 15)
    {
        var rows = new List<(long Id, string Title, string Why)>();
        var seen = new HashSet<long>();
        // The trail is read from its end, so the newest entry comes first and playlist entries are
        // skipped. The shared seen set is handed to each add along with the recent picks.
        for (int i = _stageTrail.Count - 1; i >= 0; i--)
        {
            if (!_stageTrail[i].IsPlaylist)
                AddStageHistoryRow(_stageTrail[i].ChainId, "on this stage", rows, seen);
        }
        foreach (long id in RecentPickIds())
            AddStageHistoryRow(id, "opened lately", rows, seen);
        // The list is cut to max only when it is longer; the menu asks for 15.
        return rows.Count <= max ? rows : rows.Take(max).ToList();
    }

    private void ShowStageHistory(FrameworkElement anchor)
    {
        List<TitleRow> rows = RailChainRows(true);
        rows.Add(new TitleRow("C H A I N   H I S T O R Y", "", null, null, true, false, false));
        var history = StageHistoryRows(15);
        if (history.Count == 0)
            rows.Add(new TitleRow("no chains on the stage yet", "", null, null, false, true, false));
        rows.AddRange(history.Select(r => new TitleRow(ChainDisplayName(r.Title), r.Why, () => OpenSecondChain(r.Id, 0L, false), null, false, false, false)));
        ShowTitleMenu(anchor, "Y O U R   C H A I N S", "#E1662B", rows);
    }
}
