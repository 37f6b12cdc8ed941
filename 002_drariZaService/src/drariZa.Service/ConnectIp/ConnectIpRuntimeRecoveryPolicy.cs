namespace drariZa.Service;

/// <summary>Pure rules for the service's CONNECT-IP runtime recovery.</summary>
public static class ConnectIpRuntimeRecoveryPolicy
{
    public const int MaxAttempts = 5;

    private static readonly HashSet<string> FreshRouteMaterialCodes = new(StringComparer.Ordinal)
    {
        "connect_ip_admission_expired",
        "connect_ip_admission_rejected",
        "connect_ip_allocation_expired",
        "connect_ip_allocation_rejected",
        "connect_ip_session_expired",
        "connect_ip_session_rejected",
    };

    public static ConnectIpRuntimeProofSnapshot WithFailure(ConnectIpRuntimeProofSnapshot proof, string failureCode)
        => new()
        {
            Ready = false,
            FamilyMode = proof.FamilyMode,
            TunPresent = proof.TunPresent,
            Dns = proof.Dns,
            Https = proof.Https,
            ExpectedEgress = proof.ExpectedEgress,
            LeakFree = proof.LeakFree,
            MasqueTx = proof.MasqueTx,
            MasqueRx = proof.MasqueRx,
            WintunTx = proof.WintunTx,
            WintunRx = proof.WintunRx,
            LastProtectedTxMsAgo = proof.LastProtectedTxMsAgo,
            LastProtectedRxMsAgo = proof.LastProtectedRxMsAgo,
            FailureCode = failureCode,
        };

    /// <summary>An armed runtime whose proof was lost is restarted while the budget lasts and no start is pending.</summary>
    public static bool ShouldRecover(ConnectIpRuntimeProofSnapshot proof, bool runnerAlive, bool startPending, bool armed, int attempts)
        => armed && !startPending && attempts < MaxAttempts && (!runnerAlive || !proof.Ready);

    public static string EffectiveFailureCode(ConnectIpRuntimeProofSnapshot proof, bool runnerAlive)
    {
        if (!string.IsNullOrWhiteSpace(proof.FailureCode)) return proof.FailureCode;
        return runnerAlive ? "connect_ip_runner_readiness_incomplete" : "connect_ip_runner_exited";
    }

    public static int RetryDelayMilliseconds(int attempt) => attempt switch
    {
        <= 1 => 1000,
        2 => 3000,
        3 => 5000,
        4 => 10000,
        _ => 15000
    };

    /// <summary>The launch metadata can't be reused: the app must fetch a new route snapshot.</summary>
    public static bool RequiresFreshRouteMaterial(string? errorCode)
        => errorCode is not null && FreshRouteMaterialCodes.Contains(errorCode);
}
