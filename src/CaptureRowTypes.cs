namespace Recall;

/// <summary>One row of the capture menu: glyph, title, subtitle, the capture it starts, whether it is
/// a Pro row, and whether it opens the full capture card instead of capturing at once.</summary>
public sealed record CaptureRow(string Glyph, string Title, string Sub, CaptureKind Kind, bool Pro, bool FullPopup);

/// <summary>A keyword category on the category bar: its name, colour and the words that find its blocks.</summary>
public sealed record Category(string Name, string Color, string[] Keywords);

/// <summary>What a media session reports as playing: the link (when known), the show's name, the title,
/// the position and the duration in seconds (-1 when unknown).</summary>
public sealed record NowPlaying(string Url, string Show, string Title, int T, int Dur);
