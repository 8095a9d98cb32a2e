using System;
using System.Diagnostics;
using System.IO;

namespace Recall;

/// <summary>
/// Opens a block the way its kind asks: a web or app link in its handler, a file in its default
/// program, a folder in Explorer, an app by its exe, and a picture-only block by its screenshot.
/// Holds no WPF, so the choice by kind (<see cref="KindOf"/>) can be checked on its own.
/// </summary>
public static class BlockOpener
{
    public enum Kind { None, Link, File, Folder, App, Shot }

    /// <summary>Why the last open fell back (e.g. the file moved, its folder opened instead); null when it went as asked.</summary>
    public static string? LastNote { get; private set; }

    /// <summary>Starts a process through the shell; tests and headless runs can replace it.</summary>
    public static Func<string, bool> Launch { get; set; } = target =>
    {
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        return true;
    };

    /// <summary>What an open of this block does, in order: a link in Target, an existing file or
    /// folder in Target, the app's exe, then the stored screenshot.</summary>
    public static Kind KindOf(Block b)
    {
        var t = b.Target;
        if (!string.IsNullOrWhiteSpace(t))
        {
            if (IsLink(t)) return Kind.Link;
            if (File.Exists(t)) return Kind.File;
            if (Directory.Exists(t)) return Kind.Folder;
        }
        if (!string.IsNullOrEmpty(b.ExePath) && File.Exists(b.ExePath)) return Kind.App;
        if (!string.IsNullOrEmpty(b.ScreenshotPath) && File.Exists(b.ScreenshotPath)) return Kind.Shot;
        return Kind.None;
    }

    /// <summary>True when the block has something of its own to reopen (not just its screenshot).</summary>
    public static bool HasReopenTarget(Block b) => KindOf(b) is Kind.Link or Kind.File or Kind.Folder or Kind.App;

    /// <summary>Opens the block; false when there is nothing to open or the shell refused.</summary>
    public static bool Open(Block b)
    {
        LastNote = null;
        var kind = KindOf(b);
        try
        {
            switch (kind)
            {
                case Kind.Link:
                case Kind.File:
                case Kind.Folder:
                    return Launch(b.Target);
                case Kind.App:
                    return Launch(b.ExePath);
                case Kind.Shot:
                    if (!string.IsNullOrWhiteSpace(b.Target) && !IsLink(b.Target))
                        LastNote = "its file is gone — showing the picture taken of it";
                    return Launch(b.ScreenshotPath!);
                default:
                    // A file that moved still has a folder: open that, and say so.
                    var dir = string.IsNullOrWhiteSpace(b.Target) || IsLink(b.Target) ? null : Path.GetDirectoryName(b.Target);
                    if (dir != null && Directory.Exists(dir))
                    {
                        LastNote = "the file is gone — opened its folder";
                        return Launch(dir);
                    }
                    return false;
            }
        }
        catch (Exception ex)
        {
            Log.Write($"[open] block {b.Id} ({kind}): {ex.Message}");
            LastNote = null;
            return false;
        }
    }

    /// <summary>Plays a media file in the default player; returns the player's name as shown to the user.</summary>
    public static string LaunchMedia(string file)
    {
        if (!Launch(file)) throw new InvalidOperationException("no player took " + Path.GetFileName(file));
        return "your default player";
    }

    /// <summary>A URL or an app link (scheme of two or more letters, so "C:\…" stays a path).</summary>
    static bool IsLink(string t)
    {
        int c = t.IndexOf(':');
        if (c < 2) return false;
        for (int i = 0; i < c; i++)
            if (!char.IsLetterOrDigit(t[i]) && t[i] != '+' && t[i] != '-' && t[i] != '.') return false;
        return true;
    }
}
