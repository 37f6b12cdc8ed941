using Xunit;

namespace drariZa.Tests.Core;

public class DesiredVpnRecoveryPolicyTests
{
    [Theory]
    [InlineData("connect_ip_runner_start_timeout", true)]
    [InlineData("connect_ip_runner_readiness_incomplete", true)]
    [InlineData("connect_ip_admission_rejected", false)]
    [InlineData(null, false)]
    public void OnlyStartupTimeoutsAreRecoverable(string? code, bool recoverable)
        => Assert.Equal(recoverable, WindowsDesiredVpnRecoveryPolicy.IsRecoverableStartFailure(code));

    [Fact]
    public void BackoffGrowsAndCaps()
    {
        var delays = Enumerable.Range(1, 7).Select(WindowsDesiredVpnRecoveryPolicy.RetryDelaySeconds).ToArray();
        Assert.Equal(new[] { 3, 8, 15, 30, 60, 60, 60 }, delays);
    }

    [Fact]
    public void FreshRouteOnlyWhenDesiredOnAndServiceIdleAndDue()
    {
        var now = DateTimeOffset.UtcNow;
        bool Ask(bool running = false, bool recovering = false, DateTimeOffset? next = null)
            => WindowsDesiredVpnRecoveryPolicy.ShouldRequestFreshRoute(
                true, false, false, false, true, true, running, recovering, now, next ?? now);

        Assert.True(Ask());
        Assert.False(Ask(running: true));
        Assert.False(Ask(recovering: WindowsDesiredVpnRecoveryPolicy.ServiceRecoveryInFlight("x=1\nconnect_ip_recovery_in_flight=True")));
        Assert.False(Ask(next: now.AddSeconds(1)));
    }

    [Fact]
    public void StoppedSessionIsReleasedOnlyWhenOffIsDesired()
    {
        Assert.True(WindowsDesiredVpnRecoveryPolicy.ShouldReleaseObservedStoppedSession(false, false, true));
        Assert.False(WindowsDesiredVpnRecoveryPolicy.ShouldReleaseObservedStoppedSession(true, false, true));
        Assert.False(WindowsDesiredVpnRecoveryPolicy.ShouldMarkReleasePendingBeforeSnapshot(false, false, true, true));
    }
}
