using System.Collections.ObjectModel;
using System.IO;

namespace PelteLix.Services;

public static class Logger
{
    public static ObservableCollection<string> Lines { get; } = new();
    private static readonly object Gate = new();
    private static readonly string LogPath = Path.Combine(Paths.DataDir, "peltelix.log");
    /// <summary>
    /// Sets only the default tail length for ReadFileTail. Write appends without trimming the file.
    /// </summary>
    private const int MaxLines = 500;

    /// <summary>Raised on the writing thread for each formatted line, so the UI
    /// log window can append it.</summary>
    public static event Action<string>? OnLine;

    public static void Info(string msg) => Write("INFO", msg);
    public static void Warn(string msg) => Write("WARN", msg);
    /// <summary>
    /// "ERR " is padded to four characters so the columns line up with INFO and WARN.
    /// </summary>
    public static void Error(string msg) => Write("ERR ", msg);
    public static void Error(string msg, Exception ex) => Write("ERR ", $"{msg}: {ex.GetType().Name}: {ex.Message}");

    private static void Write(string level, string msg)
    {
        // Stamps the time of day only, with no date.
        var line = $"{DateTime.Now:HH:mm:ss}  {level}  {msg}";
        // The lock keeps appends from different threads apart.
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Paths.DataDir);
                File.AppendAllText(LogPath, line + Environment.NewLine);
            } catch { /* logging must never crash the app */ }
        }
        // Raised outside the lock, so a slow handler can't hold up other writers. It fires even if
        // the file append failed.
        OnLine?.Invoke(line);   // UI layer marshals to its dispatcher
    }

    /// <summary>Last N lines of the persisted log file, for display in the log window.</summary>
    public static string ReadFileTail(int maxLines = MaxLines)
    {
        try
        {
            if (!File.Exists(LogPath)) return string.Empty;
            var all = File.ReadAllLines(LogPath);
            // Example: 800 lines with maxLines 500 gives start 300, so the last 500 lines are
            // returned.
            var start = Math.Max(0, all.Length - maxLines);
            return string.Join(Environment.NewLine, all[start..]);
        } catch { return string.Empty; }
    }

    public static string FilePath => LogPath;
}
