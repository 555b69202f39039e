using System.IO;
using System.Runtime.CompilerServices;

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
