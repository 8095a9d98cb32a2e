using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Recall;

// Small shared helpers of the tile, rail, digest and waiting parts (MainWindow.BlockOpen,
// ChainUi, DigestAudit, Waiting, Music…), written from their callers.
public partial class MainWindow
{
    /// <summary>At most <paramref name="n"/> characters, with an ellipsis when cut.</summary>
    internal static string Trunc(string? s, int n)
    {
        s ??= "";
        return s.Length <= n ? s : s.Substring(0, Math.Max(0, n - 1)).TrimEnd() + "…";
    }

    /// <summary>A music list's name as people read it: the title without its 🎵/🎶 mark.</summary>
    internal static string ListName(string? title) => (title ?? "").Replace("🎵", "").Replace("🎶", "").Trim();

    /// <summary>Runs a store read on the worker store (BgStore), off the UI thread.</summary>
    private static Task<T> OffUi<T>(Func<Store, T> read) => Task.Run(() => BgStore.Use(read));

    /// <summary>A chain's accent: one of the chain palette's colours, fixed per chain id.</summary>
    private static Brush ChainAccentFor(long chainId) => ChainPalette[(int)(Math.Abs(chainId) % ChainPalette.Length)];

    /// <summary>The block lane on the active stage.</summary>
    private ChainVM? ActiveLane() => ActiveHost.Content as ChainVM;

    /// <summary>The viewed strip's ◀ ▶ show only when there is more to scroll that way.</summary>
    private void UpdateViewedArrows()
    {
        Dispatcher.BeginInvoke(() =>
        {
            ViewedLeft.Visibility = ViewedScroll.HorizontalOffset > 1 ? Visibility.Visible : Visibility.Collapsed;
            ViewedRight.Visibility = ViewedScroll.HorizontalOffset < ViewedScroll.ScrollableWidth - 1 ? Visibility.Visible : Visibility.Collapsed;
        }, DispatcherPriority.Loaded);
    }

    // ── the hover preview timer: a tile held under the mouse shows its preview ──
    private DispatcherTimer? _hoverTimer;
    private DispatcherTimer _hover => _hoverTimer ??= MakeHoverTimer();
    private DispatcherTimer MakeHoverTimer()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        t.Tick += (_, _) => { t.Stop(); ShowHover(); };
        return t;
    }

    // ── the Digester's pacing ──
    /// <summary>Asking waits 20 s after the last question so the model answers you first.</summary>
    private bool AskCooldown() => (DateTime.UtcNow - _lastAskAt).TotalSeconds < 20;

    /// <summary>Full Throttle: scheduled ("digest_turbo") or a sprint ("digest_turbo_now"),
    /// unless a failure parked it (TurboBackoff).</summary>
    private bool DigestTurbo()
        => (_store.GetSetting("digest_turbo") == "1" || _store.GetSetting("digest_turbo_now") == "1")
           && DateTime.Now >= _turboBackoffUntil;

    private static void TurboBackoff(TimeSpan span) => _turboBackoffUntil = DateTime.Now + span;

    /// <summary>Counts what the Digester did while you were away (away_digests, away_photos…).</summary>
    private void BumpAway(string key)
    {
        int n = int.TryParse(_store.GetSetting(key), out var v) ? v : 0;
        _store.SetSetting(key, (n + 1).ToString());
    }

    /// <summary>Remembers the last photos read while you were away ("b:id" or "f:path"), newest first, 20 kept.</summary>
    private void NoteAwayPhoto(string key)
    {
        var list = (_store.GetSetting("away_photo_keys") ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries).Where(k => k != key).Take(19).ToList();
        list.Insert(0, key);
        _store.SetSetting("away_photo_keys", string.Join("|", list));
    }

    // ── the waiting list's buttons and zoom ──
    /// <summary>A flat rounded button of the waiting card / big clock.</summary>
    private static Button WaitBtn(string text, string bg, string fg, Action click)
    {
        var b = new Button
        {
            Content = text, FontSize = 12.5, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0),
            Background = Ui.Brush(bg), Foreground = Ui.Brush(fg), BorderThickness = new Thickness(0), Cursor = Cursors.Hand,
            Focusable = false
        };
        b.Click += (_, e) => { e.Handled = true; click(); };
        return b;
    }

    /// <summary>The big clock's picture zoom (0.5–1.5), kept in "rem:piczoom".</summary>
    private double PicZoom
        => double.TryParse(_store.GetSetting("rem:piczoom"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var z)
            ? Math.Clamp(z, 0.5, 1.5) : 1;

    private void SetPicZoom(double z)
    {
        z = Math.Clamp(z, 0.5, 1.5);
        try { _store.SetSetting("rem:piczoom", z.ToString(System.Globalization.CultureInfo.InvariantCulture)); } catch { }
    }

    /// <summary>The widest a zoomed source is rendered: twice the shown width, never past PageMaxPx.</summary>
    private static int ZoomStep(int widthPx) => Math.Min(PageMaxPx, Math.Max(widthPx, widthPx * 2));

    /// <summary>A PDF's first page as a PNG <paramref name="widthPx"/> wide, from the page cache
    /// (DocPages renders it once per PDF version and width); null when it can't be drawn. The
    /// render runs on the pool so a UI-thread caller can wait for it.</summary>
    private static string? PageImageFor(string pdf, int widthPx, bool thumb)
    {
        try { return Task.Run(() => DocPages.PersistThumbnailAsync(pdf, widthPx)).GetAwaiter().GetResult(); }
        catch (Exception ex) { Log.Write("[waiting] page image: " + ex.Message); return null; }
    }

    /// <summary>A block's screenshot at <paramref name="widthPx"/>: the saved file when it is
    /// at least that wide, else the saved file as it is.</summary>
    private static string? ShotImageFor(Block b, int widthPx, bool thumb)
    {
        var shot = b.ScreenshotPath;
        if (string.IsNullOrEmpty(shot) || !File.Exists(shot)) return null;
        if (!thumb) return shot;
        var dir = Path.GetDirectoryName(shot)!;
        var t = Path.Combine(dir, "thumb_" + Path.GetFileName(shot));
        return File.Exists(t) ? t : shot;
    }

    /// <summary>Closes the big clock with a short fade; the field lets go of it when it was this one.</summary>
    private void SlamClose(Window? win)
    {
        if (win is null) return;
        if (ReferenceEquals(_waitBig, win)) _waitBig = null;
        var fade = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(160));
        fade.Completed += (_, _) => { try { win.Close(); } catch { } };
        win.BeginAnimation(OpacityProperty, fade);
    }
}
