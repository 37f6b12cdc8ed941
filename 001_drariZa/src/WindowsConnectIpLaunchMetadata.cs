using System.Text.Json.Serialization;

namespace drariZa;

/// <summary>
/// What the app hands the service's <c>connect-ip</c> as <c>launchMetadata</c>, built from the route snapshot.
/// JSON names the CONNECT-IP runner reads: <c>device_id</c>, <c>client_instance_id</c>, <c>route_id</c>, <c>node_id</c>,
/// <c>launch_adapter</c>, <c>host</c>, <c>udp_port</c>, <c>connect_path</c>, <c>authority</c>, <c>sni</c>, <c>alpn</c>,
/// <c>tls_spki_sha256</c>, <c>tls_cert_sha256</c>, <c>admission_token</c>, <c>admission_token_expires_at</c>,
/// <c>assigned_client_ipv4</c>, <c>expected_egress_ipv4</c>, and <c>tunnel_spec</c> (<see cref="WindowsTunnelSpec"/>:
/// <c>family_mode</c>, <c>assigned_ipv4_cidr</c>, <c>dns_ipv4</c>, <c>routes_ipv4</c>, <c>mtu</c>, <c>route_metric_ipv4</c>,
/// <c>leak_policy</c>, ...). Session fields: <c>session_id</c>, <c>session_contract_version</c>, <c>vpn_session_id</c>,
/// <c>attempt_id</c>, <c>vpn_session_state</c>, <c>allocation_lease_id</c>, <c>vpn_session_expires_at</c>.
/// </summary>
public sealed class WindowsConnectIpLaunchMetadata
{
    [JsonPropertyName("device_id")] public int DeviceId { get; set; }
    [JsonPropertyName("client_instance_id")] public string ClientInstanceId { get; set; } = "";
    [JsonPropertyName("session_id")] public string SessionId { get; set; } = "";
    [JsonPropertyName("route_id")] public string RouteId { get; set; } = "";
    [JsonPropertyName("node_id")] public string NodeId { get; set; } = "";
    [JsonPropertyName("launch_adapter")] public string LaunchAdapter { get; set; } = "";
    [JsonPropertyName("session_contract_version")] public int SessionContractVersion { get; set; }
    [JsonPropertyName("vpn_session_id")] public string VpnSessionId { get; set; } = "";
    [JsonPropertyName("attempt_id")] public string AttemptId { get; set; } = "";
    [JsonPropertyName("vpn_session_state")] public string VpnSessionState { get; set; } = "";
    [JsonPropertyName("allocation_lease_id")] public string AllocationLeaseId { get; set; } = "";
    [JsonPropertyName("vpn_session_expires_at")] public string VpnSessionExpiresAt { get; set; } = "";
    [JsonPropertyName("host")] public string Host { get; set; } = "";
    [JsonPropertyName("udp_port")] public int UdpPort { get; set; }
    [JsonPropertyName("connect_path")] public string ConnectPath { get; set; } = "";
    [JsonPropertyName("authority")] public string Authority { get; set; } = "";
    [JsonPropertyName("sni")] public string Sni { get; set; } = "";
    [JsonPropertyName("alpn")] public List<string> Alpn { get; set; } = new();
    [JsonPropertyName("tls_spki_sha256")] public string TlsSpkiSha256 { get; set; } = "";
    [JsonPropertyName("tls_cert_sha256")] public string TlsCertSha256 { get; set; } = "";
    [JsonPropertyName("admission_token")] public string AdmissionToken { get; set; } = "";
    [JsonPropertyName("admission_token_expires_at")] public string AdmissionTokenExpiresAt { get; set; } = "";
    [JsonPropertyName("assigned_client_ipv4")] public string AssignedClientIpv4 { get; set; } = "";
    [JsonPropertyName("expected_egress_ipv4")] public List<string> ExpectedEgressIpv4 { get; set; } = new();
    [JsonPropertyName("tunnel_spec")] public WindowsTunnelSpec? TunnelSpec { get; set; }

    [JsonIgnore]
    public bool HasVpnSessionV2 => SessionContractVersion == 2
                                   && !string.IsNullOrWhiteSpace(VpnSessionId)
                                   && !string.IsNullOrWhiteSpace(AttemptId);

    public string SafeSummary()
        => $"route_id={WindowsVpnLaunchPolicy.SafeReason(RouteId)} node_id={WindowsVpnLaunchPolicy.SafeReason(NodeId)} " +
           $"udp_port={UdpPort} family_mode={WindowsVpnLaunchPolicy.SafeReason(TunnelSpec?.FamilyMode)} mtu={TunnelSpec?.Mtu ?? 0} " +
           $"session_contract_version={SessionContractVersion} vpn_session_v2={(HasVpnSessionV2 ? "present" : "absent")} " +
           $"admission_token={(AdmissionToken.Length > 0 ? "present" : "absent")} tls_pin={(TlsSpkiSha256.Length + TlsCertSha256.Length > 0 ? "present" : "absent")}";
}

/// <summary>The tunnel the service must build; JSON names are <c>WindowsTunnelSpecParser</c>'s field list.</summary>
public sealed class WindowsTunnelSpec
{
    [JsonPropertyName("schema_version")] public string SchemaVersion { get; set; } = "";
    [JsonPropertyName("family_mode")] public string FamilyMode { get; set; } = "";
    [JsonPropertyName("assigned_ipv4_cidr")] public string AssignedIpv4Cidr { get; set; } = "";
    [JsonPropertyName("assigned_ipv6_cidr")] public string AssignedIpv6Cidr { get; set; } = "";
    [JsonPropertyName("nat64_prefix")] public string Nat64Prefix { get; set; } = "";
    [JsonPropertyName("dns_ipv4")] public IReadOnlyList<string> DnsIpv4 { get; set; } = Array.Empty<string>();
    [JsonPropertyName("dns_ipv6")] public IReadOnlyList<string> DnsIpv6 { get; set; } = Array.Empty<string>();
    [JsonPropertyName("routes_ipv4")] public IReadOnlyList<string> RoutesIpv4 { get; set; } = Array.Empty<string>();
    [JsonPropertyName("routes_ipv6")] public IReadOnlyList<string> RoutesIpv6 { get; set; } = Array.Empty<string>();
    [JsonPropertyName("expected_egress_ipv4")] public IReadOnlyList<string> ExpectedEgressIpv4 { get; set; } = Array.Empty<string>();
    [JsonPropertyName("expected_egress_ipv6")] public IReadOnlyList<string> ExpectedEgressIpv6 { get; set; } = Array.Empty<string>();
    [JsonPropertyName("expected_egress_ipv6_prefixes")] public IReadOnlyList<string> ExpectedEgressIpv6Prefixes { get; set; } = Array.Empty<string>();
    [JsonPropertyName("mtu")] public int Mtu { get; set; }
    [JsonPropertyName("route_metric_ipv4")] public int RouteMetricIpv4 { get; set; }
    [JsonPropertyName("route_metric_ipv6")] public int RouteMetricIpv6 { get; set; }
    [JsonPropertyName("leak_policy")] public WindowsTunnelLeakPolicy LeakPolicy { get; set; } = new();

    [JsonIgnore]
    public bool RequiresIpv6 => FamilyMode is "ipv6_only" or "dual_stack" or "nat64";
}

public sealed class WindowsTunnelLeakPolicy
{
    [JsonPropertyName("fail_closed")] public bool FailClosed { get; set; }
    [JsonPropertyName("block_ipv4_underlay")] public bool BlockIpv4Underlay { get; set; }
    [JsonPropertyName("block_ipv6_underlay")] public bool BlockIpv6Underlay { get; set; }
}
