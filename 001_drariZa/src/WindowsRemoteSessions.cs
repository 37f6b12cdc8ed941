/*
 * Defines the remote-session contract on the client side: state names, service paths and
 * validators for session ids, request ids, states, rights and signal kinds. The classes marked
 * with JSON names carry the wire format, with actions and optional payloads going out and session
 * records, inbox lists and signal batches coming in. WindowsRemoteSessionWire.Snapshot turns a
 * received record into an immutable WindowsRemoteSessionSnapshot, whose constructor runs every
 * validator. Any malformed field therefore throws at conversion time instead of reaching callers.
 * Signals, publish results and ICE servers are carried in the same kind of read-only public
 * classes.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace drariZa;

internal static class WindowsRemoteContract
{
    /// <summary>
    /// Compared with ordinal equality in WindowsRemoteSessionWire.Snapshot, so a record with any
    /// other value is refused.
    /// </summary>
    internal const string SchemaVersion = "cybedex_remote_session_v1";
    internal const string StateRequested = "requested";
    internal const string StateAccepted = "accepted";
    internal const string StateConnecting = "connecting";
    internal const string StateActive = "active";
    internal const string StateDenied = "denied";
    internal const string StateRevoked = "revoked";
    internal const string StateExpired = "expired";
    internal const string RequestPath = "/v1/access/remote/sessions/request";
    internal const string InboxPath = "/v1/access/remote/sessions/inbox";
    internal const string DecisionPath = "/v1/access/remote/sessions/decision";
    internal const string TransportBeginPath = "/v1/access/remote/sessions/transport/begin";
    internal const string TransportAdmitPath = "/v1/access/remote/sessions/transport/admit";
    internal const string SignalPublishPath = "/v1/access/remote/sessions/signals/publish";
    internal const string SignalReadPath = "/v1/access/remote/sessions/signals/read";
    internal const string ActivePath = "/v1/access/remote/sessions/active";
    internal const string StatusPath = "/v1/access/remote/sessions/status";
    internal const string StopPath = "/v1/access/remote/sessions/stop";
    /// <summary>
    /// Exactly 29 characters: rs_ followed by 26 characters drawn only from lowercase a–z and
    /// digits 2–7.
    /// </summary>
    private static readonly Regex SessionPattern = new("^rs_[a-z2-7]{26}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// rr_ followed by 8 to 96 letters, digits, underscores or hyphens, so "rr_abc" is too short.
    /// </summary>
    private static readonly Regex RequestPattern = new("^rr_[A-Za-z0-9_-]{8,96}$", RegexOptions.CultureInvariant);

    internal static string RequireSessionId(string value)
    {
        // Null is turned into an empty string only for the comparison below, which then fails
        // because "" differs from null.
        var normalized = (value ?? "").Trim();
        // Whitespace is rejected, not trimmed away: " rs_…" trims to a different string and
        // throws.
        if (!string.Equals(normalized, value, StringComparison.Ordinal) || !SessionPattern.IsMatch(normalized))
        {
            throw new ArgumentException("remote_session_id_invalid", nameof(value));
        }
        return normalized;
    }

    internal static string RequireRequestId(string value)
    {
        var normalized = (value ?? "").Trim();
        if (!string.Equals(normalized, value, StringComparison.Ordinal) || !RequestPattern.IsMatch(normalized))
        {
            throw new ArgumentException("remote_request_id_invalid", nameof(value));
        }
        return normalized;
    }

    internal static string RequireState(string value)
    {
        var normalized = (value ?? "").Trim();
        // Unlike the id checks, surrounding whitespace is accepted here, and the trimmed name is
        // returned.
        return normalized switch
        {
            StateRequested or StateAccepted or StateConnecting or StateActive or StateDenied or StateRevoked or StateExpired => normalized,
            _ => throw new ArgumentException("remote_state_invalid", nameof(value))
        };
    }

    internal static IReadOnlyList<string> RequireRights(IReadOnlyList<string> rights)
    {
        var normalized = (rights ?? Array.Empty<string>()).Select(value => (value ?? "").Trim()).ToArray();
        // Only two shapes pass, in this order: ["screen"] or ["screen", "control"]. ["control"],
        // ["control", "screen"] and an empty or null list all throw.
        if (!((normalized.Length == 1 && normalized[0] == "screen") || (normalized.Length == 2 && normalized[0] == "screen" && normalized[1] == "control")))
        {
            throw new ArgumentException("remote_rights_invalid");
        }
        // Returns the trimmed copy, so " screen" from the wire is stored as "screen".
        return normalized;
    }

    internal static string RequireSignalKind(string value)
    {
        var normalized = (value ?? "").Trim();
        // Only these three kinds pass, after trimming.
        if (normalized is not ("offer" or "answer" or "ice"))
        {
            throw new ArgumentException("remote_signal_kind_invalid", nameof(value));
        }
        return normalized;
    }
}

/// <summary>
/// Outgoing action fields; every string defaults to empty and every number to zero when it is not
/// set.
/// </summary>
internal sealed class WindowsRemoteActionWire
{
    [JsonPropertyName("operation")] public string Operation { get; init; } = "";
    [JsonPropertyName("actor_access_device_id")] public string ActorAccessDeviceId { get; init; } = "";
    [JsonPropertyName("actor_access_installation_id")] public string ActorAccessInstallationId { get; init; } = "";
    [JsonPropertyName("peer_access_device_id")] public string PeerAccessDeviceId { get; init; } = "";
    [JsonPropertyName("session_id")] public string SessionId { get; init; } = "";
    [JsonPropertyName("request_id")] public string RequestId { get; init; } = "";
    [JsonPropertyName("intent")] public string Intent { get; init; } = "";
    [JsonPropertyName("key_epoch")] public long KeyEpoch { get; init; }
    [JsonPropertyName("sequence")] public long Sequence { get; init; }
    [JsonPropertyName("transport_generation")] public long TransportGeneration { get; init; }
    [JsonPropertyName("observed_at")] public long ObservedAtUnixMilliseconds { get; init; }
    [JsonPropertyName("cursor")] public ulong Cursor { get; init; }
    [JsonPropertyName("signature")] public string Signature { get; init; } = "";
}

internal sealed class WindowsRemoteRequestWire
{
    [JsonPropertyName("action")] public WindowsRemoteActionWire Action { get; init; } = new();
    /// <summary>
    /// Left out of the serialized JSON when null, so actions without a payload send only the action
    /// object.
    /// </summary>
    [JsonPropertyName("payload")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Payload { get; init; }
}

/// <summary>
/// Mutable incoming record that is used only through Snapshot; no field is checked until then.
/// </summary>
internal sealed class WindowsRemoteSessionWire
{
    [JsonPropertyName("schema_version")] public string SchemaVersion { get; set; } = "";
    [JsonPropertyName("session_id")] public string SessionId { get; set; } = "";
    [JsonPropertyName("source_access_device_id")] public string SourceAccessDeviceId { get; set; } = "";
    [JsonPropertyName("target_access_device_id")] public string TargetAccessDeviceId { get; set; } = "";
    [JsonPropertyName("rights")] public List<string> Rights { get; set; } = [];
    [JsonPropertyName("state")] public string State { get; set; } = "";
    [JsonPropertyName("transport_generation")] public long TransportGeneration { get; set; }
    [JsonPropertyName("transport_admitted")] public bool TransportAdmitted { get; set; }
    [JsonPropertyName("transport_admission_cursor")] public ulong TransportAdmissionCursor { get; set; }
    [JsonPropertyName("control_approved")] public bool ControlApproved { get; set; }
    [JsonPropertyName("host_capture_proved")] public bool HostCaptureProved { get; set; }
    [JsonPropertyName("viewer_first_frame_proved")] public bool ViewerFirstFrameProved { get; set; }
    [JsonPropertyName("grant_expires_at")] public long GrantExpiresAtUnixMilliseconds { get; set; }
    [JsonPropertyName("ice_servers")] public List<WindowsRemoteIceServerWire> IceServers { get; set; } = [];

    internal WindowsRemoteSessionSnapshot Snapshot()
    {
        // The schema is checked before the constructor so that a record with an unknown version
        // fails as unsupported rather than on a field check.
        if (SchemaVersion != WindowsRemoteContract.SchemaVersion) throw new InvalidDataException("remote_schema_unsupported");
        return new WindowsRemoteSessionSnapshot(
            SessionId,
            SourceAccessDeviceId,
            TargetAccessDeviceId,
            Rights,
            State,
            TransportGeneration,
            TransportAdmitted,
            TransportAdmissionCursor,
            ControlApproved,
            HostCaptureProved,
            ViewerFirstFrameProved,
            GrantExpiresAtUnixMilliseconds,
            IceServers.Select(value => value.Snapshot()).ToArray());
    }
}

/// <summary>
/// Not sealed because the signal and publish responses extend it with their own cursor fields;
/// Remote is null when the response has no remote object.
/// </summary>
internal class WindowsRemoteSingleResponseWire
{
    [JsonPropertyName("remote")] public WindowsRemoteSessionWire? Remote { get; set; }
}

internal sealed class WindowsRemoteInboxResponseWire
{
    [JsonPropertyName("requests")] public List<WindowsRemoteSessionWire> Requests { get; set; } = [];
}

internal sealed class WindowsRemoteSignalWire
{
    [JsonPropertyName("cursor")] public ulong Cursor { get; set; }
    [JsonPropertyName("generation")] public long Generation { get; set; }
    [JsonPropertyName("from_access_device_id")] public string FromAccessDeviceId { get; set; } = "";
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("payload")] public string Payload { get; set; } = "";
}

internal sealed class WindowsRemoteSignalsResponseWire : WindowsRemoteSingleResponseWire
{
    [JsonPropertyName("cursor")] public ulong Cursor { get; set; }
    [JsonPropertyName("signals")] public List<WindowsRemoteSignalWire> Signals { get; set; } = [];
}

internal sealed class WindowsRemotePublishResponseWire : WindowsRemoteSingleResponseWire
{
    [JsonPropertyName("cursor")] public ulong Cursor { get; set; }
}

public sealed class WindowsRemoteSessionSnapshot
{
    internal WindowsRemoteSessionSnapshot(string sessionId, string sourceAccessDeviceId, string targetAccessDeviceId, IReadOnlyList<string> rights, string state, long transportGeneration, bool transportAdmitted, ulong transportAdmissionCursor, bool controlApproved, bool hostCaptureProved, bool viewerFirstFrameProved, long grantExpiresAtUnixMilliseconds, IReadOnlyList<WindowsRemoteIceServer>? iceServers = null)
    {
        SessionId = WindowsRemoteContract.RequireSessionId(sessionId);
        SourceAccessDeviceId = WindowsAccessContract.RequireAccessDeviceId(sourceAccessDeviceId);
        TargetAccessDeviceId = WindowsAccessContract.RequireAccessDeviceId(targetAccessDeviceId);
        // Source and target must differ under ordinal comparison, after each has passed
        // RequireAccessDeviceId.
        if (string.Equals(SourceAccessDeviceId, TargetAccessDeviceId, StringComparison.Ordinal)) throw new ArgumentException("remote_source_target_same");
        Rights = WindowsRemoteContract.RequireRights(rights);
        State = WindowsRemoteContract.RequireState(state);
        if (transportGeneration < 0) throw new ArgumentOutOfRangeException(nameof(transportGeneration), "remote_generation_invalid");
        TransportGeneration = transportGeneration;
        TransportAdmitted = transportAdmitted;
        TransportAdmissionCursor = transportAdmissionCursor;
        // Admission and its cursor must agree: admitted with cursor 0 throws, and not admitted
        // with cursor 5 throws too.
        if (TransportAdmitted != (TransportAdmissionCursor != 0UL)) throw new ArgumentException("remote_transport_admission_invalid");
        ControlApproved = controlApproved;
        HostCaptureProved = hostCaptureProved;
        ViewerFirstFrameProved = viewerFirstFrameProved;
        // Expiry must be a positive Unix millisecond count; zero or a negative value throws.
        if (grantExpiresAtUnixMilliseconds <= 0) throw new ArgumentOutOfRangeException(nameof(grantExpiresAtUnixMilliseconds), "remote_grant_expiry_invalid");
        GrantExpiresAtUnixMilliseconds = grantExpiresAtUnixMilliseconds;
        // Copied into a new array; a null list becomes empty, and more than 8 servers throws.
        IceServers = (iceServers ?? Array.Empty<WindowsRemoteIceServer>()).ToArray();
        if (IceServers.Count > 8) throw new ArgumentException("remote_ice_servers_invalid");
    }

    public string SessionId { get; }
    public string SourceAccessDeviceId { get; }
    public string TargetAccessDeviceId { get; }
    public IReadOnlyList<string> Rights { get; }
    public string State { get; }
    public long TransportGeneration { get; }
    public bool TransportAdmitted { get; }
    public ulong TransportAdmissionCursor { get; }
    public bool ControlApproved { get; }
    public bool HostCaptureProved { get; }
    public bool ViewerFirstFrameProved { get; }
    public long GrantExpiresAtUnixMilliseconds { get; }
    public IReadOnlyList<WindowsRemoteIceServer> IceServers { get; }
    public DateTimeOffset GrantExpiresAt => DateTimeOffset.FromUnixTimeMilliseconds(GrantExpiresAtUnixMilliseconds);
    /// <summary>
    /// These literals match StateDenied, StateRevoked and StateExpired; the other four states are
    /// not terminal.
    /// </summary>
    public bool IsTerminal => State is "denied" or "revoked" or "expired";
    /// <summary>
    /// True only for the two-entry rights shape, since RequireRights allows control only after
    /// screen.
    /// </summary>
    public bool ControlRequested => Rights.Contains("control", StringComparer.Ordinal);
}

public sealed class WindowsRemoteSignal
{
    internal WindowsRemoteSignal(ulong cursor, long generation, string fromAccessDeviceId, string kind, byte[] payload)
    {
        // The cursor is unsigned, so this rejects only zero.
        if (cursor <= 0) throw new ArgumentOutOfRangeException(nameof(cursor));
        Cursor = cursor;
        if (generation <= 0) throw new ArgumentOutOfRangeException(nameof(generation));
        Generation = generation;
        FromAccessDeviceId = WindowsAccessContract.RequireAccessDeviceId(fromAccessDeviceId);
        Kind = WindowsRemoteContract.RequireSignalKind(kind);
        // Copies the bytes, so later changes to the caller's array do not reach this signal.
        Payload = payload?.ToArray() ?? throw new ArgumentNullException(nameof(payload));
        // The payload must hold 1 to 65,536 bytes; an empty payload is rejected as well.
        if (Payload.Length is 0 or > 65_536) throw new ArgumentException("remote_signal_payload_invalid", nameof(payload));
    }

    public ulong Cursor { get; }
    public long Generation { get; }
    public string FromAccessDeviceId { get; }
    public string Kind { get; }
    public byte[] Payload { get; }
}

public sealed class WindowsRemoteSignalBatch
{
    internal WindowsRemoteSignalBatch(WindowsRemoteSessionSnapshot session, IReadOnlyList<WindowsRemoteSignal> signals, ulong cursor)
    {
        Session = session ?? throw new ArgumentNullException(nameof(session));
        // Takes a copy of the list; unlike the publish result below, any cursor value, including
        // zero, is accepted.
        Signals = signals?.ToArray() ?? throw new ArgumentNullException(nameof(signals));
        Cursor = cursor;
    }

    public WindowsRemoteSessionSnapshot Session { get; }
    public IReadOnlyList<WindowsRemoteSignal> Signals { get; }
    public ulong Cursor { get; }
}

public sealed class WindowsRemoteSignalPublishResult
{
    internal WindowsRemoteSignalPublishResult(WindowsRemoteSessionSnapshot session, ulong cursor)
    {
        Session = session ?? throw new ArgumentNullException(nameof(session));
        // A successful publish must report a positive cursor.
        if (cursor <= 0) throw new ArgumentOutOfRangeException(nameof(cursor));
        Cursor = cursor;
    }

    public WindowsRemoteSessionSnapshot Session { get; }
    public ulong Cursor { get; }
}

public sealed class WindowsRemoteIceServer
{
    internal WindowsRemoteIceServer(IReadOnlyList<string> urls, string username, string credential)
    {
        // Null inputs become an empty list or empty strings, so consumers never get null here; the
        // values are not otherwise checked.
        Urls = (urls ?? Array.Empty<string>()).ToArray();
        Username = username ?? "";
        Credential = credential ?? "";
    }

    public IReadOnlyList<string> Urls { get; }
    public string Username { get; }
    public string Credential { get; }
}

internal sealed class WindowsRemoteIceServerWire
{
    [JsonPropertyName("urls")] public List<string> Urls { get; set; } = [];
    [JsonPropertyName("username")] public string Username { get; set; } = "";
    [JsonPropertyName("credential")] public string Credential { get; set; } = "";

    /// <summary>
    /// Passes the wire lists and strings to the constructor, which copies the URLs into a new
    /// array.
    /// </summary>
    internal WindowsRemoteIceServer Snapshot() => new(Urls, Username, Credential);
}
