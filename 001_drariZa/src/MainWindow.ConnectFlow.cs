/*
 * Runs the Windows connect flow and keeps the system-service status and main-window controls in
 * step with it. A connect request first asks the route-snapshot API for a CONNECT-IP route, parses
 * it into launch metadata, and sends that metadata to the system service. If the service rejects
 * it, one fallback attempt is tried. A stored or imported VLESS profile is used only when the
 * CONNECT-IP path is not ready and not blocked, and legacy fallback is enabled in settings.
 * Session identity (ids, lease, state, release-pending flag) lives in `_appSettings` and is
 * persisted by `SaveSettings`. The heartbeat timer is stopped before any release or clear, and
 * failures either release the session or mark a release as pending.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO.Pipes;
using NetworkInterface = System.Net.NetworkInformation.NetworkInterface;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using QRCoder;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;
using DrawingImaging = System.Drawing.Imaging;
using DrawingText = System.Drawing.Text;

namespace drariZa;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stops the heartbeat first so nothing keeps refreshing a session that is being abandoned.
    /// `TryMarkPending` returns false when it has no identity to mark. Settings are saved either
    /// way, so the flag is persisted for `RetryWindowsConnectIpV2ReleaseIfNeededAsync`, which must
    /// succeed before the next snapshot is requested.
    /// </summary>
    private void MarkWindowsConnectIpV2ReleasePending()
    {
        StopWindowsConnectIpHeartbeatTimer();
        if (!WindowsConnectIpSessionReleaseState.TryMarkPending(_appSettings))
        {
            OnLog("[connect-ip] vpn_session_release_pending_skipped reason=missing_identity");
        }
        SaveSettings();
    }

    /// <summary>
    /// Same set as the released-state check below, plus "release_pending". That state counts as
    /// terminal (the session is over) but not as released.
    /// </summary>
    private static bool IsWindowsConnectIpTerminalState(string state) =>
        string.Equals(state, "expired", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(state, "revoked", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(state, "released", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(state, "failed", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(state, "release_pending", StringComparison.OrdinalIgnoreCase);

    private static bool IsWindowsConnectIpReleasedState(string state) =>
        string.Equals(state, "expired", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(state, "revoked", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(state, "released", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(state, "failed", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The heartbeat is stopped before the awaited `StopVpnAsync`, so no heartbeat fires while the
    /// tunnel is torn down.
    /// </summary>
    private async Task HandleWindowsConnectIpTerminalSessionAsync(string state)
    {
        StopWindowsConnectIpHeartbeatTimer();
        OnLog($"[connect-ip] vpn_session_terminal state={WindowsVpnLaunchPolicy.SafeReason(state)}");
        await StopVpnAsync("VPN session завершена");
    }

    /// <summary>
    /// `clearStored` decides whether local session fields are wiped. When it is false, only the
    /// server release is attempted and the stored state stays in place.
    /// </summary>
    private async Task ReleaseWindowsConnectIpSessionAsync(string clientInstanceId, string sessionId, string reason, bool clearStored)
    {
        if (clearStored)
        {
            StopWindowsConnectIpHeartbeatTimer();
        }
        var token = CurrentClientToken();
        var userId = CurrentAccountUserIdForSessionApi();
        var safeClientInstanceId = WindowsConnectIpClientIdentity.Normalize(clientInstanceId);
        var safeReason = WindowsVpnLaunchPolicy.SafeReason(reason);
        // Either a normalized client instance id or a session id is enough to identify the
        // session. The token and user id are both required. If identity is missing, no request is
        // sent, but local state is still cleared when asked.
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(userId) || (string.IsNullOrWhiteSpace(safeClientInstanceId) && string.IsNullOrWhiteSpace(sessionId)))
        {
            if (clearStored)
            {
                ClearWindowsConnectIpActiveSessionState();
                SaveSettings();
            }
            OnLog($"[connect-ip] windows_active_session_release_skipped reason=missing_identity source={safeReason}");
            return;
        }
        try
        {
            var response = await _windowsConnectIpBillingApi.ReleaseAsync(token, userId, safeClientInstanceId, sessionId);
            // The release time is recorded in UTC using the "O" round-trip format, and only when
            // the API call returned without throwing.
            _appSettings.WindowsConnectIpLastReleaseAtUtc = DateTime.UtcNow.ToString("O");
            OnLog($"[connect-ip] windows_active_session_release ok released={response.Released.ToString()} source={safeReason}");
        }
        catch (ClientApiException ex)
        {
            var safeCode = WindowsVpnLaunchPolicy.SafeClientApiFailureReason(ex.StatusCode, ex.Message);
            OnLog($"[connect-ip] windows_active_session_release_failed reason={safeCode} source={safeReason}");
        }
        catch (Exception ex)
        {
            OnLog($"[connect-ip] windows_active_session_release_failed reason={WindowsVpnLaunchPolicy.SafeReason(ex.Message)} source={safeReason}");
        }
        finally
        {
            // Local state is cleared even when the API call threw. A failed server release
            // therefore never leaves a stale active session on this machine; the failure is only
            // logged.
            if (clearStored)
            {
                ClearWindowsConnectIpActiveSessionState();
                SaveSettings();
            }
        }
    }

    /// <summary>
    /// Resets both the legacy active-session fields and every V2 contract field, with the contract
    /// version set to 0 and the release-pending flag set to false. It does not persist anything, so
    /// each caller follows it with `SaveSettings`.
    /// </summary>
    private void ClearWindowsConnectIpActiveSessionState()
    {
        StopWindowsConnectIpHeartbeatTimer();
        _appSettings.WindowsConnectIpActiveSessionId = null;
        _appSettings.WindowsConnectIpRouteRequestId = null;
        _appSettings.WindowsConnectIpActiveClientInstanceId = null;
        _appSettings.WindowsConnectIpActiveStartedAtUtc = null;
        _appSettings.WindowsConnectIpV2SessionContractVersion = 0;
        _appSettings.WindowsConnectIpV2SessionId = null;
        _appSettings.WindowsConnectIpV2AttemptId = null;
        _appSettings.WindowsConnectIpV2State = null;
        _appSettings.WindowsConnectIpV2AllocationLeaseId = null;
        _appSettings.WindowsConnectIpV2ExpiresAt = null;
        _appSettings.WindowsConnectIpV2ReleasePending = false;
    }

    /// <summary>
    /// Logs only when the VPN is running, both ids are positive and they differ. For example,
    /// selected 5 with active 7 logs; selected 0 with active 7 stays silent.
    /// </summary>
    private void LogDeviceMismatchIfNeeded()
    {
        var settingsDeviceId = _appSettings.ClientApiSelectedDeviceId;
        var activeDeviceId = CurrentActiveConfigDeviceId();
        if (!IsVpnRunningNow() || settingsDeviceId <= 0 || activeDeviceId <= 0 || activeDeviceId == settingsDeviceId)
        {
            return;
        }
        OnLog($"[state] VpnDeviceMismatch selected_device_id={settingsDeviceId} active_config_device_id={activeDeviceId}");
    }

    /// <summary>
    /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters. Null, empty or
    /// whitespace input returns "" instead of a hash.
    /// </summary>
    private static string SafeFingerprint(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Polls the service with a 1200 ms timeout. A null or not-Ok reply leaves the cached service
    /// flags untouched and only redraws the UI.
    /// </summary>
    private async Task RefreshServiceStatusAsync()
    {
        var status = await _serviceClient.StatusAsync(1200);
        if (status is not null && status.Ok)
        {
            _serviceModeAvailable = true;
            _serviceIsRunning = status.IsRunning;
            // The active device id is cached only while the service reports running; otherwise it
            // drops to 0.
            _serviceActiveConfigDeviceId = status.IsRunning ? status.ActiveConfigDeviceId : 0;
            if (status.IsRunning && status.ActiveConfigDeviceId > 0)
            {
                var previousDeviceId = _appSettings.ActiveConfigDeviceId;
                // The display name is recomputed only when it is missing or the device changed, so
                // an unchanged device keeps its stored title.
                if (string.IsNullOrWhiteSpace(_appSettings.ActiveConfigDeviceName) || previousDeviceId != status.ActiveConfigDeviceId)
                {
                    _appSettings.ActiveConfigDeviceName = ActiveConfigDeviceTitle(status.ActiveConfigDeviceId);
                }
                _appSettings.ActiveConfigDeviceId = status.ActiveConfigDeviceId;
            }
            else if (!status.IsRunning)
            {
                // The release runs only when the recovery policy approves it for the desired-on
                // flag, the stopped state and whether an active session exists.
                if (WindowsDesiredVpnRecoveryPolicy.ShouldReleaseObservedStoppedSession(_appSettings.DesiredVpnOn, status.IsRunning, HasWindowsConnectIpActiveSession()))
                {
                    // The release task is discarded rather than awaited, so the status refresh
                    // does not wait on the network call.
                    _ = ReleaseWindowsConnectIpActiveSessionAsync("service_not_running");
                }
                ClearActiveConfig();
            }

            SaveSettings();
            LogDeviceMismatchIfNeeded();
        }
        UpdateUi();
    }

    /// <summary>
    /// Runs detached after a successful start, with a 15 s timeout. Only a `ServiceHealth` text
    /// containing "reason=foreign_vpn_route_override" leads to any action; every other result just
    /// returns after logging.
    /// </summary>
    private async Task RefreshServiceDetailedStatusInBackgroundAsync()
    {
        try
        {
            OnLog("[diagnostics] status_detailed_background_started");
            var status = await _serviceClient.StatusDetailedAsync(15000);
            var detail = status?.ServiceHealth ?? "";
            OnLog($"[diagnostics] status_detailed_background_finished ok={status?.Ok == true}");
            if (!detail.Contains("reason=foreign_vpn_route_override", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Setting this flag makes later status lines read "connected with conflict" until
            // `ConnectSelectedAsync` or a failed start clears it.
            _vpnRouteConflict = true;
            SetMainStatus("Подключено с конфликтом");
            UpdateUi();

            var choice = AppDialog.Choice(
                this,
                "Конфликт VPN",
                "drariZa подключён, но другой VPN-клиент перехватывает маршрут интернета.\n\nОбнаружен Happ/V2Ray или другой VPN. Отключите его для стабильной работы.",
                "Повторить проверку",
                "Продолжить",
                "Диагностика");

            // Primary means retry: reconnect only if the stop succeeded, so a failed stop does not
            // start a second tunnel. Tertiary opens diagnostics. The middle choice ("continue")
            // does nothing.
            if (choice == AppDialogChoice.Primary)
            {
                var stopped = await StopVpnAsync("Повторяю подключение после отключения другого VPN...");
                if (stopped)
                {
                    await ConnectSelectedAsync();
                }
            }
            else if (choice == AppDialogChoice.Tertiary)
            {
                SendDiagnosticsButton_Click(this, new RoutedEventArgs());
            }
        }
        catch (Exception ex)
        {
            // Any failure here, including one from the dialog actions, is only logged, because
            // nothing awaits this task.
            OnLog($"[diagnostics] status_detailed_background_failed {ex.Message}");
        }
    }

    private async Task CheckInitialServiceHealthAsync()
    {
        // In safe mode the health check is skipped entirely and the startup-issue flag is cleared.
        if (SafeRunMode.NoVpnActions)
        {
            _serviceStartupIssue = false;
            SetMainStatus("Безопасный режим");
            ApplySafeModeUi();
            return;
        }

        try
        {
            SetMainStatus("Проверяю системную службу...");
            // The progress callback is marshalled through `Dispatcher.Invoke`, so status text can
            // be updated from whatever thread reports it.
            var diag = await _serviceClient.CheckHealthAsync(15000, text => Dispatcher.Invoke(() => SetMainStatus(text)));
            _serviceStartupIssue = !diag.IsHealthy;

            if (diag.IsHealthy)
            {
                ServiceRepairCard.Visibility = Visibility.Collapsed;
                SupportStatusBlock.Text = "Поддержка доступна после входа в аккаунт.";
                SetMainStatus(diag.Message);
                // A healthy service goes straight on to a status refresh, which fills the running
                // flags and active device before the first redraw.
                await RefreshServiceStatusAsync();
                return;
            }

            ServiceRepairCard.Visibility = Visibility.Visible;
            // The repair card shows the message plus status, start type and IPC reachability. The
            // `ImagePath` line is added only when a path was reported.
            ServiceRepairStatusBlock.Text =
                diag.Message +
                Environment.NewLine +
                $"Статус: {diag.Status}. Тип запуска: {diag.StartType}. IPC: {(diag.IpcAvailable ? "доступен" : "нет ответа")}." +
                (string.IsNullOrWhiteSpace(diag.ImagePath) ? "" : Environment.NewLine + "ImagePath: " + diag.ImagePath);
            SetMainStatus("Не удалось запустить системную службу drariZa");
            ShowSupportPage(false);
        }
        catch (Exception ex)
        {
            _serviceStartupIssue = true;
            ServiceRepairCard.Visibility = Visibility.Visible;
            ServiceRepairStatusBlock.Text = "Ошибка проверки службы: " + ex.Message;
            SetMainStatus("Не удалось запустить системную службу drariZa");
            ShowSupportPage(false);
        }
    }

    private void SetMainStatus(string text)
    {
        // Any exception from setting the text is swallowed, so the status line is still logged.
        try { StatusBlock.Text = text; } catch { }
        OnLog($"[status] {text}");
    }

    private void SetMainBusy(bool busy, string? text = null)
    {
        _mainBusy = busy;
        if (!string.IsNullOrWhiteSpace(text))
        {
            SetMainStatus(text);
        }

        // Starting is allowed when a client token exists. While running it stays allowed, so the
        // same button can turn the VPN off.
        var canStart = IsVpnRunningNow() || !string.IsNullOrWhiteSpace(CurrentClientToken());
        try { ConnectButton.IsEnabled = !SafeRunMode.NoVpnActions && !busy && canStart; } catch { }
        try { SimpleTopupButton.IsEnabled = !busy; } catch { }
        try { SimpleExtendButton.IsEnabled = !busy; } catch { }
        try { SimpleAdvancedButton.IsEnabled = !busy; } catch { }
        try { HomeDevicePickerButton.IsEnabled = !busy; } catch { }
        try { HomeTopupButton.IsEnabled = !busy; } catch { }
        // Safe-mode rules are applied last so they override the enable states set above.
        ApplySafeModeUi();
    }

    private void UpdateUi()
    {
        UpdateSelectedDeviceCacheState();
        var selectedDeviceId = _appSettings.ClientApiSelectedDeviceId;
        var cachedProfile = CachedProfileForSelectedDevice();
        // When a device is selected (id > 0) but has no cached profile, the active profile is null
        // rather than the generic `SelectedProfile`. Only with no device selected does
        // `SelectedProfile` count.
        var activeProfile = cachedProfile ?? (selectedDeviceId > 0 ? null : SelectedProfile);
        var hasProfile = activeProfile is not null;
        var hasAnyProfile = SelectedProfile is not null;
        var vpnRunning = IsVpnRunningNow();
        var hasClientAuth = !string.IsNullOrWhiteSpace(CurrentClientToken());

        var accountLabel = "";
        if (hasClientAuth)
        {
            accountLabel = string.IsNullOrWhiteSpace(_appSettings.ClientApiDisplayName)
                ? (_appSettings.ClientApiEmail ?? "")
                : _appSettings.ClientApiDisplayName;
            // Labels longer than 18 characters are cut to 18, trimmed, and given an ellipsis. For
            // example, a 25-character email shows its first 18 characters followed by "…".
            if (accountLabel.Length > 18) accountLabel = accountLabel[..18].Trim() + "…";
            AccountButton.Content = string.IsNullOrWhiteSpace(accountLabel) ? "Кабинет" : accountLabel;
        }
        else
        {
            AccountButton.Content = "Войти";
        }
        try { NavAccountButton.ToolTip = hasClientAuth ? "Профиль" : "Войти"; } catch { }
        try
        {
            EmailVerificationHomeNotice.Visibility = hasClientAuth && _appSettings.ClientApiNeedsEmailVerification
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        catch { }
        // These follow sign-in state only. Because `UpdateUi` runs after `SetMainBusy(false)` in
        // the start flow, this overrides the busy-based states set there.
        try { SimpleTopupButton.IsEnabled = hasClientAuth; } catch { }
        try { SimpleExtendButton.IsEnabled = hasClientAuth; } catch { }
        try { SimpleAdvancedButton.IsEnabled = hasClientAuth; } catch { }

        // The connect button is enabled when the VPN is running or the user is signed in, and
        // never in safe mode.
        ConnectButton.IsEnabled = !SafeRunMode.NoVpnActions && (vpnRunning || hasClientAuth);
        EditButton.IsEnabled = hasClientAuth && hasAnyProfile && !vpnRunning;
        DeleteButton.IsEnabled = hasClientAuth && hasAnyProfile && !vpnRunning;
        TestSocksButton.IsEnabled = true;

        if (vpnRunning)
        {
            ConnectButton.Content = "Выключить";
        }
        else if (!hasClientAuth)
        {
            ConnectButton.Content = "Войдите";
        }
        else
        {
            ConnectButton.Content = "Включить";
        }
        // Three-stop brushes: greens while running, blues while stopped. The border colour follows
        // the same state.
        ConnectButton.Background = vpnRunning
            ? MakePowerBrush(Color.FromRgb(197, 255, 227), Color.FromRgb(66, 245, 167), Color.FromRgb(16, 170, 120))
            : MakePowerBrush(Color.FromRgb(157, 240, 255), Color.FromRgb(67, 215, 255), Color.FromRgb(21, 148, 232));
        ConnectButton.BorderBrush = vpnRunning
            ? new SolidColorBrush(Color.FromRgb(197, 255, 227))
            : new SolidColorBrush(Color.FromRgb(185, 245, 255));
        ChangeProfileButton.Content = cachedProfile is not null
            ? "Настройки сохранены"
            : (hasAnyProfile ? "Мой доступ" : "Доступ ещё не загружен");
        ChangeProfileButton.IsEnabled = hasClientAuth && hasAnyProfile;
        AddLinkButton.Content = hasProfile ? "Загрузить другое устройство" : "Войти и загрузить доступ";
        // The home device picker is always disabled here, because each install uses its own VPN
        // session.
        HomeDevicePickerButton.IsEnabled = false;
        HomeDevicePickerButton.ToolTip = "Эта установка использует отдельную VPN-сессию";
        HomeDevicePickerActionBlock.Text = vpnRunning ? "VPN включён" : "Отдельная сессия";
        UpdateProUiVisibility();
        UpdateSimpleModeTexts(hasClientAuth, hasProfile, vpnRunning, activeProfile);
        ApplySafeModeUi();
    }

    /// <summary>
    /// An IP literal must be IPv4; an IPv6 literal throws. A host name is resolved synchronously
    /// through DNS and the first IPv4 result is used. A name with no IPv4 address throws, and DNS
    /// errors propagate to the caller.
    /// </summary>
    private static string ResolveAddressForRoute(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            throw new Exception("Адрес сервера пустой.");
        }

        if (IPAddress.TryParse(address, out var ip))
        {
            if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                throw new Exception("IPv6 endpoint пока не поддерживается для Windows route.");
            }
            return ip.ToString();
        }

        var ipv4 = Dns.GetHostAddresses(address)
            .FirstOrDefault(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);

        if (ipv4 is null)
        {
            throw new Exception("Не удалось получить IPv4 для домена сервера: " + address);
        }

        return ipv4.ToString();
    }

    /// <summary>
    /// Checks run in order: safe mode, already running (no-op), sign-in, CONNECT-IP attempt, then
    /// legacy profile start.
    /// </summary>
    private async Task ConnectSelectedAsync()
    {
        if (BlockVpnActionInSafeMode("connect"))
        {
            return;
        }

        if (IsVpnRunningNow())
        {
            return;
        }

        // Clears any conflict left from an earlier session, so the new connection does not inherit
        // the "connected with conflict" status.
        _vpnRouteConflict = false;
        if (string.IsNullOrWhiteSpace(CurrentClientToken()))
        {
            SetMainStatus("Войдите в аккаунт, чтобы включить VPN");
            PowerHintBlock.Text = "Войдите в аккаунт, чтобы включить VPN";
            ShowHomePage();
            UpdateUi();
            return;
        }

        var windowsConnectIpDecision = await TryStartWindowsConnectIpSnapshotAsync();
        // `ConnectIpReady` means the CONNECT-IP path took over, including its own error handling.
        // `BlockLegacyFallback` means that failure was already shown. Every other decision, such
        // as `NotApplicable`, goes on to the legacy check.
        if (windowsConnectIpDecision == WindowsConnectIpRouteDecision.ConnectIpReady || windowsConnectIpDecision == WindowsConnectIpRouteDecision.BlockLegacyFallback)
        {
            return;
        }
        // Without the settings flag, the legacy profile path is refused and the route-unavailable
        // warning is shown instead.
        if (!IsWindowsLegacyFallbackAllowed())
        {
            ShowWindowsConnectIpRouteUnavailable("windows_connectip_route_source_missing");
            return;
        }

        var profileForConnect = await ResolveProfileForConnectAsync();
        if (profileForConnect is null)
        {
            return;
        }

        await StartVpnWithProfileAsync(profileForConnect);
    }

    /// <summary>
    /// With a selected device, its cached profile is used unless the device is known to lack
    /// access. Without a cached profile, the device list is refreshed from the API and the device's
    /// config is imported. Null means the caller should stop; a dialog has already been shown or
    /// the token was unavailable.
    /// </summary>
    private async Task<VlessProfile?> ResolveProfileForConnectAsync()
    {
        var selectedDeviceId = _appSettings.ClientApiSelectedDeviceId;
        if (selectedDeviceId > 0)
        {
            var cached = FindCachedProfileForDevice(selectedDeviceId);
            OnLog($"[state] VpnStartRequested selected_device_id={selectedDeviceId} cached_config_device_id={cached?.ClientDeviceId ?? 0}");
            if (cached is not null)
            {
                if (IsSelectedDeviceKnownUnavailable())
                {
                    AppDialog.Info(this, "Устройство", "У выбранного устройства нет активного доступа. Продлите доступ перед подключением.");
                    return null;
                }
                ProfilesList.SelectedItem = cached;
                QuickProfilesList.SelectedItem = cached;
                SaveSettings();
                return cached;
            }

            var token = await EnsureClientTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
            {
                return null;
            }

            StatusBlock.Text = "Проверяю выбранное устройство...";
            var devices = await _clientApi.DevicesAsync(token);
            SaveClientAccount(token, devices.User);
            SaveDeviceAccessSummary(devices.Devices, true);
            RefreshHomeDeviceSelector(devices.Devices);
            // The selected device is matched by id against the fresh list. A device removed
            // server-side produces a warning instead of a connect.
            var selected = devices.Devices.FirstOrDefault(d => d.Id == selectedDeviceId);
            if (selected is null)
            {
                AppDialog.Warning(this, "Устройство", "Выбранное устройство больше не найдено. Обновите список устройств.");
                return null;
            }
            RememberSelectedDevice(selected, null);
            SaveSettings();
            if (IsDeviceAccessUnavailable(selected))
            {
                AppDialog.Info(this, "Устройство", HomeDeviceStatusLine(selected) + ". Продлите доступ перед подключением.");
                return null;
            }

            return await ImportDeviceConfigAsync(token, selected, false);
        }

        // With no device selected, any already loaded profile is used as is.
        if (SelectedProfile is not null)
        {
            OnLog($"[state] VpnStartRequested selected_device_id=0 cached_config_device_id={SelectedProfile.ClientDeviceId}");
            return SelectedProfile;
        }

        // `PrepareAccessForSimpleConnectAsync` may select a device. If it does, the method
        // re-enters itself and takes the device branch because the id is now above 0, so the
        // recursion is one level deep.
        if (!await PrepareAccessForSimpleConnectAsync())
        {
            return null;
        }
        if (_appSettings.ClientApiSelectedDeviceId > 0)
        {
            return await ResolveProfileForConnectAsync();
        }

        OnLog($"[state] VpnStartRequested selected_device_id=0 cached_config_device_id={SelectedProfile?.ClientDeviceId ?? 0}");
        return SelectedProfile;
    }

    /// <summary>
    /// Returns `NotApplicable` without a token. A pending V2 release must be retried successfully
    /// before a new snapshot is requested; otherwise legacy fallback is blocked as well.
    /// </summary>
    private async Task<WindowsConnectIpRouteDecision> TryStartWindowsConnectIpSnapshotAsync()
    {
        var token = CurrentClientToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            return WindowsConnectIpRouteDecision.NotApplicable;
        }
        if (!await RetryWindowsConnectIpV2ReleaseIfNeededAsync())
        {
            OnLog("[connect-ip] vpn_session_snapshot_blocked reason=release_pending");
            SetMainStatus("Не удалось завершить предыдущую VPN session");
            return WindowsConnectIpRouteDecision.BlockLegacyFallback;
        }

        try
        {
            // The client instance id and route request id are created or reused before the
            // request, so the same pair identifies both the snapshot and any later fallback
            // request.
            var clientInstanceId = EnsureWindowsConnectIpClientInstanceId();
            var requestId = EnsureWindowsConnectIpRouteRequestId();
            SetMainStatus("Проверяю Windows маршрут...");
            OnLog("[connect-ip] windows_route_snapshot_requested session_subject_present=true client_instance_id_present=true");
            var snapshot = await _windowsRouteSnapshotApi.RouteSnapshotAsync(token, clientInstanceId, requestId, null, null);
            // A parser failure and a null metadata result are treated alike. All three failure
            // paths in this method call `DecideAfterSnapshot` with the same arguments, so only the
            // fallback setting changes the decision. The warning is shown only when that decision
            // blocks fallback.
            if (!WindowsRouteSnapshotParser.TryBuildLaunchMetadata(snapshot, clientInstanceId, out var metadata, out var parserError) || metadata is null)
            {
                var reason = WindowsVpnLaunchPolicy.SafeReason(parserError);
                OnLog($"[connect-ip] windows_route_snapshot_failed reason={reason}");
                var decisionAfterParser = WindowsVpnLaunchPolicy.DecideAfterSnapshot(true, false, IsWindowsLegacyFallbackAllowed());
                if (decisionAfterParser == WindowsConnectIpRouteDecision.BlockLegacyFallback)
                {
                    ShowWindowsConnectIpRouteUnavailable(reason);
                }
                return decisionAfterParser;
            }

            // The pending session is stored before the service is contacted, so a failed start
            // still has identity to release or retry.
            RememberWindowsConnectIpV2PendingSession(metadata);
            OnLog($"[connect-ip] route snapshot parsed {metadata.SafeSummary()}");
            OnLog("[connect-ip] windows_power_command=connect-ip");
            // This start handles its own errors, so once a snapshot parses, the result is
            // `ConnectIpReady` even if the tunnel did not come up. The caller then never tries the
            // legacy path for that attempt.
            await StartWindowsConnectIpWithMetadataAsync(metadata, snapshot, token, clientInstanceId, requestId);
            return WindowsConnectIpRouteDecision.ConnectIpReady;
        }
        catch (ClientApiException ex)
        {
            var reason = WindowsVpnLaunchPolicy.SafeClientApiFailureReason(ex.StatusCode, ex.Message);
            OnLog($"[connect-ip] windows_route_snapshot_failed reason={reason}");
            var decision = WindowsVpnLaunchPolicy.DecideAfterSnapshot(true, false, IsWindowsLegacyFallbackAllowed());
            if (decision == WindowsConnectIpRouteDecision.BlockLegacyFallback)
            {
                ShowWindowsConnectIpRouteUnavailable(reason);
            }
            return decision;
        }
        catch (Exception ex)
        {
            var reason = WindowsVpnLaunchPolicy.SafeReason(ex.Message);
            OnLog($"[connect-ip] windows_route_snapshot_failed reason={reason}");
            var decision = WindowsVpnLaunchPolicy.DecideAfterSnapshot(true, false, IsWindowsLegacyFallbackAllowed());
            if (decision == WindowsConnectIpRouteDecision.BlockLegacyFallback)
            {
                ShowWindowsConnectIpRouteUnavailable(reason);
            }
            return decision;
        }
    }

    private bool IsWindowsLegacyFallbackAllowed() => _appSettings.WindowsLegacyFallbackAllowed;

    /// <summary>
    /// Logs both the route unavailability and the fallback block, updates the status and hint,
    /// shows a warning dialog with the sanitized reason, and redraws the UI.
    /// </summary>
    private void ShowWindowsConnectIpRouteUnavailable(string reason)
    {
        var safeReason = WindowsVpnLaunchPolicy.SafeReason(reason);
        OnLog($"[connect-ip] windows_connectip_route_unavailable reason={safeReason}");
        OnLog($"[connect-ip] windows_legacy_fallback_blocked reason={safeReason}");
        SetMainStatus("CONNECT-IP маршрут недоступен");
        try { PowerHintBlock.Text = "CONNECT-IP маршрут недоступен"; } catch { }
        AppDialog.Warning(this, "CONNECT-IP route unavailable", $"CONNECT-IP route unavailable.\n\nreason={safeReason}");
        UpdateUi();
    }

    private async Task StartWindowsConnectIpWithMetadataAsync(WindowsConnectIpLaunchMetadata metadata, WindowsRouteSnapshotResponse initialSnapshot, string token, string clientInstanceId, string requestId)
    {
        // In safe mode the snapshot's session is released right away, so the server does not keep
        // an unused allocation.
        if (BlockVpnActionInSafeMode("start-connect-ip"))
        {
            await ReleaseWindowsConnectIpLaunchSessionAsync(metadata, "connect_ip_safe_mode_blocked");
            return;
        }
        ConnectButton.IsEnabled = false;
        AddLinkButton.IsEnabled = false;
        AddManualButton.IsEnabled = false;
        EditButton.IsEnabled = false;
        DeleteButton.IsEnabled = false;
        SetMainBusy(true, "Запускаю CONNECT-IP...");
        var launchFailureCode = "";

        try
        {
            // The service calls block with `GetResult` inside `Task.Run`, which keeps the window
            // responsive. Every status or log update from inside goes through `Dispatcher.Invoke`.
            await Task.Run(() =>
            {
                Dispatcher.Invoke(() => SetMainStatus("Проверяю системную службу..."));
                // The service gets 8000 ms to become ready. The thrown message depends on whether
                // the Windows service is installed at all.
                if (!_serviceClient.EnsureServiceReadyAsync(8000).GetAwaiter().GetResult())
                {
                    throw new Exception(_serviceClient.IsWindowsServiceInstalledAsync().GetAwaiter().GetResult()
                        ? "Служба drariZa не запущена. Переустановите клиент или запустите службу."
                        : "CONNECT-IP требует системную службу drariZa.");
                }

                Dispatcher.Invoke(() => SetMainStatus("Передаю CONNECT-IP маршрут службе..."));
                var response = _serviceClient.ConnectIpAsync(metadata, WindowsConnectIpStartupBudget.ClientTimeoutMs).GetAwaiter().GetResult();
                if (response is null)
                {
                    throw new Exception("Служба drariZa не ответила на CONNECT-IP запуск.");
                }
                // On rejection, the fallback coordinator gets the initial snapshot plus the error
                // code and message. If it returns new metadata, the start is retried exactly once
                // with it.
                if (!response.Ok)
                {
                    Dispatcher.Invoke(() => SetMainStatus("Запускаю CONNECT-IP..."));
                    var fallback = new WindowsConnectIpFallbackCoordinator(_windowsRouteSnapshotApi)
                        .TryContinueAsync(initialSnapshot, metadata, token, clientInstanceId, requestId, response.ErrorCode, response.Message)
                        .GetAwaiter().GetResult();
                    if (fallback.Ok && fallback.Metadata is not null)
                    {
                        // Assigning to the parameter inside the lambda also changes the outer
                        // variable. Activation, bookkeeping and release after `Task.Run` therefore
                        // all use the fallback metadata.
                        metadata = fallback.Metadata;
                        Dispatcher.Invoke(() =>
                        {
                            // The fallback session is recorded and persisted before the second
                            // service call, so a failure there still leaves its identity stored.
                            RememberWindowsConnectIpV2PendingSession(metadata);
                            SaveSettings();
                            OnLog($"[connect-ip] fallback_attempt_selected failure_class={fallback.FailureClass}");
                            SetMainStatus("Запускаю CONNECT-IP...");
                        });
                        response = _serviceClient.ConnectIpAsync(metadata, WindowsConnectIpStartupBudget.ClientTimeoutMs).GetAwaiter().GetResult();
                        if (response is null)
                        {
                            throw new Exception("Служба drariZa не ответила на резервный CONNECT-IP запуск.");
                        }
                    }
                    else
                    {
                        Dispatcher.Invoke(() => OnLog($"[connect-ip] fallback_not_selected reason={WindowsVpnLaunchPolicy.SafeReason(fallback.ErrorCode)}"));
                    }
                }

                // These cached service flags are written from the worker thread and read after
                // `Task.Run` completes.
                _serviceModeAvailable = true;
                _serviceIsRunning = response.IsRunning;
                _serviceActiveConfigDeviceId = response.ActiveConfigDeviceId;
                // This catches both an original rejection with no usable fallback and a rejected
                // fallback. The error code is kept for the recovery decision in the catch block.
                if (!response.Ok)
                {
                    launchFailureCode = response.ErrorCode ?? "";
                    throw new Exception($"drariZa Service вернул ошибку:\nerror_code={response.ErrorCode}\n{response.Message}");
                }
            });

            // After the worker finishes, the running check decides between success bookkeeping and
            // releasing the launch session. A V2 session is activated before the active config and
            // session are remembered.
            if (IsVpnRunningNow())
            {
                if (metadata.HasVpnSessionV2)
                {
                    await ActivateWindowsConnectIpV2SessionAsync(metadata);
                }
                SetMainStatus(_vpnRouteConflict ? "Подключено с конфликтом" : "VPN подключён");
                if (_trayIcon is not null)
                {
                    _trayIcon.Text = "drariZa: подключено";
                }
                RememberWindowsConnectIpActiveConfig(metadata);
                OnLog($"[state] VpnStarted route_mode=connect-ip active_config_device_id={metadata.DeviceId}");
                SaveSettings();
                await RememberWindowsConnectIpActiveSessionAsync(metadata);
                if (_serviceModeAvailable)
                {
                    // The detailed status check runs detached, so conflict detection does not
                    // delay the connected state.
                    _ = RefreshServiceDetailedStatusInBackgroundAsync();
                }
            }
            else
            {
                await ReleaseWindowsConnectIpLaunchSessionAsync(metadata, "connect_ip_start_not_running");
                SetMainStatus("CONNECT-IP не запущен");
                AppDialog.Warning(this, "CONNECT-IP", "Служба приняла Windows CONNECT-IP маршрут, но VPN не перешёл в active state.");
            }
        }
        catch (Exception ex)
        {
            // For a V2 session, cleanup depends on whether a tunnel came up. If one is running, it
            // is stopped, and a failed stop marks a release as pending so the next connect retries
            // it first. If none is running, the session is released directly.
            var v2CleanupHandled = false;
            if (metadata.HasVpnSessionV2)
            {
                if (IsVpnRunningNow())
                {
                    v2CleanupHandled = await StopVpnAsync("Останавливаю незавершённое подключение...");
                    if (!v2CleanupHandled)
                    {
                        MarkWindowsConnectIpV2ReleasePending();
                    }
                }
                else
                {
                    await ReleaseWindowsConnectIpLaunchSessionAsync(metadata, "connect_ip_start_failed");
                    v2CleanupHandled = true;
                }
            }
            // Cleanup happens before the session-expiry check, so an expired sign-in still
            // releases or marks the session before returning early.
            if (await HandleSessionExpiredAsync(ex))
            {
                return;
            }
            // Non-V2 metadata never sets the cleanup flag, so this releases every non-V2 launch
            // after the expiry check.
            if (!metadata.HasVpnSessionV2 && !v2CleanupHandled)
            {
                await ReleaseWindowsConnectIpLaunchSessionAsync(metadata, "connect_ip_start_failed");
            }
            _serviceIsRunning = false;
            _vpnRouteConflict = false;
            OnLog($"[connect-ip error] {ex.Message}");
            // When the user wants the VPN on and the service error code is recoverable, a recovery
            // failure is recorded instead of showing a dialog. Failures without a service error
            // code leave the code "" and take the dialog path.
            if (_appSettings.DesiredVpnOn && WindowsDesiredVpnRecoveryPolicy.IsRecoverableStartFailure(launchFailureCode))
            {
                OnLog($"[connect-ip] recoverable_start_failure desired_on=true error_code={WindowsVpnLaunchPolicy.SafeReason(launchFailureCode)}");
                SetMainStatus("Восстанавливаю VPN...");
                RecordDesiredVpnRecoveryFailure();
            }
            else
            {
                AppDialog.Warning(this, "CONNECT-IP", BuildFriendlyConnectError(ex));
                SetMainStatus("CONNECT-IP не запущен");
            }
        }
        finally
        {
            // Runs on both success and failure. `SetMainBusy(false)` followed by `UpdateUi`
            // recomputes the connect, edit and delete buttons that were disabled at the start.
            AddLinkButton.IsEnabled = true;
            AddManualButton.IsEnabled = true;
            SetMainBusy(false);
            UpdateUi();
        }
    }
}
