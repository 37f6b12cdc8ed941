/*
 * Relays bytes in both directions between two distinct read/write streams until both directions
 * finish, one fails, or the caller cancels. Each direction reads into its own buffer and writes it
 * on; at end of input it flushes and runs a half-close of its destination through the supplied
 * callback. When one direction fails or the caller cancels, a shared linked token stops the other,
 * and the join on both directions is bounded by operationJoinTimeout. The result separates clean
 * completion, cancellation, transport failure and failed half-close cleanup, which is detected
 * through a private exception type.
 */
using System.Security.Cryptography;

namespace drariZa;

public sealed class WindowsRdpDuplexPump
{
    /// <summary>
    /// Each direction allocates its own 16 * 1024 = 16384 byte buffer.
    /// </summary>
    public const int BufferSize = 16 * 1024;
    /// <summary>
    /// Bounds the join on both copies after a stop and each dispose or observe of a half-close
    /// attempt.
    /// </summary>
    private readonly TimeSpan operationJoinTimeout;

    public WindowsRdpDuplexPump(TimeSpan? operationJoinTimeout = null)
    {
        this.operationJoinTimeout = WindowsRdpBridgeContract
            .RequireCleanupTimeout(operationJoinTimeout ?? TimeSpan.FromSeconds(5));
    }

    public async Task<WindowsRdpBridgeTermination> RunAsync(
        Stream first,
        Stream second,
        Func<CancellationToken, IWindowsRdpHalfCloseAttempt> beginCompleteFirstWrites,
        Func<CancellationToken, IWindowsRdpHalfCloseAttempt> beginCompleteSecondWrites,
        CancellationToken cancellationToken = default)
    {
        RequireDuplex(first, nameof(first));
        RequireDuplex(second, nameof(second));
        // Passing one stream twice would make both directions read and write the same object.
        if (ReferenceEquals(first, second))
            throw new ArgumentException("rdp_bridge_distinct_streams_required");
        if (beginCompleteFirstWrites is null)
            throw new ArgumentNullException(nameof(beginCompleteFirstWrites));
        if (beginCompleteSecondWrites is null)
            throw new ArgumentNullException(nameof(beginCompleteSecondWrites));
        // Lets the pump stop both copies without cancelling the caller's token.
        using var joined = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Task firstToSecond = CopyAsync(
            first, second, beginCompleteSecondWrites, joined.Token);
        Task secondToFirst = CopyAsync(
            second, first, beginCompleteFirstWrites, joined.Token);
        Task all = Task.WhenAll(firstToSecond, secondToFirst);
        // This infinite delay completes, as cancelled, only when the caller cancels, so it can
        // race the copies.
        Task cancelled = Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken);

        Task firstFinished = await Task.WhenAny(firstToSecond, secondToFirst, cancelled);
        // On caller cancellation, CleanupFailed is returned if the copies miss the join timeout or
        // any half-close cleanup failed; otherwise Cancelled.
        if (firstFinished == cancelled)
        {
            joined.Cancel();
            return (!await WindowsRdpBridgeContract.ObserveWithinAsync(
                    all, operationJoinTimeout) ||
                HasCleanupFailure(firstToSecond, secondToFirst, all))
                ? WindowsRdpBridgeTermination.CleanupFailed
                : WindowsRdpBridgeTermination.Cancelled;
        }
        // A failed direction stops the other; the result is Cancelled only when the caller's token
        // is cancelled, otherwise TransportClosed.
        if (firstFinished.IsFaulted || firstFinished.IsCanceled)
        {
            joined.Cancel();
            if (!await WindowsRdpBridgeContract.ObserveWithinAsync(
                    all, operationJoinTimeout) ||
                HasCleanupFailure(firstToSecond, secondToFirst, all))
                return WindowsRdpBridgeTermination.CleanupFailed;
            return cancellationToken.IsCancellationRequested
                ? WindowsRdpBridgeTermination.Cancelled
                : WindowsRdpBridgeTermination.TransportClosed;
        }
        // One direction ended cleanly, so this waits for the other, still racing caller
        // cancellation; for example, one side has finished sending while the other still sends.
        if (await Task.WhenAny(all, cancelled) != all)
        {
            joined.Cancel();
            return (!await WindowsRdpBridgeContract.ObserveWithinAsync(
                    all, operationJoinTimeout) ||
                HasCleanupFailure(firstToSecond, secondToFirst, all))
                ? WindowsRdpBridgeTermination.CleanupFailed
                : WindowsRdpBridgeTermination.Cancelled;
        }
        try
        {
            // Awaiting the combined task rethrows a failure from either direction.
            await all;
            return WindowsRdpBridgeTermination.Completed;
        }
        catch
        {
            return HasCleanupFailure(firstToSecond, secondToFirst, all)
                ? WindowsRdpBridgeTermination.CleanupFailed
                : cancellationToken.IsCancellationRequested
                ? WindowsRdpBridgeTermination.Cancelled
                : WindowsRdpBridgeTermination.TransportClosed;
        }
        finally
        {
            // Ensures neither copy keeps running after return.
            joined.Cancel();
        }
    }

    private async Task CopyAsync(
        Stream source,
        Stream destination,
        Func<CancellationToken, IWindowsRdpHalfCloseAttempt> beginCompleteDestinationWrites,
        CancellationToken cancellationToken)
    {
        // Zeroed in finally so relayed data does not stay in the buffer whether the copy completes
        // or fails.
        byte[] buffer = new byte[BufferSize];
        try
        {
            while (true)
            {
                int count = await source
                    .ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                // Flush and half-close run only after a zero-byte read; a read or write failure
                // skips them.
                if (count == 0) break;
                await destination
                    .WriteAsync(buffer.AsMemory(0, count), cancellationToken);
            }
            await destination.FlushAsync(cancellationToken);
            await CompleteWritesAsync(
                    beginCompleteDestinationWrites, cancellationToken);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buffer);
        }
    }

    /// <summary>
    /// Waits for a half-close attempt; on failure it aborts, disposes and observes the attempt
    /// within the timeout, throwing HalfCloseCleanupException if any step fails and otherwise
    /// rethrowing the original error; on success finally disposes it.
    /// </summary>
    private async Task CompleteWritesAsync(
        Func<CancellationToken, IWindowsRdpHalfCloseAttempt> begin,
        CancellationToken cancellationToken)
    {
        IWindowsRdpHalfCloseAttempt? attempt = null;
        bool disposed = false;
        try
        {
            // A null attempt throws while attempt is still null, so the catch rethrows without
            // cleanup.
            attempt = begin(cancellationToken) ??
                throw new InvalidOperationException("rdp_bridge_half_close_contract");
            await attempt.Completion.WaitAsync(cancellationToken);
        }
        catch
        {
            if (attempt is not null)
            {
                bool abortClean = WindowsRdpBridgeContract.AbortNoThrow(attempt.Abort);
                Task<bool> disposeCompleted = WindowsRdpBridgeContract
                    .TryDisposeWithinAsync(attempt, operationJoinTimeout);
                Task<bool> completionObserved = WindowsRdpBridgeContract
                    .ObserveWithinAsync(attempt.Completion, operationJoinTimeout);
                bool[] cleanup = await Task.WhenAll(
                    disposeCompleted, completionObserved);
                // Set before the cleanup check so finally does not dispose the attempt a second
                // time.
                disposed = true;
                if (!abortClean || !cleanup[0] || !cleanup[1])
                {
                    throw new HalfCloseCleanupException(
                        "rdp_bridge_half_close_cleanup_failed");
                }
            }
            throw;
        }
        finally
        {
            if (attempt is not null && !disposed)
            {
                if (!await WindowsRdpBridgeContract.TryDisposeWithinAsync(
                        attempt, operationJoinTimeout))
                {
                    throw new HalfCloseCleanupException(
                        "rdp_bridge_half_close_cleanup_failed");
                }
            }
        }
    }

    /// <summary>
    /// Searches every faulted task's flattened exceptions for the private half-close type.
    /// </summary>
    private static bool HasCleanupFailure(params Task[] tasks)
    {
        foreach (Task task in tasks)
        {
            if (!task.IsFaulted || task.Exception is null) continue;
            foreach (Exception exception in task.Exception.Flatten().InnerExceptions)
            {
                if (exception is HalfCloseCleanupException) return true;
            }
        }
        return false;
    }

    private static void RequireDuplex(Stream? stream, string parameterName)
    {
        if (stream is null) throw new ArgumentNullException(parameterName);
        if (!stream.CanRead || !stream.CanWrite)
            throw new ArgumentException("rdp_bridge_duplex_stream_required", parameterName);
    }

    /// <summary>
    /// Private, so only half-close cleanup failures raised in this class are classified as
    /// CleanupFailed.
    /// </summary>
    private sealed class HalfCloseCleanupException : IOException
    {
        internal HalfCloseCleanupException(string message) : base(message)
        {
        }
    }
}
