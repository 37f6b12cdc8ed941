using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;
using static drariZa.Tests.ConnectIp.Snapshots;

namespace drariZa.Tests.ConnectIp;

public class RouteSnapshotTests
{
    [Fact]
    public async Task SnapshotBecomesLaunchMetadataTheRunnerReads()
    {
        LoopbackApi.Handle("POST", SnapshotPath, 200, Snapshot().ToJsonString());

        var snapshot = await new WindowsRouteSnapshotApi().RouteSnapshotAsync("tok", ClientInstanceId, "req-1");

        var request = LoopbackApi.RequestsTo(SnapshotPath).Last();
        Assert.Equal("Bearer tok", request.Authorization);
        Assert.Equal(ClientInstanceId, request.Headers["X-Cybedex-Client-Instance-ID"]);
        var sent = JsonNode.Parse(request.Body)!.AsObject();
        Assert.Equal(ClientInstanceId, (string?)sent["client_instance_id"]);
        Assert.Equal(2, (int)sent["session_contract_version"]!);
        Assert.Contains("vpn_session_contract_v2", sent["capabilities"]!.AsArray().Select(item => (string?)item));
        Assert.False(sent.ContainsKey("fallback_failure_class"));

        Assert.True(WindowsRouteSnapshotParser.TryBuildLaunchMetadata(snapshot, ClientInstanceId, out var metadata, out var error), error);
        Assert.True(metadata!.HasVpnSessionV2);
        Assert.Equal(WindowsConnectIpClientIdentity.LocalSessionSlotId(ClientInstanceId), metadata.DeviceId);
        Assert.NotEqual(0, metadata.DeviceId);
        Assert.Equal(("vs1", "a1", "pending", "lease1"), (metadata.VpnSessionId, metadata.AttemptId, metadata.VpnSessionState, metadata.AllocationLeaseId));
        Assert.DoesNotContain("secret", metadata.SafeSummary());

        using var wire = JsonDocument.Parse(JsonSerializer.Serialize(metadata));
        var root = wire.RootElement;
        Assert.Equal("node1.example", root.GetProperty("host").GetString());
        Assert.Equal(443, root.GetProperty("udp_port").GetInt32());
        Assert.Equal("adm-secret", root.GetProperty("admission_token").GetString());
        Assert.Equal("pin-secret", root.GetProperty("tls_spki_sha256").GetString());
        Assert.Equal("10.64.0.7", root.GetProperty("assigned_client_ipv4").GetString());
        Assert.Equal("198.51.100.10", root.GetProperty("expected_egress_ipv4")[0].GetString());
        Assert.True(WindowsTunnelSpecParser.TryParse(root.GetProperty("tunnel_spec"), out var travelled, out error), error);
        Assert.True(WindowsTunnelSpecParser.SemanticallyEqual(metadata.TunnelSpec!, travelled));
    }

    [Theory]
    [InlineData("admission_token_missing")]
    [InlineData("tunnel_spec_mismatch")]
    [InlineData("tls_pin_missing")]
    [InlineData("assigned_address_mismatch")]
    [InlineData("route_snapshot_route_missing")]
    [InlineData("tunnel_spec_dual_stack_capability_missing")]
    [InlineData("legacy_ipv4_contract_incomplete")]
    public void IncompleteSnapshotIsRefusedWithItsCode(string expected)
    {
        var snapshot = Snapshot();
        var route = snapshot["routes"]![0]!.AsObject();
        switch (expected)
        {
            case "admission_token_missing": snapshot.Remove("admission_token"); break;
            case "tunnel_spec_mismatch": var other = Spec(); other["mtu"] = 1350; snapshot["tunnel_spec"] = other; break;
            case "tls_pin_missing": route["endpoint"]!.AsObject().Remove("tls_trust"); break;
            case "assigned_address_mismatch": snapshot["assigned_client_ipv4"] = "10.64.0.8"; break;
            case "route_snapshot_route_missing": snapshot["selected_route"] = "r9"; break;
            case "tunnel_spec_dual_stack_capability_missing": route["tunnel_spec"] = DualStack(); break;
            case "legacy_ipv4_contract_incomplete": route.Remove("tunnel_spec"); break;
        }

        Assert.False(WindowsRouteSnapshotParser.TryBuildLaunchMetadata(Read(snapshot), ClientInstanceId, out var metadata, out var error));
        Assert.Null(metadata);
        Assert.Equal(expected, error);
    }

    [Fact]
    public void SnapshotWithoutSpecUsesStrictLegacyIpv4()
    {
        var snapshot = Snapshot();
        var route = snapshot["routes"]![0]!.AsObject();
        route.Remove("tunnel_spec");
        route["launch"] = JsonNode.Parse("""{"dns_server":"10.64.0.1","mtu":1350}""");

        var spec = Metadata(snapshot).TunnelSpec!;

        Assert.Equal(("ipv4_only", "10.64.0.7/32", 1350), (spec.FamilyMode, spec.AssignedIpv4Cidr, spec.Mtu));
        Assert.Equal(new[] { "198.51.100.10" }, spec.ExpectedEgressIpv4);
        Assert.True(spec.LeakPolicy.FailClosed && spec.LeakPolicy.BlockIpv6Underlay);
    }

    private static JsonObject DualStack()
    {
        var spec = Spec();
        spec["family_mode"] = "dual_stack";
        spec["assigned_ipv6_cidr"] = "fd00::7/128";
        spec["dns_ipv6"] = new JsonArray("fd00::1");
        spec["routes_ipv6"] = new JsonArray("::/0");
        spec["route_metric_ipv6"] = 5;
        spec["expected_egress_ipv6"] = new JsonArray("2001:db8::10");
        return spec;
    }

    [Theory]
    [InlineData("fail_open", "tunnel_spec_invalid")]
    [InlineData("unknown_field", "tunnel_spec_unknown_field")]
    [InlineData("ipv6_route_in_ipv4_only", "tunnel_spec_family_invalid")]
    [InlineData("dual_stack_without_ipv6_egress", "tunnel_spec_expected_egress_ipv6_missing")]
    [InlineData("nat64_prefix_in_ipv4_only", "tunnel_spec_nat64_invalid")]
    [InlineData("dual_stack", "")]
    public void TunnelSpecFamilyAndLeakRules(string change, string expected)
    {
        var spec = change.StartsWith("dual_stack") ? DualStack() : Spec();
        switch (change)
        {
            case "fail_open": spec["leak_policy"]!["fail_closed"] = false; break;
            case "unknown_field": spec["split_tunnel"] = true; break;
            case "ipv6_route_in_ipv4_only": spec["routes_ipv6"] = new JsonArray("::/0"); break;
            case "dual_stack_without_ipv6_egress": spec.Remove("expected_egress_ipv6"); break;
            case "nat64_prefix_in_ipv4_only": spec["nat64_prefix"] = "64:ff9b::/96"; break;
        }
        using var document = JsonDocument.Parse(spec.ToJsonString());

        Assert.Equal(expected == "", WindowsTunnelSpecParser.TryParse(document.RootElement, out var parsed, out var error));
        Assert.Equal(expected, error);
        Assert.Equal(expected == "", parsed.RequiresIpv6);
    }
}
