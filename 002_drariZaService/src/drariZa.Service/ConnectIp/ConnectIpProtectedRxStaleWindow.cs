namespace drariZa.Service;

/// <summary>
/// Tells when a ready runner keeps sending through the tunnel but has received nothing back for a sustained window.
/// </summary>
public sealed class ConnectIpProtectedRxStaleWindow
{
    public const long StaleAfterMs = 20_000;
    public static readonly TimeSpan SustainedWindow = TimeSpan.FromSeconds(10);

    private readonly object _sync = new();
    private DateTimeOffset? _staleSince;

    public bool Observe(ConnectIpRuntimeProofSnapshot proof, bool runnerAlive, DateTimeOffset now)
    {
        var stale = runnerAlive &&
                    proof.Ready &&
                    proof.LastProtectedRxMsAgo >= StaleAfterMs &&
                    proof.LastProtectedTxMsAgo >= 0 &&
                    proof.LastProtectedTxMsAgo < StaleAfterMs;
        lock (_sync)
        {
            if (!stale)
            {
                _staleSince = null;
                return false;
            }
            _staleSince ??= now;
            return now - _staleSince.Value >= SustainedWindow;
        }
    }

    public void Reset()
    {
        lock (_sync)
        {
            _staleSince = null;
        }
    }
}
