using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Recall;

/// Pro gating. The free edition keeps one chain; Pro adds more chains and the gated extras,
/// through a trial, a licence key or a subscription key.
internal static class Pro
{
    /// The free edition's chain count.
    public const int FreeChains = 1;
    public const int MaxChains = 3;
    public const int TrialDays = 14;

    public static readonly string[] Gates =
        { "multi-chain", "song-pick", "peer-send", "ask-results", "scout", "phone-push" };
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static int ChainSlots(Store store)
    {
        if (!IsActive(store)) return FreeChains;
        return Math.Clamp(int.TryParse(store.GetSetting("pro:chainSlots"), out var n) ? n : 2,
            1, MaxChains);
    }

    public static void SetChainSlots(Store store, int n) =>
        store.SetSetting("pro:chainSlots", Math.Clamp(n, 1, MaxChains).ToString());
    private const string Setting = "pro:key";
    private const string Secret = "<pro-key-secret>";

    /// A 14-day trial of every Pro gate, from first run. Local state only.
    static DateTime? _trialEnd;
    public static DateTime TrialEnd(Store store)
    {
        if (_trialEnd is { } t) return t;
        DateTime start;
        try
        {
            if (!DateTime.TryParse(store.GetSetting("pro:trialStart"), null,
                    DateTimeStyles.RoundtripKind, out start))
            {
                start = DateTime.UtcNow;
                store.SetSetting("pro:trialStart", start.ToString("o"));
                Log.Write("Pro: 14-day trial started");
            }
        }
        catch { start = DateTime.UtcNow; }
        return (_trialEnd = start.AddDays(TrialDays)).Value;
    }
    public static bool TrialActive(Store store) => DateTime.UtcNow < TrialEnd(store);
    public static int TrialDaysLeft(Store store) =>
        Math.Max(0, (int)Math.Ceiling((TrialEnd(store) - DateTime.UtcNow).TotalDays));

    /// Every Pro gate with its hit count; a gate nobody hits is listed too, with zero.
    public static Dictionary<string, int> GateHits(Store store)
    {
        var d = new Dictionary<string, int>();
        foreach (var g in Gates)
            d[g] = int.TryParse(store.GetSetting("gate:" + g), out var n) ? n : 0;
        return d;
    }

    /// Count a hit on a Pro gate. Local only.
    public static void GateHit(Store store, string gate)
    {
        try
        {
            var n = int.TryParse(store.GetSetting("gate:" + gate), out var v) ? v + 1 : 1;
            store.SetSetting("gate:" + gate, n.ToString());
            Log.Write($"[gate] {gate} → {n}");
        }
        catch { /* a counter must never cost a click */ }
    }

    /// An active trial, or a licence — a subscription counts while it has verifiably been
    /// paid recently.
    public static bool IsActive(Store store) => IsLicensed(store) || TrialActive(store);
    /// The grace constants.
    public const int OfflineGraceDays = 30;
    public const int PastDueGraceDays = 7;
    static bool? _cached;
    static string? _cachedKey;
    static DateTime? _cachedUntil;

    public static bool IsLicensed(Store store)
    {
        string key;
        try { key = store.GetSetting(Setting) ?? ""; } catch { return false; }
        // Cache the answer while nothing it depends on has changed: the key and the
        // subscription's grace edge (a cached "true" must lapse on its own there).
        if (_cached is { } cv && key == _cachedKey &&
            !(_cachedUntil is { } u && DateTime.UtcNow >= u))
            return cv;
        _cachedKey = key;
        _cachedUntil = null;
        if (!Validate(key)) return (_cached = false).Value;
        // Lifetime and annual keys are valid without ever hearing from the server.
        if (!IsSubscriptionKey(key)) return (_cached = true).Value;
        // A subscription key with no stored state for it starts out pending from now.
        if (SubOwner(store).Length == 0)
        {
            try { WriteSub(store, new SubState("pending", DateTime.UtcNow, null, false, null), key); _cachedKey = key; } catch { }
        }
        var sub = ReadSub(store);
        _cached = SubCurrent(sub, DateTime.UtcNow);
        if (_cached == true)
            _cachedUntil = sub.PaidThrough is { } pt ? pt.AddDays(GraceDays(sub)) : (DateTime?)null;
        return _cached.Value;

    }

    /// A subscription key is a full-length key whose payload starts with S; Pro lasts while
    /// the server confirms a paid period.
    public static bool IsSubscriptionKey(string? key)
    {
        var n = Normalize(key);
        return n.Length == 15 && n[0] == 'S';
    }

    /// The licence server's base address: the "pro:licenceBase" setting, else production.
    public static string LicenceBase(Store s) =>
        s.GetSetting("pro:licenceBase") is { Length: > 0 } b ? b.TrimEnd('/') : "https://zalvemex.app";

    /// Ask the server where this subscription stands. Returns the SubState the server says
    /// now, or null when no usable answer came.
    public static async Task<SubState?> AskAsync(string baseUrl, string key, bool fresh)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { key = Format(key), fresh });
            using var r = await Http.PostAsync(baseUrl + "/api/licence",
                new StringContent(body, Encoding.UTF8, "application/json"));
            if (!r.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            var state = root.TryGetProperty("state", out var st) ? st.GetString() ?? "" : "";
            if (state is not ("active" or "past_due" or "ended" or "unknown")) return null;
            DateTime? pt = null;
            if (root.TryGetProperty("paidThrough", out var pe) &&
                pe.ValueKind == JsonValueKind.String &&
                DateTime.TryParse(pe.GetString(), null,
                    DateTimeStyles.RoundtripKind, out var when))
                pt = when.ToUniversalTime();
            var plan = root.TryGetProperty("plan", out var pl) && pl.ValueKind == JsonValueKind.String
                ? pl.GetString() : null;
            var ending = root.TryGetProperty("ending", out var en) && en.ValueKind == JsonValueKind.True;
            return new SubState(state, pt, plan, ending, DateTime.UtcNow);
        }
        catch { return null; }
    }

    /// Apply an answer — or not. An answer for a key no longer held is dropped, and an
    /// "unknown" does not overwrite a pending subscription less than a day old.
    public static bool ApplyAnswer(Store s, string key, SubState answer)
    {
        if (Normalize(s.GetSetting(Setting)) != Normalize(key)) return false; // superseded
        var cur = ReadSub(s);
        if (answer.State == "unknown" && cur.State == "pending" && cur.PaidThrough is { } t
            && DateTime.UtcNow - t < TimeSpan.FromDays(1)) return false; // a trial in the window
        WriteSub(s, answer, key);
        return true;
    }

    public static SubState ReadSub(Store s)
    {
        try
        {
            return new(
                s.GetSetting("pro:sub:state") ?? "",
                dtt(s.GetSetting("pro:sub:paidThrough")),
                s.GetSetting("pro:sub:plan"),
                s.GetSetting("pro:sub:ending") == "1",
                dtt(s.GetSetting("pro:sub:checked")));
        }
        catch { return new("", null, null, false, null); }
    }

    /// Whose cached state this is: written together with the state, so a stored state
    /// always belongs to the key it was written for.
    static string SubOwner(Store s) => Normalize(s.GetSetting("pro:sub:key"));
    static void WriteSub(Store s, SubState st, string forKey)
    {
        s.SetSetting("pro:sub:key", Normalize(forKey));
        s.SetSetting("pro:sub:state", st.State);
        s.SetSetting("pro:sub:paidThrough", st.PaidThrough?.ToString("o") ?? "");
        s.SetSetting("pro:sub:plan", st.Plan ?? "");
        s.SetSetting("pro:sub:ending", st.Ending ? "1" : "0");
        s.SetSetting("pro:sub:checked", st.Checked?.ToString("o") ?? "");
        _cached = null;
    }

    /// The grace window after the paid-through date: 7 days when past due, none for a
    /// cancelled active subscription, otherwise 30 days.
    static int GraceDays(SubState st) =>
        st.State == "past_due" ? PastDueGraceDays :
        (st.State == "active" && st.Ending) ? 0 : OfflineGraceDays;

    /// Honour the last answer from the server until its grace window lapses.
    public static bool SubCurrent(SubState st, DateTime nowUtc) => st.State switch
    {
        "active" => st.PaidThrough is { } t && nowUtc < t.AddDays(GraceDays(st)),
        "past_due" => st.PaidThrough is { } t && nowUtc < t.AddDays(GraceDays(st)),
        "ended" => false,
        "unknown" => false,
        _ => st.PaidThrough is { } t && nowUtc < t.AddDays(GraceDays(st)),
    };

    /// The one status line for a subscription key.
    public static string SubLine(SubState st, DateTime nowUtc)
    {
        var plan = st.Plan == "year" ? "Pro yearly" : st.Plan == "month" ? "Pro monthly" : "Pro";
        return st.State switch
        {
            "active" when st.Ending && !SubCurrent(st, nowUtc) =>
                "Your subscription ended, so the Pro extras are off. Your memory is untouched, and free forever. "
                + "Subscribe again at zalvemex.app/pro and paste the new key to bring Pro back.",
            "active" when !SubCurrent(st, nowUtc) =>
                "ZalveMex couldn't confirm your subscription for 30 days, so the Pro extras are off. "
                + "Connect to the internet and it comes straight back.",
            "active" when st.PaidThrough is { } t0 && t0 < nowUtc =>
                $"{plan} is on. ZalveMex will confirm the renewal the next time it's online "
                + $"(it can wait until {dtu(st.PaidThrough.Value.AddDays(30))}).",
            "active" when st.Ending =>
                $"{plan} — ends {dtu(st.PaidThrough)}: you cancelled. Manage turns it back on.",
            "active" =>
                $"{plan} — renews {dtu(st.PaidThrough)}. Thank you — this is what funds the free core.",
            "past_due" when SubCurrent(st, nowUtc) =>
                $"Your last payment didn't go through. Pro stays on until {dtu(st.PaidThrough!.Value.AddDays(7))} — Manage → update your card.",
            "past_due" => "Your payment didn't go through, so the Pro extras are off. Your memory is untouched — Manage → update your card.",
            "ended" =>
                "Your subscription ended, so the Pro extras are off. Your memory is untouched, and free forever. "
                + "Subscribe again at zalvemex.app/pro and paste the new key to bring Pro back.",
            "unknown" =>
                "zalvemex.app has no subscription for this key, so the Pro extras are off. Check the key on your receipt page.",
            _ => SubCurrent(st, nowUtc)
                ? $"Pro is on. ZalveMex will confirm your subscription the next time it's online (it can wait until {dtu(st.PaidThrough!.Value.AddDays(30))})."
                : "ZalveMex couldn't confirm your subscription for 30 days, so the Pro extras are off. Connect to the internet and it comes straight back.",
        };
    }
    internal static DateTime? dtt(string? v) => DateTime.TryParse(v, null,
        DateTimeStyles.RoundtripKind, out var d) ? d.ToUniversalTime() : null;
    internal static string dtu(DateTime? d) => d?.ToLocalTime().ToString("MMMM d, yyyy") ?? "soon";

    /// The subscription management page, asked for with the key. Null + a reason when it
    /// cannot be had.
    public static async Task<(string? Url, string? Error)> ManageUrlAsync(string baseUrl, string key)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { key = Format(key) });
            using var r = await Http.PostAsync(baseUrl + "/api/manage",
                new StringContent(body, Encoding.UTF8, "application/json"));
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            if (root.TryGetProperty("url", out var u) && u.GetString() is { Length: > 0 } url)
                return (url, null);
            return (null, root.TryGetProperty("error", out var e) ? e.GetString() : $"zalvemex.app said {(int)r.StatusCode}");
        }
        catch (Exception e) { return (null, "Couldn't reach zalvemex.app — " + e.Message); }
    }
    /// Activate a key. False = not a key.
    public static bool TryActivate(Store store, string key)
    {
        key = Normalize(key);
        if (!Validate(key)) return false;
        // A new subscription key starts out pending from now.
        if (IsSubscriptionKey(key) && SubOwner(store) != key)
            WriteSub(store, new SubState("pending", DateTime.UtcNow, null, false, null), key);
        store.SetSetting(Setting, key);
        _cachedKey = null;
        _cached = null;
        Log.Write("Pro: activated" + (IsSubscriptionKey(key) ? " (subscription key — confirmed once a day)" : ""));
        return true;
    }

    public static void Deactivate(Store store)
    {
        store.SetSetting(Setting, "");
        _cachedKey = ""; _cached = false; _cachedUntil = null;
        Log.Write("Pro: deactivated");
    }

    /// Normalize what the person typed: whitespace, dashes and the display "LORE"
    /// prefix are optional — the key is 15 chars grouped 5-5-5 after the display prefix.
    public static string Normalize(string? key)
    {
        var s = new string((key ?? "").ToUpperInvariant()
            .Where(ch => !char.IsWhiteSpace(ch) && ch != '-').ToArray());
        if (s.StartsWith("LORE", StringComparison.Ordinal)) s = s[4..];
        return new string(s.Where(ch => Alphabet.Contains(ch)).ToArray());
    }

    const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ"; // Crockford, no I L O U
    static bool Validate(string raw)
    {
        var s = Normalize(raw);
        if (s.Length != 15) return false;
        return Check(s[..10]) == s[10..];
    }

    static string Check(string payload)
    {
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(Secret));
        var m = h.ComputeHash(Encoding.UTF8.GetBytes(payload));
        var sb = new StringBuilder();
        for (int i = 0; i < 5; i++) sb.Append(Alphabet[m[i] % Alphabet.Length]);
        return sb.ToString();
    }

    /// Mints a key from up to 10 payload chars, padded with '0'; a payload starting with S
    /// is refused, since S marks a subscription key.
    public static string Issue(string? payload10)
    {
        var p = Normalize(payload10).PadRight(10, '0')[..10];
        if (p[0] == 'S') throw new ArgumentException(
            "A hand-minted key must not start with S — S marks a subscription key.", nameof(payload10));
        return $"LORE-{p[..5]}-{p[5..]}-{Check(p)}";
    }

    /// Display form of a normalized key: LORE-XXXXX-XXXXX-XXXXX.
    public static string Format(string raw)
    {
        var s = Normalize(raw);
        return s.Length == 15 ? $"LORE-{s[..5]}-{s[5..10]}-{s[10..]}" : "";
    }
    public sealed record SubState(string State, DateTime? PaidThrough, string? Plan,
        bool Ending, DateTime? Checked);
}
