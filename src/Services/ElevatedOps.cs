using System.IO;

namespace PelteLix.Services;

/// <summary>
/// The tunnel verbs run in the elevated copy of the app (--op connect|disconnect|stats). The
/// result becomes the process exit code; a failed connect leaves its reason in Paths.ConnectError
/// for the unelevated app to show.
/// </summary>
public static class ElevatedOps
{
    public static int Dispatch(string op, AppSettings settings)
    {
        var name = settings.TunnelName;
        switch (op)
        {
            case "connect": return Connect(name);
            case "disconnect":
            {
                var (code, _, err) = TunnelController.Run(Paths.WireGuardExe, "/uninstalltunnelservice " + name);
                ConfigStore.DeleteActive(name);
                if (code == 0) Logger.Info("tunnel service removed: " + name);
                else Logger.Error($"tunnel service removal failed ({code}): {err}");
                return code;
            }
            case "stats":
            {
                var (code, output, err) = TunnelController.Run(Paths.WgExe, $"show {name} dump");
                Directory.CreateDirectory(Paths.DataDir);
                File.WriteAllText(Paths.StatsFile, output);
                if (code != 0) Logger.Warn($"wg show failed ({code}): {err}");
                return code;
            }
            default:
                Logger.Warn("unknown elevated op: " + op);
                return 2;
        }
    }

    private static int Connect(string name)
    {
        if (!ConfigStore.HasConfig) return Fail("No VPN configuration is stored. Sign in or import a config first.");
        if (!Paths.WireGuardInstalled) return Fail("WireGuard is not installed (" + Paths.WireGuardExe + " not found).");
        var path = ConfigStore.MaterializeActive(name);
        var (code, output, err) = TunnelController.Run(Paths.WireGuardExe, $"/installtunnelservice \"{path}\"");
        if (code == 0)
        {
            Logger.Info("tunnel service installed: " + name);
            return 0;
        }
        // The plaintext copy is only kept for an installed tunnel.
        ConfigStore.DeleteActive(name);
        var said = (output + "\n" + err).Trim();
        return Fail($"WireGuard could not install the tunnel (code {code})." + (said.Length > 0 ? "\n" + said : ""), code);
    }

    /// <summary>Record a connect failure for the unelevated app and return a non-zero code.</summary>
    private static int Fail(string reason, int code = 1)
    {
        Logger.Error("connect failed: " + reason);
        try
        {
            Directory.CreateDirectory(Paths.DataDir);
            File.WriteAllText(Paths.ConnectError, reason);
        }
        catch (Exception ex) { Logger.Warn("could not record connect error: " + ex.Message); }
        return code;
    }
}
