/*
 * Decides whether this Windows machine can be advertised as an RDP host. Probe reads host signals
 * from an injectable source and falls back to all-unknown signals if the read fails. Evaluate
 * turns the signals into one reason code. Only "rdp_host_ready" yields a timestamped capability
 * record; any other reason returns the signals with no records.
 */
namespace drariZa;

public sealed class WindowsRdpHostCapabilityProbe
{
    public const string CapabilityName = "rdp_host";
    public const long CapabilityRevision = 1;
    public static readonly TimeSpan CapabilityTtl = TimeSpan.FromMinutes(5);

    private readonly IWindowsRdpHostSignalSource source;
    private readonly Func<DateTimeOffset> now;

    /// <summary>
    /// A null source falls back to the system-backed source, and a null clock falls back to UtcNow,
    /// so tests can inject fixed signals and time.
    /// </summary>
    public WindowsRdpHostCapabilityProbe(
        IWindowsRdpHostSignalSource? source = null,
        Func<DateTimeOffset>? now = null)
    {
        this.source = source ?? new WindowsRdpHostSystemSignalSource();
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public WindowsRdpHostCapabilityResult Probe()
    {
        WindowsRdpHostSignals signals;
        try
        {
            signals = source.ReadSignals()
                      ?? throw new InvalidOperationException("rdp_host_probe_unavailable");
        }
        catch
        {
            // Any exception is swallowed here, including the one thrown for a null result.
            // All-unknown signals make Evaluate return "rdp_host_edition_unverified", so a failed
            // read never produces a record.
            signals = UnknownSignals();
        }

        var reason = Evaluate(signals);
        if (!string.Equals(reason, "rdp_host_ready", StringComparison.Ordinal))
        {
            return new WindowsRdpHostCapabilityResult(
                false,
                reason,
                signals,
                Array.Empty<WindowsAccessCapabilityRecord>());
        }

        // The record's expiry is this time plus CapabilityTtl. For example, an observation at
        // 1,000 ms expires at 301,000 ms.
        var observedAt = now().ToUniversalTime();
        var record = new WindowsAccessCapabilityRecord(
            CapabilityName,
            CapabilityRevision,
            observedAt.ToUnixTimeMilliseconds(),
            observedAt.Add(CapabilityTtl).ToUnixTimeMilliseconds());
        return new WindowsRdpHostCapabilityResult(
            true,
            reason,
            signals,
            new[] { record });
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure wins. An explicit No is reported as a
    /// definite failure, while Unknown or any other value is reported as unverified.
    /// </summary>
    internal static string Evaluate(WindowsRdpHostSignals signals)
    {
        if (signals.EditionSupported == WindowsRdpSignalState.No)
        {
            return "rdp_host_edition_unsupported";
        }
        if (signals.EditionSupported != WindowsRdpSignalState.Yes)
        {
            return "rdp_host_edition_unverified";
        }
        if (signals.RdpEnabled == WindowsRdpSignalState.No)
        {
            return "rdp_host_disabled";
        }
        if (signals.RdpEnabled != WindowsRdpSignalState.Yes)
        {
            return "rdp_host_policy_unverified";
        }
        if (signals.NlaRequired == WindowsRdpSignalState.No)
        {
            return "rdp_host_nla_required";
        }
        if (signals.NlaRequired != WindowsRdpSignalState.Yes)
        {
            return "rdp_host_nla_unverified";
        }
        if (signals.TermServiceRunning == WindowsRdpSignalState.No)
        {
            return "rdp_host_service_unavailable";
        }
        if (signals.TermServiceRunning != WindowsRdpSignalState.Yes)
        {
            return "rdp_host_service_unverified";
        }
        // An out-of-range port counts as an unavailable listener. For example, port 0 with an
        // unknown listener gives "rdp_host_listener_unavailable", not "unverified".
        if (signals.ConfiguredPort is < 1 or > 65535 ||
            signals.ListenerPresent == WindowsRdpSignalState.No)
        {
            return "rdp_host_listener_unavailable";
        }
        if (signals.ListenerPresent != WindowsRdpSignalState.Yes)
        {
            return "rdp_host_listener_unverified";
        }
        if (signals.CurrentUserAllowed == WindowsRdpSignalState.No)
        {
            return "rdp_host_user_not_allowed";
        }
        if (signals.CurrentUserAllowed != WindowsRdpSignalState.Yes)
        {
            return "rdp_host_user_unverified";
        }
        if (signals.Firewall is WindowsRdpFirewallState.UnsafeOpen or WindowsRdpFirewallState.ScopedOpen)
        {
            return "rdp_host_firewall_scope_unsafe";
        }
        // Only Blocked leads to ready. Any other remaining firewall value, such as Unknown, is
        // reported as unverified.
        return signals.Firewall == WindowsRdpFirewallState.Blocked
            ? "rdp_host_ready"
            : "rdp_host_firewall_unverified";
    }

    private static WindowsRdpHostSignals UnknownSignals() =>
        new(
            WindowsRdpSignalState.Unknown,
            WindowsRdpSignalState.Unknown,
            WindowsRdpSignalState.Unknown,
            WindowsRdpSignalState.Unknown,
            WindowsRdpSignalState.Unknown,
            WindowsRdpSignalState.Unknown,
            WindowsRdpFirewallState.Unknown,
            0);
}
