using System.IO;
using System.Text;

namespace Recall;

/// <summary>
/// The app's log: one line per event, "yyyy-MM-dd HH:mm:ss.fff  text", appended to log.txt in the
/// data folder (ZALVEMEX_DATA_DIR, else %LOCALAPPDATA%\TotalRecall). Lines are queued and written
/// in batches off the caller's thread; FlushNow writes what is queued before a crash or exit.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();
    private static readonly StringBuilder Pending = new();
    private static Timer? _timer;

    public static string Dir
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("ZALVEMEX_DATA_DIR");
            return env is { Length: > 0 } ? env
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TotalRecall");
        }
    }

    public static string FilePath => Path.Combine(Dir, "log.txt");

    public static void Write(string? text)
    {
        lock (Gate)
        {
            Pending.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("  ").Append(text).Append(Environment.NewLine);
            _timer ??= new Timer(_ => FlushNow(), null, 500, 500);
        }
    }

    public static void FlushNow()
    {
        string text;
        lock (Gate)
        {
            if (Pending.Length == 0) return;
            text = Pending.ToString();
            Pending.Clear();
        }
        try
        {
            Directory.CreateDirectory(Dir);
            using var fs = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            var bytes = Encoding.UTF8.GetBytes(text);
            fs.Write(bytes, 0, bytes.Length);
        }
        catch { }
    }
}
