/*
 * Measures how fast each RDP endpoint accepts a TCP connection, stores the Windows login with
 * cmdkey and starts Remote Desktop. ProbeEndpointsAsync runs one ProbeAsync per endpoint at the
 * same time. Each ProbeAsync makes its attempts one after another and folds them into an
 * RdpProbeResult. SaveCredential then stores the login under two TERMSRV targets, and Launch
 * writes an .rdp file in the office folder and starts mstsc on it. Of these, only cmdkey gets the
 * password; the .rdp file holds just the address and the user name.
 */
using System.Diagnostics;
using System.Net.Sockets;

namespace MilaVik;

sealed class RdpProbeAttempt
{
    public int Attempt { get; set; }
    public bool Success { get; set; }
    public double Milliseconds { get; set; }
    public string Error { get; set; } = "";
}

/// <summary>
/// ProbeAsync derives Success, AverageMilliseconds and Error from Attempts. Error keeps the last
/// failure's message even when another attempt connected.
/// </summary>
sealed class RdpProbeResult
{
    public string Server { get; set; } = "";
    public int Port { get; set; }
    public RdpProbeAttempt[] Attempts { get; set; } = [];
    public bool Success { get; set; }
    public double AverageMilliseconds { get; set; }
    public string Error { get; set; } = "";
}

/// <summary>
/// Probes the RDP servers, stores the Windows login for Remote Desktop and starts mstsc.
/// </summary>
static class RdpService
{
    /// <summary>
    /// A probeCount of 0 or less still gives one attempt. A cancelled token ends the returned task
    /// as cancelled rather than giving partial results.
    /// </summary>
    public static Task<RdpProbeResult[]> ProbeEndpointsAsync(IReadOnlyList<RdpEndpoint> endpoints, CancellationToken cancellationToken, int probeCount) =>
        Task.WhenAll(endpoints.Select(endpoint => ProbeAsync(endpoint, Math.Max(1, probeCount), cancellationToken)));

    private static async Task<RdpProbeResult> ProbeAsync(RdpEndpoint endpoint, int probeCount, CancellationToken cancellationToken)
    {
        var attempts = new List<RdpProbeAttempt>();
        for (var attempt = 1; attempt <= probeCount; attempt++)
        {
            var elapsed = Stopwatch.StartNew();
            try
            {
                using var client = new TcpClient();
                var connect = client.ConnectAsync(endpoint.Server, endpoint.Port);
                // The 3-second delay also ends early on cancellation, so the next line stops the
                // probe instead of recording a timeout. A connect that loses the race is dropped
                // when the using disposes the client.
                var finished = await Task.WhenAny(connect, Task.Delay(TimeSpan.FromSeconds(3), cancellationToken));
                cancellationToken.ThrowIfCancellationRequested();
                if (finished != connect) throw new TimeoutException("Сервер не ответил за 3 секунды.");
                await connect;
                attempts.Add(new RdpProbeAttempt { Attempt = attempt, Success = true, Milliseconds = elapsed.Elapsed.TotalMilliseconds });
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                attempts.Add(new RdpProbeAttempt { Attempt = attempt, Milliseconds = elapsed.Elapsed.TotalMilliseconds, Error = error.Message });
            }
        }

        // The average covers only the connected attempts: with 40 ms, a timeout and 60 ms, Success
        // is true, AverageMilliseconds is 50 and Error is the timeout message.
        var successful = attempts.Where(a => a.Success).ToArray();
        return new RdpProbeResult
        {
            Server = endpoint.Server,
            Port = endpoint.Port,
            Attempts = attempts.ToArray(),
            Success = successful.Length > 0,
            AverageMilliseconds = successful.Length > 0 ? successful.Average(a => a.Milliseconds) : 0,
            Error = attempts.LastOrDefault(a => !a.Success)?.Error ?? ""
        };
    }

    public static string[] SaveCredential(string server, int port, string user, string password)
    {
        // The login is stored both for the bare host and for host:port. A failing cmdkey throws,
        // and a target stored before it stays in place.
        string[] targets = ["TERMSRV/" + server, "TERMSRV/" + server + ":" + port];
        foreach (var target in targets)
        {
            var start = new ProcessStartInfo("cmdkey.exe") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            start.ArgumentList.Add("/generic:" + target);
            start.ArgumentList.Add("/user:" + user);
            start.ArgumentList.Add("/pass:" + password);
            using var process = Process.Start(start)!;
            // The output is read to its end before WaitForExit, so a full output pipe cannot stall
            // cmdkey.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException("cmdkey завершился с кодом " + process.ExitCode + ": " + output.Trim());
        }
        return targets;
    }

    public static Process Launch(string server, int port, string user)
    {
        var directory = OfficeIdentity.DirectoryFor(OfficeIdentity.Current.OfficeId);
        Directory.CreateDirectory(directory);
        var file = Path.Combine(directory, "MilaVik.rdp");
        File.WriteAllLines(file, ["full address:s:" + server + ":" + port, "username:s:" + user]);
        var start = new ProcessStartInfo("mstsc.exe");
        start.ArgumentList.Add(file);
        return Process.Start(start)!;
    }
}
