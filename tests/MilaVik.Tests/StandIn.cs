using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Galrarel.Shared;

namespace MilaVik.Tests;

/// <summary>
/// The office server stand-in of stubs/GalrarelServer, started as a process on a free loopback port;
/// settings such as "--Office:SmsLifetimeSeconds=1" override its appsettings.json.
/// </summary>
sealed class StandIn : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _output = [];

    public string Url { get; }
    public string ClientFile { get; }
    /// <summary>The stand-in's two RDP hosts, on free loopback ports.</summary>
    public string[] RdpServers { get; } = ["127.0.0.1:" + FreePort(), "127.0.0.1:" + FreePort()];

    public StandIn(params string[] settings)
    {
        var port = FreePort();
        Url = "http://127.0.0.1:" + port;
        ClientFile = Path.Combine(Directory.CreateDirectory(Path.Combine(TestEnvironment.DataHome, "served-" + port)).FullName, "MilaVik.exe");
        File.Copy(TestEnvironment.ClientExe, ClientFile, true);
        var configuration = Path.GetFileName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'))!);
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var argument in new[] { Path.Combine(TestEnvironment.Root, "stubs/GalrarelServer/bin", configuration, "net10.0/GalrarelServer.dll"), "--urls", Url, "--Office:ClientFile=" + ClientFile,
            "--Office:RdpPort=" + Port(0), "--Office:RdpHostPorts:0=" + Port(0), "--Office:RdpHostPorts:1=" + Port(1), "--Office:Employees:0:Servers:1=" + RdpServers[1] }.Concat(settings))
            start.ArgumentList.Add(argument);
        _process = new Process { StartInfo = start };
        _process.OutputDataReceived += (_, e) => { lock (_output) if (e.Data != null) _output.Add(e.Data); };
        _process.Start();
        _process.BeginOutputReadLine();
        WaitForLines("Galrarel stand-in:", 1);
    }

    private string Port(int index) => RdpServers[index].Split(':')[1];

    public string[] Lines(string prefix)
    {
        lock (_output) return _output.Where(line => line.StartsWith(prefix)).ToArray();
    }

    public string[] WaitForLines(string prefix, int count)
    {
        string Failure() { lock (_output) return "No " + prefix + " in: " + string.Join("\n", _output); }
        TestEnvironment.Poll(() => Lines(prefix).Length >= count || _process.HasExited, Failure);
        return Lines(prefix).Length >= count ? Lines(prefix) : throw new TimeoutException(Failure());
    }

    /// <summary>The code of the last SMS to that phone, as the stand-in prints it.</summary>
    public string SmsCode(string phone, int count = 1) => WaitForLines("SMS +7" + phone, count).Last().Split(' ').Last();

    /// <summary>Downloads the client as a user does, into its own folder, and returns its path.</summary>
    public string Download()
    {
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(TestEnvironment.DataHome, "download-" + Guid.NewGuid().ToString("N"))).FullName, "MilaVik.exe");
        using var http = new HttpClient();
        File.WriteAllBytes(file, http.GetByteArrayAsync(Url + "/MilaVik.exe").GetAwaiter().GetResult());
        return file;
    }

    /// <summary>Makes the downloaded client's office the current one, as Program reads it from its own exe.</summary>
    public void UseOffice() => OfficeIdentity.Current = JsonSerializer.Deserialize<OfficeIdentity>(ClientBootstrap.Read(Download()))!;

    /// <summary>Authorizes this computer with a permanent password and saves the token, as EnrollAsync does.</summary>
    public AuthState Enroll(string phone, string password)
    {
        UseOffice();
        var state = ClientStorage.Load();
        using var api = new GalrarelApiClient { DeviceId = state.DeviceId };
        state.Token = api.EnrollAsync(phone, password, state.DeviceId, state.DeviceName, CancellationToken.None).GetAwaiter().GetResult()!.Token;
        ClientStorage.Save(state);
        return state;
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
