using System.Text.Json;
using Galrarel.Shared;

namespace MilaVik.Tests;

public class OfficeClientTests
{
    [Fact]
    public void ExeWithoutOfficeSettingsTellsTheUserWhereToGetIt()
    {
        var error = Assert.Throws<InvalidDataException>(() => ClientBootstrap.Read(TestEnvironment.ClientExe));
        Assert.Equal("В клиенте отсутствуют настройки офиса. Скачайте его с сайта офиса.", error.Message);
    }

    [Fact]
    public void StorageTakesOverTheOlderClientsAuthorizationWhenTheOfficeSaysSo()
    {
        using var server = new StandIn("--Office:ImportLegacyClient=true");
        server.UseOffice();
        var legacy = Path.Combine(TestEnvironment.DataHome, "MilaVik", "auth.json");
        Directory.CreateDirectory(Path.GetDirectoryName(legacy)!);
        File.WriteAllText(legacy, JsonSerializer.Serialize(new AuthState { Token = "legacy-token", EmployeeName = "Иванов" }));
        // Removes the office's own auth file, so the token asserted below can only come from the
        // legacy file.
        File.Delete(Path.Combine(TestEnvironment.OfficeDirectory, "auth.json"));

        var state = ClientStorage.Load();

        Assert.Equal("legacy-token", state.Token);
        Assert.NotEmpty(state.DeviceId);
        Assert.False(File.Exists(legacy));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(legacy)!, "auth.json.migrated-*"));
        ClientStorage.Reset();
    }

    [Fact]
    public void DiagnosticQueueKeepsTheLast500AndDropsWhatWasAcknowledged()
    {
        // Clears anything earlier tests left, so the counts below start from an empty queue.
        ClientDiagnosticQueue.Acknowledge(int.MaxValue);
        for (var index = 0; index < 505; index++)
            ClientDiagnosticQueue.Append(new ClientDiagnosticEvent { Code = "TEST", Message = index.ToString() });

        // 505 events go into a queue that keeps 500, so the oldest five, "0" to "4", are gone and
        // the first left is "5".
        Assert.Equal("5", ClientDiagnosticQueue.Read(1000).First().Message);
        Assert.Equal(500, ClientDiagnosticQueue.Read(1000).Length);
        // Acknowledging 3 drops "5", "6" and "7": 500 - 3 = 497 remain, starting at "8".
        ClientDiagnosticQueue.Acknowledge(3);
        var rest = ClientDiagnosticQueue.Read(1000);
        Assert.Equal((497, "8"), (rest.Length, rest[0].Message));
        ClientDiagnosticQueue.Acknowledge(int.MaxValue);
    }
}
