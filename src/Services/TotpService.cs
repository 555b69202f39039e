using OtpNet;

namespace PelteLix.Services;

/// <summary>RFC 6238 codes (SHA-1, 6 digits, 30 s) for the app's own authenticator gate.</summary>
public static class TotpService
{
    /// <summary>That many random bytes, as base32.</summary>
    public static string GenerateSecret(int bytes) => Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(bytes));

    /// <summary>The secret in groups of four, for typing by hand.</summary>
    public static string FormatSecret(string secret) =>
        string.Join(' ', secret.Chunk(4).Select(c => new string(c)));

    /// <summary>The otpauth:// URI that authenticator apps scan.</summary>
    public static string OtpAuthUri(string secret, string account, string issuer) =>
        $"otpauth://totp/{Uri.EscapeDataString(issuer)}:{Uri.EscapeDataString(account)}" +
        $"?secret={secret}&issuer={Uri.EscapeDataString(issuer)}&algorithm=SHA1&digits=6&period=30";

    /// <summary>Accepts the current step and <paramref name="window"/> steps either side.</summary>
    public static bool Validate(string secret, string code, int window)
    {
        code = code?.Trim() ?? "";
        if (code.Length != 6 || !code.All(char.IsAsciiDigit)) return false;
        try
        {
            var totp = new Totp(Base32Encoding.ToBytes(secret));
            return totp.VerifyTotp(code, out _, new VerificationWindow(window, window));
        }
        catch { return false; }
    }
}
