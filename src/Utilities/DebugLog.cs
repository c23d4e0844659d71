using System.IO;

namespace CyvaNor.Utilities;

/// <summary>
/// Thread-safe diagnostic log, appended to debug.log in the app data folder.
/// Logging never throws: a failed write is dropped.
/// </summary>
public static class DebugLog
{
    /// <summary>
    /// One lock covers both opening and writing, so lines from different threads never interleave.
    /// </summary>
    private static readonly object _lock = new();
    private static StreamWriter? _writer;

    public static void Log(string category, string message) => Write(category, message);

    public static void LogEvent(string category, string eventName, string details = "") =>
        Write(category, string.IsNullOrEmpty(details) ? $"EVENT {eventName}" : $"EVENT {eventName}: {details}");

    public static void LogException(Exception ex, string context) =>
        Write("EXCEPTION", $"{context}: {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex.StackTrace}");

    public static void LogMethodEntry(string category, string method, string args = "") =>
        Write(category, $"-> {method}({args})");

    public static void LogMethodExit(string category, string method, string result = "") =>
        Write(category, string.IsNullOrEmpty(result) ? $"<- {method}" : $"<- {method} = {result}");

    public static void LogState(string category, string message) => Write(category, $"STATE {message}");

    public static void LogWarning(string category, string message) => Write(category, $"WARNING {message}");

    private static void Write(string category, string message)
    {
        // Built outside the lock, in local time, tagged with the managed thread id.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.CurrentManagedThreadId}] [{category}] {message}";
        lock (_lock)
        {
            try
            {
                // Opened on first write and kept open. AutoFlush puts each line on disk at once.
                // If opening fails, _writer stays null and the next call tries again.
                _writer ??= new StreamWriter(Path.Combine(AppPaths.AppDataPath, "debug.log"), append: true) { AutoFlush = true };
                _writer.WriteLine(line);
            }
            catch
            {
                // Logging must never break the caller.
            }
        }
    }
}
