/*
 * Serialises access actions behind a single-slot async gate and hands out sequence and timestamp
 * points that strictly increase across commits. The file also holds the exception and JSON payload
 * types for the access enrollment API. A caller enters the coordinator to get a Lease, asks the
 * lease for the next point from a server sequence and a proposed time, and commits that exact
 * point before asking again; disposing the lease releases the gate. The coordinator's committed
 * sequence and millisecond timestamp are the state that every lease reads and advances. The
 * capability record validates its fields when constructed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace drariZa;

/// <summary>
/// An immutable pair of an ordering number and a time; the constructor is internal, so outside code
/// obtains one from Lease.Next.
/// </summary>
public readonly struct WindowsAccessActionPoint
{
    internal WindowsAccessActionPoint(long sequence, DateTimeOffset observedAt)
    {
        Sequence = sequence;
        // Normalised so ObservedAt always carries a zero offset.
        ObservedAt = observedAt.ToUniversalTime();
    }

    public long Sequence { get; }
    public DateTimeOffset ObservedAt { get; }
}

public sealed class WindowsAccessActionCoordinator
{
    /// <summary>
    /// Callers that use Shared contend on the same gate and counters.
    /// </summary>
    public static WindowsAccessActionCoordinator Shared { get; } = new();

    /// <summary>
    /// With an initial and maximum count of 1, this acts as a mutex that works across await; it is
    /// held from EnterAsync until the lease is disposed.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// These are the last committed values; only Commit changes them, reached through a live lease.
    /// </summary>
    private long committedSequence;
    private long committedObservedAtUnixMilliseconds;

    public async Task<Lease> EnterAsync(CancellationToken cancellationToken = default)
    {
        // If cancellation fires while waiting, WaitAsync throws and no lease is created, so the
        // gate is not taken.
        await gate.WaitAsync(cancellationToken);
        return new Lease(this);
    }

    /// <summary>
    /// Proposes the next point without recording it. The sequence is one past the larger of the
    /// server value and the committed value, and the time is the proposed instant unless that is
    /// not after the last commit. For example, with committed (5, 1000 ms), server 3 and proposed
    /// 900 ms give (6, 1001 ms), while server 9 and proposed 2000 ms give (10, 2000 ms).
    /// </summary>
    private WindowsAccessActionPoint Next(long serverSequence,
                                           DateTimeOffset proposedObservedAt)
    {
        if (serverSequence < 0)
            throw new ArgumentOutOfRangeException(nameof(serverSequence),
                "access_action_sequence_invalid");

        var localObservedAt = proposedObservedAt.ToUniversalTime().ToUnixTimeMilliseconds();
        // Rejects the Unix epoch itself and anything earlier.
        if (localObservedAt <= 0)
            throw new ArgumentOutOfRangeException(nameof(proposedObservedAt),
                "access_action_observed_at_invalid");

        // The checked context makes an increment past long.MaxValue throw instead of wrapping to a
        // negative sequence.
        var sequence = checked(Math.Max(serverSequence, committedSequence) + 1);
        var observedAt = Math.Max(localObservedAt,
            checked(committedObservedAtUnixMilliseconds + 1));
        return new WindowsAccessActionPoint(sequence,
            DateTimeOffset.FromUnixTimeMilliseconds(observedAt));
    }

    /// <summary>
    /// Strict growth is re-checked against the stored values before they advance, throwing if
    /// either the sequence or the time would not increase.
    /// </summary>
    private void Commit(WindowsAccessActionPoint point)
    {
        var observedAt = point.ObservedAt.ToUnixTimeMilliseconds();
        if (point.Sequence <= committedSequence ||
            observedAt <= committedObservedAtUnixMilliseconds)
            throw new InvalidOperationException("access_action_commit_not_monotonic");
        committedSequence = point.Sequence;
        committedObservedAtUnixMilliseconds = observedAt;
    }

    private void Exit() => gate.Release();

    /// <summary>
    /// A lease holds the gate for its lifetime and allows at most one uncommitted point, so Next
    /// and Commit must alternate.
    /// </summary>
    public sealed class Lease : IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Null after disposal; Dispose clears it atomically so the gate is released only once.
        /// </summary>
        private WindowsAccessActionCoordinator? owner;
        private WindowsAccessActionPoint pending;
        private bool hasPending;

        internal Lease(WindowsAccessActionCoordinator owner) => this.owner = owner;

        public WindowsAccessActionPoint Next(long serverSequence,
                                              DateTimeOffset proposedObservedAt)
        {
            var value = owner ?? throw new ObjectDisposedException(nameof(Lease));
            // A second Next before Commit is refused, so a proposed point cannot be silently
            // replaced.
            if (hasPending)
                throw new InvalidOperationException("access_action_commit_required");
            pending = value.Next(serverSequence, proposedObservedAt);
            hasPending = true;
            return pending;
        }

        public void Commit(WindowsAccessActionPoint point)
        {
            var value = owner;
            if (value is null) throw new ObjectDisposedException(nameof(Lease));
            // The point must match the one this lease last issued in both fields; a point from
            // another lease or an earlier call is rejected before it can touch coordinator state.
            if (!hasPending || point.Sequence != pending.Sequence ||
                point.ObservedAt != pending.ObservedAt)
                throw new InvalidOperationException("access_action_commit_invalid");
            value.Commit(point);
            hasPending = false;
            pending = default;
        }

        public void Dispose()
        {
            // Exchange lets only the first call see the owner and release the gate, while later
            // calls return early. An uncommitted point is dropped, leaving the coordinator's
            // counters unchanged.
            var value = Interlocked.Exchange(ref owner, null);
            if (value is null) return;
            hasPending = false;
            pending = default;
            value.Exit();
        }

        /// <summary>
        /// Wraps the synchronous release so the lease works with await using.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            Dispose();
            return ValueTask.CompletedTask;
        }
    }
}

public sealed class WindowsAccessApiException : Exception
{
    /// <summary>
    /// Message and Code both come from RequireErrorCode applied to the same input.
    /// </summary>
    public WindowsAccessApiException(HttpStatusCode? statusCode, string code,
                                      Exception? inner = null)
        : base(WindowsAccessContract.RequireErrorCode(code), inner)
    {
        StatusCode = statusCode;
        Code = WindowsAccessContract.RequireErrorCode(code);
    }

    public HttpStatusCode? StatusCode { get; }
    public string Code { get; }
}

/// <summary>
/// Init-only properties default to empty strings, so unset fields serialise as "" rather than null.
/// </summary>
public sealed class WindowsAccessEnrollmentStatusRequest
{
    [JsonPropertyName("access_installation_id")] public string AccessInstallationId { get; init; } = "";
    [JsonPropertyName("public_key_fingerprint")] public string PublicKeyFingerprint { get; init; } = "";
    [JsonPropertyName("reported_display_name")] public string ReportedDisplayName { get; init; } = "";
    [JsonPropertyName("platform")] public string Platform { get; init; } = "";
    [JsonPropertyName("device_class")] public string DeviceClass { get; init; } = "";
}

/// <summary>
/// Capabilities defaults to an empty array, so an unset list serialises as [] rather than null.
/// </summary>
public sealed class WindowsAccessEnrollmentCompleteRequest
{
    [JsonPropertyName("owner_confirmed")] public bool OwnerConfirmed { get; init; }
    [JsonPropertyName("access_installation_id")] public string AccessInstallationId { get; init; } = "";
    [JsonPropertyName("idempotency_key")] public string IdempotencyKey { get; init; } = "";
    [JsonPropertyName("display_name")] public string DisplayName { get; init; } = "";
    [JsonPropertyName("platform")] public string Platform { get; init; } = "";
    [JsonPropertyName("device_class")] public string DeviceClass { get; init; } = "";
    [JsonPropertyName("challenge_id")] public string ChallengeId { get; init; } = "";
    [JsonPropertyName("public_key")] public string PublicKey { get; init; } = "";
    [JsonPropertyName("capabilities")]
    public IReadOnlyList<WindowsAccessCapabilityRecord> Capabilities { get; init; } = Array.Empty<WindowsAccessCapabilityRecord>();
    [JsonPropertyName("signature")] public string Signature { get; init; } = "";
}

public sealed class WindowsAccessCapabilityRecord
{
    /// <summary>
    /// Revision and observed time must be positive, and expiry must be strictly after observation;
    /// for example, observed 1000 with expires 1000 is rejected.
    /// </summary>
    public WindowsAccessCapabilityRecord(string name, long revision,
        long observedAtUnixMilliseconds, long expiresAtUnixMilliseconds)
    {
        Name = WindowsAccessContract.RequireCapabilityName(name);
        if (revision <= 0) throw new ArgumentException("access_capability_revision_invalid", nameof(revision));
        Revision = revision;
        if (observedAtUnixMilliseconds <= 0)
            throw new ArgumentException("access_capability_observed_at_invalid", nameof(observedAtUnixMilliseconds));
        ObservedAtUnixMilliseconds = observedAtUnixMilliseconds;
        if (expiresAtUnixMilliseconds <= observedAtUnixMilliseconds)
            throw new ArgumentException("access_capability_expires_at_invalid", nameof(expiresAtUnixMilliseconds));
        ExpiresAtUnixMilliseconds = expiresAtUnixMilliseconds;
    }

    [JsonPropertyName("name")] public string Name { get; }
    [JsonPropertyName("revision")] public long Revision { get; }
    [JsonPropertyName("observed_at")] public long ObservedAtUnixMilliseconds { get; }
    [JsonPropertyName("expires_at")] public long ExpiresAtUnixMilliseconds { get; }
}

/// <summary>
/// Response shapes use settable properties so the deserializer can fill them; the time fields are
/// Unix milliseconds.
/// </summary>
public sealed class WindowsAccessEnrollmentChallenge
{
    [JsonPropertyName("challenge_id")] public string ChallengeId { get; set; } = "";
    [JsonPropertyName("nonce")] public string Nonce { get; set; } = "";
    [JsonPropertyName("expires_at")] public long ExpiresAtUnixMilliseconds { get; set; }
}

public sealed class WindowsAccessDevice
{
    [JsonPropertyName("access_device_id")] public string AccessDeviceId { get; set; } = "";
    [JsonPropertyName("display_name")] public string DisplayName { get; set; } = "";
    [JsonPropertyName("platform")] public string Platform { get; set; } = "";
    [JsonPropertyName("device_class")] public string DeviceClass { get; set; } = "";
    [JsonPropertyName("trust_state")] public string TrustState { get; set; } = "";
    [JsonPropertyName("key_epoch")] public long KeyEpoch { get; set; }
    [JsonPropertyName("capability_revision")] public long CapabilityRevision { get; set; }
    [JsonPropertyName("path_revision")] public long PathRevision { get; set; }
    [JsonPropertyName("last_seen_at")] public long LastSeenAtUnixMilliseconds { get; set; }
    [JsonPropertyName("created_at")] public long CreatedAtUnixMilliseconds { get; set; }
    [JsonPropertyName("updated_at")] public long UpdatedAtUnixMilliseconds { get; set; }
}

public sealed class WindowsAccessEnrollmentStatusResponse
{
    [JsonPropertyName("state")] public string State { get; set; } = "";
    /// <summary>
    /// Left null when the JSON omits the device.
    /// </summary>
    [JsonPropertyName("device")] public WindowsAccessDevice? Device { get; set; }
    [JsonPropertyName("proposed_display_name")] public string ProposedDisplayName { get; set; } = "";
}

public sealed class WindowsAccessEnrollmentCompleteResponse
{
    [JsonPropertyName("created")] public bool Created { get; set; }
    [JsonPropertyName("device")] public WindowsAccessDevice? Device { get; set; }
}

public sealed class WindowsAccessDevicesResponse
{
    /// <summary>
    /// Initialised to an empty list, so a response without a devices field yields an empty list
    /// rather than null.
    /// </summary>
    [JsonPropertyName("devices")] public List<WindowsAccessDevice> Devices { get; set; } = new();
}
