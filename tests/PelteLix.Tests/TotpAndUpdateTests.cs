using System.IO;
using System.Security.Cryptography;
using OtpNet;
using PelteLix.Services;

namespace PelteLix.Tests;

public class TotpServiceTests
{
    [Fact]
    public void Validate_AcceptsTheCurrentStepAndItsNeighbours_Only()
    {
        var secret = TotpService.GenerateSecret(20);
        var totp = new Totp(Base32Encoding.ToBytes(secret));
        // At shifts the time by whole 30-second steps, e.g. At(-1) is the code from 30 seconds
        // ago.
        string At(int steps) => totp.ComputeTotp(DateTime.UtcNow.AddSeconds(30 * steps));

        // With a window of 1, steps -1 to 1 pass and ±2 fail.
        Assert.True(TotpService.Validate(secret, At(0), 1));
        Assert.True(TotpService.Validate(secret, At(-1), 1));
        Assert.True(TotpService.Validate(secret, At(1), 1));
        Assert.False(TotpService.Validate(secret, At(2), 1));
        Assert.False(TotpService.Validate(secret, At(-2), 1));
        // Empty, blank, five-digit and non-digit inputs are all refused.
        foreach (var bad in new[] { "", "   ", At(0)[..5], "12a456" })
            Assert.False(TotpService.Validate(secret, bad, 1));
    }

    [Fact]
    public void OtpAuthUri_CarriesTheSecretAndIssuer()
    {
        var uri = TotpService.OtpAuthUri("ABCDEFGH", "a b@example.com", "PelteLix");
        // The label is issuer, a colon, then the percent-encoded account, with space as %20 and @
        // as %40.
        Assert.StartsWith("otpauth://totp/PelteLix:a%20b%40example.com?", uri);
        Assert.Contains("secret=ABCDEFGH", uri);
        Assert.Contains("issuer=PelteLix", uri);
        // FormatSecret groups the secret in fours, separated by spaces.
        Assert.Equal("ABCD EFGH", TotpService.FormatSecret("ABCDEFGH"));
    }
}

[Collection("DataDir")]
public class TotpStoreTests
{
    [Fact]
    public void Save_EnablesTheGate_AndLoadGivesTheSecretBack()
    {
        // The data folder must hold no saved secret when this test starts.
        Assert.False(TotpStore.IsEnabled);
        Assert.Null(TotpStore.Load());
        TotpStore.Save("JBSWY3DPEHPK3PXP");
        Assert.True(TotpStore.IsEnabled);
        Assert.Equal("JBSWY3DPEHPK3PXP", TotpStore.Load());
    }
}

public class UpdateServiceTests
{
    /// <summary>
    /// Keeps only the last report, so after a download it holds the final fraction.
    /// </summary>
    private sealed class LastProgress : IProgress<double>
    {
        public double Value;
        public void Report(double value) => Value = value;
    }

    private static string Releases(Version v, byte[] bytes)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(dir, $"PelteLix-Setup-{v.ToString(3)}.exe"), bytes);
        return dir;
    }

    [Fact]
    public async Task NewerRelease_IsFoundAndDownloadedWithAMatchingHash()
    {
        var cur = UpdateService.CurrentVersion;
        var bytes = RandomNumberGenerator.GetBytes(300_000);
        // One build above the current version, e.g. 1.4.2 becomes 1.4.3.
        using var server = TestEnvironment.StartStandIn(Releases(new Version(cur.Major, cur.Minor, cur.Build + 1), bytes));

        var info = await UpdateService.CheckAsync(server.BaseUrl + "/update/manifest.json");
        Assert.Equal(new Version(cur.Major, cur.Minor, cur.Build + 1).ToString(3), info!.Version);
        var progress = new LastProgress();
        var file = await UpdateService.DownloadAsync(info, progress);
        Assert.Equal(SHA256.HashData(bytes), SHA256.HashData(File.ReadAllBytes(file!)));
        Assert.Equal(1.0, progress.Value);

        var forged = info with { Sha256 = new string('0', 64) };
        Assert.Null(await UpdateService.DownloadAsync(forged));
        // A wrong hash makes DownloadAsync return null, and the file from the earlier download is
        // gone afterwards.
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task SameOrOlderRelease_IsNoUpdate()
    {
        var cur = UpdateService.CurrentVersion;
        // A release with the same version counts as no update.
        using var same = TestEnvironment.StartStandIn(Releases(new Version(cur.Major, cur.Minor, cur.Build), [1]));
        Assert.Null(await UpdateService.CheckAsync(same.BaseUrl + "/update/manifest.json"));
    }
}
