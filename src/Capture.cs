namespace Recall;

/// <summary>
/// Positional records compare by value; adding a parameter anywhere but the end with a default
/// would break existing positional calls.
/// </summary>
public sealed record CapturePayload(
    string Type, string Url, string Title,
    string? Png, string? Html, string? Text,
    string? Data = null, string? Name = null, string? Chain = null, string? Src = null,
    // Where an element was reached from and where a jump went, as reported by the page.
    string? To = null, string? ImgSrc = null, string? Via = null,
    // The screenshot's error text, if any. Optional and last, so positional
    // construction elsewhere is untouched.
    string? ShotError = null);

public static class CaptureRows
{
    /// <summary>The kind string → capture kind. Null for unknown strings,
    /// so callers pick their own default.</summary>
    public static CaptureKind? ToKind(string? kind) => kind switch
    {
        "program"  => CaptureKind.Program,
        "screen"   => CaptureKind.FullScreen,
        "box"      => CaptureKind.Box,
        "file"     => CaptureKind.Point,
        "element"  => CaptureKind.Element,
        "video"    => CaptureKind.Video,
        "youtube"  => CaptureKind.YouTube,
        "reminder" => CaptureKind.Reminder,
        _          => null,
    };

    /// <summary>
    /// The capture-target rows shown in the capture lists: label, kind string, tip,
    /// and an optional short text.
    /// </summary>
    public static readonly Row[] All =
    {
        new("Program / Application", "program", "Program / Application — click any program window; just that window is captured", "PROGRAM"),
        new("Box",                   "box",     "Partial screen — drag any size"),
        new("File",                   "file",    "A file — click it in Explorer"),
        new("Page",                 "element", "Page element — grab part of a web page"),
        new("Video",                 "video",   "Record the screen — video + audio; this row becomes ■ STOP while it runs"),
        new("YouTube",               "youtube", "YouTube — click any video; it's captured and you pick its chain"),
        new("Reminder",              "reminder", "Reminder — type what to remember, set when, then pick its chain"),
    };

    /// <summary>
    /// Short defaults to null so rows can omit it, as all but the first do.
    /// </summary>
    public sealed record Row(string Label, string Kind, string Tip, string? Short = null);
}
