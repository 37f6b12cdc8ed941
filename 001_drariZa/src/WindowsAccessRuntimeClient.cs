/*
 * Keeps this PC's presence and capability list published to a runtime API.
 * WindowsAccessRuntimeClient runs a background loop in which each round reads a bearer token,
 * checks that the device is enrolled, trusted and on the current key epoch, gathers capability
 * names from its sources, raises the capability revision when they differ from the server's active
 * set, and publishes a heartbeat while holding the action coordinator.
 * WindowsAccessRuntimeSchedule supplies the waits: a heartbeat delay shortened by the server's
 * presence lease, exponential retry backoff, and a dormant interval, each jittered
 * deterministically from the installation id through SHA-256. Between rounds WaitAsync re-probes
 * the sources and cuts the wait short when the capability set changes.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace drariZa;

/// <summary>
/// Heartbeat body sent by PublishRuntimeAsync; all timestamps are Unix milliseconds and the JSON
/// names are fixed by the attributes.
/// </summary>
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

/// <summary>
/// The span OnlineUntil minus LastSeen is the lease that RunOnceAsync passes to HeartbeatDelay.
/// </summary>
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

/// <summary>
/// Returned by both GetRuntimeAsync and PublishRuntimeAsync; ServerTimeUnixMilliseconds is the
/// clock given to action.Next.
/// </summary>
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

    /// <summary>
    /// Reports rdp_host only when the probe is ready; the reason code is passed through in both
    /// cases.
    /// </summary>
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
        // With the defaults, the TTL of 5 minutes must exceed 2 min + 20 s + 30 s = 2 min 50 s and
        // stay at or under 10 minutes, so a published capability outlives the latest next
        // heartbeat plus one probe period.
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

    /// <summary>
    /// The base is HeartbeatInterval, capped at 55% of a positive lease. Jitter is limited to
    /// HeartbeatJitter and to 10% of the base, and, when the lease exceeds the base, to half the
    /// remaining margin. Example with defaults and a 180000 ms lease: base = min(120000, 99000) =
    /// 99000 and jitter = 9900, giving 89100 to 108900 ms. With no lease: base 120000 and jitter
    /// 12000, giving 108000 to 132000 ms.
    /// </summary>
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

        // Maps the fraction to the range -1 to 1, so each installation gets a fixed offset that is
        // the same on every round.
        var signedFraction = StableFraction(installationId) * 2d - 1d;
        var delayMilliseconds = baseMilliseconds + (signedFraction * jitterMilliseconds);
        return TimeSpan.FromMilliseconds(delayMilliseconds);
    }

    /// <summary>
    /// The delay is RetryInitial times 2^attempt, with the exponent capped at 10 and the result
    /// capped at RetryMaximum, then scaled by a factor of 0.8 to 1.0 hashed from the id and the
    /// attempt. Example with defaults: attempt 3 gives 40000 ms, scaled to 32000 to 40000 ms;
    /// attempt 5 gives 160000 ms, capped to 120000, scaled to 96000 to 120000 ms.
    /// </summary>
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

    /// <summary>
    /// Reads the first four hash bytes as a big-endian uint and divides by uint.MaxValue, giving a
    /// value from 0 to 1 that is the same for the same input on every run; the hash buffer is
    /// zeroed afterwards.
    /// </summary>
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

/// <summary>
/// The runtime heartbeat: while this PC is enrolled and trusted, publishes its observed capabilities
/// (<c>rdp_client</c>, <c>rdp_host</c>) so that it shows online to the account's other devices.
/// </summary>
public sealed class WindowsAccessRuntimeClient
{
    private readonly Func<string> bearerTokenProvider;
    private readonly WindowsAccessIdentity identity;
    private readonly IWindowsAccessRuntimeApi api;
    private readonly WindowsAccessActionCoordinator actionCoordinator;
    private readonly IReadOnlyList<IWindowsAccessCapabilitySource> sources;
    /// <summary>
    /// Constructed with no arguments, so the client always runs on the default intervals.
    /// </summary>
    private readonly WindowsAccessRuntimeSchedule schedule = new();
    /// <summary>
    /// Owns the loop task and its token; Start and StopAsync only delegate to it.
    /// </summary>
    private readonly BackgroundLoop background = new();

    public WindowsAccessRuntimeClient(
        Func<string> bearerTokenProvider,
        WindowsAccessIdentity identity,
        IWindowsAccessRuntimeApi api,
        WindowsAccessActionCoordinator actionCoordinator,
        IReadOnlyList<IWindowsAccessCapabilitySource> sources)
    {
        this.bearerTokenProvider = bearerTokenProvider ?? throw new ArgumentNullException(nameof(bearerTokenProvider));
        this.identity = identity ?? throw new ArgumentNullException(nameof(identity));
        this.api = api ?? throw new ArgumentNullException(nameof(api));
        this.actionCoordinator = actionCoordinator ?? throw new ArgumentNullException(nameof(actionCoordinator));
        this.sources = sources ?? throw new ArgumentNullException(nameof(sources));
    }

    public static WindowsAccessRuntimeClient CreateForCurrentUser() =>
        new(ReadCurrentBearerToken,
            WindowsAccessIdentity.OpenOrCreate(),
            new WindowsAccessApi(),
            WindowsAccessActionCoordinator.Shared,
            new IWindowsAccessCapabilitySource[] { new WindowsRdpClientCapabilitySource(), new WindowsRdpAccessCapabilitySource() });

    public void Start() => background.Start(RunAsync);

    public Task StopAsync() => background.StopAsync();

    /// <summary>
    /// A successful round resets failures to 0. Any other exception schedules a retry using the
    /// current count and then increments it, capped at 10. For example, the first failure waits
    /// about 4 to 5 s and the second about 8 to 10 s. Cancellation during a round or during the
    /// wait ends the loop.
    /// </summary>
    private async Task RunAsync(CancellationToken cancellationToken)
    {
        var installationId = identity.Descriptor.AccessInstallationId;
        var failures = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            WindowsAccessHeartbeatRound round;
            try
            {
                round = await RunOnceAsync(cancellationToken);
                failures = 0;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch
            {
                // A retry round has no published set, so WaitAsync sleeps through it without
                // probing.
                round = new WindowsAccessHeartbeatRound(schedule.RetryDelay(installationId, failures), null);
                failures = Math.Min(failures + 1, 10);
            }
            try
            {
                await WaitAsync(round, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>One round: the token, this PC's enrollment, its capabilities, then a signed heartbeat.</summary>
    internal async Task<WindowsAccessHeartbeatRound> RunOnceAsync(CancellationToken cancellationToken)
    {
        var bearerToken = bearerTokenProvider();
        if (string.IsNullOrWhiteSpace(bearerToken))
            return new WindowsAccessHeartbeatRound(schedule.DormantInterval, null);
        try
        {
            var status = await api.InspectAsync(bearerToken, identity.Descriptor, cancellationToken);
            var device = status.Device;
            // If the state is not enrolled, the device is missing or untrusted, or the key epoch
            // differs from the local key material, the round goes dormant and nothing is
            // published.
            if (status.State != "enrolled" || device is null || device.TrustState != "trusted" ||
                device.KeyEpoch != identity.Descriptor.KeyMaterial.KeyEpoch)
                return new WindowsAccessHeartbeatRound(schedule.DormantInterval, null);
            var names = Observe();
            var runtime = await api.GetRuntimeAsync(bearerToken, device.AccessDeviceId, cancellationToken);
            var serverNow = DateTimeOffset.FromUnixTimeMilliseconds(runtime.ServerTimeUnixMilliseconds);
            // The server's active names are sorted the same ordinal way as Observe, so
            // SequenceEqual compares the sets directly.
            var published = runtime.Capabilities.Where(value => value.Active).Select(value => value.Name).OrderBy(value => value, StringComparer.Ordinal);
            // The revision is at least 1 and is incremented only when the server already has one
            // and its active set differs. Example: server revision 0 publishes 1; revision 4 with
            // {rdp_client} against local {rdp_client, rdp_host} publishes 5; a matching set keeps
            // 4.
            var revision = Math.Max(1L, runtime.CapabilityRevision);
            if (runtime.CapabilityRevision > 0 && !published.SequenceEqual(names, StringComparer.Ordinal)) revision++;

            WindowsAccessRuntimeSnapshot snapshot;
            await using (var action = await actionCoordinator.EnterAsync(cancellationToken))
            {
                // The point is derived from the server's last presence sequence (0 when there is
                // no presence) and server time; Commit runs only after PublishRuntimeAsync
                // returns, so a thrown publish leaves the point uncommitted.
                var point = action.Next(runtime.Presence?.Sequence ?? 0, serverNow);
                var request = WindowsAccessApi.BuildRuntimeHeartbeatRequest(identity, device, point.Sequence, point.ObservedAt,
                    revision, names, schedule.CapabilityTtl);
                snapshot = await api.PublishRuntimeAsync(bearerToken, request, cancellationToken);
                action.Commit(point);
            }
            var presence = snapshot.Presence;
            // A missing presence yields no lease, and HeartbeatDelay then uses HeartbeatInterval
            // alone.
            var lease = presence is null ? (TimeSpan?)null
                : TimeSpan.FromMilliseconds(presence.OnlineUntilUnixMilliseconds - presence.LastSeenAtUnixMilliseconds);
            // The observed names ride along so that WaitAsync can detect a change before the next
            // heartbeat.
            return new WindowsAccessHeartbeatRound(schedule.HeartbeatDelay(identity.Descriptor.AccessInstallationId, lease), names);
        }
        finally
        {
            // Runs on every exit path, including exceptions.
            bearerToken = "";
        }
    }

    /// <summary>
    /// Unions the names from all sources, drops duplicates and sorts them ordinally, so two
    /// observations of the same set compare equal.
    /// </summary>
    private string[] Observe() =>
        sources.SelectMany(source => source.Observe().CapabilityNames)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();

    /// <summary>Sleeps until the next heartbeat, probing the sources meanwhile; a changed capability set ends the wait early.</summary>
    private async Task WaitAsync(WindowsAccessHeartbeatRound round, CancellationToken cancellationToken)
    {
        // The deadline is fixed once, so probing does not stretch the wait. Example: with a 110 s
        // delay and a 30 s probe interval, it probes at 30, 60 and 90 s, then sleeps the last 20
        // s. Returning early starts the next round at once.
        var due = DateTimeOffset.UtcNow + round.Delay;
        while (true)
        {
            var left = due - DateTimeOffset.UtcNow;
            if (left <= TimeSpan.Zero) return;
            // Dormant and retry rounds carry no set, so they sleep in one step.
            if (round.Published is null)
            {
                await Task.Delay(left, cancellationToken);
                return;
            }
            await Task.Delay(left < schedule.ProbeInterval ? left : schedule.ProbeInterval, cancellationToken);
            if (!Observe().SequenceEqual(round.Published, StringComparer.Ordinal)) return;
        }
    }

    private static string ReadCurrentBearerToken() =>
        TokenProtector.Unprotect(new SettingsManager().Load()?.ClientApiTokenProtected);
}

/// <summary>
/// Delay is the wait before the next round; a null Published means the wait does no probing.
/// </summary>
internal sealed record WindowsAccessHeartbeatRound(TimeSpan Delay, IReadOnlyList<string>? Published);
