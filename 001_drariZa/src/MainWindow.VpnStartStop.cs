/*
 * Drives the main window's VPN lifecycle and device-access import. Starting a VPN resolves the
 * route address and builds the Xray config on a worker thread, then hands both to the background
 * service, or to the local tunnel manager when the service is not ready; any failure tears both
 * down and shows a message picked by BuildFriendlyConnectError. Stopping tries the service first
 * and falls back to the local manager, and it clears saved active-config state only when the stop
 * is confirmed. Device import signs in when needed, fetches a device's VLESS link, parses it and
 * stores the profile in _profiles and the settings. The last two methods choose the home-screen
 * texts from login, VPN and balance state.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace drariZa;

public partial class MainWindow : Window
{
    /// <summary>
    /// The connect and edit buttons are disabled on entry, but the finally block directly
    /// re-enables only the two add buttons before calling UpdateUi. The running check happens after
    /// the worker completes. If the worker finishes without throwing but IsVpnRunningNow is false,
    /// this method only shows a warning and runs none of the catch-block teardown.
    /// </summary>
    private async Task StartVpnWithProfileAsync(VlessProfile profile)
    {
        if (BlockVpnActionInSafeMode("start-vpn")) return;
        // Every later write, including the RouteAddress assignment inside the worker, goes to the
        // object returned by Clone and not to the reference the caller passed in.
        profile = profile.Clone();

        ConnectButton.IsEnabled = false;
        AddLinkButton.IsEnabled = false;
        AddManualButton.IsEnabled = false;
        EditButton.IsEnabled = false;
        DeleteButton.IsEnabled = false;

        SetMainBusy(true, "Запускаю VPN...");

        try
        {
            string xrayJson = "";

            // The blocking service calls use GetAwaiter().GetResult() inside Task.Run, so they
            // wait on a pool thread rather than the UI thread. Any exception thrown inside
            // resurfaces at this await and reaches the catch below.
            await Task.Run(() =>
            {
                // A non-blank RouteAddress takes precedence over Address. The resolved value is
                // written back before XrayConfigFactory.Build so the generated config and the
                // serverIp argument match.
                var serverIp = ResolveAddressForRoute(string.IsNullOrWhiteSpace(profile.RouteAddress) ? profile.Address : profile.RouteAddress);
                profile.RouteAddress = serverIp;
                xrayJson = XrayConfigFactory.Build(profile);
                // If the service is not ready within 8000 ms, the local manager starts the tunnel
                // instead. A TunnelStartupException is rewrapped with "error_code=<code>" in its
                // message so BuildFriendlyConnectError can match the code. The return leaves only
                // the lambda.
                if (!_serviceClient.EnsureServiceReadyAsync(8000).GetAwaiter().GetResult())
                {
                    _serviceModeAvailable = false;
                    try { _manager.Start(xrayJson, serverIp); }
                    catch (TunnelStartupException startupEx) { throw new Exception($"error_code={startupEx.Code}\n{startupEx.Message}", startupEx); }
                    return;
                }

                // The connect call has a 60000 ms timeout. A null reply becomes an exception whose
                // text contains "Служба drariZa", which BuildFriendlyConnectError maps to its
                // service-failure message.
                var response = _serviceClient.ConnectAsync(xrayJson, serverIp, profile.ClientDeviceId, WindowsVpnLaunchPolicy.LegacyRouteMode, IsWindowsLegacyFallbackAllowed(), 60000).GetAwaiter().GetResult()
                    ?? throw new Exception("Служба drariZa не ответила на запуск VPN.");
                // The service state fields are updated before the Ok check, so they reflect the
                // service's reply even when the reply reports a failure.
                _serviceModeAvailable = true;
                _serviceIsRunning = response.IsRunning;
                _serviceActiveConfigDeviceId = response.ActiveConfigDeviceId;
                // This message contains both "Service" and "error_code=". The "error_code=" part
                // stops the generic service branch in BuildFriendlyConnectError from matching, so
                // the error_code value can hit one of the earlier, more specific checks.
                if (!response.Ok)
                    throw new Exception($"drariZa Service вернул ошибку:\nerror_code={response.ErrorCode}\n{response.LastError}");
            });

            await Task.Delay(50);

            if (IsVpnRunningNow())
            {
                SetMainStatus(_vpnRouteConflict ? "Подключено с конфликтом" : "VPN подключён");
                if (_trayIcon is not null)
                    _trayIcon.Text = "drariZa: подключено";
                // The active config is remembered and settings are saved only on this
                // confirmed-running path. The failure paths call ClearActiveConfig instead.
                RememberActiveConfig(profile);
                OnLog("[state] VpnStarted active_config_device_id=" + profile.ClientDeviceId.ToString());
                SaveSettings();
                // The detailed-status refresh is called without await, so the start method
                // finishes without waiting for it.
                if (_serviceModeAvailable)
                    RefreshServiceDetailedStatusInBackgroundAsync();
            }
            else
            {
                SetMainStatus("Ошибка подключения");
                AppDialog.Warning(this, "Ошибка подключения", "Xray или tun2proxy завершился. Открой лог и xray.json для проверки.");
            }
        }
        catch (Exception ex)
        {
            // When the failure is recognised as an expired session, that handler takes over, and
            // no teardown, state reset or error dialog happens here.
            if (await HandleSessionExpiredAsync(ex))
                return;
            // Both stop routes are attempted whichever route started the tunnel. Exceptions from
            // the service stop (2500 ms) are swallowed so the local manager stop still runs.
            if (!SafeRunMode.NoVpnActions)
            {
                try
                {
                    await _serviceClient.StopAsync(2500);
                }
                catch
                {
                }

                await Task.Run(() => _manager.Stop());
            }
            // These resets run even in safe mode, where no stop calls are made, so the saved state
            // always shows no active connection after a failed start.
            _serviceIsRunning = false;
            _vpnRouteConflict = false;
            ClearActiveConfig();
            SaveSettings();
            // The full exception, including its stack, goes to the log. The user sees only the
            // mapped friendly text.
            OnLog($"[connect error] {ex}");
            AppDialog.Warning(this, "Ошибка подключения", BuildFriendlyConnectError(ex));
            SetMainStatus("Ошибка подключения");
        }
        finally
        {
            AddLinkButton.IsEnabled = true;
            AddManualButton.IsEnabled = true;

            SetMainBusy(false);
            UpdateUi();
        }
    }

    /// <summary>
    /// Declared async void, so callers cannot await it. The desired state is flipped to off and
    /// saved before the stop begins, so it is stored even if the stop itself fails.
    /// </summary>
    private async void StopVpn()
    {
        if (BlockVpnActionInSafeMode("stop-vpn")) return;
        // The generation counter is bumped on every explicit on or off request, here and in
        // RequestVpnOnAsync.
        _desiredVpnGeneration++;
        _appSettings.DesiredVpnOn = false;
        SaveSettings();
        await StopVpnAsync();
    }

    /// <summary>
    /// Mirrors StopVpn: it bumps the generation, saves DesiredVpnOn = true, and then runs the
    /// normal connect path for the selected profile.
    /// </summary>
    private async Task RequestVpnOnAsync()
    {
        if (BlockVpnActionInSafeMode("request-vpn-on")) return;
        _desiredVpnGeneration++;
        _appSettings.DesiredVpnOn = true;
        SaveSettings();
        await ConnectSelectedAsync();
    }

    /// <summary>
    /// Returns true only when a stop is confirmed. An Ok service reply with IsRunning false gives
    /// true. A non-Ok reply gives false and leaves the running state untouched. A null reply is
    /// treated as "no service" and falls back to the local manager, whose IsRunning decides the
    /// result.
    /// </summary>
    private async Task<bool> StopVpnAsync(string statusText = "Отключаю VPN...")
    {
        if (BlockVpnActionInSafeMode("stop-vpn-async")) return false;
        // The CONNECT-IP release is marked pending before the stop is attempted. The actual
        // release happens further down, only when the stop succeeds.
        if (HasWindowsConnectIpV2Session())
            MarkWindowsConnectIpV2ReleasePending();
        SetMainBusy(true, statusText);
        bool stopped = false;

        try
        {
            var response = await _serviceClient.StopAsync(3500);
            if (response is not null && response.Ok)
            {
                _serviceModeAvailable = true;
                _serviceIsRunning = response.IsRunning;
                // The active device id is zeroed on any Ok reply, even one that still reports
                // IsRunning true.
                _serviceActiveConfigDeviceId = 0;
                stopped = !response.IsRunning;
            }
            else if (response is not null)
            {
                _serviceModeAvailable = true;
            }
            else
            {
                await Task.Run(() => _manager.Stop());
                _serviceModeAvailable = false;
                _serviceIsRunning = _manager.IsRunning;
                stopped = !_manager.IsRunning;
            }
        }
        catch (Exception ex)
        {
            // On an exception, a local manager stop is attempted anyway. The result then comes
            // from whichever mode was last known to be available: a service status query with a
            // 1200 ms timeout, or the manager's IsRunning. A failed status query counts as not
            // stopped.
            OnLog($"[stop vpn] {ex.Message}");
            try
            {
                await Task.Run(() => _manager.Stop());
            }
            catch
            {
            }

            if (_serviceModeAvailable)
            {
                try
                {
                    var status = await _serviceClient.StatusAsync(1200);
                    _serviceIsRunning = status?.IsRunning ?? false;
                    stopped = !_serviceIsRunning;
                }
                catch
                {
                    stopped = false;
                }
            }
            else
            {
                stopped = !_manager.IsRunning;
            }
        }

        // Route-conflict state, the CONNECT-IP session and the active config are cleared only
        // after a confirmed stop. On failure they are kept, so the UI still reflects a possibly
        // running tunnel.
        if (stopped)
        {
            _vpnRouteConflict = false;
            await ReleaseWindowsConnectIpActiveSessionAsync("stop_vpn");
            ClearActiveConfig();
            SaveSettings();
        }

        SetMainStatus(stopped ? "VPN отключён" : "Не удалось отключить VPN");

        // On failure the tray text signals that a disconnect is still needed rather than claiming
        // the VPN is connected.
        if (_trayIcon is not null)
            _trayIcon.Text = stopped ? "drariZa: отключено" : "drariZa: требуется отключение";

        UpdateUi();
        SetMainBusy(false);

        return stopped;
    }

    /// <summary>
    /// Returns an existing token at once. Otherwise it asks the user to choose: Secondary runs
    /// registration and still returns "", Primary runs login and re-reads the token, which may
    /// still be blank, and any other choice returns "". Callers such as ImportDeviceFromApiAsync
    /// treat a blank result as "stop here".
    /// </summary>
    private async Task<string> EnsureClientTokenAsync()
    {
        var token = CurrentClientToken();
        if (!string.IsNullOrWhiteSpace(token)) return token;

        var login = AppDialog.Choice(
            this,
            "Войти и загрузить доступ",
            "Войдите в личный кабинет drariZa, чтобы загрузить активное устройство.\n\nНет аккаунта? Нажмите “Регистрация”.",
            "Войти",
            "Регистрация",
            "Отмена");
        if (login == AppDialogChoice.Secondary)
        {
            await RegisterClientAccountAsync();
            return "";
        }
        if (login != AppDialogChoice.Primary) return "";

        await LoginClientAccountAsync();
        return CurrentClientToken();
    }

    /// <summary>
    /// Maps an exception message to user-facing text by case-insensitive substring checks, where
    /// the first match wins. Specific error codes are tested before generic words. For example,
    /// "error_code=tun2proxy_exited" matches its own check before the later generic "tun" check,
    /// and "dns_failed" is caught before the broad "DNS" test. Only the outer exception's Message
    /// is examined.
    /// </summary>
    private static string BuildFriendlyConnectError(Exception ex)
    {
        string text = ex.Message ?? "";

        if (text.Contains("connect_ip_runner_missing", StringComparison.OrdinalIgnoreCase))
            return "Windows CONNECT-IP маршрут получен, но в установке не найден CONNECT-IP/Wintun runner. Переустановите свежую сборку клиента.";

        if (text.Contains("connect_ip_assigned_client_ipv4_missing", StringComparison.OrdinalIgnoreCase))
            return "Сервер выдал Windows CONNECT-IP маршрут без назначенного внутреннего IPv4. Для live-проверки нужен durable assigned_client_ipv4 allocator.";

        if (text.Contains("connect_ip_admission_missing", StringComparison.OrdinalIgnoreCase))
            return "Сервер выдал Windows CONNECT-IP маршрут без admission допуска. Обновите маршрутный контракт на сервере перед live-проверкой.";

        if (text.Contains("connect_ip_runner_start_timeout", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("connect_ip_runner_exited", StringComparison.OrdinalIgnoreCase))
            return "CONNECT-IP/Wintun runner не успел запуститься. VPN не включён; можно отправить диагностику в поддержку.";

        if (text.Contains("tun_interface_not_found", StringComparison.OrdinalIgnoreCase))
            return "Windows не создал виртуальный адаптер drariZa-TUN. Нажмите “Восстановить VPN”, затем попробуйте включить VPN снова. Если ошибка повторится, отправьте диагностику в поддержку.";

        if (text.Contains("tun_create_failed_already_exists", StringComparison.OrdinalIgnoreCase))
            return "Windows сообщает, что виртуальный адаптер drariZa уже существует, но использовать его не удалось. Нажмите “Восстановить VPN”, затем попробуйте снова.";

        if (text.Contains("tun_create_failed_file_not_found", StringComparison.OrdinalIgnoreCase))
            return "Windows потерял состояние виртуального адаптера. Нажмите “Восстановить VPN”, затем попробуйте включить VPN снова.";

        if (text.Contains("tun2proxy_exited", StringComparison.OrdinalIgnoreCase))
            return "Сетевой модуль VPN завершился при запуске. Нажмите “Восстановить VPN”, затем попробуйте ещё раз.";

        if (text.Contains("socks_not_open", StringComparison.OrdinalIgnoreCase))
            return "Локальный прокси VPN не успел запуститься. Подождите несколько секунд и нажмите “Повторить”.";

        if (text.Contains("route_failed", StringComparison.OrdinalIgnoreCase))
            return "Не удалось применить маршруты VPN. Нажмите “Восстановить VPN”, затем попробуйте ещё раз.";

        if (text.Contains("foreign_vpn_detected", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("foreign_vpn_route_override", StringComparison.OrdinalIgnoreCase))
            return "На компьютере уже работает другой VPN-клиент. drariZa может конфликтовать с ним: другой VPN перезаписывает маршруты. Отключите другой VPN или нажмите “Восстановить VPN” и попробуйте снова.";

        if (text.Contains("defender_may_have_blocked_file", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("missing_resource_file", StringComparison.OrdinalIgnoreCase))
            return "Windows Defender мог заблокировать один из файлов drariZa. Откройте Безопасность Windows → Защита от вирусов и угроз → Журнал защиты, разрешите drariZa/xray/tun2proxy, затем нажмите “Восстановить VPN”.";

        if (text.Contains("repair_required", StringComparison.OrdinalIgnoreCase))
            return "Windows требует восстановления сетевого модуля drariZa. Нажмите “Восстановить VPN”, затем попробуйте включить VPN снова.";

        if (text.Contains("dns_failed", StringComparison.OrdinalIgnoreCase))
            return "Не удалось применить DNS VPN. Нажмите “Восстановить VPN”, затем попробуйте ещё раз.";

        // The generic service branch matches "service" only when no "error_code=" is present. For
        // example, "drariZa Service вернул ошибку:\nerror_code=x" skips this branch and can fall
        // through to the generic default.
        if (text.Contains("Служба drariZa", StringComparison.OrdinalIgnoreCase) ||
            (text.Contains("service", StringComparison.OrdinalIgnoreCase) && !text.Contains("error_code=", StringComparison.OrdinalIgnoreCase)))
            return "Не удалось запустить системную службу drariZa. Переустановите клиент или запустите приложение от имени администратора.";

        // These words are matched anywhere in the text, ignoring case, so any leftover message
        // mentioning DNS or IPv4 is reported as a server-address lookup failure.
        if (text.Contains("IPv4", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("DNS", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("домена", StringComparison.OrdinalIgnoreCase))
            return "Не удалось найти адрес VPN-сервера. Проверьте интернет и попробуйте ещё раз.";

        if (text.Contains("VLESS", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("конфигура", StringComparison.OrdinalIgnoreCase))
            return "Не удалось загрузить настройки выбранного устройства. Выберите устройство ещё раз или продлите доступ.";

        if (text.Contains("tun", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("xray", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("route", StringComparison.OrdinalIgnoreCase))
            return "VPN не запустился. Попробуйте выключить и включить ещё раз. Если ошибка повторится, откройте устройства и настройки.";

        // Fallback for messages that match none of the checks above, including an empty message.
        return "Не удалось включить VPN. Проверьте интернет, баланс и срок доступа, затем попробуйте ещё раз.";
    }

    /// <summary>
    /// Creates a device named by the generator and rejects a reply without a positive id. It then
    /// activates the device by referral if a code is stored, and otherwise by trial. If both fail,
    /// it shows the last error, refreshes the device list and returns null. On success it imports
    /// the config without ImportDeviceConfigAsync's own success dialog and shows a creation dialog
    /// instead.
    /// </summary>
    private async Task<VlessProfile?> CreateActivateAndImportDeviceAsync(string token, ClientUser? user)
    {
        var name = DeviceDisplayNameGenerator.Generate();
        var created = await _clientApi.CreateDeviceAsync(token, name, false);
        var device = created.Device;
        if (device is null || device.Id <= 0) throw new Exception("Сервер не создал новое устройство.");
        if (user is not null) SaveClientAccount(token, user);

        ClientActivateDeviceResponse? activated = null;
        Exception? lastError = null;

        if (!string.IsNullOrWhiteSpace(_appSettings.ClientApiReferralCode))
        {
            try
            {
                activated = await _clientApi.ActivateDeviceReferralAsync(token, device.Id, _appSettings.ClientApiReferralCode);
                // The stored referral code is cleared only after a successful referral activation,
                // so a failed attempt keeps the code for a later try.
                _appSettings.ClientApiReferralCode = "";
                SaveSettings();
            }
            catch (Exception ex)
            {
                lastError = ex;
            }
        }

        if (activated is null)
        {
            try
            {
                activated = await _clientApi.ActivateDeviceTrialAsync(token, device.Id);
            }
            catch (Exception ex)
            {
                // When both attempts fail, the trial error overwrites the referral error, so the
                // warning shows the trial failure.
                lastError = ex;
            }
        }

        if (activated is null)
        {
            AppDialog.Warning(this, "Доступ не включён", lastError?.Message ?? "Сервер не смог включить доступ. Проверьте баланс и попробуйте продлить устройство в личном кабинете.");
            await RefreshHomeDevicesFromApiAsync(false);
            return null;
        }

        // The device object from the activation reply is preferred, with the freshly created
        // device as the fallback.
        var profile = await ImportDeviceConfigAsync(token, activated.Device ?? device, false);
        if (profile is not null)
        {
            AppDialog.Info(this, "Устройство создано", "Устройство подготовлено и выбрано.");
        }
        return profile;
    }

    private async Task<VlessProfile?> ImportDeviceConfigAsync(
        string token,
        ClientDevice selected,
        bool showSuccess)
    {
        if (!selected.ConfigAvailable)
        {
            AppDialog.Info(this, "Устройство", "У выбранного устройства пока нет активного доступа. Нажмите “Продлить”.");
            return null;
        }

        StatusBlock.Text = "Загружаю доступ устройства...";
        OnLog("[state] DeviceConfigDownloadStarted device_id=" + selected.Id.ToString());

        var config = await _clientApi.DeviceConfigAsync(token, selected.Id);
        var profileInfo = config.Profile;
        var link = profileInfo?.VlessUri;
        if (string.IsNullOrWhiteSpace(link)) link = profileInfo?.QrPayload;
        if (string.IsNullOrWhiteSpace(link) || !link.StartsWith("vless://", StringComparison.OrdinalIgnoreCase))
            throw new Exception("Сервер не вернул VLESS-ссылку для выбранного устройства.");

        var parser = new VlessLinkParser();
        var profile = parser.Parse(link);
        if (profile is null) throw new Exception("Не удалось разобрать VLESS-ссылку устройства.");
        if (!string.IsNullOrWhiteSpace(profileInfo?.Name))
            profile.Name = profileInfo.Name;

        // The fingerprint is computed from the exact link that was parsed. The device returned
        // with the config is preferred over the one the user picked.
        ApplyImportedDeviceProfile(config.Device ?? selected, profile, profileInfo, SafeFingerprint(link));
        await RefreshHomeDevicesFromApiAsync(false);
        if (showSuccess)
        {
            // The success text is built from the selected argument, not from the device returned
            // alongside the config.
            AppDialog.Info(
                this,
                "Доступ загружен",
                "Устройство выбрано.\n\n" +
                BuildHomeDeviceTitle(selected) + "\n" +
                HomeDeviceStatusLine(selected));
        }

        StatusBlock.Text = "Устройство выбрано";
        return profile;
    }

    /// <summary>
    /// Keeps at most one list entry per ClientDeviceId when the list starts that way. A newly
    /// imported profile replaces the first existing entry for the same device and inherits its
    /// LocalId, otherwise it is appended. The selection, remembered device, prepared config and
    /// settings are then updated in that order, and the list is refreshed.
    /// </summary>
    private void ApplyImportedDeviceProfile(ClientDevice selected, VlessProfile profile, ClientProfile? apiProfile, string? fingerprint = null)
    {
        profile.ClientDeviceId = selected.Id;
        // The "O" round-trip format stores a sortable ISO 8601 UTC timestamp, for example
        // 2000-01-01T00:00:00.0000000Z.
        profile.ConfigSavedAtUtc = DateTime.UtcNow.ToString("O");
        profile.ConfigFingerprint = fingerprint;

        var existing = _profiles.FirstOrDefault(p => p.ClientDeviceId == selected.Id);
        if (existing is not null)
        {
            profile.LocalId = existing.LocalId;
            var index = _profiles.IndexOf(existing);
            _profiles[index] = profile;
        }
        else
        {
            _profiles.Add(profile);
        }

        ProfilesList.SelectedItem = profile;
        QuickProfilesList.SelectedItem = profile;
        RememberSelectedDevice(selected, apiProfile);
        RememberPreparedConfig(profile);
        UpdateSelectedDeviceCacheState();
        SaveSettings();
        RefreshProfileList();
        OnLog("[state] DeviceConfigSaved device_id=" + selected.Id.ToString());
    }

    /// <summary>
    /// The remaining days and seconds take the larger of the device value and the API profile
    /// value, with 0 used when the profile is null. For example, a device with 3 days and a profile
    /// with 5 stores 5, and a negative device value with no profile stores 0. This method does not
    /// save settings itself.
    /// </summary>
    private void RememberSelectedDevice(ClientDevice selected, ClientProfile? apiProfile = null)
    {
        _appSettings.ClientApiSelectedDeviceId = selected.Id;
        _appSettings.ClientApiSelectedDeviceName = BuildHomeDeviceTitle(selected);
        _appSettings.ClientApiSelectedDeviceStatus = DeviceStatusForSettings(selected);
        _appSettings.ClientApiSelectedDeviceRemainingDays = Math.Max(selected.RemainingDays, apiProfile?.RemainingDays ?? 0);
        _appSettings.ClientApiSelectedDeviceRemainingSeconds = Math.Max(selected.RemainingSeconds, apiProfile?.RemainingSeconds ?? 0);
        _appSettings.ClientApiLastDeviceTitle = _appSettings.ClientApiSelectedDeviceName;
        _appSettings.ClientApiLastAccessIsActive = !IsDeviceAccessUnavailable(selected);
        _appSettings.ClientApiLastAccessRemainingDays = _appSettings.ClientApiSelectedDeviceRemainingDays;
        UpdateSelectedDeviceCacheState();
    }

    /// <summary>
    /// Used for a profile restored from cache: it marks the device as selected with status "cached"
    /// and active access without contacting the server. Profiles whose device id is 0 or less are
    /// ignored. Remaining-time fields are left as they were, and nothing is saved here.
    /// </summary>
    private void RememberSelectedCachedProfile(VlessProfile profile)
    {
        if (profile.ClientDeviceId <= 0) return;

        _appSettings.ClientApiSelectedDeviceId = profile.ClientDeviceId;
        _appSettings.ClientApiSelectedDeviceName = CustomerProfileTitle(profile);
        _appSettings.ClientApiSelectedDeviceStatus = "cached";
        _appSettings.ClientApiSelectedDeviceConfigCached = true;
        _appSettings.ClientApiSelectedDeviceConfigDeviceId = profile.ClientDeviceId;
        _appSettings.ClientApiLastDeviceTitle = _appSettings.ClientApiSelectedDeviceName;
        _appSettings.ClientApiLastAccessIsActive = true;
    }

    /// <summary>
    /// Flow: get a token (or stop), fetch devices, save the account and access summary, offer only
    /// devices with an available config in a picker, then either create a new device or import the
    /// chosen one. All failures end in one warning unless the session-expired handler takes over.
    /// </summary>
    private async Task ImportDeviceFromApiAsync()
    {
        try
        {
            var token = await EnsureClientTokenAsync();
            if (string.IsNullOrWhiteSpace(token)) return;

            StatusBlock.Text = "Ищу ваши устройства...";
            var devicesResponse = await _clientApi.DevicesAsync(token);
            SaveClientAccount(token, devicesResponse.User);
            // The summary and the selector use the full device list, while the picker below gets
            // only devices with a config available.
            SaveDeviceAccessSummary(devicesResponse.Devices, true);
            RefreshHomeDeviceSelector(devicesResponse.Devices);
            var activeDevices = devicesResponse.Devices.Where(d => d.ConfigAvailable).ToList();
            if (activeDevices.Count == 0)
            {
                AppDialog.Info(
                    this,
                    "Мои устройства",
                    "В личном кабинете нет активных устройств с доступом. Пополните баланс, создайте устройство и активируйте доступ.");
                return;
            }

            var picker = new DevicePickerWindow(activeDevices, token, _clientApi)
            {
                Owner = this
            };

            if (picker.ShowDialog() != true) return;

            // A request to create a new device is checked before SelectedDevice, so it wins even
            // if the picker also has a device selected.
            if (picker.CreateNewRequested)
            {
                await CreateActivateAndImportDeviceAsync(token, devicesResponse.User);
                return;
            }

            if (picker.SelectedDevice is not { } selected) return;
            await ImportDeviceConfigAsync(token, selected, true);
        }
        catch (Exception ex)
        {
            if (await HandleSessionExpiredAsync(ex))
                return;
            StatusBlock.Text = "Ошибка загрузки доступа";
            AppDialog.Warning(this, "Загрузка доступа", ex.Message);
        }
        finally
        {
            UpdateUi();
        }
    }

/// <summary>
/// Sets the home-screen texts by testing cases in order and stopping at the first match: not signed
/// in and stopped, the four running sub-cases, a selected device, then the balance and device-count
/// cases, and finally a local profile. Any exception is swallowed, leaving the texts as far as they
/// were set. When session-first billing is on, the whole choice is delegated.
/// </summary>
private void UpdateSimpleModeTexts(bool isLoggedIn, bool hasProfile, bool vpnRunning, VlessProfile? profile)
{
    try
    {
        if (WindowsConnectIpContract.SessionFirstBillingEnabled)
        {
            UpdateSessionFirstModeTexts(isLoggedIn, vpnRunning);
            return;
        }

        var logout = FindName("SimpleLogoutButton") as Button;
        if (logout is not null)
            logout.Visibility = isLoggedIn ? Visibility.Visible : Visibility.Collapsed;

        var minimumPrice = MinimumAccessPriceRub();
        var deviceTitle = KnownDeviceTitle(profile);
        var accessSummaryText = AccessSummaryText(hasProfile);

        SimpleTopupButton.Content = "Пополнить";
        SimpleExtendButton.Content = "Продлить";
        SimpleAdvancedButton.Content = "Устройства и настройки";
        HomeTopupButton.Content = isLoggedIn ? "Пополнить" : "Войти";

        var selectedDeviceId = _appSettings.ClientApiSelectedDeviceId;
        var activeConfigDeviceId = CurrentActiveConfigDeviceId();
        var cachedSelected = CachedProfileForSelectedDevice() is not null;

        if (!isLoggedIn && !vpnRunning)
        {
            StatusBlock.Text = "Нужно войти";
            SelectedNameBlock.Text = "Вход в drariZa";
            SelectedDetailsBlock.Text = "Войдите в аккаунт, чтобы увидеть баланс, устройства и доступ.";
            PowerHintBlock.Text = "Войдите в аккаунт, чтобы включить VPN";
            ConnectButton.Content = "Войдите";
            SimpleTopupButton.Content = "Пополнить";
            SimpleExtendButton.Content = "Продлить";
            SimpleAdvancedButton.Content = "Устройства";
            UpdateHomeSummary("Нужно войти", "не выбрано", "Не активен");
            return;
        }

        if (vpnRunning)
        {
            // A mismatch needs both ids to be positive. For example, selected device 12 with
            // active config device 7 shows the "running on another device" state, while a selected
            // id of 0 skips this check.
            if (selectedDeviceId > 0 && activeConfigDeviceId > 0 && activeConfigDeviceId != selectedDeviceId)
            {
                StatusBlock.Text = "VPN работает на другом устройстве";
                SelectedNameBlock.Text = deviceTitle;
                SelectedDetailsBlock.Text = "Выбрано: " + deviceTitle + ". VPN сейчас работает на: " + ActiveConfigDeviceTitle(activeConfigDeviceId) + ".";
                PowerHintBlock.Text = "Отключите VPN, чтобы переключить устройство";
                ConnectButton.Content = "Выключить";
                UpdateHomeSummary("VPN на другом устройстве", deviceTitle, accessSummaryText);
                return;
            }

            // The tunnel is running for a selected device, but no active config id is recorded, so
            // the UI asks for a reconnect instead of showing a normal connected state.
            if (selectedDeviceId > 0 && activeConfigDeviceId <= 0)
            {
                StatusBlock.Text = "VPN требует проверки";
                SelectedNameBlock.Text = deviceTitle;
                SelectedDetailsBlock.Text = "Соединение работает, но выбранное устройство нужно проверить.";
                PowerHintBlock.Text = "Отключите VPN и включите выбранное устройство снова";
                ConnectButton.Content = "Выключить";
                UpdateHomeSummary("Нужна проверка", deviceTitle, accessSummaryText);
                return;
            }

            if (_vpnRouteConflict)
            {
                StatusBlock.Text = "Подключено с конфликтом";
                SelectedNameBlock.Text = deviceTitle;
                SelectedDetailsBlock.Text = "Другой VPN может мешать подключению.";
                PowerHintBlock.Text = "Отключите другой VPN и повторите проверку";
                ConnectButton.Content = "Выключить";
                UpdateHomeSummary("Есть конфликт", deviceTitle, "Проверьте другой VPN");
                return;
            }

            StatusBlock.Text = "VPN включён";
            SelectedNameBlock.Text = deviceTitle;
            SelectedDetailsBlock.Text = "VPN работает для выбранного устройства.";
            PowerHintBlock.Text = "VPN работает. Нажмите, чтобы отключить";
            ConnectButton.Content = "Выключить";
            UpdateHomeSummary("VPN включён", deviceTitle, accessSummaryText);
            return;
        }

        if (isLoggedIn && selectedDeviceId > 0)
        {
            StatusBlock.Text = "VPN отключён";
            SelectedNameBlock.Text = deviceTitle;
            // Known-unavailable access is checked before cache state, so an expired device shows
            // "renew" even when its settings are cached.
            if (IsSelectedDeviceKnownUnavailable())
            {
                SelectedDetailsBlock.Text = "Доступ выбранного устройства не активен. Продлите доступ перед подключением.";
                PowerHintBlock.Text = "Продлите доступ, чтобы включить VPN";
                ConnectButton.Content = "Продлить";
                UpdateHomeSummary("Нужно продлить", deviceTitle, "Не активен");
                return;
            }

            SelectedDetailsBlock.Text = cachedSelected
                ? "Настройки выбранного устройства сохранены. Можно включать VPN."
                : "Нужно загрузить настройки выбранного устройства. Нажмите “Включить”.";
            PowerHintBlock.Text = cachedSelected
                ? "Нажмите, чтобы включить VPN"
                : "Нажмите, чтобы загрузить настройки и включить VPN";
            ConnectButton.Content = "Включить";
            UpdateHomeSummary("VPN отключён", deviceTitle, cachedSelected ? accessSummaryText : "Нужно загрузить");
            return;
        }

        // The balance cases rely on order. For example, with a minimum price of 100, balance 50,
        // no active devices and no profile, the top-up state is shown. With balance 150 and no
        // devices, the next case applies. With balance 150, 2 devices and 0 active, the "renew"
        // case after that applies.
        if (isLoggedIn &&
            _appSettings.ClientApiActiveDevicesCount <= 0 &&
            _appSettings.ClientApiBalanceRub < minimumPrice &&
            !hasProfile)
        {
            StatusBlock.Text = "Нужно пополнить";
            // The "0.##" format prints up to two decimals and drops trailing zeros, so 150.50
            // prints as "150.5".
            SelectedNameBlock.Text = $"Баланс: {_appSettings.ClientApiBalanceRub.ToString("0.##")} ₽";
            SelectedDetailsBlock.Text = "Пополните баланс, чтобы продолжить.";
            PowerHintBlock.Text = "Пополните баланс, чтобы продолжить";
            ConnectButton.Content = "Пополнить";
            SimpleTopupButton.Content = "Пополнить";
            SimpleExtendButton.Content = "Продлить";
            UpdateHomeSummary("Нужно пополнить", deviceTitle, "Не активен");
            return;
        }

        if (isLoggedIn && _appSettings.ClientApiDevicesCount <= 0 && !hasProfile)
        {
            StatusBlock.Text = "VPN отключён";
            SelectedNameBlock.Text = "Баланс есть";
            SelectedDetailsBlock.Text = "Баланс есть. Можно подготовить доступ и включить VPN.";
            PowerHintBlock.Text = "Нажмите, чтобы включить VPN";
            ConnectButton.Content = "Включить";
            SimpleTopupButton.Content = "Пополнить";
            SimpleExtendButton.Content = "Продлить";
            UpdateHomeSummary("VPN отключён", "этот компьютер", "Не активен");
            return;
        }

        if (isLoggedIn && _appSettings.ClientApiActiveDevicesCount <= 0 && !hasProfile)
        {
            StatusBlock.Text = "Нужно продлить";
            SelectedNameBlock.Text = deviceTitle;
            SelectedDetailsBlock.Text = "Доступ закончился. Продлите его, чтобы продолжить.";
            PowerHintBlock.Text = "Продлите доступ, чтобы продолжить";
            ConnectButton.Content = "Продлить";
            SimpleTopupButton.Content = "Пополнить";
            SimpleExtendButton.Content = "Продлить";
            UpdateHomeSummary("Нужно продлить", deviceTitle, "Нужно продлить");
            return;
        }

        if (isLoggedIn && _appSettings.ClientApiActiveDevicesCount > 0 && !hasProfile)
        {
            StatusBlock.Text = "VPN отключён";
            SelectedNameBlock.Text = deviceTitle;
            SelectedDetailsBlock.Text = "Доступ активен. Можно включать VPN.";
            PowerHintBlock.Text = "Нажмите, чтобы включить VPN";
            ConnectButton.Content = "Включить";
            SimpleTopupButton.Content = "Пополнить";
            SimpleExtendButton.Content = "Продлить";
            UpdateHomeSummary("VPN отключён", deviceTitle, accessSummaryText);
            return;
        }

        // Reached only when a local profile exists and no earlier case matched, for example a
        // signed-in user with no selected device.
        if (hasProfile)
        {
            StatusBlock.Text = "VPN отключён";
            SelectedNameBlock.Text = CustomerProfileTitle(profile!);
            SelectedDetailsBlock.Text = "Доступ активен. Можно включать VPN.";
            PowerHintBlock.Text = "Нажмите, чтобы включить VPN";
            ConnectButton.Content = "Включить";
            UpdateHomeSummary("VPN отключён", deviceTitle, accessSummaryText);
        }
    }
    catch
    {
    }
}

/// <summary>
/// Session-first variant of the home-screen texts. The device panel is fixed to "this computer",
/// and the summary shows the session tariff when the limit is positive. For example, a limit of 3
/// with a daily price of 10 gives "3 сесс. · 10 ₽/день", and a limit of 0 shows a loading text. The
/// cases are, in order: not signed in and stopped, running, then stopped with or without an
/// insufficient balance.
/// </summary>
private void UpdateSessionFirstModeTexts(bool isLoggedIn, bool vpnRunning)
{
    var logout = FindName("SimpleLogoutButton") as Button;
    if (logout is not null)
        logout.Visibility = isLoggedIn ? Visibility.Visible : Visibility.Collapsed;

    SimpleTopupButton.Content = "Пополнить";
    SimpleExtendButton.Content = "Тариф VPN";
    SimpleAdvancedButton.Content = "Настройки";
    HomeTopupButton.Content = isLoggedIn ? "Пополнить" : "Войти";
    HomeDeviceTitleBlock.Text = "Этот компьютер";
    HomeDeviceStatusBlock.Text = "Отдельная VPN-сессия этого приложения";
    HomeDevicePickerActionBlock.Text = vpnRunning ? "VPN включён" : "Отдельная сессия";

    var limit = _appSettings.WindowsVpnSessionLimit;
    var price = limit > 0
        ? limit + " сесс. · " + _appSettings.WindowsVpnSessionDailyPriceRub + " ₽/день"
        : "Тариф загружается";

    if (!isLoggedIn && !vpnRunning)
    {
        StatusBlock.Text = "Нужно войти";
        SelectedNameBlock.Text = "Вход в drariZa";
        SelectedDetailsBlock.Text = "Войдите в один аккаунт на своих устройствах. VPN создаст отдельную сессию для этого компьютера.";
        PowerHintBlock.Text = "Войдите в аккаунт, чтобы включить VPN";
        ConnectButton.Content = "Войдите";
        UpdateHomeSummary("Нужно войти", "этот компьютер", "Сессия не запущена");
        return;
    }

    if (vpnRunning)
    {
        StatusBlock.Text = _vpnRouteConflict ? "Подключено с конфликтом" : "VPN включён";
        SelectedNameBlock.Text = "Этот компьютер";
        SelectedDetailsBlock.Text = _vpnRouteConflict
            ? "Другой VPN может мешать защищённому соединению."
            : "Защищённая VPN-сессия этого компьютера активна.";
        PowerHintBlock.Text = "VPN работает. Нажмите, чтобы отключить";
        ConnectButton.Content = "Выключить";
        UpdateHomeSummary(_vpnRouteConflict ? "Есть конфликт" : "VPN включён", "этот компьютер", price);
        return;
    }

    // A null status counts as "". The value is trimmed and compared ignoring case, so "
    // Insufficient_Balance " also selects the top-up texts.
    var insufficientBalance = string.Equals(
        (_appSettings.WindowsVpnEntitlementStatus ?? "").Trim(),
        "insufficient_balance",
        StringComparison.OrdinalIgnoreCase);

    StatusBlock.Text = insufficientBalance ? "Нужно пополнить баланс" : "VPN отключён";
    SelectedNameBlock.Text = "Этот компьютер";
    SelectedDetailsBlock.Text = insufficientBalance
        ? "Тариф VPN-сессий сохранён, но для следующего списания недостаточно средств."
        : "Нажмите Power — приложение получит маршрут и создаст отдельную VPN-сессию автоматически.";
    PowerHintBlock.Text = insufficientBalance
        ? "Пополните баланс и нажмите, чтобы включить VPN"
        : "Нажмите, чтобы включить VPN";
    ConnectButton.Content = "Включить";
    UpdateHomeSummary(insufficientBalance ? "Нужно пополнить" : "VPN отключён", "этот компьютер", price);
}
}
