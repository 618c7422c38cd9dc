using System.Net;
using System.Net.Sockets;

namespace MilaVik.Tests;

public class RdpTests
{
    [Fact]
    public async Task ProbesFindTheListeningServerAndReportTheSilentOne()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        // The port is reserved and released at once, so nothing listens on it and every connection
        // attempt there fails.
        var silentPort = ((IPEndPoint)silent.LocalEndpoint).Port;
        silent.Stop();
        try
        {
            // The last argument is the attempt count: each endpoint below reports attempts 1 and
            // 2.
            var results = await RdpService.ProbeEndpointsAsync(
                [new RdpEndpoint { Server = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port }, new RdpEndpoint { Server = "127.0.0.1", Port = silentPort }],
                CancellationToken.None,
                2);

            Assert.True(results[0].Success);
            Assert.Equal([1, 2], results[0].Attempts.Select(a => a.Attempt));
            Assert.Equal(results[0].Attempts.Average(a => a.Milliseconds), results[0].AverageMilliseconds, 6);
            Assert.False(results[1].Success);
            Assert.All(results[1].Attempts, a => Assert.False(a.Success));
            // A failed endpoint reports its last attempt's error as its own.
            Assert.Equal(results[1].Attempts.Last().Error, results[1].Error);
            Assert.NotEmpty(results[1].Error);
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void CredentialIsStoredAndRemoteDesktopStarted()
    {
        Assert.Equal(["TERMSRV/rdp.office", "TERMSRV/rdp.office:3390"], RdpService.SaveCredential("rdp.office", 3390, "ivanov", "Secret 1"));
        Assert.Contains("TERMSRV/rdp.office:3390 ivanov", File.ReadAllText(Path.Combine(TestEnvironment.DataHome, "cmdkey-credentials.txt")));

        using var rdp = RdpService.Launch("rdp.office", 3390, "ivanov");
        // Remote Desktop must still be running after 500 ms; it is then killed, and the .rdp file
        // it was given is checked.
        Assert.False(rdp.WaitForExit(500));
        rdp.Kill();
        Assert.Equal(["full address:s:rdp.office:3390", "username:s:ivanov"], File.ReadAllLines(Path.Combine(TestEnvironment.OfficeDirectory, "MilaVik.rdp")));
    }

    [Fact]
    public void RefusedCredentialFailsWithCmdkeysCodeAndOutput()
    {
        // An empty user name makes cmdkey refuse; the message carries its exit code 1 and its
        // usage output.
        var error = Assert.Throws<InvalidOperationException>(() => RdpService.SaveCredential("rdp.office", 3390, "", "Secret"));
        Assert.Contains("кодом 1: Usage", error.Message);
    }

    [Fact]
    public void CredentialFlowPrefersServerValuesAndFillsGapsFromTheSameEmployee()
    {
        var state = new AuthState();
        RdpCredentialFlow.Remember(state, new RdpCredentialsResult { EmployeeId = "7", RdpUser = "local", RdpPassword = "local-pass" });

        // Same employee "7": the server's user wins and the missing password comes from the
        // remembered "local-pass".
        var filled = RdpCredentialFlow.Resolve(new ConnectResult { EmployeeId = "7", RdpUser = "server" }, state);
        Assert.Equal(("7", "server", "local-pass"), (filled.EmployeeId, filled.RdpUser, filled.RdpPassword));

        // Employee "8" is not the remembered one, so nothing is filled in: the user stays empty
        // and only the server's password is used.
        var other = RdpCredentialFlow.Resolve(new ConnectResult { EmployeeId = "8", RdpPassword = "server-pass" }, state);
        Assert.Equal(("", "server-pass"), (other.RdpUser, other.RdpPassword));
    }
}
