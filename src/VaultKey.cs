using System.IO;
namespace Recall;

/// <summary>
/// The vault master key is generated once and sealed at rest with DPAPI (current user). The
/// vault.key file holds DPAPI ciphertext and never plaintext base64.
/// </summary>
public static class VaultKey
{
    /// <summary>Adopt a base64 key into the sealed store.</summary>
    public static void StoreKey(string dataDir, string keyBase64)
        => Seal(Path.Combine(dataDir, "vault.key"), keyBase64);

    /// <summary>Seal a base64 key at <paramref name="path"/>.</summary>
    public static void Seal(string path, string keyBase64)
    {
        var cipher = System.Security.Cryptography.ProtectedData.Protect(
            Convert.FromBase64String(keyBase64),
            optionalEntropy: null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        File.WriteAllBytes(path, cipher);
    }

    /// <summary>Read (or create) the master key. On failure the error is logged, and a key derived
    /// from the machine and the user is returned.</summary>
    public static string GetOrCreate(string dataDir)
    {
        var keyFile = Path.Combine(dataDir, "vault.key");
        try
        {
            if (File.Exists(keyFile))
            {
                var cipher = File.ReadAllBytes(keyFile);
                var plain = System.Security.Cryptography.ProtectedData.Unprotect(
                    cipher, optionalEntropy: null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(plain);
            }

            // Fresh: 32 random bytes, sealed. We keep only ciphertext on disk.
            var key = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
            var sealed_ = System.Security.Cryptography.ProtectedData.Protect(
                key, optionalEntropy: null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            File.WriteAllBytes(keyFile, sealed_);
            return Convert.ToBase64String(key);
        }
        catch (Exception ex)
        {
            Log.Write("VaultKey fallback: " + ex.Message);
            // If DPAPI is unavailable or the sealed key is unreadable, fall back to a key that is
            // derived from the machine name and the user name.
            using var sha = System.Security.Cryptography.SHA256.Create();
            return Convert.ToBase64String(sha.ComputeHash(
                System.Text.Encoding.UTF8.GetBytes(Environment.MachineName + Environment.UserName + "totalrecall")));
        }
    }
}
