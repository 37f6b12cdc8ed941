using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace drariZa;

public sealed class WindowsAccessRuntimeHeartbeatRequest
{
    [System.Text.Json.Serialization.JsonPropertyName("access_device_id")]
    public string AccessDeviceId { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("access_installation_id")]
    public string AccessInstallationId { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("key_epoch")]
    public long KeyEpoch { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("sequence")]
    public long Sequence { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("observed_at")]
    public long ObservedAtUnixMilliseconds { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("capability_revision")]
    public long CapabilityRevision { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("capabilities")]
    public IReadOnlyList<WindowsAccessCapabilityRecord> Capabilities { get; init; } =
        Array.Empty<WindowsAccessCapabilityRecord>();

    [System.Text.Json.Serialization.JsonPropertyName("signature")]
    public string Signature { get; init; } = "";
}

public sealed class WindowsAccessRuntimePresence
{
    [System.Text.Json.Serialization.JsonPropertyName("last_seen_at")]
    public long LastSeenAtUnixMilliseconds { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("online_until")]
    public long OnlineUntilUnixMilliseconds { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("sequence")]
    public long Sequence { get; set; }
}

public sealed class WindowsAccessRuntimeCapability
{
    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("revision")]
    public long Revision { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("observed_at")]
    public long ObservedAtUnixMilliseconds { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("expires_at")]
    public long ExpiresAtUnixMilliseconds { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("active")]
    public bool Active { get; set; }
}

public sealed class WindowsAccessRuntimeSnapshot
{
    [System.Text.Json.Serialization.JsonPropertyName("device")]
    public WindowsAccessDevice? Device { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("online")]
    public bool Online { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("presence")]
    public WindowsAccessRuntimePresence? Presence { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("capability_revision")]
    public long CapabilityRevision { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("capabilities")]
    public List<WindowsAccessRuntimeCapability> Capabilities { get; set; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("server_time")]
    public long ServerTimeUnixMilliseconds { get; set; }
}

public sealed class WindowsAccessCapabilityObservation
{
    public WindowsAccessCapabilityObservation(IReadOnlyList<string> capabilityNames, string reasonCode)
    {
        CapabilityNames = capabilityNames ?? throw new ArgumentNullException(nameof(capabilityNames));
        ReasonCode = WindowsAccessContract.RequireErrorCode(reasonCode);
    }

    public IReadOnlyList<string> CapabilityNames { get; }

    public string ReasonCode { get; }
}

public sealed class WindowsRdpAccessCapabilitySource : IWindowsAccessCapabilitySource
{
    private readonly WindowsRdpHostCapabilityProbe probe;

    public WindowsRdpAccessCapabilitySource(WindowsRdpHostCapabilityProbe? probe = null)
    {
        this.probe = probe ?? new WindowsRdpHostCapabilityProbe();
    }

    public WindowsAccessCapabilityObservation Observe()
    {
        var result = probe.Probe();
        return new WindowsAccessCapabilityObservation(
            result.Ready
                ? new[] { "rdp_host" }
                : Array.Empty<string>(),
            result.ReasonCode);
    }
}

public sealed class WindowsAccessRuntimeSchedule
{
    public WindowsAccessRuntimeSchedule(
        TimeSpan? probeInterval = null,
        TimeSpan? heartbeatInterval = null,
        TimeSpan? capabilityTtl = null,
        TimeSpan? heartbeatJitter = null,
        TimeSpan? retryInitial = null,
        TimeSpan? retryMaximum = null,
        TimeSpan? dormantInterval = null)
    {
        ProbeInterval = probeInterval ?? TimeSpan.FromSeconds(30);
        HeartbeatInterval = heartbeatInterval ?? TimeSpan.FromMinutes(2);
        CapabilityTtl = capabilityTtl ?? TimeSpan.FromMinutes(5);
        HeartbeatJitter = heartbeatJitter ?? TimeSpan.FromSeconds(20);
        RetryInitial = retryInitial ?? TimeSpan.FromSeconds(5);
        RetryMaximum = retryMaximum ?? TimeSpan.FromMinutes(2);
        DormantInterval = dormantInterval ?? TimeSpan.FromMinutes(1);
        if (ProbeInterval <= TimeSpan.Zero ||
            HeartbeatInterval <= ProbeInterval ||
            CapabilityTtl <= HeartbeatInterval + HeartbeatJitter + ProbeInterval ||
            CapabilityTtl > TimeSpan.FromMinutes(10) ||
            HeartbeatJitter < TimeSpan.Zero ||
            HeartbeatJitter >= HeartbeatInterval ||
            RetryInitial <= TimeSpan.Zero ||
            RetryMaximum < RetryInitial ||
            DormantInterval <= TimeSpan.Zero)
        {
            throw new ArgumentException("access_runtime_schedule_invalid");
        }
    }

    public TimeSpan ProbeInterval { get; }
    public TimeSpan HeartbeatInterval { get; }
    public TimeSpan CapabilityTtl { get; }
    public TimeSpan HeartbeatJitter { get; }
    public TimeSpan RetryInitial { get; }
    public TimeSpan RetryMaximum { get; }
    public TimeSpan DormantInterval { get; }

    public TimeSpan HeartbeatDelay(string accessInstallationId, TimeSpan? presenceLease = null)
    {
        var installationId = WindowsAccessIdentity.RequireInstallationId(accessInstallationId);
        var baseMilliseconds = HeartbeatInterval.TotalMilliseconds;
        var leaseMilliseconds = presenceLease is { } lease && lease > TimeSpan.Zero
            ? lease.TotalMilliseconds
            : 0d;
        if (leaseMilliseconds > 0d)
        {
            baseMilliseconds = Math.Min(baseMilliseconds, leaseMilliseconds * 0.55d);
        }

        var jitterMilliseconds = Math.Min(HeartbeatJitter.TotalMilliseconds, baseMilliseconds * 0.1d);
        if (leaseMilliseconds > baseMilliseconds)
        {
            jitterMilliseconds = Math.Min(jitterMilliseconds, (leaseMilliseconds - baseMilliseconds) * 0.5d);
        }

        var signedFraction = StableFraction(installationId) * 2d - 1d;
        var delayMilliseconds = baseMilliseconds + (signedFraction * jitterMilliseconds);
        return TimeSpan.FromMilliseconds(delayMilliseconds);
    }

    public TimeSpan RetryDelay(string accessInstallationId, int attempt)
    {
        if (attempt < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(attempt));
        }

        var installationId = WindowsAccessIdentity.RequireInstallationId(accessInstallationId);
        var cappedAttempt = Math.Min(attempt, 10);
        var exponentialMilliseconds =
            RetryInitial.TotalMilliseconds * Math.Pow(2d, cappedAttempt);
        var baseMilliseconds = Math.Min(exponentialMilliseconds, RetryMaximum.TotalMilliseconds);
        var fraction = StableFraction(installationId + "\n" + attempt.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var jitterAdjustment = 0.8d + (0.2d * fraction);
        return TimeSpan.FromMilliseconds(baseMilliseconds * jitterAdjustment);
    }

    private static double StableFraction(string value)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        try
        {
            var number = (uint)(
                bytes[0] << 24 |
                bytes[1] << 16 |
                bytes[2] << 8 |
                bytes[3]);
            return (double)number / uint.MaxValue;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
}
