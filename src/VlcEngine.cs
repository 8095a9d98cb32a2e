namespace Recall;

using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>VLC's engine, on demand. libvlc is fetched once, from its NuGet package,
/// into the local app folder; an installed VLC is used as a fallback.</summary>
public static class VlcEngine
{
    const string PackageUrl =
        "https://api.nuget.org/v3-flatcontainer/videolan.libvlc.windows/3.0.21/videolan.libvlc.windows.3.0.21.nupkg";

    // Held for the whole process — the log callback must stay rooted, or the GC eats a
    // function pointer that native code still calls.
    static IntPtr _vlc = IntPtr.Zero;
    /// <summary>
    /// Set before any attempt, so a failed load isn't retried on every access; DownloadAsync clears
    /// it.
    /// </summary>
    static bool _initTried;
    static Vlc.LogCb? _logCb;

    /// <summary>Where the engine lives. %LocalAppData%\TotalRecall\libvlc.</summary>
    public static string LocalDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TotalRecall", "libvlc");

    public static bool Available { get { EnsureInit(); return _vlc != IntPtr.Zero; } }

    internal static IntPtr Instance { get { EnsureInit(); return _vlc; } }

    static void EnsureInit()
    {
        // Not locked; meant for use from a single thread.
        if (_initTried) return;
        _initTried = true;
        // The downloaded engine first, then an installed VLC.
        foreach (var dir in new[] { LocalDir, @"C:\Program Files\VideoLAN\VLC" })
        {
            if (!File.Exists(Path.Combine(dir, "libvlc.dll"))) continue;
            try
            {
                // libvlccore is loaded first, so libvlc's dependency resolves from the same
                // folder.
                NativeLibrary.Load(Path.Combine(dir, "libvlccore.dll"));
                NativeLibrary.Load(Path.Combine(dir, "libvlc.dll"));
                // Zero arguments means default engine options.
                _vlc = Vlc.libvlc_new(0, IntPtr.Zero);
                if (_vlc != IntPtr.Zero)
                {
                    // The engine's own log — the only way to see WHY a video is silent.
                    _logCb = OnVlcLog;
                    Vlc.libvlc_log_set(_vlc, _logCb, IntPtr.Zero);
                    Log.Write($"VlcEngine: loaded libVLC from {dir}");
                    // The first folder that gives a working instance wins; a failing one leaves
                    // _vlc at zero and the next one is tried.
                    break;
                }
                Log.Write($"VlcEngine: {dir} loaded but libvlc_new returned null");
            }
            catch (Exception ex) { Log.Write($"VlcEngine: {dir} refused ({ex.Message})"); }
        }
    }

    static void OnVlcLog(IntPtr data, int level, IntPtr ctx, IntPtr fmt, IntPtr args)
    {
        try
        {
            // Messages longer than 1024 bytes are cut off; n can then exceed the buffer, hence the
            // Math.Min below.
            var buf = new byte[1024];
            // The native side fills in the printf-style format and its va_list.
            int n = Vlc._vsnprintf(buf, buf.Length, fmt, args);
            if (n <= 0) return;
            var s = Encoding.UTF8.GetString(buf, 0, Math.Min(n, buf.Length));
            // Everything at WARNING and above, plus the audio modules at any level.
            if (level >= 3 || s.Contains("audio", StringComparison.OrdinalIgnoreCase)
                           || s.Contains("aout", StringComparison.OrdinalIgnoreCase))
                Log.Write($"[vlc:{level}] {s}");
        }
        catch { }
    }

    /// <summary>Download and unpack the engine. <paramref name="progress"/> gets plain-
    /// English status lines; returns false if anything fails.</summary>
    public static async Task<bool> DownloadAsync(Action<string> progress)
    {
        try
        {
            Directory.CreateDirectory(LocalDir);
            var tmp = Path.Combine(LocalDir, "package.tmp");

            using (var http = new HttpClient())
            using (var resp = await http.GetAsync(PackageUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                // Missing Content-Length gives 0, which selects the progress message that has no
                // total.
                long total = resp.Content.Headers.ContentLength ?? 0;
                using var src = await resp.Content.ReadAsStreamAsync();
                using var dst = File.Create(tmp);
                var buf = new byte[64 * 1024];
                long got = 0;
                var lastTick = DateTime.MinValue;
                int n;
                // Streamed in 64 KB chunks so the package never sits in memory all at once.
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    got += n;
                    // Throttles progress to at most one call every half second; MinValue makes the
                    // first chunk report right away.
                    if ((DateTime.UtcNow - lastTick).TotalMilliseconds > 500)
                    {
                        lastTick = DateTime.UtcNow;
                        // Integer MB; for example 15 728 640 bytes shows as 15.
                        progress(total > 0
                            ? $"⬇ Fetching the VLC engine — {got / 1048576} / {total / 1048576} MB…"
                            : $"⬇ Fetching the VLC engine — {got / 1048576} MB…");
                    }
                }
            }

            progress("📦 Unpacking the VLC engine…");
            // Extraction runs off the calling thread to keep the UI responsive.
            await Task.Run(() =>
            {
                using var zip = ZipFile.OpenRead(tmp);
                foreach (var e in zip.Entries)
                {
                    const string prefix = "build/x64/";
                    var p = e.FullName.Replace('\\', '/');
                    // Only the x64 build files are kept; entries with an empty Name are directory
                    // records and are skipped.
                    if (!p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || e.Name.Length == 0) continue;
                    var rel = p.Substring(prefix.Length).Replace('/', Path.DirectorySeparatorChar);
                    var dest = Path.Combine(LocalDir, rel);
                    // The package holds nested plugin folders, which need their parent directories
                    // created first.
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    e.ExtractToFile(dest, overwrite: true);
                }
            });

            File.Delete(tmp);
            // Resetting both lets Available run EnsureInit again and pick up the new files.
            _initTried = false;          // next touch sees the new files
            // Any earlier instance is dropped without release.
            _vlc = IntPtr.Zero;
            progress(Available ? "✓ VLC engine ready." : "✗ The VLC engine didn't load — see the log.");
            return Available;
        }
        catch (Exception ex)
        {
            Log.Write("VlcEngine download: " + ex.Message);
            progress("✗ Couldn't fetch the VLC engine — check the internet connection and try again.");
            return false;
        }
    }
}

/// <summary>Plays one clip through VLC, rendering software frames into a WriteableBitmap
/// the player shows in a plain Image — so it stays inside the visual tree where every
/// transition and animation already works.</summary>
public sealed class VlcPlayback : IDisposable
{
    /// <summary>
    /// libvlc event type ids for media player playing, end reached and error.
    /// </summary>
    const int MediaPlayerPlaying = 0x104;
    const int MediaPlayerEndReached = 0x109;
    const int MediaPlayerEncounteredError = 0x10A;

    readonly IntPtr _mp;
    readonly Image _image;
    readonly System.Windows.Threading.Dispatcher _ui;
    readonly TimeSpan _startAt;

    IntPtr _buf;
    int _w, _h, _stride;
    WriteableBitmap? _wb;
    /// <summary>
    /// 0 or 1, switched with Interlocked because it is written on VLC's video thread and on the UI
    /// thread.
    /// </summary>
    int _copyQueued;             // backpressure: at most one UI copy pending
    bool _disposed;
    bool _seeked;

    // libvlc keeps only the callback POINTERS — these delegates must outlive the player,
    // or the GC frees the native stub and the next frame jumps into garbage.
    readonly Vlc.VideoFormatCb _fmtCb;
    readonly Vlc.VideoCleanupCb _cleanCb;
    readonly Vlc.VideoLockCb _lockCb;
    readonly Vlc.VideoDisplayCb _dispCb;
    readonly Vlc.EventCb _eventCb;
    readonly int _maxHeight;

    public FrameworkElement Visual => _image;

    // ── events (UI thread) ─────────────────────────────────────────────
    public event Action? Opened;   // first frame is ready — Visual has a Source
    public event Action? Ended;
    public event Action? Failed;

    /// <summary>
    /// libvlc reports playing as 1.
    /// </summary>
    public bool IsPlaying => !_disposed && Vlc.libvlc_media_player_is_playing(_mp) == 1;

    public TimeSpan Position
    {
        // get_time returns -1 when no media is active; it is clamped to zero.
        get => _disposed ? TimeSpan.Zero : TimeSpan.FromMilliseconds(Math.Max(0, Vlc.libvlc_media_player_get_time(_mp)));
        set { if (!_disposed) Vlc.libvlc_media_player_set_time(_mp, (long)value.TotalMilliseconds); }
    }

    public TimeSpan? Duration
    {
        get
        {
            if (_disposed) return null;
            long ms = Vlc.libvlc_media_player_get_length(_mp);
            // The length is 0 or negative while unknown, which gives null.
            return ms > 0 ? TimeSpan.FromMilliseconds(ms) : null;
        }
    }

    int _volume = 70;
    public double Volume
    {
        get => _volume / 100.0;
        set
        {
            // Example: 0.456 becomes 45; values outside 0 to 1 are clamped.
            _volume = (int)Math.Clamp(value * 100, 0, 100);
            if (!_disposed) Vlc.libvlc_audio_set_volume(_mp, _volume);
        }
    }

    public VlcPlayback(string path, TimeSpan startAt, int maxHeight = 720)
    {
        if (!VlcEngine.Available) throw new InvalidOperationException("VLC engine not loaded");

        // Events and frames are marshalled to the application's dispatcher, so an Application has
        // to exist.
        _ui = Application.Current.Dispatcher;
        _startAt = startAt;
        // The surface height stays between 144 and 720 whatever the caller passes.
        _maxHeight = Math.Clamp(maxHeight, 144, 720);
        _image = new Image { Stretch = Stretch.Uniform, SnapsToDevicePixels = true };
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.Linear);

        // libvlc takes the path as UTF-8, and it is freed once the media has been created.
        var pathUtf8 = Marshal.StringToCoTaskMemUTF8(path);
        IntPtr media;
        try { media = Vlc.libvlc_media_new_path(VlcEngine.Instance, pathUtf8); }
        finally { Marshal.FreeCoTaskMem(pathUtf8); }
        if (media == IntPtr.Zero) throw new InvalidOperationException("libvlc_media_new_path failed");
        AddOption(media, ":avcodec-hw=any");                // GPU decode where helpful
        AddOption(media, ":input-fast-seek");               // start at the slot's begin without decoding from 0
        _mp = Vlc.libvlc_media_player_new_from_media(media);
        Vlc.libvlc_media_release(media);           // the player keeps its own reference
        if (_mp == IntPtr.Zero) throw new InvalidOperationException("media_player_new failed");

        // Each delegate is kept in a field before its pointer goes to native code.
        _fmtCb = VideoFormat;
        _cleanCb = CleanupVideo;
        _lockCb = LockVideo;
        _dispCb = DisplayVideo;
        Vlc.libvlc_video_set_format_callbacks(_mp, _fmtCb, _cleanCb);
        // A null unlock callback means nothing needs to happen after a frame has been written.
        Vlc.libvlc_video_set_callbacks(_mp, _lockCb, null, _dispCb, IntPtr.Zero);

        _eventCb = OnVlcEvent;
        var em = Vlc.libvlc_media_player_event_manager(_mp);
        Vlc.libvlc_event_attach(em, MediaPlayerPlaying, _eventCb, IntPtr.Zero);
        Vlc.libvlc_event_attach(em, MediaPlayerEndReached, _eventCb, IntPtr.Zero);
        Vlc.libvlc_event_attach(em, MediaPlayerEncounteredError, _eventCb, IntPtr.Zero);
    }

    public void Play() { if (!_disposed) Vlc.libvlc_media_player_play(_mp); }
    public void Pause() { if (!_disposed) Vlc.libvlc_media_player_set_pause(_mp, 1); }
    public void Resume() { if (!_disposed) Vlc.libvlc_media_player_set_pause(_mp, 0); }

    static void AddOption(IntPtr media, string option)
    {
        var p = Marshal.StringToCoTaskMemUTF8(option);
        try { Vlc.libvlc_media_add_option(media, p); }
        finally { Marshal.FreeCoTaskMem(p); }
    }

    void OnVlcEvent(IntPtr evPtr, IntPtr userData)
    {
        // Only the type is read here, on VLC's thread, because the event struct isn't valid once
        // the callback returns.
        int type = Marshal.ReadInt32(evPtr);        // the type is the first field of the struct
        _ui.BeginInvoke(new Action(() =>
        {
            if (_disposed) return;
            switch (type)
            {
                case MediaPlayerPlaying:
                    // Unmute and apply the volume once playback has actually started.
                    Vlc.libvlc_audio_set_mute(_mp, 0);
                    int volRc = Vlc.libvlc_audio_set_volume(_mp, _volume);
                    Log.Write($"VlcPlayback: playing — volume {_volume} applied (rc={volRc})");
                    // _seeked makes the seek happen once, even if Playing fires again after a
                    // pause.
                    if (!_seeked && _startAt > TimeSpan.Zero)
                    {
                        _seeked = true;
                        // Jump to the slot's begin once, as soon as playback starts.
                        Vlc.libvlc_media_player_set_time(_mp, (long)_startAt.TotalMilliseconds);
                    }
                    break;
                case MediaPlayerEndReached:
                    Ended?.Invoke();
                    break;
                case MediaPlayerEncounteredError:
                    Failed?.Invoke();
                    break;
            }
        }));
    }

    /// <summary>
    /// Runs on VLC's thread whenever the format is set or changes; it picks RV32 and the surface
    /// size.
    /// </summary>
    uint VideoFormat(ref IntPtr opaque, IntPtr chroma, ref uint width, ref uint height,
                     ref uint pitches, ref uint lines)
    {
        // RV32 is 4 bytes per pixel, matching Bgr32 and the stride of width × 4.
        Marshal.Copy(new[] { (byte)'R', (byte)'V', (byte)'3', (byte)'2' }, 0, chroma, 4);

        // The height cap keeps a 1080p/2K source from allocating megabytes per frame.
        if (height > (uint)_maxHeight)
        {
            // Example: 1920×1080 with a cap of 720 gives k ≈ 0.667, so the surface is 1280×720.
            double k = (double)_maxHeight / height;
            width = (uint)(width * k) & ~1u;      // keep dimensions even
            height = (uint)_maxHeight & ~1u;
        }
        Log.Write($"VlcPlayback: surface {width}x{height}");
        _w = (int)width; _h = (int)height; _stride = _w * 4;
        pitches = (uint)_stride;
        lines = (uint)_h;
        // A format change reallocates, so the old buffer is freed first.
        if (_buf != IntPtr.Zero) Marshal.FreeHGlobal(_buf);
        _buf = Marshal.AllocHGlobal(_stride * _h);

        // The WriteableBitmap has to be created on the UI thread, which is also where Opened
        // fires.
        _ui.BeginInvoke(new Action(() =>
        {
            if (_disposed) return;
            _wb = new WriteableBitmap(_w, _h, 96, 96, PixelFormats.Bgr32, null);
            _image.Source = _wb;
            Opened?.Invoke();
        }));
        // A nonzero return tells libvlc to use one picture buffer.
        return 1;
    }

    void CleanupVideo(IntPtr opaque)
    {
        if (_buf != IntPtr.Zero) { Marshal.FreeHGlobal(_buf); _buf = IntPtr.Zero; }
    }

    IntPtr LockVideo(IntPtr opaque, IntPtr planes)
    {
        // Every frame is decoded into the same single buffer, which the UI copies out later.
        Marshal.WriteIntPtr(planes, _buf);
        return IntPtr.Zero;
    }

    void DisplayVideo(IntPtr opaque, IntPtr picture)
    {
        // Coalesced: if the UI hasn't caught up, this frame is skipped, not queued.
        if (Interlocked.Exchange(ref _copyQueued, 1) == 1) return;
        _ui.BeginInvoke(new Action(() =>
        {
            // The flag is cleared before copying, so a frame that arrives mid-copy queues the next
            // one.
            Interlocked.Exchange(ref _copyQueued, 0);
            if (_disposed || _wb == null || _buf == IntPtr.Zero) return;
            // The buffer can change mid-copy, so a frame may tear; it is not cloned.
            _wb.WritePixels(new Int32Rect(0, 0, _w, _h), _buf, _stride * _h, _stride);
        }), System.Windows.Threading.DispatcherPriority.Render);
    }

    /// <summary>Stop joins VLC's threads and can block for a few hundred
    /// milliseconds, so the teardown runs on a background thread; the delegates
    /// stay rooted until it completes.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        // Later calls and queued UI callbacks see this flag and do nothing.
        _disposed = true;
        // The handle is copied so the background task doesn't depend on the object's state.
        var mp = _mp;
        Task.Run(() =>
        {
            try { Vlc.libvlc_media_player_stop(mp); Vlc.libvlc_media_player_release(mp); }
            catch { }
            GC.KeepAlive(_fmtCb); GC.KeepAlive(_cleanCb); GC.KeepAlive(_lockCb);
            GC.KeepAlive(_dispCb); GC.KeepAlive(_eventCb);
        });
    }
}
