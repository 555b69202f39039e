// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled only into the
// Linux test build, where the real package throws. AES-GCM under a key derived from the caller's
// entropy and a random per-user key file in the user's home.
using System.IO;

namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    private static readonly string KeyFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".peltelix-dpapi.key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[userData.Length];
        using (var aes = new AesGcm(Key(optionalEntropy), tag.Length))
            aes.Encrypt(nonce, userData, cipher, tag);
        return [.. nonce, .. tag, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(Key(optionalEntropy), 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), plain);
        return plain;
    }

    private static byte[] Key(byte[]? entropy)
    {
        lock (KeyFile)
        {
            if (!File.Exists(KeyFile)) File.WriteAllBytes(KeyFile, RandomNumberGenerator.GetBytes(32));
            return HMACSHA256.HashData(File.ReadAllBytes(KeyFile), entropy ?? []);
        }
    }
}
