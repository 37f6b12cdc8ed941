/*
 * Builds the main window's home dashboard from cached settings and from three client APIs: the VPN
 * session plan, the server catalog and the routing policy. RefreshDashboardAsync runs the three
 * refreshes when a client token exists. Each refresh writes its results into shared _appSettings
 * fields and then calls its own Render method, which reads only those fields, so
 * RenderDashboardFromCache can redraw the same cards with no network calls. Server status, load
 * and ping text come from the stored availability, status and load strings through lowercase
 * substring checks. Failures are logged, and a warning dialog appears only when showErrors is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace drariZa;

public partial class MainWindow
{
    /// <summary>
    /// Returns the lowest PriceRub among the default local plans. An empty list returns 0, because
    /// Min on an empty sequence of decimals would throw.
    /// </summary>
    private static decimal MinimumAccessPriceRub()
    {
        var plans = LocalPlan.DefaultPlans();
        return plans.Count == 0 ? 0m : plans.Min(plan => plan.PriceRub);
    }

    /// <summary>
    /// Picks a device label in priority order: the stored selected device name, then the title
    /// built from the profile, then the last stored device title, then a count text, then the "not
    /// selected" text. For example, with no name, a null profile, no last title and 3 devices, it
    /// gives "устройств: 3".
    /// </summary>
    private string KnownDeviceTitle(VlessProfile? profile)
    {
        if (!string.IsNullOrWhiteSpace(_appSettings.ClientApiSelectedDeviceName))
        {
            return _appSettings.ClientApiSelectedDeviceName;
        }

        if (profile is not null)
        {
            return CustomerProfileTitle(profile);
        }

        if (!string.IsNullOrWhiteSpace(_appSettings.ClientApiLastDeviceTitle))
        {
            return _appSettings.ClientApiLastDeviceTitle;
        }

        return _appSettings.ClientApiDevicesCount > 0
            ? $"устройств: {_appSettings.ClientApiDevicesCount}"
            : "не выбрано";
    }

    /// <summary>
    /// Chooses the access line in priority order: seconds left on the selected device (formatted
    /// together with its days), then its days, then the account-level days, then an active or
    /// inactive verdict. A positive value in any earlier check hides every later one.
    /// </summary>
    private string AccessSummaryText(bool hasProfile)
    {
        if (_appSettings.ClientApiSelectedDeviceRemainingSeconds > 0)
        {
            return "Осталось " + FormatDeviceRemaining(_appSettings.ClientApiSelectedDeviceRemainingSeconds, _appSettings.ClientApiSelectedDeviceRemainingDays);
        }

        if (_appSettings.ClientApiSelectedDeviceRemainingDays > 0)
        {
            return $"Осталось {_appSettings.ClientApiSelectedDeviceRemainingDays} д.";
        }

        if (_appSettings.ClientApiLastAccessRemainingDays > 0)
        {
            return $"Осталось {_appSettings.ClientApiLastAccessRemainingDays} д.";
        }

        // Any of these three signals is enough for "Активен". Only when all three are false is the
        // text "Не активен".
        if (hasProfile || _appSettings.ClientApiLastAccessIsActive || _appSettings.ClientApiActiveDevicesCount > 0)
        {
            return "Активен";
        }

        return "Не активен";
    }

    /// <summary>
    /// Writes the four home summary lines. The balance always comes from settings and is formatted
    /// in the current culture with up to two decimals, so 150.5 shows as "150.5 ₽" and 200 as "200
    /// ₽".
    /// </summary>
    private void UpdateHomeSummary(string status, string device, string access)
    {
        SimpleStatusLineBlock.Text = status;
        SimpleBalanceLineBlock.Text = _appSettings.ClientApiBalanceRub.ToString("0.##") + " ₽";
        SimpleDeviceLineBlock.Text = device;
        SimpleAccessLineBlock.Text = access;
    }

    /// <summary>
    /// Redraws the plan, server and routing cards from _appSettings alone, with no network calls.
    /// </summary>
    private void RenderDashboardFromCache()
    {
        RenderVpnSessionPlanSummary();
        RenderServerSummary();
        RenderRoutingSummary();
    }

    private async Task RefreshDashboardAsync(bool showErrors)
    {
        var token = CurrentClientToken();
        // Without a token, only the cached cards are drawn, and neither the timestamp nor the
        // settings are saved.
        if (string.IsNullOrWhiteSpace(token))
        {
            RenderDashboardFromCache();
            return;
        }

        // The three refreshes are awaited one after another. Each one catches its own exceptions,
        // so a failure in one does not stop the others, and the cache timestamp below is still
        // written.
        await RefreshVpnSessionPlanSummaryAsync(token, showErrors);
        await RefreshServerCatalogAsync(token, showErrors);
        await RefreshRoutingPolicyAsync(token, showErrors);
        // Stored as a UTC timestamp in round-trip "O" format, even if some refreshes failed.
        _appSettings.ClientDashboardCacheUpdatedAtUtc = DateTime.UtcNow.ToString("O");
        SaveSettings();
    }

    private async Task RefreshVpnSessionPlanSummaryAsync(string token, bool showErrors)
    {
        try
        {
            var installationId = EnsureWindowsConnectIpClientInstanceId();
            var currentTask = _windowsConnectIpBillingApi.CurrentPlanAsync(token, installationId);
            var activeTask = _windowsConnectIpBillingApi.ActiveSessionsAsync(token, installationId);
            // Both billing calls are started before either is awaited, so they run at the same
            // time. WhenAll rethrows a failure from either one into the catch below.
            await Task.WhenAll(currentTask, activeTask);
            var currentState = await currentTask;
            var active = await activeTask;
            // Prefers the plan from the current-plan call and falls back to the plan reported with
            // the active sessions.
            var currentPlan = currentState.CurrentPlan ?? active.CurrentPlan;
            // Persists the values before rendering, so the render reads the new values.
            RememberVpnSessionPlan(currentPlan, currentState.PendingPlan, currentState.BalanceRub, currentState.EntitlementStatus, currentState.EffectiveAt, active.ActiveSessions.Count);
            RenderVpnSessionPlanSummary();
        }
        catch (Exception ex)
        {
            // On failure, the previously cached plan stays in settings and this method renders
            // nothing.
            OnLog("[vpn-session-plan] " + ex.Message);
            if (showErrors)
            {
                AppDialog.Warning(this, "Тариф VPN", "Данные тарифа обновятся позже.");
            }
        }
    }

    private async Task RefreshServerCatalogAsync(string token, bool showErrors)
    {
        try
        {
            // With no cached server data, the card shows its loading text first.
            // RenderServerSummary takes its loading branch here, so the measuringPing flag has no
            // visible effect.
            if (!HasServerSummaryData())
            {
                RenderServerSummary(measuringPing: true);
            }
            var catalog = await _serverCatalogApi.ServersAsync(token);
            // When the catalog gives no server, for example an empty list, the cached server
            // fields are left as they were.
            var displayServer = ChooseDisplayServer(catalog);
            if (displayServer is not null)
            {
                // All display fields are overwritten together, including ones the server leaves
                // empty, so values from an earlier server do not mix with the new one.
                _appSettings.ClientServerCode = displayServer.Code;
                _appSettings.ClientServerName = DisplayServerName(displayServer);
                _appSettings.ClientServerCountry = displayServer.Country;
                _appSettings.ClientServerCity = displayServer.City;
                _appSettings.ClientServerStatus = displayServer.Status;
                _appSettings.ClientServerAvailability = displayServer.Availability;
                _appSettings.ClientServerLoadLevel = displayServer.LoadLevel;
                _appSettings.ClientServerLoadPercent = displayServer.LoadPercent;
                _appSettings.ClientServerLoadBars = displayServer.LoadBars;
                _appSettings.ClientServerLoadLabel = displayServer.LoadLabel;
                _appSettings.ClientServerMetricsFresh = displayServer.MetricsFresh;
                _appSettings.ClientServerPingMs = displayServer.PingMs;
                // Ping host and probe URL are normalized before storing. An unusable value becomes
                // null, so it cannot start a probe.
                _appSettings.ClientServerPingHost = SafePingHost(displayServer.PingHost);
                _appSettings.ClientServerProbeUrl = SafeProbeUrl(displayServer.ProbeUrl);
                _appSettings.ClientServerMeasuredAt = displayServer.MeasuredAt;
            }

            // Measures ping locally only when three things hold: a server was chosen, the catalog
            // gave no PingMs, and there is a probe URL or a ping host. The card is drawn first
            // with the "ping being checked" text, so progress shows during the probe.
            var shouldMeasurePing = displayServer is not null && _appSettings.ClientServerPingMs is null
                && (!string.IsNullOrWhiteSpace(_appSettings.ClientServerProbeUrl)
                    || !string.IsNullOrWhiteSpace(_appSettings.ClientServerPingHost));
            RenderServerSummary(measuringPing: shouldMeasurePing);

            if (shouldMeasurePing)
            {
                int? measured;
                // The https probe URL is tried first. Without one, the first attempt is a TCP
                // measurement on the ping host.
                if (!string.IsNullOrWhiteSpace(_appSettings.ClientServerProbeUrl))
                {
                    measured = await ServerPingProbe.MeasureAsync(_appSettings.ClientServerProbeUrl!, line => OnLog("[server ping] " + line));
                }
                else
                {
                    measured = await ServerPingProbe.MeasureTcpHostAsync(_appSettings.ClientServerPingHost!, line => OnLog("[server ping] " + line));
                }

                // If the first attempt gave no value and a ping host exists, one TCP attempt on
                // that host follows. When the first attempt was already TCP, the same host is
                // measured a second time.
                if (!measured.HasValue && !string.IsNullOrWhiteSpace(_appSettings.ClientServerPingHost))
                {
                    measured = await ServerPingProbe.MeasureTcpHostAsync(_appSettings.ClientServerPingHost!, line => OnLog("[server ping] " + line));
                }

                // A failed measurement stores null, and the time is stamped either way. The
                // redrawn card then has no ping part.
                _appSettings.ClientServerPingMs = measured;
                _appSettings.ClientServerMeasuredAt = DateTime.UtcNow.ToString("O");
                RenderServerSummary();
            }
        }
        catch (Exception ex)
        {
            OnLog("[servers] " + ex.Message);
            // The card keeps the cached location if there is one and shows a warning-colored line
            // saying the VPN connection is not affected.
            RenderServerSummary(apiUnavailable: true);
            if (showErrors)
            {
                AppDialog.Warning(this, "Серверы", "Список серверов обновится позже.");
            }
        }
    }

    private async Task RefreshRoutingPolicyAsync(string token, bool showErrors)
    {
        try
        {
            var policy = await _routingPolicyApi.GetAsync(token, false);
            _appSettings.ClientRoutingMode = policy.Mode;
            _appSettings.ClientRoutingEnabled = policy.Enabled;
            // Each count prefers the total reported by the server and falls back to counting
            // Entries. A reported 0 counts as missing: DomainsCount 0 with 3 entries of Kind
            // "domain" (any case) stores 3.
            _appSettings.ClientRoutingEntriesCount = policy.EntriesCount > 0 ? policy.EntriesCount : policy.Entries.Count;
            _appSettings.ClientRoutingDomainsCount = policy.DomainsCount > 0 ? policy.DomainsCount : policy.Entries.Count(e => string.Equals(e.Kind, "domain", StringComparison.OrdinalIgnoreCase));
            _appSettings.ClientRoutingCidr4Count = policy.Cidr4Count > 0 ? policy.Cidr4Count : policy.Entries.Count(e => string.Equals(e.Kind, "cidr4", StringComparison.OrdinalIgnoreCase));
            _appSettings.ClientRoutingCidr6Count = policy.Cidr6Count > 0 ? policy.Cidr6Count : policy.Entries.Count(e => string.Equals(e.Kind, "cidr6", StringComparison.OrdinalIgnoreCase));
            // The dry-run summary line is cached for the routing diagnostic text built below.
            _appSettings.ClientRoutingDryRunSummary = RoutingPolicyDryRunPreview.Build(policy).SummaryLine;
            RenderRoutingSummary();
        }
        catch (Exception ex)
        {
            OnLog("[routing] " + ex.Message);
            // On failure, the card is redrawn from the previously cached routing fields.
            RenderRoutingSummary();
            if (showErrors)
            {
                AppDialog.Warning(this, "Маршрутизация", "Правила маршрутизации обновятся позже.");
            }
        }
    }

    private void RememberVpnSessionPlan(WindowsVpnPlan? current, WindowsVpnPlan? pending, int balanceRub, string entitlementStatus, string? pendingEffectiveAt, int activeSessionCount)
    {
        // A null current plan keeps the cached code, title, price and limit.
        if (current is not null)
        {
            _appSettings.WindowsVpnSessionPlanCode = current.Code;
            _appSettings.WindowsVpnSessionPlanTitle = current.Title;
            _appSettings.WindowsVpnSessionDailyPriceRub = current.DailyPriceRub;
            _appSettings.WindowsVpnSessionLimit = current.EffectiveSessionLimit;
        }

        // The session count, entitlement status and pending plan fields are always overwritten, so
        // a null pending plan clears the pending code. A negative count is clamped to 0.
        _appSettings.WindowsVpnActiveSessionCount = Math.Max(0, activeSessionCount);
        _appSettings.WindowsVpnEntitlementStatus = entitlementStatus;
        _appSettings.WindowsVpnPendingPlanCode = pending?.Code;
        _appSettings.WindowsVpnPendingPlanEffectiveAt = pendingEffectiveAt;
        // A negative balance leaves the stored balance untouched; for example, -1 keeps the
        // previous value.
        if (balanceRub >= 0)
        {
            _appSettings.ClientApiBalanceRub = balanceRub;
        }

        SaveSettings();
    }

    private void RenderVpnSessionPlanSummary()
    {
        var limit = _appSettings.WindowsVpnSessionLimit;
        var active = _appSettings.WindowsVpnActiveSessionCount;
        var daily = _appSettings.WindowsVpnSessionDailyPriceRub;
        // A limit of 0 or less means the plan is not loaded yet. For example, limit 3, active 1
        // and a price of 10 give "3 VPN-сесс. · 10 ₽/день" and "Активно сейчас: 1 из 3".
        HomeTrafficSummaryBlock.Text = limit > 0
            ? $"{limit} VPN-сесс. · {daily} ₽/день"
            : "Загружаем тариф";
        HomeTrafficDetailsBlock.Text = limit > 0
            ? $"Активно сейчас: {active} из {limit}"
            : "Оплата и лимит считаются по VPN-сессиям";
        BuyTrafficButton.Content = "Выбрать тариф";
        // The plan button is enabled only outside the no-VPN-actions safe mode and only when a
        // client token exists.
        BuyTrafficButton.IsEnabled = !SafeRunMode.NoVpnActions && !string.IsNullOrWhiteSpace(CurrentClientToken());
    }

    private void RenderServerSummary(bool measuringPing = false, bool apiUnavailable = false)
    {
        // The card has three states, checked in this order: API failure, no cached data (loading),
        // then full data. Each state writes one SERVER_CARD_RENDER log line.
        if (apiUnavailable)
        {
            HomeServerTitleBlock.Text = HasServerSummaryData() ? ServerLocationText() : "Не удалось обновить состояние.";
            HomeServerStatusBlock.Text = HasServerSummaryData()
                ? "Не удалось обновить состояние. Подключение VPN не затронуто."
                : "Подключение VPN не затронуто.";
            HomeServerStatusBlock.Foreground = ServerStatusBrush("warning");
            OnLog("[server card] SERVER_CARD_RENDER fallback=api_unavailable");
            return;
        }

        if (!HasServerSummaryData())
        {
            HomeServerTitleBlock.Text = "Проверяем состояние...";
            HomeServerStatusBlock.Text = "";
            HomeServerStatusBlock.Foreground = ServerStatusBrush("checking");
            OnLog("[server card] SERVER_CARD_RENDER loading=true");
            return;
        }

        // For example, Germany, Berlin, load 85 and ping 40 give the title "Germany, Berlin". The
        // status line is "Высокая нагрузка · подключение может быть медленнее · ping 40 мс ·
        // нагрузка 85%", because 85 is at least 80.
        var locationText = ServerLocationText();
        var statusKind = ServerStatusKind();
        var statusLabel = ServerStatusLabel(statusKind);
        var parts = new List<string> { statusLabel };
        if (statusKind == "high_load")
        {
            parts.Add("подключение может быть медленнее");
        }

        var pingText = ServerPingText(measuringPing);
        if (!string.IsNullOrWhiteSpace(pingText))
        {
            parts.Add(pingText);
        }

        var loadText = ServerLoadText();
        if (!string.IsNullOrWhiteSpace(loadText))
        {
            parts.Add(loadText);
        }

        HomeServerTitleBlock.Text = locationText;
        HomeServerStatusBlock.Text = string.Join(" · ", parts);
        HomeServerStatusBlock.Foreground = ServerStatusBrush(statusKind);
        OnLog("[server card] SERVER_CARD_RENDER title=" + SafeSingleLine(locationText, 96) + " line=" + SafeSingleLine(HomeServerStatusBlock.Text, 160));
    }

    private bool HasServerSummaryData()
    {
        // Any location, load, ping, ping host or probe URL counts as server data.
        if (!string.IsNullOrWhiteSpace(_appSettings.ClientServerCountry)
            || !string.IsNullOrWhiteSpace(_appSettings.ClientServerCity)
            || _appSettings.ClientServerLoadPercent.HasValue
            || _appSettings.ClientServerPingMs.HasValue
            || !string.IsNullOrWhiteSpace(_appSettings.ClientServerPingHost)
            || !string.IsNullOrWhiteSpace(_appSettings.ClientServerProbeUrl))
        {
            return true;
        }

        // After cleaning, a name of "Авто" or "Автовыбор" (any case) does not count, so "Сервер:
        // Авто" means no data.
        var cleanName = CleanServerDisplayName(_appSettings.ClientServerName);
        if (!string.IsNullOrWhiteSpace(cleanName)
            && !string.Equals(cleanName, "Авто", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(cleanName, "Автовыбор", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Null fields join as empty text. A status containing only a problem word still counts as
        // data, so the full card is drawn to show that problem.
        var rawAvailability = (_appSettings.ClientServerAvailability + " " + _appSettings.ClientServerStatus).ToLowerInvariant();
        return rawAvailability.Contains("offline")
            || rawAvailability.Contains("unavailable")
            || rawAvailability.Contains("disabled")
            || rawAvailability.Contains("maintenance")
            || rawAvailability.Contains("degraded")
            || rawAvailability.Contains("warning")
            || rawAvailability.Contains("unstable");
    }

    private string ServerLocationText()
    {
        // Joins the trimmed, non-blank country and city with ", ", giving "Germany, Berlin" or
        // just "Berlin". Without either, it falls back to the cleaned server name, then to
        // "Автовыбор".
        var parts = new[] { _appSettings.ClientServerCountry, _appSettings.ClientServerCity }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!.Trim());
        var location = string.Join(", ", parts);
        if (!string.IsNullOrWhiteSpace(location))
        {
            return location;
        }

        var clean = CleanServerDisplayName(_appSettings.ClientServerName);
        return string.IsNullOrWhiteSpace(clean) ? "Автовыбор" : clean;
    }

    private static string CleanServerDisplayName(string? value)
    {
        var clean = (value ?? "").Trim();
        if (string.IsNullOrWhiteSpace(clean))
        {
            return "";
        }

        // Removes the listed phrases wherever they appear, in any case. The form with the "·" is
        // removed first, so it goes as a whole. Then spaces, "·", "-" and ":" are trimmed from
        // both ends, so "Основной сервер · Frankfurt" becomes "Frankfurt".
        return clean
            .Replace("Основной сервер ·", "", StringComparison.OrdinalIgnoreCase)
            .Replace("Основной сервер", "", StringComparison.OrdinalIgnoreCase)
            .Replace("Сервер:", "", StringComparison.OrdinalIgnoreCase)
            .Trim(' ', '·', '-', ':');
    }

    private string ServerStatusKind()
    {
        // Order matters. Down words win over load, and high load wins over maintenance or degraded
        // words, which map to "checking". "unavailable" contains "available", but the first check
        // catches it. Text with none of these words, including empty text, is "available".
        var rawAvailability = (_appSettings.ClientServerAvailability + " " + _appSettings.ClientServerStatus).ToLowerInvariant();
        if (rawAvailability.Contains("offline") || rawAvailability.Contains("unavailable") || rawAvailability.Contains("disabled") || rawAvailability.Contains("hidden"))
        {
            return "unavailable";
        }

        if (IsServerHighLoad(rawAvailability))
        {
            return "high_load";
        }

        if (rawAvailability.Contains("maintenance") || rawAvailability.Contains("degraded") || rawAvailability.Contains("warning") || rawAvailability.Contains("unstable"))
        {
            return "checking";
        }

        return "available";
    }

    private bool IsServerHighLoad(string rawStatus)
    {
        // A load percent of 80 or more is high whatever the text says. At 79, the result depends
        // on the word checks below.
        if (_appSettings.ClientServerLoadPercent.HasValue
            && _appSettings.ClientServerLoadPercent.Value >= 80)
        {
            return true;
        }

        // The status, load level and load label are searched together as one lowercase string.
        // English words and Russian stems both match as substrings.
        var rawLoad = string.Join(" ", new[]
        {
            rawStatus,
            _appSettings.ClientServerLoadLevel,
            _appSettings.ClientServerLoadLabel
        }).ToLowerInvariant();

        return rawLoad.Contains("busy")
            || rawLoad.Contains("high")
            || rawLoad.Contains("critical")
            || rawLoad.Contains("full")
            || rawLoad.Contains("высок")
            || rawLoad.Contains("крит");
    }

    private static string ServerStatusLabel(string kind)
    {
        // Any kind not listed, including "available", gets the available label.
        return kind switch
        {
            "high_load" => "Высокая нагрузка",
            "checking" => "Проверяем",
            "unavailable" => "Недоступен",
            _ => "Доступен"
        };
    }

    private string ServerPingText(bool measuringPing)
    {
        // While a probe runs, the ping shows as being checked even if an old value exists. With no
        // value, the text is empty and RenderServerSummary leaves the part out.
        if (measuringPing)
        {
            return "ping проверяется";
        }

        return _appSettings.ClientServerPingMs.HasValue
            ? $"ping {_appSettings.ClientServerPingMs.Value} мс"
            : "";
    }

    private string ServerLoadText()
    {
        if (_appSettings.ClientServerLoadPercent.HasValue)
        {
            // A numeric percent takes precedence and is clamped to 0..100, so 130 shows as
            // "нагрузка 100%". Otherwise the normalized label is used, then the normalized level.
            return "нагрузка " + Math.Max(0, Math.Min(100, _appSettings.ClientServerLoadPercent.Value)) + "%";
        }

        var clean = NormalizeServerLoadLabel(_appSettings.ClientServerLoadLabel);
        if (string.IsNullOrWhiteSpace(clean))
        {
            clean = NormalizeServerLoadLabel(_appSettings.ClientServerLoadLevel);
        }

        return string.IsNullOrWhiteSpace(clean) ? "" : "нагрузка " + clean;
    }

    private static string NormalizeServerLoadLabel(string? raw)
    {
        // Empty text, "unknown" and the dash placeholders all become empty.
        var value = (raw ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(value) || value == "unknown" || value == "-" || value == "—")
        {
            return "";
        }

        // Checks critical before high, high before medium, and medium before low, so
        // "critical-high" counts as critical. Any text containing "low", such as "slow", maps to
        // the low level.
        if (value.Contains("critical") || value.Contains("full") || value.Contains("крит"))
        {
            return "критичная";
        }

        if (value.Contains("high") || value.Contains("busy") || value.Contains("высок"))
        {
            return "высокая";
        }

        if (value.Contains("medium") || value.Contains("normal") || value.Contains("сред"))
        {
            return "средняя";
        }

        if (value.Contains("low") || value.Contains("низ"))
        {
            return "низкая";
        }

        // Unrecognized text is returned lowercased, with "load" and "нагрузка" removed; "Load 3"
        // becomes "3".
        return value.Replace("load", "").Replace("нагрузка", "").Trim();
    }

    private static Brush ServerStatusBrush(string kind)
    {
        // Each call creates a new brush with a fixed color for the kind. "checking" and any
        // unknown kind share the last color.
        return kind switch
        {
            "available" => new SolidColorBrush(Color.FromRgb(143, 224, 176)),
            "high_load" => new SolidColorBrush(Color.FromRgb(255, 190, 117)),
            "unavailable" => new SolidColorBrush(Color.FromRgb(255, 143, 143)),
            _ => new SolidColorBrush(Color.FromRgb(159, 182, 209))
        };
    }

    /// <summary>
    /// Uses the stored bar count, or else one derived from status and percent. With no value, it
    /// shows four empty cells. Counts are clamped, so 6 fills all four cells and -1 fills none.
    /// </summary>
    private string ServerLoadBarsText()
    {
        var bars = _appSettings.ClientServerLoadBars;
        if (!bars.HasValue)
        {
            bars = ServerLoadBarsFromPercent(_appSettings.ClientServerLoadPercent, _appSettings.ClientServerStatus, _appSettings.ClientServerAvailability);
        }

        if (!bars.HasValue)
        {
            return "▯▯▯▯";
        }

        var filled = Math.Max(0, Math.Min(4, bars.Value));
        return new string('▮', filled) + new string('▯', 4 - filled);
    }

    private static int? ServerLoadBarsFromPercent(int? loadPercent, string? status, string? availability)
    {
        // A non-null availability, even an empty one, is used instead of status. The match here is
        // exact after trimming, unlike the substring checks elsewhere.
        var normalizedStatus = (availability ?? status ?? "").Trim().ToLowerInvariant();
        if (normalizedStatus == "offline" || normalizedStatus == "unavailable" || normalizedStatus == "maintenance" || normalizedStatus == "disabled" || normalizedStatus == "hidden")
        {
            return 0;
        }

        if (!loadPercent.HasValue)
        {
            return null;
        }

        // More bars means less load, after clamping to 0..100: 0–25 gives 4, 26–50 gives 3, 51–70
        // gives 2, 71–85 gives 1, and above 85 gives 0.
        var load = Math.Max(0, Math.Min(100, loadPercent.Value));
        if (load <= 25)
        {
            return 4;
        }

        if (load <= 50)
        {
            return 3;
        }

        if (load <= 70)
        {
            return 2;
        }

        if (load <= 85)
        {
            return 1;
        }

        return 0;
    }

    private void RenderRoutingSummary()
    {
        // Routing counts as on only when it is enabled, the mode is not "off" in any case, and at
        // least one entry is cached. Otherwise the card says all traffic goes through VPN.
        if (!_appSettings.ClientRoutingEnabled || string.Equals(_appSettings.ClientRoutingMode, "off", StringComparison.OrdinalIgnoreCase) || _appSettings.ClientRoutingEntriesCount <= 0)
        {
            HomeRoutingStatusBlock.Text = "Обычный режим: всё через VPN";
            return;
        }

        HomeRoutingStatusBlock.Text = "Российские сайты открываются напрямую";
    }

    private string BuildRoutingDryRunDialogText()
    {
        // Lists the cached routing fields as key=value lines. A null mode prints as "off" and a
        // null summary as "not_loaded".
        var lines = new List<string>
        {
            "Это безопасная проверка. Она не запускает VPN, не меняет маршруты/DNS и не пишет xray.json.",
            "",
            $"mode={_appSettings.ClientRoutingMode ?? "off"}",
            $"enabled={_appSettings.ClientRoutingEnabled}",
            $"entries={_appSettings.ClientRoutingEntriesCount}",
            $"domains={_appSettings.ClientRoutingDomainsCount}",
            $"cidr4={_appSettings.ClientRoutingCidr4Count}",
            $"cidr6={_appSettings.ClientRoutingCidr6Count}",
            $"summary={_appSettings.ClientRoutingDryRunSummary ?? "not_loaded"}"
        };

        // Uses the same on/off condition as RenderRoutingSummary, so the verdict matches the home
        // card.
        if (!_appSettings.ClientRoutingEnabled || string.Equals(_appSettings.ClientRoutingMode, "off", StringComparison.OrdinalIgnoreCase) || _appSettings.ClientRoutingEntriesCount <= 0)
        {
            lines.Add("");
            lines.Add("Итог: умная маршрутизация выключена, будущий запуск останется в обычном VPN-режиме.");
        }
        else
        {
            lines.Add("");
            lines.Add("Итог: правила загружены, но текущий клиент пока не применяет их во время подключения.");
        }

        // Lines are joined with the platform newline.
        return string.Join(Environment.NewLine, lines);
    }

    private static ClientServerItem? ChooseDisplayServer(ClientServersResponse servers)
    {
        var items = EffectiveServerItems(servers);
        // Priority order: the server marked current, then the recommended one, then the first
        // whose availability is "available" or status is "online" (exact, any case), then the
        // first item. An empty list yields null.
        return items.FirstOrDefault(s => s.IsCurrent)
            ?? items.FirstOrDefault(s => s.IsRecommended)
            ?? items.FirstOrDefault(s => string.Equals(s.Availability, "available", StringComparison.OrdinalIgnoreCase) || string.Equals(s.Status, "online", StringComparison.OrdinalIgnoreCase))
            ?? items.FirstOrDefault();
    }

    private static List<ClientServerItem> EffectiveServerItems(ClientServersResponse servers)
    {
        // Uses Servers when it has any item and Items otherwise, so a response that fills either
        // list works.
        return servers.Servers.Count > 0 ? servers.Servers : servers.Items;
    }

    private static string DisplayServerName(ClientServerItem server)
    {
        // Priority order: trimmed display name, then trimmed name, then trimmed code, then
        // "Автовыбор".
        if (!string.IsNullOrWhiteSpace(server.DisplayName))
        {
            return server.DisplayName.Trim();
        }

        if (!string.IsNullOrWhiteSpace(server.Name))
        {
            return server.Name.Trim();
        }

        return string.IsNullOrWhiteSpace(server.Code) ? "Автовыбор" : server.Code.Trim();
    }

    private static string? SafePingHost(string? pingHost)
    {
        var clean = (pingHost ?? "").Trim();
        // Blank text, the literal "null", more than 255 characters, or any whitespace gives null.
        if (string.IsNullOrWhiteSpace(clean)
            || clean.Equals("null", StringComparison.OrdinalIgnoreCase)
            || clean.Length > 255
            || clean.Any(char.IsWhiteSpace))
        {
            return null;
        }

        if (Uri.TryCreate(clean, UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(uri.Host))
        {
            return uri.IsDefaultPort || uri.Port <= 0 ? uri.Host : uri.Host + ":" + uri.Port;
        }

        // Other text keeps only the part before the first slash or backslash, so "a.example/path"
        // gives "a.example".
        var hostPart = clean.Split(new[] { '/', '\\' }, 2)[0].Trim();
        return string.IsNullOrWhiteSpace(hostPart) ? null : hostPart;
    }

    private static string? SafeProbeUrl(string? probeUrl)
    {
        // Null, relative or malformed input gives null, which means no HTTP probe is tried.
        if (!Uri.TryCreate(probeUrl, UriKind.Absolute, out var uri))
        {
            return null;
        }

        // Only the https scheme is kept, returned in Uri's string form. http and other schemes
        // give null.
        return string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            ? uri.ToString()
            : null;
    }

    private static string NormalizeServerStatus(string status, string availability)
    {
        // Substring matches are checked in priority order: maintenance, disabled, offline or
        // unavailable, then degraded. Every other combination, including empty text, yields
        // "доступен".
        var raw = (availability + " " + status).ToLowerInvariant();
        if (raw.Contains("maintenance"))
        {
            return "на обслуживании";
        }

        if (raw.Contains("disabled"))
        {
            return "недоступен";
        }

        if (raw.Contains("offline") || raw.Contains("unavailable"))
        {
            return "не отвечает";
        }

        if (raw.Contains("degraded"))
        {
            return "нестабилен";
        }

        return raw.Contains("available") || raw.Contains("online") || raw.Contains("healthy")
            ? "доступен"
            : "доступен";
    }

    private static string FormatGb(decimal value)
    {
        // Values from 10 up show as whole numbers and smaller ones with at most one decimal, in
        // the current culture. 12.6 gives "13 ГБ" and 2.46 gives "2.5 ГБ".
        return value.ToString(value >= 10m ? "0" : "0.#") + " ГБ";
    }

    private async Task RefreshHomeDevicesFromApiAsync(bool showErrors)
    {
        // When session-first billing is on, or when there is no token below, the selector is
        // cleared with an empty device list and no request is made.
        if (WindowsConnectIpContract.SessionFirstBillingEnabled)
        {
            RefreshHomeDeviceSelector(Array.Empty<ClientDevice>());
            return;
        }

        var token = CurrentClientToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            RefreshHomeDeviceSelector(Array.Empty<ClientDevice>());
            return;
        }

        try
        {
            SetMainStatus("Получаю список устройств...");
            var devices = await _clientApi.DevicesAsync(token);
            // The account and the device access summary are saved before the selector is rebuilt
            // from the same device list.
            SaveClientAccount(token, devices.User);
            SaveDeviceAccessSummary(devices.Devices, true);
            RefreshHomeDeviceSelector(devices.Devices);
        }
        catch (Exception ex)
        {
            // When HandleSessionExpiredAsync reports the exception as handled, the method returns
            // with no log line and no dialog.
            if (await HandleSessionExpiredAsync(ex))
            {
                return;
            }

            OnLog("[home devices] " + ex.Message);
            if (showErrors)
            {
                AppDialog.Warning(this, "Устройства", "Не удалось обновить список устройств.");
            }
        }
    }
}
