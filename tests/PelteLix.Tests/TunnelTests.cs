using System.IO;
using System.Security.Cryptography;
using PelteLix.Services;

namespace PelteLix.Tests;

/// <summary>The elevated tunnel jobs against the WireGuard stand-ins in stubs/bin.</summary>
[Collection("DataDir")]
public class TunnelJobTests
{
    /// <summary>
    /// XDG_DATA_HOME must be set. Otherwise Path.Combine gets null and throws ArgumentNullException
    /// while the class initialises.
    /// </summary>
    private static readonly string StubState =
        Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "wireguard-stub");

    /// <summary>
    /// A random eight-character tunnel name keeps records from separate tests apart.
    /// </summary>
    private static AppSettings Settings() => new() { TunnelName = "T" + Guid.NewGuid().ToString("N")[..8] };

    private static string Key() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    [Fact]
    public void ConnectStatsDisconnect()
    {
        ConfigStore.ImportText($"[Interface]\nPrivateKey = {Key()}\nAddress = 10.9.0.2/32\n\n" +
                               $"[Peer]\nPublicKey = {Key()}\nAllowedIPs = 0.0.0.0/0, ::/0\nEndpoint = 127.0.0.1:51820\n");
        var s = Settings();
        var record = Path.Combine(StubState, s.TunnelName + ".conf");

        Assert.Equal(0, ElevatedOps.Dispatch("connect", s));
        Assert.Equal(ConfigStore.DecryptText(), File.ReadAllText(record));

        Assert.Equal(0, ElevatedOps.Dispatch("stats", s));
        var stats = new StatusMonitor().ReadDetailedStats();
        Assert.NotNull(stats?.LastHandshake);
        Assert.Equal(0, stats!.Rx);

        Assert.Equal(0, ElevatedOps.Dispatch("disconnect", s));
        Assert.False(File.Exists(record));
        Assert.False(File.Exists(ConfigStore.ActiveConfigPath(s.TunnelName)));
    }

    [Fact]
    public void FailuresAreReported()
    {
        Directory.CreateDirectory(Paths.DataDir);
        // Without a stored config, connect must fail.
        File.Delete(Paths.EncryptedConfig);
        Assert.NotEqual(0, ElevatedOps.Dispatch("connect", Settings()));
        Assert.NotNull(TunnelController.ReadConnectError());
        // The connect error is consumed by the first read, so a second read gives null.
        Assert.Null(TunnelController.ReadConnectError());
        Assert.NotEqual(0, ElevatedOps.Dispatch("bogus", Settings()));
    }

    [Fact]
    public void StatsWithoutHandshake()
    {
        Directory.CreateDirectory(Paths.DataDir);
        // The lines follow wg's dump layout: an interface line, then a peer line with handshake 0,
        // rx 10, tx 20. A zero handshake reads as null.
        File.WriteAllText(Paths.StatsFile, $"{Key()}\t{Key()}\t0\toff\n{Key()}\t(none)\t(none)\t10.9.0.1/32\t0\t10\t20\toff\n");
        Assert.Equal(new DetailedStats(null, 10, 20), new StatusMonitor().ReadDetailedStats());
        File.Delete(Paths.StatsFile);
        // A missing stats file gives null.
        Assert.Null(new StatusMonitor().ReadDetailedStats());
    }
}

/// <summary>StatusMonitor readings that need no data folder.</summary>
public class TunnelMonitorTests
{
    /// <summary>
    /// Values are divided by 1024 with one decimal, up to GB at most, so 1536 gives 1.5 KB and
    /// 1024^4 gives 1024.0 GB.
    /// </summary>
    [Theory]
    [InlineData(0, "0.0 B")]
    [InlineData(1023, "1023.0 B")]
    [InlineData(1024, "1.0 KB")]
    [InlineData(1536, "1.5 KB")]
    [InlineData(1024L * 1024, "1.0 MB")]
    [InlineData(1024L * 1024 * 1024, "1.0 GB")]
    [InlineData(1024L * 1024 * 1024 * 1024, "1024.0 GB")]
    public void Formatting(long bytes, string text)
    {
        Assert.Equal(text, StatusMonitor.FormatBytes(bytes));
        // The rate is the same text with /s appended.
        Assert.Equal(text + "/s", StatusMonitor.FormatRate(bytes));
    }

    [Fact]
    public void SampleThroughput()
    {
        // This assumes a loopback adapter named lo, as on Linux.
        var lo = new StatusMonitor().SampleThroughput("lo");
        Assert.True(lo.AdapterPresent && lo.TotalRx >= 0 && lo.TotalTx >= 0);
        // An unknown adapter gives zero counters and AdapterPresent false.
        Assert.Equal(new ThroughputSample(0, 0, 0, 0, false), new StatusMonitor().SampleThroughput("no-such-nic"));
    }

    [Fact]
    public async Task ExitIp_IsTheEchoedAddress_OrNullForAnythingElse()
    {
        using var server = TestEnvironment.StartStandIn();
        Assert.Equal("127.0.0.1", await new StatusMonitor(server.BaseUrl + "/ip").GetExitIpAsync());
        // The manifest answers with JSON, which is not an address, so the result is null.
        Assert.Null(await new StatusMonitor(server.BaseUrl + "/update/manifest.json").GetExitIpAsync());
    }
}
