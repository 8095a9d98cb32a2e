using System.Diagnostics;
using System.IO;
using System.Globalization;

namespace Recall;

/// <summary>
/// Word-level timestamps of spoken audio, for karaoke captions, through faster-whisper (the Python
/// package, run by the Python on PATH). Unavailable when Python or the package is missing.
/// </summary>
public static class Whisper
{
    const string Script =
        "import sys\nfrom faster_whisper import WhisperModel\n" +
        "m = WhisperModel('base', device='cpu', compute_type='int8')\n" +
        "segs, _ = m.transcribe(sys.argv[1], word_timestamps=True)\n" +
        "for s in segs:\n    for w in (s.words or []):\n        print(f'{w.start:.3f}\\t{w.end:.3f}\\t{w.word.strip()}', flush=True)\n";

    static bool? _available;

    /// <summary>True once `python -c "import faster_whisper"` succeeded (asked once per run).</summary>
    public static bool Available => _available ??= Run("-c \"import faster_whisper\"", 20000).Code == 0;

    /// <summary>Every spoken word in the media file with its start and end second, in order.</summary>
    public static List<(double s, double e, string w)> WordStamps(string mediaPath)
    {
        var py = Path.Combine(Path.GetTempPath(), $"zalvemex-whisper-{Guid.NewGuid():N}.py");
        File.WriteAllText(py, Script);
        try
        {
            var (code, output, err) = Run($"\"{py}\" \"{mediaPath}\"", 30 * 60 * 1000);
            if (code != 0) throw new InvalidOperationException("faster-whisper failed: " + err.Trim().Split('\n').LastOrDefault());
            return ParseStamps(output);
        }
        finally { try { File.Delete(py); } catch { } }
    }

    /// <summary>Lines of "start\tend\tword"; a line that doesn't read that way, or has no word, is skipped.</summary>
    internal static List<(double s, double e, string w)> ParseStamps(string output)
    {
        var list = new List<(double, double, string)>();
        foreach (var line in output.Split('\n'))
        {
            var p = line.TrimEnd('\r').Split('\t');
            if (p.Length == 3 && p[2].Trim().Length > 0
                && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var s)
                && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var e))
                list.Add((s, e, p[2].Trim()));
        }
        return list;
    }

    static (int Code, string Out, string Err) Run(string args, int timeoutMs)
    {
        try
        {
            var psi = new ProcessStartInfo(OperatingSystem.IsWindows() ? "python" : "python3", args)
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            psi.Environment["PYTHONIOENCODING"] = "utf-8";
            using var p = Process.Start(psi)!;
            var outTask = p.StandardOutput.ReadToEndAsync();
            var errTask = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs)) { try { p.Kill(true); } catch { } return (-1, "", "timed out"); }
            return (p.ExitCode, outTask.Result, errTask.Result);
        }
        catch (Exception ex) { return (-1, "", ex.Message); }
    }
}
