using Xunit;

namespace drariZa.Tests.Core;

public class SafeModeAndReadinessTests
{
    [Fact]
    public void SafeModeFromArgumentOrEnvironment()
    {
        Environment.SetEnvironmentVariable("DRARIZA_WINDOWS_NO_VPN", null);
        SafeRunMode.Initialize(new[] { "--minimized" });
        Assert.False(SafeRunMode.NoVpnActions);
        SafeRunMode.Initialize(new[] { "--NO-VPN-ACTIONS" });
        Assert.True(SafeRunMode.NoVpnActions);

        Environment.SetEnvironmentVariable("DRARIZA_WINDOWS_NO_VPN", " Yes ");
        try
        {
            SafeRunMode.Initialize(Array.Empty<string>());
            Assert.True(SafeRunMode.NoVpnActions);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DRARIZA_WINDOWS_NO_VPN", null);
            SafeRunMode.Initialize(Array.Empty<string>());
        }
    }

    private static DrariZaServiceResponse Ready() => new()
    {
        Ok = true, IsRunning = true, State = "connected", ConnectIpReady = true, ConnectIpTunPresent = true,
        ConnectIpDns = true, ConnectIpHttps = true, ConnectIpExpectedEgress = true, ConnectIpLeakFree = true,
        ConnectIpMasqueTx = 1, ConnectIpMasqueRx = 1, ConnectIpWintunTx = 1, ConnectIpWintunRx = 1
    };

    [Fact]
    public void ReadinessNeedsEveryProof()
    {
        Assert.True(WindowsConnectIpServiceReadiness.IsReady(Ready()));
        var starting = Ready();
        starting.State = "starting";
        Assert.False(WindowsConnectIpServiceReadiness.IsReady(starting));
        var leaking = Ready();
        leaking.ConnectIpLeakFree = false;
        Assert.False(WindowsConnectIpServiceReadiness.IsReady(leaking));
        var noReceive = Ready();
        noReceive.ConnectIpWintunRx = 0;
        Assert.False(WindowsConnectIpServiceReadiness.IsReady(noReceive));
    }
}
