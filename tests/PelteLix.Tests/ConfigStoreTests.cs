/*
 * Covers ConfigStore and AppSettings. ConfigStore imports a WireGuard config and stores it
 * encrypted, refusing a file that is not a full config. Its metadata and fingerprint follow the
 * content, and a plaintext copy can be written and removed per tunnel name. AppSettings keeps its
 * device id across loads and falls back to defaults when the settings file is broken.
 */
using System.IO;
using PelteLix.Services;

namespace PelteLix.Tests;

[Collection("DataDir")]
public class ConfigStoreTests
{
    /// <summary>
    /// The same endpoint always yields identical text, so the decrypted config can be compared to a
    /// fresh call. Only the endpoint varies between configs.
    /// </summary>
    private static string Conf(string endpoint) => $"""
        [Interface]
        PrivateKey = {Convert.ToBase64String(new byte[32])}
        Address = 10.66.0.7/32
        DNS = 10.66.0.1

        [Peer]
        PublicKey = {Convert.ToBase64String(new byte[32])}
        Endpoint = {endpoint}
        AllowedIPs = 0.0.0.0/0, ::/0
        """;

    [Fact]
    public void Import_StoresTheConfigEncrypted_AndRefusesAFileThatIsNotOne()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, Conf("127.0.0.1:51820"));
        ConfigStore.Import(file);

        Assert.True(ConfigStore.HasConfig);
        // The stored file must not hold the plaintext section header.
        Assert.DoesNotContain("[Interface]", File.ReadAllText(Paths.EncryptedConfig));
        Assert.Equal(Conf("127.0.0.1:51820"), ConfigStore.DecryptText());
        Assert.Equal(new TunnelMeta("10.66.0.7/32", "127.0.0.1:51820", "0.0.0.0/0, ::/0", "10.66.0.1"), ConfigStore.GetMeta());

        File.WriteAllText(file, "[Interface]\nPrivateKey = x\n");
        // A config with no peer is refused with InvalidDataException, and the config stored
        // earlier stays in place.
        Assert.Throws<InvalidDataException>(() => ConfigStore.Import(file));
        Assert.Equal(Conf("127.0.0.1:51820"), ConfigStore.DecryptText());
    }

    [Fact]
    public void Fingerprint_ChangesWhenTheConfigIsReplaced()
    {
        ConfigStore.ImportText(Conf("127.0.0.1:51820"));
        var before = ConfigStore.Fingerprint();
        ConfigStore.ImportText(Conf("127.0.0.1:51821"));
        Assert.NotEqual(before, ConfigStore.Fingerprint());
        // The fingerprint is 64 lowercase hex digits.
        Assert.Matches("^[0-9a-f]{64}$", before);
    }

    [Fact]
    public void MaterializeActive_WritesThePlaintextCopy_AndDeleteActiveRemovesIt()
    {
        ConfigStore.ImportText(Conf("127.0.0.1:51820"));
        var path = ConfigStore.MaterializeActive("cfg-test");
        Assert.Equal(ConfigStore.ActiveConfigPath("cfg-test"), path);
        Assert.Equal(Conf("127.0.0.1:51820"), File.ReadAllText(path));
        ConfigStore.DeleteActive("cfg-test");
        Assert.False(File.Exists(path));
    }
}

[Collection("DataDir")]
public class AppSettingsTests
{
    [Fact]
    public void Load_KeepsTheDeviceIdAcrossStarts_AndFallsBackToDefaultsOnABrokenFile()
    {
        Directory.CreateDirectory(Paths.DataDir);
        // Deleting the file makes Load start from defaults with a new device id.
        File.Delete(Paths.SettingsFile);
        var first = AppSettings.Load();
        first.AutoConnect = true;
        first.Save();
        var again = AppSettings.Load();
        Assert.Equal(first.DeviceId, again.DeviceId);
        Assert.True(again.AutoConnect);

        File.WriteAllText(Paths.SettingsFile, "{ not json");
        var fallback = AppSettings.Load();
        Assert.False(fallback.AutoConnect);
        Assert.Equal("PelteLix", fallback.TunnelName);
        Assert.NotEqual(first.DeviceId, fallback.DeviceId);
        // The next Load gives the same fallback id, so the fallback is kept rather than made
        // afresh on every load.
        Assert.Equal(fallback.DeviceId, AppSettings.Load().DeviceId);
    }
}
