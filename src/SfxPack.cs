using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Recall;

/// <summary>
/// Optional user-installed whoosh/boom samples for the effect layer. A person who owns
/// royalty-free FX drops files into <c>sfx/</c> inside the app data folder and one is layered
/// under each move that implies motion. Nothing ships here; with the folder empty the effect
/// is simply silent.
///
/// Naming (case-insensitive): anything starting with "whoosh", "swish" or "swoosh" is a move whoosh
/// (several give variety — <see cref="Whoosh"/> hands them out round-robin), "riser", "rise" or
/// "buildup" is a crescendo, "impact", "boom" or "hit" is the one big hit on a chapter title.
/// Files with the extensions wav, mp3, ogg, flac and m4a are found.
/// </summary>
public static class SfxPack
{
    private static readonly string DefaultDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TotalRecall", "sfx");

    private static readonly string[] Exts = { "wav", "mp3", "ogg", "flac", "m4a" };

    /// <summary>Where the samples live. Defaults to the sfx/ folder under LocalAppData\TotalRecall;
    /// an existing folder set here is used instead.</summary>
    public static string? OverrideDir { get; set; }

    private static string Dir
    {
        get
        {
            string? o = OverrideDir;
            // A blank or nonexistent override silently falls back to the default folder.
            return !string.IsNullOrWhiteSpace(o) && Directory.Exists(o) ? o : DefaultDir;
        }
    }

    private static IEnumerable<string> Files(params string[] stems)
    {
        // A missing folder yields nothing, so every lookup returns null and Available is false.
        if (!Directory.Exists(Dir)) yield break;
        // Stem order sets priority. FirstOrDefault prefers "riser" files over "rise" ones, and
        // each stem's extensions are tried in Exts order.
        foreach (string stem in stems)
            foreach (string ext in Exts)
                foreach (string f in Directory.EnumerateFiles(Dir, stem + "*." + ext))
                    yield return f;
    }

    private static List<string> Whooshes() => Files("whoosh", "swish", "swoosh").ToList();

    /// <summary>
    /// Only whooshes count here; a riser or impact alone does not make the pack available.
    /// </summary>
    public static bool Available => Whooshes().Count > 0;

    /// <summary>Move <paramref name="i"/>'s whoosh, cycling through however many you provided.</summary>
    public static string? Whoosh(int i)
    {
        // The folder is rescanned on every call, so samples added or removed while the app runs
        // take effect on the next move.
        var list = Whooshes();
        // Round-robin over the current files. With three whooshes, move 5 gets index 5 % 3 = 2 and
        // move 6 wraps back to index 0.
        return list.Count == 0 ? null : list[i % list.Count];
    }

    /// <summary>Crescendo into a chapter title.</summary>
    public static string? Riser() => Files("riser", "rise", "buildup").FirstOrDefault();

    /// <summary>The chapter hit itself.</summary>
    public static string? Impact() => Files("impact", "boom", "hit").FirstOrDefault();
}
