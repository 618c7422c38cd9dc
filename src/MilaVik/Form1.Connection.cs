/*
 * Runs the connection part of the window once the computer holds a token. It asks the server to
 * open access, rejects a profile from another office, then either stops at an access-only screen
 * or, in RDP mode, fills in missing Windows credentials, probes the allowed endpoints and launches
 * the remote desktop client against the fastest one. Connecting, editing RDP credentials and
 * saving them are kept from overlapping by _connectionRunning, _editRequested, _editingCredentials
 * and _savingCredentials. An edit request cancels _operationCancellation and awaits
 * _connectionStopped before taking over. Screens are swapped through SetCard, and steps are
 * recorded through AddDiagnostic, whose queue FlushDiagnosticsAsync uploads when a token exists.
 */
using System.Diagnostics;
using System.Linq;
using Galrarel.Shared;

namespace MilaVik;

public partial class Form1
{
    /// <summary>
    /// Gets its result in up to three hops: ConnectAsync for the profile, an optional credential
    /// save followed by a second ConnectAsync, and then ContinueConnectionSafeAsync for probing and
    /// launch. Every exit passes through the finally block, which clears the running flag and
    /// releases anyone awaiting _connectionStopped.
    /// </summary>
    private async Task RunConnectionAsync()
    {
        // Without a token there is nothing to connect with, so the user is sent back to phone
        // entry instead.
        if (string.IsNullOrWhiteSpace(_authState.Token))
        {
            ShowPhoneStep();
            return;
        }
        // This is the reentrancy guard. A second click, a tray "connect" or a pending credential
        // edit makes the call a no-op rather than a parallel run.
        if (_connectionRunning || _editRequested || _editingCredentials)
        {
            return;
        }

        _connectionRunning = true;
        // RunContinuationsAsynchronously keeps BeginEditRdpAsync, which awaits this task, from
        // resuming inline inside this method's finally block when TrySetResult is called.
        _connectionStopped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _startOverButton.Enabled = false;
        SetProgress(3, 60);
        ShowWorkingStep(
            "ПОДКЛЮЧЕНИЕ · ЭТАП 1 ИЗ 3",
            "Открываем доступ",
            "Проверяем авторизацию компьютера и добавляем ваш текущий IP в MikroTik.");
        AddDiagnostic("CONNECT", "Авторизация и открытие доступа начаты");

        try
        {
            // A fresh source is made per operation so that BeginEditRdpAsync, StartOver and form
            // closing can cancel exactly the operation in flight.
            _operationCancellation = new CancellationTokenSource();
            var profile = await _api.ConnectAsync(_authState.Token, _operationCancellation.Token);
            // Catches a cancel that arrived while ConnectAsync was finishing, before any of the
            // returned profile is acted on.
            _operationCancellation.Token.ThrowIfCancellationRequested();
            if (profile.OfficeId != OfficeIdentity.Current.OfficeId)
            {
                throw new ApiException("OFFICE_MISMATCH", "Адрес принадлежит другому офису. Скачайте клиент заново.", null);
            }

            // Each server warning is logged separately, and the flow continues regardless.
            foreach (var warning in profile.Warnings)
            {
                AddDiagnostic("CHANNEL_UNAVAILABLE", warning);
            }

            _lastProfile = profile;
            UpdateRdpEditButton();
            // The employee name is persisted so the header identity survives a restart.
            _authState.EmployeeName = profile.EmployeeName;
            ClientStorage.Save(_authState);
            UpdateIdentity();

            // The server may omit the login or password. Locally remembered values from
            // RdpCredentialFlow.Resolve are tried first, and the form is shown only if something
            // is still missing.
            if (profile.ClientMode == ClientModes.Rdp && (
                string.IsNullOrWhiteSpace(profile.RdpUser) || string.IsNullOrEmpty(profile.RdpPassword)))
            {
                var credentials = RdpCredentialFlow.Resolve(profile, _authState);
                if (string.IsNullOrWhiteSpace(credentials.RdpUser) || string.IsNullOrEmpty(credentials.RdpPassword))
                {
                    ShowRdpCredentialsStep(profile, credentials);
                    // Returning here runs the finally block, which clears _connectionRunning so
                    // the form's save button is not blocked by its own guard.
                    return;
                }
                await StoreRdpCredentialsAsync(credentials);
                // Reconnects so the profile used from here on carries the credentials as the
                // server now stores them.
                profile = await _api.ConnectAsync(_authState.Token, _operationCancellation.Token);
                if (profile.OfficeId != OfficeIdentity.Current.OfficeId)
                {
                    throw new ApiException("OFFICE_MISMATCH", "Адрес принадлежит другому офису.", null);
                }
            }

            _lastProfile = profile;
            UpdateRdpEditButton();
            AddDiagnostic("ACCESS", "Доступ открыт для IP " + profile.AccessIp);

            // Authorize mode opens access only and launches nothing, so diagnostics are flushed
            // immediately and the flow ends here.
            if (profile.ClientMode == ClientModes.Authorize)
            {
                ShowAccessGranted(profile);
                await FlushDiagnosticsAsync();
                return;
            }
            if (profile.ClientMode != ClientModes.Rdp)
            {
                throw new ApiException(
                    "UNSUPPORTED_CLIENT_MODE",
                    "Режим назначен сервером, но не поддерживается этим клиентом. Обратитесь к администратору.",
                    null);
            }

            // Re-checked after the optional save: if the second ConnectAsync still lacks
            // credentials, the user is asked to start again instead of launching with blanks.
            if (string.IsNullOrWhiteSpace(profile.RdpUser) || string.IsNullOrEmpty(profile.RdpPassword))
            {
                throw new ApiException("RDP_CREDENTIALS_CHANGED", "Учётные данные изменились. Подключитесь заново.", null);
            }

            RdpCredentialFlow.Remember(_authState, new RdpCredentialsResult
            {
                EmployeeId = profile.EmployeeId,
                RdpUser = profile.RdpUser,
                RdpPassword = profile.RdpPassword
            });
            // Credentials are persisted locally before probing, so a later failure does not lose
            // them.
            ClientStorage.Save(_authState);
            await ContinueConnectionSafeAsync(profile, _operationCancellation.Token);
        }
        catch (OperationCanceledException) when (_operationCancellation?.IsCancellationRequested == true)
        {
            AddDiagnostic("CONNECT_CANCELLED", "Подключение остановлено пользователем");
        }
        catch (ApiException ex)
        {
            AddDiagnostic(ex.Code, ex.Message);
            // A revoked or missing token clears the saved authorization and restarts phone
            // confirmation. Other API errors show the retry card.
            if (ex.Code is "TOKEN_INVALID" or "TOKEN_MISSING")
            {
                _authState.Token = "";
                _authState.EmployeeName = "";
                ClientStorage.Save(_authState);
                UpdateIdentity();
                ShowPhoneStep("Авторизация этого компьютера отозвана. Подтвердите телефон заново.");
            }
            else
            {
                ShowConnectionError(ex.Code, ex.Message);
            }
            await FlushDiagnosticsAsync();
        }
        catch (Exception ex)
        {
            ClientLogger.Write("UNEXPECTED_ERROR", "Непредвиденная ошибка подключения", ex);
            AddDiagnostic("UNEXPECTED_ERROR", ex.Message);
            ShowConnectionError("UNEXPECTED_ERROR", ex.Message);
            await FlushDiagnosticsAsync();
        }
        finally
        {
            _connectionRunning = false;
            _startOverButton.Enabled = true;
            // The null-conditional covers the case where no run has ever created the completion
            // source.
            _connectionStopped?.TrySetResult(true);
        }
    }

    /// <summary>
    /// With expected null (the first-time fill), the values are remembered and saved locally before
    /// the upload, so they outlive a failed request. With expected set (an edit), local state
    /// changes only after the server answers. The reply must echo the same employee id and
    /// non-empty values, otherwise INVALID_RESPONSE is thrown.
    /// </summary>
    private async Task StoreRdpCredentialsAsync(
        RdpCredentialsResult credentials,
        ConnectResult? expected = null)
    {
        if (expected is null)
        {
            RdpCredentialFlow.Remember(_authState, credentials);
            ClientStorage.Save(_authState);
        }

        var saved = await _api.SaveRdpCredentialsAsync(
            _authState.Token,
            credentials.RdpUser,
            credentials.RdpPassword,
            _operationCancellation?.Token ?? CancellationToken.None,
            expected);
        if (saved.EmployeeId != credentials.EmployeeId ||
            string.IsNullOrWhiteSpace(saved.RdpUser) ||
            string.IsNullOrEmpty(saved.RdpPassword))
        {
            throw new ApiException("INVALID_RESPONSE", "Не удалось подтвердить сохранение RDP-данных.", null);
        }

        RdpCredentialFlow.Remember(_authState, saved);
        ClientStorage.Save(_authState);
        AddDiagnostic("RDP_CREDENTIALS_SAVED", "Учётные данные сохранены на компьютере и сервере");
    }

    /// <summary>
    /// Shows the credential form for one of two callers. When editing is false, RunConnectionAsync
    /// found values missing. When editing is true, BeginEditRdpAsync is showing the current values
    /// for change. Saving routes through StoreRdpCredentialsAsync and then reruns
    /// RunConnectionAsync.
    /// </summary>
    private void ShowRdpCredentialsStep(ConnectResult profile, RdpCredentialsResult credentials, bool editing = false)
    {
        SetProgress(3, 65);
        SetCard(
            editing ? "ДАННЫЕ RDP" : "ШАГ 3 ИЗ 3 · ДАННЫЕ RDP",
            editing ? "Изменить логин и пароль RDP" : "Вход на удалённый компьютер",
            "Данные сохраняются для ваших следующих подключений, в том числе с других компьютеров.");
        // These sizes are tighter than the defaults so the two-column form fits the card. The next
        // SetCard call restores them.
        _stepCaption.Height = 22;
        _titleLabel.Height = 36;
        _descriptionLabel.Height = 45;
        _card.Padding = new Padding(32, 16, 32, 12);
        _contentPanel.Padding = Padding.Empty;

        var form = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            RowCount = 4,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            TabIndex = 0
        };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        for (var i = 0; i < 4; i++)
        {
            form.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }
        _contentPanel.Controls.Add(form);

        // Outside edit mode, any field the server already supplied is read-only, so the user fills
        // in only what is missing.
        var loginFromServer = !editing && !string.IsNullOrWhiteSpace(profile.RdpUser);
        var passwordFromServer = !editing && !string.IsNullOrEmpty(profile.RdpPassword);

        var login = new TextBox
        {
            Dock = DockStyle.Top,
            Margin = new Padding(0, 4, 20, 8),
            TabIndex = 0,
            Text = credentials.RdpUser,
            ReadOnly = loginFromServer,
            MaxLength = 256
        };
        form.Controls.Add(new Label { Text = "Логин Windows", AutoSize = true, Margin = Padding.Empty }, 0, 0);
        form.Controls.Add(login, 0, 1);
        var password = new TextBox
        {
            Dock = DockStyle.Top,
            Margin = new Padding(0, 4, 0, 8),
            TabIndex = 1,
            Text = credentials.RdpPassword,
            UseSystemPasswordChar = true,
            ReadOnly = passwordFromServer,
            MaxLength = 1024
        };
        form.Controls.Add(new Label { Text = "Пароль Windows", AutoSize = true, Margin = Padding.Empty }, 1, 0);
        form.Controls.Add(password, 1, 1);
        var show = new CheckBox
        {
            Text = "Показать пароль",
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 12),
            TabIndex = 3
        };
        // The checkbox simply toggles masking on the same text box.
        show.CheckedChanged += (_, _) => password.UseSystemPasswordChar = !show.Checked;
        form.Controls.Add(show, 1, 2);

        var actions = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            TabIndex = 4
        };
        form.Controls.Add(actions, 0, 3);
        form.SetColumnSpan(actions, 2);
        var save = CreatePrimaryButton("Сохранить и подключиться", 280);
        save.Margin = new Padding(0, 0, 20, 0);
        // The save handler re-checks _connectionRunning because the form stays clickable while
        // other tray or button actions may be running.
        save.Click += async (_, _) =>
        {
            if (_connectionRunning)
            {
                return;
            }

            var loginText = login.Text.Trim();
            var passwordText = password.Text;
            // The login is trimmed but the password is not, since spaces can be part of a
            // password. Control characters in either field are rejected.
            if (string.IsNullOrWhiteSpace(loginText) || string.IsNullOrEmpty(passwordText) ||
                loginText.Any(char.IsControl) || passwordText.Any(char.IsControl))
            {
                ShowStatus("Введите логин и пароль Windows.", isError: true);
                return;
            }

            var saveSucceeded = false;
            // _connectionRunning and _savingCredentials block reconnects and the edit button for
            // the duration of the upload.
            _connectionRunning = true;
            _savingCredentials = true;
            UpdateRdpEditButton();
            _startOverButton.Enabled = false;
            SetBusy(save, true, "Сохраняем…");
            try
            {
                _operationCancellation = new CancellationTokenSource();
                await StoreRdpCredentialsAsync(
                    new RdpCredentialsResult
                    {
                        EmployeeId = profile.EmployeeId,
                        RdpUser = loginText,
                        RdpPassword = passwordText
                    },
                    editing ? profile : null);
                saveSucceeded = true;
            }
            catch (Exception ex)
            {
                // If the window closed during the await, no UI is touched.
                if (IsDisposed)
                {
                    return;
                }
                var saveError = ex is ApiException saveApiError
                    ? saveApiError.Message
                    : "Не удалось сохранить данные на сервере. Повторите попытку.";
                ShowStatus(saveError, isError: true);
                AddDiagnostic("RDP_CREDENTIALS_SAVE_FAILED", saveError);
            }
            finally
            {
                _connectionRunning = false;
                _savingCredentials = false;
                UpdateRdpEditButton();
                _startOverButton.Enabled = true;
                if (!save.IsDisposed)
                {
                    // The button can already be disposed if another screen replaced the card
                    // meanwhile.
                    SetBusy(save, false, "Сохранить и подключиться");
                }
            }

            if (!saveSucceeded || IsDisposed)
            {
                return;
            }

            // _editingCredentials must be cleared first, because RunConnectionAsync returns
            // immediately while it is set.
            _editingCredentials = false;
            UpdateRdpEditButton();
            await RunConnectionAsync();
        };
        actions.Controls.Add(save);
        var refreshLink = new LinkLabel
        {
            Text = "Обновить данные с сервера",
            AutoSize = true,
            Margin = new Padding(0, 0, 20, 12),
            TabIndex = 2
        };
        // In edit mode the flag is cleared so BeginEditRdpAsync's own guard lets it re-fetch the
        // profile. Otherwise the whole connection is rerun, which re-reads the server profile.
        refreshLink.LinkClicked += async (_, _) =>
        {
            if (_connectionRunning)
            {
                return;
            }

            if (editing)
            {
                _editingCredentials = false;
                await BeginEditRdpAsync();
            }
            else
            {
                await RunConnectionAsync();
            }
        };
        form.Controls.Add(refreshLink, 0, 2);
        if (editing)
        {
            var cancel = CreateSecondaryButton("Отмена", 115);
            cancel.Margin = Padding.Empty;
            // Cancel leaves stored credentials untouched and shows the ready card, which has its
            // own connect button.
            cancel.Click += (_, _) =>
            {
                if (_connectionRunning)
                {
                    return;
                }
                _editingCredentials = false;
                UpdateRdpEditButton();
                ShowRdpReady();
            };
            actions.Controls.Add(cancel);
        }
        AddDiagnostic("RDP_CREDENTIALS_REQUESTED", "Запрошены недостающие учётные данные Windows");
        // Focus goes to the first field the user actually has to type in.
        if (loginFromServer)
        {
            password.Focus();
        }
        else
        {
            login.Focus();
        }
    }

    /// <summary>
    /// Editing is allowed with a token while no edit or save is active, and when the last profile
    /// is RDP or not yet known. For example, after a CLIENT_MODE_CHANGED error sets an Authorize
    /// placeholder profile, both the button and the tray item become disabled.
    /// </summary>
    private void UpdateRdpEditButton()
    {
        var isRdpClient = _lastProfile is null || _lastProfile.ClientMode == ClientModes.Rdp;
        var canEdit = !string.IsNullOrWhiteSpace(_authState.Token) && !_editRequested && !_editingCredentials &&
            !_savingCredentials && isRdpClient;
        _editRdpButton.Enabled = canEdit;
        if (_trayEdit is not null)
        {
            _trayEdit.Enabled = canEdit;
        }
    }

    /// <summary>
    /// Stops startup work and any running connection, waits for that run's finally block through
    /// _connectionStopped, then fetches the stored profile with GetRdpProfileAsync, which launches
    /// nothing, and opens the form in edit mode.
    /// </summary>
    private async Task BeginEditRdpAsync()
    {
        if (_editRequested || _editingCredentials || _savingCredentials ||
            string.IsNullOrWhiteSpace(_authState.Token))
        {
            return;
        }

        // _editRequested is set before cancelling so FormShown and ActivateExistingInstanceAsync
        // see it and do not start a new connection.
        _editRequested = true;
        UpdateRdpEditButton();
        RestoreFromTray();
        _startupCancellation.Cancel();
        _operationCancellation?.Cancel();
        AddDiagnostic("RDP_EDIT_REQUESTED", "Пользователь остановил автоподключение для изменения данных RDP");
        try
        {
            // Waiting here prevents the cancelled run's error or finally handling from overwriting
            // the screen this method is about to show.
            if (_connectionRunning && _connectionStopped is not null)
            {
                await _connectionStopped.Task;
            }
            if (IsDisposed)
            {
                return;
            }

            _startOverButton.Enabled = false;
            ShowWorkingStep(
                "ДАННЫЕ RDP",
                "Получаем текущие данные",
                "Читаем сохранённые данные с сервера. RDP не запускается.");
            _operationCancellation = new CancellationTokenSource();
            var profile = await _api.GetRdpProfileAsync(_authState.Token, _operationCancellation.Token);
            // The profile must match this office, be in RDP mode and identify an employee, because
            // the employee id is later compared against the save reply.
            if (profile.OfficeId != OfficeIdentity.Current.OfficeId ||
                profile.ClientMode != ClientModes.Rdp || string.IsNullOrEmpty(profile.EmployeeId))
            {
                throw new ApiException("INVALID_RESPONSE", "Сервер вернул неверный профиль RDP.", null);
            }

            _lastProfile = profile;
            _editingCredentials = true;
            ShowRdpCredentialsStep(profile, RdpCredentialFlow.Resolve(profile, _authState), editing: true);
        }
        catch (Exception ex)
        {
            if (IsDisposed)
            {
                return;
            }

            if (ex is ApiException { Code: "TOKEN_INVALID" or "TOKEN_MISSING" } api)
            {
                _authState.Token = "";
                ClientStorage.Save(_authState);
                UpdateIdentity();
                ShowPhoneStep(api.Message);
            }
            else
            {
                // A placeholder Authorize profile makes UpdateRdpEditButton disable editing from
                // then on.
                if (ex is ApiException { Code: "CLIENT_MODE_CHANGED" })
                {
                    _lastProfile = new ConnectResult { ClientMode = ClientModes.Authorize };
                }
                ShowConnectionError(
                    ex is ApiException apiError ? apiError.Code : "RDP_PROFILE_FAILED",
                    ex is ApiException modeError ? modeError.Message : "Не удалось получить данные с сервера.");
            }
            AddDiagnostic("RDP_EDIT_FAILED", "Не удалось открыть изменение данных RDP");
        }
        finally
        {
            // Clearing the flag in finally lets a later edit or connect proceed whatever the
            // outcome was.
            _editRequested = false;
            if (!IsDisposed)
            {
                _startOverButton.Enabled = true;
                UpdateRdpEditButton();
            }
        }
    }

    /// <summary>
    /// Builds the tray menu: restore, connect, RDP edit, and exit. Exit sets _exitRequested so the
    /// FormClosing handler lets the window really close instead of hiding it.
    /// </summary>
    private void InitializeTray()
    {
        var menu = new ContextMenuStrip(components);
        menu.Items.Add("Открыть Galrarel", null, (_, _) => RestoreFromTray());
        menu.Items.Add("Подключиться", null, async (_, _) =>
        {
            RestoreFromTray();
            await RunConnectionAsync();
        });
        // The edit item is kept in a field so UpdateRdpEditButton can enable or disable it
        // together with the window button.
        _trayEdit = new ToolStripMenuItem("Изменить данные RDP");
        _trayEdit.Click += async (_, _) => await BeginEditRdpAsync();
        menu.Items.Add(_trayEdit);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Выход", null, (_, _) =>
        {
            _exitRequested = true;
            Close();
        });

        _trayIcon = new NotifyIcon(components)
        {
            Icon = Icon ?? SystemIcons.Application,
            Text = ("Galrarel " + GalrarelApiClient.ClientVersion + " — " + OfficeIdentity.Current.Name)[..Math.Min(63, ("Galrarel " + GalrarelApiClient.ClientVersion + " — " + OfficeIdentity.Current.Name).Length)],
            ContextMenuStrip = menu
        };
        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
    }

    /// <summary>
    /// The window is hidden only if the tray icon exists, so the window is never hidden with no way
    /// back.
    /// </summary>
    private void MinimizeToTray()
    {
        if (_trayIcon is null)
        {
            return;
        }

        _trayIcon.Visible = true;
        Hide();
    }

    private void RestoreFromTray()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Restores the window and, if startup finished and nothing else is active, reruns the update
    /// check and then connects. During the check it takes _connectionRunning and
    /// _connectionStopped, so an edit request can cancel it and wait for it the same way it does
    /// for a connection.
    /// </summary>
    public async Task ActivateExistingInstanceAsync()
    {
        RestoreFromTray();
        if (!_startupReady || _connectionRunning || _editRequested ||
            _editingCredentials || _savingCredentials)
        {
            return;
        }

        _connectionRunning = true;
        _connectionStopped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _operationCancellation = new CancellationTokenSource();
        var connect = false;
        try
        {
            var update = await ClientUpdater.CheckAndStartAsync(_operationCancellation.Token);
            _operationCancellation.Token.ThrowIfCancellationRequested();
            if (update.RestartStarted)
            {
                _exitRequested = true;
                Close();
            }
            else if (update.Required)
            {
                // _startupReady is cleared so later activations stop at the guard while the update
                // screen is shown.
                _startupReady = false;
                ShowUpdateRequired(update.Error, update.DownloadUrl);
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(update.Error))
                {
                    AddDiagnostic("UPDATE_CHECK_WARNING", update.Error);
                }
                connect = true;
            }
        }
        catch (OperationCanceledException) when (_operationCancellation.IsCancellationRequested)
        {
        }
        finally
        {
            _connectionRunning = false;
            _connectionStopped.TrySetResult(true);
        }
        // The reconnect is started after the finally block, because RunConnectionAsync would
        // refuse to run while _connectionRunning is still set.
        if (connect && !IsDisposed && !_editRequested && !_editingCredentials)
        {
            await RunConnectionAsync();
        }
    }

    /// <summary>
    /// The message says the saved data was left unchanged; the card only offers a fresh connect.
    /// </summary>
    private void ShowRdpReady()
    {
        SetCard("RDP", "Готово к подключению", "Сохранённые данные не изменены. Открытое окно RDP продолжает работать.");
        var connect = CreatePrimaryButton("Подключиться", 210);
        connect.Location = new Point(0, 25);
        connect.Click += async (_, _) => await RunConnectionAsync();
        _contentPanel.Controls.Add(connect);
    }

    /// <summary>
    /// Handles all of its own errors so that failures are reported with RDP-specific codes and
    /// never reach RunConnectionAsync's handlers. A cancel leaves the current screen as it is.
    /// </summary>
    private async Task ContinueConnectionSafeAsync(ConnectResult profile, CancellationToken cancellationToken)
    {
        try
        {
            SetProgress(3, 76);
            ShowWorkingStep(
                "ПОДКЛЮЧЕНИЕ · ЭТАП 2 ИЗ 3",
                "Выбираем лучший сервер",
                "Проверяем доступность RDP-серверов. Обычно это занимает несколько секунд.");
            AddDiagnostic(
                "RDP_PROBE_START",
                "servers=[" + string.Join(",", profile.Servers) + "]; port=" + profile.RdpPort +
                "; attemptsPerServer=" + profile.ProbeCount);
            var endpoints = profile.Endpoints;
            if (endpoints.Length == 0)
            {
                throw new ApiException("NO_ROUTES", "Нет разрешённых маршрутов этого офиса.", null);
            }
            // A port of 0 on an endpoint means "use the profile default". For example, endpoints
            // with 0 and 3390 under RdpPort 3389 become 3389 and 3390.
            foreach (var endpoint in endpoints)
            {
                if (endpoint.Port == 0)
                {
                    endpoint.Port = profile.RdpPort;
                }
            }
            // This also catches a default port that was itself 0 or out of range after
            // substitution.
            if (endpoints.Any(endpoint => endpoint.Port is < 1 or > 65535))
            {
                throw new ApiException(
                    "INVALID_PORT",
                    "Администратору нужно задать RDP-порт в настройках офиса или карточке сотрудника.",
                    null);
            }

            var probes = await RdpService.ProbeEndpointsAsync(endpoints, cancellationToken, profile.ProbeCount);
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var probe in probes)
            {
                foreach (var attempt in probe.Attempts)
                {
                    AddDiagnostic(
                        "RDP_PROBE_ATTEMPT",
                        "server=" + probe.Server + "; port=" + probe.Port +
                        "; attempt=" + attempt.Attempt +
                        "; result=" + (attempt.Success ? "success" : "failed") +
                        "; durationMs=" + Math.Round(attempt.Milliseconds) +
                        (attempt.Success ? "" : "; error=" + attempt.Error));
                }
                AddDiagnostic(
                    "RDP_PROBE_RESULT",
                    "server=" + probe.Server + "; success=" + probe.Success +
                    "; successfulAttempts=" + probe.Attempts.Count(a => a.Success) +
                    "/" + probe.Attempts.Length +
                    (probe.Success
                        ? "; averageMs=" + Math.Round(probe.AverageMilliseconds)
                        : "; lastError=" + probe.Error));
            }

            // Picks the lowest average among successful probes; OrderBy is stable, so equal
            // averages keep the server order.
            var best = probes.Where(p => p.Success).OrderBy(p => p.AverageMilliseconds).FirstOrDefault();
            if (best is null)
            {
                throw new ApiException(
                    "RDP_SERVERS_UNAVAILABLE",
                    "Ни один из настроенных RDP-маршрутов не ответил. Проверьте адреса и порты в настройках офиса/сотрудника или сообщите администратору.",
                    null);
            }
            AddDiagnostic(
                "RDP_SERVER_SELECTED",
                "server=" + best.Server + "; port=" + best.Port +
                "; averageMs=" + Math.Round(best.AverageMilliseconds));

            SetProgress(3, 90);
            ShowWorkingStep(
                "ПОДКЛЮЧЕНИЕ · ЭТАП 3 ИЗ 3",
                "Запускаем удалённый рабочий стол",
                "Сохраняем учётные данные Windows и открываем выбранный сервер " + best.Server + ".");
            AddDiagnostic("CREDENTIAL_WRITE_START", "server=" + best.Server + "; port=" + best.Port);
            cancellationToken.ThrowIfCancellationRequested();
            // The credential is saved for the chosen server and port before launch, so the remote
            // desktop client can find it when it starts.
            var credentialTargets = RdpService.SaveCredential(
                best.Server,
                best.Port,
                profile.RdpUser,
                profile.RdpPassword);
            AddDiagnostic("CREDENTIAL_WRITE_SUCCESS", "targets=" + string.Join(",", credentialTargets));
            // The using statement disposes only this process handle and does not stop the launched
            // client.
            using var rdp = RdpService.Launch(best.Server, best.Port, profile.RdpUser);
            // From here on, closing the window by the user goes to the tray instead of exiting.
            _hasRdpLaunched = true;
            AddDiagnostic("RDP_PROCESS_STARTED", "server=" + best.Server + ":" + best.Port + "; pid=" + rdp.Id);
            // A short wait gives an immediate client failure time to show up as an early exit in
            // diagnostics.
            await Task.Delay(1200, cancellationToken);
            if (rdp.HasExited)
            {
                AddDiagnostic("RDP_PROCESS_EXITED_EARLY", "mstsc завершился с кодом " + rdp.ExitCode);
            }
            await FlushDiagnosticsAsync();
            cancellationToken.ThrowIfCancellationRequested();
            ShowSuccess(best.Server, best.Port);
            MinimizeToTray();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (ApiException ex)
        {
            AddDiagnostic(ex.Code, ex.Message);
            ShowConnectionError(ex.Code, ex.Message);
            await FlushDiagnosticsAsync();
        }
        catch (Exception ex)
        {
            ClientLogger.Write("RDP_START_FAILED", "Ошибка подготовки или запуска RDP", ex);
            AddDiagnostic("RDP_START_FAILED", ex.GetType().Name + ": " + ex.Message);
            ShowConnectionError("RDP_START_FAILED", ex.Message);
            await FlushDiagnosticsAsync();
        }
    }

    /// <summary>
    /// Replaces the card content with a marquee bar. The card has no buttons, so the user can only
    /// wait or use the bottom bar.
    /// </summary>
    private void ShowWorkingStep(string caption, string title, string description)
    {
        SetCard(caption, title, description);
        var marquee = new ProgressBar
        {
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30,
            Width = 470,
            Height = 18,
            Location = new Point(0, 28)
        };
        _contentPanel.Controls.Add(marquee);
        _contentPanel.Controls.Add(new Label { Text = "Пожалуйста, не закрывайте программу...", ForeColor = Color.FromArgb(99, 115, 129), AutoSize = true, Location = new Point(0, 68) });
    }

    private void ShowSuccess(string server, int port)
    {
        SetProgress(3, 100);
        SetCard(
            "ГОТОВО",
            "Удалённый рабочий стол запущен",
            "Выбран сервер " + server + ":" + port + ". Если окно удалённого рабочего стола не появилось, нажмите кнопку ниже.");

        var retry = CreatePrimaryButton("Запустить ещё раз", 180);
        retry.Location = new Point(0, 25);
        retry.Click += async (_, _) => await RunConnectionAsync();
        _contentPanel.Controls.Add(retry);
        ShowStatus("Подключение выполнено успешно.", isError: false, isSuccess: true);
    }

    /// <summary>
    /// The code is shown separately in the status line so it can be reported, and the card offers a
    /// full retry through RunConnectionAsync.
    /// </summary>
    private void ShowConnectionError(string code, string message)
    {
        SetCard("НЕ УДАЛОСЬ ПОДКЛЮЧИТЬСЯ", "Нужна повторная попытка", message);

        var retry = CreatePrimaryButton("Повторить подключение", 210);
        retry.Location = new Point(0, 25);
        retry.Click += async (_, _) => await RunConnectionAsync();
        _contentPanel.Controls.Add(retry);

        ShowStatus("Код ошибки: " + code + ". Можно сфотографировать это окно или скопировать диагностику.", isError: true);
    }

    private void ShowUpdateRequired(string error, string downloadUrl)
    {
        SetProgress(1, 0);
        SetCard(
            "НУЖНО ОБНОВЛЕНИЕ",
            "Скачайте новый Windows-клиент",
            "Сервер больше не принимает эту версию. " + (string.IsNullOrWhiteSpace(error) ? "" : error));
        var download = CreatePrimaryButton("Скачать Windows-клиент", 245);
        download.Location = new Point(0, 25);
        // The URL is opened through the shell, which hands it to the default browser.
        download.Click += (_, _) =>
            Process.Start(new ProcessStartInfo(downloadUrl) { UseShellExecute = true });
        _contentPanel.Controls.Add(download);
        ShowStatus("Автообновление не выполнилось. Установите клиент вручную.", isError: true);
    }

    /// <summary>
    /// Resets spacing changed by the RDP form and clears the content area, disposing the old
    /// controls.
    /// </summary>
    private void SetCard(string caption, string title, string description)
    {
        _card.Padding = new Padding(32, 24, 32, 24);
        _contentPanel.Padding = new Padding(0, 12, 0, 8);
        _stepCaption.Height = 28;
        _titleLabel.Height = 48;
        _descriptionLabel.Height = 55;
        // The old controls are copied to an array before Clear empties the collection, so they can
        // still be disposed afterwards.
        var oldControls = _contentPanel.Controls.Cast<Control>().ToArray();
        _contentPanel.Controls.Clear();
        foreach (var control in oldControls)
        {
            control.Dispose();
        }
        // Hiding the status line stops a message from a previous screen from carrying over.
        _statusLabel.Visible = false;
        _stepCaption.Text = caption;
        _titleLabel.Text = title;
        _descriptionLabel.Text = description;
    }

    /// <summary>
    /// Steps 1 and 2 have their own labels, and any other value shows step 3. The percent is
    /// clamped, so 120 becomes 100.
    /// </summary>
    private void SetProgress(int step, int percent)
    {
        _progressBar.Value = Math.Clamp(percent, 0, 100);
        _progressLabel.Text = step switch
        {
            1 => "1  НОМЕР ТЕЛЕФОНА    →    2  SMS-КОД    →    3  ПОДКЛЮЧЕНИЕ",
            2 => "✓  НОМЕР ТЕЛЕФОНА    →    2  SMS-КОД    →    3  ПОДКЛЮЧЕНИЕ",
            _ => "✓  НОМЕР ТЕЛЕФОНА    →    ✓  SMS-КОД    →    3  ПОДКЛЮЧЕНИЕ"
        };
        _progressLabel.ForeColor = Color.FromArgb(13, 110, 253);
    }

    private void ShowStatus(string text, bool isError, bool isSuccess = false)
    {
        _statusLabel.Visible = true;
        _statusLabel.Text = text;
        // An error colour takes precedence over success, and the neutral blue is used when neither
        // flag is set.
        _statusLabel.BackColor = isError ? Color.FromArgb(248, 215, 218) : isSuccess ? Color.FromArgb(209, 231, 221) : Color.FromArgb(227, 242, 253);
        _statusLabel.ForeColor = isError ? Color.FromArgb(132, 32, 41) : isSuccess ? Color.FromArgb(15, 81, 50) : Color.FromArgb(13, 71, 161);
    }

    /// <summary>
    /// Runs every second from _smsTimer and on demand. It does nothing without a stored expiry or a
    /// live countdown label.
    /// </summary>
    private void UpdateSmsCountdown()
    {
        if (_authState.SmsExpiresAtUtc is not { } expiresAt || _countdownLabel is null || _countdownLabel.IsDisposed)
        {
            return;
        }

        var remaining = expiresAt - DateTime.UtcNow;
        // On expiry, the timer stops and the cleared expiry is persisted so a restart treats the
        // code as gone. The permanent password remains usable on the same screen.
        if (remaining <= TimeSpan.Zero)
        {
            _smsTimer.Stop();
            _authState.SmsExpiresAtUtc = null;
            ClientStorage.Save(_authState);
            _countdownLabel.Text = "SMS-код истёк";
            _descriptionLabel.Text = "SMS-код истёк. Введите постоянный пароль или отправьте SMS повторно.";
            ShowStatus("Время действия SMS-кода истекло. Постоянный пароль продолжает работать.", isError: true);
            return;
        }

        // Whole minutes are truncated and seconds padded. For example, 125 seconds remaining shows
        // 02:05.
        _countdownLabel.Text = "Код действует ещё " + ((int)remaining.TotalMinutes).ToString("00") + ":" + remaining.Seconds.ToString("00");
    }

    private void StartOver()
    {
        var message = string.IsNullOrWhiteSpace(_authState.Token)
            ? "Отменить текущий шаг и начать с ввода телефона?"
            : "Удалить сохранённую авторизацию и начать заново?";
        if (MessageBox.Show(message, "Galrarel", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        // The running operation is cancelled before the state is replaced, so its completion does
        // not act on the new state.
        _operationCancellation?.Cancel();
        _smsTimer.Stop();
        _lastProfile = null;
        _editingCredentials = false;
        _editRequested = false;
        var hadToken = !string.IsNullOrWhiteSpace(_authState.Token);
        _authState = new AuthState
        {
            DeviceId = hadToken ? Guid.NewGuid().ToString("N") : _authState.DeviceId,
            DeviceName = Environment.MachineName,
            LocalRdpUser = _authState.LocalRdpUser,
            LocalRdpPassword = _authState.LocalRdpPassword,
            LocalRdpEmployeeId = _authState.LocalRdpEmployeeId,
            LocalRdpPort = _authState.LocalRdpPort
        };
        ClientStorage.Save(_authState);
        // Only the in-memory copy is cleared; entries already in the upload queue are kept.
        _diagnostics.Clear();
        UpdateIdentity();
        ShowPhoneStep();
        AddDiagnostic("START_OVER", "Пользователь начал авторизацию заново");
    }

    /// <summary>
    /// Forgets the pending phone and SMS expiry so startup does not resume a stale code step.
    /// </summary>
    private void ClearExpiredDraft()
    {
        _authState.PendingPhone = "";
        _authState.SmsExpiresAtUtc = null;
        ClientStorage.Save(_authState);
    }

    private void UpdateIdentity()
    {
        _identityLabel.Text = OfficeIdentity.Current.Name + " · " +
            (string.IsNullOrWhiteSpace(_authState.Token)
                ? Environment.MachineName + " · требуется подтверждение"
                : _authState.EmployeeName + " · " + Environment.MachineName + " · компьютер авторизован");
        // Identity changes with the token, so the edit button state is refreshed at the same time.
        UpdateRdpEditButton();
    }

    /// <summary>
    /// Writes each entry to three places: the in-memory list used by CopyDiagnostics, the
    /// persistent upload queue with the message cut to 2000 characters, and the local log.
    /// </summary>
    private void AddDiagnostic(string code, string message)
    {
        var value = DateTime.Now.ToString("HH:mm:ss") + " | " + code + " | " + message;
        _diagnostics.Add(value);
        ClientDiagnosticQueue.Append(new ClientDiagnosticEvent
        {
            CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
            SessionId = _diagnosticSession,
            Code = code,
            Message = message.Length > 2000 ? message[..2000] : message
        });
        ClientLogger.Write(code, message);
    }

    private async Task FlushDiagnosticsAsync()
    {
        // Uploading needs a token, so without one the entries stay queued for later.
        if (string.IsNullOrWhiteSpace(_authState.Token))
        {
            return;
        }

        // At most 100 entries go per call. Acknowledge removes them only after a successful
        // upload, so a failure leaves them for the next flush.
        var batch = ClientDiagnosticQueue.Read(100);
        if (batch.Length == 0)
        {
            return;
        }

        try
        {
            // A separate 5-second limit keeps a slow upload from holding up the screen that was
            // just shown, and it is independent of the operation's cancellation.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await _api.UploadDiagnosticsAsync(_authState.Token, batch, timeout.Token);
            ClientDiagnosticQueue.Acknowledge(batch.Length);
        }
        catch (Exception ex)
        {
            ClientLogger.Write("DIAGNOSTICS_UPLOAD_FAILED", "Диагностика осталась только в локальном логе", ex);
        }
    }

    private void CopyDiagnostics()
    {
        // A header identifies version, time, machine, employee and current screen ahead of the
        // session's diagnostic lines.
        var lines = new List<string>
        {
            "MilaVik " + GalrarelApiClient.ClientVersion,
            "Время: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            "Компьютер: " + Environment.MachineName,
            "Сотрудник: " + (string.IsNullOrWhiteSpace(_authState.EmployeeName) ? "не определён" : _authState.EmployeeName),
            "Экран: " + _stepCaption.Text + " — " + _titleLabel.Text
        };
        lines.AddRange(_diagnostics);
        Clipboard.SetText(string.Join(Environment.NewLine, lines));
        ShowStatus("Диагностика скопирована в буфер обмена.", isError: false, isSuccess: true);
    }

    private static void OpenLogs()
    {
        // The directory is created first so that explorer opens a folder that exists.
        Directory.CreateDirectory(ClientLogger.LogDirectory);
        Process.Start(new ProcessStartInfo("explorer.exe", ClientLogger.LogDirectory) { UseShellExecute = true });
    }

    private static Button CreatePrimaryButton(string text, int width)
    {
        return new Button { Text = text, Size = new Size(width, 38), BackColor = Color.FromArgb(13, 110, 253), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 10F) };
    }

    private static Button CreateSecondaryButton(string text, int width)
    {
        var button = new Button { Text = text, Size = new Size(width, 36), BackColor = Color.White, ForeColor = Color.FromArgb(69, 79, 91), FlatStyle = FlatStyle.Flat };
        button.FlatAppearance.BorderColor = Color.FromArgb(180, 188, 197);
        return button;
    }

    private static void SetBusy(Button button, bool busy, string text)
    {
        button.Enabled = !busy;
        button.Text = text;
        // Cursor.Current changes the cursor only for the current flow and does not change the
        // button's own cursor.
        Cursor.Current = busy ? Cursors.WaitCursor : Cursors.Default;
    }

    private static void DigitsOnly(object? sender, KeyPressEventArgs e)
    {
        // Control characters pass so that Backspace and clipboard shortcuts still work; any other
        // non-digit key is swallowed.
        if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
        {
            e.Handled = true;
        }
    }

    private static string FormatPhone(string phone)
    {
        // Only a 10-digit string is formatted. For example, 9123456789 becomes " (912) 345-67-89"
        // after the +7 prefix; other lengths come back unchanged.
        return phone.Length == 10 ? " (" + phone[..3] + ") " + phone.Substring(3, 3) + "-" + phone.Substring(6, 2) + "-" + phone.Substring(8, 2) : phone;
    }
}
