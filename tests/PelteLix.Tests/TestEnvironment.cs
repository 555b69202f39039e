using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using PelteLix.Stubs;

namespace PelteLix.Tests;

/// <summary>
/// Runs before any test touches Paths: a fresh data folder (XDG_DATA_HOME) so no run touches a
/// real profile, and the WireGuard stand-ins of stubs/bin first on PATH.
/// </summary>
internal static class TestEnvironment
{
    public static string RepoRoot { get; } = FindRoot();

    [ModuleInitializer]
    internal static void Init()
    {
        var data = Path.Combine(Path.GetTempPath(), "peltelix-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Environment.SetEnvironmentVariable("PATH",
            Path.Combine(RepoRoot, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>The stand-in account server on a free loopback port, with its users.json.</summary>
    public static AccountsServer StartStandIn(string releasesDir = "")
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new AccountsServer(port, Path.Combine(AppContext.BaseDirectory, "users.json"), releasesDir);
        server.Start();
        return server;
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "bin"))) dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("stubs/bin not found above the test output");
    }
}

/// <summary>Tests that write under Paths.DataDir run one after another.</summary>
[CollectionDefinition("DataDir")]
public sealed class DataDirCollection { }
