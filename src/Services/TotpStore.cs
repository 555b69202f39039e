using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PelteLix.Services;

/// <summary>The app-gate TOTP secret, encrypted at rest (per-user DPAPI).</summary>
public static class TotpStore
{
    /// <summary>Entropy of its own; changing it discards the stored secret.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PelteLix/v1/totp-secret");
    private static string Path => System.IO.Path.Combine(Paths.DataDir, "totp.dpapi");

    public static bool IsEnabled => File.Exists(Path);

    /// <summary>The stored secret, or null when none is stored or it can't be read.</summary>
    public static string? Load()
    {
        try
        {
            if (!File.Exists(Path)) return null;
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(Path), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch { return null; }
    }

    public static void Save(string secret)
    {
        var enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Paths.DataDir);
        File.WriteAllBytes(Path, enc);
    }
}
