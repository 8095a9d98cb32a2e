using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Recall;

/// <summary>
/// WebGrabPdf — the printable copy of a grab, saved beside its HTML. The grab itself stays
/// the page; the PDF is its print layout (WebView2's own print pipeline) after a short
/// print-only style rule. MakeAsync runs one print at a time in a hidden WebView2
/// controller that is closed after each one.
/// </summary>
internal static class WebGrabPdf
{
    public const string FileName = "grab.pdf";

    // Print-only rule: figures, images, rows, code, quotes and list items don't split
    // across pages; scrollbars are hidden.
    private const string PrintCss =
        "(function(){if(document.getElementById('ll-print'))return;var s=document.createElement('style');" +
        "s.id='ll-print';s.textContent='@media print{figure,svg,img,tr,pre,blockquote,li{break-inside:avoid}" +
        "::-webkit-scrollbar{display:none}}';(document.head||document.documentElement).appendChild(s);})()";

    /// <summary>The one-print-at-a-time guard for MakeAsync.</summary>
    private static readonly SemaphoreSlim One = new(1, 1);

    public static string PathFor(string htmlPath)
        => Path.Combine(Path.GetDirectoryName(htmlPath)!, FileName);

    /// <summary>
    /// Print through an existing page instance to the grab's PDF path.
    /// </summary>
    public static async Task<bool> PrintAsync(CoreWebView2 core, string htmlPath)
    {
        var settings = core.Environment.CreatePrintSettings();
        settings.ShouldPrintBackgrounds = true;
        settings.ShouldPrintHeaderAndFooter = false;
        settings.Orientation = CoreWebView2PrintOrientation.Portrait;
        settings.PageWidth = 8.5; settings.PageHeight = 11;
        settings.MarginTop = settings.MarginBottom = settings.MarginLeft = settings.MarginRight = 0.4;
        // 8.5×11 inch portrait with 0.4 inch margins leaves 7.7 inches of width, and the 0.75
        // scale fits more of the page onto each sheet.
        settings.ScaleFactor = 0.75;
        // Injected before printing so its @media print rule applies; the id check in the script
        // stops a second style from being added.
        try { await core.ExecuteScriptAsync(PrintCss); } catch { /* style is a nicety, not the print */ }
        var sw = Stopwatch.StartNew();
        bool ok = await core.PrintToPdfAsync(PathFor(htmlPath), settings);
        long kb = 0;
        // The file may be missing after a failed print, so the size lookup is guarded and falls
        // back to 0 KB in the log.
        try { kb = new FileInfo(PathFor(htmlPath)).Length / 1024; } catch { /* size is a nicety */ }
        Log.Write($"[webgrab-pdf] {(ok ? $"made, {kb:N0} KB" : "FAILED")} in {sw.ElapsedMilliseconds} ms — {PathFor(htmlPath)}");
        return ok;
    }

    /// <summary>
    /// Make the PDF — loads the grab in a hidden WebView2 controller parented to the given
    /// window and prints. Returns the PDF path, or null when nothing could be made (no page
    /// to print, a timeout) — the grab keeps its HTML.
    /// </summary>
    public static async Task<string?> MakeAsync(string htmlPath, nint hwnd)
    {
        var pdf = PathFor(htmlPath);
        // Taken before the existence check so that two callers for the same grab cannot both find
        // the PDF missing and print it twice.
        await One.WaitAsync();
        CoreWebView2Controller? controller = null;
        try
        {
            // A PDF already on disk is returned as it stands and never rebuilt.
            if (File.Exists(pdf)) return pdf;          // already made
            if (!File.Exists(htmlPath)) return null;   // the page is gone

            var env = await WebGrabWindow.EnvironmentAsync();
            controller = await env.CreateCoreWebView2ControllerAsync(hwnd);
            // The controller stays hidden; the bounds give the page a desktop-sized layout of
            // 1180×860 before it is printed.
            controller.IsVisible = false;
            controller.Bounds = new System.Drawing.Rectangle(0, 0, 1180, 860);

            var core = controller.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.SetVirtualHostNameToFolderMapping(WebGrabWindow.Host, Path.GetDirectoryName(htmlPath)!,
                CoreWebView2HostResourceAccessKind.DenyCors);
            // Marked handled with nothing opened, so a page's popups are dropped while printing.
            core.NewWindowRequested += (_, e) => e.Handled = true;   // a page may not open windows
            core.NavigationStarting += (_, e) =>
            {   // the grab, and nothing else
                if (!WebGrabWindow.IsGrabUri(e.Uri)) e.Cancel = true;
            };

            var loaded = new TaskCompletionSource<bool>();
            core.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
            core.Navigate(WebGrabWindow.UriFor(htmlPath));

            // Gives up after 20 s or on a failed load; the viewer's NavigationCompleted backfill
            // then makes the PDF the next time the grab is opened.
            if (await Task.WhenAny(loaded.Task, Task.Delay(20000))
                != loaded.Task || !loaded.Task.Result)
            { Log.Write("[webgrab-pdf] the page didn't load in time — no PDF yet (the viewer makes it on open) — " + htmlPath); return null; }

            await Task.Delay(900);   // late images
            return await PrintAsync(core, htmlPath) ? pdf : null;
        }
        catch (Exception ex)
        { Log.Write("[webgrab-pdf] " + ex.Message); return null; }
        finally
        {
            // Closed on every path, including the early returns, and the semaphore is then
            // released so the next MakeAsync can proceed.
            try { controller?.Close(); }
            catch { }
            One.Release();
        }
    }
}
