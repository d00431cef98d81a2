/*
 * Appends one UTF-8 line per call to a per-day log file under local application data, then deletes
 * log files last written more than fourteen days ago. Every failure is swallowed, so logging never
 * throws to its caller.
 */
using System.IO;
using System.Text;

namespace SytaNo.Services;

public static class AppLog
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SytaNo",
        "Logs");

    public static string CurrentPath => Path.Combine(DirectoryPath, $"dorbevio-{DateTime.UtcNow:yyyyMMdd}.log");

    public static async Task WriteAsync(string level, string message, Exception? exception = null)
    {
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            // Line breaks in the message and in the exception text become spaces, so each entry
            // stays on one line.
            var sanitized = message.Replace('\r', ' ').Replace('\n', ' ');
            var line = $"{DateTimeOffset.UtcNow:O} [{level}] {sanitized}{(exception is null ? "" : " | " + exception.GetType().Name + ": " + exception.Message.Replace('\r', ' ').Replace('\n', ' '))}{Environment.NewLine}";
            // The semaphore serializes appends from concurrent callers; the cleanup below runs
            // outside it.
            await Gate.WaitAsync();
            try { await File.AppendAllTextAsync(CurrentPath, line, Encoding.UTF8); }
            finally { Gate.Release(); }
            foreach (var old in Directory.EnumerateFiles(DirectoryPath, "dorbevio-*.log").Select(x => new FileInfo(x)).Where(x => x.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-14)))
            {
                try { old.Delete(); } catch { }
            }
        }
        catch
        {
            // Diagnostics must never interfere with calling or installation.
        }
    }
}
