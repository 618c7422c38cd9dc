namespace MilaVik.Tests;

/// <summary>
/// The jobs of the client, each in a real Form1 against its own stand-in of the office server.
/// </summary>
public class JobTests
{
    private const string RdpPhone = "9001234567";
    private const string AccessPhone = "9007654321";

    public JobTests()
    {
        ClientStorage.Reset();
        ClientDiagnosticQueue.Acknowledge(int.MaxValue);
    }

    [Fact]
    public void WindowIsTitledWithVersionAndOffice()
    {
        using var server = new StandIn();
        server.UseOffice();
        using var window = new ClientWindow();
        Assert.Equal("MilaVik " + GalrarelApiClient.ClientVersion + " — Офис на Лесной", ClientWindow.Ui(() => window.Form.Text));
    }

    [Fact]
    public void PhoneStepSendsResendsAndKeepsTheNumber()
    {
        using var server = new StandIn();
        server.UseOffice();
        using var window = new ClientWindow();
        window.WaitFor("Введите номер телефона");
        window.Type(0, "900765432");
        window.Click("Получить SMS-код");
        window.WaitFor("Введите ровно 10 цифр номера телефона.");
        Assert.Empty(server.Lines("SMS"));

        window.Type(0, AccessPhone);
        window.Click("Получить SMS-код");
        window.WaitFor("Код действует ещё 04:");
        server.SmsCode(AccessPhone);
        window.Click("Отправить повторно");
        window.WaitFor("Новый код отправлен на номер +7 (900) 765-43-21");
        server.SmsCode(AccessPhone, 2);
        window.Click("Изменить номер");
        window.WaitFor("Введите номер телефона");
        Assert.Equal(AccessPhone, window.TextBox(0));
    }

    [Fact]
    public void PermanentPasswordStepNeedsNoSmsAndCanAskForOne()
    {
        using var server = new StandIn();
        server.UseOffice();
        using var window = new ClientWindow();
        window.WaitFor("Введите номер телефона");
        window.Type(0, AccessPhone);
        window.Click("Ввести постоянный пароль");
        window.WaitFor("Введите постоянный пароль, выданный администратором.");
        Assert.Empty(server.Lines("SMS"));

        window.Click("Получить SMS-код");
        window.WaitFor("Код действует ещё");
        server.SmsCode(AccessPhone);
    }

    [Fact]
    public void SmsCodeAuthorizesTheComputerAndOpensAccessOnly()
    {
        using var server = new StandIn();
        server.UseOffice();
        using var window = new ClientWindow();
        window.WaitFor("Введите номер телефона");
        window.Type(0, AccessPhone);
        window.Click("Получить SMS-код");
        window.WaitFor("Код действует ещё");
        window.Type(0, server.SmsCode(AccessPhone));
        window.Click("Подтвердить");

        var text = window.WaitFor("ДОСТУП ОТКРЫТ");
        Assert.Contains("Доступ для IP 127.0.0.1 открыт на 12 ч.", text);
        Assert.Contains("Доступные каналы: RDP, 1С, Файловый сервер\nКанал «Файловый сервер» временно недоступен.", text.Replace("\r", ""));
        Assert.NotEmpty(ClientStorage.Load().Token);
        server.WaitForLines("ACCESS Олег Петров: IP 127.0.0.1", 1);
    }

    [Fact]
    public void EnrollErrorsShowTheirCodeAndUsedUpCodesDropToThePassword()
    {
        using var server = new StandIn();
        server.UseOffice();
        using var window = new ClientWindow();
        window.WaitFor("Введите номер телефона");
        window.Type(0, AccessPhone);
        window.Click("Получить SMS-код");
        window.WaitFor("Код действует ещё");
        var wrong = server.SmsCode(AccessPhone) == "000000" ? "111111" : "000000";
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            window.Type(0, wrong);
            window.Click("Подтвердить");
            window.WaitFor("PASSWORD_INVALID: Неверный пароль или SMS-код.");
        }
        window.Type(0, wrong);
        window.Click("Подтвердить");
        var text = window.WaitFor("Превышено число попыток ввода SMS-кода.");
        Assert.Contains("Введите постоянный пароль", text);
        Assert.Empty(ClientStorage.Load().Token);
    }
}
