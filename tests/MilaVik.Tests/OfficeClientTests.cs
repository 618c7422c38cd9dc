using System.Text.Json;
using Galrarel.Shared;

namespace MilaVik.Tests;

public class OfficeClientTests
{
    [Fact]
    public void ExeStampedWithOfficeSettingsStartsAloneFromAnotherFolder()
    {
        var folder = Directory.CreateDirectory(Path.Combine(TestEnvironment.DataHome, "download")).FullName;
        var exe = Path.Combine(folder, "MilaVik.exe");
        File.Copy(typeof(OfficeIdentity).Assembly.Location, exe, true);
        using (var stream = new FileStream(exe, FileMode.Append))
            ClientBootstrap.Append(stream, JsonSerializer.Serialize(OfficeIdentity.Current));

        var office = JsonSerializer.Deserialize<OfficeIdentity>(ClientBootstrap.Read(exe))!;
        Assert.Equal((TestEnvironment.OfficeId, "Тестовый офис"), (office.OfficeId, office.Name));
        // Past the office settings, --apply-update without its arguments ends with 21.
        Assert.Equal(21, TestEnvironment.Run("mono", exe, "--apply-update").ExitCode);
    }

    [Fact]
    public void ExeWithoutOfficeSettingsTellsTheUserWhereToGetIt()
    {
        var error = Assert.Throws<InvalidDataException>(() => ClientBootstrap.Read(typeof(OfficeIdentity).Assembly.Location));
        Assert.Equal("В клиенте отсутствуют настройки офиса. Скачайте его с сайта офиса.", error.Message);
    }

    [Fact]
    public void SecondInstanceOfOneOfficeWakesTheFirst()
    {
        using var first = new ClientInstance(TestEnvironment.OfficeId);
        using var second = new ClientInstance(TestEnvironment.OfficeId);
        Assert.True(first.IsPrimary);
        Assert.False(second.IsPrimary);
        second.Signal.Set();
        Assert.True(first.Signal.WaitOne(2000));
    }

    [Fact]
    public void StorageTakesOverTheOlderClientsAuthorization()
    {
        var legacy = Path.Combine(TestEnvironment.DataHome, "MilaVik", "auth.json");
        Directory.CreateDirectory(Path.GetDirectoryName(legacy)!);
        File.WriteAllText(legacy, JsonSerializer.Serialize(new AuthState { Token = "legacy-token", EmployeeName = "Иванов" }));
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
        ClientDiagnosticQueue.Acknowledge(int.MaxValue);
        for (var index = 0; index < 505; index++)
            ClientDiagnosticQueue.Append(new ClientDiagnosticEvent { Code = "TEST", Message = index.ToString() });

        Assert.Equal("5", ClientDiagnosticQueue.Read(1000).First().Message);
        Assert.Equal(500, ClientDiagnosticQueue.Read(1000).Length);
        ClientDiagnosticQueue.Acknowledge(3);
        var rest = ClientDiagnosticQueue.Read(1000);
        Assert.Equal((497, "8"), (rest.Length, rest[0].Message));
        ClientDiagnosticQueue.Acknowledge(int.MaxValue);
    }
}
