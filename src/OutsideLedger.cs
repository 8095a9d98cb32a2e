using System.IO;
using System.Text.Json;

namespace Recall;

/// <summary>
/// The ledger of exchanges with outside AIs: <see cref="Out"/> records something that left this
/// PC (what an AI was shown), <see cref="In"/> something an AI did here. The same who+what within a
/// minute of the last one is counted on that entry (×N) instead of a new row. Kept in
/// outside-ledger.json in the data folder once <see cref="Init"/> has named it.
/// </summary>
public static class OutsideLedger
{
    public sealed record Entry(DateTime Utc, string Who, string What, bool Out, int Count);

    const int Keep = 200;
    static readonly object Gate = new();
    static readonly List<Entry> Entries = new();   // oldest first
    static string? _file;
    static DateTime _seenUtc = DateTime.MinValue;

    /// <summary>Fires after every change, on the thread that made it.</summary>
    public static event Action? Changed;

    /// <summary>When something last left the PC (MinValue if never).</summary>
    public static DateTime LastOutUtc { get; private set; } = DateTime.MinValue;

    /// <summary>Something left the PC in the last 60 seconds.</summary>
    public static bool Hot => (DateTime.UtcNow - LastOutUtc).TotalSeconds < 60;

    /// <summary>Outgoing entries newer than the last <see cref="MarkSeen"/>.</summary>
    public static int Unseen { get { lock (Gate) return Entries.Count(e => e.Out && e.Utc > _seenUtc); } }

    public static void Init(string dataDir)
    {
        lock (Gate)
        {
            _file = Path.Combine(dataDir, "outside-ledger.json");
            Entries.Clear();
            try
            {
                if (File.Exists(_file))
                {
                    var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(_file));
                    if (saved != null)
                    {
                        Entries.AddRange(saved.Entries ?? new());
                        _seenUtc = saved.SeenUtc;
                    }
                }
            }
            catch (Exception ex) { Log.Write("[ledger] read: " + ex.Message); }
            LastOutUtc = Entries.Where(e => e.Out).Select(e => e.Utc).DefaultIfEmpty(DateTime.MinValue).Max();
        }
    }

    public static void Out(string who, string what) => Add(who, what, true);
    public static void In(string who, string what) => Add(who, what, false);

    static void Add(string who, string what, bool isOut)
    {
        var now = DateTime.UtcNow;
        lock (Gate)
        {
            var last = Entries.Count > 0 ? Entries[^1] : null;
            if (last != null && last.Out == isOut && last.Who == who && last.What == what && (now - last.Utc).TotalSeconds < 60)
                Entries[^1] = last with { Utc = now, Count = last.Count + 1 };
            else
                Entries.Add(new Entry(now, who, what, isOut, 1));
            if (Entries.Count > Keep) Entries.RemoveRange(0, Entries.Count - Keep);
            if (isOut) LastOutUtc = now;
            SaveLocked();
        }
        Changed?.Invoke();
    }

    /// <summary>The newest <paramref name="n"/> entries, newest first.</summary>
    public static IReadOnlyList<Entry> Recent(int n)
    {
        lock (Gate) return Entries.AsEnumerable().Reverse().Take(n).ToList();
    }

    public static void MarkSeen()
    {
        lock (Gate) { _seenUtc = DateTime.UtcNow; SaveLocked(); }
        Changed?.Invoke();
    }

    public static void Clear()
    {
        lock (Gate) { Entries.Clear(); LastOutUtc = DateTime.MinValue; SaveLocked(); }
        Changed?.Invoke();
    }

    static void SaveLocked()
    {
        if (_file == null) return;
        try { File.WriteAllText(_file, JsonSerializer.Serialize(new Saved { Entries = Entries.ToList(), SeenUtc = _seenUtc })); }
        catch (Exception ex) { Log.Write("[ledger] write: " + ex.Message); }
    }

    sealed class Saved
    {
        public List<Entry>? Entries { get; set; }
        public DateTime SeenUtc { get; set; }
    }
}
