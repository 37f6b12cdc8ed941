/*
 * Calls the remote-session endpoints of an access API on behalf of one local device, which must be
 * enrolled, trusted and hold the current key epoch. Every session call funnels into PostAsync.
 * PostAsync has BuildRequest produce a signed action envelope, holding a sequence number, a clock
 * reading, a random request id and an optional payload hash, then sends it with a bearer token
 * read afresh from the provider and retries once on transient failures. The public methods cover
 * requesting, listing the inbox, deciding, beginning and admitting transport, publishing and
 * reading signals, proving activity, status, stop and pause. Each method checks whether the local
 * device is the session's source, its target or either peer. A response without a session snapshot
 * is treated as an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace drariZa;

public sealed class WindowsRemoteGateway
{
    /// <summary>
    /// Called on every request, so a changed token is picked up without rebuilding the gateway.
    /// </summary>
    private readonly Func<string> bearerTokenProvider;

    /// <summary>
    /// Signs every request in BuildRequest and supplies the installation id placed in each action.
    /// </summary>
    private readonly WindowsAccessIdentity identity;

    private readonly WindowsAccessApi api;

    private readonly WindowsAccessDevice localDevice;

    /// <summary>
    /// Supplies the per-request sequence numbers, keyed by the local access device id.
    /// </summary>
    private readonly WindowsRemoteActionSequenceStore sequences;

    /// <summary>
    /// Defaults to DateTimeOffset.UtcNow. BuildRequest refuses a reading at or before the Unix
    /// epoch.
    /// </summary>
    private readonly Func<DateTimeOffset> now;

    internal WindowsRemoteGateway(
        Func<string> bearerTokenProvider,
        WindowsAccessIdentity identity,
        WindowsAccessApi api,
        WindowsAccessDevice localDevice,
        WindowsRemoteActionSequenceStore sequences,
        Func<DateTimeOffset>? now = null)
    {
        this.bearerTokenProvider = bearerTokenProvider ?? throw new ArgumentNullException(nameof(bearerTokenProvider));
        this.identity = identity ?? throw new ArgumentNullException(nameof(identity));
        this.api = api ?? throw new ArgumentNullException(nameof(api));
        this.localDevice = localDevice ?? throw new ArgumentNullException(nameof(localDevice));
        WindowsAccessContract.ValidateDevice(localDevice);
        // BuildRequest stamps the device's key epoch next to a signature from this identity, so
        // the two must agree. An untrusted device or a mismatched epoch stops construction.
        if (localDevice.TrustState != "trusted" || localDevice.KeyEpoch != identity.Descriptor.KeyMaterial.KeyEpoch)
            throw new WindowsAccessApiException(null, "remote_local_access_device_unavailable");
        this.sequences = sequences ?? throw new ArgumentNullException(nameof(sequences));
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The id that Peer, RequireSource and RequireTarget compare session snapshots against.
    /// </summary>
    public string LocalAccessDeviceId => localDevice.AccessDeviceId;

    public async Task<string> ResolveDisplayNameAsync(
        string accessDeviceId,
        CancellationToken cancellationToken = default)
    {
        // Goes through ResolveDeviceAsync, so an unknown or untrusted device fails before any name
        // is normalised.
        return WindowsAccessContract.NormalizeDisplayName(
            (await ResolveDeviceAsync(accessDeviceId, cancellationToken)).DisplayName,
            true);
    }

    public async Task<WindowsAccessDevice> ResolveDeviceAsync(
        string accessDeviceId,
        CancellationToken cancellationToken = default)
    {
        var expected = WindowsAccessContract.RequireAccessDeviceId(accessDeviceId);
        var token = WindowsAccessContract.RequireBearerToken(bearerTokenProvider());
        try
        {
            // Keeps only directory entries with the exact id and trust state trusted. Entries in
            // any other trust state count as absent.
            var matches = (await api.ListDevicesAsync(token, cancellationToken))
                .Where(value => value.AccessDeviceId == expected && value.TrustState == "trusted")
                .ToArray();
            // Zero matches and several matches both fail, so an ambiguous directory is never
            // resolved to one device.
            if (matches.Length != 1)
                throw new WindowsAccessApiException(null, "remote_peer_device_unavailable");
            WindowsAccessContract.ValidateDirectoryDevice(matches[0]);
            return matches[0];
        }
        finally { token = ""; }
    }

    public static async Task<WindowsRemoteGateway> OpenForCurrentUserAsync(CancellationToken cancellationToken = default)
    {
        Func<string> provider = ReadCurrentBearerToken;
        // The identity is opened or created before contacting the API, because its descriptor is
        // sent to InspectAsync.
        var identity = WindowsAccessIdentity.OpenOrCreate();
        var api = new WindowsAccessApi();
        var token = WindowsAccessContract.RequireBearerToken(provider());
        try
        {
            var response = await api.InspectAsync(token, identity.Descriptor, cancellationToken);
            // Requires both a device record and the state enrolled. The constructor then also
            // demands trust and a matching key epoch.
            if (response.Device is null || response.State != "enrolled")
                throw new WindowsAccessApiException(null, "remote_local_access_device_unavailable");
            // The same provider delegate is handed on, so later calls reread the token from
            // settings.
            return new WindowsRemoteGateway(
                provider,
                identity,
                api,
                response.Device,
                new WindowsRemoteActionSequenceStore());
        }
        finally { token = ""; }
    }

    public async Task<WindowsRemoteSessionSnapshot> RequestAsync(
        string targetAccessDeviceId,
        CancellationToken cancellationToken = default)
    {
        var target = WindowsAccessContract.RequireAccessDeviceId(targetAccessDeviceId);
        // A new request has no session id, generation or cursor yet. It always asks for screen and
        // control, and the target picks what to grant in DecideAsync.
        return RequireRemote((await PostAsync<WindowsRemoteSingleResponseWire>(
            "/v1/access/remote/sessions/request",
            "request",
            target,
            "",
            0L,
            "screen,control",
            0,
            null,
            cancellationToken)).Remote);
    }

    public async Task<IReadOnlyList<WindowsRemoteSessionSnapshot>> InboxAsync(CancellationToken cancellationToken = default)
    {
        // The inbox call is not tied to a peer or session, so every action field except operation
        // and intent is empty or zero.
        return (await PostAsync<WindowsRemoteInboxResponseWire>(
                "/v1/access/remote/sessions/inbox",
                "inbox",
                "",
                "",
                0L,
                "",
                0,
                null,
                cancellationToken))
            .Requests.Select(value => value.Snapshot()).ToArray();
    }

    /// <summary>
    /// By default control is granted exactly when accepting a request that asked for it. A denial
    /// always passes false, so it never trips the check in the overload.
    /// </summary>
    public async Task<WindowsRemoteSessionSnapshot> DecideAsync(
        WindowsRemoteSessionSnapshot session,
        bool accept,
        CancellationToken cancellationToken = default)
        => await DecideAsync(session, accept, accept && session.ControlRequested, cancellationToken);

    public async Task<WindowsRemoteSessionSnapshot> DecideAsync(
        WindowsRemoteSessionSnapshot session,
        bool accept,
        bool allowControl,
        CancellationToken cancellationToken = default)
    {
        // Only the target device of a request may decide it.
        RequireTarget(session);
        // Control can be granted only together with acceptance of a request that asked for
        // control. For example, accept true with allowControl true on a screen-only request throws
        // remote_control_not_requested.
        if (allowControl && (!accept || !session.ControlRequested))
            throw new ArgumentException("remote_control_not_requested");
        // The intent is deny, accept_screen_control or accept_screen, and the peer recorded in the
        // action is the requesting source device.
        return RequireRemote((await PostAsync<WindowsRemoteSingleResponseWire>(
                "/v1/access/remote/sessions/decision",
                "decision",
                session.SourceAccessDeviceId,
                session.SessionId,
                0L,
                !accept
                    ? "deny"
                    : allowControl
                        ? "accept_screen_control"
                        : "accept_screen",
                0,
                null,
                cancellationToken)).Remote);
    }

    public async Task<WindowsRemoteSessionSnapshot> BeginTransportAsync(
        WindowsRemoteSessionSnapshot session,
        long generation,
        CancellationToken cancellationToken = default)
    {
        // Only the source begins transport, and it supplies the new generation itself instead of
        // session.TransportGeneration. The other transport calls send TransportGeneration from
        // whichever snapshot they are given, so an older snapshot carries its older generation.
        RequireSource(session);
        return RequireRemote((await PostAsync<WindowsRemoteSingleResponseWire>(
                "/v1/access/remote/sessions/transport/begin",
                "transport_begin",
                session.TargetAccessDeviceId,
                session.SessionId,
                generation,
                "direct_first",
                0,
                null,
                cancellationToken)).Remote);
    }

    public async Task<WindowsRemoteSignalPublishResult> PublishSignalAsync(
        WindowsRemoteSessionSnapshot session,
        string kind,
        byte[] payload,
        CancellationToken cancellationToken = default)
    {
        // The payload is both Base64Url-encoded into the body and hashed into the signed canonical
        // string. A null payload is refused here, although BuildRequest itself treats null as no
        // payload.
        var response = await PostAsync<WindowsRemotePublishResponseWire>(
            "/v1/access/remote/sessions/signals/publish",
            "signal_publish",
            Peer(session),
            session.SessionId,
            session.TransportGeneration,
            WindowsRemoteContract.RequireSignalKind(kind),
            0,
            payload ?? throw new ArgumentNullException(nameof(payload)),
            cancellationToken);
        return new WindowsRemoteSignalPublishResult(RequireRemote(response.Remote), response.Cursor);
    }

    public async Task<WindowsRemoteSignalBatch> ReadSignalsAsync(
        WindowsRemoteSessionSnapshot session,
        ulong cursor,
        CancellationToken cancellationToken = default)
    {
        // Reads with the caller's cursor for the snapshot's generation, and the intent stays
        // empty.
        var response = await PostAsync<WindowsRemoteSignalsResponseWire>(
            "/v1/access/remote/sessions/signals/read",
            "signal_read",
            Peer(session),
            session.SessionId,
            session.TransportGeneration,
            "",
            cursor,
            null,
            cancellationToken);
        var remote = RequireRemote(response.Remote);
        // A server cursor lower than the one sent is treated as an error, while an equal cursor is
        // accepted. Reading with cursor 7 accepts a response cursor of 7 but not 6.
        if (response.Cursor < cursor)
            throw new WindowsAccessApiException(null, "remote_signal_cursor_rollback");
        // Each signal payload is decoded from Base64Url, so one malformed payload fails the whole
        // batch with remote_signal_payload_invalid.
        return new WindowsRemoteSignalBatch(
            remote,
            response.Signals.Select(value => new WindowsRemoteSignal(
                value.Cursor,
                value.Generation,
                value.FromAccessDeviceId,
                value.Kind,
                Decode(value.Payload))).ToArray(),
            response.Cursor);
    }

    public async Task<WindowsRemoteSessionSnapshot> AdmitTransportAsync(
        WindowsRemoteSessionSnapshot session,
        ulong answerCursor,
        CancellationToken cancellationToken = default)
    {
        RequireSource(session);
        // Only the source admits transport, sending answerCursor with the windows_rdp intent. A
        // response snapshot without TransportAdmitted set fails even though the call itself
        // succeeded.
        var admitted = RequireRemote((await PostAsync<WindowsRemoteSingleResponseWire>(
                "/v1/access/remote/sessions/transport/admit",
                "transport_admit",
                session.TargetAccessDeviceId,
                session.SessionId,
                session.TransportGeneration,
                "windows_rdp",
                answerCursor,
                null,
                cancellationToken)).Remote);
        if (!admitted.TransportAdmitted)
            throw new WindowsAccessApiException(null, "remote_transport_admission_missing");
        return admitted;
    }

    public async Task<WindowsRemoteSessionSnapshot> ProveActiveAsync(
        WindowsRemoteSessionSnapshot session,
        bool hostCapture,
        CancellationToken cancellationToken = default)
    {
        // Either peer may send this proof: hostCapture true sends host_capture and false sends
        // viewer_first_frame.
        return RequireRemote((await PostAsync<WindowsRemoteSingleResponseWire>(
                "/v1/access/remote/sessions/active",
                "active_proof",
                Peer(session),
                session.SessionId,
                session.TransportGeneration,
                hostCapture
                    ? "host_capture"
                    : "viewer_first_frame",
                0,
                null,
                cancellationToken)).Remote);
    }

    public async Task<WindowsRemoteSessionSnapshot> StatusAsync(
        WindowsRemoteSessionSnapshot session,
        CancellationToken cancellationToken = default)
    => RequireRemote((await PostAsync<WindowsRemoteSingleResponseWire>(
            "/v1/access/remote/sessions/status",
            "status",
            Peer(session),
            session.SessionId,
            session.TransportGeneration,
            "",
            0,
            null,
            cancellationToken)).Remote);

    public async Task<WindowsRemoteSessionSnapshot> StopAsync(
        WindowsRemoteSessionSnapshot session,
        bool revoke,
        CancellationToken cancellationToken = default)
    {
        // revoke selects the intent revoke instead of stop on the same endpoint.
        return RequireRemote((await PostAsync<WindowsRemoteSingleResponseWire>(
                "/v1/access/remote/sessions/stop",
                "stop",
                Peer(session),
                session.SessionId,
                session.TransportGeneration,
                revoke ? "revoke" : "stop",
                0,
                null,
                cancellationToken)).Remote);
    }

    public async Task<WindowsRemoteSessionSnapshot> PauseAsync(
        WindowsRemoteSessionSnapshot session,
        CancellationToken cancellationToken = default)
    {
        // Pause shares the stop endpoint and operation and differs only in the pause_transport
        // intent.
        return RequireRemote((await PostAsync<WindowsRemoteSingleResponseWire>(
                "/v1/access/remote/sessions/stop",
                "stop",
                Peer(session),
                session.SessionId,
                session.TransportGeneration,
                "pause_transport",
                0,
                null,
                cancellationToken)).Remote);
    }

    /// <summary>
    /// Builds the signed body for one call. A sequence number, a positive millisecond timestamp, a
    /// random request id and an optional payload hash are combined with the caller's fields into a
    /// canonical string that the local identity signs.
    /// </summary>
    internal WindowsRemoteRequestWire BuildRequest(
        string operation,
        string peerAccessDeviceId,
        string sessionId,
        long generation,
        string intent,
        ulong cursor,
        byte[]? payload)
    {
        // Drawn once per built body. PostAsync's retry resends that same body, so a retry does not
        // draw a new number.
        var sequence = sequences.Next(localDevice.AccessDeviceId);
        var observedAt = now().ToUniversalTime().ToUnixTimeMilliseconds();
        // A zero or negative Unix time means the clock reads at or before 1970, and it is refused.
        if (observedAt <= 0)
            throw new InvalidOperationException("remote_clock_invalid");
        // The 18 random bytes become the request id after the rr_ prefix, and RequireRequestId
        // validates the result.
        var nonceBytes = new byte[18];
        var payloadHash = Array.Empty<byte>();
        var signature = Array.Empty<byte>();
        try
        {
            RandomNumberGenerator.Fill(nonceBytes);
            var requestId = WindowsRemoteContract.RequireRequestId(
                "rr_" + WindowsAccessEncoding.EncodeBase64Url(nonceBytes));
            var payloadHashEncoded = "";
            // With no payload the hash field is an empty string, so the canonical text keeps the
            // same number of lines.
            if (payload is not null)
            {
                payloadHash = SHA256.HashData(payload);
                payloadHashEncoded = WindowsAccessEncoding.EncodeBase64Url(payloadHash);
            }
            // The canonical text is a fixed tag followed by 13 fields joined by newlines in this
            // order, with numbers in invariant culture. Any verifier rebuilding it must use the
            // same order and formatting for the signature to match.
            var canonical = string.Join(
                "\n",
                "cybedex-remote-device-action-v1",
                operation,
                localDevice.AccessDeviceId,
                identity.Descriptor.AccessInstallationId,
                peerAccessDeviceId,
                sessionId,
                localDevice.KeyEpoch.ToString(CultureInfo.InvariantCulture),
                sequence.ToString(CultureInfo.InvariantCulture),
                generation.ToString(CultureInfo.InvariantCulture),
                observedAt.ToString(CultureInfo.InvariantCulture),
                requestId,
                intent,
                payloadHashEncoded,
                cursor.ToString(CultureInfo.InvariantCulture));
            // The signature covers the UTF-8 bytes of that text. The body repeats the same values
            // as separate fields, plus the Base64Url payload whose hash was signed.
            signature = identity.Sign(Encoding.UTF8.GetBytes(canonical));
            return new WindowsRemoteRequestWire
            {
                Action = new WindowsRemoteActionWire
                {
                    Operation = operation,
                    ActorAccessDeviceId = localDevice.AccessDeviceId,
                    ActorAccessInstallationId = identity.Descriptor.AccessInstallationId,
                    PeerAccessDeviceId = peerAccessDeviceId,
                    SessionId = sessionId,
                    KeyEpoch = localDevice.KeyEpoch,
                    Sequence = sequence,
                    TransportGeneration = generation,
                    ObservedAtUnixMilliseconds = observedAt,
                    RequestId = requestId,
                    Intent = intent,
                    Cursor = cursor,
                    Signature = WindowsAccessEncoding.EncodeBase64Url(signature)
                },
                Payload = payload is null ? null : WindowsAccessEncoding.EncodeBase64Url(payload)
            };
        }
        finally
        {
            // Wipes the raw byte buffers, while the Base64Url strings built from them remain in
            // the returned body. The Length checks skip the shared empty arrays that remain when
            // hashing or signing never ran.
            CryptographicOperations.ZeroMemory(nonceBytes);
            if (payloadHash.Length > 0) CryptographicOperations.ZeroMemory(payloadHash);
            if (signature.Length > 0) CryptographicOperations.ZeroMemory(signature);
        }
    }

    /// <summary>
    /// Shared send path for every endpoint: build and sign the body, read a fresh bearer token,
    /// send, and retry once on transient codes.
    /// </summary>
    private async Task<T> PostAsync<T>(
        string path,
        string operation,
        string peerAccessDeviceId,
        string sessionId,
        long generation,
        string intent,
        ulong cursor,
        byte[]? payload,
        CancellationToken cancellationToken)
    {
        // The body is built once, outside the retry, so a retry resends the identical signed
        // request with the same request id and sequence number.
        var body = BuildRequest(operation, peerAccessDeviceId, sessionId, generation, intent, cursor, payload);
        var authValue = WindowsAccessContract.RequireBearerToken(bearerTokenProvider());
        try
        {
            try
            {
                // Retries exactly once, and only for access_request_failed or
                // access_request_timeout. Any other error, or a failure of the retry, propagates.
                return await api.SendRemoteJsonAsync<T>(path, authValue, body, cancellationToken);
            }
            catch (WindowsAccessApiException e) when (
                e.Code is "access_request_failed" or "access_request_timeout")
            {
                return await api.SendRemoteJsonAsync<T>(path, authValue, body, cancellationToken);
            }
        }
        finally { authValue = ""; }
    }

    /// <summary>
    /// Returns the other party: the target when local is the source, and the source when local is
    /// the target. If local is both, the first check wins and the target is returned. A session
    /// that involves neither throws remote_session_device_mismatch.
    /// </summary>
    private string Peer(WindowsRemoteSessionSnapshot session)
    {
        if (session is null) throw new ArgumentNullException(nameof(session));
        if (session.SourceAccessDeviceId == LocalAccessDeviceId) return session.TargetAccessDeviceId;
        if (session.TargetAccessDeviceId == LocalAccessDeviceId) return session.SourceAccessDeviceId;
        throw new ArgumentException("remote_session_device_mismatch");
    }

    private void RequireSource(WindowsRemoteSessionSnapshot session)
    {
        // A null snapshot fails here with ArgumentException rather than a NullReferenceException
        // later.
        if (session is null || session.SourceAccessDeviceId != LocalAccessDeviceId)
            throw new ArgumentException("remote_source_device_mismatch");
    }

    private void RequireTarget(WindowsRemoteSessionSnapshot session)
    {
        if (session is null || session.TargetAccessDeviceId != LocalAccessDeviceId)
            throw new ArgumentException("remote_target_device_mismatch");
    }

    private static WindowsRemoteSessionSnapshot RequireRemote(WindowsRemoteSessionWire? wire)
    {
        // A response whose remote field is absent becomes remote_response_missing.
        return wire?.Snapshot() ?? throw new WindowsAccessApiException(null, "remote_response_missing");
    }

    private static byte[] Decode(string value)
    {
        // Maps Base64Url decoding errors into the API exception type that the rest of the gateway
        // throws.
        try { return WindowsAccessEncoding.DecodeBase64Url(value); }
        catch (Exception e) when (e is FormatException or ArgumentException)
        {
            throw new WindowsAccessApiException(null, "remote_signal_payload_invalid", e);
        }
    }

    private static string ReadCurrentBearerToken()
    {
        // Loads saved settings and unprotects the stored client API token. When Load returns null,
        // null is passed to Unprotect, and every caller of the provider runs the result through
        // RequireBearerToken.
        return TokenProtector.Unprotect(new SettingsManager().Load()?.ClientApiTokenProtected);
    }
}
