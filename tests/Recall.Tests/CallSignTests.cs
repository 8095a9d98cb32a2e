using System.Security.Cryptography;
using System.Text;
using Recall;
using Xunit;

namespace Recall.Tests;

// Opening on this PC needs the DPAPI-sealed private key (Windows only), so the seal is checked by
// opening it with the recipient's key the way the envelope's own description says.
public class CallSignTests
{
    static byte[] UnB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }

    static byte[] Open(ECDiffieHellman me, string sealed_)
    {
        var p = sealed_.Split('.');
        var (eph, nonce, body) = (UnB64(p[0]), UnB64(p[1]), UnB64(p[2]));
        using var them = ECDiffieHellman.Create();
        them.ImportSubjectPublicKeyInfo(eph, out _);
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, me.DeriveRawSecretAgreement(them.PublicKey), 32, eph,
                                 Encoding.UTF8.GetBytes("zalvemex callsign seal v1"));
        var plain = new byte[body.Length - 16];
        using var gcm = new AesGcm(key, 16);
        gcm.Decrypt(nonce, body.AsSpan(0, body.Length - 16), body.AsSpan(body.Length - 16), plain, Encoding.UTF8.GetBytes("llcs1"));
        return plain;
    }

    [Fact]
    public void SealedNoteOpensWithTheRecipientsKeyOnly()
    {
        using var me = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var msg = Encoding.UTF8.GetBytes("{\"u\":\"https://relay.example/p/abc\"}");
        var sealed_ = CallSign.Seal(Convert.ToBase64String(me.ExportSubjectPublicKeyInfo()), msg);
        Assert.Equal(3, sealed_.Split('.').Length);
        Assert.DoesNotContain('=', sealed_);
        Assert.Equal(msg, Open(me, sealed_));
        // Every note has its own ephemeral key and nonce.
        Assert.NotEqual(sealed_, CallSign.Seal(Convert.ToBase64String(me.ExportSubjectPublicKeyInfo()), msg));
        // Another key, or a changed byte, fails the tag check.
        using var other = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        Assert.ThrowsAny<CryptographicException>(() => Open(other, sealed_));
        var bad = sealed_[..^2] + (sealed_[^2] == 'A' ? 'B' : 'A') + sealed_[^1];
        Assert.ThrowsAny<CryptographicException>(() => Open(me, bad));
    }
}
