/*
 * Checks the client's jobs by driving a real Form1 through ClientWindow the way a user would, each
 * test against its own StandIn server. A test either signs in through the window after UseOffice,
 * or starts out authorized through Enroll, whose returned state some tests edit and save before
 * the window opens. The asserts read the window's text, the state in ClientStorage, the files the
 * client writes, and the lines the stub prints for its calls (SMS, ENROLL, ACCESS, RDP LOGIN,
 * DIAGNOSTIC). Every test creates the server before the window.
 */
using System.Diagnostics;

namespace MilaVik.Tests;

/// <summary>
/// The jobs of the client, each in a real Form1 against its own stand-in of the office server.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Ten digits without +7. It belongs to the stub's first employee, the one the
    /// --Office:Employees:0 overrides change; tests expect Id 1001, the name Анна Смирнова and the
    /// RDP login asmirnova.
    /// </summary>
    private const string RdpPhone = "9001234567";
    /// <summary>
    /// The window shows this number as +7 (900) 765-43-21. Its employee, Олег Петров, only gets
    /// access opened.
    /// </summary>
    private const string AccessPhone = "9007654321";

    /// <summary>
    /// xUnit builds a new JobTests for each test, so the stored authorization and queued
    /// diagnostics from one test are dropped before the next.
    /// </summary>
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
    public void SecondStartBringsBackTheWindowWhichConnectsAgain()
    {
        using var server = new StandIn();
        server.Enroll(AccessPhone, "Petrov-77");
        using var window = new ClientWindow();
        window.WaitFor("ДОСТУП ОТКРЫТ");
        using var first = new ClientInstance(OfficeIdentity.Current.OfficeId);
        Program.ListenForActivation(first, window.Form);
        ClientWindow.Ui(window.Form.Hide);

        using (var second = new ClientInstance(OfficeIdentity.Current.OfficeId))
        {
            Assert.False(second.IsPrimary);
            // The second ClientInstance for the same office is not primary. Setting its event does
            // what Program.Main does on a second start, and the listener registered above reacts
            // to it; the window was hidden first so the last Visible check proves it came back.
            second.Signal.Set();
        }
        // The stub prints an ACCESS line on each clientAppConnect, so a second line means the
        // restored window connected again.
        server.WaitForLines("ACCESS Олег Петров", 2);
        Assert.True(ClientWindow.Ui(() => window.Form.Visible));
    }

    [Fact]
    public void OlderClientUpdatesItselfInPlaceAndRestarts()
    {
        using var server = new StandIn();
        var client = server.Download();
        // The stub reads ClientFile anew on each request, so copying the newer build over it turns
        // the downloaded client's next update check into an update.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "newer", "MilaVik.exe"), server.ClientFile, true);
        using var old = Process.Start("mono", client)!;
        try
        {
            // The old client must exit on its own. The log line then names version 1.0.1 and the
            // path it restarted, and the downloaded file itself now carries that version.
            Assert.True(old.WaitForExit(30000));
            TestEnvironment.Poll(() => File.ReadAllText(TodaysLog).Contains("UPDATE_RESTART_STARTED | version=1.0.1; target=" + client), () => File.ReadAllText(TodaysLog), 30);
            Assert.StartsWith("1.0.1", FileVersionInfo.GetVersionInfo(client).ProductVersion);
        }
        finally
        {
            // The restarted client runs on; it is found by its file. A process that ends meanwhile is skipped.
            foreach (var process in Directory.GetDirectories("/proc"))
                try { if (File.ReadAllText(process + "/cmdline").Contains(client)) Process.GetProcessById(int.Parse(Path.GetFileName(process))).Kill(); }
                catch (Exception) { }
        }
    }

    [Fact]
    public void RequiredUpdateThatFailedAsksForTheDownload()
    {
        // No build on the server reaches 99.0.0, so the client is told an update is required that
        // the server cannot supply.
        using var server = new StandIn("--Office:MinimumVersion=99.0.0");
        server.UseOffice();
        using var window = new ClientWindow();
        var text = window.WaitFor("НУЖНО ОБНОВЛЕНИЕ");
        Assert.Contains("На сервере ещё нет сборки нужной версии.", text);
        Assert.Contains("Скачать Windows-клиент", text);
    }

    [Fact]
    public void PhoneStepSendsResendsAndKeepsTheNumber()
    {
        using var server = new StandIn();
        server.UseOffice();
        using var window = new ClientWindow();
        RequestSms(window, "900765432");
        // Nine digits fail the client's own check, so no SMS line reaches the stub's output.
        window.WaitFor("Введите ровно 10 цифр номера телефона.");
        Assert.Empty(server.Lines("SMS"));

        window.Type(0, AccessPhone);
        // The phone step's controls are kept so that the check below can see its text box disposed
        // once the code step has replaced it.
        var phoneStep = window.Controls;
        window.Click("Получить SMS-код");
        // A countdown that starts at 04: assumes the stub's SmsLifetimeSeconds setting is between
        // four and five minutes.
        window.WaitFor("Код действует ещё 04:");
        Assert.True(phoneStep.OfType<TextBox>().Single().IsDisposed);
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

        // The permanent password goes into the code box. The stub checks it against the employee's
        // Password before any SMS code, so the pending code does not matter.
        window.Type(0, "Petrov-77");
        // Two Enter presses in one UI call must still make only one enrollment, which the single
        // ENROLL line checks.
        window.PressEnter(2);
        window.WaitFor("ДОСТУП ОТКРЫТ");
        Assert.Single(server.Lines("ENROLL"));
    }

    [Fact]
    public void SmsCodeAuthorizesTheComputerAndOpensAccessOnly()
    {
        using var server = new StandIn();
        server.UseOffice();
        using var window = new ClientWindow();
        RequestSms(window, AccessPhone);
        window.WaitFor("Код действует ещё");
        window.Type(0, server.SmsCode(AccessPhone));
        window.Click("Подтвердить");

        var text = window.WaitFor("ДОСТУП ОТКРЫТ");
        Assert.Contains("Доступ для IP 127.0.0.1 открыт на 12 ч.", text);
        // \r is removed because the lines may end in CRLF. The channel list and the warning come
        // from the stub's settings.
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
        RequestSms(window, AccessPhone);
        window.WaitFor("Код действует ещё");
        // The wrong code can never equal the real one: if the stub chose 000000, 111111 is used.
        var wrong = server.SmsCode(AccessPhone) == "000000" ? "111111" : "000000";
        // The stub counts wrong codes: the first two give PASSWORD_INVALID, and the third brings
        // WrongTries to 3, removes the code and gives SMS_ATTEMPTS_EXCEEDED, after which no token
        // is stored.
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

    [Fact]
    public void RdpModeStartsRemoteDesktopOnTheFastestServerAndGoesToTheTray()
    {
        // With a password already stored on the server, no login form appears. The client goes
        // straight to probing, saving the credential and launching, then hides to the tray.
        using var server = new StandIn("--Office:Employees:0:RdpPassword=Stored-1");
        server.Enroll(RdpPhone, "Lesnaya-2026");
        using var window = new ClientWindow();
        WaitUntil(() => !window.Form.Visible);
        // SaveCredential stores TERMSRV/host and then TERMSRV/host:port, so the last stored line
        // names one of the employee's servers together with its port.
        Assert.Contains(File.ReadAllLines(Path.Combine(TestEnvironment.DataHome, "cmdkey-credentials.txt")).Last(), server.RdpServers.Select(s => "TERMSRV/" + s + " asmirnova"));
        Assert.Contains(File.ReadAllLines(Path.Combine(TestEnvironment.OfficeDirectory, "MilaVik.rdp"))[0], server.RdpServers.Select(s => "full address:s:" + s));

        window.ClickTray("Открыть Galrarel");
        window.WaitFor("Удалённый рабочий стол запущен");
        // Closing hides the window to the tray instead of disposing it, as the next wait checks; a
        // second ACCESS line later shows that Подключиться connected again.
        ClientWindow.Ui(() => window.Form.Close());
        WaitUntil(() => !window.Form.Visible && !window.Form.IsDisposed);
        window.ClickTray("Подключиться");
        server.WaitForLines("ACCESS Анна Смирнова", 2);
        window.ClickTray("Выход");
        WaitUntil(() => window.Form.IsDisposed);
    }

    [Fact]
    public void MissingRdpPasswordIsAskedSavedOnBothSidesAndConnects()
    {
        using var server = new StandIn();
        server.Enroll(RdpPhone, "Lesnaya-2026");
        using var window = new ClientWindow();
        window.WaitFor("Вход на удалённый компьютер");
        // The stub's profile gives the user but an empty password, and nothing is remembered
        // locally, so the form is prefilled with the user only.
        Assert.Equal(("asmirnova", ""), (window.TextBox(0), window.TextBox(1)));
        window.Type(1, "Win-Pass1");
        window.Click("Сохранить и подключиться");

        WaitUntil(() => !window.Form.Visible);
        server.WaitForLines("RDP LOGIN Анна Смирнова: asmirnova", 1);
        var saved = ClientStorage.Load();
        Assert.Equal(("asmirnova", "Win-Pass1", "1001"), (saved.LocalRdpUser, saved.LocalRdpPassword, saved.LocalRdpEmployeeId));
    }

    [Fact]
    public void RememberedRdpPasswordOfTheSameEmployeeFillsTheGapWithoutAsking()
    {
        using var server = new StandIn();
        var state = server.Enroll(RdpPhone, "Lesnaya-2026");
        (state.LocalRdpEmployeeId, state.LocalRdpUser, state.LocalRdpPassword) = ("1001", "local-user", "Local-4");
        ClientStorage.Save(state);
        using var window = new ClientWindow();
        WaitUntil(() => !window.Form.Visible);
        server.WaitForLines("RDP LOGIN Анна Смирнова: asmirnova", 1);
        var saved = ClientStorage.Load();
        Assert.Equal(("asmirnova", "Local-4"), (saved.LocalRdpUser, saved.LocalRdpPassword));
    }

    [Fact]
    public void RdpLoginIsChangedFromTheServersProfile()
    {
        using var server = new StandIn("--Office:Employees:0:RdpPassword=Stored-1");
        server.Enroll(RdpPhone, "Lesnaya-2026");
        using var window = new ClientWindow();
        WaitUntil(() => !window.Form.Visible);
        window.ClickTray("Изменить данные RDP");
        window.WaitFor("Изменить логин и пароль RDP");
        // Cancel returns to the ready screen. The dialog is then opened again from its button
        // rather than from the tray.
        window.Click("Отмена");
        window.WaitFor("Готово к подключению");
        window.Click("Изменить данные RDP");
        window.WaitFor("Изменить логин и пароль RDP");
        // The dialog starts from the server's current login, which the override set to Stored-1.
        Assert.Equal(("asmirnova", "Stored-1"), (window.TextBox(0), window.TextBox(1)));
        window.Type(0, "smirnova.a");
        window.Type(1, "New-Pass2");
        window.Click("Сохранить и подключиться");

        server.WaitForLines("RDP LOGIN Анна Смирнова: smirnova.a", 1);
        server.WaitForLines("ACCESS Анна Смирнова", 2);
        WaitUntil(() => !window.Form.Visible);
        Assert.Equal("New-Pass2", ClientStorage.Load().LocalRdpPassword);
    }

    [Fact]
    public void RdpLoginChangedElsewhereIsNotOverwritten()
    {
        using var server = new StandIn("--Office:Employees:0:RdpPassword=Stored-1");
        var state = server.Enroll(RdpPhone, "Lesnaya-2026");
        using var window = new ClientWindow();
        WaitUntil(() => !window.Form.Visible);
        window.ClickTray("Изменить данные RDP");
        window.WaitFor("Изменить логин и пароль RDP");
        // Another computer changes the login after this dialog opened. The stored pair no longer
        // matches the one the dialog started from, so the stub answers RDP_CREDENTIALS_CHANGED and
        // refreshing shows Elsewhere-3.
        using (var api = new GalrarelApiClient())
            api.SaveRdpCredentialsAsync(state.Token, "asmirnova", "Elsewhere-3", CancellationToken.None).GetAwaiter().GetResult();
        window.Type(1, "New-Pass2");
        window.Click("Сохранить и подключиться");

        window.WaitFor("Данные RDP уже изменены на другом компьютере.");
        window.Click("Обновить данные с сервера");
        window.WaitFor("Изменить логин и пароль RDP");
        Assert.Equal("Elsewhere-3", window.TextBox(1));
    }

    [Fact]
    public void NoRdpServerAnsweringEndsInTheErrorScreen()
    {
        // Both of the employee's servers point at one port that the test expects nobody to listen
        // on, so every probe attempt fails.
        var silent = "127.0.0.1:" + StandIn.FreePort();
        using var server = new StandIn("--Office:Employees:0:RdpPassword=Stored-1", "--Office:Employees:0:Servers:0=" + silent, "--Office:Employees:0:Servers:1=" + silent);
        server.Enroll(RdpPhone, "Lesnaya-2026");
        using var window = new ClientWindow();
        var text = window.WaitFor("НЕ УДАЛОСЬ ПОДКЛЮЧИТЬСЯ");
        Assert.Contains("Код ошибки: RDP_SERVERS_UNAVAILABLE.", text);
    }

    [Fact]
    public void RevokedAuthorizationIsDroppedAndThePhoneStepSaysWhy()
    {
        using var server = new StandIn();
        server.UseOffice();
        // The stub never issued this token, so it answers TOKEN_INVALID. The client then drops the
        // token and returns to the phone step.
        ClientStorage.Save(new AuthState { DeviceId = "device", Token = "revoked-token" });
        using var window = new ClientWindow();
        window.WaitFor("Авторизация этого компьютера отозвана. Подтвердите телефон заново.");
        Assert.Empty(ClientStorage.Load().Token);
    }

    [Fact]
    public void RestartResumesThePendingPhoneAtTheCodeStep()
    {
        using var server = new StandIn();
        server.UseOffice();
        // With three minutes left, the countdown shows 02: once the window is up.
        ClientStorage.Save(new AuthState { DeviceId = "device", PendingPhone = AccessPhone, SmsExpiresAtUtc = DateTime.UtcNow.AddMinutes(3) });
        using (var window = new ClientWindow())
            window.WaitFor("Код действует ещё 02:");

        // An expired pending code leads to the permanent password step and clears the stored
        // expiry.
        ClientStorage.Save(new AuthState { DeviceId = "device", PendingPhone = AccessPhone, SmsExpiresAtUtc = DateTime.UtcNow.AddMinutes(-1) });
        using (var window = new ClientWindow())
            window.WaitFor("Введите постоянный пароль, выданный администратором.");
        Assert.Null(ClientStorage.Load().SmsExpiresAtUtc);
    }

    [Fact]
    public void ExpiredSmsCodeSaysSoAndDropsToThePassword()
    {
        // With a one-second lifetime the code expires first in the client's countdown and then at
        // the stub, which answers SMS_EXPIRED.
        using var server = new StandIn("--Office:SmsLifetimeSeconds=1");
        server.UseOffice();
        using var window = new ClientWindow();
        RequestSms(window, AccessPhone);
        window.WaitFor("SMS-код истёк. Введите постоянный пароль или отправьте SMS повторно.");
        window.Type(0, server.SmsCode(AccessPhone));
        window.Click("Подтвердить");
        var text = window.WaitFor("Срок действия SMS-кода истёк.");
        Assert.Contains("Введите постоянный пароль", text);
    }

    [Fact]
    public void DiagnosticsAreLoggedUploadedAndCopied()
    {
        using var server = new StandIn();
        server.Enroll(AccessPhone, "Petrov-77");
        using var window = new ClientWindow();
        window.WaitFor("ДОСТУП ОТКРЫТ");
        // The stub prints a DIAGNOSTIC line for each event it receives. After the upload the queue
        // is expected to be empty and the event to be in today's log.
        server.WaitForLines("DIAGNOSTIC ACCESS_ONLY_SUCCESS", 1);
        Assert.Empty(ClientDiagnosticQueue.Read(100));
        Assert.Contains(" | ACCESS_ONLY_SUCCESS | ", File.ReadAllText(TodaysLog));

        window.Click("Диагностика");
        window.WaitFor("Диагностика скопирована в буфер обмена.");
        Assert.Contains("| ACCESS_ONLY_SUCCESS | Доступ открыт без запуска программ", ClientWindow.Ui(Clipboard.GetText));
        window.Click("Логи");
    }

    [Fact]
    public void StartOverDropsTheAuthorizationButKeepsTheLocalRdpLogin()
    {
        using var server = new StandIn();
        var state = server.Enroll(AccessPhone, "Petrov-77");
        state.LocalRdpUser = "asmirnova";
        ClientStorage.Save(state);
        using var window = new ClientWindow();
        window.WaitFor("ДОСТУП ОТКРЫТ");
        window.Answer("Начать заново", "Yes");

        window.WaitFor("Введите номер телефона");
        var after = ClientStorage.Load();
        // Starting over drops the token and gives a new DeviceId but keeps the local RDP login.
        Assert.Equal(("", "asmirnova"), (after.Token, after.LocalRdpUser));
        Assert.NotEqual(state.DeviceId, after.DeviceId);
    }

    private static void RequestSms(ClientWindow window, string phone)
    {
        window.WaitFor("Введите номер телефона");
        window.Type(0, phone);
        window.Click("Получить SMS-код");
    }

    /// <summary>
    /// The client's log for the local date, named yyyy-MM-dd.log under ClientLogger.LogDirectory.
    /// </summary>
    private static string TodaysLog => Path.Combine(ClientLogger.LogDirectory, DateTime.Now.ToString("yyyy-MM-dd") + ".log");

    /// <summary>
    /// The condition reads form properties, so each poll runs it on the UI thread.
    /// </summary>
    private static void WaitUntil(Func<bool> condition) =>
        TestEnvironment.Poll(() => ClientWindow.Ui(condition), () => "The window did not get there.");
}
