using System.Text.Json.Nodes;
using Xunit;
using static drariZa.Tests.ConnectIp.Snapshots;

namespace drariZa.Tests.ConnectIp;

public class FallbackAndPolicyTests
{
    private static Task<WindowsConnectIpFallbackResolution> Continue(JsonObject initial, string? serviceMessage)
        => new WindowsConnectIpFallbackCoordinator(new WindowsRouteSnapshotApi()).TryContinueAsync(
            Read(initial), Metadata(initial), "tok", ClientInstanceId, "req-1", "connect_ip_runner_failed", serviceMessage);

    [Fact]
    public async Task TransportFailureContinuesOnTheServerPlannedRoute()
    {
        LoopbackApi.Handle("POST", SnapshotPath, 200, Snapshot("r2", "a2").ToJsonString());

        var resolution = await Continue(Snapshot(fallbackPlan: true), "quic handshake: tls_pin_cert_time_invalid");

        Assert.True(resolution.Ok, resolution.ErrorCode);
        Assert.Equal("transport_unavailable", resolution.FailureClass);
        Assert.Equal(("vs1", "a2", "r2"), (resolution.Metadata!.VpnSessionId, resolution.Metadata.AttemptId, resolution.Metadata.RouteId));
        var sent = JsonNode.Parse(LoopbackApi.RequestsTo(SnapshotPath).Last().Body)!;
        Assert.Equal("transport_unavailable", (string?)sent["fallback_failure_class"]);
        Assert.Equal("a1", (string?)sent["fallback_current_attempt_id"]);
    }

    [Theory]
    [InlineData("fallback_failure_terminal")]
    [InlineData("fallback_plan_missing")]
    [InlineData("fallback_route_identity_mismatch")]
    [InlineData("fallback_allocation_identity_mismatch")]
    [InlineData("client_api_http_503_windows_route_snapshot")]
    public async Task FallbackIsRefusedWhenNotAllowed(string expected)
    {
        var continuation = expected switch
        {
            "fallback_route_identity_mismatch" => Snapshot("r3", "a2"),
            "fallback_allocation_identity_mismatch" => Snapshot("r2", "a2", lease: "lease2"),
            _ => Snapshot("r2", "a2")
        };
        LoopbackApi.Handle("POST", SnapshotPath, expected == "client_api_http_503_windows_route_snapshot" ? 503 : 200, continuation.ToJsonString());
        var before = LoopbackApi.RequestsTo(SnapshotPath).Length;

        var resolution = await Continue(
            Snapshot(fallbackPlan: expected != "fallback_plan_missing"),
            expected == "fallback_failure_terminal" ? "admission rejected" : "tls_pin_cert_time_invalid");

        Assert.False(resolution.Ok);
        Assert.Null(resolution.Metadata);
        Assert.Equal(expected, resolution.ErrorCode);
        if (expected is "fallback_failure_terminal" or "fallback_plan_missing")
            Assert.Equal(before, LoopbackApi.RequestsTo(SnapshotPath).Length);
    }

    [Fact]
    public void ReleaseIntentSurvivesOnlyWithAnIdentityToRelease()
    {
        var complete = new AppSettings { WindowsConnectIpV2SessionContractVersion = 2, WindowsConnectIpV2SessionId = "vs1", WindowsConnectIpV2AttemptId = "a1" };
        Assert.True(WindowsConnectIpSessionReleaseState.TryMarkPending(complete));
        Assert.Equal(("release_pending", true), (complete.WindowsConnectIpV2State, complete.WindowsConnectIpV2ReleasePending));
        Assert.False(WindowsConnectIpSessionReleaseState.RepairOrphanedPending(complete));

        var partial = new AppSettings { WindowsConnectIpV2SessionContractVersion = 2, WindowsConnectIpV2SessionId = "vs1" };
        Assert.False(WindowsConnectIpSessionReleaseState.TryMarkPending(partial));
        Assert.True(partial.WindowsConnectIpV2ReleasePending);

        var orphan = new AppSettings { WindowsConnectIpV2State = "release_pending", WindowsConnectIpV2ReleasePending = true };
        Assert.True(WindowsConnectIpSessionReleaseState.RepairOrphanedPending(orphan));
        Assert.Equal((null, false), (orphan.WindowsConnectIpV2State, orphan.WindowsConnectIpV2ReleasePending));
        Assert.False(WindowsConnectIpSessionReleaseState.TryMarkPending(orphan));
        Assert.False(orphan.WindowsConnectIpV2ReleasePending);
    }

    [Fact]
    public void ReasonsAreShortSafeTokens()
    {
        Assert.Equal("connect_ip_failed_token_abc", WindowsVpnLaunchPolicy.SafeReason("  Connect IP: failed!\ntoken=abc "));
        Assert.Equal("unknown", WindowsVpnLaunchPolicy.SafeReason("Сессия истекла."));
        Assert.Equal("unknown", WindowsVpnLaunchPolicy.SafeReason(null));
        Assert.Equal(96, WindowsVpnLaunchPolicy.SafeReason(new string('a', 300)).Length);
        Assert.Equal("client_api_http_401", WindowsVpnLaunchPolicy.SafeClientApiFailureReason(401, "Сессия истекла."));
        Assert.Equal("client_api_unreachable_no_route", WindowsVpnLaunchPolicy.SafeClientApiFailureReason(0, "No route"));
    }

    [Theory]
    [InlineData(false, false, false, WindowsConnectIpRouteDecision.NotApplicable)]
    [InlineData(true, true, false, WindowsConnectIpRouteDecision.ConnectIpReady)]
    [InlineData(true, false, true, WindowsConnectIpRouteDecision.NotApplicable)]
    [InlineData(true, false, false, WindowsConnectIpRouteDecision.BlockLegacyFallback)]
    public void SnapshotDecision(bool isWindows, bool ready, bool legacyAllowed, WindowsConnectIpRouteDecision expected)
        => Assert.Equal(expected, WindowsVpnLaunchPolicy.DecideAfterSnapshot(isWindows, ready, legacyAllowed));

    [Fact]
    public void LegacyConnectNeedsPermissionAndTheExplicitRouteMode()
    {
        Assert.True(WindowsVpnLaunchPolicy.IsLegacyConnectAuthorized(true, WindowsVpnLaunchPolicy.LegacyRouteMode));
        Assert.False(WindowsVpnLaunchPolicy.IsLegacyConnectAuthorized(false, WindowsVpnLaunchPolicy.LegacyRouteMode));
        Assert.False(WindowsVpnLaunchPolicy.IsLegacyConnectAuthorized(true, "connect-ip"));
        Assert.False(WindowsVpnLaunchPolicy.IsLegacyConnectAuthorized(true, null));
    }
}
