/*
 * Drives the window's side navigation rail and the account lifecycle. Pages switch through
 * SetActiveNav plus direct visibility toggles on each page, while the rail's expand and collapse
 * run as a timer animation that feeds ApplySidePanelFrame on every tick. Account state lives in
 * _appSettings: SaveClientAccount and SaveDeviceAccessSummary write it, CurrentClientToken reads
 * the protected token back, and ClearClientAccount wipes it along with API-issued profiles and the
 * support cache. The logout buttons and HandleSessionExpiredAsync all go through
 * LogoutAndClearAccountAsync, which stops the VPN before clearing local state. The other handlers
 * need a stored token for server features and render notification and admin-monitor responses as
 * plain dialog text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WpfStyle = System.Windows.Style;
using WpfVisibility = System.Windows.Visibility;
using WpfTimer = System.Windows.Threading.DispatcherTimer;

namespace drariZa;

public partial class MainWindow
{
    /// <summary>
    /// Renders one frame of the rail for a given column width, label progress and arrow angle.
    /// labelProgress is expected in 0..1: 0 is fully collapsed and 1 is fully expanded. Each
    /// assignment group is wrapped in its own try/catch, so one failing element does not block the
    /// others.
    /// </summary>
    void ApplySidePanelFrame(double width, double labelProgress, double arrowAngle)
    {
        try { SidePanelColumn.Width = new GridLength(width); } catch { }

        // При свёрнутой ленте всё равно остаётся узкая боковая колонка 42 px.
        // Оставляем глиф слева по центру, а текст показываем только когда панель раскрыта.
        double buttonWidth = 42 + (98 * labelProgress);
        try { NavHomeButton.Width = buttonWidth; } catch { }
        try { NavDevicesButton.Width = buttonWidth; } catch { }
        try { NavSupportButton.Width = buttonWidth; } catch { }
        try { NavServiceButton.Width = buttonWidth; } catch { }

        // The 0.01 threshold collapses labels at the very start of an expand and the very end of a
        // collapse. Without it, near-zero-width text blocks would still take part in layout.
        bool labelsVisible = labelProgress > 0.01;
        // Label width and left margin scale with progress. At 0.5 a label is 48 px wide with a 4
        // px left margin.
        double labelWidth = labelProgress > 0.01 ? 96 * labelProgress : 0;
        Thickness labelMargin = labelsVisible
            ? new Thickness(8 * labelProgress, 0, 0, 0)
            : new Thickness(0);
        Visibility labelVisibility = labelsVisible ? Visibility.Visible : Visibility.Collapsed;

        try
        {
            SidePanelHomeLabelBlock.Opacity = labelProgress;
            SidePanelDevicesLabelBlock.Opacity = labelProgress;
            SidePanelSupportLabelBlock.Opacity = labelProgress;
            SidePanelSettingsLabelBlock.Opacity = labelProgress;

            SidePanelHomeLabelBlock.Width = labelWidth;
            SidePanelDevicesLabelBlock.Width = labelWidth;
            SidePanelSupportLabelBlock.Width = labelWidth;
            SidePanelSettingsLabelBlock.Width = labelWidth;

            SidePanelHomeLabelBlock.Margin = labelMargin;
            SidePanelDevicesLabelBlock.Margin = labelMargin;
            SidePanelSupportLabelBlock.Margin = labelMargin;
            SidePanelSettingsLabelBlock.Margin = labelMargin;

            SidePanelHomeLabelBlock.Visibility = labelVisibility;
            SidePanelDevicesLabelBlock.Visibility = labelVisibility;
            SidePanelSupportLabelBlock.Visibility = labelVisibility;
            SidePanelSettingsLabelBlock.Visibility = labelVisibility;
        }
        catch { }

        // The arrow rotation is applied separately, so a missing transform does not undo the width
        // and label updates above.
        try { SidePanelArrowRotate.Angle = arrowAngle; } catch { }
    }

    /// <summary>
    /// Starts an animated expand or collapse. The flag is flipped immediately, so a second click
    /// during the animation reverses from wherever the rail currently is, not from the old target.
    /// </summary>
    void AnimateSidePanel(bool expand)
    {
        // Stopping the previous timer first keeps two animations from writing competing frames
        // into the same column.
        _sidePanelAnimationTimer?.Stop();
        _sidePanelExpanded = expand;

        // The animation starts from the live column width. A zero or NaN width, such as before the
        // first layout, falls back to the expanded width so the interpolation has a real starting
        // point.
        _sidePanelAnimationFrom = SidePanelColumn.Width.Value;
        if (_sidePanelAnimationFrom <= 0 || double.IsNaN(_sidePanelAnimationFrom))
            _sidePanelAnimationFrom = SidePanelExpandedWidth;

        _sidePanelAnimationTo = expand ? SidePanelExpandedWidth : SidePanelCollapsedWidth;
        _sidePanelArrowFrom = SidePanelArrowRotate.Angle;
        // 180 degrees points the arrow one way when expanded and 0 the other way when collapsed.
        // The start angle is read live, so interrupted animations turn smoothly.
        _sidePanelArrowTo = expand ? 180 : 0;
        _sidePanelAnimationStartedAt = DateTime.UtcNow;

        // A fresh DispatcherTimer is created for each animation. Its ticks run on the UI thread,
        // so the frame code can touch controls directly.
        _sidePanelAnimationTimer = new WpfTimer
        {
            Interval = TimeSpan.FromMilliseconds(15)
        };

        _sidePanelAnimationTimer.Tick += (_, _) =>
        {
            // Progress is based on wall-clock time since the start, not on counting ticks. A
            // delayed tick jumps ahead instead of stretching the animation.
            double elapsedMs = (DateTime.UtcNow - _sidePanelAnimationStartedAt).TotalMilliseconds;
            const double durationMs = SidePanelAnimationMs;

            double eased = EaseSidePanel(elapsedMs / durationMs);

            double width = _sidePanelAnimationFrom + ((_sidePanelAnimationTo - _sidePanelAnimationFrom) * eased);
            // Label progress comes from how far the width is above the collapsed width, with 96 px
            // as the full label range. A width 48 px above collapsed gives progress 0.5.
            double labelProgress = (width - SidePanelCollapsedWidth) / 96;
            double arrowAngle = _sidePanelArrowFrom + ((_sidePanelArrowTo - _sidePanelArrowFrom) * eased);

            ApplySidePanelFrame(width, labelProgress, arrowAngle);

            // On the tick at or past the duration, the timer stops and one exact final frame is
            // applied. This snaps width, arrow and labels to their targets, with progress exactly
            // 1 or 0, so easing overshoot or rounding leaves no stray values.
            if (elapsedMs >= durationMs)
            {
                _sidePanelAnimationTimer?.Stop();
                ApplySidePanelFrame(_sidePanelAnimationTo, expand ? 1 : 0, _sidePanelArrowTo);
            }
        };

        _sidePanelAnimationTimer.Start();
    }

    void SidePanelToggleButton_Click(object sender, RoutedEventArgs e)
    {
        AnimateSidePanel(!_sidePanelExpanded);
    }

    /// <summary>
    /// Marks one rail entry as active by key and resets the others to the normal style. An unknown
    /// key leaves every button normal. If a style resource cannot be found, FindResource throws,
    /// the catch swallows it, and no style is changed.
    /// </summary>
    void SetActiveNav(string key)
    {
        try
        {
            var normal = (WpfStyle)FindResource("SideRailButton");
            var active = (WpfStyle)FindResource("SideRailButtonActive");

            NavHomeButton.Style = key == "home" ? active : normal;
            NavAddButton.Style = key == "add" ? active : normal;
            NavDevicesButton.Style = key == "devices" ? active : normal;
            NavSupportButton.Style = key == "support" ? active : normal;
            NavAccountButton.Style = key == "account" ? active : normal;
            NavServiceButton.Style = key == "service" ? active : normal;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shows the home page and collapses every other page. Each visibility change is guarded
    /// separately, so one missing element does not leave the rest half-switched.
    /// </summary>
    void ShowHomePage()
    {
        try { UserMenuPopup.IsOpen = false; } catch { }
        SetActiveNav("home");
        try { HomePage.Visibility = WpfVisibility.Visible; } catch { }
        try { AccountPage.Visibility = WpfVisibility.Collapsed; } catch { }
        try { ServicePage.Visibility = WpfVisibility.Collapsed; } catch { }
        try { DevicesPage.Visibility = WpfVisibility.Collapsed; } catch { }
        try { AddPage.Visibility = WpfVisibility.Collapsed; } catch { }
        try { SupportPage.Visibility = WpfVisibility.Collapsed; } catch { }
        try { DevicesPage.Visibility = WpfVisibility.Collapsed; } catch { }
        // These two popup closes are not guarded, so an exception here reaches the caller.
        ProfilePopup.IsOpen = false;
        DiagnosticsPopup.IsOpen = false;
    }

    /// <summary>
    /// Switches the window to the account page, refreshes the locally cached account view, and
    /// opens CabinetHomeUrl in the system's default handler. The method does no real asynchronous
    /// work and finishes once those steps are done.
    /// </summary>
    async Task ShowAccountPageAsync()
    {
        SetActiveNav("account");
        try { HomePage.Visibility = WpfVisibility.Collapsed; } catch { }
        try { AccountPage.Visibility = WpfVisibility.Visible; } catch { }
        try { ServicePage.Visibility = WpfVisibility.Collapsed; } catch { }
        try { DevicesPage.Visibility = WpfVisibility.Collapsed; } catch { }
        try { AddPage.Visibility = WpfVisibility.Collapsed; } catch { }
        try { SupportPage.Visibility = WpfVisibility.Collapsed; } catch { }
        ProfilePopup.IsOpen = false;
        DiagnosticsPopup.IsOpen = false;

        RefreshLocalAccountView();
        // UseShellExecute = true lets the OS open the address with its registered handler. Without
        // it, Process.Start would try to run the string as an executable and fail.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(CabinetHomeUrl) { UseShellExecute = true });
        await Task.CompletedTask;
    }

    void OpenCabinetSiteButton_Click(object sender, RoutedEventArgs e)
    {
        // Opens a fixed cabinet address through the shell, in the same way as
        // ShowAccountPageAsync.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://cabinet.example/cabinet/home") { UseShellExecute = true });
    }

    /// <summary>
    /// Asks the server to send an email confirmation letter. Without a stored token it starts the
    /// login flow instead and returns.
    /// </summary>
    async void EmailVerificationSendButton_Click(object sender, RoutedEventArgs e)
    {
        var token = CurrentClientToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            await LoginClientAccountAsync();
            return;
        }

        try
        {
            // The button is disabled and relabelled for the duration of the request to block
            // repeated sends. The finally block restores it on success, on "already verified" and
            // on failure.
            EmailVerificationSendButton.IsEnabled = false;
            EmailVerificationSendButton.Content = "Отправляем...";
            var response = await _clientApi.SendEmailVerificationAsync(token);
            // If the server reports the address as already verified, the local flags are corrected
            // and saved, and the UI is refreshed so any verification prompts go away.
            if (response.AlreadyVerified)
            {
                _appSettings.ClientApiEmailVerified = true;
                _appSettings.ClientApiNeedsEmailVerification = false;
                SaveSettings();
                UpdateUi();
                AppDialog.Info(this, "Email подтверждён", "Email уже подтверждён.");
            }
            else
            {
                AppDialog.Info(this, "Email", "Письмо подтверждения отправлено. Проверьте почту.");
            }
        }
        catch (Exception ex)
        {
            AppDialog.Warning(this, "Email", ex.Message);
        }
        finally
        {
            EmailVerificationSendButton.Content = "Отправить письмо";
            EmailVerificationSendButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Fills the user popup from cached settings only, with no server call. Errors are swallowed,
    /// so a failed fill leaves the previous texts in place.
    /// </summary>
    void RefreshUserMenu()
    {
        try
        {
            var name = string.IsNullOrWhiteSpace(_appSettings.ClientApiDisplayName)
                ? (_appSettings.ClientApiEmail ?? AutostartValueName)
                : _appSettings.ClientApiDisplayName;
            var email = _appSettings.ClientApiEmail ?? "не выполнен вход";
            UserMenuNameBlock.Text = string.IsNullOrWhiteSpace(name) ? AutostartValueName : name;
            UserMenuEmailBlock.Text = email;
            // The "0.##" format keeps at most two decimals and drops trailing zeros: 100 shows as
            // "100" and 99.5 as "99.5".
            UserMenuBalanceBlock.Text = _appSettings.ClientApiBalanceRub.ToString("0.##") + " ₽";
        }
        catch
        {
        }
    }

    /// <summary>
    /// Without a token, the menu button starts login instead of opening the popup. With one, it
    /// refreshes the menu texts and toggles the popup.
    /// </summary>
    async void UserMenuButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(CurrentClientToken()))
        {
            await LoginClientAccountAsync();
            return;
        }

        RefreshUserMenu();
        UserMenuPopup.IsOpen = !UserMenuPopup.IsOpen;
    }

    /// <summary>
    /// Logs out, with a VPN disconnect, and immediately offers login for another account. A false
    /// result means the user cancelled or the app is closing, so login is skipped. The finally
    /// block still clears the busy overlay.
    /// </summary>
    async void SwitchUserButton_Click(object sender, RoutedEventArgs e)
    {
        UserMenuPopup.IsOpen = false;
        SetMainBusy(true, "Выходим из аккаунта...");
        try
        {
            if (!await LogoutAndClearAccountAsync(disconnectVpn: true)) return;
            UpdateUi();
            await LoginClientAccountAsync();
        }
        finally
        {
            SetMainBusy(false);
        }
    }

    /// <summary>
    /// Same logout path as switching users, but it ends on the home page with a confirmation dialog
    /// instead of a new login.
    /// </summary>
    async void LogoutUserButton_Click(object sender, RoutedEventArgs e)
    {
        UserMenuPopup.IsOpen = false;
        SetMainBusy(true, "Выходим из аккаунта...");
        try
        {
            if (!await LogoutAndClearAccountAsync(disconnectVpn: true)) return;
            ShowHomePage();
            UpdateUi();
            AppDialog.Info(this, "Аккаунт", "Вы вышли из аккаунта.");
        }
        finally
        {
            SetMainBusy(false);
        }
    }

    void UserSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        UserMenuPopup.IsOpen = false;
        ShowServicePage();
        AppDialog.Info(this, "Настройки", "Персональные настройки пользователя добавим в следующей версии.");
    }

    void ExitAppButton_Click(object sender, RoutedEventArgs e)
    {
        UserMenuPopup.IsOpen = false;
        ExitApp();
    }

    /// <summary>
    /// Opens the account page only after RequireClientAccountAsync succeeds. Otherwise it returns
    /// to home so no page stays selected without an account behind it.
    /// </summary>
    async void AccountButton_Click(object sender, RoutedEventArgs e)
    {
        var ok = await RequireClientAccountAsync("личный кабинет");
        if (!ok)
        {
            ShowHomePage();
            return;
        }
        await ShowAccountPageAsync();
    }

    /// <summary>
    /// The token is kept only in protected form in settings. Callers treat a blank result as "not
    /// signed in".
    /// </summary>
    string CurrentClientToken()
    {
        return TokenProtector.Unprotect(_appSettings.ClientApiTokenProtected);
    }

    /// <summary>
    /// Removes every trace of the signed-in account from settings: identity, balance, device
    /// summary and the selected-device cache. It then clears dependent UI and saves once at the
    /// end.
    /// </summary>
    void ClearClientAccount()
    {
        _appSettings.ClientApiTokenProtected = null;
        _appSettings.ClientApiUserId = 0;
        _appSettings.ClientApiEmail = null;
        _appSettings.ClientApiDisplayName = null;
        _appSettings.ClientApiEmailVerified = false;
        _appSettings.ClientApiEmailVerifiedAt = null;
        _appSettings.ClientApiNeedsEmailVerification = false;
        _appSettings.ClientApiBalanceRub = 0;
        _appSettings.ClientApiDevicesCount = 0;
        _appSettings.ClientApiActiveDevicesCount = 0;
        _appSettings.ClientApiIsPro = false;
        _appSettings.ClientApiProUntil = null;
        _appSettings.ClientApiLastDeviceTitle = null;
        _appSettings.ClientApiLastAccessIsActive = false;
        _appSettings.ClientApiLastAccessRemainingDays = 0;
        _appSettings.ClientApiSelectedDeviceId = 0;
        _appSettings.ClientApiSelectedDeviceName = null;
        _appSettings.ClientApiSelectedDeviceStatus = null;
        _appSettings.ClientApiSelectedDeviceRemainingDays = 0;
        _appSettings.ClientApiSelectedDeviceRemainingSeconds = 0;
        _appSettings.ClientApiSelectedDeviceConfigCached = false;
        _appSettings.ClientApiSelectedDeviceConfigDeviceId = 0;
        ClearWindowsConnectIpActiveSessionState();

        // Profiles with a positive ClientDeviceId came from the account's devices and are removed;
        // other profiles are kept. The list is copied first because removing items from _profiles
        // while enumerating it would throw.
        var apiProfiles = _profiles.Where(p => p.ClientDeviceId > 0).ToList();
        foreach (var profile in apiProfiles)
            _profiles.Remove(profile);
        // The settings copy is rebuilt from what remains, so the saved profile list no longer
        // holds the removed device profiles.
        _appSettings.Profiles = _profiles.ToList();

        _appSettings.SelectedProfileId = "";
        try { ProfilesList.SelectedItem = null; } catch { }
        try { QuickProfilesList.SelectedItem = null; } catch { }
        ClearSupportCache();
        RefreshHomeDeviceSelector(Array.Empty<ClientDevice>());
        RefreshProfileList();
        SaveSettings();
    }


    /// <summary>
    /// Resets the cached support contact data and the chat state, then refills the support form
    /// from the now-empty settings. Resetting _lastSupportMessageId to 0 means message tracking
    /// starts over for the next account.
    /// </summary>
    void ClearSupportCache()
    {
        _appSettings.SupportFullName = null;
        _appSettings.SupportPhone = null;
        _appSettings.SupportTelegramUsername = null;
        _appSettings.SupportPhoneVerified = false;
        _appSettings.SupportTelegramVerified = false;
        _supportProfileEditing = false;
        _lastSupportMessageId = 0;
        try { SupportMessagesPanel.Children.Clear(); } catch { }
        try { SupportMessageBox.Text = ""; } catch { }
        try { FillSupportProfileFromSettings(); } catch { }
        try { UpdateSupportProfileMode(); } catch { }
    }

    /// <summary>
    /// Returns true only when local account state was cleared. The token is read first because
    /// ClearClientAccount deletes it.
    /// </summary>
    async Task<bool> LogoutAndClearAccountAsync(bool disconnectVpn)
    {
        var token = CurrentClientToken();
        // When the VPN is still running, it must stop before the account is cleared.
        if (disconnectVpn && IsVpnRunningNow())
        {
            var stopped = await StopVpnAsync("Отключаю VPN перед выходом...");
            // The loop repeats until a stop succeeds or the user leaves it. Primary retries the
            // stop. Secondary closes the app and returns false. Any other choice, such as cancel
            // or a closed dialog, keeps the account, sets a status and returns false.
            while (!stopped)
            {
                var retryChoice = AppDialog.Choice(
                    this,
                    "VPN ещё работает",
                    "Не удалось корректно отключить VPN перед выходом. Повторите отключение или закройте drariZa принудительно, чтобы не оставить смешанное состояние аккаунта.",
                    "Повторить отключение",
                    "Закрыть принудительно",
                    "Отмена");

                if (retryChoice == AppDialogChoice.Primary)
                {
                    stopped = await StopVpnAsync("Повторяю отключение VPN...");
                    continue;
                }

                if (retryChoice == AppDialogChoice.Secondary)
                {
                    ExitApp();
                    return false;
                }

                SetMainStatus("Выход отменён: VPN ещё работает");
                return false;
            }
        }

        // The server logout is best effort. Any exception is ignored, so the local logout still
        // happens offline or when the session has already expired on the server.
        if (!string.IsNullOrWhiteSpace(token))
        {
            try
            {
                await _clientApi.LogoutAsync(token);
            }
            catch
            {
                // Locally clear the account even if the network logout fails.
            }
        }

        ClearClientAccount();
        ClearActiveConfig();
        SaveSettings();
        return true;
    }

    /// <summary>
    /// Only a ClientApiException with status 401 counts as an expired session. Other API errors,
    /// including 403, are left to the caller.
    /// </summary>
    static bool IsSessionExpiredException(Exception ex)
    {
        return ex is ClientApiException apiEx && apiEx.StatusCode == 401;
    }

    /// <summary>
    /// Returns false when the error is not an expired session, so the caller can show its own
    /// message. Returns true when the error was handled here, even if the logout was cancelled.
    /// </summary>
    async Task<bool> HandleSessionExpiredAsync(Exception ex)
    {
        if (!IsSessionExpiredException(ex)) return false;
        // Reentrancy guard: if several requests fail with 401 at once, only the first runs the
        // logout and login sequence. The others report the error as handled and return quietly.
        // The flag is reset in finally, even if a step throws.
        if (_handlingSessionExpired) return true;
        _handlingSessionExpired = true;
        try
        {
            SetMainStatus("Сессия истекла, войдите снова");
            try { SupportStatusBlock.Text = "Сессия истекла, войдите снова."; } catch { }
            try { ShowSupportToast("Сессия истекла, войдите снова", 2200); } catch { }

            if (!await LogoutAndClearAccountAsync(disconnectVpn: true)) return true;
            ShowHomePage();
            UpdateUi();
            AppDialog.Warning(this, "Сессия истекла", "Сессия истекла, войдите снова.");
            await LoginClientAccountAsync();
        }
        finally
        {
            _handlingSessionExpired = false;
        }
        return true;
    }

    /// <summary>
    /// Stores the token in protected form. Profile fields are updated only when a user object is
    /// supplied; a null user keeps the previously cached profile and replaces only the token.
    /// </summary>
    void SaveClientAccount(string token, ClientUser? user)
    {
        _appSettings.ClientApiTokenProtected = TokenProtector.Protect(token);

        if (user is not null)
        {
            _appSettings.ClientApiUserId = user.Id;
            _appSettings.ClientApiEmail = user.Email;
            _appSettings.ClientApiDisplayName = user.DisplayName;
            _appSettings.ClientApiEmailVerified = user.EmailVerified;
            _appSettings.ClientApiEmailVerifiedAt = user.EmailVerifiedAt;
            _appSettings.ClientApiNeedsEmailVerification = user.NeedsEmailVerification;
            _appSettings.ClientApiBalanceRub = user.BalanceRub;
            _appSettings.ClientApiDevicesCount = user.DevicesCount;
            _appSettings.ClientApiActiveDevicesCount = user.ActiveDevicesCount;
            _appSettings.ClientApiIsPro = user.IsPro;
            _appSettings.ClientApiProUntil = user.ProUntil;
        }

        SaveSettings();
    }


    /// <summary>
    /// Caches a summary of the account's devices and picks which device counts as selected.
    /// updateCounts = false keeps the stored total and active counts unchanged.
    /// </summary>
    void SaveDeviceAccessSummary(IEnumerable<ClientDevice> devices, bool updateCounts = true)
    {
        var list = devices.ToList();
        var selected = list.FirstOrDefault(d => d.Id == _appSettings.ClientApiSelectedDeviceId);
        // The fallback device is the first one that is active or has a config available, otherwise
        // simply the first device. It is null only when the list is empty.
        var active = list.FirstOrDefault(d => d.IsActive || d.ConfigAvailable) ?? list.FirstOrDefault();

        if (updateCounts)
        {
            _appSettings.ClientApiDevicesCount = list.Count;
            _appSettings.ClientApiActiveDevicesCount = list.Count(d => d.IsActive);
        }

        // An empty device list clears the last-access and selected-device fields and saves.
        if (active is null)
        {
            _appSettings.ClientApiLastDeviceTitle = null;
            _appSettings.ClientApiLastAccessIsActive = false;
            _appSettings.ClientApiLastAccessRemainingDays = 0;
            _appSettings.ClientApiSelectedDeviceId = 0;
            _appSettings.ClientApiSelectedDeviceName = null;
            _appSettings.ClientApiSelectedDeviceStatus = null;
            _appSettings.ClientApiSelectedDeviceRemainingDays = 0;
            _appSettings.ClientApiSelectedDeviceRemainingSeconds = 0;
            UpdateSelectedDeviceCacheState();
            SaveSettings();
            return;
        }

        // A stored selection that still appears in the list is kept. When none is stored or the
        // stored ID is gone, the fallback device becomes the selection. Example: devices 5
        // (inactive, no config) and 7 (active) with stored ID 9 select 7; with stored ID 5, device
        // 5 stays selected although it is inactive.
        var target = selected;
        if (target is null && (_appSettings.ClientApiSelectedDeviceId <= 0 || list.All(d => d.Id != _appSettings.ClientApiSelectedDeviceId)))
            target = active;
        if (target is not null)
            RememberSelectedDevice(target, null);
        else
            UpdateSelectedDeviceCacheState();

        SaveSettings();
    }

    /// <summary>
    /// Refreshes the cabinet data from the server before showing the account page. The account
    /// check runs again after the refresh because the refresh can end the session and leave no
    /// account to show.
    /// </summary>
    async Task ShowAccountAsync()
    {
        var ok = await RequireClientAccountAsync("аккаунт");
        if (!ok)
        {
            ShowHomePage();
            return;
        }

        await RefreshClientCabinetAsync();
        var refreshed = await RequireClientAccountAsync("аккаунт");
        if (!refreshed)
        {
            ShowHomePage();
            return;
        }

        SetActiveNav("account");
        try { HomePage.Visibility = WpfVisibility.Collapsed; } catch { }
        // Unlike HomePage, these visibility and popup changes are outside the try/catch, so a
        // failure here reaches the caller.
        AccountPage.Visibility = WpfVisibility.Visible;
        ServicePage.Visibility = WpfVisibility.Collapsed;
        DevicesPage.Visibility = WpfVisibility.Collapsed;
        AddPage.Visibility = WpfVisibility.Collapsed;
        SupportPage.Visibility = WpfVisibility.Collapsed;
        ProfilePopup.IsOpen = false;
        DiagnosticsPopup.IsOpen = false;
        try
        {
            AccountEmailBlock.Text = _appSettings.ClientApiEmail ?? "Вход выполнен";
            AccountNameBlock.Text = string.IsNullOrWhiteSpace(_appSettings.ClientApiDisplayName) ? "Клиент drariZa" : _appSettings.ClientApiDisplayName;
            AccountBalanceBlock.Text = _appSettings.ClientApiBalanceRub.ToString("0.##") + " ₽";
            // The devices line reads "total / активных N" when any devices exist, or "0"
            // otherwise.
            AccountDevicesBlock.Text = _appSettings.ClientApiDevicesCount > 0
                ? _appSettings.ClientApiDevicesCount.ToString() + " / активных " + _appSettings.ClientApiActiveDevicesCount.ToString()
                : "0";
            // For a non-ruble preferred currency, the balance is reformatted from its ruble value.
            // A positive daily spend forecast is appended to the devices line, for example "3 /
            // активных 1 · ~ <amount> в день".
            int accountCurrency = _appSettings.ClientApiPreferredCurrency;
            if (accountCurrency != Sap.Core.Api.ClientApiBillingCurrencies.Rub)
            {
                AccountBalanceBlock.Text = Sap.Core.Api.ClientApiBillingCurrencies.FormatMoneyFromRub(
                    _appSettings.ClientApiBalanceRub,
                    accountCurrency
                );
                decimal forecast = _appSettings.ClientApiDailyBurnForecastRub;
                if (forecast > 0)
                {
                    string info = $" · ~ {Sap.Core.Api.ClientApiBillingCurrencies.FormatMoneyFromRub(forecast, accountCurrency)} в день";
                    // If the devices text is blank, the forecast is dropped and the text becomes
                    // empty; otherwise the forecast is appended after it.
                    AccountDevicesBlock.Text = (string.IsNullOrWhiteSpace(AccountDevicesBlock.Text) ? null : AccountDevicesBlock.Text + info) ?? "";
                }
            }
            UpdateUi();
            SetMainStatus("Данные аккаунта загружены");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shows the registration dialog modally. Anything other than a confirmed result aborts with no
    /// server call.
    /// </summary>
    async Task RegisterClientAccountAsync()
    {
        var dlg = new RegisterWindow(_appSettings.ClientApiEmail ?? "")
        {
            Owner = this
        };

        var result = dlg.ShowDialog();
        if (result != true) return;

        try
        {
            StatusBlock.Text = "Создаю аккаунт...";
            // The machine name is sent along with the credentials. A missing access token is
            // stored as an empty string.
            var response = await _clientApi.RegisterAsync(dlg.Email, dlg.Password, dlg.DisplayName, Environment.MachineName);
            SaveClientAccount(response.AccessToken ?? "", response.User);
            // The dashboard is refreshed before the success dialog so that the balance it shows
            // comes from the server.
            await RefreshDashboardAsync(false);
            ShowHomePage();
            AppDialog.Info(this, "Аккаунт создан", "Аккаунт создан.\n\nБаланс получен с сервера: " + _appSettings.ClientApiBalanceRub.ToString("0.##") + " ₽.\n\nЕсли доступ ещё не активен, пополните баланс и нажмите “Включить”.");
        }
        catch (Exception ex)
        {
            StatusBlock.Text = "Ошибка регистрации";
            AppDialog.Warning(this, "Регистрация", ex.Message);
        }
        finally
        {
            // UpdateUi runs in finally, so the window reflects the outcome after a success and
            // after a failure.
            UpdateUi();
        }
    }

    /// <summary>
    /// Maps a login failure to one user-facing message, checked in order. An API exception's own
    /// UserMessage wins. Timeouts and HTTP transport errors mean no connection. After that come
    /// substring checks on the message text, for example a message containing "404" gives "account
    /// not found".
    /// </summary>
    static string FriendlyLoginError(Exception ex)
    {
        if (ex is ClientApiException apiEx)
            return apiEx.UserMessage;

        if (ex is TaskCanceledException || ex is HttpRequestException)
            return "Нет соединения с сервером";

        var text = ex.Message ?? "";
        if (text.Contains("401") || text.Contains("403"))
            return "Неверный email или пароль";

        if (text.Contains("404"))
            return "Аккаунт не найден";

        if (text.Contains("500") || text.Contains("502") || text.Contains("503"))
            return "Сервер временно недоступен";

        // A case-insensitive check for the stem of the Russian word for devices catches failures
        // that occur while loading the device list after login.
        if (text.Contains("устрой", StringComparison.OrdinalIgnoreCase))
            return "Не удалось получить список устройств";

        return "Не удалось выполнить вход. Проверьте данные и попробуйте ещё раз.";
    }

    async void AddLinkButton_Click(object sender, RoutedEventArgs e)
    {
        ShowHomePage();
        await ImportDeviceFromApiAsync();
    }

    void AddManualButton_Click(object sender, RoutedEventArgs e)
    {
        AddManualProfile();
    }

    /// <summary>
    /// One button toggles the VPN: if it is running now it is stopped, otherwise a connection is
    /// requested.
    /// </summary>
    async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        if (IsVpnRunningNow())
        {
            StopVpn();
            return;
        }

        await RequestVpnOnAsync();
    }


    async void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await RunManualUpdateCheckAsync();
        }
        catch (Exception ex)
        {
            AppDialog.Warning(this, "Обновления", ex.Message);
        }
    }

    /// <summary>
    /// Loads up to 30 notifications and shows them as a text dialog. Without a token it shows a
    /// sign-in hint instead of calling the server.
    /// </summary>
    async void NotificationsButton_Click(object sender, RoutedEventArgs e)
    {
        var token = CurrentClientToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            AppDialog.Info(this, "Уведомления", "Войдите в аккаунт, чтобы увидеть уведомления.");
            return;
        }

        try
        {
            SetMainBusy(true, "Загружаю уведомления...");
            var response = await _notificationsApi.FetchAsync(token, 30);
            AppDialog.Info(this, "Уведомления", BuildNotificationsDialogText(response));
        }
        catch (Exception ex)
        {
            // An expired session is handled by the shared logout and login flow, which shows its
            // own dialogs, so the generic warning is skipped.
            if (await HandleSessionExpiredAsync(ex))
                return;
            AppDialog.Warning(this, "Уведомления", "Не удалось загрузить уведомления.\n\n" + ex.Message);
        }
        finally
        {
            SetMainBusy(false);
        }
    }

    void RoutingPreviewButton_Click(object sender, RoutedEventArgs e)
    {
        AppDialog.Info(this, "Проверка маршрутизации", BuildRoutingDryRunDialogText());
    }

    /// <summary>
    /// Reads the admin monitor status and shows it both inline and in a dialog. The [monitor] log
    /// markers record start, success with host and node counts, and failure.
    /// </summary>
    async void AdminMonitorButton_Click(object sender, RoutedEventArgs e)
    {
        var token = CurrentClientToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            try { MonitorStatusSummaryBlock.Text = "Монитор доступен только администратору. Сейчас вход не выполнен."; } catch { }
            AppDialog.Info(this, "Мониторинг", "Войдите под админ-аккаунтом, чтобы открыть read-only мониторинг.");
            return;
        }

        try
        {
            OnLog("[monitor] MONITOR_STATUS_START");
            try { MonitorStatusSummaryBlock.Text = "Загружаю мониторинг..."; } catch { }
            SetMainBusy(true, "Загружаю мониторинг...");
            var response = await _adminMonitorApi.StatusAsync(token);
            var text = BuildAdminMonitorDialogText(response);
            try { MonitorStatusSummaryBlock.Text = BuildAdminMonitorInlineSummary(response); } catch { }
            OnLog("[monitor] MONITOR_STATUS_OK overall=" + SafeSingleLine(response.Overall, 40) + " hosts=" + response.Hosts.Count.ToString() + " nodes=" + response.Nodes.Count.ToString());
            AppDialog.Info(this, "Мониторинг", text);
        }
        catch (Exception ex)
        {
            if (await HandleSessionExpiredAsync(ex))
                return;

            // The short error text goes to the inline block, and the dialog adds the raw exception
            // message below it.
            var short_text = BuildAdminMonitorErrorText(ex);
            try { MonitorStatusSummaryBlock.Text = short_text; } catch { }
            OnLog("[monitor] MONITOR_STATUS_FAILED " + SafeSingleLine(ex.Message, 160));
            AppDialog.Warning(this, "Мониторинг", short_text + "\n\n" + ex.Message);
        }
        finally
        {
            SetMainBusy(false);
        }
    }

    /// <summary>
    /// Builds the notifications dialog text: an unread-count header, then at most 8 entries, each
    /// with a title line, an optional body and an optional creation time.
    /// </summary>
    static string BuildNotificationsDialogText(ClientNotificationsResponse response)
    {
        var builder = new List<string>();
        builder.Add("Непрочитано: " + response.UnreadCount.ToString());
        if (response.Items.Count == 0)
        {
            builder.Add("");
            builder.Add("Новых уведомлений нет.");
            return string.Join(Environment.NewLine, builder);
        }

        builder.Add("");
        foreach (var item in response.Items.Take(8))
        {
            // A blank ReadAt marks an item as unread with a bullet; read items get a check mark.
            var mark = string.IsNullOrWhiteSpace(item.ReadAt) ? "•" : "✓";
            builder.Add(mark + " " + SafeSingleLine(item.Title, 72));
            // The body is passed through DiagnosticsBundle.Redact before it is shortened to 120
            // characters.
            var bodyText = SafeSingleLine(DiagnosticsBundle.Redact(item.Body ?? ""), 120);
            if (!string.IsNullOrWhiteSpace(bodyText))
                builder.Add("  " + bodyText);
            if (!string.IsNullOrWhiteSpace(item.CreatedAt))
                builder.Add("  " + item.CreatedAt);
        }

        // A footer notes the cut when more than 8 items came back: with 11 items, 8 are listed and
        // the footer names 11.
        if (response.Items.Count > 8)
        {
            builder.Add("");
            builder.Add("Показаны первые 8 уведомлений из " + response.Items.Count.ToString() + ".");
        }

        return string.Join(Environment.NewLine, builder);
    }


    /// <summary>
    /// Builds a read-only status report for the dialog. Host entries, with checks and metrics, are
    /// preferred. The simpler node list is used only when no hosts came back. With neither, the
    /// text ends early with an "unavailable" line and no summary.
    /// </summary>
    static string BuildAdminMonitorDialogText(AdminMonitorStatusResponse status)
    {
        var builder = new List<string>();
        builder.Add("Read-only режим: действия мониторинга отсюда не запускаются.");
        builder.Add("Общий статус: " + SafeSingleLine(status.Overall, 48));
        // When UpdatedAt is missing, an empty line is still added, so the layout keeps the same
        // number of header lines.
        builder.Add(string.IsNullOrWhiteSpace(status.UpdatedAt) ? "" : "Обновлено: " + status.UpdatedAt);
        builder.Add("");

        // The reported count is the larger of the host and node list sizes, because either list
        // may be the one the server filled.
        var nodeCount = Math.Max(status.Hosts.Count, status.Nodes.Count);
        builder.Add("Узлы: " + nodeCount.ToString());

        if (status.Hosts.Count > 0)
        {
            foreach (var host in status.Hosts.Take(8))
            {
                builder.Add("");
                builder.Add(FormatMonitorStatusIcon(host.Status) + " " + SafeSingleLine(host.Id, 42)
                    + (string.IsNullOrWhiteSpace(host.Role) ? "" : " · " + SafeSingleLine(host.Role, 42))
                    + " · " + SafeSingleLine(host.Status, 32));

                // Each host lists up to 8 checks chosen by ImportantMonitorChecks, with each value
                // converted from JSON to text.
                foreach (var check in ImportantMonitorChecks(host.Checks).Take(8))
                    builder.Add("  " + SafeSingleLine(check.Name, 44) + ": " + SafeSingleLine(JsonValueToText(check.Value), 44));

                var metricsText = FormatMonitorMetrics(host.Metrics);
                if (!string.IsNullOrWhiteSpace(metricsText))
                    builder.Add("  " + metricsText);
            }
        }
        else if (status.Nodes.Count > 0)
        {
            foreach (var node in status.Nodes.Take(8))
            {
                builder.Add("- " + SafeSingleLine(node.Code, 40) + ": " + SafeSingleLine(node.Status, 40)
                    + (string.IsNullOrWhiteSpace(node.Message) ? "" : " · " + SafeSingleLine(node.Message, 90))
                    + (string.IsNullOrWhiteSpace(node.CheckedAt) ? "" : " · " + node.CheckedAt));
            }
        }
        else
        {
            builder.Add("Монитор временно недоступен: backend не вернул узлы.");
            return string.Join(Environment.NewLine, builder);
        }

        AppendMonitorSummary(builder, status.Summary);

        // Entries beyond the first 8 are summed up in one line: 10 hosts give "…и ещё 2.".
        var remaining = nodeCount - 8;
        if (remaining > 0)
            builder.Add("…и ещё " + remaining.ToString() + ".");

        return string.Join(Environment.NewLine, builder);
    }

    /// <summary>
    /// Builds a two-line status for the inline block: the overall status with an optional update
    /// time, then up to 3 hosts as "id:status" joined by " · ", shortened to 140 characters.
    /// </summary>
    static string BuildAdminMonitorInlineSummary(AdminMonitorStatusResponse status)
    {
        var nodesLine = status.Hosts.Count > 0
            ? string.Join(" · ", status.Hosts.Take(3).Select(h => h.Id + ":" + h.Status))
            : "узлы не вернулись";
        return "Общий статус: " + SafeSingleLine(status.Overall, 36)
            + (string.IsNullOrWhiteSpace(status.UpdatedAt) ? "" : " · " + status.UpdatedAt)
            + Environment.NewLine
            + SafeSingleLine(nodesLine, 140);
    }
}
