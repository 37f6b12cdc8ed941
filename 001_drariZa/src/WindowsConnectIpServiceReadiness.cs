/*
 * Decides whether the service reply shows a fully working connection. Every listed flag must be
 * true, the state must be connected in any case, and all four transfer counters must be above
 * zero. A null reply yields false, because the first null-conditional check fails before any
 * property is read.
 */
namespace drariZa;

public static class WindowsConnectIpServiceReadiness
{
    public static bool IsReady(DrariZaServiceResponse response)
    {
        return response?.Ok == true &&
               response.IsRunning &&
               response.ConnectIpReady &&
               string.Equals(response.State, "connected", StringComparison.OrdinalIgnoreCase) &&
               response.ConnectIpTunPresent &&
               response.ConnectIpDns &&
               response.ConnectIpHttps &&
               response.ConnectIpExpectedEgress &&
               response.ConnectIpLeakFree &&
               response.ConnectIpMasqueTx > 0 &&
               response.ConnectIpMasqueRx > 0 &&
               response.ConnectIpWintunTx > 0 &&
               response.ConnectIpWintunRx > 0;
    }
}
