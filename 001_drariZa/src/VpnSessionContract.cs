/*
 * Defines the Windows CONNECT-IP client's contract with the route-snapshot service and the
 * recovery path after a failed tunnel attempt. WindowsRouteSnapshotApi builds a normalized POST
 * body plus identifying headers, and the reply deserializes into WindowsRouteSnapshotResponse and
 * its nested route, endpoint, TLS trust and session types. When a launch fails,
 * WindowsConnectIpFallbackCoordinator has WindowsConnectIpFallbackPolicy classify the failure and
 * pick the next candidate from the snapshot's embedded fallback plan. It then fetches a fresh
 * snapshot tagged with the failure class and the failed attempt, and accepts the new launch
 * metadata only if it keeps the same session and allocation lease while moving to the chosen
 * attempt and route. Client and request identifiers all pass through one Normalize routine and are
 * written back into AppSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace drariZa;

/// <summary>
/// Request body keyed by session, account and client instance; session_id is left out of the JSON
/// when null, while the other three fields are always written.
/// </summary>
internal sealed class WindowsConnectIpSessionPayload
{
    [JsonPropertyName("session_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SessionId { get; set; }

    [JsonPropertyName("payload_logged")]
    public bool PayloadLogged { get; set; }

    [JsonPropertyName("account_user_id")]
    public string AccountUserId { get; set; } = "";

    [JsonPropertyName("client_instance_id")]
    public string ClientInstanceId { get; set; } = "";
}

/// <summary>
/// Version 2 body that identifies a session by contract version, session id and attempt id;
/// readiness and stop_reason are left out of the JSON when null.
/// </summary>
internal sealed class WindowsConnectIpV2SessionPayload
{
    [JsonPropertyName("contract_version")]
    public int ContractVersion { get; set; }

    [JsonPropertyName("vpn_session_id")]
    public string VpnSessionId { get; set; } = "";

    [JsonPropertyName("attempt_id")]
    public string AttemptId { get; set; } = "";

    [JsonPropertyName("client_instance_id")]
    public string ClientInstanceId { get; set; } = "";

    [JsonPropertyName("readiness")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WindowsConnectIpReadinessProof? Readiness { get; set; }

    [JsonPropertyName("stop_reason")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? StopReason { get; set; }

    [JsonPropertyName("payload_logged")]
    public bool PayloadLogged { get; set; }

    /// <summary>
    /// Copies the three identity fields from the session identity. A blank or whitespace-only stop
    /// reason becomes null so the field is dropped from the JSON, and payload_logged is always
    /// false.
    /// </summary>
    public static WindowsConnectIpV2SessionPayload Create(
        string clientInstanceId,
        WindowsConnectIpV2SessionIdentity identity,
        WindowsConnectIpReadinessProof? readiness,
        string? stopReason)
        => new()
        {
            ContractVersion = identity.ContractVersion,
            VpnSessionId = identity.VpnSessionId,
            AttemptId = identity.AttemptId,
            ClientInstanceId = clientInstanceId,
            Readiness = readiness,
            StopReason = string.IsNullOrWhiteSpace(stopReason) ? null : stopReason,
            PayloadLogged = false
        };
}

/// <summary>
/// Result of a fallback attempt: on success Snapshot and Metadata carry the continuation; on
/// failure ErrorCode holds a reason passed through SafeReason, and FailureClass is still filled
/// whenever classification succeeded before the later step failed.
/// </summary>
public sealed class WindowsConnectIpFallbackResolution
{
    public bool Ok { get; init; }
    public string ErrorCode { get; init; } = "";
    public string FailureClass { get; init; } = "";
    public WindowsRouteSnapshotResponse? Snapshot { get; init; }
    public WindowsConnectIpLaunchMetadata? Metadata { get; init; }
}

public static class WindowsConnectIpFallbackPolicy
{
    /// <summary>
    /// The only failure class TryClassifyFailure produces; it is also sent to the server as the
    /// fallback failure class on the follow-up snapshot request.
    /// </summary>
    public const string TransportUnavailable = "transport_unavailable";
    /// <summary>
    /// Error codes returned by TrySelectNext and ValidateContinuation, each naming the first check
    /// that failed.
    /// </summary>
    public const string PlanMissingError = "fallback_plan_missing";
    public const string PlanSessionMismatchError = "fallback_plan_session_mismatch";
    public const string ProtocolUnsupportedError = "fallback_protocol_unsupported";
    public const string ContinuationSessionMismatchError = "fallback_session_identity_mismatch";
    public const string ContinuationAttemptMismatchError = "fallback_attempt_identity_mismatch";
    public const string ContinuationAllocationMismatchError = "fallback_allocation_identity_mismatch";
    public const string ContinuationRouteMismatchError = "fallback_route_identity_mismatch";
    public const string ContinuationFamilyUnsupportedError = "fallback_family_unsupported";

    /// <summary>
    /// Capability set passed to VpnFallbackPlanner.TrySelectNext on every selection: one protocol
    /// entry, one route-source entry and the contract's full capability list.
    /// </summary>
    private static readonly VpnFallbackPlatformCapabilities PlatformCapabilities = new(
        ["connect-ip-masque"],
        ["cybedex-route-snapshot"],
        WindowsConnectIpContract.Capabilities);

    /// <summary>
    /// Joins code and message with a newline so the marker is found in either one, ignoring case.
    /// Example: errorCode null and message "TLS_PIN_CERT_TIME_INVALID during handshake" give
    /// transport_unavailable and true; any other text gives an empty class and false.
    /// </summary>
    public static bool TryClassifyFailure(string? errorCode, string? message, out string failureClass)
    {
        var marker = $"{errorCode}\n{message}";
        if (marker.Contains("tls_pin_cert_time_invalid", StringComparison.OrdinalIgnoreCase))
        {
            failureClass = TransportUnavailable;
            return true;
        }
        failureClass = "";
        return false;
    }

    /// <summary>
    /// Runs a chain of checks, stopping at the first failure: classify the failure, require a
    /// fallback plan object, parse it, match the plan's session to the failed launch, ask the
    /// planner for a candidate, then require a CONNECT-IP candidate.
    /// </summary>
    public static bool TrySelectNext(
        WindowsRouteSnapshotResponse snapshot,
        WindowsConnectIpLaunchMetadata failedMetadata,
        string? errorCode,
        string? message,
        DateTimeOffset now,
        out VpnFallbackCandidate? candidate,
        out string failureClass,
        out string error)
    {
        // Outputs are reset first so every early return leaves candidate null; the terminal error
        // code is what callers see when the failure is not classified.
        candidate = null;
        failureClass = "";
        error = "fallback_failure_terminal";
        if (!TryClassifyFailure(errorCode, message, out failureClass)) return false;
        // A missing fallback_plan, or one that is null, an array or a scalar, gives
        // PlanMissingError.
        if (!snapshot.FallbackPlan.HasValue || snapshot.FallbackPlan.Value.ValueKind != JsonValueKind.Object)
        {
            error = PlanMissingError;
            return false;
        }
        // The plan is parsed from its raw JSON text against the given time; on failure the
        // parser's own error is returned unchanged.
        if (!VpnFallbackParser.TryParse(snapshot.FallbackPlan.Value.GetRawText(), now, out var plan, out error) || plan == null) return false;
        // Metadata without a v2 session is rejected with the same code as a different session id;
        // ids are compared ordinally, so case matters.
        if (!failedMetadata.HasVpnSessionV2 || !string.Equals(plan.VpnSessionId, failedMetadata.VpnSessionId, StringComparison.Ordinal))
        {
            error = PlanSessionMismatchError;
            return false;
        }
        // The failed attempt id goes to the planner in a one-element list, together with the
        // failure class found above.
        if (!VpnFallbackPlanner.TrySelectNext(
                plan,
                PlatformCapabilities,
                now,
                [failedMetadata.AttemptId],
                failureClass,
                out candidate,
                out error) ||
            candidate == null)
        {
            return false;
        }
        // Only a connect_ip_masque candidate can be launched here; any other protocol clears the
        // candidate before returning, so a false result never comes with a non-null candidate.
        if (!string.Equals(candidate.ProtocolId, "connect_ip_masque", StringComparison.Ordinal))
        {
            candidate = null;
            error = ProtocolUnsupportedError;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Checks run in a fixed order and the first mismatch decides the error: same v2 session, a new
    /// attempt equal to the candidate's, same allocation lease, the candidate's route, then an
    /// IPv4-only tunnel spec.
    /// </summary>
    public static bool ValidateContinuation(
        WindowsConnectIpLaunchMetadata failedMetadata,
        VpnFallbackCandidate candidate,
        WindowsConnectIpLaunchMetadata continuation,
        out string error)
    {
        error = "";
        if (!failedMetadata.HasVpnSessionV2 ||
            !continuation.HasVpnSessionV2 ||
            !string.Equals(failedMetadata.VpnSessionId, continuation.VpnSessionId, StringComparison.Ordinal))
        {
            error = ContinuationSessionMismatchError;
            return false;
        }
        // The attempt must change. Reusing the failed attempt id fails even if the candidate has
        // that id, and a new id that differs from the candidate's fails as well.
        if (string.Equals(failedMetadata.AttemptId, continuation.AttemptId, StringComparison.Ordinal) ||
            !string.Equals(candidate.AttemptId, continuation.AttemptId, StringComparison.Ordinal))
        {
            error = ContinuationAttemptMismatchError;
            return false;
        }
        if (!string.Equals(failedMetadata.AllocationLeaseId, continuation.AllocationLeaseId, StringComparison.Ordinal))
        {
            error = ContinuationAllocationMismatchError;
            return false;
        }
        if (!string.Equals(candidate.RouteId, continuation.RouteId, StringComparison.Ordinal))
        {
            error = ContinuationRouteMismatchError;
            return false;
        }
        // A missing tunnel spec is reported the same way as an unsupported family mode.
        if (continuation.TunnelSpec == null || !string.Equals(continuation.TunnelSpec.FamilyMode, "ipv4_only", StringComparison.Ordinal))
        {
            error = ContinuationFamilyUnsupportedError;
            return false;
        }
        return true;
    }
}

/// <summary>
/// Drives one fallback step: local selection from the snapshot already held, one network fetch of a
/// new snapshot, then validation of the launch metadata built from it.
/// </summary>
public sealed class WindowsConnectIpFallbackCoordinator
{
    private readonly WindowsRouteSnapshotApi routeSnapshotApi;

    public WindowsConnectIpFallbackCoordinator(WindowsRouteSnapshotApi routeSnapshotApi)
    {
        this.routeSnapshotApi = routeSnapshotApi ?? throw new ArgumentNullException(nameof(routeSnapshotApi));
    }

    /// <summary>
    /// Selection runs outside the try block against the current UTC time, so the network is only
    /// contacted once a candidate exists. Every failure after that point is returned as a
    /// resolution with Ok false.
    /// </summary>
    public async Task<WindowsConnectIpFallbackResolution> TryContinueAsync(
        WindowsRouteSnapshotResponse initialSnapshot,
        WindowsConnectIpLaunchMetadata failedMetadata,
        string? token,
        string? clientInstanceId,
        string? requestId,
        string? serviceErrorCode,
        string? serviceMessage)
    {
        if (!WindowsConnectIpFallbackPolicy.TrySelectNext(
                initialSnapshot,
                failedMetadata,
                serviceErrorCode,
                serviceMessage,
                DateTimeOffset.UtcNow,
                out var candidate,
                out var failureClass,
                out var error) ||
            candidate == null)
        {
            return Failed(error, failureClass);
        }
        try
        {
            // The request carries the same failure class and failed attempt id that drove
            // candidate selection.
            var snapshot = await routeSnapshotApi.RouteSnapshotAsync(
                token,
                clientInstanceId,
                requestId,
                failureClass,
                failedMetadata.AttemptId);
            if (!WindowsRouteSnapshotParser.TryBuildLaunchMetadata(
                    snapshot,
                    clientInstanceId,
                    out var continuation,
                    out error) ||
                continuation == null)
            {
                // The builder's error goes through SafeReason here and again inside Failed.
                return Failed(WindowsVpnLaunchPolicy.SafeReason(error), failureClass);
            }
            if (!WindowsConnectIpFallbackPolicy.ValidateContinuation(failedMetadata, candidate, continuation, out error))
                return Failed(error, failureClass);
            return new WindowsConnectIpFallbackResolution
            {
                Ok = true,
                FailureClass = failureClass,
                Snapshot = snapshot,
                Metadata = continuation
            };
        }
        catch (ClientApiException ex)
        {
            // API errors are reduced to a reason built from the status code and message; any other
            // exception raised while fetching, parsing or validating becomes the fixed
            // fallback_snapshot_failed code.
            return Failed(WindowsVpnLaunchPolicy.SafeClientApiFailureReason(ex.StatusCode, ex.Message), failureClass);
        }
        catch
        {
            return Failed("fallback_snapshot_failed", failureClass);
        }
    }

    /// <summary>
    /// Builds every failed resolution so that ErrorCode always passes through SafeReason and
    /// FailureClass is never null.
    /// </summary>
    private static WindowsConnectIpFallbackResolution Failed(string? error, string? failureClass)
        => new()
        {
            Ok = false,
            ErrorCode = WindowsVpnLaunchPolicy.SafeReason(error),
            FailureClass = failureClass ?? ""
        };
}

/// <summary>
/// Identifiers and endpoints shared by the snapshot request headers, the request body and the
/// fallback planner.
/// </summary>
public static class WindowsConnectIpContract
{
    /// <summary>
    /// Sent both as a header, in decimal text, and as a number in the snapshot body.
    /// </summary>
    public const int ClientVersion = 23;
    /// <summary>
    /// Also the contract version that WindowsConnectIpVpnSession.IsComplete requires.
    /// </summary>
    public const int SessionContractVersion = 2;
    public const string RouteProfileId = "connect-ip-masque-ipv4";
    public const string ApiProfile = "windows_connectip_v2";
    public const string ClientGeneration = "windows_connectip_v2";
    public const string CapabilityManifestVersion = "windows_connectip_v2";
    public const string RouteBrainGeneration = "go_master_plane_v1";
    public const string LaunchAdapter = "connect-ip-masque-wintun";
    public const string GoApiBaseUrl = "https://api.vpn-service.example";
    public const string RouteSnapshotPath = "/v1/go/client/routes/snapshot";
    public const string SessionActivationPath = "/v1/billing/vpn-active-sessions/activate";
    public const string SessionHeartbeatPath = "/v1/billing/vpn-active-sessions/heartbeat";
    public const string SessionReleasePath = "/v1/billing/vpn-active-sessions/release";
    public const string SessionPlansPath = "/v1/billing/vpn-session-plans";
    public const string CurrentSessionPlanPath = "/v1/billing/vpn-session-plan/current";
    public const string ChangeSessionPlanPath = "/v1/billing/vpn-session-plan/change";
    public const string ActiveSessionsPath = "/v1/billing/vpn-active-sessions";

    /// <summary>
    /// When this variable holds a non-blank value, it replaces the built-in base address for every
    /// call to BuildGoApiUrl.
    /// </summary>
    public const string GoApiBaseUrlEnvironmentVariable = "DRARIZA_GO_API_BASE_URL";

    /// <summary>
    /// Reads the environment on each call and trims the configured value. The base is stripped of
    /// trailing slashes and the path of leading ones, so exactly one slash joins them: base "api/"
    /// with path "/v1/x" gives "api/v1/x".
    /// </summary>
    public static string BuildGoApiUrl(string path)
        => (Environment.GetEnvironmentVariable(GoApiBaseUrlEnvironmentVariable) is { } configured && !string.IsNullOrWhiteSpace(configured) ? configured.Trim() : GoApiBaseUrl).TrimEnd('/') + "/" + path.TrimStart('/');

    /// <summary>
    /// Compares ApiProfile with the same literal it is declared with, so as declared this returns
    /// true.
    /// </summary>
    public static bool SessionFirstBillingEnabled
        => string.Equals(ApiProfile, "windows_connectip_v2", StringComparison.Ordinal);

    /// <summary>
    /// Sent as a comma-joined header, copied into the snapshot body and handed to the fallback
    /// planner, so an edit here changes all three at once.
    /// </summary>
    public static readonly string[] Capabilities =
    {
        "windows",
        "windows_full_vpn",
        "wintun",
        "connect_ip_masque",
        "windows_connect_ip_masque",
        "ipv4_connect_ip",
        "full_ipv4_tun",
        "vpn_tunnel_spec_v1",
        "vpn_node2_ipv4_v1",
        "vpn_server_authoritative_fallback_v1",
        "vpn_session_contract_v2",
        "vpn_session_subject_v1",
        "server_snapshot_route",
        "expected_egress_validation"
    };
}

/// <summary>
/// Creates, sanitizes and keeps stable the client instance and route request identifiers stored in
/// AppSettings.
/// </summary>
public static class WindowsConnectIpClientIdentity
{
    private const string Prefix = "windows:";

    /// <summary>
    /// The stored id is normalized and written back even when it was already present, so the
    /// settings always hold the sanitized form; an empty result is replaced by a freshly generated
    /// id.
    /// </summary>
    public static string EnsureClientInstanceId(AppSettings settings)
    {
        var clientInstanceId = Normalize(settings.WindowsConnectIpClientInstanceId);
        if (string.IsNullOrWhiteSpace(clientInstanceId))
        {
            clientInstanceId = NewClientInstanceId();
        }
        settings.WindowsConnectIpClientInstanceId = clientInstanceId;
        return clientInstanceId;
    }

    /// <summary>
    /// Produces the prefix followed by 32 hex digits; Normalize leaves it unchanged because it
    /// keeps letters, digits and ':' and the value has no punctuation at either end.
    /// </summary>
    public static string NewClientInstanceId()
        => Prefix + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Same pattern as EnsureClientInstanceId, with its own prefix and settings field.
    /// </summary>
    public static string EnsureRouteRequestId(AppSettings settings)
    {
        var requestId = Normalize(settings.WindowsConnectIpRouteRequestId);
        if (string.IsNullOrWhiteSpace(requestId))
        {
            requestId = "windows-route-" + Guid.NewGuid().ToString("N");
        }
        settings.WindowsConnectIpRouteRequestId = requestId;
        return requestId;
    }

    public static string Normalize(string? value)
    {
        var raw = (value ?? "").Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "";
        }
        var sanitized = new string(raw.Select(ch =>
            char.IsLetterOrDigit(ch) || ch == '.' || ch == '_' || ch == '-' || ch == ':' ? ch : '_').ToArray());
        if (sanitized.Length > 96)
        {
            sanitized = sanitized[..96];
        }
        return sanitized.Trim('_', '.', '-', ':');
    }

    /// <summary>
    /// Returns 0 only when the id normalizes to empty; otherwise it returns a value from 1 to
    /// int.MaxValue derived from the SHA-256 of the normalized UTF-8 text.
    /// </summary>
    public static int LocalSessionSlotId(string? clientInstanceId)
    {
        var normalized = Normalize(clientInstanceId);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return 0;
        }
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        // The first four hash bytes are read in machine byte order and the sign bit is masked off;
        // a zero result is bumped to 1 so 0 stays reserved for a missing id.
        var value = BitConverter.ToInt32(hash, 0) & int.MaxValue;
        return value == 0 ? 1 : value;
    }
}

public sealed class WindowsRouteSnapshotApi
{
    /// <summary>
    /// Posts the snapshot request and deserializes the reply. The client instance id is normalized
    /// once and reused for the body and the optional header, so both carry the same value.
    /// </summary>
    public async Task<WindowsRouteSnapshotResponse> RouteSnapshotAsync(
        string? token,
        string? clientInstanceId,
        string? requestId,
        string? fallbackFailureClass = null,
        string? fallbackCurrentAttemptId = null)
    {
        var normalizedClientInstanceId = WindowsConnectIpClientIdentity.Normalize(clientInstanceId);
        var url = BuildSnapshotUrl();
        var payload = BuildSnapshotPayload(
            normalizedClientInstanceId,
            requestId,
            fallbackFailureClass,
            fallbackCurrentAttemptId);
        // Headers repeat the contract identifiers also carried in the body;
        // TryAddWithoutValidation skips the client library's header-format checks.
        using var request = ClientApiHttp.Authorized(HttpMethod.Post, url, token);
        request.Headers.TryAddWithoutValidation("X-Cybedex-Platform", "windows");
        request.Headers.TryAddWithoutValidation("X-Cybedex-Client-Version", WindowsConnectIpContract.ClientVersion.ToString());
        request.Headers.TryAddWithoutValidation("X-Cybedex-Api-Profile", WindowsConnectIpContract.ApiProfile);
        request.Headers.TryAddWithoutValidation("X-Cybedex-Client-Generation", WindowsConnectIpContract.ClientGeneration);
        request.Headers.TryAddWithoutValidation("X-Cybedex-Capability-Manifest-Version", WindowsConnectIpContract.CapabilityManifestVersion);
        request.Headers.TryAddWithoutValidation("X-Cybedex-Route-Brain-Generation", WindowsConnectIpContract.RouteBrainGeneration);
        request.Headers.TryAddWithoutValidation("X-Cybedex-Capabilities", string.Join(",", WindowsConnectIpContract.Capabilities));
        // The instance header is only added when the normalized id is non-empty.
        if (!string.IsNullOrWhiteSpace(normalizedClientInstanceId))
        {
            request.Headers.TryAddWithoutValidation("X-Cybedex-Client-Instance-ID", normalizedClientInstanceId);
        }
        request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        return await ClientApiHttp.SendAsync<WindowsRouteSnapshotResponse>(request, "Не удалось получить Windows route snapshot.");
    }

    public static string BuildSnapshotUrl()
        => WindowsConnectIpContract.BuildGoApiUrl(WindowsConnectIpContract.RouteSnapshotPath);

    /// <summary>
    /// Normalizes both ids; the request id fills both request_id and session_id. Blank fallback
    /// fields become null through CanonicalOptional, so a plain snapshot request differs from a
    /// fallback one only in those two fields.
    /// </summary>
    public static WindowsRouteSnapshotRequestPayload BuildSnapshotPayload(
        string? clientInstanceId,
        string? requestId,
        string? fallbackFailureClass = null,
        string? fallbackCurrentAttemptId = null)
    {
        var normalizedClientInstanceId = WindowsConnectIpClientIdentity.Normalize(clientInstanceId);
        var normalizedRequestId = WindowsConnectIpClientIdentity.Normalize(requestId);
        return new WindowsRouteSnapshotRequestPayload
        {
            Platform = "windows",
            ClientVersion = WindowsConnectIpContract.ClientVersion,
            ApiProfile = WindowsConnectIpContract.ApiProfile,
            ClientGeneration = WindowsConnectIpContract.ClientGeneration,
            CapabilityManifestVersion = WindowsConnectIpContract.CapabilityManifestVersion,
            RouteBrainGeneration = WindowsConnectIpContract.RouteBrainGeneration,
            DeviceId = normalizedClientInstanceId,
            SessionContractVersion = WindowsConnectIpContract.SessionContractVersion,
            RequestId = normalizedRequestId,
            SessionId = normalizedRequestId,
            ClientInstanceId = normalizedClientInstanceId,
            UserId = "client-authenticated",
            Audience = "owner-lab",
            Cohort = "owner-lab",
            RouteProfileId = WindowsConnectIpContract.RouteProfileId,
            Capabilities = WindowsConnectIpContract.Capabilities.ToList(),
            FallbackFailureClass = CanonicalOptional(fallbackFailureClass),
            FallbackCurrentAttemptId = CanonicalOptional(fallbackCurrentAttemptId),
            PayloadLogged = false
        };
    }

    /// <summary>
    /// Normalizes a value and returns null instead of an empty string.
    /// </summary>
    private static string? CanonicalOptional(string? value)
    {
        var normalized = WindowsConnectIpClientIdentity.Normalize(value);
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }
}

/// <summary>
/// Deserialized snapshot reply. The tunnel spec and fallback plan stay raw JsonElement values;
/// TrySelectNext reads FallbackPlan later by its raw text.
/// </summary>
public sealed class WindowsRouteSnapshotResponse : ClientApiResult
{
    [JsonPropertyName("snapshot_version")]
    public int SnapshotVersion { get; set; }

    [JsonPropertyName("route_source")]
    public string? RouteSource { get; set; }

    [JsonPropertyName("api_profile")]
    public string? ApiProfile { get; set; }

    [JsonPropertyName("client_generation")]
    public string? ClientGeneration { get; set; }

    [JsonPropertyName("capability_manifest_version")]
    public string? CapabilityManifestVersion { get; set; }

    [JsonPropertyName("selected_route_profile")]
    public string? SelectedRouteProfile { get; set; }

    [JsonPropertyName("selected_route")]
    public string? SelectedRoute { get; set; }

    [JsonPropertyName("selected_node")]
    public string? SelectedNode { get; set; }

    [JsonPropertyName("launch_method_category")]
    public string? LaunchMethodCategory { get; set; }

    [JsonPropertyName("supports_ipv6")]
    public bool SupportsIpv6 { get; set; }

    [JsonPropertyName("assigned_client_ipv4")]
    public string? AssignedClientIpv4 { get; set; }

    [JsonPropertyName("assigned_client_ipv6")]
    public string? AssignedClientIpv6 { get; set; }

    [JsonPropertyName("family_mode")]
    public string? FamilyMode { get; set; }

    [JsonPropertyName("tunnel_spec")]
    public JsonElement? TunnelSpec { get; set; }

    /// <summary>
    /// Session and admission fields are kept as the server sends them; the expiry stays an unparsed
    /// string.
    /// </summary>
    [JsonPropertyName("session_id")]
    public string? SessionId { get; set; }
    [JsonPropertyName("admission_token")]
    public string? AdmissionToken { get; set; }
    [JsonPropertyName("admission_token_expires_at")]
    public string? AdmissionTokenExpiresAt { get; set; }

    [JsonPropertyName("vpn_session")]
    public WindowsConnectIpVpnSession? VpnSession { get; set; }

    [JsonPropertyName("allocation")]
    public WindowsConnectIpAllocation? Allocation { get; set; }

    [JsonPropertyName("selected_endpoint")]
    public WindowsRouteSnapshotEndpoint? SelectedEndpoint { get; set; }

    /// <summary>
    /// Defaults to an empty list, so code reading it does not meet null when the property is
    /// absent.
    /// </summary>
    [JsonPropertyName("routes")]
    public List<WindowsRouteSnapshotRoute> Routes { get; set; } = new();

    [JsonPropertyName("fallback_plan")]
    public JsonElement? FallbackPlan { get; set; }
}

/// <summary>
/// One route entry in the snapshot; launch parameters stay raw JSON values keyed by name.
/// </summary>
public sealed class WindowsRouteSnapshotRoute
{
    [JsonPropertyName("route_id")]
    public string? RouteId { get; set; }

    [JsonPropertyName("route_profile_id")]
    public string? RouteProfileId { get; set; }

    [JsonPropertyName("node_id")]
    public string? NodeId { get; set; }

    [JsonPropertyName("assigned_client_ipv4")]
    public string? AssignedClientIpv4 { get; set; }

    [JsonPropertyName("assigned_client_ipv6")]
    public string? AssignedClientIpv6 { get; set; }

    [JsonPropertyName("family_mode")]
    public string? FamilyMode { get; set; }

    [JsonPropertyName("tunnel_spec")]
    public JsonElement? TunnelSpec { get; set; }

    [JsonPropertyName("launch")]
    public Dictionary<string, JsonElement>? Launch { get; set; }

    [JsonPropertyName("endpoint")]
    public WindowsRouteSnapshotEndpoint? Endpoint { get; set; }

    [JsonPropertyName("platforms")]
    public List<string> Platforms { get; set; } = new();

    [JsonPropertyName("capabilities")]
    public List<string> Capabilities { get; set; } = new();
}

/// <summary>
/// Server endpoint for a route. UdpPort reads as 0 when absent, while TcpPort stays null.
/// </summary>
public sealed class WindowsRouteSnapshotEndpoint
{
    [JsonPropertyName("host")]
    public string? Host { get; set; }

    [JsonPropertyName("udp_port")]
    public int UdpPort { get; set; }

    [JsonPropertyName("tcp_port")]
    public int? TcpPort { get; set; }

    [JsonPropertyName("connect_path")]
    public string? ConnectPath { get; set; }

    [JsonPropertyName("authority")]
    public string? Authority { get; set; }

    [JsonPropertyName("sni")]
    public string? Sni { get; set; }

    [JsonPropertyName("tls_trust")]
    public WindowsRouteSnapshotTlsTrust? TlsTrust { get; set; }

    [JsonPropertyName("alpn")]
    public List<string> Alpn { get; set; } = new();

    [JsonPropertyName("expected_egress_ipv4")]
    public List<string> ExpectedEgressIpv4 { get; set; } = new();

    [JsonPropertyName("expected_egress_ipv6")]
    public List<string> ExpectedEgressIpv6 { get; set; } = new();

    [JsonPropertyName("expected_egress_ipv6_prefixes")]
    public List<string> ExpectedEgressIpv6Prefixes { get; set; } = new();
}

/// <summary>
/// TLS trust settings for an endpoint, holding SHA-256 pins for the SPKI and the certificate and a
/// flag for whether trust is required.
/// </summary>
public sealed class WindowsRouteSnapshotTlsTrust
{
    [JsonPropertyName("mode")]
    public string? Mode { get; set; }

    [JsonPropertyName("spki_sha256")]
    public string? SpkiSha256 { get; set; }

    [JsonPropertyName("cert_sha256")]
    public string? CertSha256 { get; set; }

    [JsonPropertyName("sni")]
    public string? Sni { get; set; }

    [JsonPropertyName("required")]
    public bool Required { get; set; }
}

/// <summary>
/// Server's view of the v2 VPN session, checked through IsComplete.
/// </summary>
public sealed class WindowsConnectIpVpnSession
{
    [JsonPropertyName("contract_version")]
    public int ContractVersion { get; set; }

    [JsonPropertyName("vpn_session_id")]
    public string? VpnSessionId { get; set; }

    [JsonPropertyName("attempt_id")]
    public string? AttemptId { get; set; }

    [JsonPropertyName("state")]
    public string? State { get; set; }

    [JsonPropertyName("allocation_lease_id")]
    public string? AllocationLeaseId { get; set; }

    [JsonPropertyName("expires_at")]
    public string? ExpiresAt { get; set; }

    [JsonPropertyName("allocation")]
    public WindowsConnectIpAllocation? Allocation { get; set; }

    /// <summary>
    /// True only for contract version 2 with all five string fields non-blank and a state of
    /// pending or active, ignoring case. Allocation is not checked, so a complete session may still
    /// carry no allocation.
    /// </summary>
    public bool IsComplete =>
        ContractVersion == WindowsConnectIpContract.SessionContractVersion &&
        !string.IsNullOrWhiteSpace(VpnSessionId) &&
        !string.IsNullOrWhiteSpace(AttemptId) &&
        !string.IsNullOrWhiteSpace(State) &&
        !string.IsNullOrWhiteSpace(AllocationLeaseId) &&
        !string.IsNullOrWhiteSpace(ExpiresAt) &&
        (string.Equals(State, "pending", StringComparison.OrdinalIgnoreCase) ||
         string.Equals(State, "active", StringComparison.OrdinalIgnoreCase));
}
