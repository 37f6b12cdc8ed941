extern alias service;
using Xunit;
using Policy = service::drariZa.Service.ConnectIpRuntimeRecoveryPolicy;
using Proof = service::drariZa.ConnectIpRuntimeProofSnapshot;
using StaleWindow = service::drariZa.Service.ConnectIpProtectedRxStaleWindow;

namespace drariZa.Tests.Service;

public class RecoveryPolicyTests
{
    [Theory]
    [InlineData(false, true, false, true, 0, true)]   // armed runtime lost its proof
    [InlineData(true, false, false, true, 0, true)]   // runner died
    [InlineData(true, true, false, true, 0, false)]   // healthy
    [InlineData(false, true, true, true, 0, false)]   // a start is pending
    [InlineData(false, true, false, false, 0, false)] // never armed
    [InlineData(false, true, false, true, 5, false)]  // budget spent
    public void RecoversOnlyAnArmedLostRuntimeWithinBudget(bool ready, bool alive, bool pending, bool armed, int attempts, bool expected)
        => Assert.Equal(expected, Policy.ShouldRecover(new Proof { Ready = ready }, alive, pending, armed, attempts));

    [Fact]
    public void FailureCodeAndFreshRouteCodes()
    {
        var proof = new Proof { Ready = true, MasqueRx = 7, FailureCode = "" };
        var failed = Policy.WithFailure(proof, "connect_ip_protected_rx_stale");
        Assert.False(failed.Ready);
        Assert.Equal(7, failed.MasqueRx);
        Assert.Equal("connect_ip_protected_rx_stale", Policy.EffectiveFailureCode(failed, true));
        Assert.Equal("connect_ip_runner_exited", Policy.EffectiveFailureCode(proof, false));
        Assert.Equal("connect_ip_runner_readiness_incomplete", Policy.EffectiveFailureCode(proof, true));

        Assert.True(Policy.RequiresFreshRouteMaterial("connect_ip_admission_expired"));
        Assert.True(Policy.RequiresFreshRouteMaterial("connect_ip_session_rejected"));
        Assert.False(Policy.RequiresFreshRouteMaterial("connect_ip_runner_start_timeout"));
        Assert.True(Policy.RetryDelayMilliseconds(1) < Policy.RetryDelayMilliseconds(4));
    }

    [Fact]
    public void StaleReceiveMustBeSustainedWhileSending()
    {
        var window = new StaleWindow();
        var now = DateTimeOffset.UtcNow;
        var stale = new Proof { Ready = true, LastProtectedTxMsAgo = 100, LastProtectedRxMsAgo = 25_000 };
        var idle = new Proof { Ready = true, LastProtectedTxMsAgo = 25_000, LastProtectedRxMsAgo = 25_000 };

        Assert.False(window.Observe(stale, true, now));
        Assert.True(window.Observe(stale, true, now.AddSeconds(11)));
        window.Reset();
        Assert.False(window.Observe(stale, true, now.AddSeconds(12)));
        Assert.False(window.Observe(idle, true, now.AddSeconds(30)));
        Assert.False(window.Observe(stale, true, now.AddSeconds(31)));
        Assert.False(window.Observe(stale, false, now.AddSeconds(45)));
    }
}
