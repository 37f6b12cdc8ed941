/*
 * Window logic for update prompts, app shutdown, the log view, settings persistence, device and
 * profile titles, and the lifecycle of the connect-ip billing session. Update results are logged,
 * filtered by a six-hour snooze stored in settings, and offered in a download dialog. Shutdown
 * stops timers and the VPN, through the service first and the local manager as fallback, then
 * releases the billing session and forces process exit. Most state lives in `_appSettings` and is
 * persisted through `SaveSettings`. Session heartbeats and releases pick the V2 or the legacy API
 * depending on whether a complete V2 identity is stored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace drariZa;

public partial class MainWindow : Window
{
    /// <summary>
    /// Errors are always logged, but a dialog appears only for a manual check. A manual check skips
    /// both suppression checks below. It still sets the shown flag, so a later automatic check in
    /// the same run stays silent.
    /// </summary>
    private void ShowUpdateCheckResult(UpdateCheckResult result, bool manual)
    {
        if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
        {
            OnLog("[update] " + result.ErrorMessage);
            if (manual)
            {
                AppDialog.Warning(this, "Обновления", result.ErrorMessage);
            }

            return;
        }

        if (!result.IsUpdateAvailable)
        {
            if (manual)
            {
                AppDialog.Info(this, "Обновления", "У вас последняя версия drariZa: " + UpdateChecker.CurrentVersion);
            }

            return;
        }

        // Automatic checks respect the snooze written by `RememberUpdatePromptLater`, so a
        // dismissed version is not re-offered within six hours.
        if (!manual && ShouldSuppressAutomaticUpdatePrompt(result))
        {
            return;
        }

        // Only one automatic prompt is shown per run of the window, even across different
        // versions.
        if (!manual && _automaticUpdateNotificationShown)
        {
            return;
        }

        _automaticUpdateNotificationShown = true;
        ShowUpdateAvailableDialog(result);
    }

    /// <summary>
    /// A hidden window is restored first so the dialog has a visible owner.
    /// </summary>
    private void ShowUpdateAvailableDialog(UpdateCheckResult result)
    {
        if (!IsVisible)
        {
            ShowMainWindow();
        }

        var choice = AppDialog.Choice(
            this,
            "Доступна новая версия drariZa " + result.LatestVersion,
            BuildUpdateDialogMessage(result),
            "Скачать",
            "",
            "Позже");

        // Any result other than the primary button, including closing the dialog, counts as
        // "later" and starts the six-hour snooze for this version.
        if (choice != AppDialogChoice.Primary)
        {
            RememberUpdatePromptLater(result.LatestVersion);
            return;
        }

        // The direct download link is preferred, and the release page link is the fallback.
        var url = !string.IsNullOrWhiteSpace(result.DownloadUrl) ? result.DownloadUrl : result.LatestUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            AppDialog.Warning(this, "Обновления", "Ссылка на скачивание не найдена.");
            return;
        }

        // `UseShellExecute` is required so that a URL, rather than an executable path, opens in
        // the system's default handler.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// Returns true only when the same version, compared case-insensitively, was dismissed less
    /// than six hours ago. Example: dismissed at 10:00 UTC, an automatic check at 14:00 is
    /// suppressed and one at 16:30 is shown. A blank version or an unparsable timestamp never
    /// suppresses.
    /// </summary>
    private bool ShouldSuppressAutomaticUpdatePrompt(UpdateCheckResult result)
    {
        var version = result.LatestVersion?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(version))
        {
            return false;
        }

        if (!string.Equals(_appSettings.LastUpdatePromptVersion, version, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The stored value is written with the round-trip "O" format in UTC. `AssumeUniversal`
        // with `AdjustToUniversal` keeps it in UTC so the subtraction against `UtcNow` is correct.
        if (!DateTime.TryParse(
                _appSettings.LastUpdatePromptAtUtc,
                null,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var shownAtUtc))
        {
            return false;
        }

        return DateTime.UtcNow - shownAtUtc < TimeSpan.FromHours(6);
    }

    /// <summary>
    /// The trimmed version and a round-trip UTC timestamp are saved immediately, so the snooze
    /// survives a restart.
    /// </summary>
    private void RememberUpdatePromptLater(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return;
        }

        _appSettings.LastUpdatePromptVersion = version.Trim();
        _appSettings.LastUpdatePromptAtUtc = DateTime.UtcNow.ToString("O");
        SaveSettings();
    }

    /// <summary>
    /// Sections are separated by blank lines, and the title falls back to a generic name plus the
    /// version. The SHA-256 line is always added, stating explicitly when the manifest has no hash.
    /// </summary>
    private static string BuildUpdateDialogMessage(UpdateCheckResult result)
    {
        var lines = new List<string>
        {
            string.IsNullOrWhiteSpace(result.Title) ? "drariZa Windows " + result.LatestVersion : result.Title
        };

        if (!string.IsNullOrWhiteSpace(result.Summary))
        {
            lines.Add("");
            lines.Add(result.Summary);
        }

        if (result.Changes.Length > 0)
        {
            lines.Add("");
            lines.Add("Что изменилось:");
            foreach (var change in result.Changes)
            {
                lines.Add("- " + change);
            }
        }

        // Zero or negative sizes are treated as unknown and omitted.
        if (result.SizeBytes.HasValue && result.SizeBytes.Value > 0)
        {
            lines.Add("");
            lines.Add("Размер файла: " + FormatFileSize(result.SizeBytes.Value));
        }

        lines.Add("");
        lines.Add(string.IsNullOrWhiteSpace(result.Sha256)
            ? "SHA-256: не указан в манифесте"
            : "SHA-256: " + ShortSha256(result.Sha256));

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Every non-hex character is stripped first, then at most 16 hex digits are kept. Example: a
    /// 64-digit hash shows as its first 16 digits plus an ellipsis, while a 12-digit value is
    /// returned whole.
    /// </summary>
    private static string ShortSha256(string value)
    {
        var normalized = new string((value ?? "").Where(Uri.IsHexDigit).ToArray());
        if (normalized.Length <= 16)
        {
            return normalized;
        }

        return normalized[..16] + "…";
    }

    /// <summary>
    /// Values of 1 MiB and above are shown with one decimal place. Example: 1,572,864 bytes becomes
    /// "1.5 MB" and 500,000 bytes becomes "500,000 bytes". Both use the current culture's
    /// separators.
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        const double mb = 1024.0 * 1024.0;
        if (bytes >= mb)
        {
            return (bytes / mb).ToString("0.0") + " MB";
        }

        return bytes.ToString("N0") + " bytes";
    }

    /// <summary>
    /// Fire-and-forget entry point for event handlers that cannot await the shutdown sequence.
    /// </summary>
    private async void ExitApp()
    {
        await ExitAppAsync();
    }

    private async Task ExitAppAsync()
    {
        // The `_exitStarted` guard makes repeated exit requests, for example from the tray and the
        // window together, run the sequence only once.
        if (_exitStarted)
        {
            return;
        }

        _exitStarted = true;
        // Setting `_forceExit` and stopping the recovery and refresh timers first prevents them
        // from restarting the VPN or touching servers while shutdown is in progress.
        _forceExit = true;
        _desiredVpnRecoveryTimer?.Stop();
        _serverRefreshTimer?.Stop();
        HideTrayIconForShutdown();
        await StopWindowsAccessLoopsAsync();

        // In no-VPN-actions mode the service, core and session release are all skipped, and only
        // the tray icon and the process are shut down.
        if (SafeRunMode.NoVpnActions)
        {
            OnLog("[safe-mode] exit without service/core stop");
            _trayIcon?.Dispose();
            ForceProcessExitSoon(1500);
            System.Windows.Application.Current.Shutdown();
            return;
        }

        var stoppedByService = false;

        try
        {
            // The service is asked to stop first, with a 2.5 s timeout. An OK response also
            // records that service mode is available and not running, which `IsVpnRunningNow`
            // relies on below.
            var response = await _serviceClient.StopAsync(2500);
            if (response is { Ok: true })
            {
                _serviceModeAvailable = true;
                _serviceIsRunning = false;
                stoppedByService = true;
            }
        }
        catch
        {
        }

        // The fallback runs only when the service did not confirm the stop.
        if (!stoppedByService)
        {
            try
            {
                // `WaitAsync` caps the wait at 1.2 s. On timeout it throws, which is swallowed,
                // while `Stop` may keep running in the background.
                await Task.Run(() => _manager.Stop()).WaitAsync(TimeSpan.FromMilliseconds(1200));
            }
            catch
            {
            }

            try
            {
                await _serviceClient.StopWindowsServiceAsync(1500);
            }
            catch
            {
                // ignore
            }
        }

        // The billing session is released only when the tunnel is known to be down: either the
        // service confirmed the stop or no running VPN is reported. This avoids releasing while
        // traffic may still flow.
        if (HasWindowsConnectIpActiveSession() && (stoppedByService || !IsVpnRunningNow()))
        {
            await ReleaseWindowsConnectIpActiveSessionAsync("exit_app");
        }

        _trayIcon?.Dispose();
        // The delayed forced exit is scheduled before `Shutdown` as a backstop in case the WPF
        // shutdown does not end the process within 1.5 s.
        ForceProcessExitSoon(1500);
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// The tray menu is disabled and the icon hidden at once so no tray command can run during
    /// shutdown. Any failure here is ignored so exit continues.
    /// </summary>
    private void HideTrayIconForShutdown()
    {
        try
        {
            if (_trayIcon?.ContextMenuStrip != null)
            {
                _trayIcon.ContextMenuStrip.Enabled = false;
            }

            if (_trayIcon != null)
            {
                _trayIcon.Visible = false;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs on a thread-pool task that calls `Environment.Exit(0)` after the delay, whatever state
    /// the UI thread is in.
    /// </summary>
    private static void ForceProcessExitSoon(int delayMs)
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(delayMs);

            try
            {
                Environment.Exit(0);
            }
            catch
            {
                // ignore
            }
        });
    }

    /// <summary>
    /// Safe to call from any thread, because all work is marshalled to the UI dispatcher
    /// asynchronously. Blank or null messages are dropped after trimming.
    /// </summary>
    private void OnLog(string message)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var text = message?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            LogBox.AppendText(DateTime.Now.ToString("HH:mm:ss") + " " + text + Environment.NewLine);
            LogBox.ScrollToEnd();

            // In session-first billing mode the status text is only ever set to the running text
            // here and is never changed when stopped. The device-specific wording below applies
            // only outside that mode.
            if (WindowsConnectIpContract.SessionFirstBillingEnabled)
            {
                if (IsVpnRunningNow())
                {
                    StatusBlock.Text = "VPN включён";
                }

                return;
            }

            if (IsVpnRunningForSelectedDevice())
            {
                StatusBlock.Text = "Подключено";
            }
            else if (IsVpnRunningNow())
            {
                StatusBlock.Text = "VPN работает на другом устройстве";
            }
        }));
    }


    /// <summary>
    /// A null result from the store yields default settings. Profiles are copied into the existing
    /// `_profiles` collection instead of replacing it, so lists bound to it keep the same source.
    /// </summary>
    private void LoadSettings()
    {
        _appSettings = _settings.Load() ?? new AppSettings();
        _profiles.Clear();
        foreach (var profile in _appSettings.Profiles)
        {
            _profiles.Add(profile);
        }

        AutoConnectCheck.IsChecked = _appSettings.AutoConnectOnStart;
    }

    /// <summary>
    /// Snapshots the in-memory profiles and UI state into `_appSettings` before saving. When
    /// nothing is selected, the previously stored selected id is kept rather than cleared.
    /// </summary>
    private void SaveSettings()
    {
        _appSettings.Profiles = _profiles.ToList();
        _appSettings.SelectedProfileId = SelectedProfile?.LocalId ?? _appSettings.SelectedProfileId;
        _appSettings.AutoConnectOnStart = AutoConnectCheck.IsChecked == true;
        _settings.Save(_appSettings);
    }

    /// <summary>
    /// Both lists share one collection and one selected item. The stored selected id wins, with the
    /// first profile as the fallback when that id is not found.
    /// </summary>
    private void RefreshProfileList()
    {
        ProfilesList.ItemsSource = _profiles;
        QuickProfilesList.ItemsSource = _profiles;

        if (_profiles.Count == 0)
        {
            ProfilesList.SelectedItem = null;
            QuickProfilesList.SelectedItem = null;
            return;
        }

        var selected = _profiles.FirstOrDefault(p => p.LocalId == _appSettings.SelectedProfileId) ?? _profiles[0];
        ProfilesList.SelectedItem = selected;
        QuickProfilesList.SelectedItem = selected;
    }

    /// <summary>
    /// Extracts a short display name from a profile name that may embed an id token. The token is
    /// either "web_u" or a "u&lt;digits&gt;_d" match. Example: "Office (web_u12_d3_laptop)" becomes
    /// "Office", because text around the bracketed token wins. "(web_u12_d3_laptop)" becomes
    /// "laptop", because with no surrounding text the part after the segment following "_d" is
    /// used.
    /// </summary>
    private static string FriendlyDeviceName(VlessProfile p)
    {
        if (p is null)
        {
            return "Нет доступа";
        }

        var name = string.IsNullOrWhiteSpace(p.Name) ? "Устройство" : p.Name.Trim();

        var uIdx = name.IndexOf("web_u", StringComparison.OrdinalIgnoreCase);
        if (uIdx < 0)
        {
            var idMatch = System.Text.RegularExpressions.Regex.Match(name, @"u\d+_d", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            uIdx = idMatch.Success ? idMatch.Index : -1;
        }

        if (uIdx >= 0)
        {
            // The token ends at the next ")", else the next "]", else the end of the name.
            var end = name.IndexOf(")", uIdx, StringComparison.OrdinalIgnoreCase);
            if (end < 0)
            {
                end = name.IndexOf("]", uIdx, StringComparison.OrdinalIgnoreCase);
            }
            if (end < 0)
            {
                end = name.Length;
            }

            var suffix = name.Substring(uIdx, Math.Max(0, end - uIdx));
            // `LastIndexOfAny` searches backward from the token start, so an opening bracket just
            // before the token is dropped along with it.
            var startParen = name.LastIndexOfAny(new[] { '(', '[' }, uIdx);
            var customerPart = (name.Substring(0, startParen >= 0 ? startParen : uIdx) + " " + name.Substring(Math.Min(name.Length, end + 1))).Trim();
            var devIdx = suffix.IndexOf("_d", StringComparison.OrdinalIgnoreCase);
            if (customerPart.Length > 0)
            {
                name = customerPart;
            }
            else if (devIdx >= 0)
            {
                var after = suffix.IndexOf("_", devIdx + 2, StringComparison.OrdinalIgnoreCase);
                name = after >= 0 && after + 1 < suffix.Length
                    ? suffix.Substring(after + 1)
                    : suffix;
            }
            else
            {
                name = suffix;
            }
        }

        // Underscores and hyphens become spaces and runs of spaces are collapsed. An empty result
        // or a bare "VPN" becomes a generic PC name, and anything over 28 characters is cut with
        // an ellipsis.
        name = name.Replace("_", " ").Replace("-", " ").Trim();
        while (name.Contains("  "))
        {
            name = name.Replace("  ", " ");
        }

        if (string.IsNullOrWhiteSpace(name) || name.Equals("VPN", StringComparison.OrdinalIgnoreCase))
        {
            name = "Windows PC";
        }

        return name.Length > 28 ? name.Substring(0, 28).Trim() + "…" : name;
    }

    /// <summary>
    /// The address is checked for a fixed substring and two fixed prefixes. Only these map to the
    /// country label, and every other address gets the generic "VPN" prefix.
    /// </summary>
    private static string CountryPrefixFor(VlessProfile? p)
    {
        var address = p?.Address ?? "";
        if (address.Contains("drariza", StringComparison.OrdinalIgnoreCase)
            || address.StartsWith("203.0.113.1", StringComparison.OrdinalIgnoreCase)
            || address.StartsWith("203.0.113.2", StringComparison.OrdinalIgnoreCase))
        {
            return "Россия";
        }

        return "VPN";
    }

    private static string CustomerProfileTitle(VlessProfile p)
    {
        if (p is null)
        {
            return "Нет доступа";
        }

        return CountryPrefixFor(p) + " · " + FriendlyDeviceName(p);
    }

    /// <summary>
    /// The gradient origin sits up and left of center, which gives a highlight spot. Three stops
    /// run from light at the origin through mid to dark at the rim.
    /// </summary>
    private static Brush MakePowerBrush(System.Windows.Media.Color light, System.Windows.Media.Color mid, System.Windows.Media.Color dark) => new RadialGradientBrush
    {
        GradientOrigin = new Point(0.32, 0.24),
        Center = new Point(0.48, 0.48),
        RadiusX = 0.72,
        RadiusY = 0.72,
        GradientStops = new GradientStopCollection
        {
            new GradientStop(light, 0.0),
            new GradientStop(mid, 0.46),
            new GradientStop(dark, 1.0)
        }
    };

    /// <summary>
    /// Service mode flags are authoritative whenever the service is reachable, and the local
    /// manager is consulted only otherwise.
    /// </summary>
    private bool IsVpnRunningNow() => _serviceModeAvailable ? _serviceIsRunning : _manager.IsRunning;

    /// <summary>
    /// Returns 0 when nothing runs. Otherwise it returns the device id from the same source that
    /// `IsVpnRunningNow` used.
    /// </summary>
    private int CurrentActiveConfigDeviceId()
    {
        if (!IsVpnRunningNow())
        {
            return 0;
        }

        return _serviceModeAvailable ? _serviceActiveConfigDeviceId : _localActiveConfigDeviceId;
    }

    /// <summary>
    /// With no selected device (id 0 or less), a match requires that the running config also has no
    /// device id. Otherwise both ids must be positive and equal. Example: selected 5 and active 5
    /// gives true, while selected 5 and active 0 gives false.
    /// </summary>
    private bool IsVpnRunningForSelectedDevice()
    {
        var selectedDeviceId = _appSettings.ClientApiSelectedDeviceId;
        var activeDeviceId = CurrentActiveConfigDeviceId();

        if (!IsVpnRunningNow())
        {
            return false;
        }

        if (selectedDeviceId <= 0)
        {
            return activeDeviceId <= 0;
        }

        return activeDeviceId > 0 && activeDeviceId == selectedDeviceId;
    }

    /// <summary>
    /// Ids of 0 or less never match a cached profile. When several profiles share a device id, the
    /// first one in list order is returned.
    /// </summary>
    private VlessProfile? FindCachedProfileForDevice(int deviceId)
    {
        if (deviceId <= 0)
        {
            return null;
        }

        return _profiles.FirstOrDefault(p => p.ClientDeviceId == deviceId);
    }

    private VlessProfile? CachedProfileForSelectedDevice()
    {
        return FindCachedProfileForDevice(_appSettings.ClientApiSelectedDeviceId);
    }

    /// <summary>
    /// Updates the persisted cache flags without saving. The caller is responsible for
    /// `SaveSettings`.
    /// </summary>
    private void UpdateSelectedDeviceCacheState()
    {
        var selectedDeviceId = _appSettings.ClientApiSelectedDeviceId;
        var cached = FindCachedProfileForDevice(selectedDeviceId);
        _appSettings.ClientApiSelectedDeviceConfigCached = cached is not null;
        _appSettings.ClientApiSelectedDeviceConfigDeviceId = cached?.ClientDeviceId ?? 0;
    }

    /// <summary>
    /// Precedence is the explicit access status, then the generic status, then the active flag,
    /// then config availability.
    /// </summary>
    private static string DeviceStatusForSettings(ClientDevice device)
    {
        if (!string.IsNullOrWhiteSpace(device.AccessStatus))
        {
            return device.AccessStatus.Trim();
        }

        if (!string.IsNullOrWhiteSpace(device.Status))
        {
            return device.Status.Trim();
        }

        if (device.IsActive)
        {
            return "active";
        }

        return device.ConfigAvailable ? "config_available" : "inactive";
    }

    /// <summary>
    /// A device without an available config is always unavailable. Otherwise its status is matched
    /// by substring, case-insensitively. Example: "subscription_expired" or "inactive" gives true,
    /// while "active" gives false.
    /// </summary>
    private static bool IsDeviceAccessUnavailable(ClientDevice device)
    {
        if (!device.ConfigAvailable)
        {
            return true;
        }

        var status = DeviceStatusForSettings(device).ToLowerInvariant();
        return status.Contains("failed") ||
               status.Contains("expired") ||
               status.Contains("ended") ||
               status.Contains("inactive");
    }

    /// <summary>
    /// Uses the same keyword set as `IsDeviceAccessUnavailable` on the stored status. A null status
    /// reads as empty and gives false.
    /// </summary>
    private bool IsSelectedDeviceKnownUnavailable()
    {
        var status = (_appSettings.ClientApiSelectedDeviceStatus ?? "").ToLowerInvariant();
        return status.Contains("failed") ||
               status.Contains("expired") ||
               status.Contains("ended") ||
               status.Contains("inactive");
    }

    /// <summary>
    /// Lookup order: home device options, then cached profiles, then the stored active-config name
    /// (only when its id matches), then a raw id label.
    /// </summary>
    private string ActiveConfigDeviceTitle(int deviceId)
    {
        if (deviceId <= 0)
        {
            return "неизвестное устройство";
        }

        var home = _homeDeviceOptions.FirstOrDefault(d => d.DeviceId == deviceId);
        if (home is not null)
        {
            return home.Title;
        }

        var cached = FindCachedProfileForDevice(deviceId);
        if (cached is not null)
        {
            return CustomerProfileTitle(cached);
        }

        if (_appSettings.ActiveConfigDeviceId == deviceId && !string.IsNullOrWhiteSpace(_appSettings.ActiveConfigDeviceName))
        {
            return _appSettings.ActiveConfigDeviceName!;
        }

        return "device_id=" + deviceId;
    }

    /// <summary>
    /// Marks the config as actually started by setting the local running id and a start time. The
    /// stored selected device name is preferred over the generated title only for profiles bound to
    /// a device. Settings are not saved here.
    /// </summary>
    private void RememberActiveConfig(VlessProfile profile)
    {
        _appSettings.ActiveConfigDeviceId = profile.ClientDeviceId;
        _localActiveConfigDeviceId = profile.ClientDeviceId;
        _appSettings.ActiveConfigDeviceName = profile.ClientDeviceId > 0
            ? (string.IsNullOrWhiteSpace(_appSettings.ClientApiSelectedDeviceName)
                ? CustomerProfileTitle(profile)
                : _appSettings.ClientApiSelectedDeviceName)
            : CustomerProfileTitle(profile);
        _appSettings.ActiveConfigStartedAtUtc = DateTime.UtcNow.ToString("O");
    }

    /// <summary>
    /// Same naming as `RememberActiveConfig`, but the local running id is left as it is and the
    /// start time is cleared, recording a chosen config that has not started.
    /// </summary>
    private void RememberPreparedConfig(VlessProfile profile)
    {
        _appSettings.ActiveConfigDeviceId = profile.ClientDeviceId;
        _appSettings.ActiveConfigDeviceName = profile.ClientDeviceId > 0
            ? (string.IsNullOrWhiteSpace(_appSettings.ClientApiSelectedDeviceName)
                ? CustomerProfileTitle(profile)
                : _appSettings.ClientApiSelectedDeviceName)
            : CustomerProfileTitle(profile);
        _appSettings.ActiveConfigStartedAtUtc = null;
    }

    /// <summary>
    /// Clears both runtime ids and the persisted fields without saving.
    /// </summary>
    private void ClearActiveConfig()
    {
        _serviceActiveConfigDeviceId = 0;
        _localActiveConfigDeviceId = 0;
        _appSettings.ActiveConfigDeviceId = 0;
        _appSettings.ActiveConfigDeviceName = null;
        _appSettings.ActiveConfigStartedAtUtc = null;
    }

    /// <summary>
    /// Settings are saved only when the helper produced a different id, so repeated calls do not
    /// rewrite the settings file.
    /// </summary>
    private string EnsureWindowsConnectIpClientInstanceId()
    {
        var before = _appSettings.WindowsConnectIpClientInstanceId;
        var value = WindowsConnectIpClientIdentity.EnsureClientInstanceId(_appSettings);
        if (!string.Equals(before, value, StringComparison.Ordinal))
        {
            SaveSettings();
        }

        return value;
    }

    private string EnsureWindowsConnectIpRouteRequestId()
    {
        var before = _appSettings.WindowsConnectIpRouteRequestId;
        var value = WindowsConnectIpClientIdentity.EnsureRouteRequestId(_appSettings);
        if (!string.Equals(before, value, StringComparison.Ordinal))
        {
            SaveSettings();
        }

        return value;
    }

    /// <summary>
    /// True for a complete V2 identity or for either legacy field. `ExitAppAsync` uses this to
    /// decide whether a release is needed.
    /// </summary>
    private bool HasWindowsConnectIpActiveSession()
    {
        return HasWindowsConnectIpV2Session()
            || !string.IsNullOrWhiteSpace(_appSettings.WindowsConnectIpActiveClientInstanceId)
            || !string.IsNullOrWhiteSpace(_appSettings.WindowsConnectIpActiveSessionId);
    }

    private bool HasWindowsConnectIpV2Session()
    {
        return WindowsConnectIpSessionReleaseState.HasCompleteV2Identity(_appSettings);
    }

    /// <summary>
    /// Null stored ids become empty strings. Completeness is judged by the identity type itself.
    /// </summary>
    private WindowsConnectIpV2SessionIdentity CurrentWindowsConnectIpV2Identity()
    {
        return new WindowsConnectIpV2SessionIdentity
        {
            ContractVersion = _appSettings.WindowsConnectIpV2SessionContractVersion,
            VpnSessionId = _appSettings.WindowsConnectIpV2SessionId ?? "",
            AttemptId = _appSettings.WindowsConnectIpV2AttemptId ?? ""
        };
    }

    /// <summary>
    /// Metadata without a V2 session is ignored. Clearing the release-pending marker stops a new
    /// session from being treated as one still awaiting release.
    /// </summary>
    private void RememberWindowsConnectIpV2PendingSession(WindowsConnectIpLaunchMetadata metadata)
    {
        if (!metadata.HasVpnSessionV2)
        {
            return;
        }

        _appSettings.WindowsConnectIpV2SessionContractVersion = metadata.SessionContractVersion;
        _appSettings.WindowsConnectIpV2SessionId = metadata.VpnSessionId;
        _appSettings.WindowsConnectIpV2AttemptId = metadata.AttemptId;
        _appSettings.WindowsConnectIpV2State = metadata.VpnSessionState;
        _appSettings.WindowsConnectIpV2AllocationLeaseId = metadata.AllocationLeaseId;
        _appSettings.WindowsConnectIpV2ExpiresAt = metadata.VpnSessionExpiresAt;
        _appSettings.WindowsConnectIpV2ReleasePending = false;
        SaveSettings();
    }

    /// <summary>
    /// Returns an empty string for a missing or non-positive user id, which makes the legacy
    /// heartbeat skip itself.
    /// </summary>
    private string CurrentAccountUserIdForSessionApi()
    {
        return _appSettings.ClientApiUserId > 0 ? _appSettings.ClientApiUserId.ToString() : "";
    }

    /// <summary>
    /// Sets the service-side running id, not the local one, because this path runs the tunnel
    /// through the service.
    /// </summary>
    private void RememberWindowsConnectIpActiveConfig(WindowsConnectIpLaunchMetadata metadata)
    {
        _serviceActiveConfigDeviceId = metadata.DeviceId;
        _appSettings.ActiveConfigDeviceId = metadata.DeviceId;
        _appSettings.ActiveConfigDeviceName = !string.IsNullOrWhiteSpace(_appSettings.ClientApiSelectedDeviceName)
            ? _appSettings.ClientApiSelectedDeviceName
            : "Windows PC";
        _appSettings.ActiveConfigStartedAtUtc = DateTime.UtcNow.ToString("O");
    }

    /// <summary>
    /// The launch metadata's instance id is used when present, otherwise the persisted one, which
    /// is created if needed. State is saved before the timer starts and an immediate "start"
    /// heartbeat is sent.
    /// </summary>
    private async Task RememberWindowsConnectIpActiveSessionAsync(WindowsConnectIpLaunchMetadata metadata)
    {
        var clientInstanceId = WindowsConnectIpClientIdentity.Normalize(metadata.ClientInstanceId);
        if (string.IsNullOrWhiteSpace(clientInstanceId))
        {
            clientInstanceId = EnsureWindowsConnectIpClientInstanceId();
        }

        _appSettings.WindowsConnectIpActiveClientInstanceId = clientInstanceId;
        _appSettings.WindowsConnectIpActiveSessionId = metadata.SessionId;
        _appSettings.WindowsConnectIpActiveStartedAtUtc = DateTime.UtcNow.ToString("O");
        SaveSettings();

        StartWindowsConnectIpHeartbeatTimer();
        await SendWindowsConnectIpHeartbeatAsync("start");
    }

    /// <summary>
    /// Throws when any identity part is missing, or when the server does not report the session as
    /// active. The local state becomes "active" only after confirmation, and V2 heartbeats are sent
    /// only for that state.
    /// </summary>
    private async Task ActivateWindowsConnectIpV2SessionAsync(WindowsConnectIpLaunchMetadata metadata)
    {
        var identity = WindowsConnectIpV2SessionIdentity.FromMetadata(metadata);
        var accessToken = CurrentClientToken();
        var clientInstanceId = WindowsConnectIpClientIdentity.Normalize(metadata.ClientInstanceId);
        if (string.IsNullOrWhiteSpace(clientInstanceId))
        {
            clientInstanceId = EnsureWindowsConnectIpClientInstanceId();
        }

        if (!identity.IsComplete || string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(clientInstanceId))
        {
            throw new InvalidOperationException("connect_ip_v2_activation_identity_missing");
        }

        var result = await _windowsConnectIpBillingApi.ActivateAsync(accessToken, clientInstanceId, identity, WindowsConnectIpReadinessProof.Ready());
        var state = result.EffectiveState.Trim();
        if (!result.Ok || !state.Equals("active", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("connect_ip_v2_activation_not_active");
        }

        _appSettings.WindowsConnectIpV2State = "active";
        _appSettings.WindowsConnectIpV2ReleasePending = false;
        SaveSettings();
        OnLog("[connect-ip] vpn_session_activated");
    }

    /// <summary>
    /// The timer is created once so its tick handler is attached only once. Stop then Start
    /// restarts the 60-second countdown from now.
    /// </summary>
    private void StartWindowsConnectIpHeartbeatTimer()
    {
        if (_windowsConnectIpHeartbeatTimer is null)
        {
            _windowsConnectIpHeartbeatTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            _windowsConnectIpHeartbeatTimer.Tick += async (_, _) => await SendWindowsConnectIpHeartbeatAsync("timer");
        }

        _windowsConnectIpHeartbeatTimer.Stop();
        _windowsConnectIpHeartbeatTimer.Start();
    }

    private void StopWindowsConnectIpHeartbeatTimer()
    {
        try
        {
            _windowsConnectIpHeartbeatTimer?.Stop();
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// V2 path: sends only while the stored state is "active" and a token and instance id exist.
    /// Otherwise it falls through to the legacy API.
    /// </summary>
    private async Task SendWindowsConnectIpHeartbeatAsync(string reason)
    {
        if (HasWindowsConnectIpV2Session())
        {
            if (!string.Equals(_appSettings.WindowsConnectIpV2State, "active", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var accessToken = CurrentClientToken();
            var clientInstanceId = WindowsConnectIpClientIdentity.Normalize(
                _appSettings.WindowsConnectIpActiveClientInstanceId ?? _appSettings.WindowsConnectIpClientInstanceId);
            if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(clientInstanceId))
            {
                return;
            }

            // The timer's async tick does not wait for the previous call, so this flag, shared
            // with the legacy path, drops overlapping heartbeats instead of queueing them.
            if (_windowsConnectIpHeartbeatInFlight)
            {
                return;
            }

            _windowsConnectIpHeartbeatInFlight = true;
            try
            {
                var result = await _windowsConnectIpBillingApi.HeartbeatV2Async(accessToken, clientInstanceId, CurrentWindowsConnectIpV2Identity());
                // A terminal server state hands off to the terminal handler, and no heartbeat
                // timestamp is recorded.
                if (IsWindowsConnectIpTerminalState(result.EffectiveState))
                {
                    await HandleWindowsConnectIpTerminalSessionAsync(result.EffectiveState);
                    return;
                }

                // The timestamp is saved for any non-terminal reply, including a non-OK one. Only
                // the log line differs.
                _appSettings.WindowsConnectIpLastHeartbeatAtUtc = DateTime.UtcNow.ToString("O");
                SaveSettings();
                if (result.Ok)
                {
                    OnLog("[connect-ip] vpn_session_heartbeat ok reason=" + WindowsVpnLaunchPolicy.SafeReason(reason));
                }
                else
                {
                    OnLog("[connect-ip] vpn_session_heartbeat_failed reason=" + WindowsVpnLaunchPolicy.SafeReason(result.ErrorCode));
                }
            }
            catch (ClientApiException ex)
            {
                OnLog("[connect-ip] vpn_session_heartbeat_failed reason=" + WindowsVpnLaunchPolicy.SafeClientApiFailureReason(ex.StatusCode, ex.Message));
            }
            catch (Exception ex)
            {
                OnLog("[connect-ip] vpn_session_heartbeat_failed reason=" + WindowsVpnLaunchPolicy.SafeReason(ex.Message));
            }
            finally
            {
                _windowsConnectIpHeartbeatInFlight = false;
            }

            return;
        }

        var accessTokenLegacy = CurrentClientToken();
        var userId = CurrentAccountUserIdForSessionApi();
        var clientInstanceIdLegacy = WindowsConnectIpClientIdentity.Normalize(
            _appSettings.WindowsConnectIpActiveClientInstanceId ?? _appSettings.WindowsConnectIpClientInstanceId);
        var sessionId = _appSettings.WindowsConnectIpActiveSessionId;
        // The legacy path needs a token and a user id, plus at least one of the instance id and
        // the session id.
        if (string.IsNullOrWhiteSpace(accessTokenLegacy) || string.IsNullOrWhiteSpace(userId) ||
            (string.IsNullOrWhiteSpace(clientInstanceIdLegacy) && string.IsNullOrWhiteSpace(sessionId)))
        {
            return;
        }

        if (_windowsConnectIpHeartbeatInFlight)
        {
            return;
        }

        _windowsConnectIpHeartbeatInFlight = true;
        try
        {
            await _windowsConnectIpBillingApi.HeartbeatAsync(accessTokenLegacy, userId, clientInstanceIdLegacy, sessionId);
            _appSettings.WindowsConnectIpLastHeartbeatAtUtc = DateTime.UtcNow.ToString("O");
            SaveSettings();
            OnLog("[connect-ip] windows_active_session_heartbeat ok reason=" + WindowsVpnLaunchPolicy.SafeReason(reason));
        }
        catch (ClientApiException ex)
        {
            var safeReason = WindowsVpnLaunchPolicy.SafeClientApiFailureReason(ex.StatusCode, ex.Message);
            OnLog("[connect-ip] windows_active_session_heartbeat_failed reason=" + safeReason);
        }
        catch (Exception ex)
        {
            OnLog("[connect-ip] windows_active_session_heartbeat_failed reason=" + WindowsVpnLaunchPolicy.SafeReason(ex.Message));
        }
        finally
        {
            _windowsConnectIpHeartbeatInFlight = false;
        }
    }

    /// <summary>
    /// Picks the V2 or legacy release. The legacy release clears the stored session fields because
    /// they came from settings.
    /// </summary>
    private async Task ReleaseWindowsConnectIpActiveSessionAsync(string reason)
    {
        if (HasWindowsConnectIpV2Session())
        {
            await ReleaseWindowsConnectIpV2SessionAsync(reason);
            return;
        }

        await ReleaseWindowsConnectIpSessionAsync(
            _appSettings.WindowsConnectIpActiveClientInstanceId ?? _appSettings.WindowsConnectIpClientInstanceId,
            _appSettings.WindowsConnectIpActiveSessionId,
            reason,
            clearStored: true);
    }

    /// <summary>
    /// Used for a session described only by launch metadata. Stored fields are kept (`clearStored:
    /// false`) since they may belong to another session.
    /// </summary>
    private async Task ReleaseWindowsConnectIpLaunchSessionAsync(WindowsConnectIpLaunchMetadata metadata, string reason)
    {
        if (metadata.HasVpnSessionV2)
        {
            await ReleaseWindowsConnectIpV2SessionAsync(reason);
            return;
        }

        await ReleaseWindowsConnectIpSessionAsync(metadata.ClientInstanceId, metadata.SessionId, reason, clearStored: false);
    }

    /// <summary>
    /// Returns true when no release is pending or a retry succeeds, and the retry is attempted only
    /// when the marker is set. Orphaned markers are repaired first, and the recovery policy may
    /// mark a release pending before the snapshot is taken.
    /// </summary>
    private async Task<bool> RetryWindowsConnectIpV2ReleaseIfNeededAsync()
    {
        if (WindowsConnectIpSessionReleaseState.RepairOrphanedPending(_appSettings))
        {
            SaveSettings();
            OnLog("[connect-ip] vpn_session_release_marker_repaired reason=missing_identity");
        }

        if (WindowsDesiredVpnRecoveryPolicy.ShouldMarkReleasePendingBeforeSnapshot(
                _appSettings.DesiredVpnOn,
                IsVpnRunningNow(),
                HasWindowsConnectIpV2Session(),
                _appSettings.WindowsConnectIpV2ReleasePending))
        {
            MarkWindowsConnectIpV2ReleasePending();
        }

        return !_appSettings.WindowsConnectIpV2ReleasePending || await ReleaseWindowsConnectIpV2SessionAsync("retry_before_snapshot");
    }

    /// <summary>
    /// The heartbeat timer is stopped first so no heartbeat races the release. A complete identity
    /// is marked pending before the network call, so a crash or failure mid-call leaves a marker
    /// for `RetryWindowsConnectIpV2ReleaseIfNeededAsync`.
    /// </summary>
    private async Task<bool> ReleaseWindowsConnectIpV2SessionAsync(string reason)
    {
        StopWindowsConnectIpHeartbeatTimer();
        var identity = CurrentWindowsConnectIpV2Identity();
        var accessToken = CurrentClientToken();
        var clientInstanceId = WindowsConnectIpClientIdentity.Normalize(_appSettings.WindowsConnectIpActiveClientInstanceId
            ?? _appSettings.WindowsConnectIpClientInstanceId);
        var safeReason = WindowsVpnLaunchPolicy.SafeReason(reason);
        if (identity.IsComplete)
        {
            MarkWindowsConnectIpV2ReleasePending();
        }

        if (!identity.IsComplete || string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(clientInstanceId))
        {
            MarkWindowsConnectIpV2ReleasePending();
            OnLog("[connect-ip] vpn_session_release_skipped reason=missing_identity source=" + safeReason);
            return false;
        }

        try
        {
            var result = await _windowsConnectIpBillingApi.ReleaseV2Async(accessToken, clientInstanceId, identity, safeReason);
            // Success requires an OK reply that either reports the release or returns a released
            // state. Anything else keeps the pending marker and returns false.
            if (!result.Ok || (!result.Released && !IsWindowsConnectIpReleasedState(result.EffectiveState)))
            {
                MarkWindowsConnectIpV2ReleasePending();
                OnLog("[connect-ip] vpn_session_release_unacknowledged source=" + safeReason);
                return false;
            }

            // Local session state is cleared only after the server acknowledges the release, and
            // then settings are saved.
            _appSettings.WindowsConnectIpLastReleaseAtUtc = DateTime.UtcNow.ToString("O");
            ClearWindowsConnectIpActiveSessionState();
            SaveSettings();
            OnLog("[connect-ip] vpn_session_release ok source=" + safeReason);
            return true;
        }
        catch (ClientApiException ex)
        {
            MarkWindowsConnectIpV2ReleasePending();
            OnLog("[connect-ip] vpn_session_release_failed reason=" + WindowsVpnLaunchPolicy.SafeClientApiFailureReason(ex.StatusCode, ex.Message) + " source=" + safeReason);
            return false;
        }
        catch (Exception ex)
        {
            MarkWindowsConnectIpV2ReleasePending();
            OnLog("[connect-ip] vpn_session_release_failed reason=" + WindowsVpnLaunchPolicy.SafeReason(ex.Message) + " source=" + safeReason);
            return false;
        }
    }
}
