using System.IO;
using System.Text.RegularExpressions;

namespace Recall;

/// <summary>Tells a personal photograph (something a camera took) from app clutter: screenshots,
/// icons, logos, cached web graphics.</summary>
public static class PhotoJudge
{
    static readonly Regex Clutter = new(
        @"screen\s?shot|screen_shot|captura|snip|\bicons?\b|_icon|icon_|logo|avatar|emoji|sticker|thumb|banner|wallpaper|favicon|sprite|clipart|" +
        @"[\\/](appdata|temp|tmp|cache|caches|program files( \(x86\))?|windows|node_modules)[\\/]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex CameraName = new(@"^(IMG|PXL|DSC|DSCN|DSCF|MVIMG|P\d{7}|\d{8}[_-]\d{6})", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>A path or title whose words mark it as not a photograph.</summary>
    public static bool Excluded(string pathOrTitle) => !string.IsNullOrEmpty(pathOrTitle) && Clutter.IsMatch(pathOrTitle);

    /// <summary>True for a camera photo: not excluded by its path, and its EXIF names a camera or
    /// a taken time, or its file name is a camera's.</summary>
    public static bool IsPersonal(string path)
    {
        if (string.IsNullOrEmpty(path) || Excluded(path)) return false;
        var tags = Exif.Read(path);
        if (tags != null && (!string.IsNullOrWhiteSpace(tags.GetValueOrDefault(Exif.Make)) || !string.IsNullOrWhiteSpace(tags.GetValueOrDefault(Exif.Model))
                             || tags.ContainsKey(Exif.DateTimeOriginal)))
            return true;
        return CameraName.IsMatch(Path.GetFileName(path));
    }
}
