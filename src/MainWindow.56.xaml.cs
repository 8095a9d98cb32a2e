/*
 * Builds the cards in the Working History lane from captured blocks. TrailIdentity sorts a block
 * into music, video, web page, linked chain, picture, note, file or app, and returns the caption
 * parts; DomainBrand, StripBrowserJunk and CleanVideoName tidy the raw title and URL on the way.
 * MakeViewedTile puts that caption, an Ago age label and a screenshot into one tile. The
 * screenshot loads on a background task and is applied back on the UI thread. Each tile keeps its
 * own zoom and hiRes state in closures, shares the trail ghost with other tiles through
 * _trailGhostOwner, and removes itself through _store and ViewedStrip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Recall;

public partial class MainWindow : Window
{
    // Caption identity for a trail tile: (icon, accent colour, brand, main text, meta).
    private (string Icon, string Color, string Brand, string Main, string Meta) TrailIdentity(Block b)
    {
        var vm = new BlockVM(b);
        string title = (b.Title ?? "").Trim();
        bool isPhone = b.Proc == "phone";
        if (vm.IsMusic || vm.IsAudio)
        {
            // The note glyph is a surrogate pair, two UTF-16 chars, so Substring(2) drops exactly
            // that glyph before trimming.
            string track = title.StartsWith("🎵") ? title.Substring(2).Trim() : title;
            return ("🎵", "#C084FC", null, track.Length > 0 ? track : "Music", null);
        }
        // A block counts as video either by its view model or by a local (non-http) target ending
        // in a known video extension, checked case-insensitively.
        if (vm.IsVideo || (!string.IsNullOrWhiteSpace(b.Target) && !b.Target.StartsWith("http")
            && new[] { ".mp4", ".m4v", ".mov", ".webm", ".avi", ".mkv", ".wmv" }.Any(x => b.Target.EndsWith(x, StringComparison.OrdinalIgnoreCase))))
            return ("🎬", "#FF9F43", null, CleanVideoName(title), null);

        bool isBrowser = b.AppName is "Google Chrome" or "Microsoft Edge" or "Firefox" or "Brave" or "Opera";
        // Only targets starting with "http" count as URLs; an unparsable one still reaches this
        // branch, but DomainBrand then returns null for it.
        string url = b.Target != null && b.Target.StartsWith("http") ? b.Target : null;
        if (vm.IsLink || url != null || isBrowser)
        {
            // The browser suffix and unread counter are stripped first, so the " - " searches
            // below see the page's own separators.
            string page = StripBrowserJunk(title);
            string brand = DomainBrand(url);
            if (brand == null)
            {
                // With no URL brand, a trailing segment of at most 30 chars that contains a dot is
                // taken as a domain: "Docs page - example.com" gives brand "example.com" and page
                // "Docs page".
                int dash = page.LastIndexOf(" - ", StringComparison.Ordinal);
                if (dash > 0 && page.Substring(dash + 3).Contains('.') && page.Substring(dash + 3).Length <= 30)
                {
                    brand = page.Substring(dash + 3).Trim();
                    page = page.Substring(0, dash).Trim();
                }
            }
            else
            {
                int dash = page.LastIndexOf(" - ", StringComparison.Ordinal);
                if (dash > 0)
                {
                    string tail = page.Substring(dash + 3).Trim();
                    if (tail.Contains(brand, StringComparison.OrdinalIgnoreCase) || (tail.Contains('.') && tail.Length <= 30))
                        page = page.Substring(0, dash).Trim();
                }
            }
            // Pipe-separated segments are trimmed, empty ones removed and case-insensitive
            // duplicates collapsed, so "Inbox | inbox | Mail" becomes "Inbox | Mail".
            if (page.Contains(" | "))
                page = string.Join(" | ", page.Split(" | ").Select(s => s.Trim()).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
            // An empty or raw-URL title falls back to the brand, or "Web page" when there is none.
            // The brand is then cleared when it has become the main text, so it isn't shown twice.
            if (page.Length == 0 || page.StartsWith("http"))
            {
                page = brand ?? "Web page";
                brand = page == brand ? null : brand;
            }
            return ("🌐", "#4D8DFF", brand, page, null);
        }
        if (vm.IsPortal)
            return ("⛓", "#7C3AED", null, title, "linked chain");
        // Phone captures and images share one branch and differ only in icon and accent colour.
        if (b.AppName == "Image" || isPhone)
            return (isPhone ? "📱" : "🖼", isPhone ? "#22D3EE" : "#A78BFA", null, title.Length > 0 ? title : "Picture", null);
        if (b.AppName is "PDF" or "Note")
            return ("📝", "#34D399", null, title.Length > 0 ? title : b.AppName, null);
        if (vm.IsFile)
        {
            string folder = null;
            // Meta is the name of the target's parent folder. A null target gives "" and so no
            // meta, and any path exception is swallowed and leaves folder null.
            try { folder = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(b.Target) ?? ""); } catch { }
            return ("📄", "#34D399", null, title.Length > 0 ? title : vm.DocName, string.IsNullOrWhiteSpace(folder) ? null : folder);
        }
        // Apps reach this point only after every media, web, chain, picture, note and file case
        // has been ruled out.
        string name = StripBrowserJunk(title);
        if (b.AppName == "ApplicationFrameHost")
            return ("💻", "#9AA7B8", null, name.Length > 0 ? name : "App", null);
        // When the title is empty or just repeats the app name, the app name becomes the main text
        // with no brand. Otherwise the app name is shown as the brand before the title.
        if (name.Length == 0 || name == b.AppName)
            return ("💻", "#9AA7B8", null, b.AppName, null);
        return ("💻", "#9AA7B8", b.AppName, name, null);
    }

    // Second-level domain label, capitalised: https://www.example.com/x -> "Example".
    private static string DomainBrand(string url)
    {
        // Null or non-absolute URLs give null, which sends TrailIdentity to its title-based brand
        // guess.
        if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return null;
        string host = uri.Host.StartsWith("www.") ? uri.Host.Substring(4) : uri.Host;
        string[] parts = host.Split('.');
        // The label before the last dot is taken: "news.example.org" gives "example". A
        // single-label host such as "localhost" uses that label.
        string label = parts.Length >= 2 ? parts[parts.Length - 2] : parts[0];
        if (label.Length == 0) return null;
        return char.ToUpper(label[0]) + label.Substring(1);
    }

    // Drops a leading "(3) " unread counter and a trailing " - <browser>" suffix.
    private static string StripBrowserJunk(string t)
    {
        // Example: "(3) Inbox - Google Chrome" becomes "Inbox". The suffix pattern accepts a
        // hyphen, en dash or em dash, each with whitespace on both sides.
        t = Regex.Replace(t, @"^\(\d+\)\s*", "");
        t = Regex.Replace(t, @"\s+[-–—]\s+(Google Chrome|Microsoft.?\sEdge|Mozilla Firefox|Firefox|Brave|Opera)\s*$", "", RegexOptions.IgnoreCase);
        return t.Trim();
    }

    // Boundary-safe clip for the bracket-stripped name: cut at the first release-tag token
    // (or at an earlier year), trim dashes, and append the year in parens.
    private static string CleanVideoName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Video";
        // Dots and underscores become spaces so that release-style names split into words.
        string spaced = name.Replace('.', ' ').Replace('_', ' ');
        // Bracketed and parenthesised groups are blanked out, so a year inside them can't be a cut
        // point. The year is still searched for in the raw name below.
        spaced = Regex.Replace(spaced, @"\[[^\]]*\]|\([^)]*\)", " ");
        string year = null;
        // Only standalone four-digit years from 1930 to 2049 are matched, checked against the
        // original name.
        Match ym = Regex.Match(name, @"(?<![0-9])(19[3-9]\d|20[0-4]\d)(?![0-9])");
        int cut = spaced.Length;
        foreach (string tok in SceneJunk)
        {
            // Each junk token matches only as a whole word, case-insensitively, and the earliest
            // match sets the cut.
            Match m = Regex.Match(spaced, @"(?i)(?<![A-Za-z0-9])" + Regex.Escape(tok) + @"(?![A-Za-z0-9])");
            if (m.Success && m.Index < cut) cut = m.Index;
        }
        if (ym.Success)
        {
            year = ym.Value;
            // The year cuts only if it is found in the spaced text before the current cut and past
            // index 3, so a title that starts with a year isn't emptied. Example:
            // "Some.Movie.2019.x" becomes "Some Movie", then "Some Movie (2019)", unless a junk
            // token occurs earlier.
            int yAt = spaced.IndexOf(year, StringComparison.Ordinal);
            if (yAt >= 0 && yAt < cut && yAt > 3) cut = yAt;
        }
        string clean = Regex.Replace(spaced.Substring(0, cut), @"\s{2,}", " ").Trim(' ', '-', '–');
        // If the cut leaves nothing, the unmodified name is used.
        if (clean.Length == 0) clean = name;
        // For "Movie (2019)" the year was blanked from the spaced text but matched in the name, so
        // the result is "Movie (2019)" again.
        return year is not null && !clean.Contains(year) ? clean + " (" + year + ")" : clean;
    }

    private static string Ago(DateTime local)
    {
        // Times in the future give a negative span and read "now".
        TimeSpan d = DateTime.Now - local;
        if (d.TotalMinutes < 1) return "now";
        // Minutes are checked before calendar days, so 23:50 yesterday seen at 00:20 reads "30m
        // ago", not "yesterday".
        if (d.TotalMinutes < 60) return $"{(int)d.TotalMinutes}m ago";
        if (local.Date == DateTime.Now.Date) return $"{(int)d.TotalHours}h ago";
        if (local.Date == DateTime.Now.Date.AddDays(-1)) return "yesterday";
        // The day count uses calendar dates rather than elapsed hours, covering 2 to 5 days back.
        // Older items show month and day, or month and year in a different year.
        if (d.TotalDays < 6) return $"{(DateTime.Now.Date - local.Date).Days} days ago";
        return local.Year == DateTime.Now.Year ? local.ToString("MMM d") : local.ToString("MMM yyyy");
    }

    // One card in the Working History lane: screenshot thumbnail, caption with identity and age,
    // hover ✕ and 📌 buttons; the wheel zooms through the trail ghost.
    private FrameworkElement MakeViewedTile(Block b, double height)
    {
        var img = new Image { Height = height, Stretch = Stretch.Uniform, SnapsToDevicePixels = true };
        var frame = new Grid { Height = height, ClipToBounds = true };
        frame.Children.Add(img);

        // These locals are captured by the handlers below, so each tile keeps its own zoom level
        // and full-resolution flag.
        double zoom = 1;
        bool hiRes = false;
        string shotPath = b.ScreenshotPath;
        // Vertical and wide sources both get a 16:9 box; anything else keeps the image's own width.
        Task.Run(() => ShotCrypto.LoadBitmapMax(shotPath, 1400)).ContinueWith(t =>
        {
            // The continuation runs on the synchronization context current when the tile is built,
            // so it may touch frame and img. A null bitmap leaves the tile blank.
            var src = t.Result;
            if (src is null) return;
            // The 16:9 box width follows the height: a 180 px tile gets a 320 px frame.
            double w16 = height * 16.0 / 9.0;
            // A source more than 5% taller than wide is treated as vertical. Sources between the
            // two thresholds keep Uniform stretch at full height, and the frame width follows the
            // image.
            if (src.PixelHeight > src.PixelWidth * 1.05) // vertical: width-fill, anchored at the top
            {
                frame.Width = w16;
                img.Height = double.NaN; img.Width = w16;
                img.VerticalAlignment = VerticalAlignment.Top;
            }
            else if (src.PixelWidth > src.PixelHeight * 1.7977777777777777) // wide: height-fill, anchored at the left
            {
                // Wide sources fill the height and overflow to the right, where ClipToBounds and
                // the clip hide the excess.
                frame.Width = w16;
                img.Width = double.NaN; img.Height = height;
                img.HorizontalAlignment = HorizontalAlignment.Left;
            }
            img.Source = src;
        }, TaskScheduler.FromCurrentSynchronizationContext());

        // The rounded clip is rebuilt on every resize because its rectangle depends on the actual
        // size, which is unknown until layout.
        frame.SizeChanged += (_, _) => frame.Clip = new RectangleGeometry(new System.Windows.Rect(0, 0, frame.ActualWidth, frame.ActualHeight), LaneArrowGap, LaneArrowGap);
        // ✕ removal affordance (hover-only): tile-only removal, the block is untouched.
        var xBtn = new Border
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
            Background = Ui.Brush("#CC1A1F29"), BorderBrush = Ui.Brush("#55FFFFFF"), BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 6, 0), Cursor = Cursors.Hand, Visibility = Visibility.Collapsed,
            ToolTip = "Remove from Working History — the block stays in its chain",
            Child = new TextBlock { Text = "✕", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#E8EDF4"),
                                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -1, 0, 0) }
        };
        // Hover turns the ✕ red as a signal of removal and restores the idle colours on leave.
        xBtn.MouseEnter += (_, _) => { xBtn.Background = Ui.Brush("#E5533D"); xBtn.BorderBrush = Brushes.White; };
        xBtn.MouseLeave += (_, _) => { xBtn.Background = Ui.Brush("#CC1A1F29"); xBtn.BorderBrush = Ui.Brush("#55FFFFFF"); };
        // 📌 pin: top-LEFT opposite the ✕ (top-right), bright when the trail is pinned.
        bool curPinned = TrailPinned(b.Id);
        var pinGlyph = new TextBlock { Text = "📌", FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -1, 0, 0) };
        var pinBtn = new Border
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
            Background = Ui.Brush(curPinned ? "#E1662B" : "#CC1A1F29"),
            BorderBrush = Ui.Brush(curPinned ? "#FFD54F" : "#55FFFFFF"),
            BorderThickness = new Thickness(curPinned ? 1.6 : 1),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(6, 6, 0, 0), Cursor = Cursors.Hand,
            Visibility = curPinned ? Visibility.Visible : Visibility.Collapsed,
            ToolTip = curPinned ? "Pinned — holds the start of the Working History. Click to unpin." : "Pin — keep this at the start of the Working History",
            Child = pinGlyph
        };
        // Pin state is re-read at event time, since ToggleTrailPin can change it after curPinned
        // set the initial look.
        pinBtn.MouseEnter += (_, _) => pinBtn.Background = Ui.Brush(TrailPinned(b.Id) ? "#F0813F" : "#3A4356");
        pinBtn.MouseLeave += (_, _) => pinBtn.Background = Ui.Brush(TrailPinned(b.Id) ? "#E1662B" : "#CC1A1F29");
        // Handled keeps the click from bubbling. The tile's own Preview handler runs first and
        // steps aside because the pin is under the mouse.
        pinBtn.MouseLeftButtonUp += (_, e) => { e.Handled = true; ToggleTrailPin(b); };

        // Caption: age, accent bar, icon, then brand — title · meta.
        var (aIcon, aColor, aBrand, aMain, aMeta) = TrailIdentity(b);
        var capText = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        // The brand run and its dash separator appear only when TrailIdentity returned a brand.
        if (aBrand is not null)
        {
            capText.Inlines.Add(new Run(aBrand) { FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#FFFFFF") });
            capText.Inlines.Add(new Run("  —  ") { Foreground = Ui.Brush("#7E8CA0") });
        }
        capText.Inlines.Add(new Run(aMain) { FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#EAF0F7") });
        if (aMeta is not null)
            capText.Inlines.Add(new Run("  ·  " + aMeta) { Foreground = Ui.Brush("#93A2B8") });
        var capIcon = new TextBlock { Text = aIcon, FontSize = 11.5, FontFamily = new FontFamily("Segoe UI Emoji"), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        var capBar = new Border { Width = 3, CornerRadius = new CornerRadius(RemZoomDefault), Background = Ui.Brush(aColor), Margin = new Thickness(0, 1, 7, 1) };
        var capTime = new TextBlock { Text = Ago(b.CreatedLocal), FontSize = 12.5, FontWeight = FontWeights.Bold,
                                       Foreground = Ui.Brush("#FFFFFF"), FontFamily = new System.Windows.Media.FontFamily("Bahnschrift SemiBold, Bahnschrift, Segoe UI"),
                                       Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        // The caption reads left to right as age, accent bar, icon, then text.
        var capTags = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        capTags.Children.Add(capTime);
        capTags.Children.Add(capBar);
        capTags.Children.Add(capIcon);
        capTags.Children.Add(capText);
        // The gradient runs from mostly opaque at the top to transparent below, behind the
        // caption. It isn't hit-testable, so clicks and the wheel pass through to the tile.
        var capGrad = new Border {
            VerticalAlignment = VerticalAlignment.Top, Padding = new Thickness(10, 6, 10, 16),
            CornerRadius = new CornerRadius(9, 9, 0, 0), Child = capTags, IsHitTestVisible = false,
            Background = new LinearGradientBrush(
                System.Windows.Media.Color.FromArgb(216, 10, 12, 18),
                System.Windows.Media.Color.FromArgb(0, 10, 12, 18), 90)

        };
        // The 84 px reserved for time, bar and icon leaves the text at least 60 px before it
        // ellipsises.
        capGrad.SizeChanged += (_, e) => capText.MaxWidth = Math.Max(60, e.NewSize.Width - 84);
        // Later children draw on top, so both buttons sit above the caption and screenshot.
        var grid = new Grid();
        grid.Children.Add(frame);
        grid.Children.Add(capGrad);
        grid.Children.Add(xBtn);
        grid.Children.Add(pinBtn);
        // Tag holds the block, and the right margin uses the same LaneArrowGap value as the clip
        // radius.
        var tile = new Border
        {
            Child = grid, Tag = b, Margin = new Thickness(0, 0, LaneArrowGap, 0),
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x14, 0x16, 0x1C)),
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2A, 0x2F, 0x3A)),
            BorderThickness = new Thickness(1.2), Padding = new Thickness(2),
            Cursor = Cursors.Hand, ToolTip = $"{b.Title} · {b.CreatedLocal:MMM d, h:mm tt} — click to open"
        };

        // Wheel: ×1.15 per notch, clamped to 1–4; the first zoom past 1 reloads the full-resolution shot.
        tile.PreviewMouseWheel += (_, e) =>
        {
            // Handling the preview event stops ancestors from also processing the wheel.
            e.Handled = true;
            // Each notch multiplies or divides by 1.15: 1, then 1.15, then 1.3225. Ten notches up
            // would give about 4.05, so the zoom clamps at 4.
            zoom = Math.Clamp(zoom * (e.Delta > 0 ? 1.15 : (1 / 1.15)), 1.0, 4.0);
            // The ghost mirrors this live zoom: visible once zoom > 1, hidden again when zoom returns to 1.
            if (zoom <= 1.001) HideTrailGhost(frame);
            else ShowTrailGhost(frame, img, zoom);
            // hiRes is set before the load starts, so only one full-resolution load runs per tile.
            // Mouse leave resets zoom but not this flag.
            if (zoom > 1.001 && !hiRes)
            {
                hiRes = true;
                Task.Run(() => ShotCrypto.LoadBitmap(shotPath, 0)).ContinueWith(t =>
                {
                    if (t.Result is null) return;
                    img.Source = t.Result;
                    // The ghost gets the sharper image only if this tile's frame still owns it,
                    // since another tile may have taken the ghost during the load.
                    if (ReferenceEquals(_trailGhostOwner, frame)) TrailGhostImg.Source = t.Result;
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        };

        tile.MouseEnter += (_, _) =>
        {
            // Hover thickens the border to 2 using the "Info" resource and reveals both buttons.
            tile.BorderBrush = (Brush)FindResource("Info");
            tile.BorderThickness = new Thickness(2);
            xBtn.Visibility = Visibility.Visible;
            pinBtn.Visibility = Visibility.Visible;
            ShowTrailProvenance(b, tile);
        };
        tile.MouseLeave += (_, _) =>
        {
            tile.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2A, 0x2F, 0x3A));
            tile.BorderThickness = new Thickness(1.2);
            xBtn.Visibility = Visibility.Collapsed;
            // A pinned tile keeps its 📌 visible after the pointer leaves. Zoom resets, so the next
            // wheel starts again from 1.
            if (!TrailPinned(b.Id)) pinBtn.Visibility = Visibility.Collapsed;
            zoom = 1;
            HideTrailGhost(frame);
            ScheduleTrailTagHide();
        };

        // The preview handler runs before either button's own handler, so clicks on the buttons
        // must be excluded here explicitly.
        tile.PreviewMouseLeftButtonUp += (_, _) =>
        {
            if (xBtn.IsMouseOver || pinBtn.IsMouseOver) return; // ✕/📌 own their clicks
            Log.Write($"Trail open: block {b.Id} \"{b.Title}\"");
            // A fresh BlockVM wraps the block for the open call.
            OpenBlockTile(new BlockVM(b), tile);
        };
        xBtn.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true; // tile removal only — block untouched, no navigation
            // The store entry is removed at once, and the tile is removed from ViewedStrip only
            // after the 150 ms fade completes. UpdateViewedArrows then runs against the shortened
            // strip.
            _store.RemoveViewed(b.Id);
            Log.Write($"Trail: block {b.Id} \"{b.Title}\" removed by ✕ (block untouched in its chain)");
            HideTrailGhost(frame);
            ScheduleTrailTagHide(); // ✕ removal = same leftover cleanup
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
            fade.Completed += (_, _) => { ViewedStrip.Children.Remove(tile); UpdateViewedArrows(); };
            tile.BeginAnimation(OpacityProperty, fade);
        };
        return tile;
    }
}
