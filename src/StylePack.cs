using System.Globalization;

namespace Recall;

/// <summary>
/// A named bundle of look + pacing + music defaults: News Explainer / Tech / Documentary.
/// Renderers fall back to their own defaults when no pack is given or a field holds its
/// "unset" value (<c>""</c> / <c>0</c>).
/// </summary>
public sealed record StylePack
{
    // -- look --
    /// <summary>Pack id (see <see cref="For"/>).</summary>
    public string Id { get; init; } = "news-explainer";
    /// <summary>
    /// Colour-balance shift on the red channel (shadows layer by pattern with Rh). Documentary .08,
    /// Tech -.05.
    /// </summary>
    public double Rs { get; init; }
    /// <summary>
    /// Colour-balance shift on the blue channel. Documentary -.12, Tech .10; negative warms the
    /// picture.
    /// </summary>
    public double Bs { get; init; }
    /// <summary>Hue-layer shift toward red. Doc .08; Tech .06; NewsExplainer .04.</summary>
    public double Rh { get; init; }
    /// <summary>Hue-layer shift on blue. Doc -.10; Tech .06.</summary>
    public double Bh { get; init; }
    /// <summary>Saturation lift: clears the grey cast. Default 1.12; the built-in packs override.</summary>
    public double Saturation { get; init; } = 1.12;
    /// <summary>Vignette angle in radians (0 = off).</summary>
    public double VignetteAngle { get; init; }
    /// <summary>Noise amplitude (0 = off).</summary>
    public double Grain { get; init; }
    /// <summary>An optional top/bottom bar framing.</summary>
    public bool Letterbox { get; init; }

    // -- pacing --
    /// <summary>Scene-transition alphabet. Default "fade"; the packs add slides, smooth sweeps,
    /// radial open and cover moves to give the cut rhythm its identity.</summary>
    public string[] Transitions { get; init; } = new[] { "fade" };
    /// <summary>Scene-transition duration seconds. Default 0.5; Doc 0.8; News 0.4; Tech 0.5.</summary>
    public double TransitionSec { get; init; } = 0.5;
    /// <summary>Black open/close, seconds.</summary>
    public double FadeSec { get; init; } = 0.5;
    /// <summary>
    /// Overridable per project through sp.pace.
    /// </summary>
    public VideoKit.Pace Pace { get; init; } = VideoKit.Pace.Medium;
    /// <summary>Ken-Burns zoom factor. Default 1.12; Doc 1.06, News 1.10, Tech 1.08.</summary>
    public double KenBurnsZoom { get; init; } = 1.12;
    /// <summary>Music bed level dB (sits under the narration). Default -19; Doc -18; News/Tech -19.</summary>
    public double MusicDb { get; init; } = -19;

    // -- music --
    /// <summary>Curated mood key preset ("" = engine-chosen; News "upbeat_corporate" / Tech "synthwave_electronic").</summary>
    public string MusicMood { get; init; } = "";

    // -- captions --
    /// <summary>Caption karaoke mode (News/Tech).</summary>
    public bool Karaoke { get; init; }

    // -- sfx bed --
    /// <summary>Subtle named SFX near transitions/headings (News/Tech).</summary>
    public bool Sfx { get; init; }

    // -- palette (0x-prefixed hex) --
    public string Grad0 { get; init; } = "0x0F172A";
    /// <summary>
    /// Second gradient stop, in the same 0x hex form as Grad0.
    /// </summary>
    public string Grad1 { get; init; } = "0x1E3A8A";
    /// <summary>
    /// Highlight colour; the defaults equal the NewsExplainer values.
    /// </summary>
    public string Accent { get; init; } = "0xF59E0B";

    /// <summary>The three built-ins; mood keys ride along as data.</summary>
    public static readonly StylePack Documentary = new()
    {
        Id = "documentary",
        Rs = 0.08,
        Bs = -0.12,
        Rh = 0.08,
        Bh = -0.10,
        Saturation = 1.05,
        VignetteAngle = 0.63,
        Grain = 9,
        Letterbox = true,
        Transitions = new[] { "fade", "dissolve" },
        TransitionSec = 0.8,
        Pace = VideoKit.Pace.Slow,
        KenBurnsZoom = 1.06,
        MusicDb = -18,
        MusicMood = "ambient_cinematic",
        Karaoke = false,
        Sfx = false,
        Grad0 = "0x0b1d3a",
        Grad1 = "0x143a6b",
        Accent = "0xE8D5B0",
    };

    /// <summary>
    /// Also the fallback for blank or unknown ids via Default.
    /// </summary>
    public static readonly StylePack NewsExplainer = new()
    {
        Id = "news-explainer",
        Rs = 0.03,
        Bs = -0.05,
        Rh = 0.04,
        Bh = -0.04,
        Saturation = 1.15,
        VignetteAngle = 0.52,
        Grain = 4,
        Letterbox = false,
        Transitions = new[] { "slideleft", "slideright", "smoothleft", "smoothright" },
        TransitionSec = 0.4,
        Pace = VideoKit.Pace.Fast,
        KenBurnsZoom = 1.10,
        MusicDb = -19,
        MusicMood = "upbeat_corporate",
        Karaoke = true,
        Sfx = true,
        Grad0 = "0x0F172A",
        Grad1 = "0x1E3A8A",
        Accent = "0xF59E0B",
    };

    /// <summary>
    /// Cool, saturated look: blue raised and red lowered, the reverse of Documentary.
    /// </summary>
    public static readonly StylePack Tech = new()
    {
        Id = "tech",
        Rs = -0.05,
        Bs = 0.10,
        Rh = 0.06,
        Bh = 0.06,
        Saturation = 1.2,
        VignetteAngle = 0.63,
        Grain = 6,
        Letterbox = false,
        Transitions = new[] { "smoothleft", "smoothright", "circleopen", "dissolve", "coverup" },
        TransitionSec = 0.5,
        Pace = VideoKit.Pace.Medium,
        KenBurnsZoom = 1.08,
        MusicDb = -19,
        MusicMood = "synthwave_electronic",
        Karaoke = true,
        Sfx = true,
        Grad0 = "0x0a0a12",
        Grad1 = "0x1a0b2e",
        Accent = "0x22D3EE",
    };

    /// <summary>Resolve a style-pack id (case-insensitive); "" / unknown → the NewsExplainer default.</summary>
    public static StylePack For(string? id) => (id ?? "").Trim().ToLowerInvariant() switch
    {
        "documentary" or "doc" => Documentary,
        "tech" or "technology" => Tech,
        "news" or "news-explainer" or "explainer" => NewsExplainer,
        _ => Default,
    };

    /// <summary>
    /// Alias so callers and For share one fallback; changing it changes unknown-id resolution.
    /// </summary>
    public static StylePack Default => NewsExplainer;

    /// <summary>The settings keys that ride on top of the pack (null/empty = use the pack).</summary>
    public static readonly string[] OverrideKeys = new[]
    {
        "sp.pace","sp.kenBurnsZoom","sp.transitionSec","sp.saturation","sp.vignette",
        "sp.grain","sp.letterbox","sp.musicDb","sp.karaoke","sp.sfx","sp.fade",
    };

    /// <summary>Remove every override so the next render uses the pure pack.</summary>
    public static void ClearOverrides(Store s)
    {
        // Empty string is the unset marker the readers below treat as "use the pack", so clearing
        // writes "" instead of deleting the key.
        foreach (var k in OverrideKeys) s.SetSetting(k, "");
    }

    /// <summary>The effective pack for a project = its selected pack overlaid with the per-project
    /// overrides in <see cref="OverrideKeys"/>.</summary>
    public static StylePack Effective(Store s)
    {
        // A local static function keeps it from capturing anything; the store comes in as a
        // parameter.
        static double? D(Store s, string k)
        {
            var v = s.GetSetting(k);
            // NumberStyles.Float with the invariant culture takes "1.5" but not "1,5"; unparseable
            // or empty text yields null, so a bad value quietly keeps the pack's own number.
            return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
        }
        static bool? B(Store s, string k)
        {
            var v = s.GetSetting(k);
            // Only the exact string "1" means true; any other non-empty value, including "true",
            // becomes false, and empty means "no override".
            return v is { Length: > 0 } ? v == "1" : null;
        }

        // Each override applies a non-destructive `with` copy, so the shared built-in instances
        // are never mutated by project settings.
        var p = For(s.GetSetting("stylePack"));
        // Pace bypasses the numeric parser: any non-blank text goes to VideoKit.ParsePace, and a
        // whitespace-only value counts as unset.
        if (!string.IsNullOrWhiteSpace(s.GetSetting("sp.pace"))) p = p with { Pace = VideoKit.ParsePace(s.GetSetting("sp.pace")) };
        if (D(s, "sp.kenBurnsZoom") is { } kz) p = p with { KenBurnsZoom = kz };
        if (D(s, "sp.transitionSec") is { } ts) p = p with { TransitionSec = ts };
        // sp.fade drives FadeSec, and sp.vignette drives VignetteAngle; the key names differ from
        // the property names.
        if (D(s, "sp.fade") is { } fa) p = p with { FadeSec = fa };
        if (D(s, "sp.saturation") is { } sat) p = p with { Saturation = sat };
        if (D(s, "sp.vignette") is { } vg) p = p with { VignetteAngle = vg };
        if (D(s, "sp.grain") is { } gr) p = p with { Grain = gr };
        if (B(s, "sp.letterbox") is { } lb) p = p with { Letterbox = lb };
        if (D(s, "sp.musicDb") is { } mdb) p = p with { MusicDb = mdb };
        if (B(s, "sp.karaoke") is { } kk) p = p with { Karaoke = kk };
        if (B(s, "sp.sfx") is { } sx) p = p with { Sfx = sx };
        return p;
    }
}
