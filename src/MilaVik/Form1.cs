/*
 * Main window: builds a fixed shell of header, progress strip, content card and action bar, holds
 * all state shared with the connection code, and runs the sign-in steps. When shown, it checks for
 * an update first, then connects straight away with a saved token, resumes the code step for a
 * pending phone, or starts at phone entry. The phone step leads either to an SMS code or to a
 * permanent password, and EnrollAsync exchanges either one for a token and hands over to
 * RunConnectionAsync. AuthState is saved through ClientStorage after each change so a restart
 * resumes at the same step.
 */
using System.Linq;

namespace MilaVik;

public partial class Form1 : Form
{
    private readonly GalrarelApiClient _api = new();
    private readonly List<string> _diagnostics = [];
    /// <summary>
    /// Eight hex characters tag every queued diagnostic from this run so the server can group them.
    /// </summary>
    private readonly string _diagnosticSession = Guid.NewGuid().ToString("N")[..8];

    private readonly Label _identityLabel = new Label();
    private readonly Label _progressLabel = new Label();
    private readonly ProgressBar _progressBar = new ProgressBar();
    private readonly Panel _card = new Panel();
    private readonly Label _stepCaption = new Label();
    private readonly Label _titleLabel = new Label();
    private readonly Label _descriptionLabel = new Label();
    private readonly Label _statusLabel = new Label();
    private readonly Panel _contentPanel = new Panel();
    private readonly Button _startOverButton = new Button();
    private readonly Button _editRdpButton = new Button();
    /// <summary>
    /// Ticks once a second to refresh the SMS countdown while the code step is visible.
    /// </summary>
    private readonly System.Windows.Forms.Timer _smsTimer = new System.Windows.Forms.Timer { Interval = 1000 };
    /// <summary>
    /// Cancelled by BeginEditRdpAsync and on close, which stops the startup update check.
    /// </summary>
    private readonly CancellationTokenSource _startupCancellation = new();
    /// <summary>
    /// Loaded once at construction. StartOver replaces it with a new instance, so other code must
    /// read the field each time rather than keep a copy.
    /// </summary>
    private AuthState _authState = ClientStorage.Load();
    /// <summary>
    /// Set once a remote desktop client has been launched. After that, a user close minimises to
    /// the tray.
    /// </summary>
    private bool _hasRdpLaunched;
    private bool _exitRequested;
    private bool _editRequested;
    private bool _editingCredentials;
    private bool _savingCredentials;
    /// <summary>
    /// Set while a code or password check runs, so Enter pressed again does not start a second one.
    /// </summary>
    private bool _enrolling;
    /// <summary>
    /// Set after the startup update check passes. ActivateExistingInstanceAsync does nothing until
    /// then.
    /// </summary>
    private bool _startupReady;
    private ConnectResult? _lastProfile;
    /// <summary>
    /// Completed by whichever operation held _connectionRunning, so BeginEditRdpAsync can await the
    /// end of that run.
    /// </summary>
    private TaskCompletionSource<bool>? _connectionStopped;
    private bool _connectionRunning;
    private TextBox? _phoneTextBox;
    private TextBox? _codeTextBox;
    private Label? _countdownLabel;
    /// <summary>
    /// Replaced at the start of each network operation, so cancelling it affects only the latest
    /// one.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    private NotifyIcon? _trayIcon;
    private ToolStripMenuItem? _trayEdit;

    public Form1()
    {
        InitializeComponent();
        // The device id must reach the API client before any request is sent.
        _api.DeviceId = _authState.DeviceId;

        BuildShell();
        // This title replaces the generic one set inside BuildShell.
        Text = "MilaVik " + GalrarelApiClient.ClientVersion + " — " + OfficeIdentity.Current.Name;

        _smsTimer.Tick += (_, _) => UpdateSmsCountdown();
        InitializeTray();
        UpdateRdpEditButton();

        // Once RDP has been launched, a user close hides the window to the tray instead. The tray
        // "exit" item sets _exitRequested to bypass this.
        FormClosing += (_, e) =>
        {
            if (!_exitRequested && _hasRdpLaunched && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                MinimizeToTray();
            }
        };
        Shown += FormShown;
        // Cancels outstanding work and stops the timer before the API client is disposed, so
        // pending calls end with a cancel.
        FormClosed += (_, _) =>
        {
            _operationCancellation?.Cancel();
            _startupCancellation.Cancel();
            _smsTimer.Stop();
            _api.Dispose();
        };
    }

    /// <summary>
    /// Dock order in WinForms follows the reverse of the add order. The fill panel is therefore
    /// added first and the header last, so the header, progress strip and action bar claim their
    /// edges before the content fills the rest.
    /// </summary>
    private void BuildShell()
    {
        SuspendLayout();

        Text = "Galrarel — удалённый доступ";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(720, 640);
        Size = new Size(820, 710);
        BackColor = Color.FromArgb(242, 245, 249);
        Font = new Font("Segoe UI", 10F);

        var header = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Color.FromArgb(33, 43, 54) };
        header.Controls.Add(new Label { Text = "GALRAREL", ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 20F), AutoSize = true, Location = new Point(28, 14) });
        header.Controls.Add(new Label { Text = "v" + GalrarelApiClient.ClientVersion, Dock = DockStyle.Right, Width = 140, TextAlign = ContentAlignment.MiddleRight, ForeColor = Color.FromArgb(210, 218, 226), Font = new Font("Segoe UI Semibold", 12F) });
        _identityLabel.ForeColor = Color.FromArgb(210, 218, 226);
        _identityLabel.AutoSize = true;
        _identityLabel.Location = new Point(30, 57);
        header.Controls.Add(_identityLabel);

        var progress = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Color.White, Padding = new Padding(30, 13, 30, 10) };
        _progressLabel.Text = "1  Номер телефона    →    2  Пароль / SMS    →    3  Подключение";
        _progressLabel.Font = new Font("Segoe UI Semibold", 10F);
        _progressLabel.ForeColor = Color.FromArgb(69, 79, 91);
        _progressLabel.Dock = DockStyle.Top;
        _progressLabel.Height = 27;
        _progressBar.Dock = DockStyle.Bottom;
        _progressBar.Height = 9;
        _progressBar.Minimum = 0;
        _progressBar.Maximum = 100;
        progress.Controls.Add(_progressLabel);
        progress.Controls.Add(_progressBar);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White, Padding = new Padding(25, 11, 10, 8), FlowDirection = FlowDirection.LeftToRight };
        var copyButton = CreateSecondaryButton("Диагностика", 130);
        copyButton.Click += (_, _) => CopyDiagnostics();
        actions.Controls.Add(copyButton);
        var logsButton = CreateSecondaryButton("Логи", 65);
        logsButton.Click += (_, _) => OpenLogs();
        actions.Controls.Add(logsButton);
        _startOverButton.Text = "Начать заново";
        _startOverButton.Size = new Size(130, 36);
        _startOverButton.FlatStyle = FlatStyle.Flat;
        _startOverButton.BackColor = Color.White;
        _startOverButton.ForeColor = Color.FromArgb(183, 28, 28);
        _startOverButton.FlatAppearance.BorderColor = Color.FromArgb(220, 53, 69);
        _startOverButton.Click += (_, _) => StartOver();
        actions.Controls.Add(_startOverButton);
        _editRdpButton.Text = "Изменить данные RDP";
        _editRdpButton.Size = new Size(210, 36);
        _editRdpButton.FlatStyle = FlatStyle.Flat;
        _editRdpButton.BackColor = Color.FromArgb(13, 110, 253);
        _editRdpButton.ForeColor = Color.White;
        _editRdpButton.Click += async (_, _) => await BeginEditRdpAsync();
        actions.Controls.Add(_editRdpButton);

        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(42, 30, 42, 26) };
        _card.Dock = DockStyle.Fill;
        _card.BackColor = Color.White;
        _card.Padding = new Padding(32, 24, 32, 24);
        _stepCaption.Dock = DockStyle.Top;
        _stepCaption.Height = 28;
        _stepCaption.Font = new Font("Segoe UI Semibold", 9.5F);
        _stepCaption.ForeColor = Color.FromArgb(13, 110, 253);
        _titleLabel.Dock = DockStyle.Top;
        _titleLabel.Height = 48;
        _titleLabel.Font = new Font("Segoe UI Semibold", 19F);
        _titleLabel.ForeColor = Color.FromArgb(33, 43, 54);
        _descriptionLabel.Dock = DockStyle.Top;
        _descriptionLabel.Height = 55;
        _descriptionLabel.Font = new Font("Segoe UI", 10.5F);
        _descriptionLabel.ForeColor = Color.FromArgb(99, 115, 129);
        _statusLabel.Dock = DockStyle.Bottom;
        _statusLabel.Height = 47;
        _statusLabel.Padding = new Padding(12, 13, 8, 8);
        _statusLabel.Font = new Font("Segoe UI Semibold", 10F);
        _statusLabel.Visible = false;
        _contentPanel.Dock = DockStyle.Fill;
        _contentPanel.Padding = new Padding(0, 12, 0, 8);

        // The card's children are added bottom-up for the same reason: the caption ends up on top
        // and the content panel fills what remains.
        _card.Controls.Add(_contentPanel);
        _card.Controls.Add(_statusLabel);
        _card.Controls.Add(_descriptionLabel);
        _card.Controls.Add(_titleLabel);
        _card.Controls.Add(_stepCaption);
        content.Controls.Add(_card);
        Controls.Add(content);
        Controls.Add(actions);
        Controls.Add(progress);
        Controls.Add(header);
        ResumeLayout();
    }

    /// <summary>
    /// An async void event handler runs the startup order: update check, then the connection or the
    /// sign-in step to resume.
    /// </summary>
    private async void FormShown(object? sender, EventArgs e)
    {
        AddDiagnostic(
            "APP_START",
            "version=" + Application.ProductVersion + "; office=" + OfficeIdentity.Current.OfficeId +
            "; api=" + OfficeIdentity.Current.ApiUrl + "; os=" + Environment.OSVersion +
            "; machine=" + Environment.MachineName +
            "; tokenSaved=" + (!string.IsNullOrWhiteSpace(_authState.Token)));
        UpdateIdentity();
        ShowWorkingStep(
            "ОБНОВЛЕНИЕ",
            "Проверяем Windows-клиент",
            "Сравниваем версию с сервером вашего офиса.");

        var update = await ClientUpdater.CheckAndStartAsync(_startupCancellation.Token);
        // An update that restarts the client closes this window at once.
        if (update.RestartStarted)
        {
            Close();
            return;
        }

        if (update.Required)
        {
            ShowUpdateRequired(update.Error, update.DownloadUrl);
            return;
        }

        _startupReady = true;
        // The user asked to edit RDP data during the update check, so BeginEditRdpAsync now owns
        // the screen.
        if (_editRequested || _editingCredentials)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(update.Error))
        {
            AddDiagnostic("UPDATE_CHECK_WARNING", update.Error);
        }

        if (!string.IsNullOrWhiteSpace(_authState.Token))
        {
            await RunConnectionAsync();
            return;
        }

        // A pending phone resumes the code step. The SMS part counts as active only while its
        // stored expiry is still in the future; otherwise only the password entry is offered.
        if (!string.IsNullOrWhiteSpace(_authState.PendingPhone))
        {
            var smsActive = _authState.SmsExpiresAtUtc is { } expires && expires > DateTime.UtcNow;
            if (!smsActive)
            {
                _authState.SmsExpiresAtUtc = null;
                ClientStorage.Save(_authState);
            }

            ShowSmsStep(smsActive);
            return;
        }

        // Neither a token nor a pending phone exists, so any leftover draft fields are wiped
        // before phone entry.
        ClearExpiredDraft();
        ShowPhoneStep();
    }

    private void ShowPhoneStep(string? error = null)
    {
        _smsTimer.Stop();
        SetProgress(1, 10);
        SetCard(
            "ШАГ 1 ИЗ 3",
            "Введите номер телефона",
            "Укажите рабочий номер из 10 цифр без +7. Можно получить SMS-код или использовать постоянный пароль от администратора.");

        // The box is prefilled with a pending phone and limited to 10 characters; DigitsOnly
        // filters keystrokes, and both buttons check the full value again.
        _phoneTextBox = new TextBox { Location = new Point(0, 20), Width = 280, Height = 34, Font = new Font("Segoe UI", 13F), MaxLength = 10, Text = _authState.PendingPhone };
        _phoneTextBox.KeyPress += DigitsOnly;
        _contentPanel.Controls.Add(_phoneTextBox);

        var sendButton = CreatePrimaryButton("Получить SMS-код", 185);
        sendButton.Location = new Point(0, 72);
        sendButton.Click += async (_, _) => await SendSmsAsync(sendButton);
        _contentPanel.Controls.Add(sendButton);

        var passwordButton = CreateSecondaryButton("Ввести постоянный пароль", 225);
        passwordButton.Location = new Point(200, 72);
        passwordButton.Click += (_, _) => OpenPermanentPasswordStep();
        _contentPanel.Controls.Add(passwordButton);

        _contentPanel.Controls.Add(new Label
        {
            Text = "Постоянный пароль можно вводить сразу — отправка SMS не требуется.",
            ForeColor = Color.FromArgb(99, 115, 129),
            AutoSize = true,
            Location = new Point(0, 120)
        });

        if (!string.IsNullOrWhiteSpace(error))
        {
            ShowStatus(error, isError: true);
        }

        _phoneTextBox.Focus();
    }

    /// <summary>
    /// Skips SMS entirely: the phone is saved as pending with no expiry, which makes the next
    /// screen password-only.
    /// </summary>
    private void OpenPermanentPasswordStep()
    {
        var phone = _phoneTextBox?.Text.Trim() ?? "";
        if (phone.Length != 10 || !phone.All(char.IsDigit))
        {
            ShowStatus("Введите ровно 10 цифр номера телефона.", isError: true);
            return;
        }

        _authState.PendingPhone = phone;
        _authState.SmsExpiresAtUtc = null;
        ClientStorage.Save(_authState);
        AddDiagnostic("PASSWORD", "Выбран вход с постоянным паролем");
        ShowSmsStep(smsRequested: false);
    }

    /// <summary>
    /// Sends the SMS and records the expiry from the server's lifetime. For example, 300 seconds
    /// means now plus five minutes. Only then does it switch to the code screen.
    /// </summary>
    private async Task SendSmsAsync(Button sendButton)
    {
        var phone = _phoneTextBox?.Text.Trim() ?? "";
        if (phone.Length != 10 || !phone.All(char.IsDigit))
        {
            ShowStatus("Введите ровно 10 цифр номера телефона.", isError: true);
            return;
        }

        SetBusy(sendButton, true, "Отправляем SMS...");
        ShowStatus("Связываемся с сервером и отправляем SMS.", isError: false);
        AddDiagnostic("SMS", "Запрос отправки SMS начат");

        try
        {
            _operationCancellation = new CancellationTokenSource();
            var result = await _api.SendSmsAsync(phone, _operationCancellation.Token);
            _authState.PendingPhone = phone;
            _authState.SmsExpiresAtUtc = DateTime.UtcNow.AddSeconds(result.ExpiresInSeconds);
            ClientStorage.Save(_authState);

            AddDiagnostic("SMS", "SMS успешно отправлено");
            ShowSmsStep(smsRequested: true);
        }
        catch (ApiException ex)
        {
            AddDiagnostic(ex.Code, ex.Message);
            ShowStatus(ex.Code + ": " + ex.Message, isError: true);
        }
        finally
        {
            // The button is restored in finally. On success, ShowSmsStep has already replaced the
            // card, so the restored button is no longer on screen.
            SetBusy(sendButton, false, "Получить SMS-код");
        }
    }

    /// <summary>
    /// One screen serves both cases. When smsRequested is true, the texts mention the sent code and
    /// a countdown runs. When it is false, only the permanent password is asked for and the link
    /// offers to request an SMS.
    /// </summary>
    private void ShowSmsStep(bool smsRequested = true, string? error = null)
    {
        _smsTimer.Stop();
        SetProgress(2, 45);
        SetCard(
            "ШАГ 2 ИЗ 3",
            smsRequested ? "Введите SMS-код или постоянный пароль" : "Введите постоянный пароль",
            smsRequested
                ? "Код отправлен на номер +7" + FormatPhone(_authState.PendingPhone) + ". Вместо него можно ввести постоянный пароль от администратора."
                : "Введите постоянный пароль, выданный администратором. Если его нет, запросите SMS-код.");

        _codeTextBox = new TextBox { Location = new Point(0, 13), Width = 240, Height = 38, Font = new Font("Segoe UI Semibold", 14F), MaxLength = 16, TextAlign = HorizontalAlignment.Center, BackColor = Color.FromArgb(255, 248, 225), UseSystemPasswordChar = true };
        // Pressing Enter calls EnrollAsync without a button, so that method looks the confirm
        // button up by its text.
        _codeTextBox.KeyDown += async (_, keyArgs) =>
        {
            if (keyArgs.KeyCode == Keys.Enter)
            {
                await EnrollAsync();
            }
        };
        _contentPanel.Controls.Add(_codeTextBox);

        var showPassword = new CheckBox { Text = "Показать", AutoSize = true, ForeColor = Color.FromArgb(99, 115, 129), Location = new Point(258, 21) };
        showPassword.CheckedChanged += (_, _) => { if (_codeTextBox is not null) _codeTextBox.UseSystemPasswordChar = !showPassword.Checked; };
        _contentPanel.Controls.Add(showPassword);

        var confirmButton = CreatePrimaryButton("Подтвердить", 220);
        confirmButton.Location = new Point(0, 62);
        confirmButton.Height = 40;
        confirmButton.Click += async (_, _) => await EnrollAsync(confirmButton);
        _contentPanel.Controls.Add(confirmButton);

        _contentPanel.Controls.Add(new Label
        {
            Text = smsRequested ? "Не пришло SMS?" : "Нет постоянного пароля?",
            AutoSize = true,
            ForeColor = Color.FromArgb(99, 115, 129),
            Location = new Point(255, 73)
        });
        var resendLink = new LinkLabel
        {
            Text = smsRequested ? "Отправить повторно" : "Получить SMS-код",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 10F),
            LinkColor = Color.FromArgb(13, 110, 253),
            ActiveLinkColor = Color.FromArgb(9, 77, 178),
            Location = new Point(smsRequested ? 375 : 430, 72),
            TabStop = true
        };
        resendLink.LinkClicked += async (_, _) =>
        {
            if (smsRequested)
            {
                await ResendSmsAsync(resendLink);
            }
            else
            {
                await RequestSmsFromPasswordStepAsync(resendLink);
            }
        };
        _contentPanel.Controls.Add(resendLink);

        var changePhone = new LinkLabel
        {
            Text = "Изменить номер",
            AutoSize = true,
            LinkColor = Color.FromArgb(99, 115, 129),
            ActiveLinkColor = Color.FromArgb(69, 79, 91),
            Location = new Point(smsRequested ? 510 : 565, 72),
            TabStop = true
        };
        // Clears only the SMS expiry, not PendingPhone, so the phone box comes back prefilled.
        changePhone.LinkClicked += (_, _) =>
        {
            _smsTimer.Stop();
            _authState.SmsExpiresAtUtc = null;
            ClientStorage.Save(_authState);
            ShowPhoneStep();
        };
        _contentPanel.Controls.Add(changePhone);

        // The countdown label exists only when an SMS is active; UpdateSmsCountdown returns early
        // while it is null.
        _countdownLabel = smsRequested
            ? new Label { AutoSize = true, Font = new Font("Segoe UI Semibold", 10F), ForeColor = Color.FromArgb(13, 71, 161), Location = new Point(360, 22) }
            : null;
        if (_countdownLabel is not null)
        {
            _contentPanel.Controls.Add(_countdownLabel);
            _smsTimer.Start();
            UpdateSmsCountdown();
        }

        if (!string.IsNullOrWhiteSpace(error))
        {
            ShowStatus(error, isError: true);
        }

        _codeTextBox.Focus();
    }

    /// <summary>
    /// On success the screen is rebuilt in SMS mode, which replaces this link. On failure the link
    /// is re-enabled if it still exists.
    /// </summary>
    private async Task RequestSmsFromPasswordStepAsync(LinkLabel requestLink)
    {
        requestLink.Enabled = false;
        requestLink.Text = "Отправляем...";
        AddDiagnostic("SMS", "Запрос SMS из окна постоянного пароля");

        try
        {
            _operationCancellation = new CancellationTokenSource();
            var result = await _api.SendSmsAsync(_authState.PendingPhone, _operationCancellation.Token);
            _authState.SmsExpiresAtUtc = DateTime.UtcNow.AddSeconds(result.ExpiresInSeconds);
            ClientStorage.Save(_authState);
            AddDiagnostic("SMS", "SMS успешно отправлено");
            ShowSmsStep(smsRequested: true);
        }
        catch (ApiException ex)
        {
            AddDiagnostic(ex.Code, ex.Message);
            ShowStatus(ex.Code + ": " + ex.Message, isError: true);
            if (!requestLink.IsDisposed)
            {
                requestLink.Enabled = true;
                requestLink.Text = "Получить SMS-код";
            }
        }
    }

    /// <summary>
    /// Stays on the same screen: it refreshes the description and countdown and clears the old code
    /// so the newest one is typed.
    /// </summary>
    private async Task ResendSmsAsync(LinkLabel resendLink)
    {
        resendLink.Enabled = false;
        resendLink.Text = "Отправляем...";
        _statusLabel.Visible = false;
        if (_countdownLabel is not null)
        {
            _countdownLabel.Text = "Отправляем новое SMS...";
        }

        AddDiagnostic("SMS_RESEND", "Запрошена повторная отправка SMS");

        try
        {
            _operationCancellation = new CancellationTokenSource();
            var result = await _api.SendSmsAsync(_authState.PendingPhone, _operationCancellation.Token);
            _authState.SmsExpiresAtUtc = DateTime.UtcNow.AddSeconds(result.ExpiresInSeconds);
            ClientStorage.Save(_authState);
            AddDiagnostic("SMS_RESEND", "Новое SMS успешно отправлено");

            _descriptionLabel.Text = "Новый код отправлен на номер +7" + FormatPhone(_authState.PendingPhone) +
                ". Введите код из последнего сообщения.";
            UpdateSmsCountdown();
            _codeTextBox?.Clear();
            _codeTextBox?.Focus();
        }
        catch (ApiException ex)
        {
            AddDiagnostic(ex.Code, ex.Message);
            ShowStatus(ex.Code + ": " + ex.Message, isError: true);
        }
        finally
        {
            resendLink.Enabled = true;
            resendLink.Text = "Отправить повторно";
        }
    }

    /// <summary>
    /// Sends the phone, the typed code or password, and the device identity to get a token. On
    /// success it persists the token, clears the draft and continues into RunConnectionAsync within
    /// the same call.
    /// </summary>
    private async Task EnrollAsync(Button? confirmButton = null)
    {
        if (_enrolling)
        {
            return;
        }

        var password = _codeTextBox?.Text.Trim() ?? "";
        // After trimming, the entry must be 1 to 16 characters, which matches the text box
        // MaxLength.
        if (password.Length is < 1 or > 16)
        {
            ShowStatus("Введите SMS-код или постоянный пароль длиной до 16 символов.", isError: true);
            return;
        }

        // When called from the Enter key, the confirm button is found by its text so it can still
        // show the busy state.
        confirmButton ??= _contentPanel.Controls.OfType<Button>().FirstOrDefault(b => b.Text.Contains("Подтвердить"));
        if (confirmButton is not null)
        {
            SetBusy(confirmButton, true, "Проверяем...");
        }

        ShowStatus("Проверяем пароль и сохраняем авторизацию этого компьютера.", isError: false);
        AddDiagnostic("ENROLL", "Проверка пароля начата");

        try
        {
            _enrolling = true;
            _operationCancellation = new CancellationTokenSource();
            var result = await _api.EnrollAsync(
                _authState.PendingPhone,
                password,
                _authState.DeviceId,
                _authState.DeviceName,
                _operationCancellation.Token);

            // The timer stops before the draft is cleared, so a tick does not report an expired
            // code on the new screen.
            _smsTimer.Stop();
            _authState.Token = result.Token;
            _authState.EmployeeName = result.EmployeeName;
            _authState.PendingPhone = "";
            _authState.SmsExpiresAtUtc = null;
            ClientStorage.Save(_authState);
            UpdateIdentity();

            AddDiagnostic("ENROLL", "Компьютер успешно зарегистрирован");
            // The connection runs inside this call, so _enrolling stays set until it finishes and
            // repeated Enter presses are ignored.
            await RunConnectionAsync();
        }
        catch (ApiException ex)
        {
            AddDiagnostic(ex.Code, ex.Message);

            // These codes mean the SMS can no longer be used, so the screen switches to
            // password-only with the server's message.
            if (ex.Code is "SMS_EXPIRED" or "SMS_NOT_REQUESTED" or "SMS_ATTEMPTS_EXCEEDED")
            {
                _authState.SmsExpiresAtUtc = null;
                ClientStorage.Save(_authState);
                ShowSmsStep(smsRequested: false, error: ex.Message);
                return;
            }

            ShowStatus(ex.Code + ": " + ex.Message, isError: true);
        }
        finally
        {
            _enrolling = false;
            if (confirmButton is not null && !confirmButton.IsDisposed)
            {
                SetBusy(confirmButton, false, "Подтвердить");
            }
        }
    }

    /// <summary>
    /// The final screen for Authorize mode shows the opened channels and any warnings. Its status
    /// line reports partial access whenever warnings exist.
    /// </summary>
    private void ShowAccessGranted(ConnectResult profile)
    {
        SetProgress(3, 100);
        SetCard("ДОСТУП ОТКРЫТ", "Можно работать", "Доступ для IP " + profile.AccessIp + " открыт на " + profile.AccessHours + " ч. Запускайте 1С, браузер или другую нужную программу самостоятельно.");
        _contentPanel.Controls.Add(new Label { Dock = DockStyle.Top, Height = 95, Text = "Доступные каналы: " + string.Join(", ", profile.OpenedChannels) + (profile.Warnings.Length > 0 ? Environment.NewLine + string.Join(Environment.NewLine, profile.Warnings) : "") });
        var closeButton = CreatePrimaryButton("Закрыть", 160);
        closeButton.Location = new Point(0, 105);
        closeButton.Click += (_, _) => Close();
        _contentPanel.Controls.Add(closeButton);
        ShowStatus(profile.Warnings.Length > 0 ? "Доступ открыт частично — см. предупреждения выше." : "Доступ открыт. Запуск программ отключён.", isError: false, isSuccess: true);
        AddDiagnostic("ACCESS_ONLY_SUCCESS", "Доступ открыт без запуска программ");
    }
}
