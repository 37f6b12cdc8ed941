/*
 * Carries one runtime's MASQUE and Wintun path checks as pass/fail flags, traffic counters and
 * recency timings; init-only properties mean every value is fixed in the object initializer and
 * cannot change afterwards.
 */
namespace drariZa;

/// <summary>Immutable snapshot of MASQUE-path + Wintun-path proof for a runtime.</summary>
public sealed class ConnectIpRuntimeProofSnapshot
{
    public bool Ready { get; init; }
    public string FamilyMode { get; init; } = "";
    public bool TunPresent { get; init; }
    public bool Dns { get; init; }
    public bool Https { get; init; }
    public bool ExpectedEgress { get; init; }
    public bool LeakFree { get; init; }
    public long MasqueTx { get; init; }
    public long MasqueRx { get; init; }
    public long WintunTx { get; init; }
    public long WintunRx { get; init; }
    public long LastProtectedTxMsAgo { get; init; }
    public long LastProtectedRxMsAgo { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, as FamilyMode does.
    /// </summary>
    public string FailureCode { get; init; } = "";
}
