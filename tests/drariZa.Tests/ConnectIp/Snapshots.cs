using Xunit;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace drariZa.Tests.ConnectIp;

/// <summary>Route snapshot JSON as the Go route brain answers it.</summary>
internal static class Snapshots
{
    public const string SnapshotPath = "/v1/go/client/routes/snapshot";
    public const string ClientInstanceId = "windows:0123abcd";

    public static JsonObject Spec() => JsonNode.Parse("""
        {"schema_version":"cybedex_vpn_tunnel_spec_v1","family_mode":"ipv4_only","assigned_ipv4_cidr":"10.64.0.7/32",
         "dns_ipv4":["10.64.0.1"],"routes_ipv4":["0.0.0.0/0"],"mtu":1280,"route_metric_ipv4":5,
         "expected_egress_ipv4":["198.51.100.10"],
         "leak_policy":{"fail_closed":true,"block_ipv4_underlay":true,"block_ipv6_underlay":true}}
        """)!.AsObject();

    public static JsonObject Snapshot(string route = "r1", string attempt = "a1", string lease = "lease1", bool fallbackPlan = false)
    {
        var snapshot = JsonNode.Parse($$$"""
            {"ok":true,"snapshot_version":1,"selected_route":"{{{route}}}","session_id":"legacy-s1",
             "admission_token":"adm-secret","assigned_client_ipv4":"10.64.0.7",
             "vpn_session":{"contract_version":2,"vpn_session_id":"vs1","attempt_id":"{{{attempt}}}","state":"pending",
                            "allocation_lease_id":"{{{lease}}}","expires_at":"2099-01-01T00:00:00Z"},
             "routes":[{"route_id":"{{{route}}}","node_id":"n1",
               "endpoint":{"host":"node1.example","udp_port":443,"connect_path":"/masque","authority":"node1.example:443",
                           "tls_trust":{"mode":"spki","spki_sha256":"pin-secret","required":true},
                           "expected_egress_ipv4":["198.51.100.10"]}}]}
            """)!.AsObject();
        snapshot["routes"]![0]!["tunnel_spec"] = Spec();
        if (fallbackPlan)
            snapshot["fallback_plan"] = JsonNode.Parse("""
                {"schema_version":"cybedex_vpn_fallback_plan_v1","policy_id":"p1","session_contract_version":2,
                 "vpn_session_id":"vs1","max_attempts":2,"expires_at":"2099-01-01T00:00:00Z","payload_logged":false,
                 "candidates":[
                   {"attempt_id":"a1","protocol_id":"connect_ip_masque","route_id":"r1","launch_method":"connect-ip-masque",
                    "config_format":"cybedex-route-snapshot","expires_at":"2098-01-01T00:00:00Z","retry_on":["transport_unavailable"],
                    "required_capabilities":["wintun"],"export_only":false,"runtime_proven":true},
                   {"attempt_id":"a2","protocol_id":"connect_ip_masque","route_id":"r2","launch_method":"connect-ip-masque",
                    "config_format":"cybedex-route-snapshot","expires_at":"2098-01-01T00:00:00Z","retry_on":[],
                    "required_capabilities":["wintun"],"export_only":false,"runtime_proven":true}]}
                """);
        return snapshot;
    }

    public static WindowsRouteSnapshotResponse Read(JsonNode snapshot)
        => JsonSerializer.Deserialize<WindowsRouteSnapshotResponse>(snapshot.ToJsonString(), ClientApiHttp.JsonOptions)!;

    public static WindowsConnectIpLaunchMetadata Metadata(JsonNode snapshot)
    {
        Assert.True(WindowsRouteSnapshotParser.TryBuildLaunchMetadata(Read(snapshot), ClientInstanceId, out var metadata, out var error), error);
        return metadata!;
    }
}
