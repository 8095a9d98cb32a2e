/*
 * Declares the libvlc C functions, callback delegate shapes and event ids that other code uses to
 * create a player, drive playback and receive frames, logs and events. Handles are raw nint
 * pointers the caller owns: media from libvlc_media_new_path is freed with libvlc_media_release
 * and players with libvlc_media_player_release. Any callback delegate handed to native code must
 * stay referenced by the caller for as long as libvlc may call it, or the garbage collector can
 * free it.
 */
using System.Runtime.InteropServices;

namespace Recall;

/// Thin P/Invoke over the bundled libvlc (rendering via the HWND target or
/// format/lock/unlock/display callbacks). No LibVLCSharp dependency.
internal static class Vlc {
    /// <summary>
    /// Native library name shared by the imports; on Windows DllImport resolves it to libvlc.dll.
    /// </summary>
    const string Lib = "libvlc";
    /// <summary>
    /// Event type ids passed as eventType to libvlc_event_attach; they must match libvlc's own
    /// numbering.
    /// </summary>
    internal enum Event
    {
        MediaPlayerPlaying = 260,
        MediaPlayerEndReached = 265,
        MediaPlayerEncounteredError = 266,
    }

    /// <summary>
    /// Receives a pointer to libvlc's event struct plus the userData given at attach time, and runs
    /// on a libvlc thread rather than the UI thread.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void EventCb(nint ev, nint userData); // (const libvlc_event_t*, void*)

    /// <summary>
    /// argv points to an array of argc UTF-8 C strings; the result is zero when the instance can't
    /// be created.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint libvlc_new(int argc, nint argv /* IntPtr[] of const char* */);

    /// <summary>
    /// utf8Path must be a nul-terminated UTF-8 buffer that the caller allocates and frees; the
    /// result is a new media reference.
    /// </summary>
    [DllImport("libvlc", EntryPoint = "libvlc_media_new_path", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint libvlc_media_new_path(nint inst, nint utf8Path);

    [DllImport("libvlc", EntryPoint = "libvlc_media_release", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void libvlc_media_release(nint media);

    /// <summary>
    /// Runs once the source format is known: it may rewrite the four-byte chroma and the width,
    /// height, pitch and line values, and returns the number of picture buffers, with zero refusing
    /// the format.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate uint VideoFormatCb(ref nint opaque, nint chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void VideoCleanupCb(nint opaque);

    /// <summary>
    /// The player takes its own reference to the media, so the media can be released after this
    /// call.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint libvlc_media_player_new_from_media(nint media);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void libvlc_media_player_release(nint mp);

    /// <summary>
    /// Returns 0 when playback is started and -1 on error; the actual start happens asynchronously.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int libvlc_media_player_play(nint mp);

    /// <summary>
    /// A nonzero doPause pauses and zero resumes.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void libvlc_media_player_set_pause(nint mp, int doPause);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void libvlc_media_player_stop(nint mp);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int libvlc_media_player_is_playing(nint mp);

    /// <summary>
    /// Times and lengths are in milliseconds and read -1 when no media is loaded.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern long libvlc_media_player_get_time(nint mp);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void libvlc_media_player_set_time(nint mp, long timeMs);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern long libvlc_media_player_get_length(nint mp);

    /// <summary>
    /// Volume is a percentage where 100 is normal; the result is 0 on success and -1 on error.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int libvlc_audio_set_volume(nint mp, int volume);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void libvlc_audio_set_mute(nint mp, int mute);

    /// <summary>
    /// HWND path: libvlc draws straight into the given window instead of calling back into managed
    /// code.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void libvlc_media_player_set_hwnd(nint mp, nint hwnd);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void libvlc_media_add_option(nint media, nint utf8Option); // "const char*"

    /// <summary>
    /// Pairs with libvlc_video_set_callbacks so managed code picks the frame format before any
    /// frame arrives.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void libvlc_video_set_format_callbacks(nint mp, VideoFormatCb setup, VideoCleanupCb cleanup);

    // Callback-rendering path.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint VideoLockCb(nint opaque, nint planes); // -> void* picture (we pass back as "picture" to unlock)

    /// <summary>
    /// Each lock is followed by unlock with the same picture value, and display then shows that
    /// picture.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void VideoUnlockCb(nint opaque, nint picture, nint planes);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void VideoDisplayCb(nint opaque, nint picture);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void libvlc_video_set_callbacks(nint mp, VideoLockCb lockCb, VideoUnlockCb unlock, VideoDisplayCb display, nint opaque);

    /// <summary>
    /// The va_list in args is only valid during the call, so the message must be formatted inside
    /// the callback.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void LogCb(nint data, int level, nint ctx, nint fmt, nint args); // varargs: we declare all as nint and read fmt+args via _vsnprintf

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void libvlc_log_set(nint inst, LogCb cb, nint data);

    /// <summary>
    /// Writes at most size bytes and returns a negative value when the text didn't fit, in which
    /// case the buffer may lack a terminating nul.
    /// </summary>
    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_vsnprintf")]
    internal static extern int _vsnprintf(byte[] buffer, nint size, nint fmt, nint args);

    /// <summary>
    /// The event manager belongs to the player and is not released on its own.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint libvlc_media_player_event_manager(nint mp);

    /// <summary>
    /// Returns 0 on success.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int libvlc_event_attach(nint em, int eventType, EventCb cb, nint userData);
}
