using System.Reflection;
using System.Xml.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace Recall;

/// <summary>
/// Import (on-device): reads pages out of the locally-installed classic OneNote desktop app via its
/// COM API (OneNote.Application.GetHierarchy / GetPageContent). Only the classic desktop app works — the
/// Microsoft Store “OneNote for Windows 10” app exposes no API. Nothing leaves the PC.
/// </summary>
public sealed class OneNoteImport : IDisposable
{
    const string NS = "http://schemas.microsoft.com/office/onenote/2013/onenote";
    const int HsPages = 4, PiBinaryData = 1;
    readonly object _app;
    readonly Type _t;

    public OneNoteImport()
    {
        var t = Type.GetTypeFromProgID("OneNote.Application") ?? throw new InvalidOperationException("OneNote desktop app not found.");
        _app = Activator.CreateInstance(t) ?? throw new InvalidOperationException("Couldn't start OneNote.");
        _t = t;
    }

    public static bool IsAvailable() => Type.GetTypeFromProgID("OneNote.Application") != null;

    /// <summary>Every page in every notebook/section, with section + notebook names.</summary>
    public List<OnePage> ListPages()
    {
        // GetHierarchy fills its third argument by reference; an empty start ID asks for all
        // notebooks, and HsPages scopes the result down to page level.
        object[] p = { "", HsPages, null! };
        _t.InvokeMember("GetHierarchy", BindingFlags.InvokeMethod, null, _app, p);
        // A null out value becomes an empty string, which XDocument.Parse rejects, so a failed
        // call surfaces as an exception to the caller.
        var xml = p[2] as string ?? "";
        XNamespace ns = NS;
        var doc = XDocument.Parse(xml);
        var list = new List<OnePage>();
        foreach (var nb in doc.Descendants(ns + "Notebook"))
        {
            var nbName = (string?)nb.Attribute("name") ?? "OneNote";
            foreach (var pg in nb.Descendants(ns + "Page"))
            {
                // A page with no Section ancestor still gets listed, with an empty section name.
                var sec = pg.Ancestors(ns + "Section").FirstOrDefault();
                list.Add(new OnePage(nbName, sec?.Attribute("name")?.Value ?? "",
                    (string?)pg.Attribute("name") ?? "Untitled page", (string?)pg.Attribute("ID") ?? ""));
            }
        }
        return list;
    }

    /// <summary>Page content → plain text + embedded image bytes (pulled from inline &lt;Data&gt; base64).</summary>
    public (string text, List<byte[]> images) ReadPage(string pageId)
    {
        // Content comes back through the second slot; PiBinaryData asks for image bytes inline as
        // base64 so they can be read without another call.
        object[] p = { pageId, null!, PiBinaryData };
        _t.InvokeMember("GetPageContent", BindingFlags.InvokeMethod, null, _app, p);
        var xml = p[1] as string ?? "";
        XNamespace ns = NS;
        var doc = XDocument.Parse(xml);
        var sb = new System.Text.StringBuilder();
        // Each T element becomes one line; HTML tags are stripped and entities decoded, and blank
        // results are dropped.
        foreach (var t in doc.Descendants(ns + "T")) { var line = StripHtml(t.Value); if (!string.IsNullOrWhiteSpace(line)) sb.AppendLine(line); }
        var images = new List<byte[]>();
        foreach (var img in doc.Descendants(ns + "Image"))
        {
            var d = img.Element(ns + "Data");
            if (d != null && !string.IsNullOrWhiteSpace(d.Value))
                try { images.Add(Convert.FromBase64String(d.Value.Trim())); } catch { }
        }
        return (sb.ToString().Trim(), images);
    }

    /// <summary>onenote:// deep link to the page (nothing leaves the device).</summary>
    public string? PageLink(string pageId)
    {
        // The empty second argument requests a link to the page itself; any COM failure yields
        // null instead of throwing.
        try { object[] p = { pageId, "", null! }; _t.InvokeMember("GetHyperlinkToObject", BindingFlags.InvokeMethod, null, _app, p); return p[2] as string; }
        catch { return null; }
    }

    internal static string StripHtml(string html) => WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", "")).Trim();

    /// <summary>
    /// Releases the COM reference so this process stops holding the OneNote instance; a failed
    /// release is ignored.
    /// </summary>
    public void Dispose() { try { Marshal.ReleaseComObject(_app); } catch { } }
}

/// <summary>One OneNote page as the hierarchy lists it: its notebook, section, name and page ID.</summary>
public sealed record OnePage(string Notebook, string Section, string Name, string Id);
