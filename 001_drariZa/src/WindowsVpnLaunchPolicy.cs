using System.Text;

namespace drariZa;

/// <summary>
/// Which Windows VPN route may start, and log/wire-safe reason tokens. Compiled by the app and linked into the service.
/// </summary>
public static class WindowsVpnLaunchPolicy
{
    /// <summary>The <c>routeMode</c> the app's legacy Xray connect sends; the service's <c>connect</c> accepts no other.</summary>
    public const string LegacyRouteMode = "legacy-connect-stream";

    private const int MaxReasonLength = 96;

    public static string SafeReason(string? reason)
    {
        var builder = new StringBuilder();
        foreach (var ch in (reason ?? "").Trim().ToLowerInvariant())
        {
            var safe = ch is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '.' or '-' ? ch : '_';
            if (safe == '_' && builder.Length > 0 && builder[^1] == '_') continue;
            builder.Append(safe);
            if (builder.Length >= MaxReasonLength) break;
        }
        var text = builder.ToString().Trim('_', '.', '-');
        return text.Length == 0 ? "unknown" : text;
    }

    public static string SafeClientApiFailureReason(int status, string? message)
    {
        var detail = SafeReason(message);
        var prefix = status > 0 ? "client_api_http_" + status : "client_api_unreachable";
        return SafeReason(detail == "unknown" ? prefix : prefix + "_" + detail);
    }

    public static WindowsConnectIpRouteDecision DecideAfterSnapshot(bool isWindows, bool connectIpReady, bool legacyFallbackAllowed)
    {
        if (!isWindows) return WindowsConnectIpRouteDecision.NotApplicable;
        if (connectIpReady) return WindowsConnectIpRouteDecision.ConnectIpReady;
        return legacyFallbackAllowed ? WindowsConnectIpRouteDecision.NotApplicable : WindowsConnectIpRouteDecision.BlockLegacyFallback;
    }

    public static bool IsLegacyConnectAuthorized(bool legacyLaunchAllowed, string? routeMode)
        => legacyLaunchAllowed && string.Equals(routeMode, LegacyRouteMode, StringComparison.Ordinal);
}
