/*
 * Appends one line per event to a daily file in the office's Logs directory and prunes old logs
 * after each write. All work runs under one lock and every error is swallowed, so logging never
 * throws to callers.
 */
using System.Text;

namespace MilaVik;

static class ClientLogger
{
    private static readonly object Sync = new();
    /// <summary>
    /// The first eight hex digits of a new GUID; the value stays fixed for the process so its lines
    /// can be grouped.
    /// </summary>
    private static readonly string SessionId = Guid.NewGuid().ToString("N")[..8];

    public static readonly string LogDirectory = Path.Combine(OfficeIdentity.DirectoryFor(OfficeIdentity.Current.OfficeId), "Logs");

    public static void Write(string code, string message, Exception? exception = null, TimeSpan? duration = null)
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(LogDirectory);
                // The file name and the timestamp both use local time, so a new file starts at
                // local midnight.
                var path = Path.Combine(LogDirectory, DateTime.Now.ToString("yyyy-MM-dd") + ".log");
                var line = new StringBuilder()
                    .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"))
                    .Append(" | session=").Append(SessionId)
                    .Append(" | ").Append(code)
                    .Append(" | ").Append(message.ReplaceLineEndings(" "));
                // The cast truncates, so 1234.9 ms is logged as 1234.
                if (duration is not null) line.Append(" | durationMs=").Append((long)duration.Value.TotalMilliseconds);
                if (exception is not null) line.Append(" | exception=").Append(exception.ToString().ReplaceLineEndings(" "));
                File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
                DeleteOldLogs();
            }
        }
        catch
        {
            // Диагностика не должна мешать работе удалённого доступа.
        }
    }

    /// <summary>
    /// Deletes .log files last written more than 30 days ago. It runs on every Write and scans the
    /// whole directory each time.
    /// </summary>
    private static void DeleteOldLogs()
    {
        foreach (var file in Directory.GetFiles(LogDirectory, "*.log"))
        {
            if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-30)) File.Delete(file);
        }
    }
}
