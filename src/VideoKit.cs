using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Linq;
using System.Speech.Synthesis;
using System.Text.RegularExpressions;

namespace Recall;

/// <summary>
/// Headless video assembly via ffmpeg — produce a real 1080p cut from what we already
/// extracted/synthesized. Ship requirement: ffmpeg.exe and ffprobe.exe on PATH (winget: Gyan.FFmpeg)
/// or in winget's install locations — Locate checks them.
///
/// Edit model: each operation builds argv and runs ffmpeg, which streams frame-by-frame — a long
/// assembly never has all frames decoded in RAM at once.
/// </summary>
public static class VideoKit
{
    /// <summary>Output frame size and rate (1080p30).</summary>
    public const int OutW = 1920, OutH = 1080, Fps = 30;

    private static string _ffmpeg, _ffprobe;
    private static volatile bool _cancel;
    private static string _winFont;   // resolved once: a real font file for fontfile=, so renders work on Server Core / minimal Windows too (fontconfig isn't guaranteed there)

    /// <summary>Find ffmpeg/ffprobe on PATH or in winget's install locations. Empty string = not installed.</summary>
    public static string FfmpegPath => _ffmpeg ??= Locate("ffmpeg");
    public static string FfprobePath => _ffprobe ??= Locate("ffprobe");
    public static bool Available
    {
        // A failed lookup counts as unavailable instead of throwing.
        get { try { return FfmpegPath.Length > 0 && FfprobePath.Length > 0; } catch { return false; } }
    }

    private static string Locate(string exe)
    {
        // 1) PATH via where.exe — no shell needed. Best-effort timeboxed.
        try
        {
            var psi = new ProcessStartInfo("where.exe", exe) { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi)!;
            var first = p.StandardOutput.ReadLine();
            // Only the first line of where.exe output is used. The wait is bounded and the result
            // is checked on disk.
            p.WaitForExit(3000);
            if (!string.IsNullOrWhiteSpace(first) && File.Exists(first.Trim()))
                return first.Trim();               // first hit
        }
        catch { }
        // A fresh winget install can leave this process's inherited PATH stale — read the live
        // user and machine PATH too, not just where.exe's view.
        foreach (var scope in new[] { EnvironmentVariableTarget.User, EnvironmentVariableTarget.Machine })
            foreach (var dir in (Environment.GetEnvironmentVariable("Path", scope) ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                // Each PATH entry is tried on its own, so one malformed entry cannot stop the
                // search.
                try { var f = Path.Combine(dir.Trim(), exe + ".exe"); if (File.Exists(f)) return f; } catch { }
            }
        // 2) winget's usual install spot — true right after `winget install Gyan.FFmpeg` even before PATH refreshes
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var winget = Path.Combine(local, @"Microsoft\WinGet\Links", exe + ".exe");
        if (File.Exists(winget)) return winget;
        try
        {
            var pkgs = Path.Combine(local, @"Microsoft\WinGet\Packages");
            if (Directory.Exists(pkgs))
                foreach (var d in Directory.GetDirectories(pkgs, "Gyan.FFmpeg*"))
                    foreach (var f in Directory.GetFiles(d, exe + ".exe", SearchOption.AllDirectories))
                        return f;
        }
        catch { }
        // An empty string means not found. Available checks for it.
        return "";
    }

    public static bool CancelRequested => _cancel;
    public static void ResetCancel() => _cancel = false;
    public static void RequestCancel()
    {
        _cancel = true;
        // kill the whole process tree of every in-flight ffmpeg
        lock (_live) foreach (var p in _live) { try { if (!p.HasExited) p.Kill(true); } catch { } }
    }

    private static readonly HashSet<Process> _live = new();   // in-flight children, tracked for kill; guarded by its own lock
    private static void Run(string args)
    {
        // Cancellation is checked before starting, so queued steps stop without launching another
        // process.
        if (_cancel) throw new OperationCanceledException("render cancelled");
        var psi = new ProcessStartInfo(FfmpegPath, args)
        {
            RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
        };
        var proc = Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg failed to start");
        // The process is registered before waiting so RequestCancel can kill it during the wait.
        lock (_live) _live.Add(proc);
        try
        {
            var err = new StringBuilder();
            // Stderr is kept to roughly the last 8–16k characters. When it passes 16000, the
            // oldest 8000 are dropped, so the exception shows the tail where ffmpeg reports the
            // error.
            proc.ErrorDataReceived += (_, e) => { if (e.Data != null) { err.AppendLine(e.Data); if (err.Length > 16000) err.Remove(0, 8000); } };
            proc.BeginErrorReadLine();   // stderr carries the actionable detail; drained async (deadlock-safe)
            proc.WaitForExit();
            // A killed process exits non-zero. This check turns that exit into a cancellation
            // rather than an ffmpeg failure.
            if (_cancel) throw new OperationCanceledException("render cancelled");
            if (proc.ExitCode != 0)
                throw new InvalidOperationException($"ffmpeg exited {proc.ExitCode}:\n{err}");
        }
        finally { lock (_live) _live.Remove(proc); proc.Dispose(); }
    }

    private static string Q(string path) => "\"" + path + "\"";
    private static string F(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>The common H.264/AAC tail — keeps every segment codec-identical so the final
    /// -c copy concat is seamless.</summary>
    private static string VideoOut => $"-c:v libx264 -preset fast -crf 20 -pix_fmt yuv420p -r {Fps}";
    private static string AudioOut => "-c:a aac -b:a 160k -ar 44100 -ac 2";

    /// <summary>True when the file has a video stream (ffprobe, compact csv output).</summary>
    public static bool HasVideo(string media)
    {
        var psi = new ProcessStartInfo(FfprobePath, $"-v error -select_streams v -show_entries stream=codec_type -of csv=p=0 {Q(media)}")
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(psi)!;
        var o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return o.Contains("video");
    }

    public static double DurationSeconds(string media)
    {
        var psi = new ProcessStartInfo(FfprobePath, $"-v error -show_entries format=duration -of csv=p=0 {Q(media)}")
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(psi)!;
        var s = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    // ── segment primitives ──────────────────────────────────────────────────

    /// <summary>Still image → mp4 held for `seconds` WITH a slow zoom-in (ken-burns). The same image
    /// held still reads as a slideshow; a slow zoom is the cheapest motion that reads as intentional.</summary>
    public static void KenBurnsStill(string image, double seconds, string outMp4, double maxZoom = 1.15)
        => MotionStill(image, seconds, outMp4, Motion.ZoomIn, maxZoom);

    /// <summary>Still → mp4 with ONE of several light-touch motions (the caller rotates the set so
    /// no two neighbors read the same). Static holds the cover-cropped frame; the others zoompan over a
    /// 4× upscale so the motion stays smooth, and maxZoom bounds the zoom/pan travel. Audio is a
    /// silent stereo track so every segment has the same streams.</summary>
    public static void MotionStill(string image, double seconds, string outMp4, Motion m, double maxZoom = 1.15)
    {
        var t = F(seconds);
        // Frames round up and never drop below 1. 2.61s at 30fps gives 79 frames.
        var frames = Math.Max(1, (int)Math.Ceiling(seconds * Fps));
        // -t on the looped image bounds the input. anullsrc gives the silent stereo track that
        // every segment needs so all segments share the same streams.
        var inputs = $"-y -loop 1 -t {t} -i {Q(image)} -f lavfi -i anullsrc=channel_layout=stereo:sample_rate=44100 ";
        var baseScale = $"scale={OutW}:{OutH}:force_original_aspect_ratio=increase,crop={OutW}:{OutH}";
        if (m == Motion.Static)
        {
            Run(inputs + $"-filter_complex \"[0:v]{baseScale},fps={Fps},format=yuv420p[v]\" " +
                $"-map \"[v]\" -map 1:a -t {t} {VideoOut} {AudioOut} -shortest {Q(outMp4)}");
            return;
        }
        // clamp so the zoom range is real
        if (maxZoom < 1.02) maxZoom = 1.02;
        var extra = maxZoom - 1;
        // Pans use at least 1.08 zoom, so there is always spare width to travel across even when
        // maxZoom is small.
        var z = F(Math.Max(maxZoom, 1.08));
        string frag;
        switch (m)
        {
            case Motion.ZoomIn:
                // Zoom grows linearly from 1 to maxZoom across the shot. With 90 frames and
                // maxZoom 1.15, each frame adds 0.15/90. The min() holds maxZoom. x and y keep the
                // view centred.
                frag = $"zoompan=z='min(1+{F(extra)}*on/{frames},{F(maxZoom)})':d={frames}:x='iw/2-(iw/zoom/2)':y='ih/2-(ih/zoom/2)'";
                break;
            case Motion.ZoomOut:
                // Zoom falls from maxZoom to just above 1. The 1.001 floor keeps the zoom from
                // settling exactly at 1.
                frag = $"zoompan=z='max({F(maxZoom)}-{F(extra)}*on/{frames},1.001)':d={frames}:x='iw/2-(iw/zoom/2)':y='ih/2-(ih/zoom/2)'";
                break;
            case Motion.PanLeft:
                // PanLeft starts at the right edge, x = iw-iw/zoom, and moves to x = 0. PanRight
                // moves the other way.
                frag = $"zoompan=z={z}:d={frames}:x='(iw-iw/zoom)*(1-on/{frames})':y='(ih-ih/zoom)/2'";
                break;
            default: // PanRight
                frag = $"zoompan=z={z}:d={frames}:x='(iw-iw/zoom)*on/{frames}':y='(ih-ih/zoom)/2'";
                break;
        }
        // The 4x upscale before zoompan gives the crop sub-pixel room. zoompan's integer x/y would
        // otherwise make slow moves judder. s= then brings the frame back to 1080p.
        var st2 = $"[0:v]{baseScale},scale={OutW * 4}:{OutH * 4},{frag}:s={OutW}x{OutH}:fps={Fps},format=yuv420p[v]";
        Run(inputs + $"-filter_complex \"{st2}\" " +
            $"-map \"[v]\" -map 1:a -t {t} {VideoOut} {AudioOut} -shortest {Q(outMp4)}");
    }

    /// <summary>Trim a video region and fit it to the rung: scale-to-fit + pad keeps the native aspect
    /// (no stretch).</summary>
    public static void TrimClip(string inVideo, double startSec, double durationSec, string outMp4)
    {
        var ss = F(startSec); var d = F(durationSec);
        Run($"-y -ss {ss} -t {d} -i {Q(inVideo)} " +
            $"-vf \"scale={OutW}:{OutH}:force_original_aspect_ratio=decrease,pad={OutW}:{OutH}:(ow-iw)/2:(oh-ih)/2,fps={Fps},format=yuv420p\" {VideoOut} {AudioOut} {Q(outMp4)}");
    }

    /// <summary>Swap a video's audio for the narration track; -shortest ends the output with the
    /// shorter of the two.</summary>
    public static void MuxNarration(string video, string narrationWav, string outMp4)
    {
        Run($"-y -i {Q(video)} -i {Q(narrationWav)} " +
            $"-map 0:v -map 1:a {VideoOut} {AudioOut} -shortest {Q(outMp4)}");
    }

    /// <summary>Put one audio track (or an amix of the first two) under an mp4's picture (video
    /// copied, no re-encode).</summary>
    public static void MuxAudio(string video, IReadOnlyList<string> tracks, string outMp4)
    {
        var inputs = "-i " + Q(video) + " " + string.Join(" ", tracks.Select(t => "-i " + Q(t)));
        Run(tracks.Count == 1
            ? $"-y {inputs} -map 0:v -map 1:a -c:v copy -c:a aac -b:a 160k -shortest -movflags +faststart {Q(outMp4)}"
            : $"-y {inputs} -filter_complex \"[1:a][2:a]amix=inputs=2:duration=longest:normalize=0[a]\" " +
              $"-map 0:v -map \"[a]\" -c:v copy -c:a aac -b:a 160k -shortest -movflags +faststart {Q(outMp4)}");
    }

    /// <summary>moov-first remux (stream-copy, fast) for files headed online.</summary>
    public static void Faststart(string inMp4, string outMp4)
        => Run($"-y -i {Q(inMp4)} -c copy -movflags +faststart {Q(outMp4)}");

    // ── edit/polish primitives ──────────────────────────────────────────────

    /// <summary>Fade the picture in and out over `fade` seconds and the audio over 0.4s — turns hard
    /// cuts into a designed watch. Re-encodes; clips too short for the fades are copied unchanged.</summary>
    public static void FadeInOut(string inVideo, string outMp4, double fade = 0.5)
    {
        var dur = DurationSeconds(inVideo);
        // Clips of three fade lengths or shorter, and fades under 0.05s, are copied as they are.
        // For a fade of 0.5, a clip of 1.5s or less is copied.
        if (fade < 0.05 || dur <= fade * 3) { System.IO.File.Copy(inVideo, outMp4, true); return; }
        var f = fade.ToString("0.##", CultureInfo.InvariantCulture);
        var tail = (dur - fade).ToString("0.##", CultureInfo.InvariantCulture);
        // Audio fades always last 0.4s whatever the picture fade is, so the audio tail starts at
        // dur - 0.4.
        var atail = (dur - 0.4).ToString("0.##", CultureInfo.InvariantCulture);
        Run($"-y -i {Q(inVideo)} -vf \"fade=t=in:st=0:d={f},fade=t=out:st={tail}:d={f}\" " +
            $"-af \"afade=t=in:st=0:d=0.4,afade=t=out:st={atail}:d=0.4\" {VideoOut} {AudioOut} {Q(outMp4)}");
    }

    /// <summary>Burn an SRT into the picture (styled white bold with black outline, bottom-center —
    /// correct over any clip). Captions are the mute-first distribution default, so they're burned,
    /// not a sidecar.</summary>
    public static void BurnSubtitles(string video, string srtPath, string outMp4)
    {
        // Path needs escaping for the subtitles= filter: backslashes → /, drive-colon escaped.
        var p = srtPath.Replace("\\", "/").Replace(":", "\\:");
        // Colours are ASS &HAABBGGRR values. Alignment=2 is bottom-centre.
        var style = "Fontname=Arial,Fontsize=15,Bold=1,PrimaryColour=&H00FFFFFF,OutlineColour=&H00000000,BorderStyle=1,Outline=3,Shadow=1,Alignment=2,MarginV=55";
        Run($"-y -i {Q(video)} -vf \"subtitles='{p}':force_style='{style}'\" {VideoOut} {AudioOut} {Q(outMp4)}");
    }

    /// <summary>Append timed cue(s) for narration text, ~6 words per cue so on-screen captions read
    /// like captions; the span is shared out evenly per word.</summary>
    public static void AddCaptionCues(List<(double s, double e, string t)> cues, string text, double start, double end)
    {
        var words = text.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        // Empty text or a span that is not positive adds no cues.
        if (words.Length == 0 || end <= start) return;
        // Words share the span evenly. 12 words over 6s gives 0.5s each, which makes two 6-word
        // cues of 3s.
        var perWord = (end - start) / words.Length;
        const int per = 6;
        double cs = start;
        for (int i = 0; i < words.Length; i += per)
        {
            var n = Math.Min(per, words.Length - i);
            var spanEnd = cs + perWord * n;
            cues.Add((cs, spanEnd, string.Join(' ', words.Skip(i).Take(n))));
            cs = spanEnd;
        }
    }

    public static void WriteSrt(IReadOnlyList<(double s, double e, string t)> cues, string path)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < cues.Count; i++)
        {
            sb.AppendLine((i + 1).ToString());
            sb.AppendLine($"{Srt(cues[i].s)} --> {Srt(cues[i].e)}");
            sb.AppendLine(cues[i].t);
            sb.AppendLine();
        }
        File.WriteAllText(path, sb.ToString());
    }

    private static string Srt(double sec)
    {
        if (sec < 0) sec = 0;
        // 3661.5 seconds gives 01:01:01,500. Milliseconds are truncated, not rounded.
        int h = (int)(sec / 3600), m = (int)(sec % 3600 / 60), s = (int)(sec % 60), ms = (int)(sec % 1 * 1000);
        return $"{h:00}:{m:00}:{s:00},{ms:000}";
    }

    /// <summary>Mix a looped music bed under the narration with SIDECHAIN DUCKING: the bed is
    /// pre-leveled to musicDb, then compressed by the voice (8:1, 15ms attack / 350ms release) so it
    /// dips while narration speaks and swells between lines. The mix runs for the narration's length
    /// and is loudnorm'd to streaming's -14 LUFS so a final always lands consistent.</summary>
    public static void MusicBed(string video, string music, string outMp4, double musicDb = -19)
    {
        Run($"-y -i {Q(video)} -stream_loop -1 -i {Q(music)} -filter_complex " +
            $"\"[1:a]volume={musicDb.ToString("0.#", CultureInfo.InvariantCulture)}dB,aformat=channel_layouts=stereo[bed];" +
            $"[bed][0:a]sidechaincompress=threshold=0.02:ratio=8:attack=15:release=350[duck];" +
            $"[0:a][duck]amix=inputs=2:duration=first:dropout_transition=0,loudnorm=I=-14:TP=-1.5:LRA=11[a]\" " +
            $"-map 0:v -map \"[a]\" -shortest {VideoOut} {AudioOut} {Q(outMp4)}");
    }

    /// <summary>Narration-only final: just level to streaming's -14 LUFS spec (no music mix).</summary>
    public static void Loudnorm(string video, string outMp4)
        => Run($"-y -i {Q(video)} -af loudnorm=I=-14:TP=-1.5:LRA=11 {VideoOut} {AudioOut} {Q(outMp4)}");

    /// <summary>Join segments end-to-end. Try the -c copy concat demuxer first (fast, lossless); if it
    /// errors, fall back to a re-encoding concat filter, which normalizes resolution/sar first.</summary>
    public static void Concat(IReadOnlyList<string> segments, string outMp4)
    {
        if (segments.Count == 0) throw new ArgumentException("no segments");
        // A single segment is copied without re-encoding.
        if (segments.Count == 1) { File.Copy(segments[0], outMp4, true); return; }
        var list = Path.Combine(Path.GetTempPath(), $"recall_concat_{Guid.NewGuid():N}.txt");
        // Inside a single-quoted concat-list entry, a quote is written as '\'' .
        File.WriteAllLines(list, segments.Select(s => "file '" + s.Replace("'", "'\\''") + "'"));
        try
        {
            // -safe 0 allows the absolute paths used in the list.
            Run($"-y -f concat -safe 0 -i {Q(list)} -c copy {Q(outMp4)}");
            // finally still deletes the list file before this return.
            return;   // the fallback below only runs when the fast path failed
        }
        catch { /* fallback: normalize resolution/sar, re-encode at the shared rung */ }
        finally { try { File.Delete(list); } catch { } }
        var ins = string.Join(" ", segments.Select(s => "-i " + Q(s)));
        var scales = string.Join("", segments.Select((_, i) =>
            $"[{i}:v]scale={OutW}:{OutH}:force_original_aspect_ratio=decrease,pad={OutW}:{OutH}:(ow-iw)/2:(oh-ih)/2,setsar=1,fps={Fps}[v{i}];"));
        // The concat filter needs the inputs interleaved as video then audio for each segment.
        // Every segment must therefore have an audio stream.
        var joins = string.Join("", segments.Select((_, i) => $"[v{i}][{i}:a]"));
        Run($"-y {ins} -filter_complex \"{scales}{joins}concat=n={segments.Count}:v=1:a=1[v][a]\" " +
            $"-map \"[v]\" -map \"[a]\" {VideoOut} {AudioOut} {Q(outMp4)}");
    }

    // ── visual director: picture-in-picture ─────────────────────────────────

    /// <summary>Picture-in-picture: the second video scaled to `widthFrac` of the 1080p frame, given a
    /// thin dark border, overlaid in a corner over the base. The output carries the INSET's audio (the
    /// clip speaks while the base picture plays underneath).</summary>
    public static void OverlayPip(string baseMp4, string pipMp4, string outMp4,
        string corner = "br", double widthFrac = 0.28, double visibleSec = 0)
    {
        // The inset width is clamped to 160..1800 px and then made even, because yuv420p needs
        // even sizes. At widthFrac 0.28 this gives 537, rounded down to 536. scale=-2 then keeps
        // the height even as well.
        var w = Math.Clamp((int)(OutW * widthFrac), 160, OutW - 120) & ~1;
        var (x, y) = corner switch
        {
            "bl" => ($"{24}", $"H-h-{24}"),
            "tr" => ($"W-w-{24}", $"{24}"),
            "tl" => ($"{24}", $"{24}"),
            _ => ($"W-w-{24}", $"H-h-{24}"),
        };
        // visibleSec>0 shows the inset only from t=0 to visibleSec (enable gates the overlay picture,
        // not the audio).
        var enable = visibleSec > 0.05 ? $":enable='between(t,0,{F(visibleSec)})'" : "";
        Run($"-y -i {Q(baseMp4)} -i {Q(pipMp4)} -filter_complex " +
            $"\"[1:v]scale={w}:-2,pad=iw+{8}:ih+{8}:{4}:{4}:color=0x10131C[pip];" +
            $"[0:v][pip]overlay={x}:{y}{enable}[v]\" " +
            $"-map \"[v]\" -map 1:a {VideoOut} {AudioOut} -shortest {Q(outMp4)}");
    }

    // ── POLISH: the pass that turns stitched-looking into produced ──────────

    /// <summary>First good frame of a rendered part — the platform thumbnail. Skips to 1s so fade-in
    /// black can't become the poster.</summary>
    public static string PosterFrame(string video)
    {
        if (!Available || !File.Exists(video)) return null;
        // Cached by a hash of the path: written once, the same file returned after.
        var poster = Path.Combine(Path.GetTempPath(), $"recall_poster_{(uint)video.GetHashCode():x8}.png");
        if (File.Exists(poster)) return poster;
        foreach (var ss in new[] { "1", "0" })
            try
            {
                // Seeking to 1 comes first, which skips fade-in black. If that gives no file,
                // seeking to 0 covers clips shorter than 1s.
                Run($"-y -ss {ss} -i {Q(video)} -frames:v 1 -vf scale={OutW}:-2 {Q(poster)}");
                if (File.Exists(poster)) return poster;
            }
            catch { }
        return null;
    }

    // ── visual director: varied transitions between segments ────────────────

    /// <summary>Concat SEGMENTS with a crossfade between them (xfade + acrossfade), kind per junction
    /// from an explicit list (empty or null → the default rotation). Fallback: any segment too short
    /// for the crossfade → plain concat. The joined piece then gets the designed fade-in/out.</summary>
    public static void ConcatXfade(IReadOnlyList<string> segs, string outMp4, double xf = 0.5,
        string[] transitions = null, double fade = 0.5)
    {
        if (segs.Count == 0) throw new ArgumentException("no segments");
        if (segs.Count == 1) { FadeInOut(segs[0], outMp4, fade); return; }   // degenerate: still get the designed cut
        var durs = segs.Select(DurationSeconds).ToList();
        // Every segment must outlast a crossfade at each end plus a margin. With xf 0.5, any
        // segment of 1.1s or less sends the whole list to plain concat.
        if (durs.Any(d => d <= xf * 2 + 0.1)) { Concat(segs, outMp4); return; }
        var tr = transitions is { Length: > 0 } ? transitions : DefaultTransitions;
        try
        {
            var tmp = Path.Combine(Path.GetTempPath(), $"recall_xf_{Guid.NewGuid():N}.mp4");
            var ins = string.Join(" ", segs.Select(s => "-i " + Q(s)));
            var xfades = new System.Text.StringBuilder();
            var afades = new System.Text.StringBuilder();
            string vLast = "[0:v]", aLast = "[0:a]";
            double acc = 0;
            for (int i = 1; i < segs.Count; i++)
            {
                acc += durs[i - 1];
                // Each crossfade overlaps the two clips by xf seconds, so the joined timeline
                // loses xf per junction. With durations 5, 4 and 6 and xf 0.5, the first offset is
                // 5 - 0.5 = 4.5 and the second is 9 - 1.0 = 8.0.
                var offset = acc - i * xf;   // start of the crossfade region on the joined timeline
                var vOut = i == segs.Count - 1 ? "[vx]" : $"[v{i}x]";
                var aOut = i == segs.Count - 1 ? "[ax]" : $"[a{i}x]";
                // Transition kinds are reused in order by junction and wrap when there are more
                // junctions than kinds.
                var kind = tr[(i - 1) % tr.Length];
                // Labels chain here: each xfade's output becomes the left input of the next, and
                // only the last one is named [vx] for -map.
                xfades.Append($"{vLast}[{i}:v]xfade=transition={kind}:duration={F(xf)}:offset={F(offset)}{vOut};");
                // acrossfade overlaps by the same xf, so the audio stays the same length as the
                // picture.
                afades.Append($"{aLast}[{i}:a]acrossfade=d={F(xf)}{aOut};");
                vLast = vOut; aLast = aOut;
            }
            Run($"-y {ins} -filter_complex \"{xfades}{afades}\" -map \"[vx]\" -map \"[ax]\" {VideoOut} {AudioOut} {Q(tmp)}");
            // The crossfaded intermediate is faded as a whole, so only the very start and end get
            // the fade, not each junction.
            FadeInOut(tmp, outMp4, fade);   // start/end of the joined piece get the designed fade
            try { File.Delete(tmp); } catch { }
        }
        catch (Exception ex)
        {
            // Edge cases (odd clip durations, weird resolutions) must never cost the whole render —
            // plain concat is the floor.
            Log.Write("ConcatXfade failed, plain concat: " + ex.Message);
            Concat(segs, outMp4);
        }
    }

    private static readonly string[] DefaultTransitions =
        { "slideleft", "slideright", "smoothleft", "smoothright", "coverup", "coverdown", "circleopen", "dissolve" };

    /// <summary>Color grade + signature moves as ONE ffmpeg pass: a shared contrast base, per-pack
    /// color balance (shadows/highlights), saturation, letterbox bars, vignette and grain.</summary>
    public static void GradePass(string inVideo, string outMp4, StylePack pack)
    {
        var chain = new System.Text.StringBuilder();
        // base tone: contrast only
        chain.Append("curves=preset=increase_contrast");
        chain.Append($",colorbalance=rs={F(pack.Rs)}:bs={F(pack.Bs)}:rh={F(pack.Rh)}:bh={F(pack.Bh)}");
        chain.Append($",eq=saturation={F(pack.Saturation)}");
        if (pack.Letterbox)
        {
            // cinematic bars top and bottom
            var bar = 118;
            chain.Append($",drawbox=x=0:y=0:w={OutW}:h={bar}:color=black:t=fill");
            chain.Append($",drawbox=x=0:y={OutH - bar}:w={OutW}:h={bar}:color=black:t=fill");
        }
        if (pack.VignetteAngle > 0) chain.Append($",vignette=angle={F(pack.VignetteAngle)}");
        if (pack.Grain > 0) chain.Append($",noise=c0s={(int)pack.Grain}:c0f=t+u");
        Run($"-y -i {Q(inVideo)} -vf \"{chain}\" {VideoOut} {AudioOut} {Q(outMp4)}");
    }

    // ── motion-graphics title card: gradient plate + accent bar + animated text ───────────

    /// <summary>Resolve a real TTF so drawtext fontfile= works WITHOUT fontconfig (Server Core has no
    /// fonts.conf). Tries the bold faces first for display, then regular; empty = no font found, and
    /// callers skip their text.</summary>
    private static string WinFont()
    {
        if (_winFont != null) return _winFont;
        var fonts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
        foreach (var f in new[] { "segoeuib.ttf", "arialbd.ttf", "seguisb.ttf", "arial.ttf", "segoeui.ttf" })
        {
            var p = Path.Combine(fonts, f);
            // The path uses forward slashes and an escaped drive colon so the filter parser does
            // not split on them. The result is cached in that form.
            if (File.Exists(p)) return _winFont = p.Replace("\\", "/").Replace(":", "\\:");  // escaped for the filter parser
        }
        // An empty result is cached too, so the font folder is scanned only once.
        return _winFont = "";
    }

    /// <summary>filtergraph-value escaping for drawtext text= (commas separate filters, ' quotes it,
    /// " would end the command-line argument).</summary>
    private static string DrawSafe(string s) => (s ?? "")
        .Replace("\\", "").Replace("'", "").Replace(":", " ").Replace("%", " percent")
        .Replace(",", " ").Replace("\r", " ").Replace("\n", " ").Replace("\"", "").Trim();

    /// <summary>Gradient plate with an accent bar; title and subtitle fade in from 0.4s, hold, and fade
    /// out over the last 0.8s (drawtext alpha expressions). Text is skipped when no font file exists.</summary>
    public static void TitleCard(string outMp4, string title, string subtitle, StylePack pack, double seconds = 3)
    {
        var t = F(seconds);
        var font = WinFont();
        var grad = $"gradients=s={OutW}x{OutH}:c0={pack.Grad0}:c1={pack.Grad1}:d={t}";
        var barY = 626;
        int barW = 1190, barX = 364;
        // Title alpha runs 0 until 0.4s, ramps to 1 by 1.0s, holds, then fades to 0 over the final
        // 0.8s. For 3s the hold ends at 2.2s. Cards shorter than 2s still hold until 1.2s.
        var show = $"if(lt(t,0.4),0, if(lt(t,1),(t-0.4)/0.6, if(lt(t,{F(Math.Max(1.2, seconds - 0.8))}),1,max(0,1-(t-{F(Math.Max(1.2, seconds - 0.8))})/0.8))))";
        var plate = new System.Text.StringBuilder();
        plate.Append($"[0:v]drawbox=x={barX}:y={barY}:w={barW}:h=8:color={pack.Accent}:t=fill");
        if (font.Length > 0)
        {
            // The font path was escaped by WinFont and the text by DrawSafe. Both sit inside
            // single quotes in the filter string.
            plate.Append($",drawtext=fontfile='{font}':text='{DrawSafe(title)}':fontcolor=white:fontsize=96:");
            plate.Append($"x=(w-tw)/2:y={barY - 150}:alpha='{show}'");
            if (!string.IsNullOrWhiteSpace(subtitle))
            {
                plate.Append($",drawtext=fontfile='{font}':text='{DrawSafe(subtitle)}':fontcolor=0xC8D2E0:fontsize=44:");
                plate.Append($"x=(w-tw)/2:y={barY + 30}:alpha='{show}'");
            }
        }
        plate.Append(",format=yuv420p[v]");
        Run($"-y -f lavfi -i \"{grad}\" -f lavfi -i anullsrc=channel_layout=stereo:sample_rate=44100 " +
            $"-filter_complex \"{plate}\" -map \"[v]\" -map 1:a -t {t} {VideoOut} {AudioOut} -shortest {Q(outMp4)}");
    }

    // ── kinetic captions: word-timed karaoke burned over the final cut ──────────────────────────

    private static string AssColor(string hex)   // "#RRGGBB" or "0xRRGGBB" → ASS "&H00BBGGRR"
    {
        hex = (hex ?? "").Replace("0x", "").Replace("#", "").Trim();
        // "#FF8800" becomes &H000088FF, because ASS orders colours as blue, green, red. Anything
        // that is not 6 hex characters after stripping gives white.
        return hex.Length != 6 ? "&H00FFFFFF" : $"&H00{hex.Substring(4, 2)}{hex.Substring(2, 2)}{hex.Substring(0, 2)}".ToUpperInvariant();
    }

    private static string AssTime(double sec)
    {
        if (sec < 0) sec = 0;
        // ASS time has a single-digit hour and centiseconds. 65.27 gives 0:01:05.27, truncated.
        int h = (int)(sec / 3600), m = (int)(sec % 3600 / 60), s = (int)(sec % 60), cs = (int)(sec % 1 * 100);
        return $"{h}:{m:00}:{s:00}.{cs:00}";
    }

    /// <summary>Burn word-timed captions: lines of ≤5 words (a pause over 0.7s starts a new line);
    /// each word fills from white to the accent color as it is spoken (`{\kf}` karaoke). ASS rather
    /// than SRT because SRT has no per-word color and libass gives sub-frame word timing.
    /// MarginV=120 keeps captions clear of the platform UI lane.</summary>
    public static void BurnKaraoke(string video, IReadOnlyList<(double s, double e, string w)> words, string outMp4, StylePack pack)
    {
        if (words.Count == 0) throw new InvalidOperationException("no word timestamps");
        var hi = AssColor(pack.Accent);
        var body = "&H00FFFFFF";
        var edge = "&H00000000";
        var ass = new System.Text.StringBuilder();
        ass.AppendLine("[Script Info]");
        ass.AppendLine("ScriptType: v4.00+");
        ass.AppendLine($"PlayResX: {OutW}");
        ass.AppendLine($"PlayResY: {OutH}");
        ass.AppendLine("WrapStyle: 2");
        ass.AppendLine();
        ass.AppendLine("[V4+ Styles]");
        ass.AppendLine("Format: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding");
        // The accent is PrimaryColour and white is SecondaryColour. \kf sweeps each word from
        // secondary to primary as it is spoken.
        ass.AppendLine($"Style: Pop,Arial,58,{hi},{body},{edge},&H64000000,1,0,0,0,100,100,0,0,1,4,2,2,80,80,120,1");
        ass.AppendLine();
        ass.AppendLine("[Events]");
        ass.AppendLine("Format: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text");
        int i = 0;
        while (i < words.Count)
        {
            int n = 0;
            double start = words[i].s, end = words[i].e;
            var line = new System.Text.StringBuilder();
            for (; i < words.Count && n < 5; i++, n++)
            {
                var (ws, we, word) = words[i];
                // Breaking here leaves i on this word, so the word opens the next line.
                if (n > 0 && ws - end > 0.7) break;   // a real pause starts the next line
                // Word length is in centiseconds with a minimum of 1, so a zero-length word still
                // gets a \kf tag.
                var cs = Math.Max(1, (int)Math.Round((we - ws) * 100));
                // Braces and backslashes are removed because ASS would read them as override tags.
                var clean = word.Replace("{", "").Replace("}", "").Replace("\\", "");
                line.Append($"{{\\kf{cs}}}{clean} ");
                end = we;
            }
            ass.AppendLine($"Dialogue: 0,{AssTime(start)},{AssTime(end)},Pop,,0,0,0,,{line.ToString().TrimEnd()}");
        }
        var path = Path.Combine(Path.GetTempPath(), $"recall_kar_{Guid.NewGuid():N}.ass");
        File.WriteAllText(path, ass.ToString());
        try
        {
            var escaped = path.Replace("\\", "/").Replace(":", "\\:");   // subtitles= filter escaping, like SRT burn
            Run($"-y -i {Q(video)} -vf \"ass='{escaped}'\" {VideoOut} {AudioOut} {Q(outMp4)}");
        }
        finally { try { File.Delete(path); } catch { } }
    }

    /// <summary>MASTER EXPORT & POLISH: one final audio pass over the stitched video — narration at
    /// full, bed (if any) ducked under it by sidechain (8:1, 15ms attack / 350ms release), SFX whooshes
    /// just before each cut (volume 0.85), a riser ending on the biggest reveal and an impact AT it,
    /// then loudnorm to streaming's -14 LUFS. Without SFX it is the plain bed / loudnorm pass.
    /// cutTimes are video cut offsets in seconds.</summary>
    public static void FinalMix(string video, string music, IReadOnlyList<double> cutTimes, string outMp4, StylePack pack)
    {
        var useSfx = pack.Sfx && SfxPack.Available && cutTimes.Count > 0;
        // Without SFX this falls back to the two simpler passes, which also handle music and
        // loudness.
        if (!useSfx) { if (music != null) MusicBed(video, music, outMp4, pack.MusicDb); else Loudnorm(video, outMp4); return; }

        // inputs: 0 = video (narration audio), 1 = music bed (optional), then one per SFX
        var ins = new System.Text.StringBuilder("-i " + Q(video));
        int next = 1;
        int bedIdx = -1;
        if (music != null) { ins.Append($" -stream_loop -1 -i {Q(music)}"); bedIdx = next++; }
        var cutSfx = new List<string>();
        var fx = new System.Text.StringBuilder();
        string voice = "[0:a]";
        if (bedIdx >= 0)
        {
            // bed at the pack's level, sidechain-ducked under narration
            fx.Append($"[{bedIdx}:a]volume={F(pack.MusicDb)}dB,aformat=channel_layouts=stereo[bed];");
            fx.Append("[bed][0:a]sidechaincompress=threshold=0.02:ratio=8:attack=15:release=350[duck];");
            // The bed is ducked against the raw narration in [0:a], and the ducked bed is mixed
            // back with that same narration.
            fx.Append("[0:a][duck]amix=inputs=2:duration=first:dropout_transition=0[vox];");
            voice = "[vox]";
        }
        foreach (var cut in cutTimes)
        {
            var wav = SfxPack.Whoosh(cutSfx.Count);
            // A null whoosh ends the loop, so the cuts after it get no SFX.
            if (wav == null) break;   // no whoosh available
            // The whoosh starts 75ms before the cut. A cut at 10s gives 9925ms. adelay takes one
            // delay per channel, so the same value is given to left and right.
            var ms = (int)Math.Max(0, (cut - 0.075) * 1000);   // just BEFORE the incoming content
            ins.Append($" -i {Q(wav)}");
            var tag = $"[s{cutSfx.Count}]";
            fx.Append($"[{next}:a]adelay={ms}|{ms},volume=0.85{tag};");
            cutSfx.Add(tag);
            next++;
        }
        // riser + impact on the BIGGEST beat (the cut followed by the widest gap)
        var reveal = BiggestReveal(cutTimes);
        var rise = SfxPack.Riser();
        if (rise != null && reveal > 0)
        {
            // At least 0.5s is assumed, so a riser whose length cannot be probed (reported as 0)
            // still starts before the reveal.
            var dur = Math.Max(0.5, DurationSeconds(rise));
            // The riser starts early by its own length so that it ends on the reveal. With a
            // reveal at 12s and a 2s riser it starts at 10000ms. Anything that would start before
            // 0 is clamped to 0.
            var ms = (int)Math.Max(0, (reveal - dur) * 1000);   // ends ON the reveal
            ins.Append($" -i {Q(rise)}");
            var tag = $"[s{cutSfx.Count}]";
            fx.Append($"[{next}:a]adelay={ms}|{ms},volume=0.7{tag};");
            cutSfx.Add(tag);
            next++;
        }
        var imp = SfxPack.Impact();
        if (imp != null && reveal > 0)
        {
            var ms = (int)Math.Max(0, reveal * 1000);   // hit lands ON the reveal
            ins.Append($" -i {Q(imp)}");
            var tag = $"[s{cutSfx.Count}]";
            fx.Append($"[{next}:a]adelay={ms}|{ms},volume=0.9{tag};");
            cutSfx.Add(tag);
            next++;
        }

        // The voice (or voice+bed) stream counts as one input, plus one per SFX tag.
        var nIn = 1 + cutSfx.Count;
        // normalize=0 keeps each input at its set level instead of dividing by the input count.
        // loudnorm then brings the whole sum to -14 LUFS. duration=first ties the length to the
        // voice or voice+bed chain.
        fx.Append($"{voice}{string.Concat(cutSfx)}amix=inputs={nIn}:duration=first:dropout_transition=0:normalize=0,");
        fx.Append("loudnorm=I=-14:TP=-1.5:LRA=11[a]");
        Run($"-y {ins} -filter_complex \"{fx}\" -map 0:v -map \"[a]\" -shortest {VideoOut} {AudioOut} {Q(outMp4)}");
    }

    /// <summary>The cut followed by the widest gap to the next cut (the last cut counts as 8s long) —
    /// where the riser ends and the impact lands.</summary>
    private static double BiggestReveal(IReadOnlyList<double> cuts)
    {
        // 0 means no reveal. The riser and impact are skipped when reveal is not positive, so a
        // reveal at exactly 0 also gets none.
        if (cuts.Count == 0) return 0;
        double best = cuts[0], widest = -1;
        for (int i = 0; i < cuts.Count; i++)
        {
            // The last cut has no following cut, so it is treated as running 8s. A final cut can
            // win only if every earlier gap is 8s or less.
            var next = i + 1 < cuts.Count ? cuts[i + 1] : cuts[i] + 8;
            var gap = next - cuts[i];
            // Strict > keeps the earliest cut when gaps tie.
            if (gap > widest) { widest = gap; best = cuts[i]; }
        }
        return best;
    }

    // ── CHAPTERS ─────────────────────────────────────────────────────────────

    /// <summary>YouTube chapter list from PART (segment) labels. YouTube honors a "0:00" first line
    /// then "m:ss label" per mark. startSec reserves leading intro. Returns the text to paste.</summary>
    public static string ChapterList(IReadOnlyList<(string name, double sec)> segs, double startSec = 0)
    {
        var sb = new StringBuilder();
        double t = startSec;
        // A chapter list must begin at 0:00. When the first part starts 1s or more in, an Intro
        // mark fills that gap.
        if (startSec >= 1) sb.AppendLine("0:00 Intro");
        foreach (var (name, sec) in segs)
        {
            // Minutes are not split into hours. 75s gives 1:15, and 3700s gives 61:40.
            int m = (int)(t / 60), s = (int)(t % 60);
            sb.AppendLine($"{m}:{s:00} {name}");
            t += sec;
        }
        return sb.ToString().TrimEnd();
    }

    // ── EXPORT SURFACE ───────────────────────────────────────────────────────

    /// <summary>Text → WAV in the chosen narration voice: Kokoro when it is available, else SAPI
    /// (SpeechSynthesizer). rate is SAPI's -10..10 scale; defaults to no tuning. Returns the length
    /// in seconds.</summary>
    public static double Tts(string text, string outWav, string voiceName = null, int rate = 0)
    {
        // A Kokoro result of 0 or less also falls through to SAPI.
        if (KokoroTts.Available)
            try { var d = KokoroTts.Speak(text, outWav, voiceName); if (d > 0) return d; }
            catch (Exception ex) { Log.Write("Kokoro TTS failed, using SAPI — " + ex.Message); }
        using var synth = new SpeechSynthesizer();
        // A name with a space is treated as a SAPI voice name. Any other name is passed only to
        // Kokoro.
        if (!string.IsNullOrEmpty(voiceName) && voiceName.Contains(' '))   // SAPI names contain spaces; bare names belong to Kokoro
            try { synth.SelectVoice(voiceName); } catch { }   // stale name = default voice, never a failed render
        // SAPI's rate scale runs from -10 to 10, and values outside it are clamped.
        synth.Rate = Math.Clamp(rate, -10, 10);
        synth.SetOutputToWaveFile(outWav);
        synth.Speak(text);
        // This releases the WAV file before probing its duration.
        synth.SetOutputToNull();
        return DurationSeconds(outWav);
    }

    public enum Pace { Fast, Medium, Slow, Cinematic }

    /// <summary>Edit-decision pace vocabulary.</summary>
    public static Pace ParsePace(string s) => (s ?? "").Trim().ToLowerInvariant() switch
    {
        "fast" or "punchy" or "energetic" => Pace.Fast,
        "slow" => Pace.Slow,
        "cinematic" or "epic" => Pace.Cinematic,
        _ => Pace.Medium,
    };

    public enum Motion { Static, ZoomIn, ZoomOut, PanLeft, PanRight }

    /// <summary>Motions over several axes in rotation. Neighbors never share a move.</summary>
    private static readonly Motion[] MotionCycle =
        { Motion.ZoomIn, Motion.Static, Motion.PanRight, Motion.ZoomOut, Motion.Static, Motion.PanLeft };

    private static double TargetShot(Pace p) => p switch
    {
        Pace.Fast => 2.6,
        Pace.Slow => 6.0,
        Pace.Cinematic => 8.0,
        _ => 4.0,
    };

    /// <summary>Default length cap (seconds) for a soundbite clip.</summary>
    public const double DefaultSoundbiteCap = 12.0;

    // ── segment production ───────────────────────────────────────────────────

    /// <summary>Images-only segment at Medium pace, captions on.</summary>
    public static double ProduceStillSegment(IReadOnlyList<string> images, string script, string outMp4, string voice = null)
        => ProduceSegment(images.Select(p => (p, false)).ToList(), Array.Empty<(string, string)>(), script, outMp4, voice,
                          Pace.Medium, true, DefaultSoundbiteCap, null, null, null);

    public static double ProduceSegment(IReadOnlyList<(string path, bool isVideo)> broll, string script, string outMp4,
                                        string voice = null, Pace pace = Pace.Medium)
        => ProduceSegment(broll, Array.Empty<(string, string)>(), script, outMp4, voice,
                          pace, true, DefaultSoundbiteCap, null, null, null);

    /// <summary>One narrated segment: the script is split on [CLIP n] markers; each text chunk is
    /// voiced and laid over a B-roll montage (or a plain panel without B-roll), each marker plays its
    /// soundbite (optionally inset over B-roll), then everything is joined and captioned (word-timed
    /// karaoke when available, else burned SRT). Returns the length in seconds.</summary>
    public static double ProduceSegment(IReadOnlyList<(string path, bool isVideo)> broll,
        IReadOnlyList<(string path, string note)> soundbites, string script, string outMp4,
        string voice = null, Pace pace = Pace.Medium, bool captions = true, double soundbiteCap = DefaultSoundbiteCap,
        StylePack pack = null, IReadOnlySet<int> fullLength = null,
        IReadOnlyDictionary<int, (string corner, double widthFrac, double visibleSec)> pipOverlays = null)
    {
        pack ??= StylePack.Default;
        // A segment needs at least one B-roll item or one soundbite.
        if (broll.Count == 0 && soundbites.Count == 0) throw new ArgumentException("no visuals");
        var work = Path.Combine(Path.GetTempPath(), $"recall_seg_{Guid.NewGuid():N}");
        Directory.CreateDirectory(work);
        try
        {
            var (chunks, clipAfter) = SplitScriptOnClips(script, soundbites.Count);
            var parts = new List<string>();
            var cues = new List<(double s, double e, string t)>();
            double clock = 0;
            int motionCursor = 0;
            var clipOffset = new Dictionary<string, double>();
            int montageId = 0;
            for (int i = 0; i < chunks.Count; i++)
            {
                var text = chunks[i].Trim();
                if (text.Length > 0)
                {
                    var wav = Path.Combine(work, $"nar{i}.wav");
                    var dur = Tts(text, wav, voice);
                    // Chunks that voice to zero length add neither picture nor caption time.
                    if (dur > 0)
                    {
                        string part;
                        if (broll.Count > 0)
                        {
                            var montage = BuildMontage(broll, dur, pace, work, ref motionCursor, clipOffset, montageId++, pack.KenBurnsZoom);
                            part = Path.Combine(work, $"narr{i}.mp4");
                            MuxNarration(montage, wav, part);
                        }
                        else
                        {
                            part = Path.Combine(work, $"panel{i}.mp4");
                            Run($"-y -f lavfi -i color=c=0x12151E:s={OutW}x{OutH}:r={Fps} -i {Q(wav)} " +
                                $"-shortest {VideoOut} {AudioOut} {Q(part)}");
                        }
                        var partDur = DurationSeconds(part);
                        // Captions use the muxed part's length, so cue times match the picture.
                        if (captions) AddCaptionCues(cues, text, clock, clock + partDur);
                        clock += partDur;
                        parts.Add(part);
                    }
                }
                if (i < clipAfter.Count && clipAfter[i] is int n && n >= 0 && n < soundbites.Count)
                {
                    var clipOut = Path.Combine(work, $"sb{i}.mp4");
                    // MaxValue leaves the clip's own length as the only limit.
                    var cap = fullLength != null && fullLength.Contains(n) ? double.MaxValue : soundbiteCap;
                    if (pipOverlays != null && pipOverlays.TryGetValue(n, out var pip) && broll.Count > 0)
                    {
                        var inset = Path.Combine(work, $"sbp{i}.mp4");
                        RenderSoundbite(soundbites[n].path, inset, cap);
                        // uid 1000+i keeps these montage file names apart from narration montages,
                        // which count up from 0.
                        var under = BuildMontage(broll, DurationSeconds(inset), pace, work, ref motionCursor, clipOffset, 1000 + i, pack.KenBurnsZoom);
                        OverlayPip(under, inset, clipOut, pip.corner, pip.widthFrac, pip.visibleSec);
                    }
                    else RenderSoundbite(soundbites[n].path, clipOut, cap);
                    // The soundbite advances the clock but adds no cues. Its speech is captioned
                    // only by the karaoke path.
                    clock += DurationSeconds(clipOut);
                    parts.Add(clipOut);
                }
            }
            if (parts.Count == 0) throw new InvalidOperationException("nothing to render");
            var joined = Path.Combine(work, "joined.mp4");
            // With one part, that file is used as it is, and the name comparison below copies it
            // to outMp4.
            if (parts.Count == 1) joined = parts[0];
            else Concat(parts, joined);
            if (captions)
            {
                var capped = Path.Combine(work, "capped.mp4");
                bool burned = false;
                // Karaoke timing comes from the audio of the joined cut. If it fails or finds
                // nothing, burned SRT from the script cues is used.
                if (pack.Karaoke && Whisper.Available)
                {
                    try
                    {
                        var stamps = Whisper.WordStamps(joined);
                        if (stamps.Count > 0) { BurnKaraoke(joined, stamps, capped, pack); joined = capped; burned = true; }
                    }
                    catch (Exception ex) { Log.Write("karaoke captions failed, using SRT: " + ex.Message); }
                }
                if (!burned && cues.Count > 0)
                {
                    var srt = Path.Combine(work, "captions.srt");
                    WriteSrt(cues, srt);
                    // A failed caption burn still ships the uncaptioned cut.
                    try { BurnSubtitles(joined, srt, capped); joined = capped; }
                    catch (Exception ex) { Log.Write("caption burn failed, shipping without: " + ex.Message); }
                }
            }
            if (!string.Equals(joined, outMp4, StringComparison.OrdinalIgnoreCase)) File.Copy(joined, outMp4, true);
            return DurationSeconds(outMp4);
        }
        finally { try { Directory.Delete(work, true); } catch { } }
    }

    /// <summary>B-roll montage covering `seconds`: shots at the pace's target length, drawn from the
    /// pool in rotation. Video clips continue where they last left off (wrapping to the start) and get
    /// a silent track; stills get the next motion from the cycle.</summary>
    private static string BuildMontage(IReadOnlyList<(string path, bool isVideo)> pool, double seconds, Pace pace, string work,
        ref int motionCursor, Dictionary<string, double> clipOffset, int uid, double kenZoom = 1.12)
    {
        // The shot count is the duration over the pace's shot length, rounded and at least 1.
        // Math.Round rounds halves to even, so 10s at Medium (4.0s) gives 2 shots of 5s.
        var shots = Math.Max(1, (int)Math.Round(seconds / TargetShot(pace)));
        var shotLen = seconds / shots;
        var files = new List<string>();
        for (int i = 0; i < shots; i++)
        {
            // The same cursor picks both the pool item and the motion. It advances after the
            // montage so the next montage carries on from there.
            var (path, isVideo) = pool[(motionCursor + i) % pool.Count];
            var shot = Path.Combine(work, $"m{uid}_{i:00}.mp4");
            if (isVideo)
            {
                var at = clipOffset.TryGetValue(path, out var prev) ? prev : 0;
                // A clip too short to supply the next shot from its saved offset starts again at
                // 0.
                if (at + shotLen > DurationSeconds(path)) at = 0;
                clipOffset[path] = at + shotLen;
                TrimClip(path, at, shotLen, shot);
                var silent = Path.Combine(work, $"m{uid}_{i:00}s.mp4");
                // Trimmed clips keep their own audio, so it is replaced with silence. The
                // narration muxed on later then stays the only voice.
                Run($"-y -i {Q(shot)} -f lavfi -i anullsrc=channel_layout=stereo:sample_rate=44100 " +
                    $"-map 0:v -map 1:a -shortest {VideoOut} {AudioOut} {Q(silent)}");
                shot = silent;
            }
            else MotionStill(path, shotLen, shot, MotionCycle[(motionCursor + i) % MotionCycle.Length], kenZoom);
            files.Add(shot);
        }
        motionCursor += shots;
        var montage = Path.Combine(work, $"montage{uid}.mp4");
        // A single shot is returned directly without a concat.
        if (files.Count == 1) return files[0];
        Concat(files, montage);
        return montage;
    }

    /// <summary>A soundbite clip at its own speed, capped in length, fitted to the rung, with short
    /// fades in and out on picture and sound.</summary>
    private static void RenderSoundbite(string clip, string outMp4, double cap)
    {
        // A cap of 0 or less means the default cap. A clip whose length cannot be probed (0) uses
        // the cap as its length.
        var limit = cap <= 0 ? DefaultSoundbiteCap : cap;
        var len = Math.Min(DurationSeconds(clip), limit);
        if (len <= 0) len = limit;
        var t = F(len);
        // The picture and audio fade-outs both start 0.3s before the end. For a 12s bite that is
        // at 11.7s.
        var outAt = F(Math.Max(0, len - 0.3));
        Run($"-y -t {t} -i {Q(clip)} " +
            $"-vf \"scale={OutW}:{OutH}:force_original_aspect_ratio=decrease,pad={OutW}:{OutH}:(ow-iw)/2:(oh-ih)/2,setsar=1,fps={Fps}," +
            $"fade=t=in:st=0:d=0.2,fade=t=out:st={outAt}:d=0.3\" " +
            $"-af \"afade=t=in:st=0:d=0.15,afade=t=out:st={outAt}:d=0.3\" {VideoOut} {AudioOut} {Q(outMp4)}");
    }

    /// <summary>Split the script on [CLIP n] markers (1-based). chunks[i] is narration; clipAfter[i]
    /// is the soundbite played after it, or null. Clips never referenced are appended at the end.</summary>
    private static (List<string> chunks, List<int?> clipAfter) SplitScriptOnClips(string script, int nClips)
    {
        var chunks = new List<string>();
        var clipAfter = new List<int?>();
        // The marker matches [CLIP ...] case-insensitively. Only the first number inside it is
        // read.
        var marker = new Regex(@"\[\s*CLIP\b[^\]]*\]", RegexOptions.IgnoreCase);
        var placed = new HashSet<int>();
        int pos = 0;
        foreach (Match m in marker.Matches(script))
        {
            chunks.Add(script.Substring(pos, m.Index - pos));
            var num = Regex.Match(m.Value, @"\d+");
            // Marker numbers are 1-based, and a marker without a number gives -1. Out-of-range
            // numbers place no clip.
            var idx = num.Success && int.TryParse(num.Value, out var k) ? k - 1 : -1;
            clipAfter.Add(idx < 0 || idx >= nClips ? null : idx);
            if (idx >= 0 && idx < nClips) placed.Add(idx);
            pos = m.Index + m.Length;
        }
        chunks.Add(script.Substring(pos));
        while (clipAfter.Count < chunks.Count) clipAfter.Add(null);
        for (int c = 0; c < nClips; c++)
            if (!placed.Contains(c)) { chunks.Add(""); clipAfter.Add(c); }
        while (clipAfter.Count < chunks.Count) clipAfter.Add(null);
        return (chunks, clipAfter);
    }
}
