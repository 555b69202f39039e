using System.IO;

namespace PelteLix.Services;

public static class Paths
{
    /// <summary>Per-user data root under LocalApplicationData.</summary>
    public static string DataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelteLix");

    /// <summary>Encrypted tunnel config (DPAPI current-user scope).</summary>
    public static string EncryptedConfig => Path.Combine(DataDir, "tunnel.conf.dpapi");

    /// <summary>Persisted preferences.</summary>
    public static string SettingsFile => Path.Combine(DataDir, "settings.json");

    /// <summary>Persisted throughput counters.</summary>
    public static string StatsFile => Path.Combine(DataDir, "stats.txt");

    /// <summary>Reason recorded when a connect fails.</summary>
    public static string ConnectError => Path.Combine(DataDir, "connect-error.txt");

    /// <summary>Resolve a WireGuard program: Program Files first, then PATH.</summary>
    private static string ResolveProgram(string exe)
    {
        // A copy under Program Files beats any copy on PATH.
        var pf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard", exe);
        if (File.Exists(pf)) return pf;
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                 .Split(Path.PathSeparator, StringSplitOptions.None))
        {
            // Trim tolerates spaces around separators in PATH entries.
            try { var p = Path.Combine(dir.Trim(), exe); if (File.Exists(p)) return p; }
            catch { /* ignore malformed PATH entries */ }
        }
        return pf; // returned so callers can surface a clear "not installed at X" error
    }
    /// <summary>
    /// Resolved once when the type loads, so a WireGuard install made while the app runs isn't seen
    /// until restart.
    /// </summary>
    public static string WireGuardExe { get; } = ResolveProgram("wireguard.exe");
    public static string WgExe { get; } = ResolveProgram("wg.exe");

    /// <summary>True if wireguard.exe was found (Program Files or PATH).</summary>
    public static bool WireGuardInstalled => File.Exists(WireGuardExe);

    /// <summary>Bundled read-only assets shipped next to the exe.</summary>
    public static string AssetsDir => Path.Combine(AppContext.BaseDirectory, "Assets");
}
