using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Recall;

/// <summary>
/// Call-sign client — share-by-email, PC-to-PC. You confirm an address into a call sign;
/// sending a page seals it to that PC's public key and parks it on the relay; your PC collects
/// and opens it.
///
/// • The relay is a postbox, not a reader. Everything that matters is sealed client-side first.
/// • The mail is only the handshake for proving you own an address.
/// • What the relay holds for an address can only be changed with a token that only the
///   confirming PC holds.
/// </summary>
public static class CallSign
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public const string EmailKey    = "callsign:email";
    const  string TokenKey          = "callsign:token";   // base64, DPAPI-sealed
    const  string PrivKey           = "callsign:key";     // base64 PKCS#8, DPAPI-sealed
    public const string AskedKey    = "callsign:asked";
    public const string RelaySettingKey = "callsign:relay";

    static readonly byte[] Info = Encoding.UTF8.GetBytes("zalvemex callsign seal v1");
    static readonly byte[] Aad  = Encoding.UTF8.GetBytes("llcs1");

    /// <summary>
    /// The relay this client talks to. <see cref="Override"/> wins, then <c>ZALVEMEX_RELAY</c>,
    /// then the live default.
    /// </summary>
    public static string? Override;
    public static string Base
    {
        get
        {
            var o = Override;
            // The trailing '/' is trimmed so that Base + path doesn't produce "//".
            if (!string.IsNullOrEmpty(o)) return o.TrimEnd('/');
            var env = Environment.GetEnvironmentVariable("ZALVEMEX_RELAY");
            return string.IsNullOrEmpty(env) ? "https://relay.example" : env.TrimEnd('/');
        }
    }

    /// <summary>
    /// Does the relay this client will use speak <c>/v1/callsign</c>? Probes <c>/health</c> for
    /// the call sign flag. False when it isn't set, or when the relay doesn't answer.
    /// </summary>
    public static async Task<bool> ReadyAsync()
    {
        // When ok is false, j is default. The && stops before TryGetProperty, which would throw on
        // a default element.
        var (ok, j, _, _) = await Call(HttpMethod.Get, "/health");
        return ok && j.TryGetProperty("callsign", out var f) && f.ValueKind == JsonValueKind.True;
    }

    public static string Email(Store s) => (s.GetSetting(EmailKey) ?? "").Trim();
    /// <summary>
    /// Both parts are needed. An address without a readable token counts as unconfirmed.
    /// </summary>
    public static bool IsConfirmed(Store s) => Email(s).Length > 0 && Token(s) != null;

    static ECDiffieHellman MyKey(Store s)
    {
        // A fresh pair is made on every call. If a sealed key exists, it is imported over this
        // one, so the same pair comes back each time after the first run.
        var ec = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var raw = Unseal(s.GetSetting(PrivKey));
        if (raw != null) { ec.ImportPkcs8PrivateKey(raw, out _); return ec; }
        // First run on this PC: make the pair once, ever.
        s.SetSetting(PrivKey, Protect(ec.ExportPkcs8PrivateKey()));
        Log.Write("[callsign] this PC's key pair made (private half sealed to this Windows account)");
        return ec;
    }

    public static string MyPublicKey(Store s)
    {
        using var ec = MyKey(s);
        return Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo());
    }

    static string? Token(Store s)
    {
        var raw = Unseal(s.GetSetting(TokenKey));
        return raw == null ? null : Encoding.UTF8.GetString(raw);
    }

    static string Protect(byte[] raw) =>
        Convert.ToBase64String(ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser));
    static byte[]? Unseal(string? b64)
    {
        if (string.IsNullOrEmpty(b64)) return null;
        // Bad base64 or a failed unprotect both come back as null, which callers treat the same as
        // nothing stored.
        try { return ProtectedData.Unprotect(Convert.FromBase64String(b64), null, DataProtectionScope.CurrentUser); }
        catch { return null; }   // a different account, or tampered: as good as not there
    }

    // ---- the handshake --------------------------------------------------------------------

    /// <summary>Step 1 — send the code. A relay may hand the code straight back as <c>devCode</c>.</summary>
    public static async Task<(string? err, string? devCode)> StartAsync(string email)
    {
        var (ok, j, err, _) = await Call(HttpMethod.Post, "/v1/callsign/start", new { email });
        if (!ok) return (err, null);
        return (null, j.TryGetProperty("devCode", out var c) ? c.GetString() : null);
    }

    /// <summary>Step 2 — take the code, claim the address onto this PC, keep the token here.</summary>
    public static async Task<string?> VerifyAsync(Store s, string email, string code, string? name)
    {
        // These must be read before SetSetting below replaces them, or the old address could never
        // be retired.
        var oldToken = Token(s);                                     // captured BEFORE this claim overwrites them
        var oldEmail = Email(s);
        var (ok, j, err, _) = await Call(HttpMethod.Post, "/v1/callsign/verify", new
        {
            email,
            code,
            pubkey = MyPublicKey(s),
            name,
        });
        if (!ok) return err;
        var token   = j.GetProperty("token").GetString() ?? "";
        // If the relay omits the email, this falls back to the typed address, trimmed and
        // lower-cased.
        var got     = j.GetProperty("email").GetString() ?? email.Trim().ToLowerInvariant();
        s.SetSetting(TokenKey, Protect(Encoding.UTF8.GetBytes(token)));
        s.SetSetting(EmailKey, got);
        Log.Write("[callsign] confirmed — this ZalveMex answers to its call sign now");
        // Don't strand the old address claimed-but-useless with a token nobody holds any longer.
        // Retire it — but only once the NEW one's already confirmed and only if it's actually a
        // different address.
        if (oldToken != null && oldEmail.Length > 0 && !oldEmail.Equals(got, StringComparison.OrdinalIgnoreCase))
        {
            var (ge, _, gerr, _) = await Call(HttpMethod.Delete, "/v1/callsign", token: oldToken);
            Log.Write(ge ? "[callsign] the previous call sign was taken off the list"
                         : "[callsign] couldn't retire the previous call sign: " + gerr);
        }
        return null;
    }

    /// <summary>
    /// The relay stopped saying yes about this PC's call sign — it was claimed elsewhere, or
    /// taken off the index. Forget the claim here and tell whoever listens.
    /// </summary>
    public static event Action? Lost;
    static void LoseIfRefused(Store s, int status)
    {
        // Only 401 clears the claim. Other failures, including status 0 from a network error,
        // leave it alone.
        if (status != 401) return;                                              // only "not you any more", not "maybe a blip"
        // Stored as empty strings: Unseal turns "" into null, so Token reads as absent and
        // IsConfirmed becomes false.
        s.SetSetting(TokenKey, ""); s.SetSetting(EmailKey, "");
        Log.Write("[callsign] the relay no longer knows this PC's call sign (claimed elsewhere, or removed) — forgotten here");
        Lost?.Invoke();
    }

    /// <summary>Back to never-heard-of-you: off the relay's index and forgotten here.</summary>
    public static async Task<string?> ForgetAsync(Store s)
    {
        var token = Token(s);
        if (token != null)
        {
            var (ok, _, err, _) = await Call(HttpMethod.Delete, "/v1/callsign", token: token);
            // That exact error string means the relay already doesn't know this token, so local
            // forgetting goes ahead anyway.
            if (!ok && err != "Confirm your call sign first.") return err;
        }
        s.SetSetting(TokenKey, ""); s.SetSetting(EmailKey, "");
        Log.Write("[callsign] removed from the list");
        return null;
    }

    /// <summary>
    /// Set the name the relay shows beside this call sign. A failure says why; the claim still
    /// stands without it.
    /// </summary>
    public static async Task<string?> SetNameAsync(Store s, string name)
    {
        var token = Token(s);
        if (token == null) return null;                                       // not confirmed — nothing to rename; not an error
        var (ok, _, err, status) = await Call(HttpMethod.Post, "/v1/callsign/name", new { name = name }, token);
        // The name and the claim share one token, so a 401 here means the claim itself is gone.
        LoseIfRefused(s, status);                                             // a 401 here says the claim is gone, not just the name
        return ok ? null : err;
    }

    // ---- finding people and sending them something -----------------------------------------

    /// <summary>Look an address up: the name its owner gave, and the key a note needs. <c>err</c> null + found null = no such call sign, not trouble.</summary>
    public record Found(string Email, string PublicKey, string Name);
    public static async Task<(Found? found, string? error)> LookupAsync(Store s, string email)
    {
        var token = Token(s);
        if (token == null) return (null, "confirm your call sign first");
        var (ok, j, err, status) = await Call(HttpMethod.Post, "/v1/callsign/lookup", new { email }, token);
        LoseIfRefused(s, status);
        if (!ok) return (null, err);
        // "found": false is a clean miss: both parts come back null, which callers must tell apart
        // from an error.
        if (!j.GetProperty("found").GetBoolean()) return (null, null);
        return (new Found(
            j.GetProperty("email").GetString() ?? email,
            j.GetProperty("pubkey").GetString() ?? "",
            j.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : ""), null);
    }

    /// <summary>Seal a save link to one PC and park it. The relay stores the note and only that PC can read it.</summary>
    public static async Task<string?> DeliverAsync(Store s, Found to, string link)
    {
        var token = Token(s);
        if (token == null) return "confirm your call sign first";
        // The plaintext is the JSON {"u": link}. OpenNote reads back exactly that property.
        var sealed_ = Seal(to.PublicKey, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { u = link })));
        var (ok, _, err, status) = await Call(HttpMethod.Post, "/v1/inbox", new { to = to.Email, sealed_ }, token);
        LoseIfRefused(s, status);
        return ok ? null : err;
    }

    public record Note(string Id, string FromEmail, string FromName, string Sealed, long Created);
    /// <summary>What's parked for this PC right now. Opening waits for <see cref="OpenNote"/>.</summary>
    public static async Task<List<Note>> InboxAsync(Store s)
    {
        var list = new List<Note>();
        var token = Token(s);
        if (token == null) return list;
        var (ok, j, err, status) = await Call(HttpMethod.Get, "/v1/inbox", token: token);
        LoseIfRefused(s, status);
        // A 401 was already logged by LoseIfRefused, so it isn't logged a second time here.
        if (!ok) { if (err != null && status != 401) Log.Write("[callsign] inbox: " + err); return list; }
        foreach (var n in j.GetProperty("items").EnumerateArray())
            list.Add(new Note(
                n.GetProperty("id").GetString() ?? "",
                n.GetProperty("from_email").GetString() ?? "",
                n.GetProperty("from_name").GetString() ?? "",
                n.GetProperty("sealed").GetString() ?? "",
                n.GetProperty("created").GetInt64()));
        return list;
    }

    /// <summary>Settled — taken off the relay, never seen again.</summary>
    public static async Task DoneAsync(Store s, string id)
    {
        var token = Token(s);
        // The result is ignored. Without a token this does nothing, and a failed delete just
        // leaves the note on the relay.
        if (token != null) await Call(HttpMethod.Delete, "/v1/inbox/" + id, token: token);
    }

    public static string? OpenNote(Store s, Note note)
    {
        try
        {
            // Any failure, whether a bad envelope, a failed tag check or a missing "u", is logged
            // and returned as null.
            using var doc = JsonDocument.Parse(Open(s, note.Sealed));
            return doc.RootElement.GetProperty("u").GetString();
        }
        catch (Exception ex) { Log.Write($"[callsign] note {note.Id} won't open: {ex.Message}"); return null; }
    }

    // ---- the seal ---------------------------------------------------------------------------
    // One-shot ECDH per note: a fresh pair for every delivery, so two notes to one PC share no
    // keying material. The sender's ephemeral public key rides along in the envelope.

    /// <summary>base64url( ephemeralSpkiDer ) . base64url( gcmNonce ) . base64url( ciphertext || tag(16) ), AAD = "llcs1".</summary>
    public static string Seal(string recipientSpkiB64, byte[] plain)
    {
        // No curve is given here, because the import takes its parameters from the recipient's
        // key.
        using var theirs = ECDiffieHellman.Create();
        theirs.ImportSubjectPublicKeyInfo(Convert.FromBase64String(recipientSpkiB64), out _);
        using var mine = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var myPub = mine.ExportSubjectPublicKeyInfo();
        // The salt is the ephemeral public key's exact SPKI bytes. Open salts with the bytes it
        // decoded from the envelope, so both sides must use the same encoding of that key, byte
        // for byte.
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256,
            mine.DeriveRawSecretAgreement(theirs.PublicKey), 32, salt: myPub, Info);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ct = new byte[plain.Length];
        var tag = new byte[16];
        // The 16-byte tag is appended after the ciphertext, so the third part is plain.Length + 16
        // bytes long. Open depends on this and peels the last 16 bytes back off as the tag.
        using (var gcm = new AesGcm(key, 16)) gcm.Encrypt(nonce, plain, ct, tag, Aad);
        return $"{B64(myPub)}.{B64(nonce)}.{B64(ct.Concat(tag).ToArray())}";
    }

    static byte[] Open(Store s, string sealed_)
    {
        var parts = sealed_.Split('.');
        if (parts.Length != 3) throw new FormatException("not a sealed note");
        var theirs = UnB64(parts[0]);
        var nonce = UnB64(parts[1]);
        var body  = UnB64(parts[2]);
        using var mine = MyKey(s);
        using var them = ECDiffieHellman.Create();
        them.ImportSubjectPublicKeyInfo(theirs, out _);
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256,
            mine.DeriveRawSecretAgreement(them.PublicKey), 32, salt: theirs, Info);
        // A body shorter than 16 bytes makes this length negative and throws. A body that was
        // altered fails the tag check in Decrypt. Either way OpenNote catches it and returns null.
        var plain = new byte[body.Length - 16];
        using var gcm = new AesGcm(key, 16);
        gcm.Decrypt(nonce, body.AsSpan(0, body.Length - 16), body.AsSpan(body.Length - 16), plain, Aad);
        return plain;
    }

    /// <summary>
    /// Base64url without padding has no '.', so Open can split the envelope on '.' without
    /// ambiguity.
    /// </summary>
    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static byte[] UnB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // This puts back the padding that B64 stripped. A 22-char part gets (4 - 2) % 4 = 2 '='
        // added; a 24-char part gets (4 - 0) % 4 = 0.
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }

    /// <summary>One call, and never a throw — this runs on a thread that would rather lose one poll than the process.</summary>
    static async Task<(bool ok, JsonElement j, string? err, int status)> Call(
        HttpMethod m, string path, object? body = null, string? token = null)
    {
        try
        {
            using var req = new HttpRequestMessage(m, Base + path);
            if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            if (token != null) req.Headers.Add("X-Callsign-Token", token);
            using var resp = await Http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            JsonElement j;
            // Clone detaches the element from its JsonDocument, so it stays usable after this
            // method returns.
            try { j = JsonDocument.Parse(text).RootElement.Clone(); }
            catch { return (false, default, $"the ZalveMex relay answered oddly ({(int)resp.StatusCode})", (int)resp.StatusCode); }
            // If "ok" is present but isn't a boolean, GetBoolean throws. The outer catch then
            // reports that as not reaching the relay.
            var ok = j.TryGetProperty("ok", out var o) && o.GetBoolean();
            var err = ok ? null : j.TryGetProperty("error", out var e) ? e.GetString() : $"the relay said {(int)resp.StatusCode}";
            return (ok, j, err, (int)resp.StatusCode);
        }
        catch (Exception ex) { return (false, default, "couldn't reach the ZalveMex relay — " + ex.Message, 0); }
    }
}
