using System.Text.Json;

namespace drariZa;

/// <summary>
/// NotApplicable is the first member, so a default or zero-valued decision means NotApplicable
/// rather than blocking.
/// </summary>
public enum WindowsConnectIpRouteDecision
{
    /// <summary>
    /// Apple route, non-Windows host, or readiness check not applicable.
    /// </summary>
    NotApplicable,

    /// <summary>
    /// Windows and Connect-IP session establish succeeded — caller may use experimental CONNECT-IP route.
    /// </summary>
    ConnectIpReady,

    /// <summary>
    /// Windows but Connect-IP readiness failed — fail closed; do not start legacy <c>connect-stream</c> VPN transport.
    /// </summary>
    BlockLegacyFallback,
}

/// <summary>
/// Startup deadlines for Windows Connect-IP path.
/// </summary>
public static class WindowsConnectIpStartupBudget
{
    /// <summary>
    /// Milliseconds, so 65 s.
    /// </summary>
    public const int RunnerTimeoutMs = 65_000;
    /// <summary>
    /// Milliseconds, so 80 s, which is 15 s more than RunnerTimeoutMs.
    /// </summary>
    public const int ClientTimeoutMs = 80_000;
}
