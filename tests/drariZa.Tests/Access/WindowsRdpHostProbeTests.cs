using drariZa;
using Xunit;
using S = drariZa.WindowsRdpSignalState;
using F = drariZa.WindowsRdpFirewallState;

namespace drariZa.Tests.Access;

public sealed class WindowsRdpHostProbeTests
{
    public static TheoryData<WindowsRdpHostSignals?, string> Cases => new()
    {
        { FakeSignalSource.Ready, "rdp_host_ready" },
        { null, "rdp_host_edition_unverified" },
        { new(S.No, S.Yes, S.Yes, S.Yes, S.Yes, S.Yes, F.Blocked, 3389), "rdp_host_edition_unsupported" },
        { new(S.Yes, S.No, S.Yes, S.Yes, S.Yes, S.Yes, F.Blocked, 3389), "rdp_host_disabled" },
        { new(S.Yes, S.Yes, S.No, S.Yes, S.Yes, S.Yes, F.Blocked, 3389), "rdp_host_nla_required" },
        { new(S.Yes, S.Yes, S.Yes, S.Unknown, S.Yes, S.Yes, F.Blocked, 3389), "rdp_host_service_unverified" },
        { new(S.Yes, S.Yes, S.Yes, S.Yes, S.Yes, S.Yes, F.Blocked, 0), "rdp_host_listener_unavailable" },
        { new(S.Yes, S.Yes, S.Yes, S.Yes, S.Yes, S.No, F.Blocked, 3389), "rdp_host_user_not_allowed" },
        { new(S.Yes, S.Yes, S.Yes, S.Yes, S.Yes, S.Yes, F.ScopedOpen, 3389), "rdp_host_firewall_scope_unsafe" },
        { new(S.Yes, S.Yes, S.Yes, S.Yes, S.Yes, S.Yes, F.Unknown, 3389), "rdp_host_firewall_unverified" },
    };

    [Theory, MemberData(nameof(Cases))]
    public void ProbeNamesTheFirstUnmetCondition(WindowsRdpHostSignals? signals, string reason)
    {
        var now = DateTimeOffset.FromUnixTimeMilliseconds(1_800_000_000_000);
        var result = new WindowsRdpHostCapabilityProbe(new FakeSignalSource(signals), () => now).Probe();
        Assert.Equal(reason, result.ReasonCode);
        Assert.Equal(reason == "rdp_host_ready", result.Ready);
        Assert.Equal(result.Ready ? ["rdp_host"] : Array.Empty<string>(), result.Capabilities.Select(c => c.Name));
        Assert.All(result.Capabilities, c => Assert.Equal(now.AddMinutes(5).ToUnixTimeMilliseconds(), c.ExpiresAtUnixMilliseconds));
    }

    [Fact]
    public void FirewallRulesForTheRdpPortAreJudgedByScope()
    {
        const string Off = "v2.30|Action=Allow|Active=FALSE|Dir=In|Protocol=6|LPort=3389|";
        const string Scoped = "v2.30|Action=Allow|Active=TRUE|Dir=In|Protocol=6|LPort=3389|RA4=LocalSubnet|";
        const string Open = "v2.30|Action=Allow|Active=TRUE|Dir=In|Protocol=6|LPort=3380-3390|";
        const string OtherPort = "v2.30|Action=Allow|Active=TRUE|Dir=In|Protocol=6|LPort=443|";
        const string Udp = "v2.30|Action=Allow|Active=TRUE|Dir=In|Protocol=17|LPort=3389|";
        Assert.Equal(F.Blocked, WindowsRdpHostSystemSignalSource.EvaluateFirewallRules([Off, OtherPort, Udp], 3389));
        Assert.Equal(F.ScopedOpen, WindowsRdpHostSystemSignalSource.EvaluateFirewallRules([Off, Scoped], 3389));
        Assert.Equal(F.UnsafeOpen, WindowsRdpHostSystemSignalSource.EvaluateFirewallRules([Scoped, Open], 3389));
    }
}
