/*
 * Keeps a per-office file of diagnostic events, one JSON object per line, used as a first-in
 * first-out queue. Append adds a line at the end and trims the file to the newest 500 lines. Read
 * returns events from the oldest lines, and Acknowledge then removes that many lines from the
 * front. Every operation takes the same in-process lock and swallows I/O errors, so a failure
 * loses or hides events instead of throwing.
 */
using System.Text;
using System.Text.Json;

namespace MilaVik;
internal static class ClientDiagnosticQueue
{
    private static readonly object Sync = new();
    /// <summary>
    /// Resolved once, on first use of the class, from the office identity at that moment.
    /// </summary>
    private static readonly string QueuePath = Path.Combine(OfficeIdentity.DirectoryFor(OfficeIdentity.Current.OfficeId), "diagnostics-queue.jsonl");
    public static void Append(ClientDiagnosticEvent item)
    {
        try { lock (Sync) { Directory.CreateDirectory(Path.GetDirectoryName(QueuePath)!); File.AppendAllText(QueuePath, JsonSerializer.Serialize(item) + Environment.NewLine, Encoding.UTF8); var lines = File.ReadAllLines(QueuePath, Encoding.UTF8); if (lines.Length > 500) File.WriteAllLines(QueuePath, lines.Skip(lines.Length - 500), Encoding.UTF8); } } catch { }
    }
    public static ClientDiagnosticEvent[] Read(int count)
    {
        try
        {
            lock (Sync)
            {
                if (!File.Exists(QueuePath)) return [];
                // Take(count) counts raw lines. Lines that fail to parse or hold JSON null are
                // dropped, so fewer than count events can come back.
                return File.ReadLines(QueuePath, Encoding.UTF8).Take(count).Select(line =>
                {
                    try { return JsonSerializer.Deserialize<ClientDiagnosticEvent>(line); } catch { return null; }
                }).Where(item => item != null).Cast<ClientDiagnosticEvent>().ToArray();
            }
        }
        catch { return []; }
    }
    /// <summary>
    /// Removes the first count lines whether they parsed or not, so passing Read's count also
    /// discards unreadable lines. The file is deleted once nothing remains.
    /// </summary>
    public static void Acknowledge(int count)
    {
        try
        {
            lock (Sync)
            {
                if (!File.Exists(QueuePath)) return;
                var remaining = File.ReadLines(QueuePath, Encoding.UTF8).Skip(count).ToArray();
                if (remaining.Length == 0) File.Delete(QueuePath); else File.WriteAllLines(QueuePath, remaining, Encoding.UTF8);
            }
        }
        catch { }
    }
}

sealed class ClientDiagnosticEvent
{
    public string CreatedAt { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
}
