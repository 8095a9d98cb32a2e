/*
 * Produces a javascript: bookmarklet and two pages that go with it, all by plain placeholder
 * replacement in constant templates. Script fills in the local capture address and the token, Href
 * turns that script into a bookmark URL, and InstallPage puts the URL into a draggable link. The
 * running bookmarklet posts a JSON capture to /capture with the token in an X-Recall-Token header.
 * If that request fails, it opens /grab-post with the payload in the URL fragment, which is the
 * case RelayPage's HTML is written for.
 */
namespace Recall;

/// <summary>
/// "⛏ ZalveMex Grab": a javascript: bookmark. Click it from the bookmarks bar, hover a picture or
/// paragraph, click — it POSTs to the local capture endpoint with the token in the script body.
/// </summary>
public static class GrabBookmarklet
{
    /// <summary>The bookmarklet body. Mouse, click and key events are captured so the page underneath
    /// stays inert while grabbing.</summary>
    private const string Js =
@"(()=>{
if(window.__llGrab){window.__llGrab();return;}
const H=""{{HOST}}"",T=""{{TOKEN}}"";
const BLOCK=new Set(""P IMG PICTURE VIDEO CANVAS SVG TABLE UL OL DL BLOCKQUOTE PRE FIGURE ARTICLE SECTION ASIDE MAIN DIV H1 H2 H3 H4 H5 H6 LI TD TH FORM NAV HEADER FOOTER CODE IFRAME"".split("" ""));
const mk=(css,txt)=>{const d=document.createElement(""div"");d.style.cssText=css;if(txt)d.textContent=txt;document.documentElement.appendChild(d);return d;};
const Z=""position:fixed;z-index:2147483647;pointer-events:none;"";
const box=mk(Z+""display:none;border-radius:3px;border:2px solid #2D6CDF;background:rgba(45,108,223,.13);box-shadow:0 0 0 1px rgba(255,255,255,.75);"");
const tag=mk(Z+""display:none;border-radius:3px;background:#2D6CDF;color:#fff;font:600 11px 'Segoe UI',Arial,sans-serif;padding:2px 8px;white-space:nowrap;"");
const hint=mk(Z+""left:50%;transform:translateX(-50%);bottom:14px;background:#1f2733;color:#fff;font:12px 'Segoe UI',Arial,sans-serif;padding:7px 14px;border-radius:16px;box-shadow:0 2px 10px rgba(0,0,0,.35);opacity:.94;"",""⛏ ZalveMex: click to grab · ↑ wider · ↓ narrower · Esc"");
let cur=null;const narrower=[];
const pickable=t=>{let el=t;while(el&&el!==document.body&&el!==document.documentElement){if(BLOCK.has((el.tagName||"""").toUpperCase()))return el;el=el.parentElement;}return t&&t!==document.documentElement?t:null;};
function outline(el){cur=el;if(!el){box.style.display=tag.style.display=""none"";return;}const r=el.getBoundingClientRect();box.style.display=""block"";box.style.left=r.left-2+""px"";box.style.top=r.top-2+""px"";box.style.width=r.width+""px"";box.style.height=r.height+""px"";tag.textContent=""<""+(el.tagName||""?"").toLowerCase()+"">  ""+Math.round(r.width)+""×""+Math.round(r.height);tag.style.display=""block"";tag.style.left=Math.max(4,r.left)+""px"";tag.style.top=(r.top>26?r.top-24:r.bottom+4)+""px"";}
const esc=s=>String(s).replace(/&/g,""&amp;"").replace(/</g,""&lt;"").replace(/>/g,""&gt;"").replace(/""/g,""&quot;"");
const meta=n=>{const e=document.querySelector('meta[name=""'+n+'""]')||document.querySelector('meta[property=""'+n+'""]');return e&&e.content?e.content.trim():"""";};
function footer(tn){const site=meta(""og:site_name"")||location.hostname;const author=meta(""author"")||meta(""article:author"");const canon=(document.querySelector('link[rel=""canonical""]')||{}).href||location.href;return '<hr><p><small>⛏ Grabbed &lt;'+esc(tn)+'&gt; from <a href=""'+esc(canon)+'"">'+esc(site)+'</a> — '+esc(document.title)+(author?'<br>Author: '+esc(author):'')+'<br>Captured: '+new Date().toLocaleString()+'</small></p>';}
function absHtml(el){if((el.tagName||"""").toUpperCase()===""IMG"")return '<img src=""'+esc(el.currentSrc||el.src)+'"" alt=""'+esc(el.alt||"""")+'"">';const c=el.cloneNode(true);const oa=el.querySelectorAll(""a[href]""),ca=c.querySelectorAll(""a[href]"");oa.forEach((a,i)=>ca[i]&&ca[i].setAttribute(""href"",a.href));const oi=el.querySelectorAll(""img""),ci=c.querySelectorAll(""img"");oi.forEach((im,i)=>{if(ci[i]){ci[i].setAttribute(""src"",im.currentSrc||im.src);ci[i].removeAttribute(""srcset"");}});return c.outerHTML||"""";}
function capture(t){const el=cur;if(!el)return;const tn=(el.tagName||""el"").toLowerCase();const isImg=tn===""img"";const link=!isImg&&t&&t.closest?t.closest(""a[href]""):null;let p;
if(link&&!/^javascript:/i.test(link.href))p={type:""link"",url:link.href,title:(link.innerText||link.title||document.title).trim().replace(/\s+/g,"" "").slice(0,80)};
else{const text=(el.innerText||el.alt||"""").trim();p={type:""pagetext"",url:location.href,title:""⛏ ""+(text||document.title).replace(/\s+/g,"" "").slice(0,66),html:absHtml(el)+footer(tn),text:text||document.title};
if(isImg&&(el.currentSrc||el.src)){p.imgSrc=el.currentSrc||el.src;p.title=""⛏ ""+(el.alt||document.title).replace(/\s+/g,"" "").slice(0,66);p.text=[el.alt,document.title+"" — ""+location.href].filter(Boolean).join(""  ·  "");}
else if(tn===""canvas""){try{p.png=el.toDataURL(""image/png"");p.type=""screenshot"";}catch(e){}}}
p.via=""bookmarklet"";send(p);}
function send(p){const body=JSON.stringify(p);
fetch(H+""/capture"",{method:""POST"",headers:{""Content-Type"":""application/json"",""X-Recall-Token"":T},body}).then(r=>r.json()).then(j=>toast(j&&j.ok?""✓ Captured to ""+(j.chain||""ZalveMex""):""✗ ""+((j&&j.error)||""Capture failed""),!!(j&&j.ok)))
.catch(()=>{const w=window.open(H+""/grab-post#""+encodeURIComponent(body),""_blank"",""popup,width=380,height=150"");toast(w?""✓ Sent to ZalveMex"":""✗ Pop-up blocked — allow pop-ups for this site"",!!w);});}
function toast(m,ok){const t=mk(Z+""left:50%;transform:translateX(-50%);bottom:52px;background:""+(ok?""#2E8B57"":""#C0453F"")+"";color:#fff;font:600 13px 'Segoe UI',Arial,sans-serif;padding:9px 18px;border-radius:18px;box-shadow:0 2px 10px rgba(0,0,0,.35);"",m);setTimeout(()=>{t.remove();destroy();},1300);}
const onMove=e=>{if(e.target!==box&&e.target!==tag){narrower.length=0;outline(pickable(e.target));}};
const onScroll=()=>outline(cur);
const onKey=e=>{if(e.key===""Escape""){e.preventDefault();e.stopImmediatePropagation();destroy();}else if(e.key===""ArrowUp""){e.preventDefault();e.stopImmediatePropagation();const p=cur&&cur.parentElement;if(p&&p!==document.body&&p!==document.documentElement){narrower.push(cur);outline(p);}}else if(e.key===""ArrowDown""){e.preventDefault();e.stopImmediatePropagation();if(narrower.length)outline(narrower.pop());}};
const swallow=e=>{e.preventDefault();e.stopImmediatePropagation();};
const onClick=e=>{swallow(e);capture(e.target);};
const EV=[""pointerdown"",""pointerup"",""mousedown"",""mouseup"",""auxclick"",""dblclick"",""contextmenu"",""dragstart""];
document.addEventListener(""mousemove"",onMove,true);document.addEventListener(""scroll"",onScroll,true);document.addEventListener(""keydown"",onKey,true);EV.forEach(n=>document.addEventListener(n,swallow,true));document.addEventListener(""click"",onClick,true);
const prevCur=document.documentElement.style.cursor;document.documentElement.style.cursor=""crosshair"";
function destroy(){document.removeEventListener(""mousemove"",onMove,true);document.removeEventListener(""scroll"",onScroll,true);document.removeEventListener(""keydown"",onKey,true);EV.forEach(n=>document.removeEventListener(n,swallow,true));document.removeEventListener(""click"",onClick,true);document.documentElement.style.cursor=prevCur;box.remove();tag.remove();hint.remove();delete window.__llGrab;}
window.__llGrab=destroy;
})();";

    /// <summary>Fallback page on the capture port: when the bookmarklet's own request fails it opens this
    /// in a pop-up, which reads the payload from its URL fragment and posts it with the token.</summary>
    private const string RelayHtml = @"<!doctype html><html><head><meta charset=""utf-8""><title>ZalveMex</title></head>
<body style=""font:600 15px 'Segoe UI',system-ui,Arial;background:#0F1522;color:#fff;margin:0;display:flex;align-items:center;justify-content:center;height:100vh"">
<div id=""m"">Sending to ZalveMex…</div>
<script>
(async()=>{const m=document.getElementById('m');try{const body=decodeURIComponent(location.hash.slice(1));
const r=await fetch('/capture',{method:'POST',headers:{'Content-Type':'application/json','X-Recall-Token':'{{TOKEN}}'},body});
const j=await r.json();m.textContent=j.ok?'✓ Captured to '+(j.chain||'ZalveMex'):'✗ '+(j.error||'failed');}
catch(e){m.textContent='✗ '+e.message;}setTimeout(()=>window.close(),900);})();
</script></body></html>";

    /// <summary>
    /// Only the token is filled in, because the page posts to the relative path /capture and so
    /// must be served from the capture port. The bookmarklet falls back here on any rejection in
    /// its fetch chain, whether a network error or a reply that isn't JSON. Browsers don't send the
    /// fragment with the request, so the payload after # reaches the server only through this
    /// page's own POST. The pop-up shows the outcome and closes itself 900 ms later in either case.
    /// </summary>
    public static string RelayPage(string token) => RelayHtml.Replace("{{TOKEN}}", token);


    public static string Script(int port, string token) =>
        Js.Replace("{{HOST}}", "http://127.0.0.1:" + port).Replace("{{TOKEN}}", token);

    /// <summary>
    /// A click inside an anchor whose href isn't javascript: is sent as type link, with its text
    /// collapsed and cut to 80 characters. Anything else is sent as pagetext: a clone with link and
    /// image URLs made absolute and srcset removed, plus a source footer. An image also adds
    /// imgSrc, and a canvas tries a PNG data URL to become a screenshot. Once a send finishes, a
    /// toast shows for 1.3 seconds and then destroy runs, so each grab is one-shot.
    /// EscapeDataString percent-encodes the whole script so it fits in one URL.
    /// </summary>
    public static string Href(int port, string token) => "javascript:" + System.Uri.EscapeDataString(Script(port, token));

    /// <summary>
    /// {{HREF}} goes inside a double-quoted href attribute, and because Href's output is fully
    /// percent-encoded it carries no raw quote or angle bracket to break the markup. The link's
    /// onclick returns false, so clicking it here does nothing; it has to be dragged or copied. The
    /// Copy button writes the same href to the clipboard and shows an alert if the clipboard call
    /// rejects. The last section offers a paragraph and an inline image, so both the pagetext path
    /// and the image path can be tried on this page.
    /// </summary>
    private const string InstallHtml = @"<!doctype html><html><head><meta charset=""utf-8""><title>ZalveMex Grab — install</title>
<style>
  *{box-sizing:border-box} body{margin:0;font-family:'Segoe UI',system-ui,Arial,sans-serif;background:#0F1522;color:#EAF1FB}
  .head{padding:22px 28px 6px;font-size:26px;font-weight:800}.head .l1{color:#fff}.head .l2{color:#E1662B}
  .wrap{max-width:760px;margin:0 auto;padding:10px 28px 40px}
  h1{font-size:22px;margin:14px 0 6px}p{line-height:1.55;color:#C7D3E3}
  .step{display:flex;gap:14px;align-items:flex-start;margin:16px 0;background:#141E33;border:1px solid #2A3A58;border-radius:14px;padding:16px 18px}
  .n{flex:0 0 32px;height:32px;border-radius:50%;background:#2D6CDF;color:#fff;font-weight:800;display:flex;align-items:center;justify-content:center}
  .big{display:inline-block;margin:6px 0;padding:14px 26px;border-radius:30px;font-weight:800;font-size:18px;color:#fff;text-decoration:none;cursor:grab;
       background:linear-gradient(135deg,#2D6CDF 0%,#5B3FE0 60%,#E1662B 130%);box-shadow:0 8px 22px rgba(15,21,34,.5);border:1.5px solid rgba(255,255,255,.25)}
  .big:active{cursor:grabbing}
  kbd{background:#1F2B44;border:1px solid #3A4C6E;border-radius:6px;padding:2px 7px;font-size:13px}
  button{background:#1F2B44;color:#EAF1FB;border:1px solid #3A4C6E;border-radius:10px;padding:8px 14px;font-weight:600;cursor:pointer}
  .try{margin-top:26px;background:#f1efe8;color:#1f2733;border-radius:14px;padding:18px 20px}
  .try h2{margin:0 0 8px;font-size:18px}.try p{color:#3a4553}
  .try img{width:180px;border-radius:8px;display:block;margin:8px 0}
  .ok{color:#7BD88F;font-weight:700}
</style></head><body>
<div class=""head""><span class=""l1"">Link</span><span class=""l2"">Lore</span> &nbsp;<span style=""font-size:15px;font-weight:600;color:#8A97A8"">⛏ Grab any part of a page — {{VER}}</span></div>
<div class=""wrap"">
  <h1>Install in ten seconds. No extension.</h1>
  <p>The grabber lives in a single bookmark. Click it on any page, hover the piece you want, click — it lands in ZalveMex.</p>

  <div class=""step""><div class=""n"">1</div><div>
    <b>Show your bookmarks bar</b> if it is hidden: press <kbd>Ctrl</kbd> + <kbd>Shift</kbd> + <kbd>B</kbd>.
  </div></div>
  <div class=""step""><div class=""n"">2</div><div>
    <b>Drag this button onto the bookmarks bar:</b><br>
    <a class=""big"" href=""{{HREF}}"" onclick=""return false"" title=""Drag me to the bookmarks bar"">⛏ ZalveMex Grab</a><br>
    <span style=""color:#8A97A8;font-size:13px"">Can't drag? <button id=""copy"">Copy the link</button> then right-click the bookmarks bar → <i>Add page…</i>, name it <b>ZalveMex Grab</b> and paste into the URL box.</span>
    <div id=""copied"" class=""ok"" style=""display:none;margin-top:6px"">✓ Copied — now add a bookmark and paste it as the URL.</div>
  </div></div>
  <div class=""step""><div class=""n"">3</div><div>
    <b>On any page:</b> click <b>⛏ ZalveMex Grab</b> on the bar, move over the part you want (it outlines as you go, <kbd>↑</kbd> widens, <kbd>↓</kbd> narrows), then click. <kbd>Esc</kbd> cancels.<br>
    <span style=""color:#8A97A8;font-size:13px"">A picture grabs the real image · a link saves the link · anything else keeps the HTML with where it came from.</span>
  </div></div>

  <div class=""try"">
    <h2>Try it right here</h2>
    <p>Click the bookmark you just added, then click this paragraph. It should land in ZalveMex's chain builder within a second.</p>
    <img alt=""ZalveMex test image"" src=""data:image/svg+xml;utf8,%3Csvg xmlns='http://www.w3.org/2000/svg' width='360' height='120'%3E%3Crect width='360' height='120' rx='14' fill='%232D6CDF'/%3E%3Ctext x='180' y='72' font-family='Segoe UI,Arial' font-size='34' font-weight='700' fill='white' text-anchor='middle'%3EZalveMex%3C/text%3E%3C/svg%3E"">
    <p>…and this image, to see a picture grab.</p>
  </div>
</div>
<script>
  document.getElementById('copy').onclick=async()=>{try{await navigator.clipboard.writeText(document.querySelector('.big').getAttribute('href'));document.getElementById('copied').style.display='block';}catch(e){alert('Copy failed: '+e.message);}};
</script>
</body></html>";

    /// <summary>
    /// The port and token flow through Href and Script, so the install link always carries exactly
    /// the address and token passed to this call. {{HREF}} is replaced before {{VER}}, and the
    /// version string goes into the heading text unescaped.
    /// </summary>
    public static string InstallPage(int port, string token, string version) =>
        InstallHtml.Replace("{{HREF}}", Href(port, token)).Replace("{{VER}}", version);
}
