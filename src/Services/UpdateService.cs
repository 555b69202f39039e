using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace PelteLix.Services;

/// <summary>
/// In-app update check + download. The manifest's "win" entry names the
/// version, the setup URL, its SHA-256 and its size; the updater downloads
/// the PelteLix-Setup-X.Y.Z.exe, the same installer as the first install.
/// </summary>
public static class UpdateService
{
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>The version of the app currently running.</summary>
    public static Version CurrentVersion =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);

    /// <summary>
    /// Three parts for display, e.g. 1.2.3.
    /// </summary>
    public static string CurrentVersionText => CurrentVersion.ToString(3);

    /// <summary>
    /// Fetch the manifest and return the Windows update for this build, or
    /// null if we're already current (or the check fails — checks are
    /// best-effort; a failed update check must never block the app).
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync(string manifestUrl)
    {
        try
        {
            var json = await _http.GetStringAsync(manifestUrl);
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("win", out var w)) return null;

            var version = w.TryGetProperty("version", out var v) ? v.GetString() : null;
            var installerUrl = w.TryGetProperty("setupUrl", out var u) ? u.GetString() : null;
            var sha256 = w.TryGetProperty("sha256", out var s) ? s.GetString() : "";
            // A non-numeric size throws and lands in the catch, so the check returns null.
            var size = w.TryGetProperty("size", out var z) ? z.GetInt64() : 0;

            if (version is null || installerUrl is null) return null;
            if (string.IsNullOrWhiteSpace(sha256))
            {
                Logger.Warn("update check: manifest entry has no sha256, ignoring");
                return null;
            }
            if (!Version.TryParse(Normalize(version), out var remote)) return null;
            if (remote <= CurrentVersion)
            {
                Logger.Info($"update check: current v{CurrentVersionText}, latest v{version} — up to date");
                return null;
            }

            Logger.Info("update available: v" + CurrentVersionText + " -> v" + version);
            return new UpdateInfo(version, installerUrl, sha256, size);
        }
        catch (Exception ex)
        {
            Logger.Warn("update check failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Download the installer to a temp file. Returns the local path, or
    /// null if it fails / the SHA does not match.
    /// </summary>
    public static async Task<string?> DownloadAsync(UpdateInfo info,
                                                    IProgress<double>? progress = null)
    {
        var tmp = Path.Combine(Path.GetTempPath(), "PelteLix-Setup-" + info.Version + ".exe");

        try
        {
            // Reading only headers first streams the body instead of buffering it whole, so
            // progress advances per chunk.
            using (var resp = await _http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                // Without a Content-Length header the manifest size is used; if both are zero, no
                // progress is reported.
                var total = resp.Content.Headers.ContentLength ?? info.Size;
                await using var src = await resp.Content.ReadAsStreamAsync();
                await using var dst = File.Create(tmp);

                var buf = new byte[81920];
                long read = 0; int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    read += n;
                    if (total > 0) progress?.Report((double)read / total);
                }
            }

            // The write stream is already disposed here; File.Create holds the file unshared, so
            // hashing earlier would fail to open it.
            string got;
            await using (var f = File.OpenRead(tmp))
            {
                got = Convert.ToHexString(await SHA256.HashDataAsync(f)).ToLowerInvariant();
            }
            // An empty expected hash never passes; the comparison ignores case and surrounding
            // whitespace.
            if (string.IsNullOrWhiteSpace(info.Sha256) ||
                !string.Equals(got, info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                Logger.Error($"update hash mismatch ({got} != {info.Sha256})");
                // A rejected installer is removed so it cannot be run; delete errors are swallowed
                // so null is still returned.
                try { File.Delete(tmp); } catch { }
                return null;
            }
            return tmp;
        }
        catch (Exception ex)
        {
            Logger.Error("update download failed", ex);
            try { File.Delete(tmp); } catch { }
            return null;
        }
    }

    private static string Normalize(string v)
    {
        var parts = new System.Collections.Generic.List<string>(v.Split('.'));
        while (parts.Count < 4) parts.Add("0");
        return string.Join('.', parts.GetRange(0, 4));
    }
}

public sealed record UpdateInfo(string Version, string Url, string Sha256, long Size);
