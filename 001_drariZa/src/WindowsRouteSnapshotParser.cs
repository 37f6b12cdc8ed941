using System.Text.Json;
using System.Text.Json.Serialization;

namespace drariZa;

/// <summary>
/// Turns a Go route snapshot into the service's CONNECT-IP launch metadata; refuses with a snake_case code, never throws.
/// </summary>
public static class WindowsRouteSnapshotParser
{
    public static bool TryBuildLaunchMetadata(
        WindowsRouteSnapshotResponse? response,
        string? clientInstanceId,
        out WindowsConnectIpLaunchMetadata? metadata,
        out string error)
    {
        metadata = null;
        var normalizedClientInstanceId = WindowsConnectIpClientIdentity.Normalize(clientInstanceId);
        if (response is null) { error = "route_snapshot_missing"; return false; }
        if (normalizedClientInstanceId == "") { error = "client_instance_id_missing"; return false; }
        var route = string.IsNullOrWhiteSpace(response.SelectedRoute)
            ? response.Routes?.FirstOrDefault()
            : response.Routes?.FirstOrDefault(item => string.Equals(item.RouteId, response.SelectedRoute, StringComparison.Ordinal));
        if (route is null || string.IsNullOrWhiteSpace(route.RouteId)) { error = "route_snapshot_route_missing"; return false; }
        var endpoint = route.Endpoint ?? response.SelectedEndpoint;
        if (endpoint is null || string.IsNullOrWhiteSpace(endpoint.Host) || endpoint.UdpPort is < 1 or > 65535)
        {
            error = "route_snapshot_endpoint_missing";
            return false;
        }
        if (!TryResolveTunnelSpec(route, response, endpoint, out var spec, out error) ||
            !WindowsTunnelSpecParser.HasRequiredTunnelSpecCapabilities(WindowsConnectIpContract.Capabilities, spec, out error))
        {
            return false;
        }
        var assignedIpv4 = route.AssignedClientIpv4 ?? response.AssignedClientIpv4 ?? "";
        var assignedIpv6 = route.AssignedClientIpv6 ?? response.AssignedClientIpv6 ?? "";
        if (!WindowsTunnelSpecParser.SameAddress(assignedIpv4, spec.AssignedIpv4Cidr) ||
            !WindowsTunnelSpecParser.SameAddress(assignedIpv6, spec.AssignedIpv6Cidr))
        {
            error = "assigned_address_mismatch";
            return false;
        }
        if (string.IsNullOrWhiteSpace(response.AdmissionToken)) { error = "admission_token_missing"; return false; }
        var trust = endpoint.TlsTrust;
        if (string.IsNullOrWhiteSpace(trust?.SpkiSha256) && string.IsNullOrWhiteSpace(trust?.CertSha256))
        {
            error = "tls_pin_missing";
            return false;
        }

        metadata = new WindowsConnectIpLaunchMetadata
        {
            DeviceId = WindowsConnectIpClientIdentity.LocalSessionSlotId(normalizedClientInstanceId),
            ClientInstanceId = normalizedClientInstanceId,
            SessionId = response.SessionId ?? "",
            RouteId = route.RouteId,
            NodeId = route.NodeId ?? response.SelectedNode ?? "",
            LaunchAdapter = WindowsConnectIpContract.LaunchAdapter,
            Host = endpoint.Host,
            UdpPort = endpoint.UdpPort,
            ConnectPath = endpoint.ConnectPath ?? "",
            Authority = endpoint.Authority ?? "",
            Sni = endpoint.Sni ?? trust?.Sni ?? "",
            Alpn = endpoint.Alpn,
            TlsSpkiSha256 = trust?.SpkiSha256 ?? "",
            TlsCertSha256 = trust?.CertSha256 ?? "",
            AdmissionToken = response.AdmissionToken,
            AdmissionTokenExpiresAt = response.AdmissionTokenExpiresAt ?? "",
            AssignedClientIpv4 = assignedIpv4,
            ExpectedEgressIpv4 = spec.ExpectedEgressIpv4.ToList(),
            TunnelSpec = spec
        };
        if (response.VpnSession is { IsComplete: true } session)
        {
            metadata.SessionContractVersion = session.ContractVersion;
            metadata.VpnSessionId = session.VpnSessionId!;
            metadata.AttemptId = session.AttemptId!;
            metadata.VpnSessionState = session.State!;
            metadata.AllocationLeaseId = session.AllocationLeaseId!;
            metadata.VpnSessionExpiresAt = session.ExpiresAt!;
        }
        return true;
    }

    private static bool TryResolveTunnelSpec(
        WindowsRouteSnapshotRoute route,
        WindowsRouteSnapshotResponse response,
        WindowsRouteSnapshotEndpoint endpoint,
        out WindowsTunnelSpec spec,
        out string error)
    {
        var routeSpec = Present(route.TunnelSpec);
        var snapshotSpec = Present(response.TunnelSpec);
        if (routeSpec is null && snapshotSpec is null)
            return WindowsTunnelSpecParser.TryBuildStrictLegacyIpv4(route, response, endpoint, out spec, out error);
        spec = new WindowsTunnelSpec();
        error = "";
        if (routeSpec is { } routeValue && !WindowsTunnelSpecParser.TryParse(routeValue, out spec, out error)) return false;
        if (snapshotSpec is not { } snapshotValue) return true;
        if (!WindowsTunnelSpecParser.TryParse(snapshotValue, out var snapshotParsed, out error)) return false;
        if (routeSpec is null) spec = snapshotParsed;
        else if (!WindowsTunnelSpecParser.SemanticallyEqual(spec, snapshotParsed)) { error = "tunnel_spec_mismatch"; return false; }
        return true;
    }

    private static JsonElement? Present(JsonElement? value)
        => value is { ValueKind: not (JsonValueKind.Null or JsonValueKind.Undefined) } element ? element : null;
}

public sealed class WindowsRouteSnapshotRequestPayload
{
    [JsonPropertyName("platform")] public string Platform { get; set; } = "";
    [JsonPropertyName("client_version")] public int ClientVersion { get; set; }
    [JsonPropertyName("api_profile")] public string ApiProfile { get; set; } = "";
    [JsonPropertyName("client_generation")] public string ClientGeneration { get; set; } = "";
    [JsonPropertyName("capability_manifest_version")] public string CapabilityManifestVersion { get; set; } = "";
    [JsonPropertyName("route_brain_generation")] public string RouteBrainGeneration { get; set; } = "";
    [JsonPropertyName("device_id")] public string DeviceId { get; set; } = "";
    [JsonPropertyName("session_contract_version")] public int SessionContractVersion { get; set; }
    [JsonPropertyName("request_id")] public string RequestId { get; set; } = "";
    [JsonPropertyName("session_id")] public string SessionId { get; set; } = "";
    [JsonPropertyName("client_instance_id")] public string ClientInstanceId { get; set; } = "";
    [JsonPropertyName("user_id")] public string UserId { get; set; } = "";
    [JsonPropertyName("audience")] public string Audience { get; set; } = "";
    [JsonPropertyName("cohort")] public string Cohort { get; set; } = "";
    [JsonPropertyName("route_profile_id")] public string RouteProfileId { get; set; } = "";
    [JsonPropertyName("capabilities")] public List<string> Capabilities { get; set; } = new();

    [JsonPropertyName("fallback_failure_class")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FallbackFailureClass { get; set; }

    [JsonPropertyName("fallback_current_attempt_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FallbackCurrentAttemptId { get; set; }

    [JsonPropertyName("payload_logged")] public bool PayloadLogged { get; set; }
}

/// <summary>The allocation object of the route snapshot and of a V2 session.</summary>
public sealed class WindowsConnectIpAllocation
{
    [JsonPropertyName("allocation_lease_id")] public string? AllocationLeaseId { get; set; }
    [JsonPropertyName("assigned_client_ipv4")] public string? AssignedClientIpv4 { get; set; }
    [JsonPropertyName("assigned_client_ipv6")] public string? AssignedClientIpv6 { get; set; }
    [JsonPropertyName("expires_at")] public string? ExpiresAt { get; set; }
}
