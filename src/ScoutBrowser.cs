using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Rectangle = System.Drawing.Rectangle;

namespace Recall;

/// <summary>
/// The scout's WebView2 — the fallback used when the person's real browser refuses to show ZalveMex
/// anything. A bare WebView2 of our own does the same job: renders a static page and its immediate
/// scripts cleanly, scrolls, and answers JS and CDP from us. It lives off in a corner; the dock opens
/// it for a moment and sends it away. Not a product surface — no toolbar, no chrome beyond a thin caption.
/// </summary>
internal sealed class ScoutBrowser : IDisposable
{
    /// <summary>Document CSS pixels it reports as. Wide enough that a page without a mobile
    /// constraint lays itself out the way it does on a real desktop window.</summary>
    public const int ViewW = 1280, ViewH = 900, HeadH = 34;

    /// <summary>A call that doesn't come home is a call that won't come home — nothing hangs on it.</summary>
    static readonly TimeSpan AskPage = TimeSpan.FromSeconds(15);

    /// <summary>Hides the common overlay layers (cookie banners, consent/subscribe/modal bars) so the
    /// shot is the page. Deliberately modest and keyed on position, size and names — these few cover
    /// what overlays articles.</summary>
    public const string HideOverlaysJs =
        @"(() => { try {
  let n = 0; const all = document.querySelectorAll('body *'); const area = innerWidth * innerHeight;
  for (let i = 0; i < all.length && i < 8000; i++) {
    const el = all[i]; const cs = getComputedStyle(el);
    if (cs.position !== 'fixed' && cs.position !== 'sticky') continue;
    const r = el.getBoundingClientRect();
    const named = /cookie|consent|gdpr|subscribe|newsletter|modal|popup|overlay|banner/i.test((el.id || '') + ' ' + (el.className && el.className.baseVal !== undefined ? el.className.baseVal : el.className));
    // fixed layers by size; a STICKY one only when it's a short bar or named like a nag — a sticky product column (Shopify's
    // Dawn theme) is the page's content, not a layer over it
    const bar = r.height < 160 && r.width > innerWidth * 0.5;
    if (named || (cs.position === 'fixed' ? r.width * r.height > area * 0.04 : bar)) {
      el.style.setProperty('display', 'none', 'important'); n++;
    }
  }
  for (const e of [document.documentElement, document.body]) if (e) { e.style.setProperty('overflow', 'auto', 'important'); }
  return String(n);
} catch (e) { return '0'; } })()";

    /// <summary>The page as things to point at: the sections a person sees as blocks — number, tag,
    /// heading, the start of its text, word and number counts, w h y and whether it holds a big picture. A section is a wide, tall-enough block
    /// carrying a picture or a fair slab of text, and a container of several is not listed
    /// where one of them is — so the numbers read as the page's order and near-duplicates don't stack.
    /// Stashed on the page as <c>window.__llScoutEls</c> so a later pick can <c>scrollIntoView</c> one of them.</summary>
    public const string SectionsJs =
        @"(() => { try {
  const docH = Math.max(document.documentElement.scrollHeight, innerHeight);
  const sel = 'main,article,section,figure,table,ul,ol,dl,div,aside,img,picture,blockquote,li,form';
  const all = document.querySelectorAll(sel); const els = [];
  for (let i = 0; i < all.length && i < 9000 && els.length < 700; i++) {
    const el = all[i]; const r = el.getBoundingClientRect();
    if (r.width < 240 || r.height < 80 || r.height > 3200) continue;
    if (r.width * r.height > innerWidth * docH * 0.6) continue;
    const cs = getComputedStyle(el);
    if (cs.visibility === 'hidden' || cs.display === 'none' || +cs.opacity === 0) continue;
    const text = (el.innerText || el.alt || '').replace(/\s+/g, ' ').trim();
    const img = el.tagName === 'IMG' ? el : el.querySelector('img');
    const imgBig = !!img && img.getBoundingClientRect().width >= 200;
    if (text.length < 60 && !imgBig) continue;
    els.push({ el, r, text, imgBig });
  }
  const keep = els.filter(a => !els.some(b => b !== a && a.el.contains(b.el) && b.text.length >= a.text.length * 0.85 && (b.imgBig || !a.imgBig)));
  keep.sort((a, b) => a.r.top - b.r.top);
  const pick = keep.slice(0, 40);
  window.__llScoutEls = pick.map(p => p.el);
  return JSON.stringify(pick.map((p, i) => {
    const h = p.el.querySelector('h1,h2,h3,h4');
    return { n: i + 1, tag: p.el.tagName.toLowerCase(), head: h ? (h.innerText || '').trim().slice(0, 80) : '',
             text: p.text.slice(0, 180), words: p.text.split(' ').length, nums: (p.text.match(/\d+(?:[.,]\d+)?/g) || []).length, w: Math.round(p.r.width), h: Math.round(p.r.height), y: Math.round(p.r.top + scrollY), img: p.imgBig };
  }));
} catch (e) { return '[]'; } })()";

    /// <summary>
    /// Reports "blocked" when the page is a captcha, consent or sign-in wall rather than the page
    /// asked for. Any script error reads as "ok", so only a positive sign of a wall stops the
    /// caller.
    /// </summary>
    public const string BlockedJs =
        @"(() => { try {
  const t = ((document.body && document.body.innerText) || '').toLowerCase();
  if (/\/sorry\//.test(location.pathname) || location.host.startsWith('consent.') || location.host.startsWith('accounts.')
      || t.includes('unusual traffic') || t.includes('not a robot') || t.includes('verify you are human')
      || document.querySelector('iframe[src*=""recaptcha""], iframe[src*=""captcha""], #captcha-form, #challenge-form')) return 'blocked';
  return 'ok';
} catch (e) { return 'ok'; } })()";

    /// <summary>Google image results are not a page of links — each tile is a google.com/imgres?…
    /// redirect wrapping the real page, which a reader takes for a google link and reads as
    /// "nothing here". This lists those tiles by where the image actually points — imgrefurl for the page it's on, imgurl
    /// when the tile just holds the picture — numbers them IN the page (red badges)
    /// and stashes the elements so a pick can open one of them. Articles
    /// (data-lpage, inside AI Mode) read the same way. Google and YouTube hosts dropped, duplicates folded.</summary>
    public const string ImageResultsJs =
        @"(() => { try {
  const out = [], seen = new Set();
  const add = (el, lpage, imgurl, alt) => {
    if (!lpage || !/^https?:/.test(lpage) || seen.has(lpage) || out.length >= 30) return;
    let host = ''; try { host = new URL(lpage).hostname.replace(/^www\./, ''); } catch (e) { return; }
    if (/(^|\.)google\.|gstatic\.|youtube\.com$/.test(host)) return;
    const r = el.getBoundingClientRect();
    if (r.width < 60 || r.height < 50 || r.top > innerHeight - 30 || r.bottom < 0) return;   // in the photo only
    seen.add(lpage); out.push({ el, lpage, imgurl: imgurl || '', alt: (alt || '').replace(/\s+/g, ' ').trim(), host });
  };
  document.querySelectorAll('a[href*=""/imgres?""]').forEach(a => {
    try { const u = new URL(a.href, location.href); add(a, u.searchParams.get('imgrefurl'), u.searchParams.get('imgurl'), (a.querySelector('img') || {}).alt); } catch (e) { }
  });
  document.querySelectorAll('[data-lpage]').forEach(d => add(d, d.getAttribute('data-lpage'), '', (d.querySelector('img') || {}).alt || d.innerText));
  document.querySelectorAll('a[href^=""http""]').forEach(a => { const img = a.querySelector('img'); if (img) add(a, a.href, '', img.alt || a.innerText); });
  out.sort((a, b) => { const ra = a.el.getBoundingClientRect(), rb = b.el.getBoundingClientRect(); return (ra.top - rb.top) || (ra.left - rb.left); });
  out.forEach((o, i) => {
    const b = document.createElement('div'); b.textContent = String(i + 1);
    b.style.cssText = 'position:absolute;left:4px;top:4px;z-index:2147483647;background:#d93025;color:#fff;font:bold 15px Arial;padding:1px 7px;border-radius:10px;pointer-events:none';
    if (getComputedStyle(o.el).position === 'static') o.el.style.position = 'relative';
    o.el.appendChild(b);
  });
  window.__llImgEls = out.map(o => o.el);
  return JSON.stringify(out.map((o, i) => ({ n: i + 1, lpage: o.lpage, img: o.imgurl, alt: o.alt.slice(0, 110), host: o.host })));
} catch (e) { return '[]'; } })()";

    /// <summary>The biggest real photo on the page (naturalWidth × naturalHeight), where it is on the
    /// document, its own address and its alt — what the saved image is, not the google tile it hung off.</summary>
    public const string BiggestPictureJs =
        @"(() => { try {
  const best = [...document.images]
    .filter(i => /^https?:/.test(i.currentSrc || i.src) && !/gstatic\.|encrypted-tbn|google\.[a-z.]+\/(logos|images\/branding)/.test(i.currentSrc || i.src)
                 && i.naturalWidth >= 480 && i.getBoundingClientRect().width >= 160)
    .sort((a, b) => b.naturalWidth * b.naturalHeight - a.naturalWidth * a.naturalHeight)[0];
  if (!best) return '';
  const r = best.getBoundingClientRect();
  return JSON.stringify({ src: best.currentSrc || best.src, alt: best.alt || '', w: best.naturalWidth, h: best.naturalHeight,
                          x: r.left + scrollX, y: r.top + scrollY, cw: r.width, ch: r.height });
} catch (e) { return ''; } })()";

    CoreWebView2 Core => _web.CoreWebView2;

    ScoutBrowser(Window win, Microsoft.Web.WebView2.Wpf.WebView2 web, TextBlock caption)
    {
        _win = win;
        _web = web;
        _caption = caption;
    }

    readonly Window _win;
    readonly Microsoft.Web.WebView2.Wpf.WebView2 _web;
    readonly TextBlock _caption;

    /// <summary>Opens the scout's page off in a corner — ZalveMex's browser is never seen.</summary>
    public static async Task<ScoutBrowser> OpenAsync()
    {
        var web = new Microsoft.Web.WebView2.Wpf.WebView2();
        var caption = new TextBlock
        {
            Text = "🔭 the scout's browser", Foreground = Brushes.White, FontSize = 13, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 14, 0), TextTrimming = TextTrimming.CharacterEllipsis,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
        };
        var bar = new Border
        {
            Height = HeadH, Background = new LinearGradientBrush(Color.FromRgb(29, 79, 176), Color.FromRgb(11, 122, 96), 0),
            Child = caption,
        };
        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(web);
        var win = new Window
        {
            Title = "ZalveMex scout", WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
            ShowActivated = false, Width = ViewW, Height = ViewH + HeadH, Content = root,
            Left = -20000, Top = -20000,   // hidden off-screen corner; the dock shows it only while it works
        };
        // Until the window has shown, it has no native handle for the WebView2 control to attach
        // to. It starts at -20000,-20000, so showing it stays invisible.
        win.Show();   // HWND must exist before WebView2 is created
        try
        {
            // The user data folder under LocalApplicationData is created first, because the
            // environment is given a profile path inside it.
            var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TotalRecall", "webview2");
            Directory.CreateDirectory(data);
            var opts = new CoreWebView2EnvironmentOptions
            {
                // A window that is never shown still gets occlusion verdicts — DWM says a window that has
                // never been on screen is invisible, and the renderer believes it. An occluded page
                // half-renders; these switches keep the renderer from backing off.
                AdditionalBrowserArguments =
                    "--disable-features=CalculateNativeWinOcclusion" +
                    " --disable-backgrounding-occluded-windows --disable-renderer-backgrounding --disable-background-timer-throttling" +
                    " --mute-audio",
            };
            // A null browser folder lets the installed Evergreen WebView2 runtime be used. The
            // separate "scout-profile" folder keeps this browser's cookies and cache apart from
            // any other WebView2 profile in the same data folder.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(data, "scout-profile"), opts);
            await web.EnsureCoreWebView2Async(env);
        }
        catch
        {
            // If the environment or core can't be made, both the control and the window are torn
            // down before rethrowing, so a failed open leaves no hidden window behind.
            try { web.Dispose(); } catch { }
            win.Close();
            throw;   // the caller moves to the next fallback
        }
        var core = web.CoreWebView2;
        // With the default dialogs off, a page's alert, confirm or prompt can't raise a modal that
        // would stall scripting.
        core.Settings.AreDefaultScriptDialogsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDevToolsEnabled = false;   // it's a sandbox, not a hole people can reach through
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.IsMuted = true;                        // a banner grid of autoplay video does not get noisier here
        // Setting Handled with no NewWindow assigned drops the popup instead of opening a separate
        // browser window.
        core.NewWindowRequested += (_, e) => e.Handled = true;   // any window it wants never opens
        core.DownloadStarting += (_, e) => e.Cancel = true;      // never writing anywhere of its own choosing
        core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        return new ScoutBrowser(win, web, caption);
    }

    /// <summary>Navigates and reports whether the page finished. A navigation that didn't report in time
    /// still passes when the document's own text arrived — many pages sit with a live channel open.
    /// Then hold it a moment — first paint, lazy images, a late script's banner or price — and nudge the
    /// page down and back so lazy loaders fire, the way any reader does the instant they land on it.</summary>
    public async Task<bool> LoadAsync(string url, CancellationToken ct)
    {
        // landing on about:blank first means only a verdict the PAGE issued can be used — the handler
        // adopts a navigation as it starts, so a completion left over from the old page can't be
        // matched to the new navigation
        if (!await NavigateAsync("about:blank", 5000, ct)) Log.Write("[scout] about:blank didn't settle");

        // The time box here is 20 seconds, while the about:blank step gets only 5.
        var landed = await NavigateAsync(url, 20000, ct);
        // The text-length fallback is tried only when the source is an http(s) page. A stopped
        // navigation left on about:blank or an error page gets no second chance.
        if (!landed && Core.Source.StartsWith("http"))
            landed = await EvalStringAsync("String((document.body && document.body.innerText || '').length > 400)", ct) == "true";
        if (!landed) return false;
        // Total settle time is about 2.7 seconds after landing: 1500 ms, then 700 ms after the
        // scroll down, then 500 ms after the scroll back. Each wait honours ct, so a cancel throws
        // instead of returning.
        await Task.Delay(1500, ct);
        // The scroll is capped at 2400 CSS pixels, so a very long page only wakes its lazy content
        // near the top. The trailing '' keeps the script's result a plain string.
        await EvalStringAsync("window.scrollTo(0, Math.min(document.documentElement.scrollHeight, 2400)); ''", ct);
        await Task.Delay(700, ct);
        await EvalStringAsync("window.scrollTo(0, 0); ''", ct);
        await Task.Delay(500, ct);
        return true;
    }

    /// <summary>Types a search into whatever search control the page shows — its own — and submits, so a
    /// place to look for something has that place's own answers instead of a google search beside it.
    /// Returns whether a search box was found and something came of typing into it.</summary>
    public async Task<bool> SiteSearchAsync(string words, CancellationToken ct)
    {
        var before = Core.Source;
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // WebView2 event callback.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Any completed navigation counts here, not just one started by the search. A search that
        // changes only part of the page may never complete one and relies on the Source check
        // below.
        void OnNav(object? s, CoreWebView2NavigationCompletedEventArgs e) => done.TrySetResult(e.IsSuccess);
        Core.NavigationCompleted += OnNav;
        try
        {
            if (await EvalStringAsync(SiteSearchJs(words), ct) != "ok") return false;
            // The result of WhenAny is ignored. Either a completed navigation or 12 seconds
            // passing lets the method go on, and the cancel check follows.
            await Task.WhenAny(done.Task, Task.Delay(12000, ct));
            ct.ThrowIfCancellationRequested();
            await Task.Delay(1500, ct);   // a late script replacing the results, the same as any page load
            // A success verdict is not required. A completed navigation with IsSuccess false still
            // counts as movement.
            var moved = Core.Source != before || done.Task.IsCompleted;
            // new Uri(before) throws when the starting Source is not an absolute URI, so this
            // should only run after a real page load.
            Log.Write($"[scout] site search \"{words}\" on {new Uri(before).Host}: {(moved ? "→ " + Core.Source : "nothing came of it")}");
            return moved;
        }
        finally { Core.NavigationCompleted -= OnNav; }
    }

    /// <summary>Navigates and waits INSIDE a time box — WebView2's NavigationCompleted is not guaranteed
    /// after every navigation (long-polling pages may never report in). Whatever happened,
    /// the caller gets a verdict and moves on; a renderer still loading is stopped, not waited on.</summary>
    async Task<bool> NavigateAsync(string url, int ms, CancellationToken ct)
    {
        // Holds the id of the first navigation that starts after subscribing. A redirect or a
        // frame starting later can't overwrite it because of the ??= assignment.
        ulong? ours = null;                                   // only the page's OWN navigation reports in
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnStart(object? s, CoreWebView2NavigationStartingEventArgs e) => ours ??= e.NavigationId;
        void OnDone(object? s, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Completions from any other navigation id are ignored. Without this, a late
            // completion from the previous page could settle this wait.
            if (ours == e.NavigationId) done.TrySetResult(e.IsSuccess);
        }
        Core.NavigationStarting += OnStart;
        Core.NavigationCompleted += OnDone;
        try
        {
            Core.Navigate(url);
            // ct is passed only to the delay. A cancel ends the wait early through the delay, and
            // the next line turns it into an exception.
            var winner = await Task.WhenAny(done.Task, Task.Delay(ms, ct));
            ct.ThrowIfCancellationRequested();
            // Result is safe to read without blocking because this task has already won the
            // WhenAny.
            if (winner == done.Task) return done.Task.Result;
            // Stop may throw if the core is already gone. Any such failure is swallowed so the
            // caller still gets false.
            try { Core.Stop(); } catch { }
            return false;
        }
        finally
        {
            // Both handlers are always removed, even on cancel. Otherwise each call would stack
            // handlers that keep matching against a finished task.
            Core.NavigationStarting -= OnStart;
            Core.NavigationCompleted -= OnDone;
        }
    }

    /// <summary>Whatever the page is now — google's canonical final URL, a search's landing page.</summary>
    public string Url => Core.Source;
    public string Title => Core.DocumentTitle;

    /// <summary>Runs a JS expression and returns its value as plain text (null if the page said nothing).
    /// <paramref name="ct"/> stops the wait (the scout stops a run by cancelling it); a call
    /// that doesn't come home inside the time box throws a <see cref="TimeoutException"/> instead of
    /// waiting forever.</summary>
    public async Task<string?> EvalStringAsync(string js, CancellationToken ct = default)
    {
        // WaitAsync abandons the wait after AskPage (15 s) or on cancel, but the script itself
        // keeps running in the page.
        var json = await Core.ExecuteScriptAsync(js).WaitAsync(AskPage, ct);   // ExecuteScriptAsync returns the value JSON-encoded; null JSON if it returned nothing
        if (string.IsNullOrEmpty(json) || json == "null") return null;
        // A JS string comes back as a JSON string literal and is unwrapped here. Any other JSON
        // kind makes Deserialize throw, and the raw JSON text is returned instead.
        try { return JsonSerializer.Deserialize<string>(json); }   // unwrap the JS string
        catch { return json; }   // a JS object/number came back — hand it to the caller as JSON text
    }

    /// <summary>A shot of the page through the DevTools protocol. null clip = the viewport as is.</summary>
    public async Task<byte[]?> ShotAsync(Rect? clip, bool jpeg, CancellationToken ct = default)
    {
        var args = new Dictionary<string, object> { ["format"] = jpeg ? "jpeg" : "png" };
        if (jpeg) args["quality"] = 72;
        if (clip is { } c)
        {
            // Example: with ViewH 900, a clip taller than 880 CSS pixels turns on
            // captureBeyondViewport, so parts below the fold are rendered. Shorter clips are taken
            // from the viewport as it is.
            args["captureBeyondViewport"] = c.Height > ViewH - 20;   // only for a clip about the viewport's height or more
            // scale = 1 keeps output pixels equal to CSS pixels, so a 600×400 clip yields a
            // 600×400 image.
            args["clip"] = new { x = c.X, y = c.Y, width = (double)c.Width, height = (double)c.Height, scale = 1 };
        }
        var task = Core.CallDevToolsProtocolMethodAsync("Page.captureScreenshot", JsonSerializer.Serialize(args));
        using var doc = JsonDocument.Parse(await task.WaitAsync(AskPage, ct));
        // A reply without "data" gives null. An empty or null "data" string decodes to an empty
        // array.
        return doc.RootElement.TryGetProperty("data", out var d) ? Convert.FromBase64String(d.GetString() ?? "") : null;
    }

    public void Caption(string text) => _caption.Text = text;

    public bool Watching { get; private set; }

    /// <summary>The work the scout can show on: on screen, in the work area's bottom-right corner, where
    /// a screenshot of the monitor — how anyone watches it — has it, and placed WITHOUT activation:
    /// raising the window with SetForegroundWindow dropped the work's keyboard, and activating instead
    /// made DWM read the window as hidden again. ShowActivated=false + the verb's
    /// SWP_NOACTIVATE is the shape the process keeps. Geometry in pixels for the work's OWN monitor.
    /// null moves it back.
    /// SetWindowPos takes PHYSICAL pixels and WPF Left/Top are DIPs — at 150% the two differ by half,
    /// and the work area arrives in physical, so the size is scaled by the monitor's own factor.</summary>
    public void Watch(Rectangle? workPx)
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(_win).Handle;
        if (hwnd == IntPtr.Zero) return;
        // A null area parks the window back at -20000,-20000, the same hidden spot OpenAsync
        // starts it in.
        if (workPx is not { } b) { Interop.MoveWindowPx(hwnd, -20000, -20000); Watching = false; return; }
        // The scale is read at the centre of the work area, so the window is sized for that
        // monitor and not for the one the process started on.
        var scale = Interop.MonitorScaleAt(b.Left + b.Width / 2, b.Top + b.Height / 2);
        // A zero or negative factor falls back to 1, which is 96 DPI.
        if (scale <= 0) scale = 1;
        var w = (int)Math.Round(ViewW * scale);
        // Example at scale 1.5: 1280 × 1.5 = 1920 pixels wide and (900 + 34) × 1.5 = 1401 pixels
        // tall, with a margin of 24.
        var h = (int)Math.Round((ViewH + HeadH) * scale);
        var margin = (int)Math.Round(16 * scale);
        // If the work area is narrower than the window, x is clamped to the left edge and the
        // window spills past the right edge instead. The same applies to y and the top edge below.
        var x = Math.Max(b.Left, b.Right - w - margin);
        var y = Math.Max(b.Top, b.Bottom - h - margin);
        Interop.SetWindowBoundsPx(hwnd, new Rectangle(x, y, w, h));
        Interop.RaiseNoActivate(hwnd);
        Watching = true;
        Log.Write($"[scout] watch: on screen at {x},{y} {w}x{h} (scale {scale:0.##})");
    }

    public void Dispose()
    {
        // The WebView is disposed before the window closes, and each step swallows its own failure
        // so the other still runs.
        try { _web.Dispose(); } catch { }
        try { _win.Close(); } catch { }
    }

    /// <summary>Scroll an enumerated element to the top of the viewport and report where it now is on the
    /// document plus its text (so the shot can take it whole).</summary>
    public static string PlaceJs(int n) =>
        $@"(() => {{ try {{
  const el = (window.__llScoutEls || [])[{n - 1}]; if (!el) return '';
  el.scrollIntoView({{ block: 'start' }});
  const r = el.getBoundingClientRect();
  return JSON.stringify({{ x: r.left + scrollX, y: r.top + scrollY, w: r.width, h: r.height,
                          text: (el.innerText || el.alt || '').replace(/\s+\n/g, '\n').trim().slice(0, 6000) }});
}} catch (e) {{ return ''; }} }})()";

    /// <summary>The Google image-results address for a words search — udm=2 is Google's own images mode.</summary>
    public static string GoogleImagesUrl(string words) => "https://www.google.ca/search?udm=2&q=" + Uri.EscapeDataString(words);

    /// <summary>Click an enumerated image result so the page answers for it the way a person's click does.</summary>
    public static string OpenImageResultJs(int n) =>
        $@"(() => {{ try {{ const el = (window.__llImgEls || [])[{n - 1}]; if (!el) return ''; el.scrollIntoView({{ block: 'center' }});
  (el.querySelector('img') || el).click(); return 'ok'; }} catch (e) {{ return ''; }} }})()";

    /// <summary>Finds the page's own search box, types the words in and submits them — through its form
    /// where it has one, else with an Enter keypress. "ok" when a box took the words, "none" when there was none.</summary>
    public static string SiteSearchJs(string words) =>
        @"(() => { try {
  const q = " + JsonSerializer.Serialize(words) + @";
  const inp = [...document.querySelectorAll('input[type=search], input[name=q], input[name=s], input[name=search], input[name=query], input[name=keyword], input[aria-label*=""earch"" i], input[placeholder*=""earch"" i]')]
    .find(i => !i.disabled && i.type !== 'hidden');
  if (!inp) return 'none';
  inp.focus(); inp.value = q;
  inp.dispatchEvent(new Event('input', { bubbles: true })); inp.dispatchEvent(new Event('change', { bubbles: true }));
  if (inp.form) { if (inp.form.requestSubmit) inp.form.requestSubmit(); else inp.form.submit(); return 'ok'; }
  for (const t of ['keydown', 'keypress', 'keyup']) inp.dispatchEvent(new KeyboardEvent(t, { key: 'Enter', code: 'Enter', keyCode: 13, which: 13, bubbles: true }));
  return 'ok';
} catch (e) { return 'none'; } })()";

    /// <summary>The object behind an ENUMERATED element (#N) as a style-inlined HTML fragment made by the
    /// page's saver, so the copy holds its rendering outside the live page too. Empty when the element
    /// is gone or the saver didn't load this run.</summary>
    public static string GrabJs(int n) =>
        $@"(() => {{ try {{
  const el = (window.__llScoutEls || [])[{n - 1}]; if (!el || !globalThis.__LLGrab) return '';
  return globalThis.__LLGrab.styledHtml(el);
}} catch (e) {{ return ''; }} }})()";

    /// <summary>The picker script from the extension folder, flagged so its boot knows it runs in the
    /// scout ("ok" once it's in); null when the file isn't there or can't be read.</summary>
    public static string? PickerJs()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "chrome-extension", "picker.js");
            // The flag line comes first so the picker's boot sees it. The trailing ;'ok' makes the
            // script's last value "ok" once everything before it has run without throwing.
            return File.Exists(path) ? "globalThis.__LL_SCOUT__ = 1;\n" + File.ReadAllText(path) + "\n;'ok'" : null;
        }
        catch { return null; }
    }
}
