/*
 * Runs one authenticated session through the host bridge. It probes host readiness, connects to
 * the configured loopback port, and pumps bytes both ways between the session stream and the local
 * connection until something ends the bridge. Each wait races the current step against session
 * termination, expiry and caller cancellation, and after each wait those priority outcomes are
 * re-checked before the step's own result is trusted. In cleanup a linked token shared by the
 * expiry wait, the connect attempt and the pump is cancelled, then the attempt, connection and
 * session are aborted and disposed within a time limit. The result is a termination plus a
 * cleanup-clean flag.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
namespace drariZa
{
  /// <summary>Composition root for host readiness, pinned connect, and streaming pump.</summary>
  public sealed class WindowsRdpHostBridgeOwner
  {
    private readonly IWindowsRdpLoopbackConnector connector;
    private readonly WindowsRdpHostBridgeReadiness readiness;
    private readonly WindowsRdpDuplexPump pump;
    private readonly Func<DateTimeOffset> utcNow;
    private readonly TimeSpan cleanupTimeout;

    /// <summary>
    /// Leaves connector and readiness null, so Operational is false and RunDetailedAsync returns
    /// Disabled before it even checks the session.
    /// </summary>
    public WindowsRdpHostBridgeOwner()
    {
      pump = new WindowsRdpDuplexPump();
      utcNow = () => DateTimeOffset.UtcNow;
      cleanupTimeout = TimeSpan.FromSeconds(5);
    }

    public WindowsRdpHostBridgeOwner(
      IWindowsRdpLoopbackConnector? connector,
      WindowsRdpHostBridgeReadiness? readiness,
      WindowsRdpDuplexPump? pump = null,
      Func<DateTimeOffset>? utcNow = null,
      TimeSpan? cleanupTimeout = null)
    {
      this.connector = connector ?? throw new ArgumentNullException(nameof(connector));
      this.readiness = readiness ?? throw new ArgumentNullException(nameof(readiness));
      this.pump = pump ?? new WindowsRdpDuplexPump();
      this.utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
      // The five-second default goes through the same RequireCleanupTimeout check as a supplied
      // timeout.
      this.cleanupTimeout = WindowsRdpBridgeContract.RequireCleanupTimeout(cleanupTimeout ?? TimeSpan.FromSeconds(5));
    }
    public bool Operational { get { return connector != null && readiness != null; } }

    public async Task<WindowsRdpBridgeTermination> RunAsync(
      WindowsRdpAuthenticatedStream session,
      CancellationToken cancellationToken = default)
    {
      // Drops the cleanup flag and keeps only the result's EffectiveTermination.
      return (await RunDetailedAsync(session, cancellationToken)).EffectiveTermination;
    }

    public async Task<WindowsRdpBridgeResult> RunDetailedAsync(
      WindowsRdpAuthenticatedStream session,
      CancellationToken cancellationToken = default)
    {
      // Disabled comes back before the null check, so a disabled owner accepts a null session.
      if (!Operational) return new WindowsRdpBridgeResult(WindowsRdpBridgeTermination.Disabled, true);
      if (session == null) throw new ArgumentNullException(nameof(session));
      // Linked to the caller's token so that cleanup can cancel the expiry wait, connect attempt
      // and pump without cancelling the caller.
      using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
      // Completes when the caller cancels, which gives Task.WhenAny something to wake on;
      // asynchronous continuations keep the awaiting code off the thread that calls Cancel.
      var cancelled = new TaskCompletionSource<WindowsRdpBridgeTermination>(TaskCreationOptions.RunContinuationsAsynchronously);
      using CancellationTokenRegistration cancelRegistration = cancellationToken.Register(
        () => cancelled.TrySetResult(WindowsRdpBridgeTermination.Cancelled));
      Task<WindowsRdpBridgeTermination> expiry = WindowsRdpBridgeContract.WaitForExpiryAsync(
        session.ExpiresAt, utcNow, linked.Token);
      IWindowsRdpLoopbackConnectAttempt? attempt = null;
      WindowsRdpLoopbackConnection? connection = null;
      Task<WindowsRdpBridgeTermination>? pumpTask = null;
      var termination = WindowsRdpBridgeTermination.LocalEndpointUnavailable;
      var cleanupClean = true;
      Exception? failure = null;
      try
      {
        // A session that has already ended, expired or been cancelled wins before any host probing
        // or network work starts.
        if (TryPriority(session, expiry, cancellationToken, out var pre)) termination = pre;
        else
        {
          // Operational is known to be true here, so Probe goes on to read the real signals.
          WindowsRdpHostBridgeReadinessResult host = readiness.Probe(Operational);
          if (!host.Ready)
          {
            // A priority outcome that appeared during the probe still outranks the readiness
            // failure.
            termination = TryPriority(session, expiry, cancellationToken, out var pending)
              ? pending
              : WindowsRdpBridgeTermination.LocalEndpointUnavailable;
          }
          else
          {
            // Ready is only true when Evaluate accepted a port in 1..65535, so this endpoint port
            // is in range.
            var endpoint = WindowsRdpLoopbackEndpoint.Ipv4(host.Signals.ConfiguredPort);
            // A null attempt throws inside the try, and the catch turns it into
            // LocalEndpointUnavailable.
            attempt = connector.BeginConnect(endpoint, linked.Token)
              ?? throw new InvalidOperationException("rdp_bridge_connector_contract");
            // Task.WhenAny does not throw for faulted tasks, so a failed connect is detected by
            // the IsCompletedSuccessfully check below.
            await Task.WhenAny(attempt.Completion, session.Termination, expiry, cancelled.Task);
            if (TryPriority(session, expiry, cancellationToken, out var early)) termination = early;
            else if (!attempt.Completion.IsCompletedSuccessfully)
            {
              termination = WindowsRdpBridgeTermination.LocalEndpointUnavailable;
            }
            else
            {
              // Assigned before the next priority check so that, whatever outcome is chosen,
              // finally still aborts and disposes the connection.
              connection = attempt.TakeConnection();
              if (TryPriority(session, expiry, cancellationToken, out var afterConnect))
              {
                termination = afterConnect;
              }
              else
              {
                pumpTask = pump.RunAsync(
                  session.Stream,
                  connection.Stream,
                  session.BeginCompleteWrites,
                  connection.BeginCompleteWrites,
                  linked.Token);
                await Task.WhenAny(pumpTask, session.Termination, expiry, cancelled.Task);
                // Even when the pump has finished, a priority outcome selected here replaces the
                // pump's own result.
                if (TryPriority(session, expiry, cancellationToken, out var selected))
                {
                  termination = selected;
                }
                else if (pumpTask.IsCompletedSuccessfully) termination = pumpTask.Result;
                else termination = WindowsRdpBridgeTermination.TransportClosed;
              }
            }
          }
        }
      }
      catch
      {
        // Any exception in the main path is absorbed. Before a connection is taken it means the
        // local endpoint was unavailable; after that it means the transport closed.
        termination = TryPriority(session, expiry, cancellationToken, out var selected)
          ? selected
          : connection == null ? WindowsRdpBridgeTermination.LocalEndpointUnavailable : WindowsRdpBridgeTermination.TransportClosed;
      }
      finally
      {
        // Cancelling first stops the expiry wait, any in-flight connect and the pump before
        // resources are torn down.
        linked.Cancel();
        // Each synchronous abort clears cleanupClean when it reports failure, and all aborts run
        // before disposal starts.
        if (attempt != null) cleanupClean &= WindowsRdpBridgeContract.AbortNoThrow(attempt.Abort);
        if (connection != null) cleanupClean &= connection.Abort();
        cleanupClean &= session.Abort();
        // All six cleanup tasks start before any is awaited, so they run concurrently and each is
        // bounded by cleanupTimeout instead of the timeouts adding up.
        Task<bool> connectionDisposal = WindowsRdpBridgeContract.TryDisposeWithinAsync(connection, cleanupTimeout);
        Task<bool> attemptDisposal = WindowsRdpBridgeContract.TryDisposeWithinAsync(attempt, cleanupTimeout);
        Task<bool> sessionDisposal = WindowsRdpBridgeContract.TryDisposeWithinAsync(session, cleanupTimeout);
        Task<bool> pumpObserved = WindowsRdpBridgeContract.ObserveWithinAsync(pumpTask, cleanupTimeout);
        Task<bool> attemptObserved = WindowsRdpBridgeContract.ObserveWithinAsync(attempt?.Completion, cleanupTimeout);
        Task<bool> expiryObserved = WindowsRdpBridgeContract.ObserveWithinAsync(expiry, cleanupTimeout);
        try
        {
          // Every task must report true for cleanup to count as clean; an exception from any of
          // them is kept and rethrown after finally.
          foreach (var clean in await Task.WhenAll(
            connectionDisposal, attemptDisposal, sessionDisposal,
            pumpObserved, attemptObserved, expiryObserved))
          {
            cleanupClean &= clean;
          }
        }
        catch (Exception exception) { failure = exception; }
        // A pump that reported CleanupFailed marks cleanup unclean even when every disposal and
        // observation task reported true.
        if (pumpTask != null &&
          pumpTask.IsCompletedSuccessfully &&
          pumpTask.Result == WindowsRdpBridgeTermination.CleanupFailed)
        {
          cleanupClean = false;
        }
      }
      // Rethrows the cleanup exception with its original stack trace, so in that case the caller
      // gets no result.
      if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
      return new WindowsRdpBridgeResult(termination, cleanupClean);
    }

    /// <summary>
    /// Passes the session, its expiry time, the clock, the expiry task and the caller's token to
    /// TrySelectPriorityTermination, which decides whether one of those outcomes takes precedence.
    /// </summary>
    private bool TryPriority(
      WindowsRdpAuthenticatedStream session,
      Task<WindowsRdpBridgeTermination> expiry,
      CancellationToken cancellationToken,
      out WindowsRdpBridgeTermination termination)
    {
      return WindowsRdpBridgeContract.TrySelectPriorityTermination(
        session, session.ExpiresAt, utcNow, expiry, cancellationToken, out termination);
    }
  }
}
