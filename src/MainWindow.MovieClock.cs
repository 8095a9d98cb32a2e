/*
 * Poses the intro film for a given time in seconds: each call to Frame sets opacity, transforms,
 * camera views, caption, cursor and ripple from t alone, apart from two one-shot events (folder
 * ticks and the Apply recolour) that are remembered between calls. FilmFolderSpot turns a folder
 * name into a screen point for cursor keys by asking the rig for that folder's checkbox and
 * mapping it through the picker camera. UsageReport appends a plain-text breakdown of
 * captured-block rows to a shared StringBuilder, grouping them by maker, process, window line,
 * folder, file type and holding chains.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Recall
{
    public partial class MainWindow
    {
        /// <summary>The intro film's stage: one call per frame poses every scene at time t.</summary>
        private sealed partial class FilmRig
        {
            internal void Frame(double t)
            {
                // Scene time spans overlap by 0.4 s (B ends at 19.6 while C starts at 19.2, C ends
                // at 29.2 while D starts at 28.8), so two scenes share the stage at each handover;
                // A's fade-out and E's fade-in bracket the whole run.
                sceneA.Opacity = 1 - Sm(Sg(t, 3.6, 4));
                sceneB.Opacity = Window(t, 3.6, 19.6, 0.4);
                sceneC.Opacity = Window(t, 19.2, 29.2, 0.4);
                sceneD.Opacity = Window(t, 28.8, 44.2, 0.4);
                sceneE.Opacity = Sm(Sg(t, 43.8, 44.4));

                // Scene A: logo and title.
                double logoIn = Sm(Sg(t, RemZoomStep, 0.9));
                // The logo's RenderTransform must already be a ScaleTransform (and the title's a
                // TranslateTransform), or these casts throw on the first frame.
                var logoScale = (ScaleTransform)logoA.RenderTransform;
                logoScale.ScaleX = logoScale.ScaleY = Lp(0.82, 1, logoIn);
                logoA.Opacity = logoIn;
                titleA.Opacity = Sm(Sg(t, ScoutStrong, 1.4));
                ((TranslateTransform)titleA.RenderTransform).Y = Lp(24, 0, Sm(Sg(t, ScoutStrong, 1.4)));
                subA.Opacity = Sm(Sg(t, 1.2, 2));

                // Scene B: the folder picker.
                double tb = t - 3.6;
                // Scene B beats are timed on its own clock tb, which starts at 0 when t reaches
                // 3.6.
                pickerUi.Opacity = Sm(Sg(tb, 0.2, 0.9));
                pickerFx.Y = Lp(40, 0, Sm(Sg(tb, 0.2, 0.9)));
                crumb.Opacity = Sm(Sg(tb, 0.5, 1.1));
                var home = new Point(960, 560);
                var near = new Point(880, 470);
                double zoomIn = Sm(Sg(tb, 2, 3.2));
                double zoomOut = Sm(Sg(tb, 11.6, 12.9));
                // Nested Lp calls chain two moves: first toward the near point at 1.2 zoom, then
                // back out to home shifted 40 px lower at zoom 1, so one expression covers both
                // the zoom-in and the later zoom-out.
                camB.Look(new Point(Lp(Lp(home.X, near.X, zoomIn), home.X, zoomOut),
                                    Lp(Lp(home.Y, near.Y, zoomIn), home.Y + 40, zoomOut)),
                          Lp(Lp(1, 1.2, zoomIn), 1, zoomOut));
                // Ticks must be sorted by time: tickDone advances past every tick whose time has
                // passed, so each toggle (and optional expansion) runs once even if several fall
                // inside one frame.
                while (tickDone < ticks.Length && t >= ticks[tickDone].Item1)
                {
                    picker.FilmToggle(ticks[tickDone].Item2);
                    if (ticks[tickDone].Item3 && picker.FilmItem(ticks[tickDone].Item2) is TreeViewItem item)
                        item.IsExpanded = true;
                    tickDone++;
                }
                // The applied flag makes the Apply button recolour only once, at tb 13.7 (t 17.3),
                // and only after the picker exposes the button as a Border.
                if (!applied && tb >= 13.7 && picker.FilmApply is Border apply)
                {
                    apply.Background = Ui.Brush("#1F5AC4");
                    applied = true;
                }
                double fill = Sg(tb, HandoffMargin, 15.4);
                toast.Opacity = Window(tb, 13.9, 16.2, ScoutFloor);
                // Bar width and file count grow together from the same fill value, up to 708 px
                // and 12,480 files.
                barFill.Width = 708 * Sm(fill);
                toastText.Text = $"✔  Reading your folders — {(int)(12480 * Sm(fill)):N0} files so far";

                // Scene C: the kinds of things it keeps.
                double tc = t - 19.2;
                camC.Look(new Point(960, Lp(560, 540, Sg(tc, 0, LaneArrowGap))), Lp(1, 1.06, Sm(Sg(tc, 0, LaneArrowGap))));
                kindsHead.Opacity = Sm(Sg(tc, ScoutFloor, 0.9));
                FilmStagger(laneC1, tc, 0.7, 0.2);
                FilmStagger(laneC2, tc, 1.7, 0.2);

                // Scene D: a search being typed.
                double td = t - 28.8;
                capsule.Opacity = Sm(Sg(td, 0.2, 0.8));
                // One letter appears every 0.16 s after td 2.1, capped at the word's length; at td
                // 2.5, (0.4 / 0.16) = 2.5 truncates to 2, showing "la", and by td 3.22 all seven
                // letters show.
                int shown = (int)Math.Clamp((td - 2.1) / 0.16, 0, "lasagna".Length);
                // The caret is drawn when floor(td × 2.2) is even, so it switches on or off about
                // every 0.45 s; an odd value swaps it for a space so the text width stays put.
                bool caret = td > 1.9 && (int)(td * 2.2) % 2 == 0;
                typed.Text = "lasagna".Substring(0, shown) + (caret ? "|" : " ");
                placeholder.Visibility = shown == 0 && td < 1.9 ? Visibility.Visible : Visibility.Hidden;
                capsule.BorderBrush = td > 1.9 ? Ui.Brush("#2D6CDF") : Ui.Brush("#D6DAE2");
                FilmStagger(laneD, td, 3.6, ScoutFloor);
                double toCard = Sm(Sg(td, 6, 7.6));
                double back = Sm(Sg(td, 11.8, 13.4));
                Point card = laneD.ItemContainerGenerator.ContainerFromIndex(0) is FrameworkElement first
                    ? FilmMid(first, worldD)
                    : new Point(700, 560);
                var centre = new Point(960, 520);
                camD.Look(new Point(Lp(Lp(centre.X, card.X + 300, toCard), centre.X, back),
                                    Lp(Lp(centre.Y, card.Y - 60, toCard), centre.Y, back)),
                          Lp(Lp(1, 1.18, toCard), 1, back));

                // The caption with the strongest fade wins.
                string line = null;
                double best = 0;
                // Picks the caption with the highest fade; a strict comparison means a tie keeps
                // the earlier caption, and if none is above zero the caption is hidden but its old
                // text is left in place.
                foreach (var cap in captions)
                {
                    double o = Window(t, cap.Item1, cap.Item2, 0.35);
                    if (o > best)
                    {
                        best = o;
                        line = cap.Item3;
                    }
                }
                caption.Opacity = best;
                if (line != null && capText.Text != line) capText.Text = line;

                // The cursor is part of the film, not the app: visible on both picker and search
                // scenes, pressing at choreographed beats.
                bool inFilm = (t > 4.8 && t < 19.3) || (t > 29.4 && t < 43.9);
                // The cursor shows only inside the two scripted spans and never brighter than the
                // combined opacity of scenes B and D, capped at 1.
                cursor.Opacity = inFilm ? Math.Min(sceneB.Opacity + sceneD.Opacity, 1) : 0;
                CursorKey prev = null, next = null;
                // Keys must be in time order: the loop keeps the last key at or before t and stops
                // at the first one after it.
                foreach (CursorKey k in keys)
                    if (k.T <= t) prev = k; else { next = k; break; }
                // Before the first key there is nothing to show, so the method returns early and
                // leaves the ripple as it was.
                if (prev == null) { cursor.Opacity = 0; return; }
                Point from = prev.At();
                // Eased travel only between two keys less than 3 s apart; otherwise the cursor
                // waits where the last key left it.
                Point pos = next != null && next.T - prev.T < 3
                    ? from + (next.At() - from) * Sm(Sg(t, prev.T, next.T))
                    : from;
                Canvas.SetLeft(cursor, pos.X - 4);
                Canvas.SetTop(cursor, pos.Y - 4);
                // The pressed image shows for 0.18 s after a press key; the ripple then spends 0.5
                // s growing from the press point and fading, scaled by the cursor's own opacity.
                bool pressing = prev.Press && (t - prev.T) < 0.18;
                cursor.Source = pressing ? cursorDown : cursorUp;
                double r = prev.Press ? Sg(t, prev.T, prev.T + 0.5) : 1;
                ripple.Opacity = prev.Press ? (1 - r) * 0.9 * cursor.Opacity : 0;
                ripple.Width = ripple.Height = LaneArrowGap + 70 * Sm(r);
                // Centre, not top-left: the ellipse grows from its own middle.
                Canvas.SetLeft(ripple, from.X - ripple.Width / 2);
                Canvas.SetTop(ripple, from.Y - ripple.Height / 2);
            }

            /// <summary>
            /// Handler for a process's asynchronous error output; Data is null when the stream
            /// closes, and the lock is needed because these events arrive off the UI thread.
            /// </summary>
            internal void OnErrorData(object sender, DataReceivedEventArgs e)
            {
                if (e.Data == null) return;
                lock (errTail)
                {
                    errTail.AppendLine(e.Data);
                    // Once the text passes LibMaxRows characters, TabStripDwellMs characters are
                    // cut from the front, so the buffer keeps the most recent output.
                    if (errTail.Length > LibMaxRows) errTail.Remove(0, TabStripDwellMs);
                }
            }
        }

        /// <summary>Where a folder's checkbox sits on screen, for the film cursor to aim at.</summary>
        private sealed class FilmFolderSpot
        {
            public string dir;
            public FilmRig rig;

            internal Point At()
            {
                // Without a checkbox for the folder, the cursor falls back to the fixed point
                // (960, 540); otherwise the box's middle in the picker world is mapped to the
                // screen through camB.
                CheckBox box = rig.FolderBox(dir);
                if (box == null) return new Point(960, 540);
                return rig.camB.ToScreen(FilmMid(box, rig.worldB));
            }
        }

        /// <summary>Text breakdown of a set of captured blocks: who made them, where, and which chains hold them.</summary>
        private sealed class UsageReport
        {
            public StringBuilder sb;
            public MainWindow owner;
            public DateTime since;

            /// <summary>
            /// Counts identical keys, sorts by count (largest first) and prints the top entries
            /// with each count right-aligned in six characters.
            /// </summary>
            internal void Tally(string label, IEnumerable<string> keys, int top = 15)
            {
                sb.AppendLine($"  by {label}:");
                foreach (IGrouping<string, string> g in keys.GroupBy(k => k).OrderByDescending(g => g.Count()).Take(top))
                    sb.AppendLine($"    {g.Count(),6}  {g.Key}");
            }

            /// <summary>
            /// Row fields are used as: Item1 block id, Item3 maker app, Item4 process, Item5 window
            /// line, Item6 file path, Item7 time; an empty list prints only the header.
            /// </summary>
            internal void Section(string head, List<(long, string, string, string, string, string, DateTime)> rows, int chainProbe = 400)
            {
                sb.AppendLine().AppendLine($"== {head}: {rows.Count:n0} block(s)");
                if (rows.Count == 0) return;
                sb.AppendLine($"  made between {rows.Min(r => r.Item7).ToLocalTime():yyyy-MM-dd HH:mm} and {rows.Max(r => r.Item7).ToLocalTime():yyyy-MM-dd HH:mm}");
                Tally("app (the maker)", rows.Select(r => r.Item3), 15);
                Tally("proc", rows.Select(r => r.Item4.Length > 0 ? r.Item4 : "(none)"), 8);
                // Window lines longer than 80 characters are cut to 80 plus an ellipsis so
                // near-identical long titles group together.
                Tally("window line", rows.Select(r => r.Item5.Length > 80 ? r.Item5.Substring(0, 80) + "…" : r.Item5), NudgeWindowMin);
                Tally("folder", rows.Select(r => JunkFolder(r.Item6)), LibMaxSuggestions);
                Tally("file type", rows.Select(r =>
                {
                    if (string.IsNullOrEmpty(r.Item6)) return "(none)";
                    string ext = System.IO.Path.GetExtension(r.Item6);
                    return string.IsNullOrEmpty(ext) ? "(no ext)" : ext.ToLowerInvariant();
                }), NudgeWindowMin);
                var chains = new List<string>();
                // Only the first chainProbe rows are looked up in the store; a block in several
                // chains counts once per chain, so chain totals can exceed the block count.
                foreach (var row in rows.Take(chainProbe))
                {
                    List<(long, string, int)> spots = owner._store.ChainSpotsOf(row.Item1);
                    if (spots.Count == 0) chains.Add("(in no chain)");
                    foreach (var spot in spots) chains.Add(spot.Item2);
                }
                Tally($"chain (first {Math.Min(chainProbe, rows.Count)} blocks)", chains, LibMaxSuggestions);
                sb.AppendLine("  newest examples:");
                // The first rows are printed as the newest examples, so callers are expected to
                // pass rows newest first.
                foreach (var row in rows.Take(NudgeWindowMin))
                    sb.AppendLine($"    #{row.Item1}  {row.Item7.ToLocalTime():yyyy-MM-dd HH:mm}  [{row.Item3}]  {row.Item2}  ←  {row.Item6}");
            }

            /// <summary>
            /// Inclusive: a row made exactly at since counts as since.
            /// </summary>
            internal bool IsSince((long, string, string, string, string, string, DateTime) row) => row.Item7 >= since;
        }
    }
}
