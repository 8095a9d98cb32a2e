using System;
using System.IO;
using System.Media;
using System.Threading;

namespace Recall;

/// <summary>
/// Tiny built-in beep loop — NO external audio files. The bytes are
/// RIFF/WAV assembled by hand in C# at runtime (PCM 16-bit, 44100 Hz, mono).
/// `SoundPlayer` requires a seekable stream: the bytes are handed over in a
/// `MemoryStream`.
/// </summary>
public static class AlarmSound
{
    /// <summary>
    /// Each wav is built once on first use and reused afterwards.
    /// </summary>
    static byte[] _chirpWav;
    static byte[] _alarmWav;
    /// <summary>
    /// With one ring a minute, the alarm goes quiet on its own after at most ten rings.
    /// </summary>
    const int MaxRings = 10;
    static readonly TimeSpan RingEvery = TimeSpan.FromMinutes(1);
    /// <summary>
    /// A non-null timer is the one flag that an alarm is armed; StopAlarm clears it.
    /// </summary>
    static System.Threading.Timer _ringTimer;
    static int _ringsLeft;

    /// <summary>True while the alarm loop is currently ringing — the alert
    /// opens with this set so Enter STOPS it before dismissing.</summary>
    public static bool AlarmPlaying => _ringTimer != null;

    /// <summary>One short confirmation chirp, then silence.</summary>
    public static void Chirp()
    {
        try
        {
            // A fresh MemoryStream per play keeps each SoundPlayer reading from the start of the
            // bytes.
            if (_chirpWav == null) _chirpWav = BuildChirp();
            new SoundPlayer(new MemoryStream(_chirpWav)).Play();
        }
        catch { /* no sound device / silent build */ }
    }

    /// <summary>Start the alarm ring + repeat loop. Safe to call when one
    /// is already going — a second call tops the count back up instead of
    /// stacking a second ring.</summary>
    public static void StartAlarm()
    {
        try
        {
            if (_alarmWav == null) _alarmWav = BuildAlarm();
            // The count is refilled before the early return, so a repeat call extends an active
            // alarm to ten more rings.
            bool wasRinging = _ringTimer != null;
            _ringsLeft = MaxRings;
            if (wasRinging) return; // a ring is already armed — just topped up
            // Ring immediately, then repeat on a background tick — the audio is
            // one-shot (stops by itself at the end of the wav), so it never
            // overlaps itself.
            RingOnce();
            _ringTimer = new System.Threading.Timer(
                _ => { RingOnce(); },
                null,
                RingEvery,
                RingEvery);
        }
        catch { /* no sound device / silent build */ }
    }

    /// <summary>One ring of the beep loop, counting down the cap. Never closes
    /// or clicks anything — the only thing that can change runtime state is
    /// <see cref="StopAlarm"/> (called on dismiss, confirm, or this cap).</summary>
    static void RingOnce()
    {
        try
        {
            // Guards against a tick arriving after the count ran out but before the timer was
            // disposed.
            if (_ringsLeft <= 0) { StopAlarm(); return; }
            _ringsLeft--;
            new SoundPlayer(new MemoryStream(_alarmWav)).Play();
            // Stopping right after the last ring means no timer tick remains to find a zero count.
            if (_ringsLeft <= 0) StopAlarm(); // hit the cap — go quiet, stop forever
        }
        catch { /* no sound device */ }
    }

    /// <summary>Stops the alarm ring loop. A regular method — call from anywhere.</summary>
    public static void StopAlarm()
    {
        // Dispose is wrapped in try because a tick on another thread may call this at the same
        // moment.
        try { _ringTimer?.Dispose(); } catch { }
        _ringTimer = null;
        _ringsLeft = 0;
    }

    // Build a ~0.24 s two-beep chirp as an
    // in-memory RIFF/WAV byte[] (PCM 16-bit, 44100 Hz, mono).
    static byte[] BuildChirp()
    {
        var samples = new System.Collections.Generic.List<short>();
        // 0.09 s beep, 0.06 s gap, 0.09 s beep, about 0.24 s, or 3969 + 2646 + 3969 = 10584
        // samples.
        AppendBeep(samples, 44100, 880, 0.09, 0.4);
        AppendSilence(samples, 44100, 0.06);
        AppendBeep(samples, 44100, 880, 0.09, 0.4);
        return WriteWav(samples.ToArray(), 44100);
    }

    // Three short, louder beeps per ring; the repeat loop paces itself on top of that.
    static byte[] BuildAlarm()
    {
        var samples = new System.Collections.Generic.List<short>();
        // Each repeat is 0.14 s of tone and 0.1 s of silence, so one ring lasts about 0.72 s, well
        // inside the one-minute repeat.
        for (var i = 0; i < 3; i++)
        {
            AppendBeep(samples, 44100, 988, 0.14, 0.5);
            AppendSilence(samples, 44100, 0.1);
        }
        return WriteWav(samples.ToArray(), 44100);
    }

    static void AppendBeep(System.Collections.Generic.List<short> buf, int sr, double freq, double dur, double amp)
    {
        // Duration is cut to whole samples, e.g. 44100 × 0.09 = 3969.
        var n = (int)(sr * dur);
        for (var i = 0; i < n; i++)
        {
            var t = i / (double)sr;
            // A 5 ms linear fade in and out stops clicks at the edges; the envelope only reaches
            // 1.0 in the middle.
            var env = Math.Min(1.0, Math.Min(t, dur - t) / 0.005);
            var v = Math.Sin(2 * Math.PI * freq * t) * env * amp;
            // amp stays at or under 0.5, so the cast to short cannot overflow.
            buf.Add((short)(v * short.MaxValue));
        }
    }

    static void AppendSilence(System.Collections.Generic.List<short> buf, int sr, double dur)
    {
        for (var i = 0; i < (int)(sr * dur); i++) buf.Add(0);
    }

    // RIFF/WAV = a 44-byte header then raw little-endian 16-bit PCM samples.
    static byte[] WriteWav(short[] samples, int sampleRate)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // Two bytes per 16-bit mono sample.
        var dataLen = samples.Length * 2;
        // Writing char arrays stores single ASCII bytes, which is what these four-byte chunk tags
        // need.
        w.Write("RIFF".ToCharArray());
        // The RIFF size counts everything after this field: the 36 remaining header bytes plus the
        // data.
        w.Write(36 + dataLen);
        w.Write("WAVE".ToCharArray());
        w.Write("fmt ".ToCharArray());
        w.Write(16);                    // fmt chunk size
        w.Write((short)1);              // PCM
        w.Write((short)1);              // mono
        w.Write(sampleRate);
        w.Write(sampleRate * 2);        // byte rate
        w.Write((short)2);              // block align
        w.Write((short)16);             // bits per sample
        w.Write("data".ToCharArray());
        w.Write(dataLen);
        foreach (var s in samples) w.Write(s);
        w.Flush();
        return ms.ToArray();
    }
}
