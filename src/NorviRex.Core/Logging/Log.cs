namespace NorviRex.Core.Logging;

/// <summary>Appends timestamped lines to a daily file in <see cref="Paths.Logs"/>. Never throws.</summary>
public static class Log
{
    private static readonly Lock Gate = new();

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    /// <summary>
    /// The exception is formatted whole, so its type, message and stack trace go into the file.
    /// </summary>
    public static void Error(string message, Exception? ex = null) => Write("ERROR", ex is null ? message : $"{message}: {ex}");

    private static void Write(string level, string message)
    {
        try
        {
            // One timestamp serves both the file name and the line, so each line lands in the file
            // of its own date.
            var now = DateTime.Now;
            // Serializes writers within this process only.
            lock (Gate)
            {
                File.AppendAllText(Path.Combine(Paths.Logs, $"NorviRex-{now:yyyy-MM-dd}.log"),
                    $"{now:HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging must never take the app down.
        }
    }
}
