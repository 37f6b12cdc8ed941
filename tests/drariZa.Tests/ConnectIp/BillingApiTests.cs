using System.Text.Json.Nodes;
using Xunit;

namespace drariZa.Tests.ConnectIp;

public class BillingApiTests
{
    private const string ChangePath = "/v1/billing/vpn-session-plan/change";
    private const string ActivatePath = "/v1/billing/vpn-active-sessions/activate";
    private const string ReleasePath = "/v1/billing/vpn-active-sessions/release";
    private static readonly WindowsConnectIpV2SessionIdentity Identity = new() { ContractVersion = 2, VpnSessionId = "vs1", AttemptId = "a1" };

    [Fact]
    public async Task PlanChangeSendsTheTargetAndReadsThePendingPlan()
    {
        LoopbackApi.Handle("POST", ChangePath, 200,
            """{"ok":true,"status":"scheduled","current_plan":{"code":"solo","title":"Solo"},"pending_next_plan":{"code":"family","title":"Family","daily_price_rub":12,"effective_session_limit":5},"balance_rub":120}""");

        var state = await new WindowsConnectIpBillingApi().ChangePlanAsync("tok", Snapshots.ClientInstanceId, " family ");

        Assert.Equal(("solo", "family", 5), (state.CurrentPlan!.Code, state.PendingPlan!.Code, state.PendingPlan.EffectiveSessionLimit));
        var request = LoopbackApi.RequestsTo(ChangePath).Last();
        Assert.Equal("Bearer tok", request.Authorization);
        Assert.Equal("windows", request.Headers["X-Cybedex-Platform"]);
        Assert.Equal("family", (string?)JsonNode.Parse(request.Body)!["target_plan_code"]);

        LoopbackApi.Handle("POST", ChangePath, 402, """{"ok":false,"error":"insufficient_balance","message":"Недостаточно средств"}""");
        var refused = await Assert.ThrowsAsync<ClientApiException>(() => new WindowsConnectIpBillingApi().ChangePlanAsync("tok", Snapshots.ClientInstanceId, "family"));
        Assert.Equal((402, "insufficient_balance"), (refused.StatusCode, refused.Detail));
    }

    [Fact]
    public async Task V2ActivateAndReleaseCarryTheSessionIdentity()
    {
        LoopbackApi.Handle("POST", ActivatePath, 200, """{"ok":true,"vpn_session":{"contract_version":2,"state":"active"}}""");
        LoopbackApi.Handle("POST", ReleasePath, 200, """{"ok":true,"released":true,"state":"released"}""");
        var api = new WindowsConnectIpBillingApi();

        var activated = await api.ActivateAsync("tok", Snapshots.ClientInstanceId, Identity, WindowsConnectIpReadinessProof.Ready());
        var released = await api.ReleaseV2Async("tok", Snapshots.ClientInstanceId, Identity, "user_stop");

        Assert.Equal("active", activated.EffectiveState);
        Assert.True(released.Released);
        var activate = JsonNode.Parse(LoopbackApi.RequestsTo(ActivatePath).Last().Body)!.AsObject();
        Assert.Equal((2, "vs1", "a1", Snapshots.ClientInstanceId), ((int)activate["contract_version"]!, (string?)activate["vpn_session_id"], (string?)activate["attempt_id"], (string?)activate["client_instance_id"]));
        Assert.True((bool)activate["readiness"]!["expected_egress"]!);
        Assert.False(activate.ContainsKey("stop_reason"));
        var release = JsonNode.Parse(LoopbackApi.RequestsTo(ReleasePath).Last().Body)!.AsObject();
        Assert.Equal("user_stop", (string?)release["stop_reason"]);
        Assert.False(release.ContainsKey("readiness"));
    }

    [Fact]
    public async Task V2ReleaseRefusalIsAnAnswerButGarbageThrows()
    {
        var api = new WindowsConnectIpBillingApi();
        LoopbackApi.Handle("POST", ReleasePath, 409, """{"ok":false,"error_code":"vpn_session_attempt_stale"}""");
        var refused = await api.ReleaseV2Async("tok", Snapshots.ClientInstanceId, Identity, null);
        Assert.Equal((false, "vpn_session_attempt_stale"), (refused.Ok, refused.ErrorCode));

        LoopbackApi.Handle("POST", ReleasePath, 502, "<html>bad gateway</html>");
        var broken = await Assert.ThrowsAsync<ClientApiException>(() => api.ReleaseV2Async("tok", Snapshots.ClientInstanceId, Identity, null));
        Assert.Equal(502, broken.StatusCode);
    }
}
