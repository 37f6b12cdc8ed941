/*
 * Drives the main window's home device picker, the simple-connect access flow, VPN session plan
 * changes, balance top-up, and the PRO-only profile and diagnostics tools.
 * RefreshHomeDeviceSelector rebuilds the device option lists and picks a device for the home card.
 * The picker and list handlers then send the user's choice through SelectHomeDeviceOptionAsync,
 * which stores the selection and imports that device's settings. The flag
 * _updatingHomeDeviceSelection is shared state: the selector sets it while it rebuilds, and the UI
 * handlers ignore events while it is set. Most actions first make sure a client token exists,
 * prompting a login when it is missing, and stop quietly if there is still no token.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace drariZa;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds both option collections from the given devices and chooses which device the home
    /// card shows. Sorting puts active devices first, because ordering a bool descending places
    /// true before false, and sorts by title within each group. _homeDeviceOptions holds only
    /// device entries. _homeDevicePickerOptions adds section headers and an optional "add device"
    /// entry for the popup list.
    /// </summary>
    private void RefreshHomeDeviceSelector(IEnumerable<ClientDevice> devices)
    {
        // Set for the whole rebuild so selection and click handlers return early while the
        // collections change; the finally block clears it even if something throws.
        _updatingHomeDeviceSelection = true;
        try
        {
            var currentClientToken = CurrentClientToken();
            var sortedDevices = devices
                .OrderByDescending(IsHomeDeviceActive)
                .ThenBy(d => BuildHomeDeviceTitle(d))
                .ToList();

            _homeDeviceOptions.Clear();
            _homeDevicePickerOptions.Clear();
            foreach (var device in sortedDevices)
            {
                var option = new HomeDeviceOption
                {
                    Device = device,
                    Title = BuildHomeDeviceTitle(device),
                    Subtitle = HomeDeviceStatusLine(device)
                };

                _homeDeviceOptions.Add(option);
            }

            // Both filters keep the sorted order, so each section stays alphabetical by title.
            var activeOptions = _homeDeviceOptions.Where(o => o.Device != null && IsHomeDeviceActive(o.Device)).ToList();
            var inactiveOptions = _homeDeviceOptions.Where(o => o.Device != null && !IsHomeDeviceActive(o.Device)).ToList();

            if (activeOptions.Count > 0)
            {
                _homeDevicePickerOptions.Add(SectionHeader("Активные"));
                foreach (var option in activeOptions)
                    _homeDevicePickerOptions.Add(option);
            }

            if (inactiveOptions.Count > 0)
            {
                _homeDevicePickerOptions.Add(SectionHeader("Неактивные"));
                foreach (var option in inactiveOptions)
                    _homeDevicePickerOptions.Add(option);
            }

            // The "add new device" entry is offered only to a signed-in user, because creating a
            // device needs a client token.
            if (!string.IsNullOrWhiteSpace(currentClientToken))
            {
                _homeDevicePickerOptions.Add(new HomeDeviceOption
                {
                    IsAddNew = true,
                    Title = "+ Добавить новое устройство",
                    Subtitle = "Создать устройство и активировать доступ"
                });
            }

            // The empty-state text is set in every case; only its visibility depends on the device
            // count, and its wording depends on whether the user is signed in.
            HomeNoDevicesBlock.Visibility = sortedDevices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            HomeNoDevicesBlock.Text = string.IsNullOrWhiteSpace(currentClientToken)
                ? "Войдите, чтобы увидеть устройства."
                : "Устройств пока нет.";

            // Selection falls through a fixed priority: the saved device id, then the selected
            // profile's device id, then the first active device, then the first with config
            // available, then any device. For example, if the saved id 7 is not in the list but
            // the selected profile has device id 3 and device 3 is present, device 3 is chosen.
            var selected = _homeDeviceOptions.FirstOrDefault(o => o.Device != null && o.Device.Id == _appSettings.ClientApiSelectedDeviceId);
            if (selected == null)
            {
                // The guard on ClientDeviceId > 0 keeps a profile with no linked device from
                // matching anything.
                selected = _homeDeviceOptions.FirstOrDefault(o => o.Device != null && SelectedProfile?.ClientDeviceId > 0 && o.Device.Id == SelectedProfile.ClientDeviceId);
            }
            if (selected == null)
            {
                selected = _homeDeviceOptions.FirstOrDefault(o => o.Device?.IsActive == true);
            }
            if (selected == null)
            {
                selected = _homeDeviceOptions.FirstOrDefault(o => o.Device?.ConfigAvailable == true);
            }
            if (selected == null)
            {
                selected = _homeDeviceOptions.FirstOrDefault(o => o.Device != null);
            }

            if (selected?.Device != null)
            {
                RememberSelectedDevice(selected.Device);
            }

            // Runs even when nothing was selected, so the card falls back to its signed-out or
            // empty wording.
            UpdateHomeDeviceCard(selected);
        }
        finally
        {
            _updatingHomeDeviceSelection = false;
        }
    }

    /// <summary>
    /// Fills the home card and the simple-mode device line. There are three cases: a selected
    /// device, no token (prompt to sign in), or a signed-in user with no device selected.
    /// </summary>
    private void UpdateHomeDeviceCard(HomeDeviceOption? selected)
    {
        if (selected?.Device != null)
        {
            HomeDeviceTitleBlock.Text = selected.Title;
            HomeDeviceStatusBlock.Text = BuildHomeDeviceDashboardStatus(selected.Device);
            SimpleDeviceLineBlock.Text = selected.Title;
            return;
        }

        if (string.IsNullOrWhiteSpace(CurrentClientToken()))
        {
            HomeDeviceTitleBlock.Text = "Войдите в аккаунт";
            HomeDeviceStatusBlock.Text = "После входа здесь появятся ваши устройства.";
            SimpleDeviceLineBlock.Text = "не выбрано";
            return;
        }

        HomeDeviceTitleBlock.Text = "Выберите устройство";
        HomeDeviceStatusBlock.Text = "Добавьте устройство для этого компьютера.";
        SimpleDeviceLineBlock.Text = "не выбрано";
    }

    /// <summary>
    /// Builds the dashboard status by extending HomeDeviceStatusLine. The settings hint is added
    /// only when the device's access is available. When the VPN is running, a note explains the
    /// device cannot be changed, worded by whether the running config belongs to another device,
    /// this device, or an unknown one (id 0 or less). For example, with the VPN running on device 5
    /// and device 8 shown, the text names device 5's title.
    /// </summary>
    private string BuildHomeDeviceDashboardStatus(ClientDevice device)
    {
        var status = HomeDeviceStatusLine(device);
        var hasCachedSettings = FindCachedProfileForDevice(device.Id) != null;
        if (!IsDeviceAccessUnavailable(device))
            status += hasCachedSettings ? " · настройки сохранены" : " · нужно загрузить настройки";

        var activeConfigDeviceId = CurrentActiveConfigDeviceId();
        if (IsVpnRunningNow() && activeConfigDeviceId > 0 && activeConfigDeviceId != device.Id)
            return status + ". VPN сейчас: " + ActiveConfigDeviceTitle(activeConfigDeviceId) + ". Отключите VPN, чтобы сменить устройство.";
        if (IsVpnRunningNow() && activeConfigDeviceId == device.Id)
            return "VPN включён · " + status + ". Отключите VPN, чтобы сменить устройство.";
        if (IsVpnRunningNow() && activeConfigDeviceId <= 0)
            return status + ". VPN запущен, устройство неизвестно. Отключите VPN, чтобы сменить устройство.";

        return status;
    }

    /// <summary>
    /// Non-selectable group title inside the picker list; the selection handler ignores it.
    /// </summary>
    private static HomeDeviceOption SectionHeader(string title) => new()
    {
        IsSectionHeader = true,
        Title = title,
        Subtitle = ""
    };

    /// <summary>
    /// Ignored during a rebuild and blocked while the VPN runs. Without a token, it runs login and
    /// a silent device refresh instead of opening the popup. Otherwise it toggles the popup and
    /// focuses the list when it opens.
    /// </summary>
    private async void HomeDevicePickerButton_Click(object sender, RoutedEventArgs e)
    {
        if (_updatingHomeDeviceSelection)
            return;

        if (IsVpnRunningNow())
        {
            AppDialog.Info(this, "Смена устройства", "Чтобы сменить устройство, сначала отключите VPN.");
            return;
        }

        if (string.IsNullOrWhiteSpace(CurrentClientToken()))
        {
            await LoginClientAccountAsync();
            await RefreshHomeDevicesFromApiAsync(showErrors: false);
            return;
        }

        HomeDevicePopup.IsOpen = !HomeDevicePopup.IsOpen;
        if (HomeDevicePopup.IsOpen)
            HomeDeviceList.Focus();
    }

    /// <summary>
    /// Handles a pick in the popup list and passes it to SelectHomeDeviceOptionAsync.
    /// </summary>
    private async void HomeDeviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingHomeDeviceSelection)
            return;

        if (sender is not ListBox list)
            return;

        if (list.SelectedItem is not HomeDeviceOption option)
            return;

        // Clearing the selection lets the same entry be picked again later. It also raises
        // SelectionChanged once more, but that nested call finds no HomeDeviceOption selected and
        // returns.
        list.SelectedItem = null;

        if (option.IsSectionHeader)
            return;

        // The popup is closed before the dialog, so it does not stay open behind the message.
        if (IsVpnRunningNow())
        {
            HomeDevicePopup.IsOpen = false;
            AppDialog.Info(this, "Смена устройства", "Чтобы сменить устройство, сначала отключите VPN.");
            return;
        }

        HomeDevicePopup.IsOpen = false;
        await SelectHomeDeviceOptionAsync(option);
    }

    private async void HomeAddDeviceButton_Click(object sender, RoutedEventArgs e)
    {
        HomeDevicePopup.IsOpen = false;
        await AddNewHomeDeviceFromHomeAsync();
    }

    /// <summary>
    /// Makes sure there is a token, prompting login if needed, then creates, activates and imports
    /// a new device and refreshes the picker.
    /// </summary>
    private async Task AddNewHomeDeviceFromHomeAsync()
    {
        var token = CurrentClientToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            await LoginClientAccountAsync();
            token = CurrentClientToken();
        }

        if (string.IsNullOrWhiteSpace(token))
            return;

        // The ClientUser passed here carries only the cached balance from settings, not a freshly
        // fetched account.
        await CreateActivateAndImportDeviceAsync(token, new ClientUser { BalanceRub = _appSettings.ClientApiBalanceRub });
        await RefreshHomeDevicesFromApiAsync(showErrors: false);
        // The busy state is cleared and the UI redrawn after the refresh, whatever the creation
        // call returned.
        SetMainBusy(false, null);
        UpdateUi();
    }

    /// <summary>
    /// Applies a picked option. Without a token it runs login and a refresh. The "add new" entry
    /// starts device creation. A device entry is remembered and saved, the card is updated, and
    /// then the device's config is imported.
    /// </summary>
    private async Task SelectHomeDeviceOptionAsync(HomeDeviceOption option)
    {
        try
        {
            var token = CurrentClientToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                await LoginClientAccountAsync();
                await RefreshHomeDevicesFromApiAsync(showErrors: false);
                return;
            }

            if (option.IsAddNew)
            {
                await AddNewHomeDeviceFromHomeAsync();
                return;
            }

            if (option.Device == null)
                return;

            // The selection is persisted before the import, so it survives even if the import
            // fails below.
            RememberSelectedDevice(option.Device);
            SaveSettings();
            UpdateHomeDeviceCard(option);
            OnLog($"[state] SelectedDeviceChanged device_id={option.Device.Id} name={option.Title}");
            LogDeviceMismatchIfNeeded();

            // A device whose access is unavailable gets only its status line; no import is
            // attempted.
            if (IsDeviceAccessUnavailable(option.Device))
            {
                StatusBlock.Text = HomeDeviceStatusLine(option.Device);
                UpdateUi();
                return;
            }

            var profile = await ImportDeviceConfigAsync(token, option.Device, showSuccess: false);
            StatusBlock.Text = profile != null ? "Настройки устройства загружены. Можно подключаться." : "Не удалось загрузить настройки устройства";
            UpdateUi();
        }
        catch (Exception ex)
        {
            // An expired session is handled by its own handler first; only other errors are logged
            // and shown as a warning.
            if (await HandleSessionExpiredAsync(ex))
                return;

            OnLog("[home device select] " + ex);
            StatusBlock.Text = "Не удалось загрузить настройки устройства";
            UpdateUi();
            AppDialog.Warning(this, "Настройки устройства", "Не удалось загрузить настройки выбранного устройства.\n\n" + ex.Message);
        }
    }

    /// <summary>
    /// Makes sure a usable device config exists before a simple connect and returns true only when
    /// one is ready. It returns false at once when session-first billing is on; that return sits
    /// outside the try, so UpdateUi is not called for it. Every later path ends in the finally
    /// block's UpdateUi.
    /// </summary>
    private async Task<bool> PrepareAccessForSimpleConnectAsync()
    {
        if (WindowsConnectIpContract.SessionFirstBillingEnabled)
        {
            return false;
        }

        try
        {
            var token = CurrentClientToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                await LoginClientAccountAsync();
                token = CurrentClientToken();
            }

            if (string.IsNullOrWhiteSpace(token))
                return false;

            var minimumPlanPrice = MinimumAccessPriceRub();

            SetMainStatus("Получаю список устройств...");
            // The device list is fetched from the server here rather than read from cache, and the
            // account and access summary are saved from the response before any decision.
            var devicesResponse = await _clientApi.DevicesAsync(token);
            SaveClientAccount(token, devicesResponse.User);
            SaveDeviceAccessSummary(devicesResponse.Devices, true);
            if (devicesResponse.Devices.Any(d => d.ConfigAvailable))
            {
                // Same preference order as the home selector, limited to devices with config: the
                // saved device, then an active one, then any.
                var deviceWithConfig =
                    devicesResponse.Devices.FirstOrDefault(d => d.Id == _appSettings.ClientApiSelectedDeviceId && d.ConfigAvailable)
                    ?? devicesResponse.Devices.FirstOrDefault(d => d.IsActive && d.ConfigAvailable)
                    ?? devicesResponse.Devices.FirstOrDefault(d => d.ConfigAvailable);

                if (deviceWithConfig == null)
                    return false;

                RememberSelectedDevice(deviceWithConfig);
                SaveSettings();
                RefreshHomeDeviceSelector(devicesResponse.Devices);
                OnLog($"[state] SelectedDeviceChanged device_id={deviceWithConfig.Id} name={BuildHomeDeviceTitle(deviceWithConfig)}");
                return true;
            }

            // With no usable config, a balance below the cheapest plan opens a payment for a fixed
            // 150. The flow continues only if the payment succeeded and the refreshed balance now
            // covers the minimum.
            if (_appSettings.ClientApiBalanceRub < minimumPlanPrice)
            {
                var paid = await OpenPaymentInAppAsync(150m);
                if (!paid || _appSettings.ClientApiBalanceRub < minimumPlanPrice)
                    return false;
            }

            // Existing devices without access are not replaced automatically; the user is sent to
            // the devices page to renew one, and the method returns false.
            if (devicesResponse.Devices.Count > 0)
            {
                await ShowDevicesPageAsync();
                AppDialog.Info(this, "Продление доступа", "Устройство найдено, но активного доступа нет.\n\nВыберите устройство и продлите доступ.");
                return false;
            }

            // With no devices at all, a new device is created only when the balance covers the
            // minimum price. The result is true when creation returned a profile.
            return _appSettings.ClientApiBalanceRub >= minimumPlanPrice && await CreateActivateAndImportDeviceAsync(token, devicesResponse.User) != null;
        }
        catch (Exception ex)
        {
            if (await HandleSessionExpiredAsync(ex))
                return false;
            AppDialog.Warning(this, "Подготовка доступа", ex.Message);
            return false;
        }
        finally
        {
            UpdateUi();
        }
    }

    private async void SimpleTopupButton_Click(object sender, RoutedEventArgs e)
    {
        await OpenPaymentInAppAsync(150m);
    }

    private async void BuyTrafficButton_Click(object sender, RoutedEventArgs e)
    {
        await ChooseVpnSessionPlanAsync();
    }

    private async void SimpleExtendButton_Click(object sender, RoutedEventArgs e)
    {
        await ChooseVpnSessionPlanAsync();
    }

    private void SimpleAdvancedButton_Click(object sender, RoutedEventArgs e)
    {
        ShowServicePage();
    }

    /// <summary>
    /// Lets the user switch the VPN session plan. It loads plans for this client instance and keeps
    /// only active, non-deprecated ones, sorted by session limit. It shows a picker and sends the
    /// change to the server only when a different plan code is chosen.
    /// </summary>
    private async Task ChooseVpnSessionPlanAsync()
    {
        var token = CurrentClientToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            await LoginClientAccountAsync();
            token = CurrentClientToken();
        }

        if (string.IsNullOrWhiteSpace(token))
            return;

        try
        {
            SetMainBusy(true, "Загружаю тарифы VPN-сессий...");
            var clientInstanceId = EnsureWindowsConnectIpClientInstanceId();
            var plans = (await _windowsConnectIpBillingApi.PlansAsync(token, clientInstanceId))
                .Plans
                .Where(plan => plan.IsActive && !plan.Deprecated)
                .OrderBy(plan => plan.EffectiveSessionLimit)
                .ToList();

            // An empty list is raised as an exception, so it reaches the catch and shows as a
            // warning with this message.
            if (plans.Count == 0)
                throw new Exception("Список тарифов временно недоступен.");

            // The busy state is cleared before the modal picker opens and set again only if a
            // change is sent. The finally block clears it on every exit, including cancel.
            SetMainBusy(false, null);
            var picker = new WindowsVpnPlanPickerWindow(this, plans, _appSettings.WindowsVpnSessionPlanCode);
            // Cancel, no selection, or the currently stored plan code (compared ordinal,
            // case-sensitive) all end without a server call.
            if (picker.ShowDialog() != true || picker.SelectedPlan == null || string.Equals(picker.SelectedPlan.Code, _appSettings.WindowsVpnSessionPlanCode, StringComparison.Ordinal))
                return;

            SetMainBusy(true, "Меняю тариф VPN-сессий...");
            var state = await _windowsConnectIpBillingApi.ChangePlanAsync(token, clientInstanceId, picker.SelectedPlan.Code);
            // The stored active session count is passed back as is; the other values come from the
            // server's change response.
            RememberVpnSessionPlan(
                state.CurrentPlan,
                state.PendingPlan,
                state.BalanceRub,
                state.EntitlementStatus,
                state.EffectiveAt,
                _appSettings.WindowsVpnActiveSessionCount);
            RenderVpnSessionPlanSummary();
            UpdateUi();
            // A non-null pending plan means the server scheduled the change rather than applying
            // it at once.
            AppDialog.Info(
                this,
                "Тариф VPN",
                state.PendingPlan == null
                    ? "Новый тариф применён."
                    : "Новый тариф будет применён в указанное сервером время.");
        }
        catch (Exception ex)
        {
            if (await HandleSessionExpiredAsync(ex))
                return;
            AppDialog.Warning(this, "Тариф VPN", ex.Message);
        }
        finally
        {
            SetMainBusy(false, null);
        }
    }

    /// <summary>
    /// Starts a payment for amountRub and shows it in a modal PaymentWindow. The window gets a
    /// callback that queries this order's status. Returns true only when the payment is reported as
    /// paid.
    /// </summary>
    private async Task<bool> OpenPaymentInAppAsync(decimal amountRub = 150m)
    {
        var token = CurrentClientToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            await LoginClientAccountAsync();
            token = CurrentClientToken();
        }

        if (string.IsNullOrWhiteSpace(token))
            return false;

        try
        {
            StatusBlock.Text = "Создаю платеж...";
            var payment = await _clientApi.StartPaymentAsync(token, amountRub, "windows");
            var paymentWindow = new PaymentWindow(payment.PaymentUrl, () => _clientApi.PaymentStatusAsync(token, payment.OrderId))
            {
                Owner = this
            };

            // Payment counts as done when the dialog returns true or the window reports IsPaid, so
            // either signal is enough.
            var paid = paymentWindow.ShowDialog() == true || paymentWindow.IsPaid;
            if (paid)
            {
                try
                {
                    // The account is refetched so the saved balance reflects the payment; callers
                    // such as PrepareAccessForSimpleConnectAsync check that balance right after.
                    var me = await _clientApi.MeAsync(token);
                    SaveClientAccount(token, me.User);
                }
                catch
                {
                    // The payment can be confirmed even if the balance endpoint is still catching up.
                }

                UpdateUi();
                AppDialog.Info(this, "Баланс пополнен", "Платеж подтвержден. Баланс обновлен.");
                return true;
            }

            UpdateUi();
            return false;
        }
        catch (Exception ex)
        {
            AppDialog.Warning(this, "Пополнение баланса", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Imports a VLESS profile from pasted text, PRO only. Zero parsed links are raised as an error
    /// and shown as a warning. One link is imported directly. Several open a chooser, and
    /// cancelling it imports nothing.
    /// </summary>
    private void AddLinkProfile()
    {
        if (!EnsureProFeature()) return;

        var dialog = new VlessImportWindow
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            var parser = new VlessLinkParser();
            var profiles = parser.ParseMany(dialog.VlessText).ToList();

            if (profiles.Count == 0)
                throw new Exception("Не найдено ни одной корректной vless:// ссылки.");

            VlessProfile imported;

            if (profiles.Count == 1)
            {
                imported = profiles[0];
            }
            else
            {
                var chooser = new VlessChoiceWindow(profiles)
                {
                    Owner = this
                };

                if (chooser.ShowDialog() != true || chooser.SelectedProfile == null)
                    return;

                imported = chooser.SelectedProfile;
            }

            // The new profile is selected in the list before saving so the UI reflects it right
            // away.
            _profiles.Add(imported);
            ProfilesList.SelectedItem = imported;
            SaveSettings();
            UpdateUi();

            AppDialog.Info(this, "Импорт VLESS", "Импортировано: " + imported.DisplayName);
        }
        catch (Exception ex)
        {
            AppDialog.Warning(this, "Импорт VLESS", ex.Message);
        }
    }

    /// <summary>
    /// Creates a profile from an empty VlessProfile in the manual editor and adds it only when the
    /// dialog is confirmed.
    /// </summary>
    private void AddManualProfile()
    {
        if (!EnsureProFeature()) return;

        var dialog = new ManualProfileWindow(new VlessProfile())
        {
            Owner = this
        };

        if (dialog.ShowDialog() == true)
        {
            _profiles.Add(dialog.Profile);
            ProfilesList.SelectedItem = dialog.Profile;
            SaveSettings();
            UpdateUi();
        }
    }

    /// <summary>
    /// Edits a clone of the selected profile, so cancelling leaves the original untouched. On
    /// confirm, the edited copy replaces the original at the same index, keeping list order.
    /// </summary>
    private void EditSelectedProfile()
    {
        if (!EnsureProFeature()) return;

        var selected = SelectedProfile;
        if (selected == null)
            return;

        var dialog = new ManualProfileWindow(selected.Clone())
        {
            Owner = this
        };

        if (dialog.ShowDialog() == true)
        {
            var index = _profiles.IndexOf(selected);
            _profiles[index] = dialog.Profile;
            ProfilesList.SelectedItem = dialog.Profile;
            SaveSettings();
            UpdateUi();
        }
    }

    /// <summary>
    /// Removes the selected profile after confirmation, then saves and refreshes the profile list.
    /// </summary>
    private void DeleteSelectedProfile()
    {
        if (!EnsureProFeature()) return;

        var selected = SelectedProfile;
        if (selected == null)
            return;

        if (!AppDialog.Confirm(this, "Удалить профиль", $"Удалить конфигурацию '{selected.DisplayName}'?"))
            return;

        _profiles.Remove(selected);
        SaveSettings();
        RefreshProfileList();
        UpdateUi();
    }

    /// <summary>
    /// Tests the local SOCKS port by running curl through it against a public IP-echo service. Both
    /// output streams are logged and shown to the user.
    /// </summary>
    private async void TestSocksButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureProFeature()) return;

        try
        {
            // Port comes from the local SOCKS port manager, with its default when none is chosen.
            var port = LocalSocksPortManager.ReadSelectedPortOrDefault();
            StatusBlock.Text = $"Проверяю SOCKS 127.0.0.1:{port}...";

            var psi = new ProcessStartInfo
            {
                FileName = "curl.exe",
                Arguments = $"-x socks5h://127.0.0.1:{port} https://api.ipify.org -v --connect-timeout 15",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            using var proc = Process.Start(psi);
            if (proc == null)
                return;

            // Stdout is read in the background while stderr is awaited, so neither redirected pipe
            // can fill up and stall curl; with -v, stderr carries most of the output.
            var outputTask = proc.StandardOutput.ReadToEndAsync();
            var err = await proc.StandardError.ReadToEndAsync();
            var output = await outputTask;
            await proc.WaitForExitAsync();

            OnLog("[curl stdout] " + output.Trim());
            OnLog("[curl stderr] " + err.Trim());

            AppDialog.Info(this, "Проверка SOCKS", (output + Environment.NewLine + err).Trim());
        }
        catch (Exception ex)
        {
            AppDialog.Warning(this, "Проверка SOCKS", ex.Message);
        }
        finally
        {
            UpdateUi();
        }
    }


    /// <summary>
    /// Runs winsock and IP stack resets, PRO only and blocked in safe mode. Both netsh commands are
    /// started elevated with the runas verb and are not waited on, so the confirmation dialog
    /// appears as soon as they are launched.
    /// </summary>
    private void ResetNetworkButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureProFeature()) return;

        if (BlockVpnActionInSafeMode("network-reset"))
            return;

        if (!AppDialog.Confirm(this, "Сброс сети", "Сбросить сеть? После этого нужна перезагрузка Windows."))
            return;

        try
        {
            Process.Start(new ProcessStartInfo("netsh", "winsock reset") { UseShellExecute = true, Verb = "runas" });
            Process.Start(new ProcessStartInfo("netsh", "int ip reset") { UseShellExecute = true, Verb = "runas" });
            AppDialog.Info(this, "Сброс сети", "Сброс выполнен. Перезагрузите компьютер.");
        }
        catch (Exception ex)
        {
            AppDialog.Warning(this, "Сброс сети", ex.Message);
        }
    }

    /// <summary>
    /// Opens core.log from the app's temp folder, named by AutostartValueName, in Notepad, or
    /// explains that it does not exist yet.
    /// </summary>
    private void OpenLogButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureProFeature()) return;

        var path = Path.Combine(Path.GetTempPath(), AutostartValueName, "core.log");
        if (File.Exists(path))
            Process.Start(new ProcessStartInfo("notepad.exe", path) { UseShellExecute = true });
        else
            AppDialog.Info(this, "Лог", "Лог пока не создан.");
    }

    /// <summary>
    /// Same folder as the log; xray.json is looked up there and opened in Notepad if it exists.
    /// </summary>
    private void OpenConfigButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureProFeature()) return;

        var path = Path.Combine(Path.GetTempPath(), AutostartValueName, "xray.json");
        if (File.Exists(path))
            Process.Start(new ProcessStartInfo("notepad.exe", path) { UseShellExecute = true });
        else
            AppDialog.Info(this, "xray.json", "xray.json появится после подключения.");
    }

    private bool HasClientAccount()
    {
        return !string.IsNullOrWhiteSpace(CurrentClientToken());
    }

    /// <summary>
    /// PRO status is read from the cached settings flag, not from the server.
    /// </summary>
    private bool IsClientPro()
    {
        return _appSettings.ClientApiIsPro;
    }

    private void ShowProFeatureMessage()
    {
        AppDialog.Info(this, "PRO", "Ручной выбор сервера доступен в PRO. Обычный режим уже сам выбирает подходящий сервер.");
    }

    /// <summary>
    /// Gate used by each PRO tool; it shows the PRO message and returns false for non-PRO users.
    /// </summary>
    private bool EnsureProFeature()
    {
        if (IsClientPro())
            return true;

        ShowProFeatureMessage();
        return false;
    }

    /// <summary>
    /// Shows the PRO tools and hides the locked card for PRO users, or the reverse otherwise. Each
    /// assignment has its own try/catch, so a failure on one element does not stop the rest from
    /// updating.
    /// </summary>
    private void UpdateProUiVisibility()
    {
        var hasPro = IsClientPro();
        var normalVisibility = hasPro ? Visibility.Visible : Visibility.Collapsed;
        var lockedVisibility = hasPro ? Visibility.Collapsed : Visibility.Visible;

        try { ProLockedSettingsCard.Visibility = lockedVisibility; } catch { }
        try { ProQuickCheckCard.Visibility = normalVisibility; } catch { }
        try { ProDiagnosticFilesCard.Visibility = normalVisibility; } catch { }
        try { ProManualModeCard.Visibility = normalVisibility; } catch { }
        try { MonitorStatusCard.Visibility = normalVisibility; } catch { }
        try { ProServiceStatusCard.Visibility = normalVisibility; } catch { }
        try { AddManualButton.Visibility = normalVisibility; } catch { }
        try { EditButton.Visibility = normalVisibility; } catch { }
        try { DeleteButton.Visibility = normalVisibility; } catch { }
        try { TestSocksButton.Visibility = normalVisibility; } catch { }
        try { ResetNetworkButton.Visibility = normalVisibility; } catch { }
        try { OpenLogButton.Visibility = normalVisibility; } catch { }
        try { OpenConfigButton.Visibility = normalVisibility; } catch { }
        try { ChangeProfileButton.Visibility = normalVisibility; } catch { }
        try { AddPageManualVlessCard.Visibility = normalVisibility; } catch { }

        try { ServicePageTitleBlock.Text = hasPro ? "Настройки PRO" : "Настройки"; } catch { }
        try { ServicePageSubtitleBlock.Text = hasPro ? "Ручные инструменты, диагностика и настройки доступа" : "Обычный режим сам выбирает подходящий сервер"; } catch { }
    }

    /// <summary>
    /// Returns true at once when a token exists. Otherwise it offers login, registration or cancel,
    /// and after login or registration returns whether a token is now present. Cancel or any other
    /// choice returns false.
    /// </summary>
    private async Task<bool> RequireClientAccountAsync(string featureTitle)
    {
        if (!string.IsNullOrWhiteSpace(CurrentClientToken()))
            return true;

        var choice = AppDialog.Choice(
            this,
            "Войдите в аккаунт",
            "Чтобы открыть " + featureTitle + ", войдите в аккаунт drariZa или создайте новый.\n\nБаланс и доступ приложение получает с сервера после входа.",
            "Войти",
            "Создать аккаунт",
            "Отмена");

        if (choice == AppDialogChoice.Primary)
        {
            await LoginClientAccountAsync();
            return !string.IsNullOrWhiteSpace(CurrentClientToken());
        }

        if (choice == AppDialogChoice.Secondary)
        {
            await RegisterClientAccountAsync();
            return !string.IsNullOrWhiteSpace(CurrentClientToken());
        }

        return false;
    }

    /// <summary>
    /// Cubic ease-out for the side panel animation. Progress is clamped to 0..1 first, so -0.2
    /// gives 0 and 1.4 gives 1. For 0.5 the result is 1 - 0.5^3 = 0.875, fast at the start and
    /// slowing near the end.
    /// </summary>
    private static double EaseSidePanel(double progress)
    {
        progress = Math.Max(0, Math.Min(1, progress));
        return 1.0 - Math.Pow(1.0 - progress, 3);
    }

}
