/*
 * Runs two jobs inside the main window. The first is a render probe that hides a panel's children
 * one at a time to find which one drives the render thread's load. The second is the Scout flow. A
 * ticked concept, checked for a Pro licence and a Gemini key, starts one ScoutRun, and
 * RunScoutAsync drives it. Each result site passes through ScoutSiteAsync, which reads the page's
 * sections, has Gemini pick one, captures it and ingests it into the run's chain. ScoutLanded then
 * keeps the block or sends it to review, and KeepScoutPick and RejectScoutPick later settle that
 * review.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Recall;

public partial class MainWindow
{
    /// <summary>Walks down from a panel, hiding one child at a time, to find the element that carries the render load.</summary>
    private async Task DrillAsync(FrameworkElement node, int renderId) {
        // Depth is capped at 14 levels, and each level narrows the search to the one child whose
        // hiding cut the load most.
        int level = 0;
        while (node is not null && level < 14) {
            // Checked again at each level because the awaits below give the user time to close the
            // panel mid-drill.
            if (!_slidOut) { Log.Write("[renderprobe] panel went away — drill stopped"); return; }
            var kids = new List<FrameworkElement>();
            CollectKids(node, 0, kids);
            if (kids.Count == 0) { Log.Write("[renderprobe] DRILL END — " + Label(node) + " has no children: IT is the redraw"); return; }
            // Baseline for this level. A render id missing from the sample reads as 0%.
            var pcts = await ThreadPct(4000);
            double basePct = pcts.GetValueOrDefault(renderId);
            Log.Write($"[renderprobe] level {level}: {Label(node)} — {kids.Count} child(ren), render {basePct:0}%");
            FrameworkElement best = null;
            double bestPct = double.MaxValue;
            // Only the first 14 children are tried. Each one is hidden, given 300 ms to settle,
            // then measured, and the finally block puts back its original visibility even when the
            // measure throws or is cancelled.
            foreach (var kid in kids.Take(14)) {
                var was = kid.Visibility;
                try {
                    kid.Visibility = Visibility.Hidden;
                    await Task.Delay(300);
                    double without = (await ThreadPct(4000)).GetValueOrDefault(renderId);
                    Log.Write($"[renderprobe]     without {Label(kid)}: {without:0}%");
                    // The lowest reading wins. On a tie, the earlier child stays the pick.
                    if (without < bestPct) { bestPct = without; best = kid; }
                } finally {
                    kid.Visibility = was;
                }
                await Task.Delay(300);
            }
            // Descends only when hiding the best child drops the load to 45% of baseline or less.
            // With a base of 60%, a best of 20% goes deeper (20 ≤ 27), while a best of 30% ends
            // the drill. With a 0% base, any positive reading ends it.
            if (best is null || bestPct > basePct * 0.45) {
                Log.Write($"[renderprobe] DRILL END at {Label(node)} — no single child carries it (best {(best is not null ? Label(best) : "-")} → {bestPct:0}% of base {basePct:0}%)");
                return;
            }
            node = best;
            level++;
        }
        // Reached only when the loop ran out of levels, not through any of the returns above.
        Log.Write("[renderprobe] DRILL END (depth limit) at " + (node is not null ? Label(node) : "-"));
    }

    private void ScoutTicked() {
        // The Pro gate is recorded through GateHit before the user is told.
        if (!Pro.IsActive(_store)) {
            Pro.GateHit(_store, "scout");
            Status.Text = "💎 🔭 Scout is a Pro feature — add your Pro key under Settings › Pro.";
            return;
        }
        // Takes ticked blocks from every rail, drops non-positive ids and machinery blocks, and
        // keeps at most 4. The first block's title heads the start log line.
        var concept = TickedBlocksAllRails().Select(v => v.Source).Where(b => b.Id > 0 && !Block.IsMachinery(b.Proc)).Take(4).ToList();
        if (concept.Count == 0) { Status.Text = "🔭 Tick the block that stands for what you want scouted first."; return; }
        StartScout(concept, sites: 4);
    }

    // A second tap while a sweep is underway does nothing and says so.
    private void StartScout(List<Block> concept, int sites, bool watchOnce = false) {
        // A finished run does not block a new one. Only a run whose Done is false is reopened
        // instead.
        var occupied = _scout;
        if (occupied is not null && !occupied.Done) {
            ShowScoutCard(occupied);
            Status.Text = "🔭 The scouts are still out for “" + (occupied.Name.Length > 0 ? occupied.Name : "your concept") + "” — one run at a time.";
            return;
        }
        // With no stored key, the user is sent to the key card and no run starts.
        var key = GeminiClient.KeyFrom(_store);
        if (key is null) {
            ShowGeminiCard(concept, false);
            Status.Text = "🔭 Scout runs on your own free Gemini key — paste it into this card, then 🔭 Scout again.";
            Log.Write("[scout] no Gemini key — sent to the key card");
            return;
        }
        // Closes the previous run's card at once, before _scout is overwritten, so no card is left
        // without its run.
        if (_scout?.Card is not null) CloseScoutCard(_scout, instant: true);   // never two of them
        var run = _scout = new ScoutRun { Concept = concept, WatchOnce = watchOnce };
        BuildScoutCard(run);
        Log.Write($"[scout] start — concept {string.Join(",", concept.Select(b => b.Id))} \"{Trunc(concept[0].Title ?? "", 60)}\", up to {sites} site(s)");
        // Fire-and-forget. All progress travels through the ScoutRun object and its card, not
        // through this call.
        _ = RunScoutAsync(run, key, sites);
    }

    /// <summary>One result window + Gemini's pick of the part worth keeping: frame it at its own size, shoot it, and land
    /// what Gemini points at as a block in the run's chain.</summary>
    private async Task ScoutSiteAsync(ScoutRun run, ScoutBrowser web, string picker, string key, string name, string lookingFor,
        WebHit hit, string rankWhy, ScoutRowUi row, CancellationToken ct, bool searched = false) {
        // Skipped on the searched retry, where the browser already holds the site's search
        // results. A page that won't load is still kept as a plain link block, landed at 0.4
        // confidence.
        if (!searched && !await web.LoadAsync(hit.Url, ct)) {
            ScoutEnsureChain(run);
            long savedId = ScoutIngest(run, new CapturePayload("link", hit.Url, "🔭 " + Trunc(hit.Title ?? "", 70), null, null, null, null, null, run.Name, "scout"), hit.Url);
            if (savedId <= 0) { run.Skipped++; ScoutRowState(row, "–", "#EEF0F4", "#7E8CA0", "the page wouldn't open"); return; }
            ScoutLanded(run, row, savedId, 0.4, (rankWhy.Length > 0 ? rankWhy : hit.Title) + " (the page wouldn't open — kept as a link)", hit.Url);
            return;
        }
        // Falls back to the hit's URL when the browser's address isn't http(s).
        var url = web.Url.StartsWith("http") ? web.Url : hit.Url;   // the page's address, not the search URL it may have bounced
        ScoutSay(run, "reading its sections…");
        // The quiet-list check runs after loading, on the address the browser actually reached.
        if (Privacy.OffLimitsUrl(url)) { run.Skipped++; ScoutRowState(row, "–", "#EEF0F4", "#7E8CA0", "off limits (your quiet list)"); return; }
        // Hide fixed and sticky layers (cookie banners, nags, bars) that would cover the page.
        await web.EvalStringAsync("""
            (() => { try {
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
            } catch (e) { return '0'; } })()
            """, ct);
        // The page's sections, numbered top to bottom, with their size, place and a cut of their text.
        var read = await web.EvalStringAsync("""
            (() => { try {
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
            } catch (e) { return '[]'; } })()
            """, ct) ?? "[]";
        // Anything that isn't a JSON array, such as a null result turned into "[]" or a script
        // error string, parses as an empty list.
        using var doc = JsonDocument.Parse(read.StartsWith('[') ? read : "[]");
        var sections = doc.RootElement.EnumerateArray().ToList();
        if (sections.Count == 0) { run.Skipped++; ScoutRowState(row, "–", "#EEF0F4", "#7E8CA0", "nothing on the page to keep"); return; }
        // Builds Gemini's prompt: the concept, the page title and URL, then one line per section.
        // A section line reads like "3. [section 800×400 at y=1200, 95 words, picture] Specs — …",
        // and the heading is prefixed only when the text doesn't already start with it.
        var askText = new StringBuilder();
        askText.AppendLine($"CONCEPT: {name} — {lookingFor}");
        askText.AppendLine($"PAGE: {web.Title}");
        askText.AppendLine(url);
        askText.AppendLine();
        askText.AppendLine("SECTIONS (top to bottom):");
        foreach (var s in sections) {
            var head = ScoutJson.Str(s, "head");
            var text = ScoutJson.Str(s, "text");
            var pic = s.TryGetProperty("img", out var imv) && imv.ValueKind == JsonValueKind.True;
            askText.AppendLine($"{ScoutJson.Num(s, "n"):0}. [{ScoutJson.Str(s, "tag")} {ScoutJson.Num(s, "w"):0}×{ScoutJson.Num(s, "h"):0} at y={ScoutJson.Num(s, "y"):0}, {ScoutJson.Num(s, "words"):0} words{(pic ? ", picture" : "")}] "
                + (head.Length > 0 && !text.StartsWith(head) ? head + " — " : "") + text);
        }
        ScoutSay(run, "☁ Gemini is picking the best part…");
        var askParts = new List<GeminiClient.Part> { new(askText.ToString()) };
        // Adds a JPEG shot of the page so Gemini sees the layout as well as the text.
        var thumb = await web.ShotAsync(null, true, ct);
        if (thumb is {Length: > 0}) askParts.Add(new GeminiClient.Part(null, thumb, "image/jpeg"));
        // An unparsable reply leaves picked null, so n and conf are 0 and the page counts as
        // having no pick.
        var picked = ScoutJson.Parse(await ScoutAskAsync(key, ScoutPickSystem, askParts, ct));
        // n is 1-based into the same numbered list that went into the prompt.
        int n = picked is { } ? (int)ScoutJson.Num(picked.Value, "section") : 0;
        // Confidence is clamped to 0..1, so an out-of-range reply can't skew the keep/review
        // choice.
        double conf = picked is { } ? Math.Clamp(ScoutJson.Num(picked.Value, "confidence"), 0.0, 1.0) : 0;
        var title = picked is { } ? ScoutJson.Str(picked.Value, "title") : "";
        var why = picked is { } ? ScoutJson.Str(picked.Value, "why") : "";
        Log.Write($"[scout] {Host(url)}: section {n}/{sections.Count} at {conf:P0} — \"{title}\" · {why}");
        // A short part with few numbers and no picture is only the page's headline.
        var headlineOnly = n >= 1 && n <= sections.Count && ScoutJson.Num(sections[n - 1], "words") < 25 && ScoutJson.Num(sections[n - 1], "nums") < 3
            && !(sections[n - 1].TryGetProperty("img", out var imgv) && imgv.ValueKind == JsonValueKind.True);
        // Replaces Gemini's reason so the row explains why the page was left behind.
        if (headlineOnly) why = "only the page's headline — nothing to keep";
        // A bad index, low confidence or a headline-only pick all count as no find.
        if (n < 1 || n > sections.Count || conf < ScoutFloor || headlineOnly) {
            // The site search is tried at most once per hit, because the recursive call passes
            // searched: true.
            if (!searched) {
                row.Sub.Text = "nothing on this page — searching the site itself…";
                ScoutSay(run, $"nothing here — searching {Host(url)} for “{Trunc(name, 30)}”…");
                // The retry reuses the same row and hit, so the result shows on the existing row.
                if (await web.SiteSearchAsync(name, ct)) { await ScoutSiteAsync(run, web, picker, key, name, lookingFor, hit, rankWhy, row, ct, searched: true); return; }
            }
            run.Skipped++;
            ScoutRowState(row, "–", "#EEF0F4", "#7E8CA0", why.Length > 0 ? "left behind — " + why : "nothing on this page fits");
            ScoutSay(run, "nothing here worth keeping — next site");
            return;
        }
        // Frame THAT part and shoot it — the picture the block will carry — and take its clean text too.
        await web.EvalStringAsync(ScoutBrowser.PlaceJs(n), ct);
        await Task.Delay(500, ct);
        var placed = ScoutJson.Parse(await web.EvalStringAsync(ScoutBrowser.PlaceJs(n), ct) ?? "");   // fresh measure after the page settled
        byte[] sectionPng = null; var sectionText = "";
        if (placed is { } pl) {
            sectionText = ScoutJson.Str(pl, "text");
            // Height is capped at 2400 px and the origin is clamped to non-negative, so the shot
            // rectangle stays on the page.
            var px = ScoutJson.Num(pl, "x"); var py = ScoutJson.Num(pl, "y"); var pw = ScoutJson.Num(pl, "w"); var ph = Math.Min(ScoutJson.Num(pl, "h"), 2400.0);
            // Cancellation is rethrown to end the run. Any other shot failure is only logged and
            // leaves sectionPng null.
            if (pw > 4 && ph > 4) try { sectionPng = await web.ShotAsync(new Rect(Math.Max(0, px), Math.Max(0, py), pw, ph), false, ct); } catch (OperationCanceledException) { throw; } catch (Exception e) { Log.Write("[scout] shot: " + e.Message); }
        }
        var htmlJson = "";
        // The section's markup is grabbed only when a picker script was supplied and it answered
        // "ok".
        if (picker is not null && await web.EvalStringAsync(picker, ct) == "ok") {
            var grabbed = await web.EvalStringAsync(ScoutBrowser.GrabJs(n), ct);
            htmlJson = grabbed ?? "";
        }
        var imgData = sectionPng is not null ? "data:image/png;base64," + Convert.ToBase64String(sectionPng) : "";
        // Uses Gemini's title, else the page title, cut to 70 characters.
        string blockTitle = $"🔭 {Trunc(title.Length > 0 ? title : web.Title ?? "", 70)}";
        // Called right before ingesting, so a chain deleted or renamed mid-site aborts before any
        // block is added.
        ScoutEnsureChain(run);
        ScoutSay(run, "capturing “" + Trunc(title.Length > 0 ? title : "it", 40) + "”…");
        // Picks the capture type in order. It is a webgrab when the grabbed JSON is longer than
        // SeamDwellMs, otherwise a screenshot when a section image exists, otherwise nothing (id
        // 0), which is counted as skipped.
        long id = htmlJson.Length > SeamDwellMs ? ScoutIngest(run, new CapturePayload("webgrab", url, blockTitle, imgData.Length > 0 ? imgData : null, htmlJson, sectionText, null, null, run.Name, "scout"), url)
                : sectionPng is not null ? ScoutIngest(run, new CapturePayload("screenshot", url, blockTitle, imgData, null, null, null, null, run.Name, "scout"), url)
                : 0;
        if (id <= 0) { run.Skipped++; ScoutRowState(row, "–", "#EEF0F4", "#7E8CA0", "couldn't capture it"); return; }
        ScoutLanded(run, row, id, conf, why.Length > 0 ? why : rankWhy, url);
        // The page's own best photo is tried only after the section itself has landed.
        await ScoutSitePictureAsync(run, web, url, conf, ct);
    }

    /// <summary>The page's own biggest photograph, if it has one worth keeping, saved as its own block.</summary>
    private async Task ScoutSitePictureAsync(ScoutRun run, ScoutBrowser web, string url, double conf, CancellationToken ct) {
        // Per-run caps: no more once 3 Google pictures or 6 page pictures are in.
        if (run.GooglePictures >= 3 || run.Pictures >= 6) return;
        try {
            var m = ScoutJson.Parse(await web.EvalStringAsync(
                """
                (() => { try {
                  const best = [...document.images]
                    .filter(i => /^https?:/.test(i.currentSrc || i.src) && !/gstatic\.|encrypted-tbn|google\.[a-z.]+\/(logos|images\/branding)/.test(i.currentSrc || i.src)
                                 && i.naturalWidth >= 480 && i.getBoundingClientRect().width >= 160)
                    .sort((a, b) => b.naturalWidth * b.naturalHeight - a.naturalWidth * a.naturalHeight)[0];
                  if (!best) return '';
                  const r = best.getBoundingClientRect();
                  return JSON.stringify({ src: best.currentSrc || best.src, alt: best.alt || '', w: best.naturalWidth, h: best.naturalHeight,
                                          x: r.left + scrollX, y: r.top + scrollY, cw: r.width, ch: r.height });
                } catch (e) { return ''; } })()
                """, ct) ?? "");
            // An empty or unparsable script result means the page has no qualifying photo.
            if (m is not { } photo) return;
            var host = Host(url);
            var alt = ScoutJson.Str(photo, "alt");
            ScoutSay(run, "saving the page's best picture…");
            // Gets its own row, so the picture's outcome shows apart from the section's.
            var prow = ScoutRow(run, host, "the page's best picture…", "🖼", "#FDEDEC", "#D93025", true);
            var png = await ScoutFetchPictureAsync(ScoutJson.Str(photo, "src"), url);
            if (png is null) { ScoutRowState(prow, "–", "#EEF0F4", "#7E8CA0", "its picture wouldn't come"); return; }
            ScoutEnsureChain(run);
            // Alt text becomes the title only when it is longer than 3 characters. Otherwise the
            // host is named.
            var titleText = "🔭 " + Trunc(alt.Length > 3 ? alt : "A picture from " + host, 70);
            // Saved as a screenshot capture whose image is the fetched data URL.
            long savedId = ScoutIngest(run, new CapturePayload("screenshot", url, titleText, png, null, null, null, null, run.Name, "scout"), url);
            if (savedId <= 0) { ScoutRowState(prow, "–", "#EEF0F4", "#7E8CA0", "couldn't save it"); return; }
            run.Pictures++;
            ScoutLanded(run, prow, savedId, conf, "the strongest picture on " + host, url);
        } catch (OperationCanceledException) { throw; } catch (ScoutChainGone) { throw; } catch (Exception ex) { Log.Write("[scout] site picture " + url + ": " + ex.Message); }
    }

    /// <summary>Fetches the picture through the capture server as a PNG data URL: null when it's too small, scaled down
    /// to 2400 px wide when it's wider.</summary>
    private static async Task<string?> ScoutFetchPictureAsync(string imgSrc, string page) {
        // Only addresses that start with "http" are fetched.
        if (string.IsNullOrWhiteSpace(imgSrc) || !imgSrc.StartsWith("http")) return null;
        // Fetching and decoding happen on a pool thread, off the UI thread.
        return await Task.Run(() => {
            var tagged = CaptureServer.ResolveImage(new CapturePayload("pagetext", page, "", null, null, null, null, null, null, null, null, imgSrc));
            // Anything the capture server didn't turn into a screenshot with image data counts as
            // no picture.
            if (tagged.Type != "screenshot" || string.IsNullOrEmpty(tagged.Png)) return null;
            try {
                // Strips the data-URL header up to the first comma. With no comma, the whole
                // string is decoded.
                var raw = Convert.FromBase64String(tagged.Png[(tagged.Png.IndexOf(',') + 1)..]);
                var frame = BitmapFrame.Create(new MemoryStream(raw), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                // Pictures under 300×200 px are treated as icons or thumbnails and dropped.
                if (frame.PixelWidth < 300 || frame.PixelHeight < 200) return null;
                // Pictures 2400 px wide or less are returned exactly as the server gave them.
                if (frame.PixelWidth <= 2400) return tagged.Png;
                // Uniform scale. For example, 3000×2000 gives s = 0.8 and a result of 2400×1600.
                var s = 2400.0 / frame.PixelWidth;
                var scaled = new TransformedBitmap(frame, new ScaleTransform(s, s));
                var png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(scaled));
                using var mem = new MemoryStream(); png.Save(mem);
                return "data:image/png;base64," + Convert.ToBase64String(mem.ToArray());
            } catch { return null; }
        });
    }

    /// <summary>Ingests a scout capture and returns its new block's id (0 when none came). A block that landed in some
    /// other chain is moved into this run's one.</summary>
    private long ScoutIngest(ScoutRun run, CapturePayload p, string url) {
        // Snapshot of the highest block id. The new block is found among the blocks after it.
        var before = _store.MaxBlockId();
        IngestCapture(p);
        // The last scout-made block after the snapshot is taken as this capture's.
        var block = _store.BlocksAfter(before).LastOrDefault(b => b.Proc == "scout");
        if (block is null) { Log.Write($"[scout] {p.Type} for {url} made no block"); return 0; }
        // Ingest may file the block under another chain with the same name, so it is pulled out of
        // every chain it joined and then added to this run's chain.
        if (!_store.IsInChain(run.ChainId, block.Id)) {
            foreach (var (chain, _) in _store.ChainsForBlocks([block.Id]))
                _store.RemoveBlocksFromChain(chain.Id, [block.Id]);
            _store.AddExistingToChain(run.ChainId, block.Id);
            Log.Write($"[scout] block {block.Id} landed in a namesake chain — moved to {run.ChainId}");
        }
        Log.Write($"[scout] {p.Type} block {block.Id} \"{Trunc(block.Title ?? "", 60)}\" ← {url}");
        return block.Id;
    }

    private void ScoutLanded(ScoutRun run, ScoutRowUi row, long id, double conf, string why, string url) {
        // The note is appended before the keep/review decision, so both kept and reviewed blocks
        // carry the run name, reason and confidence.
        _store.AppendNote(id, $"[🔭 {run.Name}: {why} · {conf:P0} sure]");
        row.BlockId = id; row.Url = url; row.Conf = conf;
        ScoutThumb(row, id);
        // At or above ScoutStrong, the block stays in the chain and is counted as kept.
        if (conf >= ScoutStrong) {
            run.Kept.Add((id, conf));
            ScoutRowState(row, "✓", "#E3F4EC", "#0F9D7A", $"{why}  ·  {conf:P0}");
            ScoutSay(run, $"✓ kept in the chain ({conf:P0} sure)");
            ScoutOrder(run);
            return;
        }
        // Not sure enough: out of the chain and into its review.
        _store.RemoveBlocksFromChain(run.ChainId, [id]);
        // Confidence is stored with the suggestion as a float.
        _store.AddDossierSuggestion(run.ChainId, id, (float)conf);
        run.Review++;
        ScoutRowState(row, "?", "#FFF4DE", "#C27C0E", $"{why}  ·  {conf:P0} — keep it?");
        ScoutSay(run, $"? only {conf:P0} sure — waiting for your review");
        ScoutReviewButtons(run, row);
        // Refreshes the second chain view only when it is showing this run's chain.
        if (_secondChainId == run.ChainId) RefreshSecondChain();
    }

    /// <summary>Throws ScoutChainGone when the run's chain was deleted or renamed.</summary>
    private void ScoutEnsureChain(ScoutRun run) {
        // A ChainId of 0 means no chain yet and passes. A missing chain gives a null title, which
        // never equals the name, so it throws.
        if (run.ChainId > 0 && _store.GetChain(run.ChainId)?.Title != run.Name) throw new ScoutChainGone();
    }

    /// <summary>
    /// Pending means the block still exists and is still among the chain's suggestions.
    /// </summary>
    private bool ScoutPickPending(long chainId, long blockId) => _store.GetBlock(blockId) is not null && _store.GetDossierSuggestions(chainId).Any(s => s.block.Id == blockId);

    public bool KeepScoutPick(long chainId, long blockId) {
        // Returns false when the chain is gone or the pick was already settled, so a stale click
        // does nothing.
        if (_store.GetChain(chainId) is null || !ScoutPickPending(chainId, blockId)) { Log.Write($"[scout] keep {blockId}: not waiting any more"); return false; }
        _store.AcceptDossierSuggestion(chainId, blockId);
        InvalidateDossierCache();
        // When the live run owns this chain, the pick counts as kept at a fixed 0.5 and the review
        // count drops but never below 0. Otherwise only the second chain view is refreshed.
        if (_scout is { } occupant && occupant.ChainId == chainId) { occupant.Kept.Add((blockId, 0.5)); occupant.Review = Math.Max(0, occupant.Review - 1); ScoutOrder(occupant); }
        else if (_secondChainId == chainId) RefreshSecondChain();
        Log.Write($"[scout] kept {blockId} in chain {chainId}");
        return true;
    }

    public void RejectScoutPick(long chainId, long blockId) {
        var block = _store.GetBlock(blockId);
        // Missing blocks and non-scout blocks are only rejected, with no URL remembered and no
        // deletion.
        if (block is null || block.Proc != "scout") { _store.RejectDossierSuggestion(chainId, blockId); return; }
        var key = ScoutUrlKey(ScoutUrlOf(block));
        if (key.Length > 0) {
            // A per-chain, newline-separated list of refused URL keys. Duplicates are skipped and
            // only the newest 500 are kept.
            var no = (_store.GetSetting("scout:no:" + chainId) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (!no.Contains(key)) no.Add(key);
            _store.SetSetting("scout:no:" + chainId, string.Join("\n", no.TakeLast(500)));
        }
        // The suggestion is removed first, so the chain count below only sees other chains.
        _store.RemoveDossierSuggestion(chainId, blockId);
        if (_store.ChainsForBlocks([blockId]).Count == 0) {   // only this chain ever wanted it: 'not this' is a clean no, not a re-ask
            Log.Write($"[scout] not this: deleting scout block [{blockId}] \"{Trunc(block.Title ?? "", 60)}\" ← {key}");
            _store.DeleteBlocks([blockId]);
        } else Log.Write($"[scout] not this: block {blockId} leaves chain {chainId}'s review (kept elsewhere, so not deleted) ← {key}");
        // Keeps the live run's pending-review count in step, never below 0.
        if (_scout is { } occupant && occupant.ChainId == chainId) occupant.Review = Math.Max(0, occupant.Review - 1);
        if (_secondChainId == chainId) RefreshSecondChain();
    }

    /// <summary>Reorders the run's chain, deferred to the dispatcher's background priority.</summary>
    private void ScoutOrder(ScoutRun run) => Dispatcher.BeginInvoke(() => ScoutOrderNow(run), DispatcherPriority.Background);
}
