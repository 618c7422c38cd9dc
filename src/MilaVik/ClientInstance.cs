/*
 * Uses a per-office named mutex to tell whether this process is the first client for the office,
 * and opens a per-office auto-reset event shared by all instances.
 */
namespace MilaVik;

sealed class ClientInstance : IDisposable
{
    private readonly Mutex _mutex;

    public bool IsPrimary { get; }
    public EventWaitHandle Signal { get; }

    public ClientInstance(string officeId)
    {
        // Format N gives 32 hex digits, so different spellings of one GUID map to the same names;
        // an office id that is not a GUID throws.
        var suffix = Guid.Parse(officeId).ToString("N");
        var name = @"Local\MilaVik." + suffix;
        _mutex = new Mutex(true, name, out var createdNew);
        IsPrimary = createdNew;
        Signal = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Open");
    }

    public void Dispose()
    {
        Signal.Dispose();
        if (IsPrimary) _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
