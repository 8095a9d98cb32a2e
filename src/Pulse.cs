using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Recall;

/// <summary>
/// The app's check-in with its makers. Once a day (unless the user turned it off in Settings ›
/// Privacy) it posts the install id and version; the usage summary rides along only when the user
/// opted in. The uninstaller posts one last note. Everything here is best effort: a failure is
/// logged, never thrown into the caller.
/// The endpoint: env ZALVEMEX_PULSE_URL, else the <c>pulse:url</c> setting, else the default.
/// </summary>
public static class Pulse
{
    const string DefaultUrl = "https://feedback.example/api/pulse";
    const string OffKey = "pulse:off", OptInKey = "pulse:usage", IdKey = "pulse:install",
                 LastKey = "pulse:last", DaysKey = "pulse:days", UrlKey = "pulse:url";

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>The uninstaller runs before any store is open, so the switch, id and endpoint are
    /// mirrored into this small file ("id", "off", "url" lines) in the data folder.</summary>
    static string MirrorPath => Path.Combine(Log.Dir, "pulse.txt");

    public static string Version =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "dev";

    /// <summary>A developer's build (the updater's own test).</summary>
    public static bool IsDev => UpdateService.IsDevBuild;

    /// <summary>True when the daily check-in is switched off (no check-in, no usage summary, no uninstall note).</summary>
    public static bool Off(Store store) => store.GetSetting(OffKey) == "1";

    public static void SetOff(Store store, bool off)
    {
        store.SetSetting(OffKey, off ? "1" : "0");
        Mirror(store);
    }

    /// <summary>True when the user agreed to send the anonymous usage summary.</summary>
    public static bool OptedIn(Store store) => store.GetSetting(OptInKey) == "1";

    public static void SetOptedIn(Store store, bool on) => store.SetSetting(OptInKey, on ? "1" : "0");

    /// <summary>This install's random id, made on first use.</summary>
    public static string InstallId(Store store)
    {
        var id = store.GetSetting(IdKey);
        if (string.IsNullOrEmpty(id))
        {
            id = Guid.NewGuid().ToString("N");
            store.SetSetting(IdKey, id);
            Mirror(store);
        }
        return id;
    }

    /// <summary>A coarse bucket for a count, so the summary never carries exact numbers.</summary>
    public static string Bucket(long n) => n switch
    {
        <= 0 => "0",
        < 10 => "1-9",
        < 100 => "10-99",
        < 1_000 => "100-999",
        < 10_000 => "1k-10k",
        < 100_000 => "10k-100k",
        _ => "100k+",
    };

    /// <summary>The payload as indented JSON, as the settings card shows it.</summary>
    public static string Pretty(object payload) =>
        JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>A short label naming this copy in feedback: version and the install id's start.</summary>
    public static string CopyLabel()
    {
        var id = ReadMirror().GetValueOrDefault("id") ?? "";
        return id.Length >= 8 ? $"{Version} · {id[..8]}" : Version;
    }

    /// <summary>Sends the day's check-in when one is due (or now, with <paramref name="force"/>).
    /// The usage summary from <paramref name="payload"/> goes along only when opted in.</summary>
    public static void SendIfDue(Store store, Func<object> payload, bool force = false)
    {
        try
        {
            if (Off(store)) { Log.Write("[pulse] check-in is off — nothing sent"); return; }
            string today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            bool due = store.GetSetting(LastKey) != today;
            if (!due && !force) return;
            if (due)
            {
                store.SetSetting(LastKey, today);
                store.SetSetting(DaysKey, ((int.TryParse(store.GetSetting(DaysKey), out var d) ? d : 0) + 1).ToString());
            }
            object body = OptedIn(store)
                ? new { kind = "daily", install = InstallId(store), version = Version, usage = payload() }
                : new { kind = "daily", install = InstallId(store), version = Version };
            string json = JsonSerializer.Serialize(body);
            string url = UrlFor(store.GetSetting(UrlKey));
            Log.Write("[pulse] sending: " + json);
            _ = Task.Run(async () =>
            {
                try
                {
                    using var resp = await Http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
                    Log.Write($"[pulse] {url} → {(int)resp.StatusCode}");
                }
                catch (Exception ex) { Log.Write("[pulse] not sent: " + ex.Message); }
            });
        }
        catch (Exception ex) { Log.Write("[pulse] " + ex.Message); }
    }

    /// <summary>The uninstaller's last note (Velopack's before-uninstall hook): waits briefly, never throws.</summary>
    public static void SendUninstall(string version)
    {
        try
        {
            var m = ReadMirror();
            if (m.GetValueOrDefault("off") == "1") return;
            string json = JsonSerializer.Serialize(new { kind = "uninstall", install = m.GetValueOrDefault("id") ?? "", version });
            var send = Http.PostAsync(UrlFor(m.GetValueOrDefault("url")), new StringContent(json, Encoding.UTF8, "application/json"));
            Log.Write(send.Wait(TimeSpan.FromSeconds(5))
                ? $"[pulse] uninstall note → {(int)send.Result.StatusCode}" : "[pulse] uninstall note: no answer in 5 s");
        }
        catch (Exception ex) { Log.Write("[pulse] uninstall note not sent: " + ex.Message); }
        finally { Log.FlushNow(); }
    }

    static string UrlFor(string? setting)
    {
        var env = Environment.GetEnvironmentVariable("ZALVEMEX_PULSE_URL");
        return !string.IsNullOrWhiteSpace(env) ? env : !string.IsNullOrWhiteSpace(setting) ? setting : DefaultUrl;
    }

    static void Mirror(Store store)
    {
        try
        {
            Directory.CreateDirectory(Log.Dir);
            File.WriteAllText(MirrorPath,
                $"id={store.GetSetting(IdKey)}\noff={store.GetSetting(OffKey)}\nurl={store.GetSetting(UrlKey)}\n");
        }
        catch (Exception ex) { Log.Write("[pulse] mirror: " + ex.Message); }
    }

    static Dictionary<string, string> ReadMirror()
    {
        var d = new Dictionary<string, string>();
        try
        {
            if (File.Exists(MirrorPath))
                foreach (var line in File.ReadAllLines(MirrorPath))
                    if (line.IndexOf('=') is var i and > 0) d[line[..i]] = line[(i + 1)..];
        }
        catch { }
        return d;
    }
}
