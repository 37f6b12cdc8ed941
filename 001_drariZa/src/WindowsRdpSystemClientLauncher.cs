/*
 * Starts the Windows Remote Desktop client against a temporary .rdp descriptor file and shuts it
 * down with bounded cleanup. A start attempt runs two stages in order: the descriptor store writes
 * the text to a uniquely named file under the local application data folder, then the process
 * launcher starts mstsc.exe from the system folder with that file's path. Each stage is an attempt
 * object with Completion, Abort, a one-time Take of its result and DisposeAsync. Ownership moves
 * forward by nulling the giver's field under a lock, so the process and the file have one holder
 * at a time. The final session owns both; disposing it ends the process, waits for exit, releases
 * it and deletes the file. Each cleanup wait is capped at five seconds, and steps that don't
 * finish surface as WindowsRdpSystemClientCleanupException.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;

namespace drariZa;

/// <summary>
/// Serves both the private-name launch and the loopback-endpoint launch. Either collaborator can be
/// replaced through the constructor; otherwise the Windows implementations nested below are used.
/// </summary>
public sealed class WindowsRdpSystemClientLauncher : IWindowsRdpSystemClient,
    IWindowsRdpLoopbackSystemClient
{
    private const string NativeClientFileName = "mstsc.exe";
    /// <summary>
    /// Caps each single cleanup wait, such as a process exit, a dispose or a file delete. The waits
    /// are separate, so a full teardown where several steps stall can take several multiples of
    /// five seconds.
    /// </summary>
    private static readonly TimeSpan NativeCleanupTimeout = TimeSpan.FromSeconds(5);
    private readonly IWindowsRdpDescriptorStore descriptorStore;
    private readonly IWindowsRdpNativeProcessLauncher processLauncher;

    public WindowsRdpSystemClientLauncher(
        IWindowsRdpDescriptorStore? descriptorStore = null,
        IWindowsRdpNativeProcessLauncher? processLauncher = null)
    {
        // The default store's constructor throws PlatformNotSupportedException off Windows, so
        // building a launcher without a supplied store fails there.
        this.descriptorStore = descriptorStore ?? new WindowsRdpDescriptorStore();
        this.processLauncher = processLauncher ??
            new WindowsRdpNativeProcessLauncher();
    }

    /// <summary>
    /// Only checks that the client executable exists in the system folder; nothing is started or
    /// probed.
    /// </summary>
    public static bool IsNativeClientAvailable()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        var system = Environment.GetFolderPath(
            Environment.SpecialFolder.System);
        // The whitespace check keeps Path.Combine from producing a bare relative file name when
        // the system folder path comes back blank.
        return !string.IsNullOrWhiteSpace(system) &&
            File.Exists(Path.Combine(system, NativeClientFileName));
    }

    /// <summary>
    /// Whatever RequirePrivateName returns is written verbatim as the host in the full address
    /// line, so any checks it makes happen before the descriptor text exists.
    /// </summary>
    public static string BuildDescriptor(string privateName)
    {
        return BuildDescriptorForAddress(
            WindowsAccessRdpContract.RequirePrivateName(privateName));
    }

    public static string BuildLoopbackDescriptor(
        WindowsRdpLoopbackEndpoint endpoint)
    {
        if (endpoint.Address is null ||
            !System.Net.IPAddress.IsLoopback(endpoint.Address) ||
            endpoint.Port is < 1 or > 65_535)
        {
            throw new ArgumentException(
                "rdp_bridge_loopback_endpoint_invalid",
                nameof(endpoint));
        }
        var host = endpoint.Address.AddressFamily ==
            AddressFamily.InterNetworkV6
            ? $"[{endpoint.Address}]:{endpoint.Port}"
            : $"{endpoint.Address}:{endpoint.Port}";
        return BuildDescriptorForAddress(host);
    }

    /// <summary>
    /// Produces one name:type:value setting per line, joined with CRLF; the trailing empty element
    /// makes the text end with a CRLF. Only the full address line varies. Credential prompting is
    /// on, every redirection switch is 0 and every redirection list is empty.
    /// </summary>
    private static string BuildDescriptorForAddress(string host)
    {
        return string.Join(
            "\r\n",
            "screen mode id:i:2",
            "use multimon:i:0",
            $"full address:s:{host}",
            "prompt for credentials:i:1",
            "authentication level:i:2",
            "enablecredsspsupport:i:1",
            "redirectclipboard:i:0",
            "redirectprinters:i:0",
            "redirectcomports:i:0",
            "redirectsmartcards:i:0",
            "redirectwebauthn:i:0",
            "drivestoredirect:s:",
            "devicestoredirect:s:",
            "camerastoredirect:s:",
            "gatewayusagemethod:i:0",
            string.Empty);
    }

    /// <summary>
    /// Completes only after the started client process exits. If the token is cancelled first, it
    /// ends the process and rethrows the cancellation after cleanup.
    /// </summary>
    public async Task LaunchAsync(
        string privateName,
        CancellationToken cancellationToken = default)
    {
        await LaunchDescriptorAsync(BuildDescriptor(privateName), cancellationToken);
    }

    /// <summary>
    /// Returns immediately while the start runs in the background. The caller awaits Completion,
    /// calls TakeSession once and must dispose the attempt. An invalid endpoint throws here
    /// synchronously, before any file or process exists.
    /// </summary>
    public IWindowsRdpLoopbackClientStartAttempt BeginLoopback(
        WindowsRdpLoopbackEndpoint endpoint,
        CancellationToken cancellationToken = default)
    {
        var descriptor = BuildLoopbackDescriptor(endpoint);
        return new WindowsRdpLoopbackClientStartAttempt(
            descriptorStore,
            processLauncher,
            descriptor,
            cancellationToken);
    }

    /// <summary>
    /// Reuses the start attempt for the private-name path and then drives the taken session to exit
    /// itself.
    /// </summary>
    private async Task LaunchDescriptorAsync(
        string descriptor,
        CancellationToken cancellationToken)
    {
        var attempt = new WindowsRdpLoopbackClientStartAttempt(
            descriptorStore,
            processLauncher,
            descriptor,
            cancellationToken);
        try
        {
            await attempt.Completion;
            // Taking the session empties the attempt's field, so the attempt's later DisposeAsync
            // and Abort no longer reach the running client; from here this method alone must end
            // it.
            var session = attempt.TakeOwnedSession();
            try
            {
                try
                {
                    // The caller's token also aborted the attempt through its registration, but
                    // that Abort no longer sees the taken session. The explicit session.Abort
                    // below is therefore what ends the client on cancellation.
                    await session.WaitForExitAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                    when (cancellationToken.IsCancellationRequested)
                {
                    session.Abort();
                    throw;
                }
            }
            finally
            {
                // Runs after a normal exit as well. Killing an exited process is skipped, and this
                // is where the descriptor file is deleted.
                await session.DisposeAsync();
            }
        }
        finally
        {
            // Runs even when Completion failed, so an aborted or failed start is still torn down.
            // A cleanup exception thrown here replaces any exception already propagating.
            await attempt.DisposeAsync();
        }
    }

    /// <summary>
    /// Returns true only when the task finishes successfully within the cleanup window. A fault, a
    /// cancellation and a timeout all yield false, and nothing is thrown.
    /// </summary>
    private static async Task<bool> ObserveWithinAsync(Task task)
    {
        try
        {
            await task.WaitAsync(NativeCleanupTimeout).ConfigureAwait(true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    // Terminate only the exact mstsc process object owned by this attempt.
    // There is no native-process-name fallback that could stop a user-owned
    // full-mode RDP client. Exit is observed by the exact process's Completion
    // Task and must fit the same bounded startup cleanup window.
    private static void KillExactProcess(Process process)
    {
        // entireProcessTree false ends only this process; any child processes it created are left
        // running.
        if (!process.HasExited)
        {
            process.Kill(entireProcessTree: false);
        }
    }

    /// <summary>
    /// Unlike ObserveWithinAsync, any final state counts, whether success, fault or cancellation.
    /// An aborted or failed start still reports as stopped; only a task still running after the
    /// window returns false, because IsCompleted is read after the catch.
    /// </summary>
    private static async Task<bool> ObserveCompletedWithinAsync(Task task)
    {
        try
        {
            await task.WaitAsync(NativeCleanupTimeout).ConfigureAwait(true);
            return true;
        }
        catch
        {
            return task.IsCompleted;
        }
    }

    /// <summary>
    /// Only the cleanup exception type marks a start as unclean. Plain cancellation or ordinary
    /// start errors return false, so DisposeAsync does not rethrow them.
    /// </summary>
    private static bool HasCleanupFailure(Task task)
    {
        if (!task.IsFaulted || task.Exception is null)
        {
            return false;
        }
        // Flatten looks through nested AggregateExceptions, so a cleanup exception wrapped at any
        // depth is still found.
        foreach (var exception in task.Exception.Flatten().InnerExceptions)
        {
            if (exception is WindowsRdpSystemClientCleanupException)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The store's synchronous rejection of a foreign path, a faulted delete and a delete that
    /// outlasts the window all return false rather than throwing.
    /// </summary>
    private static async Task<bool> DeleteWithinAsync(
        IWindowsRdpDescriptorStore store,
        string path)
    {
        try
        {
            await store.DeleteAsync(path)
                .WaitAsync(NativeCleanupTimeout);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Drives the two start stages and holds the resulting session until it is taken or disposed.
    /// The aborted, disposed and taken fields are 0/1 flags, each flipped once with
    /// Interlocked.Exchange. The gate guards the three reference fields that Abort,
    /// TakeOwnedSession, DisposeAsync and StartAsync all touch.
    /// </summary>
    private sealed class WindowsRdpLoopbackClientStartAttempt :
        IWindowsRdpLoopbackClientStartAttempt
    {
        private readonly IWindowsRdpDescriptorStore descriptorStore;
        private readonly IWindowsRdpNativeProcessLauncher processLauncher;
        private readonly CancellationTokenSource startCancellation;
        private readonly CancellationTokenRegistration cancellationRegistration;
        private readonly object gate = new();
        /// <summary>
        /// Hold the stage attempt currently in flight so that Abort on another thread can reach it.
        /// StartAsync sets them through Install and empties them through Clear.
        /// </summary>
        private IWindowsRdpDescriptorCreateAttempt? descriptorAttempt;
        private IWindowsRdpNativeProcessStartAttempt? processAttempt;
        private WindowsRdpLoopbackClientSession? session;
        private int aborted;
        private int disposed;
        private int taken;

        internal WindowsRdpLoopbackClientStartAttempt(
            IWindowsRdpDescriptorStore descriptorStore,
            IWindowsRdpNativeProcessLauncher processLauncher,
            string descriptor,
            CancellationToken cancellationToken)
        {
            this.descriptorStore = descriptorStore;
            this.processLauncher = processLauncher;
            // The linked source lets Abort cancel the stages without cancelling the caller's own
            // token.
            startCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken);
            // If the caller's token is already cancelled, Register runs Abort right here, before
            // StartAsync starts. The start then sees the aborted flag and a cancelled token from
            // its very first stage.
            cancellationRegistration = cancellationToken.Register(Abort);
            // StartAsync runs on this thread until its first await, so BeginCreate and any
            // synchronous throw from it happen inside this constructor's call. A synchronous throw
            // is still captured in Completion.
            Completion = StartAsync(descriptor, startCancellation.Token);
        }

        public Task Completion { get; }

        public IWindowsRdpLoopbackClientSession TakeSession() =>
            TakeOwnedSession();

        /// <summary>
        /// Allowed only after a successful start, and only once. The abort check comes before the
        /// taken flag, so an aborted attempt reports "aborted" without consuming the take. Once
        /// taken, a second call reports "taken" even if the first call found no session.
        /// </summary>
        internal WindowsRdpLoopbackClientSession TakeOwnedSession()
        {
            if (!Completion.IsCompletedSuccessfully)
            {
                throw new InvalidOperationException(
                    "rdp_system_client_start_incomplete");
            }
            lock (gate)
            {
                if (Volatile.Read(ref aborted) != 0)
                {
                    throw new InvalidOperationException(
                        "rdp_system_client_start_aborted");
                }
                if (Interlocked.Exchange(ref taken, 1) != 0)
                {
                    throw new InvalidOperationException(
                        "rdp_system_client_session_taken");
                }
                var owned = session;
                if (owned is null)
                {
                    throw new InvalidOperationException(
                        "rdp_system_client_session_unavailable");
                }
                session = null;
                return owned;
            }
        }

        /// <summary>
        /// The first call wins. It cancels the stage token, snapshots the in-flight objects under
        /// the gate and then aborts them outside the lock. Each call is wrapped so one throwing
        /// target doesn't skip the rest. Abort never waits for anything; DisposeAsync does the
        /// waiting.
        /// </summary>
        public void Abort()
        {
            if (Interlocked.Exchange(ref aborted, 1) != 0)
            {
                return;
            }
            try
            {
                // Cancelling runs the callbacks registered on the linked token, including each
                // stage attempt's own Abort. Any exception from them is swallowed here.
                startCancellation.Cancel();
            }
            catch
            {
            }
            WindowsRdpLoopbackClientSession? owned;
            IWindowsRdpDescriptorCreateAttempt? activeDescriptor;
            IWindowsRdpNativeProcessStartAttempt? activeProcess;
            // Because aborted is set before this lock is taken, any object published by Install
            // after this snapshot is caught by Install's own flag check instead.
            lock (gate)
            {
                owned = session;
                activeDescriptor = descriptorAttempt;
                activeProcess = processAttempt;
            }
            try
            {
                activeDescriptor?.Abort();
            }
            catch
            {
            }
            try
            {
                activeProcess?.Abort();
            }
            catch
            {
            }
            try
            {
                owned?.Abort();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Aborts, waits up to the window for StartAsync to finish and then disposes a session
        /// nobody took. A session already taken by the caller is left alone. After that it releases
        /// the token resources and reports a failure only for cleanup problems, not for a cancelled
        /// or failed start.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }
            Abort();
            // completionStopped is false only if StartAsync is still running after five seconds.
            // completionClean is false only if StartAsync ended with the cleanup exception type.
            var completionStopped = await ObserveCompletedWithinAsync(Completion);
            var completionClean = !HasCleanupFailure(Completion);
            WindowsRdpLoopbackClientSession? owned;
            lock (gate)
            {
                owned = session;
                session = null;
            }
            Exception? cleanupFailure = null;
            // A session is present only when the start succeeded and TakeOwnedSession was never
            // called.
            if (owned is not null)
            {
                try
                {
                    await owned.DisposeAsync();
                }
                catch
                {
                    cleanupFailure = new InvalidOperationException(
                        "rdp_system_client_cleanup_failed");
                }
            }
            // Disposing the registration after Abort means a cancellation arriving later no longer
            // calls into this disposed attempt.
            cancellationRegistration.Dispose();
            startCancellation.Dispose();
            // A session dispose failure, an InvalidOperationException, takes precedence through
            // ??=. For example, if both the session dispose throws and Completion timed out, the
            // InvalidOperationException is what gets thrown.
            if (!completionStopped || !completionClean)
            {
                cleanupFailure ??= new WindowsRdpSystemClientCleanupException(
                    "rdp_system_client_cleanup_failed");
            }
            if (cleanupFailure is not null)
            {
                throw cleanupFailure;
            }
        }

        /// <summary>
        /// Stages the start as: create the descriptor file, take its path, dispose the create
        /// attempt, start the process, take it, dispose the start attempt, then build and install
        /// the session. Every cancellation check sits between stages, so an abort stops the chain
        /// at the next boundary.
        /// </summary>
        private async Task StartAsync(
            string descriptor,
            CancellationToken cancellationToken)
        {
            // These locals track what this method owns but has not yet handed on, so the catch
            // block knows exactly what to tear down.
            string? descriptorPath = null;
            IWindowsRdpNativeProcess? loosenedProcess = null;
            IWindowsRdpDescriptorCreateAttempt? loosenedDescriptorAttempt = null;
            IWindowsRdpNativeProcessStartAttempt? loosenedProcessAttempt = null;
            try
            {
                // A null result from a replaced store is treated as a broken contract rather than
                // passed on.
                var descriptorCreateAttempt = descriptorStore.BeginCreate(
                    descriptor,
                    cancellationToken) ??
                    throw new InvalidOperationException(
                        "rdp_descriptor_create_contract");
                loosenedDescriptorAttempt = descriptorCreateAttempt;
                // Install publishes the attempt under the gate and reports whether Abort already
                // ran. If it did, Abort's snapshot missed this attempt, so it is aborted here
                // instead.
                if (Install(descriptorCreateAttempt))
                {
                    descriptorCreateAttempt.Abort();
                }
                // Throws TaskCanceledException once the stage is aborted. A write error surfaces
                // here too, and both are handled by the catch below.
                await descriptorCreateAttempt.Completion;
                cancellationToken.ThrowIfCancellationRequested();
                // Taking the path empties it in the create attempt, so that attempt's DisposeAsync
                // no longer deletes the file; the path is now owned by this method.
                descriptorPath = descriptorCreateAttempt.TakePath();
                if (string.IsNullOrWhiteSpace(descriptorPath))
                {
                    throw new InvalidOperationException(
                        "rdp_descriptor_create_contract");
                }
                // Cleared before disposal so that a concurrent Abort no longer reaches a finished
                // stage.
                Clear(descriptorCreateAttempt);
                try
                {
                    // A dispose that throws or exceeds five seconds becomes a cleanup exception.
                    // The catch then still deletes descriptorPath, and disposing the attempt again
                    // there is a no-op because of its disposed flag.
                    await descriptorCreateAttempt.DisposeAsync()
                        .AsTask()
                        .WaitAsync(NativeCleanupTimeout);
                }
                catch
                {
                    throw new WindowsRdpSystemClientCleanupException(
                        "rdp_descriptor_cleanup_failed");
                }
                // Nulled only after a clean dispose, so the catch doesn't wait on this attempt a
                // second time.
                loosenedDescriptorAttempt = null;
                cancellationToken.ThrowIfCancellationRequested();

                // The process stage follows the same begin, install, await, take, clear and
                // dispose pattern as the descriptor stage.
                var processStartAttempt = processLauncher.BeginStart(
                    descriptorPath,
                    cancellationToken) ??
                    throw new InvalidOperationException(
                        "rdp_system_client_start_contract");
                loosenedProcessAttempt = processStartAttempt;
                if (Install(processStartAttempt))
                {
                    processStartAttempt.Abort();
                }
                await processStartAttempt.Completion;
                cancellationToken.ThrowIfCancellationRequested();
                // Taking the process empties it in the start attempt, so that attempt's disposal
                // no longer kills it; loosenedProcess now marks it as this method's to clean up.
                var process = processStartAttempt.TakeProcess() ??
                    throw new InvalidOperationException(
                        "rdp_system_client_start_contract");
                loosenedProcess = process;
                Clear(processStartAttempt);
                try
                {
                    await processStartAttempt.DisposeAsync()
                        .AsTask()
                        .WaitAsync(NativeCleanupTimeout);
                }
                catch
                {
                    throw new WindowsRdpSystemClientCleanupException(
                        "rdp_system_client_cleanup_failed");
                }
                loosenedProcessAttempt = null;
                cancellationToken.ThrowIfCancellationRequested();
                // The session constructor only stores references, so ownership of both the process
                // and the path moves to it with no chance of a throw in between.
                var owned = new WindowsRdpLoopbackClientSession(
                    process,
                    descriptorStore,
                    descriptorPath);
                // From here the catch cleans neither the process nor the file directly; the
                // session owns them.
                loosenedProcess = null;
                descriptorPath = null;
                bool installed;
                lock (gate)
                {
                    // Both the flag and the token are checked under the gate. If Abort ran after
                    // the process started, its snapshot could not see this session, so the session
                    // is never published and is torn down here instead.
                    if (Volatile.Read(ref aborted) == 0 &&
                        !cancellationToken.IsCancellationRequested)
                    {
                        session = owned;
                        installed = true;
                    }
                    else
                    {
                        installed = false;
                    }
                }
                // An uninstalled session is aborted and fully disposed, which kills the process,
                // waits for exit and deletes the file. A clean teardown ends as
                // OperationCanceledException, leaving Completion Canceled; a failed one ends as
                // the cleanup exception. Both pass through the catch with nothing loose left.
                if (!installed)
                {
                    owned.Abort();
                    if (!await ObserveDisposeAsync(owned))
                    {
                        throw new WindowsRdpSystemClientCleanupException(
                            "rdp_system_client_cleanup_failed");
                    }
                    throw new OperationCanceledException(
                        "rdp_system_client_start_aborted", cancellationToken);
                }
            }
            catch (Exception exception)
            {
                // Only fields still pointing at this method's loose attempts are emptied, so a
                // later Abort doesn't call into objects that are being disposed.
                lock (gate)
                {
                    if (ReferenceEquals(descriptorAttempt,
                        loosenedDescriptorAttempt))
                    {
                        descriptorAttempt = null;
                    }
                    if (ReferenceEquals(processAttempt, loosenedProcessAttempt))
                    {
                        processAttempt = null;
                    }
                }
                // The process is ended and the file deleted before the stage attempts are
                // disposed. If any step fails or times out, the cleanup exception replaces the
                // original error.
                var loosenedCleanupOk = await CleanupLooseAsync(
                    loosenedProcess,
                    descriptorStore,
                    descriptorPath);
                var descriptorAttemptStopped = await ObserveDisposeAsync(
                    loosenedDescriptorAttempt);
                var processAttemptStopped = await ObserveDisposeAsync(
                    loosenedProcessAttempt);
                if (!descriptorAttemptStopped ||
                    !processAttemptStopped ||
                    !loosenedCleanupOk)
                {
                    throw new WindowsRdpSystemClientCleanupException(
                        "rdp_system_client_cleanup_failed");
                }
                // Rethrowing through ExceptionDispatchInfo keeps the original stack trace. A
                // cancellation still leaves Completion Canceled, and any other error leaves it
                // Faulted.
                ExceptionDispatchInfo.Capture(exception).Throw();
            }
        }

        /// <summary>
        /// Publishing and reading the flag under the same lock as Abort's snapshot means either
        /// Abort sees the attempt or this call sees the flag, so an abort is never lost. The
        /// overload below applies the same rule to the process stage.
        /// </summary>
        private bool Install(IWindowsRdpDescriptorCreateAttempt value)
        {
            lock (gate)
            {
                descriptorAttempt = value;
                return Volatile.Read(ref aborted) != 0;
            }
        }

        private bool Install(IWindowsRdpNativeProcessStartAttempt value)
        {
            lock (gate)
            {
                processAttempt = value;
                return Volatile.Read(ref aborted) != 0;
            }
        }

        /// <summary>
        /// Empties the field only if it still holds this exact instance; a null argument does
        /// nothing.
        /// </summary>
        private void Clear(IWindowsRdpDescriptorCreateAttempt? value)
        {
            if (value is null)
            {
                return;
            }
            lock (gate)
            {
                if (ReferenceEquals(descriptorAttempt, value))
                {
                    descriptorAttempt = null;
                }
            }
        }

        private void Clear(IWindowsRdpNativeProcessStartAttempt? value)
        {
            if (value is null)
            {
                return;
            }
            lock (gate)
            {
                if (ReferenceEquals(processAttempt, value))
                {
                    processAttempt = null;
                }
            }
        }

        /// <summary>
        /// Keeps going after a step fails and returns the AND of every step. For example, a kill
        /// that throws, followed by an observed exit, a clean dispose and a clean delete, still
        /// returns false.
        /// </summary>
        private static async Task<bool> CleanupLooseAsync(
            IWindowsRdpNativeProcess? process,
            IWindowsRdpDescriptorStore store,
            string? descriptorPath)
        {
            var cleanupOk = true;
            if (process is not null)
            {
                try
                {
                    process.Abort();
                }
                catch
                {
                    cleanupOk = false;
                }
                // Waits at most five seconds for the process to exit, whether or not the kill call
                // succeeded.
                cleanupOk &= await ObserveWithinAsync(process.Completion);
                try
                {
                    await process.DisposeAsync()
                        .AsTask()
                        .WaitAsync(NativeCleanupTimeout);
                }
                catch
                {
                    cleanupOk = false;
                }
            }

            if (descriptorPath is not null)
            {
                cleanupOk &= await DeleteWithinAsync(store, descriptorPath);
            }
            return cleanupOk;
        }

        /// <summary>
        /// A null value counts as success. Otherwise the dispose must finish within the cleanup
        /// window, and any throw or timeout returns false.
        /// </summary>
        private static async Task<bool> ObserveDisposeAsync(
            IAsyncDisposable? value)
        {
            if (value is null)
            {
                return true;
            }
            try
            {
                await value.DisposeAsync()
                    .AsTask()
                    .WaitAsync(NativeCleanupTimeout);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The session owns the running process and its descriptor file from successful start until
    /// disposal.
    /// </summary>
    private sealed class WindowsRdpLoopbackClientSession :
        IWindowsRdpLoopbackClientSession
    {
        private readonly IWindowsRdpNativeProcess process;
        private readonly IWindowsRdpDescriptorStore descriptorStore;
        private readonly string descriptorPath;
        private int disposed;

        internal WindowsRdpLoopbackClientSession(
            IWindowsRdpNativeProcess process,
            IWindowsRdpDescriptorStore descriptorStore,
            string descriptorPath)
        {
            this.process = process;
            this.descriptorStore = descriptorStore;
            this.descriptorPath = descriptorPath;
        }

        /// <summary>
        /// Both values are read straight from the wrapped process. Completion completes when the
        /// process exits, whoever is waiting on it.
        /// </summary>
        public int ProcessId => process.ProcessId;

        public Task Completion => process.Completion;

        /// <summary>
        /// Only ends the process; the descriptor file stays on disk until DisposeAsync runs.
        /// </summary>
        public void Abort()
        {
            process.Abort();
        }

        internal Task WaitForExitAsync(CancellationToken cancellationToken)
        {
            return process.WaitForExitAsync(cancellationToken);
        }

        /// <summary>
        /// Runs every step even after one fails: end the process, wait up to five seconds for exit,
        /// dispose the wrapper, then delete the file. Only the first failure is kept and thrown, as
        /// InvalidOperationException.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }
            Exception? cleanupFailure = null;
            try
            {
                // When the process was already aborted, the wrapper's Abort returns at once
                // because its request flag is already set.
                process.Abort();
            }
            catch
            {
                cleanupFailure = new InvalidOperationException(
                    "rdp_system_client_cleanup_failed");
            }
            try
            {
                if (!await ObserveWithinAsync(process.Completion) &&
                    cleanupFailure is null)
                {
                    cleanupFailure = new InvalidOperationException(
                        "rdp_system_client_cleanup_failed");
                }
            }
            catch
            {
                cleanupFailure ??= new InvalidOperationException(
                    "rdp_system_client_cleanup_failed");
            }
            try
            {
                await process.DisposeAsync()
                    .AsTask()
                    .WaitAsync(NativeCleanupTimeout);
            }
            catch
            {
                cleanupFailure ??= new InvalidOperationException(
                    "rdp_system_client_cleanup_failed");
            }
            try
            {
                // The file is removed only after the exit wait and the wrapper dispose have run.
                // DeleteWithinAsync reports a delete failure by returning false.
                if (!await DeleteWithinAsync(descriptorStore, descriptorPath) &&
                    cleanupFailure is null)
                {
                    cleanupFailure = new InvalidOperationException(
                        "rdp_system_client_cleanup_failed");
                }
            }
            catch
            {
                cleanupFailure ??= new InvalidOperationException(
                    "rdp_system_client_cleanup_failed");
            }
            if (cleanupFailure is not null)
            {
                throw cleanupFailure;
            }
        }
    }

    /// <summary>
    /// Restricts creation and deletion to files under LocalApplicationData\drariZa\rdp-launch.
    /// Construction throws off Windows.
    /// </summary>
    private sealed class WindowsRdpDescriptorStore : IWindowsRdpDescriptorStore
    {
        private readonly string root;
        private readonly string rootPrefix;

        public WindowsRdpDescriptorStore()
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException(
                    "rdp_system_client_windows_required");
            }
            root = Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "drariZa", "rdp-launch"));
            // The trailing separator stops sibling folders from matching the prefix. For example,
            // "...\rdp-launch-old\a.rdp" fails because the prefix demands "...\rdp-launch\".
            rootPrefix = root.EndsWith(Path.DirectorySeparatorChar)
                ? root
                : root + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Empty or whitespace descriptor text is rejected synchronously, before any worker or file
        /// exists.
        /// </summary>
        public IWindowsRdpDescriptorCreateAttempt BeginCreate(
            string descriptor,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(descriptor))
            {
                throw new ArgumentException(
                    "rdp_descriptor_missing", nameof(descriptor));
            }
            return new WindowsRdpDescriptorCreateAttempt(
                this,
                descriptor,
                cancellationToken);
        }

        /// <summary>
        /// The path is normalized first, so relative segments can't step outside the root. The
        /// prefix and .rdp checks throw synchronously instead of returning a faulted task, and both
        /// comparisons ignore case.
        /// </summary>
        public Task DeleteAsync(string path)
        {
            var ownedPath = Path.GetFullPath(path);
            if (!ownedPath.StartsWith(rootPrefix,
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetExtension(ownedPath), ".rdp",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "rdp_descriptor_path_not_owned");
            }
            // Deletion runs on a pool thread, and an already-missing file counts as success.
            return Task.Run(() =>
            {
                if (File.Exists(ownedPath))
                {
                    File.Delete(ownedPath);
                }
            });
        }

        /// <summary>
        /// Writes the descriptor file on a background worker. Completion comes from a separate
        /// completion source, so Abort can cancel it at once while the worker goes on to finish and
        /// clean up. The worker Task is what DisposeAsync waits on.
        /// </summary>
        private sealed class WindowsRdpDescriptorCreateAttempt :
            IWindowsRdpDescriptorCreateAttempt
        {
            private readonly WindowsRdpDescriptorStore store;
            private readonly CancellationTokenSource cancellation;
            private readonly CancellationTokenRegistration cancellationRegistration;
            private readonly object gate = new();
            /// <summary>
            /// RunContinuationsAsynchronously keeps awaiters of Completion from running inline on
            /// the thread that calls TrySet*, whether that is Abort or the worker.
            /// </summary>
            private readonly TaskCompletionSource<bool> completion =
                new(TaskCreationOptions.RunContinuationsAsynchronously);
            private readonly Task worker;
            /// <summary>
            /// The stream currently being written, published under the gate so that Abort can
            /// dispose it and make a pending write fail.
            /// </summary>
            private FileStream? activeOutput;
            private string? createdPath;
            private int aborted;
            private int disposed;
            private int taken;

            internal WindowsRdpDescriptorCreateAttempt(
                WindowsRdpDescriptorStore store,
                string descriptor,
                CancellationToken cancellationToken)
            {
                this.store = store;
                cancellation = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken);
                Completion = completion.Task;
                // Completion is assigned before Register. An already-cancelled token then runs
                // Abort here, which sets aborted before the worker starts, so the worker's first
                // check rejects the attempt.
                cancellationRegistration = cancellationToken.Register(Abort);
                // Task.Run keeps the directory creation and the file open off the caller's thread.
                worker = Task.Run(() => RunAsync(descriptor, cancellation.Token));
            }

            public Task Completion { get; }

            /// <summary>
            /// Moves the path out only once, after success and only if not aborted. Once it is
            /// taken, this attempt's DisposeAsync no longer deletes the file.
            /// </summary>
            public string TakePath()
            {
                if (!Completion.IsCompletedSuccessfully)
                {
                    throw new InvalidOperationException(
                        "rdp_descriptor_create_incomplete");
                }
                lock (gate)
                {
                    if (Volatile.Read(ref aborted) != 0)
                    {
                        throw new InvalidOperationException(
                            "rdp_descriptor_create_aborted");
                    }
                    if (Interlocked.Exchange(ref taken, 1) != 0)
                    {
                        throw new InvalidOperationException(
                            "rdp_descriptor_path_taken");
                    }
                    var path = createdPath;
                    if (path is null)
                    {
                        throw new InvalidOperationException(
                            "rdp_descriptor_create_unavailable");
                    }
                    createdPath = null;
                    return path;
                }
            }

            /// <summary>
            /// Cancels Completion immediately, without waiting for the worker, and disposes any
            /// open stream so an in-flight write fails. Any file already created is deleted later,
            /// by the worker's tail or by DisposeAsync.
            /// </summary>
            public void Abort()
            {
                if (Interlocked.Exchange(ref aborted, 1) != 0)
                {
                    return;
                }
                try
                {
                    cancellation.Cancel();
                }
                catch
                {
                }
                // A token built as already cancelled, so awaiters of Completion get
                // TaskCanceledException.
                completion.TrySetCanceled(new CancellationToken(true));
                FileStream? output;
                lock (gate)
                {
                    output = activeOutput;
                }
                try
                {
                    output?.Dispose();
                }
                catch
                {
                }
            }

            /// <summary>
            /// Aborts, waits up to five seconds for the worker, then reclaims and deletes a path
            /// that was created but never taken. The worker's tail reads the same field under the
            /// gate, so only one of them gets the path.
            /// </summary>
            public async ValueTask DisposeAsync()
            {
                if (Interlocked.Exchange(ref disposed, 1) != 0)
                {
                    return;
                }
                Abort();
                var workerStopped = await ObserveWithinAsync(worker);
                // RunAsync catches everything from its main block, so the worker faults only when
                // its tail delete failed. A worker still running after the window also counts as
                // unclean.
                var workerClean = workerStopped && worker.IsCompletedSuccessfully;
                string? path;
                lock (gate)
                {
                    path = createdPath;
                    createdPath = null;
                }
                cancellationRegistration.Dispose();
                cancellation.Dispose();
                // A path already handed out by TakePath is null here and is left alone.
                if (path is not null &&
                    !await DeleteWithinAsync(store, path))
                {
                    throw new WindowsRdpSystemClientCleanupException(
                        "rdp_descriptor_cleanup_failed");
                }
                if (!workerClean)
                {
                    throw new WindowsRdpSystemClientCleanupException(
                        "rdp_descriptor_cleanup_failed");
                }
            }

            /// <summary>
            /// Routes the outcome: success only if the path was installed while not aborted or
            /// disposed. Any error while aborted becomes Canceled, and an error otherwise becomes a
            /// fault with the real exception. TrySet* lets whichever of Abort or the worker comes
            /// first decide.
            /// </summary>
            private async Task RunAsync(
                string descriptor,
                CancellationToken cancellationToken)
            {
                string? created = null;
                try
                {
                    if (Volatile.Read(ref aborted) != 0)
                    {
                        throw new OperationCanceledException(
                            "rdp_descriptor_create_aborted", cancellationToken);
                    }
                    created = await CreatePathAsync(descriptor, cancellationToken);
                    var installed = false;
                    // If Abort or DisposeAsync ran during creation, the path is not published; it
                    // stays in created and is deleted by the tail below.
                    lock (gate)
                    {
                        if (Volatile.Read(ref aborted) == 0 &&
                            Volatile.Read(ref disposed) == 0)
                        {
                            createdPath = created;
                            created = null;
                            installed = true;
                        }
                    }
                    if (!installed)
                    {
                        throw new OperationCanceledException(
                            "rdp_descriptor_create_aborted", cancellationToken);
                    }
                    completion.TrySetResult(true);
                }
                catch (Exception exception)
                {
                    if (Volatile.Read(ref aborted) != 0)
                    {
                        completion.TrySetCanceled(new CancellationToken(true));
                    }
                    else
                    {
                        completion.TrySetException(exception);
                    }
                }

                // The tail reclaims a path that was published but caught by a later abort or
                // dispose before being taken. On a plain success with no abort, pathToDelete stays
                // null and nothing is deleted.
                var pathToDelete = created;
                lock (gate)
                {
                    if (Volatile.Read(ref aborted) != 0 ||
                        Volatile.Read(ref disposed) != 0)
                    {
                        if (createdPath is not null)
                        {
                            pathToDelete = createdPath;
                            createdPath = null;
                        }
                    }
                }
                if (pathToDelete is not null)
                {
                    if (!await DeleteWithinAsync(store, pathToDelete))
                    {
                        throw new WindowsRdpSystemClientCleanupException(
                            "rdp_descriptor_cleanup_failed");
                    }
                }
            }

            /// <summary>
            /// Creates a new file, writes the text, then closes and returns its path. On any
            /// failure or abort it disposes the stream, deletes the partial file and rethrows.
            /// </summary>
            private async Task<string> CreatePathAsync(
                string descriptor,
                CancellationToken cancellationToken)
            {
                // Encoding.Unicode.GetBytes yields little-endian UTF-16 bytes with no byte-order
                // mark.
                var bytes = Encoding.Unicode.GetBytes(descriptor);
                string? path = null;
                FileStream? output = null;
                Exception? failure = null;
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Directory.CreateDirectory(store.root);
                    // "N" formats the GUID as 32 hex digits without hyphens, giving names like
                    // session-<32 hex>.rdp in the root.
                    path = Path.Combine(store.root, "session-" + Guid.NewGuid().ToString("N") + ".rdp");
                    // CreateNew makes the open fail rather than overwrite if the name already
                    // exists. FileShare.None keeps other opens out while writing, and WriteThrough
                    // asks the OS to write through its cache.
                    output = new FileStream(
                        path,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None,
                        bufferSize: 4096,
                        options: FileOptions.Asynchronous | FileOptions.WriteThrough);
                    // Publish-then-check mirrors Install: either Abort sees this stream and
                    // disposes it, or this flag check sees the abort and AbortOutput throws.
                    lock (gate)
                    {
                        activeOutput = output;
                    }
                    if (Volatile.Read(ref aborted) != 0)
                    {
                        AbortOutput(output, cancellationToken);
                    }
                    await output.WriteAsync(bytes.AsMemory(0, bytes.Length), cancellationToken);
                    await output.FlushAsync(cancellationToken);
                    // The stream is closed and unpublished before the final abort check, and
                    // output is nulled so the finally doesn't dispose it again.
                    await output.DisposeAsync();
                    output = null;
                    lock (gate)
                    {
                        activeOutput = null;
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    if (Volatile.Read(ref aborted) != 0)
                    {
                        throw new OperationCanceledException(
                            "rdp_descriptor_create_aborted", cancellationToken);
                    }
                    // Nulling path tells the finally block that the file is now the caller's and
                    // must not be deleted.
                    var created = path;
                    path = null;
                    return created!;
                }
                catch (Exception exception)
                {
                    failure = exception;
                }
                finally
                {
                    // On every exit the finally unpublishes the stream, disposes any leftover one,
                    // zeroes the encoded bytes, deletes a partial file and rethrows. A failed
                    // delete throws the cleanup exception in place of the original error.
                    lock (gate)
                    {
                        if (ReferenceEquals(activeOutput, output))
                        {
                            activeOutput = null;
                        }
                    }
                    if (output is not null)
                    {
                        try
                        {
                            await output.DisposeAsync();
                        }
                        catch
                        {
                        }
                    }
                    // Overwrites the encoded copy of the descriptor text with zeros on every exit
                    // path.
                    CryptographicOperations.ZeroMemory(bytes);
                    if (path is not null)
                    {
                        if (!await DeleteWithinAsync(store, path))
                        {
                            throw new WindowsRdpSystemClientCleanupException(
                                "rdp_descriptor_cleanup_failed");
                        }
                    }
                    if (failure is not null)
                    {
                        ExceptionDispatchInfo.Capture(failure).Throw();
                    }
                }
                // No path reaches this line: the try either returns or records a failure that the
                // finally rethrows.
                return null!;
            }

            /// <summary>
            /// Always throws, after disposing the stream, so its callers always leave the write
            /// path.
            /// </summary>
            private static void AbortOutput(
                FileStream output,
                CancellationToken cancellationToken)
            {
                try
                {
                    output.Dispose();
                }
                catch
                {
                }
                throw new OperationCanceledException(
                    "rdp_descriptor_create_aborted", cancellationToken);
            }
        }
    }

    /// <summary>
    /// Wraps each synchronous process start in an attempt object that runs on a pool thread.
    /// </summary>
    private sealed class WindowsRdpNativeProcessLauncher :
        IWindowsRdpNativeProcessLauncher
    {
        public IWindowsRdpNativeProcessStartAttempt BeginStart(
            string descriptorPath,
            CancellationToken cancellationToken)
        {
            return new WindowsRdpNativeProcessStartAttempt(
                this,
                descriptorPath,
                cancellationToken);
        }

        /// <summary>
        /// Re-checks that the descriptor exists with an .rdp extension and that the client
        /// executable exists, then starts the client with the full descriptor path as its only
        /// argument and the system folder as its working directory.
        /// </summary>
        private IWindowsRdpNativeProcess StartCore(string descriptorPath)
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException(
                    "rdp_system_client_windows_required");
            }
            // Normalizing the path means the same full path is both checked and passed to the
            // client.
            var fullDescriptorPath = Path.GetFullPath(descriptorPath);
            if (!File.Exists(fullDescriptorPath) ||
                !string.Equals(Path.GetExtension(fullDescriptorPath), ".rdp",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("rdp_descriptor_unavailable");
            }
            var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
            var client = Path.Combine(system, NativeClientFileName);
            if (string.IsNullOrWhiteSpace(system) || !File.Exists(client))
            {
                throw new InvalidOperationException("rdp_system_client_unavailable");
            }
            var process = Process.Start(new ProcessStartInfo
            {
                FileName = client,
                UseShellExecute = false,
                CreateNoWindow = false,
                WorkingDirectory = system,
                ArgumentList = { fullDescriptorPath }
            });
            // Process.Start can return null when no new process is started; that case is treated
            // as a failed start.
            if (process is null)
            {
                throw new InvalidOperationException("rdp_system_client_start_failed");
            }
            // If wrapping the started process throws, the process is killed, waited on and
            // disposed before the error leaves. A cleanup step that fails turns the error into the
            // cleanup exception; otherwise the original error is rethrown.
            try
            {
                return new WindowsRdpNativeProcess(process);
            }
            catch
            {
                var ownershipClosed = true;
                try
                {
                    KillExactProcess(process);
                }
                catch
                {
                    ownershipClosed = false;
                }
                try
                {
                    // checked guards the conversion to milliseconds: five seconds gives 5000. A
                    // timeout beyond int.MaxValue milliseconds would throw OverflowException
                    // instead of wrapping around.
                    if (!process.WaitForExit(
                        checked((int)NativeCleanupTimeout.TotalMilliseconds)))
                    {
                        ownershipClosed = false;
                    }
                }
                catch
                {
                    ownershipClosed = false;
                }
                try
                {
                    process.Dispose();
                }
                catch
                {
                    ownershipClosed = false;
                }
                if (!ownershipClosed)
                {
                    throw new WindowsRdpSystemClientCleanupException(
                        "rdp_system_client_cleanup_failed");
                }
                throw;
            }
        }

        /// <summary>
        /// Same shape as the descriptor create attempt, but with no linked cancellation source. The
        /// token can only trigger Abort, and a StartCore call already running is not interrupted;
        /// its result is discarded afterwards.
        /// </summary>
        private sealed class WindowsRdpNativeProcessStartAttempt :
            IWindowsRdpNativeProcessStartAttempt
        {
            private readonly WindowsRdpNativeProcessLauncher launcher;
            private readonly string descriptorPath;
            private readonly object gate = new();
            private readonly TaskCompletionSource<bool> completion =
                new(TaskCreationOptions.RunContinuationsAsynchronously);
            private readonly CancellationTokenRegistration cancellationRegistration;
            private readonly Task worker;
            private IWindowsRdpNativeProcess? process;
            private int aborted;
            private int disposed;
            private int taken;

            internal WindowsRdpNativeProcessStartAttempt(
                WindowsRdpNativeProcessLauncher launcher,
                string descriptorPath,
                CancellationToken cancellationToken)
            {
                this.launcher = launcher;
                this.descriptorPath = descriptorPath;
                Completion = completion.Task;
                // If the token is already cancelled, Abort runs here, before the worker starts, so
                // RunAsync rejects the start at its first check.
                cancellationRegistration = cancellationToken.Register(Abort);
                worker = Task.Run(RunAsync);
            }

            public Task Completion { get; }

            /// <summary>
            /// Moves the process out only once, after success and only if not aborted. After that,
            /// this attempt's Abort and DisposeAsync no longer touch it.
            /// </summary>
            public IWindowsRdpNativeProcess TakeProcess()
            {
                if (!Completion.IsCompletedSuccessfully)
                {
                    throw new InvalidOperationException(
                        "rdp_system_client_start_incomplete");
                }
                lock (gate)
                {
                    if (Volatile.Read(ref aborted) != 0)
                    {
                        throw new InvalidOperationException(
                            "rdp_system_client_start_aborted");
                    }
                    if (Interlocked.Exchange(ref taken, 1) != 0)
                    {
                        throw new InvalidOperationException(
                            "rdp_system_client_process_taken");
                    }
                    var owned = process;
                    if (owned is null)
                    {
                        throw new InvalidOperationException(
                            "rdp_system_client_start_unavailable");
                    }
                    process = null;
                    return owned;
                }
            }

            /// <summary>
            /// Cancels Completion immediately and kills a process that was installed but not yet
            /// taken. The process stays in the field until DisposeAsync releases it.
            /// </summary>
            public void Abort()
            {
                if (Interlocked.Exchange(ref aborted, 1) != 0)
                {
                    return;
                }
                completion.TrySetCanceled(new CancellationToken(true));
                IWindowsRdpNativeProcess? active;
                lock (gate)
                {
                    active = process;
                }
                try
                {
                    active?.Abort();
                }
                catch
                {
                }
            }

            /// <summary>
            /// Aborts, waits up to five seconds for the worker, then fully cleans a process that
            /// was never taken. Both an unclean worker and a failed process cleanup become the
            /// cleanup exception.
            /// </summary>
            public async ValueTask DisposeAsync()
            {
                if (Interlocked.Exchange(ref disposed, 1) != 0)
                {
                    return;
                }
                Abort();
                var workerStopped = await ObserveWithinAsync(worker);
                // The worker faults only when its tail cleanup of an uninstalled process failed,
                // because its main block catches everything else.
                var workerClean = workerStopped && worker.IsCompletedSuccessfully;
                IWindowsRdpNativeProcess? activeProcess;
                lock (gate)
                {
                    activeProcess = process;
                    process = null;
                }
                var processCleanupOk = await CleanupProcessAsync(activeProcess);
                cancellationRegistration.Dispose();
                if (!workerClean || !processCleanupOk)
                {
                    throw new WindowsRdpSystemClientCleanupException(
                        "rdp_system_client_cleanup_failed");
                }
            }

            /// <summary>
            /// Publishes the started process only if no abort has happened. Otherwise the process
            /// stays in created and is killed and disposed by the tail below, so an abort during
            /// Process.Start still ends the new client.
            /// </summary>
            private async Task RunAsync()
            {
                IWindowsRdpNativeProcess? created = null;
                try
                {
                    if (Volatile.Read(ref aborted) != 0)
                    {
                        throw new OperationCanceledException(
                            "rdp_system_client_start_aborted");
                    }
                    created = launcher.StartCore(descriptorPath);
                    bool installed;
                    lock (gate)
                    {
                        // Checked under the gate together with Abort's snapshot, so an abort
                        // either finds the process in the field or stops it from being published
                        // here.
                        if (Volatile.Read(ref aborted) == 0)
                        {
                            process = created;
                            created = null;
                            installed = true;
                        }
                        else
                        {
                            installed = false;
                        }
                    }
                    if (!installed)
                    {
                        throw new OperationCanceledException(
                            "rdp_system_client_start_aborted");
                    }
                    completion.TrySetResult(true);
                }
                catch (Exception exception)
                {
                    if (Volatile.Read(ref aborted) != 0)
                    {
                        completion.TrySetCanceled(new CancellationToken(true));
                    }
                    else
                    {
                        completion.TrySetException(exception);
                    }
                }

                // After a successful install, created is null and this returns true at once. A
                // failed teardown of an unpublished process faults the worker, which DisposeAsync
                // then reports.
                if (!await CleanupProcessAsync(created))
                {
                    throw new WindowsRdpSystemClientCleanupException(
                        "rdp_system_client_cleanup_failed");
                }
            }

            /// <summary>
            /// Runs kill, exit wait and dispose in sequence, continuing after a failed step. It
            /// returns false if any of them threw or timed out.
            /// </summary>
            private static async Task<bool> CleanupProcessAsync(
                IWindowsRdpNativeProcess? process)
            {
                if (process is null)
                {
                    return true;
                }
                var cleanupOk = true;
                try
                {
                    process.Abort();
                }
                catch
                {
                    cleanupOk = false;
                }
                cleanupOk &= await ObserveWithinAsync(process.Completion);
                try
                {
                    await process.DisposeAsync()
                        .AsTask()
                        .WaitAsync(NativeCleanupTimeout);
                }
                catch
                {
                    cleanupOk = false;
                }
                return cleanupOk;
            }
        }
    }

    /// <summary>
    /// Wraps one exact Process object. Completion is created once at construction, so any number of
    /// callers can observe the exit.
    /// </summary>
    private sealed class WindowsRdpNativeProcess : IWindowsRdpNativeProcess
    {
        private readonly Process process;
        private int abortRequested;
        private int disposed;

        public WindowsRdpNativeProcess(Process process)
        {
            this.process = process;
            ProcessId = process.Id;
            // CancellationToken.None means this task ends only when the process exits; the
            // five-second caps are applied by whoever awaits it.
            Completion = process.WaitForExitAsync(CancellationToken.None);
        }

        public int ProcessId { get; }

        public Task Completion { get; }

        /// <summary>
        /// Sends one termination request at a time. An InvalidOperationException from the kill is
        /// ignored and the request stays marked as done. A Win32Exception clears the mark so a
        /// later Abort or DisposeAsync can try again, and it is reported as
        /// InvalidOperationException.
        /// </summary>
        public void Abort()
        {
            if (Interlocked.Exchange(ref abortRequested, 1) != 0)
            {
                // One idempotent, non-blocking owner termination request may
                // still be returning on another thread. The exact Process
                // object remains referenced by that caller until it returns.
                return;
            }
            try
            {
                KillExactProcess(process);
            }
            catch (InvalidOperationException)
            {
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Resetting the flag is what lets the next Abort call actually retry the kill
                // instead of returning early.
                Volatile.Write(ref abortRequested, 0);
                throw new InvalidOperationException(
                    "rdp_system_client_abort_failed");
            }
        }

        /// <summary>
        /// Cancelling this token ends only the wait, not the process; callers abort separately when
        /// they need the client ended.
        /// </summary>
        public Task WaitForExitAsync(CancellationToken cancellationToken)
        {
            return process.WaitForExitAsync(cancellationToken);
        }

        /// <summary>
        /// Kills the process, waits up to five seconds for exit, then disposes the Process object.
        /// Every step runs even if an earlier one fails, and only the first failure is thrown.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }
            Exception? cleanupFailure = null;
            try
            {
                // The exact mstsc object is terminated here. No process-name
                // fallback is permitted to touch an unrelated native client.
                Abort();
            }
            catch
            {
                cleanupFailure = new InvalidOperationException(
                    "rdp_system_client_cleanup_failed");
            }
            try
            {
                // Completion has no timeout of its own, so this call supplies the five-second
                // bound on the exit wait.
                if (!await ObserveWithinAsync(Completion) &&
                    cleanupFailure is null)
                {
                    cleanupFailure = new InvalidOperationException(
                        "rdp_system_client_cleanup_failed");
                }
            }
            catch
            {
                cleanupFailure ??= new InvalidOperationException(
                    "rdp_system_client_cleanup_failed");
            }
            try
            {
                process.Dispose();
            }
            catch
            {
                cleanupFailure ??= new InvalidOperationException(
                    "rdp_system_client_cleanup_failed");
            }
            if (cleanupFailure is not null)
            {
                throw cleanupFailure;
            }
        }
    }

    /// <summary>
    /// Marks failures where cleanup could not finish or could not be confirmed. HasCleanupFailure
    /// matches this exact type, and outside this class it can only be caught as IOException.
    /// </summary>
    private sealed class WindowsRdpSystemClientCleanupException :
        IOException
    {
        internal WindowsRdpSystemClientCleanupException(string message)
            : base(message)
        {
        }
    }
}
