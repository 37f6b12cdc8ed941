/*
 * Bridges an authorized, authenticated stream to a native client process over one loopback TCP
 * connection. LaunchAuthorizedDetailedAsync consumes the authorization once, listens on an
 * OS-chosen loopback port, starts the client aimed at that endpoint, accepts one connection,
 * checks that the peer belongs to the launched process, and then relays bytes both ways through
 * WindowsRdpDuplexPump. Every wait races the current stage against session termination, the
 * earlier of the two expiries and caller cancellation, and TryPriority lets those outcomes win
 * over stage failures. Whatever stage was reached, teardown aborts and disposes everything created
 * so far and reports whether all of that cleanup succeeded.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;

namespace drariZa;

// Combines one internal native client launch and one authorization-owned stream.
public sealed class WindowsRdpClientBridgeOwner : IWindowsRdpSystemClient
{
    /// <summary>
    /// Null only through the parameterless constructor; Operational is then false and the detailed
    /// launch returns Disabled without consuming or disposing the authorization.
    /// </summary>
    private readonly IWindowsRdpLoopbackSystemClient? systemClient;
    private readonly IWindowsRdpLoopbackPeerVerifier? peerVerifier;
    private readonly WindowsRdpDuplexPump pump;
    private readonly Func<DateTimeOffset> utcNow;
    /// <summary>
    /// Passed to every dispose and observe step of teardown; those steps are started together and
    /// awaited with one Task.WhenAll.
    /// </summary>
    private readonly TimeSpan cleanupTimeout;

    public WindowsRdpClientBridgeOwner()
    {
        pump = new();
        utcNow = static () => DateTimeOffset.UtcNow;
        cleanupTimeout = TimeSpan.FromSeconds(5);
    }

    public WindowsRdpClientBridgeOwner(
        IWindowsRdpLoopbackSystemClient systemClient,
        IWindowsRdpLoopbackPeerVerifier peerVerifier,
        WindowsRdpDuplexPump? pump = null,
        Func<DateTimeOffset>? utcNow = null,
        TimeSpan? cleanupTimeout = null)
    {
        this.systemClient = systemClient ?? throw new ArgumentNullException(nameof(systemClient));
        this.peerVerifier = peerVerifier ?? throw new ArgumentNullException(nameof(peerVerifier));
        this.pump = pump ?? new();
        this.utcNow = utcNow ?? (static () => DateTimeOffset.UtcNow);
        // The five-second default goes through the same RequireCleanupTimeout check as a supplied
        // value.
        this.cleanupTimeout = WindowsRdpBridgeContract.RequireCleanupTimeout(cleanupTimeout ?? TimeSpan.FromSeconds(5));
    }

    public bool Operational => systemClient is not null && peerVerifier is not null;

    // The closed system client must call the authorized overload.
    public Task LaunchAsync(string privateName, CancellationToken cancellationToken = default)
    {
        // Name validation and cancellation are checked first, so a bad name or a cancelled token
        // surfaces its own exception instead of rdp_host_path_unavailable.
        WindowsAccessRdpContract.RequirePrivateName(privateName);
        cancellationToken.ThrowIfCancellationRequested();
        throw new WindowsAccessApiException(null, "rdp_host_path_unavailable", null);
    }

    public async Task<WindowsRdpBridgeTermination> LaunchAuthorizedAsync(
        WindowsRdpClientBridgeAuthorization authorization,
        CancellationToken cancellationToken = default) =>
        (await LaunchAuthorizedDetailedAsync(authorization, cancellationToken)).EffectiveTermination;

    public async Task<WindowsRdpBridgeResult> LaunchAuthorizedDetailedAsync(
        WindowsRdpClientBridgeAuthorization authorization,
        CancellationToken cancellationToken = default)
    {
        // This check comes before the null check, so a disabled owner accepts a null
        // authorization.
        if (!Operational)
            return new WindowsRdpBridgeResult(WindowsRdpBridgeTermination.Disabled, true);
        if (authorization is null) throw new ArgumentNullException(nameof(authorization));

        WindowsRdpAuthenticatedStream? session = null;
        // If Consume throws, the authorization is disposed within the timeout and
        // StreamUnavailable is returned with whether that disposal succeeded.
        try { session = authorization.Consume(); }
        catch
        {
            bool authorizationCleanupClean = await WindowsRdpBridgeContract
                .TryDisposeWithinAsync(authorization, cleanupTimeout);
            return new WindowsRdpBridgeResult(
                WindowsRdpBridgeTermination.StreamUnavailable,
                authorizationCleanupClean);
        }

        // The bridge lives until the earlier expiry: an authorization expiring in 5 minutes and a
        // stream expiring in 3 gives 3 minutes.
        DateTimeOffset effectiveExpiry = authorization.ExpiresAt < session.ExpiresAt
            ? authorization.ExpiresAt
            : session.ExpiresAt;
        // Cancelled once after BridgeAsync returns, which stops the accept, the client start, the
        // expiry wait and the pump together.
        using var joined = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Turns caller cancellation into a task that can join the WhenAny races; asynchronous
        // continuations keep the registration callback from running the awaiting code inline.
        var cancelledSource = new TaskCompletionSource<WindowsRdpBridgeTermination>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        CancellationTokenRegistration cancellationRegistration =
            cancellationToken.Register(() => cancelledSource.TrySetResult(
                WindowsRdpBridgeTermination.Cancelled));

        Task<WindowsRdpBridgeTermination> expiry;
        TcpListener? listener = null;
        Task<TcpClient>? accept = null;
        TcpClient? handoff = null;
        WindowsRdpLoopbackConnection? connection = null;
        IWindowsRdpLoopbackClientStartAttempt? clientAttempt = null;
        IWindowsRdpLoopbackClientSession? clientSession = null;
        Task<WindowsRdpBridgeTermination>? duplex = null;
        // These locals are set inside BridgeAsync and read by teardown, so teardown releases
        // exactly what the reached stage created.
        var termination = WindowsRdpBridgeTermination.LocalEndpointUnavailable;
        bool cleanupClean = true;
        // Once the accepted socket is owned by a connection, exceptions are classified as
        // TransportClosed instead of launch failures.
        bool ownedStreamOwnershipStarted = false;
        // Holds an exception escaping BridgeAsync so that the whole teardown still runs before it
        // is rethrown.
        object? ownershipFault = null;

        try
        {
            expiry = WindowsRdpBridgeContract.WaitForExpiryAsync(
                effectiveExpiry, utcNow, joined.Token);
            try
            {
                termination = await BridgeAsync();
            }
            catch (Exception exception)
            {
                ownershipFault = exception;
            }

            // Cancelling first stops in-flight operations before their resources are aborted and
            // disposed.
            joined.Cancel();
            // Synchronous aborts run first, then all asynchronous disposals and joins run
            // concurrently; each step is ANDed into cleanupClean, so one failure marks the result
            // unclean without skipping the others.
            cleanupClean &= StopListener(ref listener);
            if (clientAttempt is not null)
            {
                cleanupClean &= WindowsRdpBridgeContract.AbortNoThrow(clientAttempt.Abort);
            }
            if (clientSession is not null)
            {
                cleanupClean &= WindowsRdpBridgeContract.AbortNoThrow(clientSession.Abort);
            }
            if (connection is not null)
                cleanupClean &= connection.Abort();
            cleanupClean &= session.Abort();
            // handoff is non-null only when an accepted socket was never wrapped by Own, for
            // example after a peer rejection; after ownership it is null and the connection owns
            // the socket.
            cleanupClean &= DisposeClient(handoff);
            var connectionCleanup = WindowsRdpBridgeContract.TryDisposeWithinAsync(
                connection, cleanupTimeout);
            var nativeCleanup = WindowsRdpBridgeContract.TryDisposeWithinAsync(
                clientSession, cleanupTimeout);
            var clientCleanup = WindowsRdpBridgeContract.TryDisposeWithinAsync(
                clientAttempt, cleanupTimeout);
            var sessionCleanup = WindowsRdpBridgeContract.TryDisposeWithinAsync(
                session, cleanupTimeout);
            var authorizationCleanup = WindowsRdpBridgeContract.TryDisposeWithinAsync(
                authorization, cleanupTimeout);
            var accepted = WindowsRdpBridgeContract.ObserveWithinAsync(accept, cleanupTimeout);
            var joinedDuplex = WindowsRdpBridgeContract.ObserveWithinAsync(duplex, cleanupTimeout);
            var clientJoin = WindowsRdpBridgeContract.ObserveWithinAsync(
                clientAttempt?.Completion, cleanupTimeout);
            var processJoin = WindowsRdpBridgeContract.ObserveWithinAsync(
                clientSession?.Completion, cleanupTimeout);
            var expiryJoin = WindowsRdpBridgeContract.ObserveWithinAsync(
                expiry, cleanupTimeout);
            bool[] results = await Task.WhenAll(
                connectionCleanup, nativeCleanup, clientCleanup, sessionCleanup,
                authorizationCleanup, accepted, joinedDuplex, clientJoin,
                processJoin, expiryJoin);
            foreach (bool result in results) cleanupClean &= result;
            // A pump that reported CleanupFailed marks cleanup unclean even when a priority
            // outcome was returned as the termination.
            if (duplex is not null &&
                duplex.IsCompletedSuccessfully &&
                duplex.Result == WindowsRdpBridgeTermination.CleanupFailed)
            {
                cleanupClean = false;
            }
            if (ownershipFault is not null)
            {
                // Rethrows with the original stack trace preserved.
                if (ownershipFault is Exception exception) ExceptionDispatchInfo.Capture(exception).Throw();
                throw (Exception)ownershipFault;
            }
            ownershipFault = null;
            return new WindowsRdpBridgeResult(termination, cleanupClean);
        }
        finally
        {
            // Disposing in finally means the cancellation callback cannot fire after return,
            // including on the rethrow path.
            cancellationRegistration.Dispose();
        }

        async Task<WindowsRdpBridgeTermination> BridgeAsync()
        {
            try
            {
                // Checked before and after each stage, so a priority outcome (session ended,
                // expiry passed or caller cancellation) beats any stage-specific failure.
                if (TryPriority(session, effectiveExpiry, expiry, cancellationToken, out var before))
                    return before;
                // Port 0 lets the OS pick a free port, exclusive use stops another socket binding
                // the same endpoint, and a backlog of 1 fits the single expected connection.
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Server.ExclusiveAddressUse = true;
                listener.Start(backlog: 1);
                // The port actually assigned is read back after Start and becomes the endpoint
                // handed to the client.
                IPEndPoint listen = (IPEndPoint)listener.LocalEndpoint;
                var endpoint = new WindowsRdpLoopbackEndpoint(listen.Address, listen.Port);
                accept = listener.AcceptTcpClientAsync(joined.Token).AsTask();
                // A null start attempt throws here; the catch then sees clientAttempt as null and
                // reports HostPathMismatch.
                clientAttempt = systemClient!.BeginLoopback(endpoint, joined.Token) ??
                    throw new InvalidOperationException("rdp_bridge_native_contract");
                // The WhenAny result is ignored; the task states are re-examined below in priority
                // order.
                await Task.WhenAny(
                    clientAttempt.Completion, session.Termination, expiry,
                    cancelledSource.Task);
                if (TryPriority(session, effectiveExpiry, expiry, cancellationToken, out var afterLaunch))
                    return afterLaunch;
                // Any start outcome other than success, such as a fault or cancellation, counts as
                // a failed launch.
                if (!clientAttempt.Completion.IsCompletedSuccessfully)
                    return WindowsRdpBridgeTermination.LaunchFailed;
                clientSession = clientAttempt.TakeSession();
                // Without a live process and a positive process ID there is nothing for peer
                // verification to match, so these count as a failed launch.
                if (clientSession is null || clientSession.ProcessId <= 0 ||
                    clientSession.Completion.IsCompleted)
                    return WindowsRdpBridgeTermination.LaunchFailed;

                await Task.WhenAny(accept, clientSession.Completion,
                    session.Termination, expiry, cancelledSource.Task);
                // The accepted socket is recorded before the priority check so that teardown
                // disposes it even if a priority outcome returns here.
                if (accept.IsCompletedSuccessfully)
                    handoff = accept.Result;
                if (TryPriority(session, effectiveExpiry, expiry, cancellationToken, out var afterAccept))
                    return afterAccept;
                // An exited process wins over a successful accept.
                if (clientSession.Completion.IsCompleted)
                    return WindowsRdpBridgeTermination.LaunchFailed;
                if (!accept.IsCompletedSuccessfully)
                    return WindowsRdpBridgeTermination.LocalEndpointUnavailable;
                TcpClient accepted = await accept;
                handoff = accepted;
                // The listener is stopped right after the single accept so no further connection
                // is taken.
                cleanupClean &= StopListener(ref listener);
                // The peer must be a loopback address and the verifier must tie the remote
                // endpoint to the launched process ID; otherwise the socket is left in handoff for
                // teardown.
                if (accepted.Client.RemoteEndPoint is not IPEndPoint remote ||
                    !IPAddress.IsLoopback(remote.Address) ||
                    !VerifyPeer(endpoint, remote, clientSession.ProcessId))
                {
                    return WindowsRdpBridgeTermination.PeerRejected;
                }
                // Clearing handoff after Own leaves the connection as the socket's only owner.
                connection = Own(accepted);
                handoff = null;
                ownedStreamOwnershipStarted = true;

                if (TryPriority(session, effectiveExpiry, expiry, cancellationToken, out var afterOwnership))
                    return afterOwnership;
                // Each direction half-closes its destination through the matching callback once
                // its source ends.
                duplex = pump.RunAsync(
                    session.Stream,
                    connection.Stream,
                    session.BeginCompleteWrites,
                    connection.BeginCompleteWrites,
                    joined.Token);
                await Task.WhenAny(duplex, clientSession.Completion,
                    session.Termination, expiry, cancelledSource.Task);
                // Verdict order: priority outcomes, then native process exit, then the pump's own
                // result, and otherwise TransportClosed for a pump that faulted or was cancelled.
                if (TryPriority(session, effectiveExpiry, expiry, cancellationToken, out var active))
                    return active;
                else if (clientSession.Completion.IsCompleted)
                    return WindowsRdpBridgeTermination.NativeProcessExited;
                else if (duplex.IsCompletedSuccessfully)
                    return duplex.Result;
                else
                    return WindowsRdpBridgeTermination.TransportClosed;
            }
            catch
            {
                // After a priority check, the stage reached decides: owned connection gives
                // TransportClosed, no start attempt yet gives HostPathMismatch (for example, when
                // the listener fails to start), and anything else gives LaunchFailed.
                if (TryPriority(session, effectiveExpiry, expiry, cancellationToken, out var priority))
                    return priority;
                return ownedStreamOwnershipStarted
                    ? WindowsRdpBridgeTermination.TransportClosed
                    : clientAttempt is null
                        ? WindowsRdpBridgeTermination.HostPathMismatch
                        : WindowsRdpBridgeTermination.LaunchFailed;
            }
        }
    }

    private bool VerifyPeer(
        WindowsRdpLoopbackEndpoint endpoint,
        IPEndPoint remote,
        int processId)
    {
        // A verifier exception is treated as a rejection, which ends the bridge with PeerRejected.
        try { return peerVerifier!.IsOwnedPeer(endpoint, remote, processId); }
        catch { return false; }
    }

    /// <summary>
    /// Supplies the owner's clock to the shared priority selection.
    /// </summary>
    private bool TryPriority(
        WindowsRdpAuthenticatedStream session,
        DateTimeOffset effectiveExpiry,
        Task<WindowsRdpBridgeTermination> expiry,
        CancellationToken cancellationToken,
        out WindowsRdpBridgeTermination termination) =>
        WindowsRdpBridgeContract.TrySelectPriorityTermination(
            session, effectiveExpiry, utcNow, expiry, cancellationToken, out termination);

    private static bool StopListener(ref TcpListener? listener)
    {
        // The field is cleared before Stop, so teardown calling this again after BridgeAsync
        // already stopped the listener returns true without a second Stop.
        TcpListener? current = listener;
        listener = null;
        if (current is null) return true;
        try
        {
            current.Stop();
            return true;
        }
        catch { return false; }
    }

    private static bool DisposeClient(TcpClient? client)
    {
        try
        {
            // A null handoff counts as clean.
            client?.Dispose();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// The connection receives the socket's stream, a half-close that only shuts down sending, and
    /// two disposal callbacks that both dispose the same TcpClient.
    /// </summary>
    private static WindowsRdpLoopbackConnection Own(TcpClient client) => new(
        client.GetStream(),
        token => WindowsRdpBridgeContract.BeginSynchronousHalfClose(
            () => ShutdownSend(client), token),
        client.Dispose,
        () =>
        {
            client.Dispose();
            return ValueTask.CompletedTask;
        });

    // A peer can legitimately close before or while Shutdown(Send) runs.
    // shutdown(2) only advertises our end of FIN; read/write streams remain
    // governed by their own stream cancellation and flush contracts.
    private static void ShutdownSend(TcpClient client)
    {
        // Only the two listed exception types are swallowed; any other propagates into the
        // half-close attempt.
        try { client.Client.Shutdown(SocketShutdown.Send); }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
    }
}
