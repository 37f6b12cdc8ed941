using System.Globalization;

namespace drariZa;

public sealed class WindowsAccessSetupSnapshot
{
    /// <summary>"authentication_required", "not_enrolled", "enrolled" or "unavailable".</summary>
    public string State { get; init; } = "";
    public bool Enrolled { get; init; }
    public bool CanEnroll { get; init; }
    public string DeviceName { get; init; } = "";
    public bool HostReady { get; init; }
    public string HostReasonCode { get; init; } = "";
    public WindowsRdpHostSignals? HostSignals { get; init; }
    public bool CanOpenWindowsSettings { get; init; }
    public string ErrorCode { get; init; } = "";
}

/// <summary>Enrolls this PC as a trusted device of the signed-in account, after the owner confirms.</summary>
public sealed class WindowsAccessEnrollmentOwner
{
    private readonly Func<string> bearerTokenProvider;
    private readonly Func<string> accountUserIdProvider;
    private readonly WindowsAccessIdentity identity;
    private readonly IWindowsAccessEnrollmentClient client;
    private readonly WindowsRdpHostCapabilityProbe hostProbe;
    private readonly IWindowsAccessCapabilitySource clientSource;

    public WindowsAccessEnrollmentOwner(
        Func<string> bearerTokenProvider,
        Func<string> accountUserIdProvider,
        WindowsAccessIdentity identity,
        IWindowsAccessEnrollmentClient client,
        WindowsRdpHostCapabilityProbe hostProbe,
        IWindowsAccessCapabilitySource clientSource)
    {
        this.bearerTokenProvider = bearerTokenProvider ?? throw new ArgumentNullException(nameof(bearerTokenProvider));
        this.accountUserIdProvider = accountUserIdProvider ?? throw new ArgumentNullException(nameof(accountUserIdProvider));
        this.identity = identity ?? throw new ArgumentNullException(nameof(identity));
        this.client = client ?? throw new ArgumentNullException(nameof(client));
        this.hostProbe = hostProbe ?? throw new ArgumentNullException(nameof(hostProbe));
        this.clientSource = clientSource ?? throw new ArgumentNullException(nameof(clientSource));
    }

    public static WindowsAccessEnrollmentOwner CreateForCurrentUser() =>
        new(() => TokenProtector.Unprotect(new SettingsManager().Load()?.ClientApiTokenProtected),
            () => new SettingsManager().Load()?.ClientApiUserId is > 0 and var id ? id.ToString(CultureInfo.InvariantCulture) : "",
            WindowsAccessIdentity.OpenOrCreate(),
            new WindowsAccessApi(),
            new WindowsRdpHostCapabilityProbe(),
            new WindowsRdpClientCapabilitySource());

    public Task<WindowsAccessSetupSnapshot> InspectAsync(CancellationToken cancellationToken = default) =>
        RunAsync(enroll: false, ownerConfirmed: false, cancellationToken);

    public Task<WindowsAccessSetupSnapshot> ConfirmAndEnrollAsync(bool ownerConfirmed, CancellationToken cancellationToken = default) =>
        RunAsync(enroll: true, ownerConfirmed, cancellationToken);

    private async Task<WindowsAccessSetupSnapshot> RunAsync(bool enroll, bool ownerConfirmed, CancellationToken cancellationToken)
    {
        var host = await Task.Run(hostProbe.Probe, cancellationToken);
        var bearerToken = bearerTokenProvider();
        var accountUserId = accountUserIdProvider();
        if (string.IsNullOrWhiteSpace(bearerToken) || string.IsNullOrWhiteSpace(accountUserId))
            return Snapshot("authentication_required", null, host, "");
        try
        {
            var status = await client.InspectAsync(bearerToken, identity.Descriptor, cancellationToken);
            if (enroll && status.State == "not_enrolled")
            {
                var now = DateTimeOffset.UtcNow;
                var capabilities = host.Capabilities.Concat(clientSource.Observe().CapabilityNames.Select(name =>
                    new WindowsAccessCapabilityRecord(name, WindowsRdpHostCapabilityProbe.CapabilityRevision,
                        now.ToUnixTimeMilliseconds(), now.Add(WindowsRdpHostCapabilityProbe.CapabilityTtl).ToUnixTimeMilliseconds()))).ToArray();
                var displayName = string.IsNullOrWhiteSpace(status.ProposedDisplayName) ? identity.Descriptor.ReportedDisplayName : status.ProposedDisplayName;
                var completed = await client.EnrollAsync(bearerToken, accountUserId, identity, ownerConfirmed, displayName, capabilities, cancellationToken);
                return Snapshot("enrolled", completed.Device, host, "");
            }
            return Snapshot(status.State, status.Device, host, "");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            var code = (exception as WindowsAccessApiException)?.Code ?? "access_request_failed";
            return Snapshot(code == "authentication_required" ? code : "unavailable", null, host, code);
        }
        finally
        {
            bearerToken = "";
        }
    }

    private WindowsAccessSetupSnapshot Snapshot(string state, WindowsAccessDevice? device, WindowsRdpHostCapabilityResult host, string errorCode) => new()
    {
        State = state,
        Enrolled = state == "enrolled" && device is not null && device.TrustState == "trusted" &&
            device.KeyEpoch == identity.Descriptor.KeyMaterial.KeyEpoch,
        CanEnroll = state == "not_enrolled",
        DeviceName = device is null ? identity.Descriptor.ReportedDisplayName : WindowsAccessContract.NormalizeDisplayName(device.DisplayName),
        HostReady = host.Ready,
        HostReasonCode = host.ReasonCode,
        HostSignals = host.Signals,
        CanOpenWindowsSettings = !host.Ready && host.Signals.EditionSupported != WindowsRdpSignalState.No && OperatingSystem.IsWindows(),
        ErrorCode = errorCode
    };
}

public static class WindowsAccessSetupStrings
{
    public const string ConfirmTitle = "Подключить этот компьютер?";
    public const string ConfirmMessage = "Компьютер станет доверенным устройством вашего аккаунта: ваши другие устройства смогут подключаться к нему, а он — к ним. Подключайте только свой компьютер.";
    public const string ConfirmButton = "Подключить";
    public const string CancelButton = "Отмена";
    public const string EnrollmentSuccessTitle = "Компьютер подключён";
    public const string EnrollmentSuccessMessage = "Этот компьютер теперь доступен с других ваших устройств.";
    public const string ErrorTitle = "Ошибка";
    public const string SettingsError = "Не удалось открыть настройки Windows. Откройте «Параметры → Система → Удалённый рабочий стол» вручную.";

    public static string EnrollmentStatus(WindowsAccessSetupSnapshot snapshot) => snapshot.State switch
    {
        "authentication_required" => "Войдите в аккаунт, чтобы подключить этот компьютер.",
        "not_enrolled" => $"Компьютер «{snapshot.DeviceName}» ещё не подключён к вашему аккаунту.",
        "enrolled" when snapshot.Enrolled => $"Компьютер «{snapshot.DeviceName}» подключён к вашему аккаунту.",
        "enrolled" => $"Компьютер «{snapshot.DeviceName}» подключён, но сейчас не считается доверенным. Обратитесь в поддержку.",
        _ => $"Не удалось проверить подключение ({snapshot.ErrorCode}). Нажмите «Обновить»."
    };

    public static string HostStatus(WindowsAccessSetupSnapshot snapshot) => snapshot.HostReady
        ? "К этому компьютеру можно подключиться по удалённому рабочему столу."
        : "Подключиться к этому компьютеру пока нельзя: " + HostReason(snapshot.HostReasonCode);

    public static string HostChecklist(WindowsAccessSetupSnapshot snapshot)
    {
        var signals = snapshot.HostSignals;
        if (signals is null) return "";
        static string Mark(WindowsRdpSignalState state) => state switch
        {
            WindowsRdpSignalState.Yes => "✓",
            WindowsRdpSignalState.No => "✗",
            _ => "?"
        };
        var firewall = signals.Firewall switch
        {
            WindowsRdpFirewallState.Blocked => "✓",
            WindowsRdpFirewallState.Unknown => "?",
            _ => "✗"
        };
        return string.Join(Environment.NewLine,
            $"{Mark(signals.EditionSupported)} Выпуск Windows поддерживает удалённый рабочий стол",
            $"{Mark(signals.RdpEnabled)} Удалённый рабочий стол включён",
            $"{Mark(signals.NlaRequired)} Требуется проверка подлинности на уровне сети (NLA)",
            $"{Mark(signals.TermServiceRunning)} Служба удалённых рабочих столов запущена",
            $"{Mark(signals.ListenerPresent)} Порт {signals.ConfiguredPort.ToString(CultureInfo.InvariantCulture)} ожидает подключений",
            $"{Mark(signals.CurrentUserAllowed)} Ваша учётная запись может входить удалённо",
            $"{firewall} Брандмауэр не открывает порт удалённого рабочего стола в сеть");
    }

    private static string HostReason(string code) => code switch
    {
        "rdp_host_edition_unsupported" => "выпуск Windows Домашняя не принимает подключения удалённого рабочего стола.",
        "rdp_host_disabled" => "удалённый рабочий стол выключен в настройках Windows.",
        "rdp_host_nla_required" => "включите проверку подлинности на уровне сети (NLA).",
        "rdp_host_service_unavailable" => "служба удалённых рабочих столов не запущена.",
        "rdp_host_listener_unavailable" => "удалённый рабочий стол не ожидает подключений.",
        "rdp_host_user_not_allowed" => "вашей учётной записи не разрешён удалённый вход.",
        "rdp_host_firewall_scope_unsafe" => "брандмауэр открывает порт удалённого рабочего стола в сеть.",
        _ => "не удалось проверить настройки удалённого рабочего стола."
    };
}
