/*
 * Part of the main WPF window that handles the client account: signing in, showing an account
 * summary that offers log-out or the web cabinet, and creating a new device on a paid plan that
 * yields a VLESS profile. Each flow runs modal dialogs on the UI thread and calls the client APIs
 * with the stored access token. Returned user data is saved through SaveClientAccount before the
 * UI is refreshed. Device creation is two ordered server calls, create then extend, after which
 * the returned link is parsed and applied as the device's profile.
 */
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;
using QRCoder;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Controls;

namespace drariZa;

public partial class MainWindow : Window
{
    /// <summary>
    /// Hides the support toast only if its text still equals the expected value, so a newer message
    /// shown during the delay stays visible.
    /// </summary>
    private void HideSupportToastAfterDelay(string expected, int milliseconds)
    {
        // The task is discarded, so the caller neither waits for it nor sees its exceptions.
        _ = Task.Run(async () =>
        {
            await Task.Delay(milliseconds);
            // WPF controls may only be touched on the UI thread, so the thread-pool delay hands
            // back to the dispatcher before reading or hiding the toast.
            await Dispatcher.InvokeAsync(() =>
            {
                if (SupportToastText.Text == expected)
                {
                    SupportToastOverlay.Visibility = Visibility.Collapsed;
                }
            });
        });
    }

    /// <summary>
    /// Returns null if the user cancels any of the three dialogs (device name, plan, confirmation);
    /// server or parsing failures are thrown to the caller instead. The plan picker gets a balance
    /// of 0 when no user is known.
    /// </summary>
    private async Task<VlessProfile?> CreateClientDeviceWithPlanAsync(ClientUser? user, string token)
    {
        var nameWindow = new DeviceNameWindow(Environment.MachineName) { Owner = this };
        if (nameWindow.ShowDialog() != true)
        {
            return null;
        }

        var planWindow = new PlanPickerWindow(user?.BalanceRub ?? 0m) { Owner = this };
        if (planWindow.ShowDialog() != true || planWindow.SelectedPlan == null)
        {
            return null;
        }

        var plan = planWindow.SelectedPlan;
        if (!AppDialog.Confirm(
                this,
                "Создание доступа",
                "Создать устройство “" + nameWindow.DeviceName + "” и активировать доступ “" + plan.Title + "” за " + plan.PriceRub.ToString("0.##") + " ₽?"))
        {
            return null;
        }

        StatusBlock.Text = "Создаю устройство...";
        // The account is saved after each server call, so a changed balance is kept even if a
        // later step throws.
        var created = await _clientDeviceApi.CreateDeviceAsync(token, nameWindow.DeviceName);
        if (created.User != null)
        {
            SaveClientAccount(token, created.User);
        }

        if (created.Device == null)
        {
            // Without a created device there is no id to extend, so the flow stops here.
            throw new Exception("Сервер не вернул созданное устройство.");
        }

        StatusBlock.Text = "Активирую доступ...";
        var extended = await _clientDeviceApi.ExtendDeviceAsync(token, created.Device.Id, plan.Code);
        if (extended.User != null)
        {
            SaveClientAccount(token, extended.User);
        }

        // Falls back to the created device when the extend response omits one; the access summary
        // is updated only with a device the extend call actually returned.
        var device = extended.Device ?? created.Device;
        if (extended.Device != null)
        {
            SaveDeviceAccessSummary(new[] { extended.Device }, false);
        }

        var profile = extended.Profile;
        var link = profile?.VlessUri;
        if (string.IsNullOrWhiteSpace(link))
        {
            link = profile?.QrPayload;
        }

        if (string.IsNullOrWhiteSpace(link) || !link.StartsWith("vless://", StringComparison.OrdinalIgnoreCase))
        {
            throw new Exception("Сервер активировал устройство, но не вернул VLESS-ссылку.");
        }

        var parser = new VlessLinkParser();
        var vless = parser.Parse(link);
        if (vless == null)
        {
            throw new Exception("Не удалось разобрать VLESS-ссылку нового устройства.");
        }

        // A non-blank profile name from the server replaces the name the parser produced.
        if (!string.IsNullOrWhiteSpace(profile?.Name))
        {
            vless.Name = profile!.Name;
        }

        // The fingerprint is taken from the link text, and home devices are reloaded from the API
        // before UpdateUi redraws the window.
        ApplyImportedDeviceProfile(device, vless, profile, SafeFingerprint(link));
        await RefreshHomeDevicesFromApiAsync(false);
        UpdateUi();
        AppDialog.Info(
            this,
            "Доступ готов",
            "Устройство создано и активировано.\n\nУстройство: " + (extended.Device?.UiTitle ?? created.Device.UiTitle)
            + "\nТариф: " + plan.Title
            + "\nБаланс: " + (extended.User?.BalanceRub.ToString("0.##") ?? "обновлён") + " ₽");
        return vless;
    }

    /// <summary>
    /// Loops until login succeeds or the dialog is dismissed. Each failed attempt reopens the
    /// dialog with the last entered email and a friendly error message. Dismissing the dialog with
    /// a register request hands off to registration.
    /// </summary>
    private async Task LoginClientAccountAsync()
    {
        var email = _appSettings.ClientApiEmail ?? "";
        string? error = null;

        while (true)
        {
            var loginWindow = new LoginWindow(email) { Owner = this };
            if (!string.IsNullOrWhiteSpace(error))
            {
                loginWindow.ShowError(error);
            }

            if (loginWindow.ShowDialog() != true)
            {
                if (loginWindow.RegisterRequested)
                {
                    await RegisterClientAccountAsync();
                }

                return;
            }

            try
            {
                email = loginWindow.Email;
                SetMainBusy(true, "Проверяю учётные данные...");
                SetMainStatus("Выполняю вход...");
                var response = await _clientApi.LoginAsync(loginWindow.Email, loginWindow.Password, Environment.MachineName);
                // A missing access token is saved as an empty string.
                SaveClientAccount(response.AccessToken ?? "", response.User);
                await RefreshDashboardAsync(false);
                ShowHomePage();
                var user = response.User;
                AppDialog.Info(
                    this,
                    "Вход выполнен",
                    "Вход выполнен.\n\nEmail: " + (user?.Email ?? loginWindow.Email)
                    + "\nБаланс: " + (user?.BalanceRub.ToString("0.##") ?? "0")
                    + " ₽\nУстройств: " + (user?.DevicesCount.ToString() ?? "0"));
                SetMainStatus("Кабинет подключён");
                return;
            }
            catch (Exception ex)
            {
                error = FriendlyLoginError(ex);
                SetMainStatus("Ошибка входа");
            }
            finally
            {
                // Runs on both the success return and the error path, so the busy state is cleared
                // before the next attempt or the exit.
                SetMainBusy(false, null);
                UpdateUi();
            }
        }
    }

    /// <summary>
    /// With no stored token, it goes straight to login. Otherwise it checks the session, shows a
    /// summary and acts on the user's choice.
    /// </summary>
    private async Task ShowClientCabinetAsync()
    {
        try
        {
            var token = CurrentClientToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                await LoginClientAccountAsync();
                return;
            }

            ClientMeResponse me;
            try
            {
                StatusBlock.Text = "Проверяю кабинет...";
                me = await _clientApi.MeAsync(token);
            }
            catch (Exception ex) when (IsSessionExpiredException(ex))
            {
                // Only a session-expiry error from the Me check clears the account and restarts
                // login; any other error falls through to the outer handler.
                ClearClientAccount();
                await LoginClientAccountAsync();
                return;
            }

            SaveClientAccount(token, me.User);
            var user = me.User;
            var accountName = !string.IsNullOrWhiteSpace(user?.DisplayName) ? user?.DisplayName : user?.Email;
            var message = "Вы вошли в drariZa." + Environment.NewLine + Environment.NewLine
                + "Аккаунт: " + (accountName ?? "пользователь") + Environment.NewLine
                + "Email: " + user?.Email + Environment.NewLine
                + "Баланс: " + (user?.BalanceRub.ToString("0.##") ?? "0") + " ₽" + Environment.NewLine
                + "Устройств: " + (user?.DevicesCount.ToString() ?? "0") + Environment.NewLine
                + "Активных: " + (user?.ActiveDevicesCount.ToString() ?? "0") + Environment.NewLine + Environment.NewLine
                + "Да — выйти из аккаунта." + Environment.NewLine
                + "Нет — открыть кабинет в браузере." + Environment.NewLine
                + "Отмена — закрыть окно.";
            // Primary logs out, Secondary opens the web cabinet in the default browser through the
            // shell, and any other choice just closes the dialog.
            var choice = AppDialog.Choice(this, "Личный кабинет drariZa", message, "Выйти", "Открыть кабинет", "Закрыть");
            if (choice == AppDialogChoice.Primary)
            {
                try
                {
                    // Logout errors are swallowed so the local account is cleared even when the
                    // server call fails.
                    await _clientApi.LogoutAsync(token);
                }
                catch
                {
                }

                ClearClientAccount();
                AppDialog.Info(this, "Личный кабинет", "Вы вышли из аккаунта.");
            }
            else if (choice == AppDialogChoice.Secondary)
            {
                Process.Start(new ProcessStartInfo("https://vpn-account.example/cabinet/home") { UseShellExecute = true });
            }

            StatusBlock.Text = "Готов";
        }
        catch (Exception ex)
        {
            // HandleSessionExpiredAsync gets the first chance at any error; when it returns true,
            // no warning is shown, though the finally block still calls UpdateUi.
            if (await HandleSessionExpiredAsync(ex))
            {
                return;
            }

            StatusBlock.Text = "Ошибка кабинета";
            AppDialog.Warning(this, "Личный кабинет", ex.Message);
        }
        finally
        {
            UpdateUi();
        }
    }
}
