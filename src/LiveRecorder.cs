using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Recall;

/// <summary>
/// The live take's recorder: ffmpeg records the webcam (DirectShow), the screen (gdigrab) or the screen
/// with the webcam in a corner, with the microphone, into an MP4 in temp. Stop asks ffmpeg to finish
/// (it writes 'q'), then optionally trims the first and last moments (the click that started and
/// stopped it); <see cref="Final"/> is the finished file or null when nothing was captured.
/// </summary>
public sealed class LiveRecorder
{
    public enum Mode { Webcam, Screen, Pip }

    /// <summary>What the live-record page hands over.</summary>
    public sealed class Settings
    {
        public Mode Mode { get; set; } = Mode.Webcam;
        public string? Cam { get; set; }
        public string? Mic { get; set; }
        public System.Drawing.Rectangle Monitor { get; set; }
        public string PipCorner { get; set; } = "br";
        public double PipSize { get; set; } = 0.22;
        public int ResH { get; set; } = 1080;
        public int Fps { get; set; } = 30;
        public double MicBoostDb { get; set; }
        public int CountdownSec { get; set; } = 3;
        public int MaxSec { get; set; }
        public bool Teleprompter { get; set; }
        public string TeleText { get; set; } = "";
        public double TeleSpeed { get; set; } = 40;
        public double TeleFont { get; set; } = 28;
        public bool Loudnorm { get; set; }
        public bool TrimEdges { get; set; }
    }

    private Process? _proc;
    private string? _file;
    private Settings? _s;
    private readonly Stopwatch _clock = new();
    private readonly StringBuilder _err = new();
    private bool _stopped;

    /// <summary>The finished take, or null when nothing was captured.</summary>
    public string? Final { get; private set; }
    /// <summary>How long the take ran.</summary>
    public double Seconds { get; private set; }

    /// <summary>The DirectShow cameras and microphones ffmpeg can see.</summary>
    public static (List<string> Cams, List<string> Mics) ListDevices()
    {
        var cams = new List<string>(); var mics = new List<string>();
        if (VideoKit.FfmpegPath.Length == 0) return (cams, mics);
        var psi = new ProcessStartInfo(VideoKit.FfmpegPath, "-hide_banner -list_devices true -f dshow -i dummy")
        { RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(psi)!;
        var text = p.StandardError.ReadToEnd();
        p.WaitForExit(8000);
        ParseDevices(text, cams, mics);
        return (cams, mics);
    }

    /// <summary>Reads ffmpeg's dshow device list: both the older layout (a "video devices" heading,
    /// then names) and the newer one (each name tagged "(video)" or "(audio)"); alternative names skipped.</summary>
    public static void ParseDevices(string text, List<string> cams, List<string> mics)
    {
        List<string>? section = null;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Contains("DirectShow video devices", StringComparison.OrdinalIgnoreCase)) { section = cams; continue; }
            if (line.Contains("DirectShow audio devices", StringComparison.OrdinalIgnoreCase)) { section = mics; continue; }
            if (line.Contains("Alternative name", StringComparison.OrdinalIgnoreCase)) continue;
            var m = Regex.Match(line, "\"([^\"]+)\"\\s*(\\((video|audio|none)\\))?");
            if (!m.Success) continue;
            var name = m.Groups[1].Value;
            var list = m.Groups[3].Value switch { "video" => cams, "audio" => mics, "none" => null, _ => section };
            if (list != null && !list.Contains(name)) list.Add(name);
        }
    }

    /// <summary>Starts recording with these settings.</summary>
    public void Start(Settings s)
    {
        if (VideoKit.FfmpegPath.Length == 0) throw new InvalidOperationException("ffmpeg isn't installed");
        _s = s;
        _file = Path.Combine(Path.GetTempPath(), $"zalvemex-take-{DateTime.Now:yyyyMMdd-HHmmss}.mp4");
        var psi = new ProcessStartInfo(VideoKit.FfmpegPath, BuildArgs(s, _file))
        { RedirectStandardInput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        _proc = Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg didn't start");
        _proc.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_err) { _err.AppendLine(e.Data); if (_err.Length > 8000) _err.Remove(0, 4000); } };
        _proc.BeginErrorReadLine();
        _clock.Restart();
        // ffmpeg quits at once on a device it can't open: report that as a failed start.
        if (_proc.WaitForExit(700))
            throw new InvalidOperationException("ffmpeg stopped at once: " + LastError());
        Log.Write($"[live] recording {s.Mode} → {_file}");
    }

    /// <summary>Ends the take (once): ffmpeg finishes the file, then the edges are trimmed if asked.</summary>
    public void Stop()
    {
        if (_stopped || _proc == null) return;
        _stopped = true;
        Seconds = _clock.Elapsed.TotalSeconds;
        try
        {
            if (!_proc.HasExited) { _proc.StandardInput.Write('q'); _proc.StandardInput.Flush(); }
            if (!_proc.WaitForExit(15000)) { _proc.Kill(true); _proc.WaitForExit(3000); }
        }
        catch (Exception ex) { Log.Write("[live] stop: " + ex.Message); }
        if (_file == null || !File.Exists(_file) || new FileInfo(_file).Length == 0)
        {
            Log.Write("[live] nothing captured: " + LastError());
            return;
        }
        Final = _file;
        if (_s?.TrimEdges == true && Seconds > 2)
        {
            var trimmed = Path.ChangeExtension(_file, ".trim.mp4");
            var keep = (Seconds - 2 * TrimSec).ToString("0.###", CultureInfo.InvariantCulture);
            var psi = new ProcessStartInfo(VideoKit.FfmpegPath,
                $"-hide_banner -y -ss {TrimSec.ToString(CultureInfo.InvariantCulture)} -i \"{_file}\" -t {keep} -c copy \"{trimmed}\"")
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
            try
            {
                using var p = Process.Start(psi)!;
                p.StandardError.ReadToEnd();
                p.WaitForExit(60000);
                if (p.ExitCode == 0 && File.Exists(trimmed) && new FileInfo(trimmed).Length > 0)
                {
                    try { File.Delete(_file); } catch { }
                    Final = trimmed;
                }
            }
            catch (Exception ex) { Log.Write("[live] trim: " + ex.Message); }
        }
    }

    private const double TrimSec = 0.4;

    private string LastError()
    {
        lock (_err)
        {
            var lines = _err.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            return lines.Length == 0 ? "(no output)" : lines[^1].Trim();
        }
    }

    /// <summary>ffmpeg's arguments for a take: inputs by mode, the webcam in its corner for PiP, the
    /// height and rate asked for, the mic's boost and loudness levelling.</summary>
    public static string BuildArgs(Settings s, string outFile)
    {
        var inv = CultureInfo.InvariantCulture;
        var a = new StringBuilder("-hide_banner -y ");
        string screen = $"-f gdigrab -framerate {s.Fps} -offset_x {s.Monitor.X} -offset_y {s.Monitor.Y} -video_size {s.Monitor.Width}x{s.Monitor.Height} -draw_mouse 1 -i desktop ";
        string cam = $"-f dshow -rtbufsize 256M -framerate {s.Fps} -i video=\"{s.Cam}\" ";
        string mic = $"-f dshow -i audio=\"{s.Mic}\" ";
        bool hasMic = !string.IsNullOrEmpty(s.Mic);
        int audioIn;
        string video;
        switch (s.Mode)
        {
            case Mode.Screen:
                a.Append(screen); audioIn = 1;
                video = $"[0:v]scale=-2:{s.ResH}[v]";
                break;
            case Mode.Pip:
                a.Append(screen).Append(cam); audioIn = 2;
                double frac = Math.Clamp(s.PipSize, 0.05, 0.6);
                string pos = s.PipCorner switch
                {
                    "tl" => "24:24", "tr" => "W-w-24:24", "bl" => "24:H-h-24", _ => "W-w-24:H-h-24",
                };
                video = $"[0:v]scale=-2:{s.ResH}[bg];[1:v][bg]scale2ref=w=oh*mdar:h=ih*{frac.ToString("0.###", inv)}[pip][base];[base][pip]overlay={pos}[v]";
                break;
            default:
                a.Append(cam); audioIn = 1;
                video = $"[0:v]scale=-2:{s.ResH}[v]";
                break;
        }
        if (hasMic) a.Append(mic);
        var filter = new StringBuilder(video);
        if (hasMic)
        {
            var af = new List<string>();
            if (s.MicBoostDb >= 0.5) af.Add($"volume={s.MicBoostDb.ToString("0.#", inv)}dB");
            if (s.Loudnorm) af.Add("loudnorm=I=-16:TP=-1.5:LRA=11");
            filter.Append($";[{audioIn}:a]{(af.Count > 0 ? string.Join(",", af) : "anull")}[a]");
        }
        a.Append($"-filter_complex \"{filter}\" -map \"[v]\" ");
        if (hasMic) a.Append("-map \"[a]\" -c:a aac -b:a 160k ");
        a.Append($"-r {s.Fps} -c:v libx264 -preset veryfast -crf 21 -pix_fmt yuv420p -movflags +faststart \"{outFile}\"");
        return a.ToString();
    }
}
