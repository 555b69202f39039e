/*
 * Keeps an SSO cookie and its expiry as a JSON record, encrypted with per-user DPAPI in the app
 * data directory, so it can be read back or deleted later. Save logs a warning on failure, and
 * TryLoad returns false on any failure.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelteLix.Services;

/// <summary>
/// Persists the SSO session cookie encrypted at rest (per-user DPAPI), so the
/// session survives an app restart.
/// </summary>
public static class SessionStore
{
    /// <summary>
    /// Both Protect and Unprotect use these bytes, so a file saved with different entropy fails to
    /// decrypt and TryLoad returns false.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PelteLix/v1/sso-session");
    private static string Path => System.IO.Path.Combine(Paths.DataDir, "session.dpapi");

    public static void Save(string cookie, DateTimeOffset expires)
    {
        try
        {
            var blob = JsonSerializer.SerializeToUtf8Bytes(new Blob(cookie, expires));
            var enc = ProtectedData.Protect(blob, Entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Paths.DataDir);
            File.WriteAllBytes(Path, enc);
        }
        catch (Exception ex) { Logger.Warn("session save failed: " + ex.Message); }
    }

    public static bool TryLoad(out string cookie, out DateTimeOffset expires)
    {
        // The outputs are set before the try, so every false return leaves them empty and
        // MinValue.
        cookie = "";
        expires = DateTimeOffset.MinValue;
        try
        {
            if (!File.Exists(Path)) return false;
            var enc = File.ReadAllBytes(Path);
            var plain = ProtectedData.Unprotect(enc, Entropy, DataProtectionScope.CurrentUser);
            var blob = JsonSerializer.Deserialize<Blob>(plain);
            // An empty cookie counts as no session, even when decryption and parsing succeed.
            if (blob is null || string.IsNullOrEmpty(blob.Cookie)) return false;
            cookie = blob.Cookie;
            // The expiry is returned as stored and is not checked against the current time here.
            expires = blob.Expires;
            return true;
        }
        catch { return false; }
    }

    public static void Clear()
    {
        try { if (File.Exists(Path)) File.Delete(Path); } catch { /* ignore */ }
    }

    private sealed record Blob(string Cookie, DateTimeOffset Expires);
}
