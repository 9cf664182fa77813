using System.Threading;

namespace Zenlavia.Core;

/// <summary>
/// A small, local, daily diagnostic log. Every secret that could
/// plausibly appear (a transcript tail, a command line, a device reply) is
/// passed through <see cref="Redactor"/> before it touches disk.
/// </summary>
public static class AppLog
{
    // Diagnostics are written off the UI thread, so two writes can land at the
    // same moment. This serialises them.
    private static readonly Lock Gate = new();

    /// <summary>
    /// Null falls back to the system temp folder; it is read on every write, so changing it
    /// redirects the next line.
    /// </summary>
    public static string? Directory { get; set; }

    /// <summary>
    /// The date is taken per write, so a run past midnight moves to a new file, e.g.
    /// zenlavia-20250102.log.
    /// </summary>
    public static string CurrentFile =>
        Path.Combine(Directory ?? Path.GetTempPath(), $"zenlavia-{DateTime.Now:yyyyMMdd}.log");

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception? ex = null) =>
        Write("ERROR", ex is null ? message : $"{message}: {ex.GetType().Name}: {ex.Message}");

    private static void Write(string level, string message)
    {
        // Redaction happens before the lock, so only the file append is serialised.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {Redactor.Redact(message)}{Environment.NewLine}";
        using (Gate.EnterScope())
        {
            try { File.AppendAllText(CurrentFile, line); }
            catch { /* the log must never break the app */ }
        }
    }
}
