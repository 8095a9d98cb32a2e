using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Velopack;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using Path = System.Windows.Shapes.Path;

namespace Recall
{
    public partial class MainWindow : Window
    {
        // The short film: search for the fish photo, look at it full size, then open it.
        private async Task<string> MakeFindPhotoFilm()
        {
            var tiles = await FilmDemoTiles();
            var fish = tiles["fishing-trip"]
                .Where(v => v.Source.AppName == "Image").Take(6).ToList();
            var pick = FilmPickFish(fish);

            var kit = new FilmKit();
            // A scene's opacity: fades in over fade seconds from a, out over the fade before b.
            static double Window(double t, double a, double b, double fade) => Sm(Sg(t, a, a + fade)) * (1 - Sm(Sg(t, b - fade, b)));

            // Scene 1: the title card.
            var (titleScene, titleFrame) = FilmTitle("Find that trophy fish photo",
                "Search · rest on it to see it full size · click to open");
            kit.Add(titleScene);

            // Scene 2. Search "fish", rest the cursor on the tile, look at it full size.
            var search = FilmSearchWorld("fish", fish, laneScale: 1.9);
            var searchScene = kit.Add(FilmScene(search.World));

            // Scene 3. The real photo opens.
            var opened = kit.Add(FilmOpened(fish[pick].Source.Target, fish[pick].Source.Title ?? ""));

            var end = kit.Add(FilmEnd(kit));

            var glance = new FilmGlance(fish[pick].Source.Target, fish[pick].Source.Title ?? "", kit.Over);

            // Laid out before the render, so the tile positions the cursor rides are final.
            await FilmSettle(kit, new ItemsControl[] { search.Lane }, fish);

            // The tile position is read again on every frame, because the camera moves during the
            // scene.
            Func<Point> tile = FilmTileAt(search.Lane, pick, search.Cam, search.World);

            kit.Caps.Add((3.6, 6.6, "Type what you remember: fish"));
            kit.Caps.Add((6.8, 10.6, "Rest on a picture — it shows itself full size. No app opens."));
            kit.Caps.Add((10.8, 15.4, "Scroll to zoom right into the detail."));
            kit.Caps.Add((17.0, 23.3, "Click, and the real photo opens."));

            // The cursor goes to the search box first, then rests on the picked tile.
            kit.Keys.Add(new(3.4, () => new Point(1560, 900), false));
            kit.Keys.Add(new(3.95, () => search.Cam.ToScreen(FilmMid(search.Capsule, search.World))
                                       + new Vector(-140, 0), false));
            kit.Keys.Add(new(4.1, () => search.Cam.ToScreen(FilmMid(search.Capsule, search.World))
                                       + new Vector(-140, 0), true));
            kit.Keys.Add(new(6.6, tile, false));
            kit.Keys.Add(new(16.0, tile, false));
            kit.Keys.Add(new(16.25, tile, true));
            // The cursor fades with the search scene, so it never shows over the title card or the
            // opened photo.
            kit.CursorAlpha = t => t > 3.3 && t < 16.8 ? searchScene.Opacity : 0;

            return await FilmRender(kit, "find-that-photo.mp4", 28, 12, t =>
            {
                titleScene.Opacity = 1 - Sm(Sg(t, 2.6, 3.0));
                titleFrame(t);

                searchScene.Opacity = Window(t, 2.6, 17.0, 0.4);
                opened.Opacity = Window(t, 16.6, 23.6, 0.4);
                end.Opacity = Sm(Sg(t, 23.2, 23.8));

                // Everything below is only seen inside the world, so it runs on its own clock.
                double s = t - 3;
                search.Frame(s, 1.3, 2.3);
                search.Cam.Look(new Point(960, 520), 1);

                // The glance pops on the tile, then zooms into the detail.
                double shown = Sm(Sg(s, 4.2, 5.0));
                double zoom = Lp(1, 1.9, Sm(Sg(s, 8, 11)));
                // The glance's second fade is gated by film time 7.2–16.9 with the ScoutFloor
                // edge. Its appearance still follows the search clock.
                glance.Place(tile(), shown, shown * Window(t, 7.2, 16.9, ScoutFloor), zoom);
            });
        }

        // The 60-second overview film: title, one chain, the glance, three chains, search,
        // privacy, end card.
        private async Task<string> MakeSixtySecondsFilm()
        {
            var tiles = await FilmDemoTiles();
            // A demo chain's title by its folder.
            static string cyo(string folder) => DemoChains.First(c => c.Folder == folder).Title;
            var cabin = tiles["cabin-build"];
            var fish = tiles["fishing-trip"];
            var lasagna = tiles["lasagna-night"];

            var kit = new FilmKit();
            // A scene's opacity: fades in over fade seconds from a, out over the fade before b.
            static double Window(double t, double a, double b, double fade) => Sm(Sg(t, a, a + fade)) * (1 - Sm(Sg(t, b - fade, b)));

            var (aScene, aFrame) = FilmTitle("Your computer's photographic memory",
                "Everything you see, kept as chains you can search, hover and play.");
            kit.Add(aScene);

            var (bWorld, bCam, bRows) = FilmChainWorld(
                new List<(string, string, IList<BlockVM>)> { (cyo("cabin-build"), "#C9792B", (IList<BlockVM>)cabin) },
                laneScale: 1.45, top: 220, rowGap: 0);
            var bScene = kit.Add(FilmScene(bWorld));

            // The same cabin chain, shown as demo tiles.
            var cFrames = cabin.Select(v => FilmDemoTile(v.Source.Target, v.Source.ScreenshotPath,
                v.HomeChainTitle ?? "", v.ChainAccent ?? Brushes.Gray, v.HomeChainId)).ToList();
            var (cWorld, cCam, cRows) = FilmChainWorld(
                new List<(string, string, IList<BlockVM>)> { (cyo("cabin-build"), "#C9792B", (IList<BlockVM>)cFrames) },
                laneScale: 1.45, top: 220, rowGap: 0);
            var cScene = kit.Add(FilmScene(cWorld));

            // The glance opens on the picture just before the chain's last image.
            int glancePick = Math.Max(0, cFrames.FindLastIndex(v => v.Source.AppName == "Image") - 1);
            var glanceBlock = cFrames[glancePick].Source;

            // Three lanes, eight blocks each.
            var dChains = new List<(string, string, IList<BlockVM>)>
            {
                (cyo("cabin-build"), "#C9792B",
                 (IList<BlockVM>)cabin.Select(v => FilmDemoTile(v.Source.Target, v.Source.ScreenshotPath,
                     v.HomeChainTitle ?? "", v.ChainAccent ?? Brushes.Gray, v.HomeChainId)).Take(8).ToList()),
                (cyo("fishing-trip"), "#2D7FB8",
                 (IList<BlockVM>)fish.Select(v => FilmDemoTile(v.Source.Target, v.Source.ScreenshotPath,
                     v.HomeChainTitle ?? "", v.ChainAccent ?? Brushes.Gray, v.HomeChainId)).Take(8).ToList()),
                (cyo("lasagna-night"), "#C2453B",
                 (IList<BlockVM>)lasagna.Select(v => FilmDemoTile(v.Source.Target, v.Source.ScreenshotPath,
                     v.HomeChainTitle ?? "", v.ChainAccent ?? Brushes.Gray, v.HomeChainId)).Take(8).ToList())
            };
            var (dWorld, dCam, dRows) = FilmChainWorld(dChains, laneScale: 0.95, top: 110, rowGap: 300);
            var dScene = kit.Add(FilmScene(dWorld));

            // The receipt tiles go after the others, so Take(7) keeps the recipe and photos first
            // and drops receipts before anything else. Title is dereferenced directly here, so
            // every lasagna block needs a non-null title.
            var eThumbs = lasagna.Where(v => !v.Source.Title.Contains("receipt", StringComparison.OrdinalIgnoreCase))
                .Concat(lasagna.Where(v => v.Source.Title.Contains("receipt", StringComparison.OrdinalIgnoreCase)))
                .Select(v => FilmDemoTile(v.Source.Target, v.Source.ScreenshotPath,
                    v.HomeChainTitle ?? "", v.ChainAccent ?? Brushes.Gray, v.HomeChainId)).Take(7).ToList();
            var search = FilmSearchWorld("lasagna", eThumbs, laneScale: 1.6);
            var eScene = kit.Add(FilmScene(search.World));

            // Privacy, then the end card.
            var fScene = new Grid
            {
                Background = new LinearGradientBrush(Color.FromRgb(16, 26, 46), Color.FromRgb(29, 43, 71), 90),
            };
            var lockStack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            lockStack.Children.Add(new TextBlock
            {
                Text = "🔒  Local by default.",
                FontFamily = new FontFamily("Bahnschrift"), FontSize = 84, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
            });
            lockStack.Children.Add(new TextBlock
            {
                Text = "Your memory lives on your PC, in an encrypted vault.\nNothing leaves unless you send it.",
                FontFamily = new FontFamily("Bahnschrift"), FontSize = 40, Foreground = Ui.Brush("#9CC5FF"),
                TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 26, 0, 0),
            });
            fScene.Children.Add(lockStack);
            kit.Add(fScene);

            var end = kit.Add(FilmEnd(kit));

            var glance = new FilmGlance(glanceBlock.Target, glanceBlock.Title ?? "", kit.Over);

            // Laid out before the render, so the tile positions the cursor rides are final.
            var allTiles = cabin.Concat(cFrames).Concat(dChains.SelectMany(c => c.Item3))
                .Concat(eThumbs).ToList();
            await FilmSettle(kit, new ItemsControl[] { search.Lane }, allTiles);

            // The first lane is wider than the screen, so the camera walks it.
            var bLane = bRows[0].Item2;
            var cLane = cRows[0].Item2;
            double laneW = bLane.DesiredSize.Width;
            Func<Point> gTile = FilmTileAt(cLane, glancePick, cCam, cWorld);

            kit.Caps.Add((4.2, 9.6, "Everything you capture lands on a chain — photos, pages, PDFs."));
            kit.Caps.Add((9.8, 15.3, "No folders. No filing. One chain per project."));
            kit.Caps.Add((15.8, 21.2, "Rest your mouse on any block — it shows itself full size."));
            kit.Caps.Add((21.4, 26.7, "Scroll to zoom. Nothing opened, nothing to wait for."));
            kit.Caps.Add((27.2, 32.2, "A cabin build, a fishing trip, a family recipe — each its own chain."));
            kit.Caps.Add((32.4, 37.1, "Hover, reorder, drag a block from one chain to another."));
            kit.Caps.Add((37.6, 41.4, "Months later? Type one word."));
            kit.Caps.Add((41.6, 49.7, "The recipe, the photos, even the grocery receipt — together."));

            // One cursor the whole way: it waits somewhere neutral, then rides to the block
            // that is about to be examined.
            kit.Keys.Add(new(16.0, () => new Point(1560, 880), false));
            kit.Keys.Add(new(17.4, gTile, false));
            kit.Keys.Add(new(26.4, gTile, false));

            // In the search scene the box is hovered, clicked, then the cursor moves out of the way.
            kit.Keys.Add(new(37.5, () => new Point(1560, 900), false));
            kit.Keys.Add(new(38.05, () => search.Cam.ToScreen(FilmMid(search.Capsule, search.World))
                                          + new Vector(-140, 0), false));
            kit.Keys.Add(new(38.2, () => search.Cam.ToScreen(FilmMid(search.Capsule, search.World))
                                          + new Vector(-140, 0), true));
            kit.Keys.Add(new(40.6, () => new Point(1640, 960), false));
            // Outside the glance scene and the search scene the cursor is hidden.
            kit.CursorAlpha = t => (t > 15.8 && t < 26.7) ? cScene.Opacity
                                 : (t > 37.4 && t < 49.7) ? eScene.Opacity : 0;

            return await FilmRender(kit, "zalvemex-in-60-seconds.mp4", 60, 43.5, t =>
            {
                aScene.Opacity = 1 - Sm(Sg(t, 3.6, 4.0));
                aFrame(t);

                bScene.Opacity = Window(t, 3.6, 15.6, 0.4);
                cScene.Opacity = Window(t, 15.2, 27.0, 0.4);
                dScene.Opacity = Window(t, 26.6, 37.4, 0.4);
                eScene.Opacity = Window(t, 37.0, 50.0, 0.4);
                fScene.Opacity = Window(t, 49.6, 55.2, 0.4);
                end.Opacity = Sm(Sg(t, 54.8, 55.4));

                // One chain, and the camera pans along the lane to its last block.
                double b = t - 3.6;
                bRows[0].Item1.Opacity = Sm(Sg(b, ScoutFloor, 0.9));
                FilmStagger(bLane, b, 0.9, 0.32);
                // The lane sits 70 px in from each side of a 1920-wide frame, so the camera only
                // pans by what sticks out past the screen. Example: a 2300-wide lane gives 70 +
                // 2300 + 70 - 1920 = 520, and the view centre moves from 960 to 1480.
                double overflow = Math.Max(0, 70 + laneW + 70 - 1920);
                bCam.Look(new Point(960 + overflow * Sm(Sg(b, 2.5, 11.5)), 560), 1);

                // The whole lane is shown at once while the cursor goes to the picked block
                // and the glance opens and zooms.
                double c = t - 15.2;
                cRows[0].Item1.Opacity = 1;
                foreach (int k in Enumerable.Range(0, cLane.Items.Count))
                    if (cLane.ItemContainerGenerator.ContainerFromIndex(k) is FrameworkElement fe)
                        fe.Opacity = 1;
                // If no container exists yet for the picked index, the lane itself stands in, so
                // FilmMid still has an element to measure.
                var gItem = cLane.ItemContainerGenerator.ContainerFromIndex(glancePick) as FrameworkElement ?? cLane;
                double nx = Math.Max(0, FilmMid(gItem, cWorld).X - 960);
                // The camera follows the picked block but never past the pan limit from the
                // previous scene, so the lane's end stays where the earlier camera left it and
                // nothing jumps when the scene cross-fades.
                double cx = 960 + Math.Min(nx, overflow);
                cCam.Look(new Point(cx, 560), 1);
                double pop = Sm(Sg(c, 3.0, 3.8));
                glance.Place(gTile(), pop, pop * Window(t, 18.2, 26.8, ScoutFloor),
                             Lp(1, 1.7, Sm(Sg(c, 6.6, 9.6))));

                // Three chains arrive one after another while the camera slowly closes in.
                double d = t - 26.6;
                for (int i = 0; i < dRows.Count; i++)
                {
                    // Each lane starts 1.1 s after the one before, so the three chains arrive one
                    // by one.
                    dRows[i].Item1.Opacity = Sm(Sg(d, ScoutFloor + i * 1.1, 0.9 + i * 1.1));
                    FilmStagger(dRows[i].Item2, d, 0.8 + i * 1.1, 0.12);
                }
                dCam.Look(new Point(960, 540), Lp(1, 1.04, Sm(Sg(d, 0, 10))));

                // The search scene runs on its own clock.
                double e = t - LaneArrowSz;
                search.Frame(e, RemZoomDefault, 3);
                search.Cam.Look(new Point(960, 520), Lp(1, 1.05, Sm(Sg(e, 3, 13))));
            });
        }

        // True when the search words are found only in the folder part of the window title:
        // not in the name without that folder, and not all of them in the home chain's title.
        private static bool NamedOnlyByFolder(BlockVM vm, string[] words)
        {
            // With no words there is nothing to find in the folder, so the result is false rather
            // than vacuously true.
            if (words.Length == 0)
                return false;
            var block = vm.Source;
            string title = block.WindowTitle ?? "";
            int cut = title.LastIndexOfAny(new[] { '\\', '/' });
            // A cut at 0 means the only separator is the first character, which leaves no folder
            // text to match. A cut of -1 means there is no separator at all.
            if (cut <= 0)
                return false;
            var folders = new MatchText(title.Substring(0, cut));
            if (!words.Any(w => folders.Has(w, false)))
                return false;
            string name = NameText(block);
            int at = name.IndexOf(title, StringComparison.Ordinal);
            // The window title is cut out of the name only up to and including its last separator.
            // That removes the folder part and keeps the file name, so the check below looks at
            // the name without its folders.
            var bare = new MatchText(at >= 0 ? name.Remove(at, cut + 1) : name);
            if (words.All(w => bare.Has(w, false)))
                return false;
            string home = vm.HomeChainTitle;
            // A block with no home chain title passes. Otherwise it passes only when the home
            // chain title does not hold every word.
            return home == null || !words.All(w => new MatchText(home).Has(w, false));
        }

        // An outside AI builds its chain here when it is a connector, or Gemini with a key.
        private bool BuildsHere(OutsideAi ai) =>
            ai.Connector || ai.Key == "gemini" && GeminiClient.KeyFrom(_store) != null;

        // The how line under each outside AI: who builds the chain, or where its answer comes back.
        private string HowLine(OutsideAi ai)
        {
            if (ai.Connector)
                return "Builds its chain itself · your Claude plan";
            if (ai.Key == "gemini" && GeminiClient.KeyFrom(_store) != null)
                return "Builds its chain here · your free key";
            return "Its answer comes back with 📋 Bring reply in";
        }

        /// <summary>
        /// The short form of HowLine, with the same order of checks.
        /// </summary>
        private string HowShort(OutsideAi ai)
        {
            if (ai.Connector)
                return "Builds it itself";
            if (ai.Key == "gemini" && GeminiClient.KeyFrom(_store) != null)
                return "Builds it · your key";
            return "Reply comes back 📋";
        }

        // Connects the capture server's agent routes to this window and keeps the alert in step
        // with the ledger of outside reads.
        private void WireEngage()
        {
            try
            {
                OutsideLedger.Init(_store.DataDir);
                if (_captureServer != null)
                {
                    // The server calls these handlers off the UI thread. Dispatcher.Invoke blocks
                    // until the window has handled the call, so the reply carries the result.
                    _captureServer.Agent = (route, body, who) =>
                        Dispatcher.Invoke(() => ApiAgent(route, body, AgentLabel(who)));
                    _captureServer.Outside = (who, route, body) =>
                        OutsideLedger.Out(AgentLabel(who), DescribeAgentRead(route, body));
                    _captureServer.Consent = AiConsent;
                    _captureServer.AgentRead = (route, body) =>
                        Dispatcher.Invoke(() => ApiReadForAgent(route, body));
                    _captureServer.AgentTrim = (route, json) =>
                        Dispatcher.Invoke(() => AiTrim(route, json));
                }
                // Changed can fire on any thread, so the refresh is queued onto the UI thread with
                // BeginInvoke and never blocks the caller.
                OutsideLedger.Changed += () => Dispatcher.BeginInvoke(new Action(RefreshAlert));
                // The button is mounted at Loaded priority, after layout, once the window's visual
                // tree exists.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(MountAlertButton));
            }
            catch (Exception ex)
            {
                Log.Write("[engage] wire: " + ex.Message);
            }
        }

        // The display name for a client's self-reported name.
        private static string AgentLabel(string who)
        {
            // Matching ignores case and surrounding spaces. A null name counts as empty and gets
            // the generic label.
            switch ((who ?? "").Trim().ToLowerInvariant())
            {
                case "claude-ai":
                case "claude":
                case "claude desktop":
                case "claude-desktop":
                    return "Claude";
                case "claude-code":
                case "claude code":
                    return "Claude Code";
                case "mcp-client":
                case "an outside ai":
                case "":
                    return "An outside AI";
                default:
                    // Any other name is shown as the client reported it, trimmed.
                    return who.Trim();
            }
        }

        // One sentence for the ledger about what an outside AI read.
        private static string DescribeAgentRead(string route, string body)
        {
            string Arg(string key)
            {
                try
                {
                    // Body is parsed again for each argument it is asked for. A blank body counts
                    // as an empty object, and bad JSON gives an empty argument instead of an
                    // error.
                    using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                    return doc.RootElement.TryGetProperty(key, out var value) ? value.ToString() : "";
                }
                catch
                {
                    return "";
                }
            }

            switch (route)
            {
                case "/search":
                    // The query and chain name are cut to 40 characters by Trunc so a long
                    // argument cannot bloat the ledger line.
                    return "searched your vault for “" + Trunc(Arg("query"), 40) + "” — what it found went with the answer";
                case "/chain":
                    return "read the chain “" + Trunc(Arg("chain"), 40) + "”";
                case "/block":
                    return "read block " + Arg("id") + " in full";
                case "/chains":
                    return "read the names of your chains";
                default:
                    return "read " + route;
            }
        }

        /// <summary>
        /// Errors go out in the same JSON shape as replies, with ok set to false.
        /// </summary>
        private static string AgentErr(string msg) =>
            JsonSerializer.Serialize(new { ok = false, error = msg });
    }
}
