using System.IO;
using System.Reflection;

namespace PelteLix.Services;

/// <summary>
/// Assets embedded into the exe as manifest resources, with a fallback to
/// loose files in the Assets folder next to the exe.
/// </summary>
public static class EmbeddedAssets
{
    private static readonly Assembly Asm = typeof(EmbeddedAssets).Assembly;

    /// <summary>
    /// Open an embedded asset by its file name, matched as a suffix of the
    /// manifest resource name, or null if it wasn't bundled. The first match wins.
    /// </summary>
    public static Stream? Open(string fileName)
    {
        // First resource in manifest order wins. The bare suffix test also matches a longer name,
        // e.g. "logo.png" matches "biglogo.png".
        var match = Asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase)
                              || n.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
        {
            var stream = Asm.GetManifestResourceStream(match);
            if (stream is not null) return stream;
        }
        // fallback: a loose file in the Assets folder
        var loose = Path.Combine(Paths.AssetsDir, fileName);
        // Returns null when neither the resource nor the file exists. The caller disposes the
        // stream.
        return File.Exists(loose) ? File.OpenRead(loose) : null;
    }
}
