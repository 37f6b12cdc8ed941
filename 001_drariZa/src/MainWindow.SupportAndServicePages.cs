/*
 * Runs the support chat, the support profile form, file and diagnostics uploads, the service
 * repair page, profile list syncing and the custom window chrome for the main window. Support
 * actions share one pattern: get a token (EnsureSupportTokenAsync may log in first), lock the
 * controls with SetSupportBusy(true, ...), call the support API, render lines with AddSupportLine,
 * and unlock in finally. Errors go first to HandleSessionExpiredAsync, which can consume them;
 * otherwise the status block shows the exception message. Profile data moves from the server into
 * _appSettings, then back into the form and summary via FillSupportProfileFromSettings and
 * UpdateSupportProfileMode. Closing the window hides it unless _forceExit is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace drariZa;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reloads the profile and the whole message history. Unlike the send handlers it only reads
    /// CurrentClientToken and never logs in, so without a token it shows a local placeholder line
    /// and makes no server call.
    /// </summary>
    private async Task RefreshSupportAsync()
    {
        var token = CurrentClientToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            SupportStatusBlock.Text = "Войдите в аккаунт, чтобы писать в поддержку. Форма профиля останется доступна локально.";
            SupportMessagesPanel.Children.Clear();
            AddSupportLine("system", "Вход не выполнен. Нажмите Отправить или Сохранить профиль, чтобы войти.", null);
            ScrollSupportToBottom();
            return;
        }

        try
        {
            SetSupportBusy(true, "Обновляем чат...");
            SupportStatusBlock.Text = "Соединяемся с поддержкой...";
            // The profile is fetched and saved before messages, so if GetMessagesAsync fails the
            // settings and form still hold the fresh server profile.
            var profile = await _supportApi.GetProfileAsync(token);
            if (profile.Profile is not null) SaveSupportProfileToSettings(profile.Profile);
            // Runs even when the server returned no profile, so the form always reflects whatever
            // settings currently hold.
            FillSupportProfileFromSettings();
            UpdateSupportProfileMode();

            var messages = await _supportApi.GetMessagesAsync(token);
            // The panel is cleared only after the message request succeeds, so a failed refresh
            // leaves the previous chat on screen.
            SupportMessagesPanel.Children.Clear();
            foreach (var message in messages.Messages)
            {
                AddSupportLine(message.SenderType, message.Body, message.CreatedAt);
                // The id only grows: with a stored value of 7 and messages 5, 3, 9 it ends at 9;
                // with messages 2 and 4 it stays at 7.
                _lastSupportMessageId = Math.Max(_lastSupportMessageId, message.Id);
            }

            if (messages.Messages.Count == 0)
                AddSupportLine("system", "Напишите сообщение, и поддержка увидит его вместе с вашим профилем.", null);

            SupportStatusBlock.Text = "Поддержка онлайн. Telegram можно указать без подтверждения.";
            ShowSupportToast("Чат обновлён", 2200);
            ScrollSupportToBottom();
        }
        catch (Exception ex)
        {
            // When the helper handles an expired session, the status text is left as is, but
            // finally still unlocks the controls.
            if (await HandleSessionExpiredAsync(ex))
                return;
            SupportStatusBlock.Text = "Поддержка временно недоступна: " + ex.Message;
            ShowSupportToast("Ошибка: не удалось отправить, попробуйте ещё раз", 2200);
        }
        finally { SetSupportBusy(false); }
    }

    private void FillSupportProfileFromSettings()
    {
        SupportFullNameBox.Text = _appSettings.SupportFullName ?? "";
        SupportPhoneBox.Text = _appSettings.SupportPhone ?? "";
        SupportTelegramBox.Text = _appSettings.SupportTelegramUsername ?? "";
        TelegramVerifyButton.Content = _appSettings.SupportTelegramVerified ? "Telegram подтверждён" : "Подтверждение через Telegram скоро";
        SupportProfileFullNameText.Text = "ФИО: " + (string.IsNullOrWhiteSpace(_appSettings.SupportFullName) ? "не указано" : _appSettings.SupportFullName);
        SupportProfilePhoneText.Text = "Телефон: " + (string.IsNullOrWhiteSpace(_appSettings.SupportPhone) ? "не указан" : _appSettings.SupportPhone);
        SupportProfileTelegramText.Text = "Telegram: " + (string.IsNullOrWhiteSpace(_appSettings.SupportTelegramUsername) ? "не указан" : "@" + _appSettings.SupportTelegramUsername.TrimStart('@'));
        SupportProfileVerificationText.Text = _appSettings.SupportPhoneVerified
            ? "Статус: телефон подтверждён"
            : "Статус: телефон не подтверждён. Чат доступен.";
    }

    /// <summary>
    /// True when any one of the three text fields is non-blank; the verification flags play no
    /// part.
    /// </summary>
    private bool HasSupportProfile() =>
        !string.IsNullOrWhiteSpace(_appSettings.SupportFullName)
        || !string.IsNullOrWhiteSpace(_appSettings.SupportPhone)
        || !string.IsNullOrWhiteSpace(_appSettings.SupportTelegramUsername);

    /// <summary>
    /// The two panels always have opposite visibility. The summary shows only when some profile
    /// data exists and the user is not editing, so an empty profile always opens the form.
    /// </summary>
    private void UpdateSupportProfileMode()
    {
        var showSummary = HasSupportProfile() && !_supportProfileEditing;
        SupportProfileSummaryPanel.Visibility = showSummary ? Visibility.Visible : Visibility.Collapsed;
        SupportProfileFormPanel.Visibility = showSummary ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Overwrites all six profile settings, including verification flags and trust level, with the
    /// server values and persists them; a null field from the server replaces the local value.
    /// </summary>
    private void SaveSupportProfileToSettings(SupportProfile profile)
    {
        _appSettings.SupportFullName = profile.FullName;
        _appSettings.SupportPhone = profile.Phone;
        _appSettings.SupportTelegramUsername = profile.TelegramUsername;
        _appSettings.SupportPhoneVerified = profile.PhoneVerified;
        _appSettings.SupportTelegramVerified = profile.TelegramVerified;
        _appSettings.SupportTrustLevel = profile.TrustLevel;
        SaveSettings();
    }

    private SupportProfile ReadSupportProfile() => new()
    {
        FullName = (SupportFullNameBox.Text ?? "").Trim(),
        Phone = (SupportPhoneBox.Text ?? "").Trim(),
        TelegramUsername = (SupportTelegramBox.Text ?? "").Trim().TrimStart('@')
    };

    /// <summary>
    /// Appends one chat bubble at the end of the panel. Sender type is matched ignoring case;
    /// anything other than admin or user, including null, is drawn as a system line. The body is
    /// passed through DiagnosticsBundle.Redact before display, the user's own text included. User
    /// bubbles sit right with an 80 left margin, admin bubbles left with an 80 right margin, system
    /// lines centered with 50 on each side.
    /// </summary>
    private void AddSupportLine(string senderType, string body, string? createdAt = null)
    {
        var isAdmin = string.Equals(senderType, "admin", StringComparison.OrdinalIgnoreCase);
        var isUser = string.Equals(senderType, "user", StringComparison.OrdinalIgnoreCase);
        var isSystem = !isAdmin && !isUser;
        var sender = isAdmin ? "Поддержка" : isUser ? "Вы" : "drariZa";
        var text = DiagnosticsBundle.Redact(body ?? "");

        var container = new Border
        {
            Background = isSystem
                ? new SolidColorBrush(Color.FromRgb(18, 35, 58))
                : isUser
                    ? new SolidColorBrush(Color.FromRgb(20, 64, 86))
                    : new SolidColorBrush(Color.FromRgb(14, 29, 49)),
            BorderBrush = isSystem
                ? new SolidColorBrush(Color.FromRgb(49, 93, 133))
                : isUser
                    ? new SolidColorBrush(Color.FromRgb(58, 208, 255))
                    : new SolidColorBrush(Color.FromRgb(32, 59, 94)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(isSystem ? 14 : 12),
            Padding = new Thickness(isSystem ? 8 : 10),
            Margin = isUser
                ? new Thickness(80, 0, 0, 8)
                : isSystem
                    ? new Thickness(50, 0, 50, 8)
                    : new Thickness(0, 0, 80, 8),
            HorizontalAlignment = isSystem ? HorizontalAlignment.Center : SenderHorizontalAlignment(isUser)
        };

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = sender,
            Foreground = isUser
                ? new SolidColorBrush(Color.FromRgb(213, 248, 255))
                : new SolidColorBrush(Color.FromRgb(142, 168, 197)),
            FontSize = 11,
            FontWeight = FontWeights.Bold
        });

        stack.Children.Add(new TextBlock
        {
            Text = text,
            Foreground = new SolidColorBrush(Color.FromRgb(238, 247, 255)),
            FontSize = isSystem ? 12 : 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        });

        // The timestamp line appears only for a non-blank createdAt and is shown as the raw
        // string; lines added locally pass null and so carry no time.
        if (!string.IsNullOrWhiteSpace(createdAt))
        {
            stack.Children.Add(new TextBlock
            {
                Text = createdAt,
                Foreground = new SolidColorBrush(Color.FromRgb(111, 137, 166)),
                FontSize = 10,
                Margin = new Thickness(0, 6, 0, 0)
            });
        }

        container.Child = stack;
        SupportMessagesPanel.Children.Add(container);
    }

    private static HorizontalAlignment SenderHorizontalAlignment(bool isUser) =>
        isUser ? HorizontalAlignment.Right : HorizontalAlignment.Left;

    /// <summary>
    /// Queued at Background priority, which the dispatcher runs after layout work, so bubbles just
    /// added are measured before scrolling; any exception from the scroll is swallowed.
    /// </summary>
    private void ScrollSupportToBottom()
    {
        Dispatcher.BeginInvoke(() =>
        {
            try { SupportMessagesScrollViewer.ScrollToEnd(); }
            catch { }
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Shows the overlay and hides it after the delay only if the text is still the same. If a
    /// newer toast replaced the text, the older timer leaves it alone; a newer toast with identical
    /// text can be hidden early by the older timer. The wait runs on the thread pool and the hide
    /// is marshalled back through the Dispatcher.
    /// </summary>
    private void ShowSupportToast(string text, int milliseconds = 2200)
    {
        SupportToastText.Text = text;
        SupportToastOverlay.Visibility = Visibility.Visible;
        var expected = text;
        _ = Task.Run(async () =>
        {
            await Task.Delay(milliseconds);
            await Dispatcher.InvokeAsync(() =>
            {
                if (SupportToastText.Text == expected)
                    SupportToastOverlay.Visibility = Visibility.Collapsed;
            });
        });
    }

    /// <summary>
    /// With a text, updates the status and shows a toast for 8000 ms while busy or 2200 ms
    /// otherwise. The calls in finally pass no text, so the last status message is kept. Each
    /// control is toggled in its own try so one failure does not skip the rest.
    /// </summary>
    private void SetSupportBusy(bool busy, string? text = null)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            SupportStatusBlock.Text = text;
            ShowSupportToast(text, busy ? 8000 : 2200);
        }

        try { SaveSupportProfileButton.IsEnabled = !busy; } catch { }
        try { SendSupportMessageButton.IsEnabled = !busy; } catch { }
        try { SendSupportDiagnosticsButton.IsEnabled = !busy; } catch { }
        try { SendSupportAttachmentButton.IsEnabled = !busy; } catch { }
        try { RefreshSupportButton.IsEnabled = !busy; } catch { }
        try { SupportMessageBox.IsEnabled = !busy; } catch { }
    }

    /// <summary>
    /// Чат должен быть доступен, даже если вход ещё не выполнен или JWT устарел.
    /// Поэтому перед действием поддержка сама пробует открыть сессию.
    /// </summary>
    private async Task<string?> EnsureSupportTokenAsync()
    {
        // Returns an existing token without checking its age; expired tokens surface later as
        // exceptions for HandleSessionExpiredAsync. Otherwise logs in once and re-reads, returning
        // null if still blank.
        var token = CurrentClientToken();
        if (!string.IsNullOrWhiteSpace(token)) return token;

        await LoginClientAccountAsync();
        token = CurrentClientToken();
        return string.IsNullOrWhiteSpace(token) ? null : token;
    }

    private void SupportNavButton_Click(object sender, RoutedEventArgs e)
    {
        ShowSupportPage(refresh: true);
    }

    private async void RefreshSupportButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshSupportAsync();
    }

    private void EditSupportProfileButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting the flag before UpdateSupportProfileMode forces the form to show even when a
        // saved profile exists.
        _supportProfileEditing = true;
        FillSupportProfileFromSettings();
        UpdateSupportProfileMode();
        ShowSupportToast("Редактирование профиля", 2200);
    }

    /// <summary>
    /// Saves the three text fields locally first, leaving verification flags untouched, then tries
    /// the server. Without a token it leaves edit mode and shows the summary. On a server error
    /// _supportProfileEditing stays true, so the form stays open with the typed values.
    /// </summary>
    private async void SaveSupportProfileButton_Click(object sender, RoutedEventArgs e)
    {
        var profile = ReadSupportProfile();

        // Профиль сохраняем мгновенно локально. Это больше не зависит от
        // серверной проверки телефона и Telegram.
        _appSettings.SupportFullName = profile.FullName;
        _appSettings.SupportPhone = profile.Phone;
        _appSettings.SupportTelegramUsername = profile.TelegramUsername;
        SaveSettings();

        // Runs after the local save, so a failed login does not lose what the user typed.
        var token = await EnsureSupportTokenAsync();
        if (string.IsNullOrWhiteSpace(token))
        {
            SupportStatusBlock.Text = "Профиль сохранён локально. Для отправки на сервер нужен вход.";
            _supportProfileEditing = false;
            FillSupportProfileFromSettings();
            UpdateSupportProfileMode();
            ShowSupportToast("Профиль сохранён локально", 2200);
            return;
        }

        try
        {
            SetSupportBusy(true, "Сохраняю профиль...");
            var result = await _supportApi.SaveProfileAsync(token, profile);
            // A successful save replaces the local fields, including flags and trust level, with
            // the server's copy.
            if (result.Profile is not null) SaveSupportProfileToSettings(result.Profile);
            _supportProfileEditing = false;
            FillSupportProfileFromSettings();
            UpdateSupportProfileMode();
            SupportStatusBlock.Text = "Профиль сохранён.";
            ShowSupportToast("Профиль сохранён", 2200);
        }
        catch (Exception ex)
        {
            if (await HandleSessionExpiredAsync(ex)) return;
            SupportStatusBlock.Text = "Ошибка: не удалось сохранить профиль: " + ex.Message;
            ShowSupportToast("Ошибка: не удалось отправить, попробуйте ещё раз", 2200);
        }
        finally { SetSupportBusy(false); }
    }

    private async void SendSupportMessageButton_Click(object sender, RoutedEventArgs e)
    {
        // Blank input is ignored without any message, and so is a missing token after the login
        // attempt.
        var body = (SupportMessageBox.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(body)) return;

        var token = await EnsureSupportTokenAsync();
        if (string.IsNullOrWhiteSpace(token)) return;

        try
        {
            SetSupportBusy(true, "Отправляю сообщение в поддержку...");
            // The profile comes from the form, not settings, and is pushed only when full name or
            // phone is filled; a form with only Telegram is not sent here. The save result is
            // discarded, so settings are not updated.
            var profile = ReadSupportProfile();
            if (!string.IsNullOrWhiteSpace(profile.FullName) || !string.IsNullOrWhiteSpace(profile.Phone))
                await _supportApi.SaveProfileAsync(token, profile);

            // The box is cleared and the bubble added only after the send succeeds, so on failure
            // the typed text stays for a retry.
            await _supportApi.SendMessageAsync(token, body);
            SupportMessageBox.Text = "";
            // The local echo has no timestamp; the server copy with its time appears on the next
            // refresh.
            AddSupportLine("user", body);
            SupportStatusBlock.Text = "Сообщение отправлено.";
            ShowSupportToast("Сообщение отправлено", 2200);
            ScrollSupportToBottom();
        }
        catch (Exception ex)
        {
            if (await HandleSessionExpiredAsync(ex)) return;
            SupportStatusBlock.Text = "Ошибка: не удалось отправить сообщение: " + ex.Message;
            ShowSupportToast("Ошибка: не удалось отправить, попробуйте ещё раз", 2200);
        }
        finally { SetSupportBusy(false); }
    }

    private async void SendDiagnosticsButton_Click(object sender, RoutedEventArgs e)
    {
        // The token is obtained before the confirmation dialog, so a login can happen even if the
        // user then cancels.
        var token = await EnsureSupportTokenAsync();
        if (string.IsNullOrWhiteSpace(token)) return;

        // Only the primary button counts as consent; cancel or closing the dialog ends the action.
        var ok = AppDialog.Choice(this,
            "Отправить диагностику",
            "drariZa соберёт версию приложения, состояние службы, логи, маршруты, DNS и сетевую конфигурацию. Токены, UUID, VLESS-ссылки, cookies и пароли будут скрыты перед отправкой.",
            "Отправить",
            secondaryText: "",
            cancelText: "Отмена") == AppDialogChoice.Primary;
        if (!ok) return;

        try
        {
            OnLog("[support diagnostics] diagnostics_build_started");
            SetSupportBusy(true, "Собираю диагностику...");
            // The bundle uses current settings, the selected profile and live VPN state; the next
            // log lines record its path, whether the file exists, and its size.
            var bundle = await DiagnosticsBundle.CreateAsync(_appSettings, SelectedProfile, IsVpnRunningNow());
            OnLog($"[support diagnostics] diagnostics_zip_path={bundle.ZipPath}");
            OnLog($"[support diagnostics] diagnostics_zip_exists={File.Exists(bundle.ZipPath)}");
            OnLog($"[support diagnostics] diagnostics_zip_size={bundle.SizeBytes}");

            SetSupportBusy(true, "Архивирую логи...");
            // The pause does no work; it only keeps the status text on screen for 250 ms before
            // the upload starts.
            await Task.Delay(250);
            SetSupportBusy(true, "Отправляю диагностику...");
            // The chat message names only the file, while the local line also shows the bundle's
            // SHA-256. If the upload succeeds but the message fails, the catch still reports an
            // error.
            await _supportApi.UploadDiagnosticsAsync(token, bundle.ZipPath);
            await _supportApi.SendMessageAsync(token, $"Пользователь отправил диагностику: {Path.GetFileName(bundle.ZipPath)}");
            AddSupportLine("system", $"Диагностика отправлена: {Path.GetFileName(bundle.ZipPath)}, SHA-256 {bundle.Sha256}");
            SupportStatusBlock.Text = "Диагностика отправлена.";
            ShowSupportToast("Диагностика отправлена", 2200);
            ScrollSupportToBottom();
        }
        catch (Exception ex)
        {
            if (await HandleSessionExpiredAsync(ex)) return;
            SupportStatusBlock.Text = "Ошибка: не удалось отправить диагностику: " + ex.Message;
            ShowSupportToast("Ошибка: не удалось отправить, попробуйте ещё раз", 2200);
        }
        finally { SetSupportBusy(false); }
    }

    private async void SendSupportAttachmentButton_Click(object sender, RoutedEventArgs e)
    {
        var token = await EnsureSupportTokenAsync();
        if (string.IsNullOrWhiteSpace(token)) return;

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Прикрепить файл",
            Filter = "Поддерживаемые файлы|*.jpg;*.jpeg;*.png;*.webp;*.heic;*.pdf;*.txt;*.log;*.zip;*.m4a;*.mp3;*.wav;*.ogg|Все файлы|*.*",
            CheckFileExists = true,
            Multiselect = false
        };
        // The dialog returns null or false on cancel, and both end the action.
        if (dialog.ShowDialog(this) != true) return;

        var filePath = dialog.FileName;
        // The filter's all-files option lets any file be picked, so type and size are checked
        // again here.
        if (!IsAllowedSupportAttachment(filePath, out var message))
        {
            AppDialog.Warning(this, "Вложение", message);
            return;
        }

        var fileInfo = new FileInfo(filePath);
        var ok = AppDialog.Choice(this,
            "Отправить файл",
            $"Файл: {fileInfo.Name}{Environment.NewLine}Размер: {FormatFileSize(fileInfo.Length)}{Environment.NewLine}Путь не будет отправлен в чат.",
            "Отправить",
            secondaryText: "",
            cancelText: "Отмена") == AppDialogChoice.Primary;
        if (!ok) return;

        try
        {
            SetSupportBusy(true, "Отправляю файл...");
            // The Progress instance is created on the UI thread, so its callbacks run there and
            // can set the status; values print with no decimals, so 42.7 shows as 43%.
            var progress = new Progress<double>(value => SupportStatusBlock.Text = $"Отправляю файл... {value:0}%");
            var result = await SupportAttachmentApi.UploadAsync(token, filePath, AttachmentKindFor(filePath), progress);
            // Only the file name and the returned attachment id go into the line, never the local
            // path.
            AddSupportLine("system", $"Файл отправлен: {fileInfo.Name} · attachment_id={result.AttachmentId}");
            SupportStatusBlock.Text = "Файл отправлен.";
            ShowSupportToast("Файл отправлен", 2200);
            ScrollSupportToBottom();
        }
        catch (Exception ex)
        {
            if (await HandleSessionExpiredAsync(ex)) return;
            SupportStatusBlock.Text = "Ошибка: не удалось отправить файл: " + ex.Message;
            ShowSupportToast("Ошибка: не удалось отправить файл", 2200);
        }
        finally { SetSupportBusy(false); }
    }

    /// <summary>
    /// The extension is lowercased and the set ignores case, so ".JPG" passes; a file with no
    /// extension yields "" and fails. The limit is 20 * 1024 * 1024 = 20,971,520 bytes: a file of
    /// exactly that size passes, one byte more fails. message stays empty on success.
    /// </summary>
    private static bool IsAllowedSupportAttachment(string filePath, out string message)
    {
        message = "";
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".jpg", ".jpeg", ".png", ".webp", ".heic", ".pdf", ".txt", ".log", ".zip", ".m4a", ".mp3", ".wav", ".ogg"
        };
        if (!allowed.Contains(extension))
        {
            message = "Этот тип файла пока не поддерживается.";
            return false;
        }

        var info = new FileInfo(filePath);
        if (info.Length > 20 * 1024 * 1024)
        {
            message = "Файл слишком большой. Максимум 20 MB.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Images map to image, audio to voice, and the remaining allowed types (pdf, txt, log, zip) to
    /// file; any extension added to the allowed list falls to file unless listed here.
    /// </summary>
    private static string AttachmentKindFor(string filePath)
    {
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        return extension switch
        {
            ".jpg" or ".jpeg" or ".png" or ".webp" or ".heic" => "image",
            ".m4a" or ".mp3" or ".wav" or ".ogg" => "voice",
            _ => "file"
        };
    }

    private async void ServiceRetryButton_Click(object sender, RoutedEventArgs e)
    {
        // In safe mode the action is blocked before any service call.
        if (BlockVpnActionInSafeMode("service-retry")) return;
        await CheckInitialServiceHealthAsync();
    }

    /// <summary>
    /// The first status text is replaced almost at once by the route cleanup step. Errors from
    /// RepairVpnAsync are only logged, so the service restart through RepairAsync is still
    /// attempted; a null response logs a fallback text. After a 1.5 s wait the health check runs
    /// again to refresh the page.
    /// </summary>
    private async void ServiceRepairButton_Click(object sender, RoutedEventArgs e)
    {
        if (BlockVpnActionInSafeMode("service-repair")) return;
        ServiceRepairStatusBlock.Text = "Проверяю виртуальный адаптер...";
        SetMainStatus("Проверяю виртуальный адаптер...");

        try
        {
            ServiceRepairStatusBlock.Text = "Очищаю старые маршруты...";
            SetMainStatus("Очищаю старые маршруты...");
            var repairResponse = await _serviceClient.RepairVpnAsync();
            OnLog("[repair vpn] " + (repairResponse?.Message ?? "no service response"));
        }
        catch (Exception ex)
        {
            OnLog("[repair vpn] " + ex.Message);
        }

        ServiceRepairStatusBlock.Text = "Перезапускаю службу...";
        SetMainStatus("Перезапускаю службу...");
        var result = await _serviceClient.RepairAsync();
        ServiceRepairStatusBlock.Text = result.Message + Environment.NewLine + "Попробуйте включить VPN снова.";
        SetMainStatus("Попробуйте включить VPN снова.");
        await Task.Delay(1500);
        await CheckInitialServiceHealthAsync();
    }

    private void OpenTelegramSupportButton_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute makes the OS open the address with its default handler; without it
        // Process.Start on .NET Core would try to run the address as a program.
        Process.Start(new ProcessStartInfo("https://t.me/example_support") { UseShellExecute = true });
    }

    /// <summary>
    /// Hides every other page and shows the service page, each step in its own try so one missing
    /// element does not stop the switch. Popups are closed and the status line depends on whether
    /// the VPN is running now.
    /// </summary>
    private void ShowServicePage()
    {
        try { UserMenuPopup.IsOpen = false; } catch { }
        SetActiveNav("service");

        try { HomePage.Visibility = Visibility.Collapsed; } catch { }
        try { AccountPage.Visibility = Visibility.Collapsed; } catch { }
        try { AddPage.Visibility = Visibility.Collapsed; } catch { }
        try { DevicesPage.Visibility = Visibility.Collapsed; } catch { }
        try { SupportPage.Visibility = Visibility.Collapsed; } catch { }
        try { ServicePage.Visibility = Visibility.Visible; } catch { }

        ProfilePopup.IsOpen = false;
        DiagnosticsPopup.IsOpen = false;
        UpdateProUiVisibility();

        try
        {
            ServiceStatusBlock.Text = IsVpnRunningNow()
                ? "VPN подключён. Можно проверить доступ или открыть логи."
                : "VPN не подключён. Можно загрузить устройство, подключиться и затем проверить доступ.";
        }
        catch { }
    }

    private void DiagnosticsButton_Click(object sender, RoutedEventArgs e)
    {
        ShowServicePage();
    }

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        EditSelectedProfile();
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        DeleteSelectedProfile();
    }

    /// <summary>
    /// Mirrors the selection into QuickProfilesList. Both handlers assign only when the items
    /// differ by reference, so one change makes a single round trip instead of looping. Settings
    /// are saved and the UI updated on every change, deselection included.
    /// </summary>
    private void ProfilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (QuickProfilesList is not null && !ReferenceEquals(QuickProfilesList.SelectedItem, ProfilesList.SelectedItem))
            QuickProfilesList.SelectedItem = ProfilesList.SelectedItem;
        // A null SelectedProfile makes the comparison false, so nothing is remembered.
        if (SelectedProfile?.ClientDeviceId > 0)
            RememberSelectedCachedProfile(SelectedProfile);
        SaveSettings();
        UpdateUi();
    }

    private void QuickProfilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared quick list is ignored so it cannot clear the main list's selection.
        if (QuickProfilesList.SelectedItem is null)
            return;

        if (!ReferenceEquals(ProfilesList.SelectedItem, QuickProfilesList.SelectedItem))
            ProfilesList.SelectedItem = QuickProfilesList.SelectedItem;

        ProfilePopup.IsOpen = false;

        // Only profiles with a positive device id are cached and logged, with a check for a device
        // mismatch.
        if (SelectedProfile?.ClientDeviceId > 0)
        {
            RememberSelectedCachedProfile(SelectedProfile);
            OnLog($"[state] SelectedDeviceChanged device_id={SelectedProfile.ClientDeviceId} name={CustomerProfileTitle(SelectedProfile)}");
            LogDeviceMismatchIfNeeded();
        }

        SaveSettings();
        UpdateUi();
    }

    /// <summary>
    /// Persists the auto-connect choice immediately on both check and uncheck.
    /// </summary>
    private void AutoConnectCheck_Changed(object sender, RoutedEventArgs e) => SaveSettings();

    /// <summary>
    /// Walks up the visual tree from the click source; clicks inside any Button are ignored so the
    /// window controls do not start a drag. A double click toggles maximize. DragMove throws when
    /// the left button is no longer pressed, and the catch absorbs that.
    /// </summary>
    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            if (e.OriginalSource is DependencyObject original)
            {
                var source = original;
                while (source is not null)
                {
                    if (source is Button) return;
                    source = VisualTreeHelper.GetParent(source);
                }
            }

            if (e.ClickCount == 2)
            {
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                return;
            }

            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }
        catch { }
    }

    private void WindowMinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void WindowMaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void WindowCloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Unless _forceExit is set, the close is cancelled and the window is hidden and removed from
    /// the taskbar, so the app keeps running; only a forced exit reaches OnClosed.
    /// </summary>
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_forceExit)
            return;

        e.Cancel = true;
        ShowInTaskbar = false;
        Hide();
    }

    /// <summary>
    /// Stops both timers and disposes the tray icon; the null-conditional calls tolerate any of
    /// them never having been created.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _serverRefreshTimer?.Stop();
        _desiredVpnRecoveryTimer?.Stop();
        _trayIcon?.Dispose();
        base.OnClosed(e);
    }
}
