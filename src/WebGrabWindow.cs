using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Recall;

/// <summary>
/// WebGrabWindow — the in-app viewer for a grabbed page. WebView2 serves the grab's folder
/// through a virtual-host mapping, so the page runs at an https:// address with its
/// relative references intact. Links go to the default browser; anything the page tries
/// to open itself is refused. The bar's button opens the page's PDF copy.
/// </summary>
public sealed class WebGrabWindow : Window
{
    internal const string Host = "grab.zalvemex.local";

    private readonly WebView2 _web;
    private readonly string _htmlPath;
    private TextBlock? _pdfWord;
    private bool _pdfBusy;

    public WebGrabWindow(Block b)
    {
        _web = new WebView2();
        _htmlPath = b.Target;

        // Leading '⛏' and space characters are removed from the title; a null title falls back to
        // "Web grab".
        Title = (b.Title ?? "Web grab").TrimStart('⛏', ' ') + " — ZalveMex";
        Width = 1180; Height = 860;
        MinWidth = 420; MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(15, 21, 34));   // behind the page
        try { Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/zalvemex-256.png")); } catch { }

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(BuildBar(b));

        Grid.SetRow(_web, 1);
        root.Children.Add(_web);
        Content = root;

        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        // The viewer is set up after the window loads, since the WebView2 control needs a live
        // window to attach to.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Accent pill with button physics: hover lightens the fill, the press shrinks it,
    /// the release springs it back and opens the page's PDF copy.
    /// </summary>
    private FrameworkElement BuildBar(Block b)
    {
        Border? pill = null;
        Brush? hover = null, rest = null;

        void Spring(double to)
        {
            var a = new DoubleAnimation(to, TimeSpan.FromMilliseconds(110)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            // The pill is built with a ScaleTransform as its RenderTransform, so this cast holds;
            // the same animation drives both axes for an even shrink.
            var scale = (ScaleTransform)pill!.RenderTransform;
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, a);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, a);
        }

        var dock = new DockPanel { Margin = new Thickness(16, 8, 12, 8), LastChildFill = true };

        var glyph = new TextBlock { Text = "\uE8A5", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 13, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 8, 0) };
        _pdfWord = new TextBlock { Text = "PDF copy", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center };
        var c = new StackPanel { Orientation = Orientation.Horizontal };
        c.Children.Add(glyph);
        c.Children.Add(_pdfWord);

        rest = new SolidColorBrush(Color.FromRgb(30, 42, 59));
        hover = new SolidColorBrush(Color.FromRgb(42, 58, 82));

        var p = new Border
        {
            CornerRadius = new CornerRadius(16),
            Background = rest,
            BorderBrush = new SolidColorBrush(Color.FromRgb(51, 68, 92)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 6, 15, 7),
            Cursor = Cursors.Hand,
            Child = c,
            ToolTip = "Open this page as a PDF — to print it or send it as a file. The grab itself stays the page.",
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(1, 1)
        };
        pill = p;
        p.MouseEnter += (_, _) => p.Background = hover;
        // Leaving while pressed restores the scale, since no MouseLeftButtonUp may follow on the
        // pill.
        p.MouseLeave += (_, _) => { p.Background = rest; Spring(1.0); };
        // Marked handled so the press does not bubble to the window; the release below springs
        // back and opens the PDF.
        p.MouseLeftButtonDown += (_, e) => { e.Handled = true; Spring(0.95); };
        p.MouseLeftButtonUp += async (_, e) => { e.Handled = true; Spring(1.0); await OpenPdfAsync(); };

        DockPanel.SetDock(p, Dock.Right);
        dock.Children.Add(p);
        // LEFT: the grab's name, filling the rest of the bar.
        dock.Children.Add(new TextBlock { Text = (b.Title ?? "Web grab").TrimStart('⛏', ' '), FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(201, 209, 220)), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 12, 0) });

        return dock;
    }

    /// <summary>
    /// The PDF view: the grab.pdf that sits beside the page (made in the background at grab
    /// time, or lazily here), opened in the OS's own PDF viewer — which prints, zooms, and
    /// saves. Pure render output: the grab's files are never touched.
    /// </summary>
    internal async Task OpenPdfAsync()
    {
        // A second click while a PDF is being made (here or by the load-time backfill) is dropped
        // rather than starting a second print.
        if (_pdfBusy) return;
        var pdf = WebGrabPdf.PathFor(_htmlPath);
        try
        {
            if (!File.Exists(pdf))
            {
                // With no PDF and no CoreWebView2 there is nothing to print from, so the click
                // does nothing and the finally block resets the label.
                if (_web.CoreWebView2 == null) return;   // the viewer isn't up yet
                _pdfBusy = true;
                if (_pdfWord != null) _pdfWord.Text = "Making the PDF…";
                await WebGrabPdf.PrintAsync(_web.CoreWebView2, _htmlPath);
            }
            // Checked again because PrintAsync can return false without writing the file; only an
            // existing PDF is handed to the shell.
            if (File.Exists(pdf))
                Process.Start(new ProcessStartInfo(pdf) { UseShellExecute = true });
            Log.Write("[webgrab-pdf] opened from the viewer — " + pdf);
        }
        catch (Exception ex) { Log.Write("[webgrab-pdf] open: " + ex.Message); }
        finally
        {
            // Runs on every path, including the early return above, so the button label and the
            // busy flag always come back.
            _pdfBusy = false;
            if (_pdfWord != null) _pdfWord.Text = "PDF copy";
        }
    }

    /// <summary>The viewer's own WebView2 profile.</summary>
    internal static async Task<CoreWebView2Environment> EnvironmentAsync()
    {
        // Created first so CreateAsync is given a folder path that exists.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TotalRecall", "webview2");
        Directory.CreateDirectory(dir);
        // The same user-data folder is used by MakeAsync's hidden controller, so both share one
        // browser profile.
        return await CoreWebView2Environment.CreateAsync(
            null, Path.Combine(dir, "webgrab-profile"), null);
    }

    /// <summary>The page's own URL inside the viewer — relative refs resolve against the grab's folder.</summary>
    internal static string UriFor(string htmlPath)
        => "https://" + Host + "/" + Uri.EscapeDataString(Path.GetFileName(htmlPath));

    /// <summary>
    /// Matches on host only, case-insensitively, so any path under the virtual host counts,
    /// whatever the scheme.
    /// </summary>
    internal static bool IsGrabUri(string uri)
        => Uri.TryCreate(uri, UriKind.Absolute, out var u)
           && u.Host.Equals(Host, StringComparison.OrdinalIgnoreCase);

    private async Task LoadAsync()
    {
        try
        {
            var env = await EnvironmentAsync();
            // EnsureCoreWebView2Async may throw when no WebView2 runtime is present; the catch
            // then opens the HTML in the shell and closes this window.
            await _web.EnsureCoreWebView2Async(env);
            var core = _web.CoreWebView2;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsZoomControlEnabled = true;
            _web.ZoomFactor = 1.0;
            // The grab, served from its own folder at the virtual https host.
            core.SetVirtualHostNameToFolderMapping(Host, Path.GetDirectoryName(_htmlPath)!,
                CoreWebView2HostResourceAccessKind.DenyCors);

            // Page wishes refused; real links go to the actual default browser.
            core.NewWindowRequested += (_, e) => { e.Handled = true; OpenOutside(e.Uri); };
            core.NavigationStarting += (_, e) =>
            {
                // Only the virtual host passes; any other scheme or host is cancelled, and
                // OpenOutside forwards just http and https.
                if (IsGrabUri(e.Uri)) return;   // the grab itself / its own relative pages
                e.Cancel = true;
                OpenOutside(e.Uri);
            };

            // Backfill: a grab whose PDF didn't land at grab time gets it
            // the first time it's opened.
            core.NavigationCompleted += async (_, e) =>
            {
                // Shares _pdfBusy with OpenPdfAsync, so a click during the backfill is ignored
                // instead of printing the same file twice.
                if (!e.IsSuccess || File.Exists(WebGrabPdf.PathFor(_htmlPath)) || _pdfBusy) return;
                _pdfBusy = true;
                try
                {
                    // Gives images that arrive after NavigationCompleted a moment to land before
                    // printing, the same pause MakeAsync uses.
                    await System.Threading.Tasks.Task.Delay(900);
                    await WebGrabPdf.PrintAsync(core, _htmlPath);
                }
                catch (Exception ex) { Log.Write("[webgrab-pdf] backfill: " + ex.Message); }
                finally { _pdfBusy = false; }
            };

            _web.Source = new Uri(UriFor(_htmlPath));
            Log.Write("[webgrab] viewer open — " + _htmlPath);
        }
        catch (Exception ex)
        {
            // No usable WebView2 — the page still opens, in the browser.
            Log.Write("[webgrab] viewer failed, opening in the browser instead: " + ex.Message);
            try { Process.Start(new ProcessStartInfo(_htmlPath) { UseShellExecute = true }); }
            catch { }
            Close();
        }
    }

    private static void OpenOutside(string uri)
    {
        // Only http and https go to the shell, so file:, javascript: and other schemes a page asks
        // for are dropped.
        if (string.IsNullOrWhiteSpace(uri) || !(uri.StartsWith("http://") || uri.StartsWith("https://"))) return;
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch { }
    }
}
