using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace PelteLix.Services;

/// <summary>
/// Queries the WireGuard tunnel service and runs the tunnel verbs through an elevated copy of this
/// program (--op), since installing or querying the service needs administrator rights.
/// </summary>
public static class TunnelController
{
    /// <summary>Win32 ERROR_CANCELLED: the user declined the UAC prompt.</summary>
    public const int UacDeclined = 1223;

    /// <summary>State of the service WireGuard installs for the tunnel ("WireGuardTunnel$name").</summary>
    public static TunnelStatus GetStatus(string tunnelName)
    {
        try
        {
            using var sc = new ServiceController("WireGuardTunnel$" + tunnelName);
            return sc.Status switch
            {
                ServiceControllerStatus.Stopped => TunnelStatus.Stopped,
                ServiceControllerStatus.StartPending => TunnelStatus.Starting,
                ServiceControllerStatus.Running => TunnelStatus.Running,
                ServiceControllerStatus.StopPending => TunnelStatus.Stopping,
                _ => TunnelStatus.Unknown,
            };
        }
        // Reading Status of a service that doesn't exist throws InvalidOperationException.
        catch (InvalidOperationException) { return TunnelStatus.NotInstalled; }
        catch { return TunnelStatus.Unknown; }
    }

    public static Task<int> ConnectAsync() => RunElevatedAsync("connect");
    public static Task<int> DisconnectAsync() => RunElevatedAsync("disconnect");
    public static Task RefreshStatsAsync() => RunElevatedAsync("stats");

    /// <summary>Run this program again as administrator with --op; returns its exit code, or 1223 if UAC was declined.</summary>
    private static async Task<int> RunElevatedAsync(string op)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = Environment.ProcessPath,
                Arguments = "--op " + op,
                Verb = "runas",
                UseShellExecute = true,
            });
            if (p is null) return -1;
            await p.WaitForExitAsync();
            Logger.Info($"elevated op {op} exited with {p.ExitCode}");
            return p.ExitCode;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == UacDeclined)
        {
            return UacDeclined;
        }
    }

    /// <summary>Reason left by the last failed connect; the file is deleted once read. Null when none.</summary>
    public static string? ReadConnectError()
    {
        try
        {
            if (!File.Exists(Paths.ConnectError)) return null;
            var text = File.ReadAllText(Paths.ConnectError).Trim();
            File.Delete(Paths.ConnectError);
            return text.Length > 0 ? text : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Run a program without a window, feed it input on stdin and return (exit code, stdout).
    /// A program that can't start gives (-1, "").
    /// </summary>
    public static (int, string) RunWithInput(string exe, string args, string input)
    {
        var (code, output, _) = Run(exe, args, input);
        return (code, output);
    }

    /// <summary>Run a program without a window; (exit code, stdout, stderr), or (-1, "", reason) if it can't start.</summary>
    internal static (int Code, string Output, string Error) Run(string exe, string args, string input = "")
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, args)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            if (p is null) return (-1, "", "");
            p.StandardInput.Write(input);
            p.StandardInput.Close();
            // stderr is read alongside stdout so neither pipe can fill up and stall the program.
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output, err.Result.Trim());
        }
        catch (Exception ex)
        {
            Logger.Warn($"could not run {Path.GetFileName(exe)}: {ex.Message}");
            return (-1, "", ex.Message);
        }
    }
}
