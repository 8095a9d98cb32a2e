using System.IO;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Recall;

/// <summary>
/// While a call records, taps the system output (loopback of the speakers) and the default
/// communications microphone into two separate WAV files. Each file is paced by a wall clock:
/// when the captured data falls behind the elapsed time, the gap is padded with silence, so
/// both files stay aligned with the recording's timeline.
/// </summary>
public sealed class AudioTap : IDisposable
{
    public string? SystemWavPath { get; private set; }
    public string? MicWavPath { get; private set; }

    private WasapiLoopbackCapture? _sys;
    private WasapiCapture? _mic;
    private ClockedWavWriter? _sysWav, _micWav;

    /// <summary>
    /// Each source fails independently; a failed one leaves its path null and the other keeps
    /// recording.
    /// </summary>
    public void Start(string dir, bool micOnly = false)
    {
        // System loopback is optional; a null SystemWavPath means the recording is mic-only.
        if (!micOnly)
        try
        {
            _sys = new WasapiLoopbackCapture();
            SystemWavPath = Path.Combine(dir, "audio-system.wav");
            _sysWav = new ClockedWavWriter(SystemWavPath, _sys.WaveFormat);
            // The capture callback runs on NAudio's capture thread, hence the lock inside
            // ClockedWavWriter.
            _sys.DataAvailable += (_, e) => _sysWav.Write(e.Buffer, e.BytesRecorded);
            _sys.StartRecording();
        }
        catch (Exception ex)
        {
            Log.Write($"AudioTap system: {ex.Message}");
            _sys = null; SystemWavPath = null;
        }
        // Default communications microphone.
        try
        {
            var micDev = new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            _mic = new WasapiCapture(micDev);
            MicWavPath = Path.Combine(dir, "audio-mic.wav");
            _micWav = new ClockedWavWriter(MicWavPath, _mic.WaveFormat);
            _mic.DataAvailable += (_, e) => _micWav.Write(e.Buffer, e.BytesRecorded);
            _mic.StartRecording();
        }
        catch (Exception ex)
        {
            Log.Write($"AudioTap mic: {ex.Message}");
            _mic = null; MicWavPath = null;
        }
    }

    public List<string> Stop()
    {
        // Recording is stopped before the writers close so no further buffers arrive after the
        // final silence pad.
        try { _sys?.StopRecording(); } catch { }
        try { _mic?.StopRecording(); } catch { }
        _sysWav?.Dispose(); _micWav?.Dispose(); // padded with silence up to the elapsed time (at most 30 s) before being closed
        _sys?.Dispose(); _mic?.Dispose();
        _sys = null; _mic = null; _sysWav = null; _micWav = null;
        var paths = new List<string>();
        foreach (var p in new[] { SystemWavPath, MicWavPath })
            if (p is not null && File.Exists(p) && new FileInfo(p).Length > 8192) paths.Add(p);
        return paths;
    }

    public void Dispose() => Stop();

    /// <summary>Wall-clock-paced WAV writer — see the class summary for why this isn't plain sample-counting.</summary>
    private sealed class ClockedWavWriter : IDisposable
    {
        private readonly WaveFileWriter _w;
        private readonly WaveFormat _fmt;
        private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        private readonly object _lock = new();
        private long _written; // bytes actually in the file, zeros included
        private bool _dead;

        public ClockedWavWriter(string path, WaveFormat fmt)
        {
            _fmt = fmt;
            _w = new WaveFileWriter(path, fmt);
        }

        // Reused for every silence pad.
        private static readonly byte[] ZeroBlock = new byte[64 * 1024];

        private void WriteZeros(long bytes)
        {
            // Pads are trimmed to whole sample frames so channels never shift; e.g. a 16-bit
            // stereo BlockAlign of 4 turns 1030 bytes into 1028.
            bytes -= bytes % _fmt.BlockAlign;
            while (bytes > 0)
            {
                int n = (int)Math.Min(bytes, ZeroBlock.Length);
                _w.Write(ZeroBlock, 0, n);
                _written += n;
                bytes -= n;
            }
        }

        public void Write(byte[] buf, int count)
        {
            lock (_lock)
            {
                if (_dead) return;
                try
                {
                    // Target length is elapsed time times byte rate; e.g. 2.5 s at 192000 B/s
                    // gives 480000 bytes.
                    long targetBytes = (long)(_clock.Elapsed.TotalSeconds * _fmt.AverageBytesPerSecond);
                    targetBytes -= targetBytes % _fmt.BlockAlign;
                    long silence = targetBytes - (_written + count);
                    // Gaps of a quarter second or less are left alone, so ordinary callback jitter
                    // never inserts silence.
                    if (silence > _fmt.AverageBytesPerSecond / 4)
                        // Capped so a long capture gap (e.g. an endpoint change) can't
                        // synthesize a huge file over one event.
                        WriteZeros(Math.Min(silence, 30L * _fmt.AverageBytesPerSecond));
                    _w.Write(buf, 0, count);
                    _written += count;
                }
                catch { _dead = true; } // this stream is dropped rather than the whole capture going down
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _dead = true; // any Write the capture engine already queued becomes a no-op, not an in-flight torn write
                try
                {
                    long targetBytes = (long)(_clock.Elapsed.TotalSeconds * _fmt.AverageBytesPerSecond);
                    targetBytes -= targetBytes % _fmt.BlockAlign;
                    if (targetBytes > _written)
                        WriteZeros(Math.Min(targetBytes - _written, 30L * _fmt.AverageBytesPerSecond));
                }
                catch { }
                try { _w.Dispose(); } catch { }
            }
        }
    }
}
