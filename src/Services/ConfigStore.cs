using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace PelteLix.Services;

/// <summary>
/// Stores the tunnel config encrypted at rest with DPAPI (current-user scope),
/// and materializes a plaintext copy only for the active tunnel session.
/// </summary>
public static class ConfigStore
{
    /// <summary>
    /// Changing this entropy makes every stored config undecryptable, because Unprotect must be
    /// given the same bytes as Protect.
    /// </summary>
    private static readonly byte[] OptionalEntropy = Encoding.UTF8.GetBytes("PelteLix/v1/tunnel-config");

    public static bool HasConfig => File.Exists(Paths.EncryptedConfig);

    /// <summary>Import a .conf file from a given source path (encrypts and stores it).</summary>
    public static TunnelMeta Import(string sourceConfPath) => ImportText(File.ReadAllText(sourceConfPath), "imported");

    /// <summary>Provision a config directly from WireGuard text.</summary>
    public static TunnelMeta ImportText(string confText, string how = "provisioned")
    {
        // Parse throws on invalid text before anything is written, so a bad import never replaces
        // the stored config.
        var meta = Parse(confText);   // validate first
        var plain = Encoding.UTF8.GetBytes(confText);
        // CurrentUser scope means only this Windows user can decrypt the blob.
        var cipher = ProtectedData.Protect(plain, OptionalEntropy, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Paths.DataDir);
        File.WriteAllBytes(Paths.EncryptedConfig, cipher);
        Array.Clear(plain, 0, plain.Length);
        // Only the derived public key and an eight-character PSK prefix go to the log, never the
        // private key.
        Logger.Info($"config {how} (endpoint {meta.Endpoint}, address {meta.Address}, " +
                    $"pubkey {PublicKeyFrom(confText)}, psk {PskFingerprintFrom(confText)})");
        return meta;
    }

    /// <summary>Return the decrypted config text.</summary>
    public static string DecryptText()
    {
        var cipher = File.ReadAllBytes(Paths.EncryptedConfig);
        // Throws if the blob belongs to another user or the entropy differs; GetMeta, Fingerprint
        // and the key helpers turn that into placeholders.
        var plain = ProtectedData.Unprotect(cipher, OptionalEntropy, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>Directory holding the plaintext config for the live tunnel session.</summary>
    public static string ActiveDir => Path.Combine(Paths.DataDir, "active");

    public static string ActiveConfigPath(string tunnelName) =>
        Path.Combine(ActiveDir, tunnelName + ".conf");

    /// <summary>
    /// Decrypt the stored config into a temp file named after the tunnel for
    /// wireguard.exe /installtunnelservice.
    /// </summary>
    public static string MaterializeActive(string tunnelName)
    {
        Directory.CreateDirectory(ActiveDir);
        // The ACL is set before the plaintext is written, so the new file inherits the restricted
        // rules. If hardening fails, only a warning is logged and the write still happens.
        HardenAcl(ActiveDir);   // SYSTEM + Administrators + current user only
        var path = ActiveConfigPath(tunnelName);
        // Overwrites any earlier copy for the same tunnel name.
        File.WriteAllText(path, DecryptText());
        try
        {
            // remove the scratch dir so our hardened copy is the only one left
            var tmpDir = Path.Combine(Paths.DataDir, "tmp");
            if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, true);
        }
        catch { /* best effort */ }
        return path;
    }

    /// <summary>
    /// Missing files and delete failures are ignored.
    /// </summary>
    public static void DeleteActive(string tunnelName)
    {
        try
        {
            var path = ActiveConfigPath(tunnelName);
            if (File.Exists(path)) File.Delete(path);
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Explicit deny-all-but-need ACL: break inheritance (with removed ACEs) and
    /// allow only SYSTEM, the Administrators group, and the current user.
    /// </summary>
    private static void HardenAcl(string dir)
    {
        try
        {
            var sec = new DirectorySecurity();
            void Allow(IdentityReference id) => sec.AddAccessRule(new FileSystemAccessRule(
                id, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            // Protecting the DACL without keeping inherited entries leaves exactly the rules added
            // below. They flow to child files and folders.
            sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            Allow(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));
            Allow(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            var me = WindowsIdentity.GetCurrent().User;
            // When the token has no user SID, only SYSTEM and Administrators get access.
            if (me is not null) Allow(me);
            new DirectoryInfo(dir).SetAccessControl(sec);
        }
        catch (Exception ex)
        {
            Logger.Warn($"active-config ACL hardening skipped: {ex.Message}");
        }
    }

    /// <summary>Parse WireGuard .conf into a displayable summary.</summary>
    public static TunnelMeta GetMeta()
    {
        // Any failure, from a missing file to decryption or parsing, yields dash placeholders.
        try { return Parse(DecryptText()); }
        catch { return new TunnelMeta("—", "—", "—", "—"); }
    }

    /// <summary>SHA-256 fingerprint of the on-disk config, so config rotation
    /// can be detected.</summary>
    public static string Fingerprint()
    {
        try
        {
            // Hashes the decrypted text rather than the file bytes, because DPAPI output differs
            // on every Protect. Empty means no config or an unreadable one.
            if (!HasConfig) return "";
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(DecryptText()))).ToLowerInvariant();
        }
        catch { return ""; }
    }

    /// <summary>Public key derived from the tunnel's PrivateKey (via wg.exe),
    /// so it can be matched against the server's peer list.</summary>
    public static string PublicKey()
    {
        try { return PublicKeyFrom(DecryptText()); } catch { return "?"; }
    }

    public static string PublicKeyFrom(string conf)
    {
        // A 32-byte key is 43 or 44 base64 characters, depending on padding.
        var m = Regex.Match(conf, @"(?im)^\s*PrivateKey\s*=\s*([A-Za-z0-9+/=]{43,44})");
        if (!m.Success) return "?";
        // The private key goes to wg over stdin, not on the command line. A nonzero exit or empty
        // output gives "?".
        var (code, pub) = TunnelController.RunWithInput(Paths.WgExe, "pubkey", m.Groups[1].Value + "\n");
        return code == 0 && pub.Length > 0 ? pub.Trim() : "?";
    }

    /// <summary>(none) or abcdefgh… — shows whether a preshared key is
    /// configured, by its first eight characters.</summary>
    public static string PskFingerprint()
    {
        try { return PskFingerprintFrom(DecryptText()); } catch { return "?"; }
    }

    public static string PskFingerprintFrom(string conf)
    {
        var m = Regex.Match(conf, @"(?im)^\s*PresharedKey\s*=\s*([A-Za-z0-9+/=]{43,44})");
        if (!m.Success || m.Groups[1].Value.Length < 8) return "(none)";
        return m.Groups[1].Value[..8] + "…";
    }

    public static TunnelMeta Parse(string conf)
    {
        // Keys are case-insensitive, the first matching line wins, and a missing key gives "—".
        string Find(string key)
        {
            var m = Regex.Match(conf, @"(?im)^\s*" + Regex.Escape(key) + @"\s*=\s*(.+?)\s*$");
            return m.Success ? m.Groups[1].Value.Trim() : "—";
        }
        // Validation checks only that both section headers are present, in any case.
        if (!conf.Contains("[Interface]", StringComparison.OrdinalIgnoreCase)
            || !conf.Contains("[Peer]", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("File is not a valid WireGuard configuration.");

        return new TunnelMeta(
            Address: Find("Address"),
            Endpoint: Find("Endpoint"),
            AllowedIps: Find("AllowedIPs"),
            Dns: Find("DNS"));
    }
}

public sealed record TunnelMeta(string Address, string Endpoint, string AllowedIps, string Dns);
