/*
 * Route-decision values plus two startup timeouts in milliseconds; the client budget exceeds the
 * runner's by 15000.
 */
namespace drariZa;

public enum WindowsConnectIpRouteDecision
{
    NotApplicable,
    ConnectIpReady,
    BlockLegacyFallback
}

public static class WindowsConnectIpStartupBudget
{
    public const int RunnerTimeoutMs = 65000;
    public const int ClientTimeoutMs = 80000;
}
