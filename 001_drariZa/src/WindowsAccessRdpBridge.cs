/*
 * Holds an authenticated RDP byte stream and a local loopback connection for a bridge, and decides
 * how a bridge run ended. WindowsRdpClientBridgeAuthorization validates the session id, the two
 * device ids and the generation, then hands its WindowsRdpAuthenticatedStream to exactly one
 * Consume call. If it is disposed without being consumed, it aborts and disposes the stream
 * itself. The authenticated stream and the loopback connection both wrap caller-supplied
 * half-close and abort delegates behind once-only Interlocked flags. WindowsRdpBridgeContract
 * holds the shared rules: mapping an external termination task to an outcome, waiting for expiry
 * in capped delays, choosing an outcome by fixed priority, and cleanup helpers that are bounded in
 * time and do not throw.
 */
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Channels;

namespace drariZa;

/// <summary>
/// Outcome of one bridge run: the first termination chosen, plus whether cleanup finished.
/// </summary>
public sealed class WindowsRdpBridgeResult {
    internal WindowsRdpBridgeResult(WindowsRdpBridgeTermination primaryTermination, bool cleanupSucceeded) {
        PrimaryTermination = primaryTermination; CleanupSucceeded = cleanupSucceeded;
    }
    public WindowsRdpBridgeTermination PrimaryTermination { get; }
    public bool CleanupSucceeded { get; }
    /// <summary>
    /// A cleanup failure overrides the primary reason. For example, Completed with CleanupSucceeded
    /// false yields CleanupFailed.
    /// </summary>
    public WindowsRdpBridgeTermination EffectiveTermination =>
        CleanupSucceeded ? PrimaryTermination : WindowsRdpBridgeTermination.CleanupFailed;
}

/// <summary>
/// The constructor rejects non-loopback addresses and ports outside 1 to 65535, so a constructed
/// instance always points at the local machine.
/// </summary>
public readonly struct WindowsRdpLoopbackEndpoint : IEquatable<WindowsRdpLoopbackEndpoint> {
    public WindowsRdpLoopbackEndpoint(IPAddress address, int port) {
        Address = address ?? throw new ArgumentNullException(nameof(address));
        if (!IPAddress.IsLoopback(Address)) {
            throw new ArgumentException("rdp_bridge_loopback_required", nameof(address));
        }
        if (port is < 1 or > 65535) {
            throw new ArgumentOutOfRangeException(nameof(port), "rdp_bridge_port_invalid");
        }
        Port = port;
    }
    public IPAddress Address { get; }
    public int Port { get; }
    public static WindowsRdpLoopbackEndpoint Ipv4(int port) => new(IPAddress.Loopback, port);
    /// <summary>
    /// object.Equals also copes with the null Address of a default-valued struct.
    /// </summary>
    public bool Equals(WindowsRdpLoopbackEndpoint other) =>
        object.Equals(Address, other.Address) && Port == other.Port;
    public override bool Equals(object? value) =>
        value is WindowsRdpLoopbackEndpoint endpoint && Equals(endpoint);
    public override int GetHashCode() => HashCode.Combine(Address, Port);
}

/// <summary>
/// Duplex stream bound to one generation and one expiry. Its Termination task is read by
/// TrySelectPriorityTermination to detect external invalidation.
/// </summary>
public sealed class WindowsRdpAuthenticatedStream : IAsyncDisposable {
    private readonly Func<CancellationToken, IWindowsRdpHalfCloseAttempt> beginCompleteWrites;
    private readonly Action abort;
    /// <summary>
    /// Flags of 0 or 1, flipped with Interlocked.Exchange so that Abort and DisposeAsync each do
    /// their work at most once, even across threads.
    /// </summary>
    private int aborted;
    private int disposed;
    public WindowsRdpAuthenticatedStream(
        Stream stream,
        long generation,
        DateTimeOffset expiresAt,
        Task<WindowsRdpBridgeTermination> termination,
        Func<CancellationToken, IWindowsRdpHalfCloseAttempt> beginCompleteWrites,
        Action abort) {
        Stream = RequireDuplex(stream, nameof(stream));
        if (generation <= 0) throw new ArgumentOutOfRangeException(nameof(generation), "rdp_bridge_generation_invalid");
        // A default DateTimeOffset is treated as an unset expiry and rejected.
        if (expiresAt == default) throw new ArgumentOutOfRangeException(nameof(expiresAt), "rdp_bridge_expiry_invalid");
        Generation = generation;
        ExpiresAt = expiresAt.ToUniversalTime();
        Termination = termination ?? throw new ArgumentNullException(nameof(termination));
        this.beginCompleteWrites = beginCompleteWrites ?? throw new ArgumentNullException(nameof(beginCompleteWrites));
        this.abort = abort ?? throw new ArgumentNullException(nameof(abort));
    }
    public Stream Stream { get; }
    public long Generation { get; }
    public DateTimeOffset ExpiresAt { get; }
    public Task<WindowsRdpBridgeTermination> Termination { get; }
    /// <summary>
    /// A null attempt from the delegate counts as a contract violation and is never returned.
    /// </summary>
    internal IWindowsRdpHalfCloseAttempt BeginCompleteWrites(CancellationToken cancellationToken) =>
        beginCompleteWrites(cancellationToken) ?? throw new InvalidOperationException("rdp_bridge_half_close_contract");
    /// <summary>
    /// Repeat calls return true without invoking the delegate again. The first call returns false
    /// only if the abort delegate threw.
    /// </summary>
    internal bool Abort() {
        if (Interlocked.Exchange(ref aborted, 1) != 0) return true;
        return WindowsRdpBridgeContract.AbortNoThrow(abort);
    }
    /// <summary>
    /// Disposes only the stream and never invokes the abort delegate.
    /// </summary>
    public async ValueTask DisposeAsync() {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        await Stream.DisposeAsync();
    }
    private static Stream RequireDuplex(Stream stream, string parameterName) {
        if (stream == null) throw new ArgumentNullException(parameterName);
        if (!stream.CanRead || !stream.CanWrite) throw new ArgumentException("rdp_bridge_duplex_stream_required", parameterName);
        return stream;
    }
}

/// <summary>
/// Validated, single-use authorization to bridge between two access devices. It owns the
/// authenticated stream until Consume takes it.
/// </summary>
public sealed class WindowsRdpClientBridgeAuthorization : IAsyncDisposable {
    private WindowsRdpAuthenticatedStream? session;
    private int consumed;
    internal WindowsRdpClientBridgeAuthorization(
        string logicalSessionId,
        string sourceAccessDeviceId,
        string targetAccessDeviceId,
        string privateNameHint,
        long generation,
        DateTimeOffset expiresAt,
        WindowsRdpAuthenticatedStream session) {
        LogicalSessionId = RequireSessionId(logicalSessionId);
        SourceAccessDeviceId = WindowsAccessContract.RequireAccessDeviceId(sourceAccessDeviceId);
        TargetAccessDeviceId = WindowsAccessContract.RequireAccessDeviceId(targetAccessDeviceId);
        // A device may not bridge to itself. The ids are compared ordinally after normalization.
        if (string.Equals(SourceAccessDeviceId, TargetAccessDeviceId, StringComparison.Ordinal)) {
            throw new ArgumentException("rdp_bridge_source_target_same");
        }
        PrivateNameHint = WindowsAccessRdpContract.RequirePrivateName(privateNameHint);
        if (generation <= 0) throw new ArgumentOutOfRangeException(nameof(generation), "rdp_bridge_generation_invalid");
        if (expiresAt == default) throw new ArgumentOutOfRangeException(nameof(expiresAt), "rdp_bridge_expiry_invalid");
        this.session = session ?? throw new ArgumentNullException(nameof(session));
        // The stream must carry the same generation as the authorization, which ties the two to
        // one session instance.
        if (session.Generation != generation) throw new ArgumentException("rdp_bridge_generation_mismatch", nameof(session));
        Generation = generation;
        ExpiresAt = expiresAt.ToUniversalTime();
    }
    public string LogicalSessionId { get; }
    public string SourceAccessDeviceId { get; }
    public string TargetAccessDeviceId { get; }
    public string PrivateNameHint { get; }
    public long Generation { get; }
    public DateTimeOffset ExpiresAt { get; }
    internal WindowsRdpAuthenticatedStream Consume() {
        if (Interlocked.Exchange(ref consumed, 1) != 0) throw new InvalidOperationException("rdp_bridge_authorization_consumed");
        // Nulling the field moves ownership to the caller, so a later DisposeAsync finds nothing
        // to abort. Consume after DisposeAsync throws "unavailable".
        return Interlocked.Exchange(ref session, null)
            ?? throw new InvalidOperationException("rdp_bridge_authorization_unavailable");
    }
    public async ValueTask DisposeAsync() {
        // The exchange makes disposal idempotent and keeps it from racing with Consume over the
        // same stream.
        var value = Interlocked.Exchange(ref session, null);
        if (value is not null) {
            value.Abort();
            await value.DisposeAsync();
        }
    }
    /// <summary>
    /// The id must already be canonical: trimmed, lower-case, with the "rs_" prefix. Mixed case or
    /// surrounding spaces are rejected, not fixed.
    /// </summary>
    private static string RequireSessionId(string value) {
        var id = (value ?? "").Trim().ToLowerInvariant();
        if (!string.Equals(id, value, StringComparison.Ordinal) || !id.StartsWith("rs_", StringComparison.Ordinal)) {
            throw new ArgumentException("rdp_bridge_session_id_invalid", nameof(value));
        }
        // Length 35 is "rs_" plus 32 lowercase hex characters. Length 29 is "rs_" plus 26
        // characters from a-z and 2-7, the lowercase base32 alphabet.
        var canonicalRandom = id.Length == 35;
        var auditRandom = id.Length == 29;
        // At most one length can match, so equal flags mean neither did. For example, length 30
        // gives false == false and throws.
        if (canonicalRandom == auditRandom) throw new ArgumentException("rdp_bridge_session_id_invalid", nameof(value));
        for (var index = 3; index < id.Length; index++) {
            var ch = id[index];
            var valid = canonicalRandom
                ? ch is >= '0' and <= '9' or >= 'a' and <= 'f'
                : ch is >= 'a' and <= 'z' or >= '2' and <= '7';
            if (!valid) throw new ArgumentException("rdp_bridge_session_id_invalid", nameof(value));
        }
        return id;
    }
}

/// <summary>
/// Local loopback side of the bridge. It has the same once-only abort and half-close wrapping as
/// the authenticated stream, but no generation or expiry, and it adds an owner dispose delegate.
/// </summary>
public sealed class WindowsRdpLoopbackConnection : IAsyncDisposable {
    private readonly Func<CancellationToken, IWindowsRdpHalfCloseAttempt> beginCompleteWrites;
    private readonly Action abort;
    private readonly Func<ValueTask> disposeAsync;
    private int aborted;
    private int disposed;
    public WindowsRdpLoopbackConnection(
        Stream stream,
        Func<CancellationToken, IWindowsRdpHalfCloseAttempt> beginCompleteWrites,
        Action abort,
        Func<ValueTask> disposeAsync) {
        Stream = stream ?? throw new ArgumentNullException(nameof(stream));
        if (!Stream.CanRead || !Stream.CanWrite) throw new ArgumentException("rdp_bridge_duplex_stream_required", nameof(stream));
        this.beginCompleteWrites = beginCompleteWrites ?? throw new ArgumentNullException(nameof(beginCompleteWrites));
        this.abort = abort ?? throw new ArgumentNullException(nameof(abort));
        this.disposeAsync = disposeAsync ?? throw new ArgumentNullException(nameof(disposeAsync));
    }
    public Stream Stream { get; }
    internal IWindowsRdpHalfCloseAttempt BeginCompleteWrites(CancellationToken cancellationToken) =>
        beginCompleteWrites(cancellationToken) ?? throw new InvalidOperationException("rdp_bridge_half_close_contract");
    internal bool Abort() {
        if (Interlocked.Exchange(ref aborted, 1) != 0) return true;
        return WindowsRdpBridgeContract.AbortNoThrow(abort);
    }
    public async ValueTask DisposeAsync() {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // The finally block runs the owner's dispose delegate even if disposing the stream throws.
        try {
            await Stream.DisposeAsync();
        } finally {
            await disposeAsync();
        }
    }
}

/// <summary>
/// Shared rules for bridge termination and cleanup. Every cleanup helper here reports failure as a
/// bool instead of throwing.
/// </summary>
internal static class WindowsRdpBridgeContract {
    internal static WindowsRdpBridgeTermination NormalizeExternalTermination(Task<WindowsRdpBridgeTermination> termination) {
        // A faulted, cancelled or still-running task all count as TransportClosed.
        if (!termination.IsCompletedSuccessfully) return WindowsRdpBridgeTermination.TransportClosed;
        // Only the listed external reasons pass through. Any other value, such as Completed or
        // CleanupFailed, becomes TransportClosed.
        return termination.Result switch {
            WindowsRdpBridgeTermination.Revoked => WindowsRdpBridgeTermination.Revoked,
            WindowsRdpBridgeTermination.Expired => WindowsRdpBridgeTermination.Expired,
            WindowsRdpBridgeTermination.Cancelled => WindowsRdpBridgeTermination.Cancelled,
            WindowsRdpBridgeTermination.StaleGeneration => WindowsRdpBridgeTermination.StaleGeneration,
            WindowsRdpBridgeTermination.Replaced => WindowsRdpBridgeTermination.Replaced,
            WindowsRdpBridgeTermination.ApplicationStopped => WindowsRdpBridgeTermination.ApplicationStopped,
            _ => WindowsRdpBridgeTermination.TransportClosed
        };
    }
    /// <summary>
    /// Sleeps in chunks of at most 12 hours and rechecks the injected clock each time. For example,
    /// 30 hours remaining sleeps 12, 12, then 6 hours. Cancellation ends the wait by throwing from
    /// Task.Delay, not by returning a value.
    /// </summary>
    internal static async Task<WindowsRdpBridgeTermination> WaitForExpiryAsync(
        DateTimeOffset expiresAt,
        Func<DateTimeOffset> utcNow,
        CancellationToken cancellationToken) {
        while (true) {
            var interval = expiresAt - utcNow().ToUniversalTime();
            if (interval <= TimeSpan.Zero) return WindowsRdpBridgeTermination.Expired;
            var maximum = TimeSpan.FromHours(12);
            await Task.Delay(interval > maximum ? maximum : interval, cancellationToken);
        }
    }
    /// <summary>
    /// Fixed precedence: external termination first, then expiry, then cancellation. A false return
    /// with Completed means nothing has ended yet.
    /// </summary>
    internal static bool TrySelectPriorityTermination(
        WindowsRdpAuthenticatedStream session,
        DateTimeOffset effectiveExpiry,
        Func<DateTimeOffset> utcNow,
        Task<WindowsRdpBridgeTermination> expiry,
        CancellationToken cancellationToken,
        out WindowsRdpBridgeTermination termination) {
        // Simultaneous provider invalidation and deadline resumptions must not
        // let registration wake-up order choose the product state.
        if (session.Termination.IsCompleted) {
            // Any completed state counts here, including faulted, which normalizes to
            // TransportClosed.
            termination = NormalizeExternalTermination(session.Termination);
            return true;
        }
        // Also checks the clock directly, so a passed deadline wins even before the expiry task
        // has resumed.
        if (effectiveExpiry <= utcNow().ToUniversalTime() || expiry.IsCompletedSuccessfully) {
            termination = WindowsRdpBridgeTermination.Expired;
            return true;
        }
        if (cancellationToken.IsCancellationRequested) {
            termination = WindowsRdpBridgeTermination.Cancelled;
            return true;
        }
        termination = WindowsRdpBridgeTermination.Completed;
        return false;
    }
    /// <summary>
    /// Awaits the task and swallows any exception, so a fault is observed but never rethrown.
    /// </summary>
    internal static async Task ObserveAsync(Task? task) {
        if (task == null) return;
        try { await task; } catch { }
    }
    /// <summary>
    /// Returns false if disposal throws or misses the timeout. When the timeout hits, the disposal
    /// itself keeps running in the background.
    /// </summary>
    internal static async Task<bool> TryDisposeWithinAsync(IAsyncDisposable? value, TimeSpan timeout) {
        if (value is null) return true;
        try { await value.DisposeAsync().AsTask().WaitAsync(timeout); return true; }
        catch { return false; }
    }
    internal static async Task<bool> ObserveWithinAsync(Task? task, TimeSpan timeout) {
        if (task is null) return true;
        // After a timeout or a fault this returns whether the task has finished, so a faulted task
        // yields true. The result means "finished", not "succeeded".
        try { await task.WaitAsync(timeout); return true; } catch { return task.IsCompleted; }
    }
    internal static bool AbortNoThrow(Action abort) {
        try { abort(); return true; } catch { return false; }
    }
    /// <summary>
    /// Accepts 10 ms to 30 s inclusive.
    /// </summary>
    internal static TimeSpan RequireCleanupTimeout(TimeSpan value) {
        if (value < TimeSpan.FromMilliseconds(10) || value > TimeSpan.FromSeconds(30)) {
            throw new ArgumentOutOfRangeException(nameof(value), "rdp_bridge_cleanup_timeout_invalid");
        }
        return value;
    }
    internal static IWindowsRdpHalfCloseAttempt BeginSynchronousHalfClose(Action action, CancellationToken cancellationToken) =>
        new SynchronousHalfCloseAttempt(action, cancellationToken);
    /// <summary>
    /// Adapts a synchronous action to the half-close attempt interface. The action runs in the
    /// constructor, and its outcome is captured in Completion. Abort and DisposeAsync have nothing
    /// to undo.
    /// </summary>
    private sealed class SynchronousHalfCloseAttempt : IWindowsRdpHalfCloseAttempt, IAsyncDisposable {
        internal SynchronousHalfCloseAttempt(Action action, CancellationToken cancellationToken) {
            ArgumentNullException.ThrowIfNull(action);
            try {
                // An already-cancelled token skips the action and leaves Completion faulted with
                // the OperationCanceledException. Only a null action throws directly.
                cancellationToken.ThrowIfCancellationRequested();
                action();
                Completion = Task.CompletedTask;
            } catch (Exception ex) {
                Completion = Task.FromException(ex);
            }
        }
        public Task Completion { get; }
        public void Abort() { }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
