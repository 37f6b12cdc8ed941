/*
 * Pure predicates and a backoff table that decide when to re-request a route for a VPN the user
 * wants on, when to release a stopped session, and how long to wait after repeated start failures.
 */
namespace drariZa;

/// <summary>Pure policy used to recover the desired VPN state.</summary>
public static class WindowsDesiredVpnRecoveryPolicy
{
    public const int PollIntervalSeconds = 3;
    public const int MaxFailureCount = 5;

    /// <summary>
    /// A fresh route is requested only when every gate agrees: the VPN is wanted, nothing is busy
    /// or blocked, the user is authenticated, the service reports a status showing no VPN running
    /// and no recovery of its own, and the backoff time has passed.
    /// </summary>
    public static bool ShouldRequestFreshRoute(
        bool desiredVpnOn,
        bool vpnActionsBlocked,
        bool uiBusy,
        bool refreshInFlight,
        bool authenticated,
        bool serviceStatusAvailable,
        bool serviceVpnRunning,
        bool serviceRecoveryInFlight,
        DateTimeOffset now,
        DateTimeOffset nextAttemptAt)
        => desiredVpnOn && !vpnActionsBlocked && !uiBusy && !refreshInFlight &&
           authenticated && serviceStatusAvailable && !serviceVpnRunning &&
           !serviceRecoveryInFlight && now >= nextAttemptAt;

    /// <summary>
    /// Matches the flag anywhere in the health text, ignoring case; a null health string is treated
    /// as empty and yields false.
    /// </summary>
    public static bool ServiceRecoveryInFlight(string? serviceHealth)
        => (serviceHealth ?? "").Contains("connect_ip_recovery_in_flight=True", StringComparison.OrdinalIgnoreCase);

    public static bool IsRecoverableStartFailure(string? failureCode)
        => string.Equals(failureCode, "connect_ip_runner_readiness_incomplete", StringComparison.Ordinal) ||
           string.Equals(failureCode, "connect_ip_runner_start_timeout", StringComparison.Ordinal);

    public static bool ShouldReleaseObservedStoppedSession(bool desiredVpnOn, bool serviceVpnRunning, bool hasSession)
        => !desiredVpnOn && !serviceVpnRunning && hasSession;

    public static bool ShouldMarkReleasePendingBeforeSnapshot(bool desiredVpnOn, bool vpnRunning, bool hasSession, bool releasePending)
        => !desiredVpnOn && !vpnRunning && hasSession && !releasePending;

    /// <summary>
    /// Backoff by failure count: zero, negative or 1 gives 3 seconds, 2 gives 8, 3 gives 15, 4
    /// gives 30, and 5 or more caps at 60.
    /// </summary>
    public static int RetryDelaySeconds(int consecutiveFailures) => consecutiveFailures switch
    {
        <= 1 => 3,
        2 => 8,
        3 => 15,
        4 => 30,
        _ => 60
    };
}
