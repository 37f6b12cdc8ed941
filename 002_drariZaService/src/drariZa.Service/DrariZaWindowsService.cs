/*
 * Runs a Windows service, or the same logic from a console host, that reads one-line JSON commands
 * from a local named pipe and drives two tunnel engines: a CoreManager for the legacy "connect"
 * command and a ConnectIpMasqueWintunRunner for "connect-ip". HandleRequest dispatches each
 * request and replies with one JSON line built from both engines' state. Engine starts and stops
 * run on worker tasks that take _lock, and the caller waits on them with a timeout. A
 * once-per-second monitor reads the connect-ip runtime proof and, after a start has succeeded and
 * armed recovery, restarts the runner with the stored launch metadata within the policy's attempt
 * budget. An incrementing start generation lets stop, connect and newer starts invalidate any
 * start or recovery still in flight.
 */
using System.IO.Pipes;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using TimeoutException = System.TimeoutException;

namespace drariZa.Service;

public sealed class DrariZaWindowsService : ServiceBase
{
    /// <summary>
    /// Cancelled only in OnStop. Cancelling it ends the pipe loop, the runtime monitor and any
    /// recovery delay. Because it is also passed to the background Task.Run calls, queued work that
    /// has not begun is skipped after stop.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly CoreManager _manager = new();
    private readonly ConnectIpMasqueWintunRunner _connectIpRunner = new();
    /// <summary>
    /// Serializes every engine start, stop and cleanup together with the recovery fields below.
    /// Engine calls run inside this lock on worker tasks, so one holder can keep it for a whole
    /// engine operation.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Guards only the rotate-and-append sequence in Log and is independent of _lock. Engine log
    /// events raised while _lock is held can therefore still be written.
    /// </summary>
    private readonly object _logLock = new();
    /// <summary>
    /// Receives the runner proof on every monitor tick. It is reset whenever a new connect-ip start
    /// is queued or recovery is cancelled.
    /// </summary>
    private readonly ConnectIpProtectedRxStaleWindow _connectIpProtectedRxStaleWindow = new();
    /// <summary>
    /// The log directory sits under the machine-wide application data folder. It is created in the
    /// constructor and again before every write, so deleting it while the service runs does not
    /// stop logging.
    /// </summary>
    private readonly string _logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "drariZa");
    private string LogPath => Path.Combine(_logDir, "service.log");
    private Task? _serverTask;
    /// <summary>
    /// Holds the most recently queued connect-ip start. IsConnectIpStarting reads it to hold
    /// readiness back until that start completes.
    /// </summary>
    private Task? _connectIpStartTask;
    /// <summary>
    /// Assigned once and never cleared, so each instance starts the monitor at most once.
    /// </summary>
    private Task? _connectIpRuntimeMonitorTask;
    /// <summary>
    /// Bumped by CancelConnectIpRecovery and by each queued connect-ip start. A start or recovery
    /// task captures the value and abandons its result if the value has changed in the meantime.
    /// Tasks check it outside _lock, so it is read and written through Interlocked and Volatile.
    /// </summary>
    private int _connectIpStartGeneration;
    /// <summary>
    /// The device id reported to clients as active. It is set only after a successful start and
    /// reset to 0 by the stop paths.
    /// </summary>
    private int _activeConfigDeviceId;
    /// <summary>
    /// A cloned copy of the launch metadata, kept so recovery can restart the runner. Its default
    /// value has ValueKind Undefined, which RecoverConnectIpRuntimeAsync treats as nothing to
    /// recover.
    /// </summary>
    private JsonElement _connectIpRecoveryMetadata;
    private int _connectIpRecoveryDeviceId;
    /// <summary>
    /// Counts recovery attempts since the last queued start. It goes back to 0 after 30 s of
    /// continuous readiness, or when a new start is queued or recovery is cancelled.
    /// </summary>
    private int _connectIpRecoveryAttempts;
    /// <summary>
    /// A 0/1 flag set with CompareExchange so at most one recovery runs at a time. It is an int
    /// because Interlocked needs one, and the light health text also reports it.
    /// </summary>
    private int _connectIpRecoveryInFlight;
    /// <summary>
    /// Turns true only when a queued connect-ip start finishes ready under the current generation.
    /// Recovery never runs before that.
    /// </summary>
    private bool _connectIpRecoveryArmed;
    /// <summary>
    /// Marks the start of the current ready-and-armed stretch. It is null whenever the runner is
    /// not ready, recovery is disarmed, or a recovery begins.
    /// </summary>
    private DateTimeOffset? _connectIpHealthySince;

    /// <summary>
    /// Rotates an oversized log before the first write, then forwards both engines' log events into
    /// the service log.
    /// </summary>
    public DrariZaWindowsService()
    {
        ServiceName = "drariZaService";
        CanStop = true;
        AutoLog = true;
        Directory.CreateDirectory(_logDir);
        // The threshold is 5 * 1024 * 1024 bytes (5 MiB), and up to three rotated files are kept
        // (service.1.log to service.3.log).
        RotateLogIfNeeded(LogPath, 5 * 1024 * 1024, 3);
        _manager.LogReceived += line => Log(line);
        _connectIpRunner.LogReceived += line => Log(line);
    }

    /// <summary>
    /// The pipe server starts first so clients can connect at once. Crash cleanup runs in the
    /// background instead of delaying start, and the monitor then runs for the life of the service.
    /// </summary>
    protected override void OnStart(string[] args)
    {
        var totalStopwatch = System.Diagnostics.Stopwatch.StartNew();
        Log("[Timing] service_start_begin");
        var pipeStopwatch = System.Diagnostics.Stopwatch.StartNew();
        StartPipeServer();
        Log("[Timing] pipe_start_ms=" + pipeStopwatch.ElapsedMilliseconds);

        RunStartupCleanupInBackground();
        StartConnectIpRuntimeMonitor();
        Log("[Timing] service_start_total_ms=" + totalStopwatch.ElapsedMilliseconds);
    }

    /// <summary>
    /// Cancels _cts first so the pipe loop and monitor wind down. It then bumps the generation so
    /// starts in flight discard their results, and stops the runner before the manager, waiting at
    /// most 6 s for each.
    /// </summary>
    protected override void OnStop()
    {
        Log("service stop begin");
        // Any exception from Cancel is swallowed so the engine stops below still run.
        try { _cts.Cancel(); } catch { }
        CancelConnectIpRecovery();
        StopConnectIpRunnerSafely("service stop connect-ip", 6000);
        StopManagerSafely("service stop", 6000);
        Log("service stop end");
    }

    /// <summary>
    /// Repeats the OnStart sequence without the total-time log line. StopConsole undoes it through
    /// OnStop.
    /// </summary>
    public void StartConsole()
    {
        var pipeStopwatch = System.Diagnostics.Stopwatch.StartNew();
        StartPipeServer();
        Log("[Timing] pipe_start_ms=" + pipeStopwatch.ElapsedMilliseconds);
        RunStartupCleanupInBackground();
        StartConnectIpRuntimeMonitor();
    }

    public void StopConsole()
    {
        OnStop();
    }

    /// <summary>
    /// Drops blank lines and per-connection xray lines, then appends the line with a local
    /// time-of-day stamp under _logLock. Rotation is checked before each append, so the file can
    /// exceed 5 MiB by at most one line. Any I/O failure is swallowed, so logging never throws into
    /// its callers.
    /// </summary>
    private void Log(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        if (IsXrayAccessSpam(line)) return;
        try
        {
            lock (_logLock)
            {
                Directory.CreateDirectory(_logDir);
                RotateLogIfNeeded(LogPath, 5 * 1024 * 1024, 3);
                File.AppendAllText(LogPath, DateTime.Now.ToString("HH:mm:ss.fff") + " " + line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch { }
    }

    /// <summary>
    /// Matches case-insensitively. A line is dropped only if it contains "[xray]" and also
    /// "accepted tcp" or "accepted udp": "[Xray] accepted udp:..." is dropped, while "[Xray]
    /// failed" is kept.
    /// </summary>
    private static bool IsXrayAccessSpam(string line)
    {
        var lower = line.ToLowerInvariant();
        if (!lower.Contains("[xray]")) return false;
        return lower.Contains("accepted tcp") || lower.Contains("accepted udp");
    }

    /// <summary>
    /// Shifts files starting from the highest index. With keep=3, service.3.log is deleted and
    /// replaced by service.2.log, then service.2.log by service.1.log, and finally the live
    /// service.log becomes service.1.log, so the next append creates a fresh file. It does nothing
    /// when the file is missing or smaller than maxBytes, and it ignores errors.
    /// </summary>
    private static void RotateLogIfNeeded(string path, long maxBytes, int keep)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length < maxBytes) return;
            for (int i = keep; i >= 1; i--)
            {
                // Index 1 takes the live file itself as its source; every higher index takes the
                // previous rotated file.
                var source = i == 1 ? path : Path.Combine(info.DirectoryName ?? "", Path.GetFileNameWithoutExtension(path) + "." + (i - 1) + info.Extension);
                var target = Path.Combine(info.DirectoryName ?? "", Path.GetFileNameWithoutExtension(path) + "." + i + info.Extension);
                if (File.Exists(target)) File.Delete(target);
                if (File.Exists(source)) File.Move(source, target);
            }
        }
        catch { }
    }

    private static PipeSecurity CreatePipeSecurity()
    {
        var security = new PipeSecurity();

        // Account policy for this pipe is explicit: only AuthenticatedUser,
        // Administrators, and LocalSystem have access. Anonymous/Everyone are
        // intentionally absent, and NetworkService/LocalService do not need
        // direct pipe operation access.
        var authenticatedUsers = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null);
        // Authenticated users get read and write access to send requests. Unlike the two accounts
        // below, they get no right to change the pipe's ACL.
        security.AddAccessRule(new PipeAccessRule(
            authenticatedUsers,
            PipeAccessRights.ReadWrite,
            System.Security.AccessControl.AccessControlType.Allow));

        var admins = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
        security.AddAccessRule(new PipeAccessRule(
            admins,
            PipeAccessRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow));

        var system = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
        security.AddAccessRule(new PipeAccessRule(
            system,
            PipeAccessRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow));

        return security;
    }

    /// <summary>
    /// Runs a single-instance server loop. Each iteration creates a fresh pipe, serves exactly one
    /// request line and one response line, and then disposes the pipe. Clients therefore reconnect
    /// for every command, and only one client is served at a time.
    /// </summary>
    private void StartPipeServer()
    {
        Log("service started");
        Log("pipe server starting");
        var pipeSecurity = CreatePipeSecurity();

        _serverTask = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    // Allows at most one server instance and uses 8 KiB buffers in each direction.
                    // The ACL from CreatePipeSecurity is applied when the pipe is created.
                    using var pipe = NamedPipeServerStreamAcl.Create(
                        "drariza-service",
                        PipeDirection.InOut,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous,
                        8192,
                        8192,
                        pipeSecurity);
                    Log("pipe waiting");
                    // Cancelling _cts makes this await throw OperationCanceledException, which
                    // breaks the loop below.
                    await pipe.WaitForConnectionAsync(_cts.Token);
                    Log("pipe connected");

                    // Both reader and writer pass leaveOpen true, so only the pipe's own using
                    // disposes the stream. The writer uses UTF-8 without a BOM, so the client
                    // receives plain JSON.
                    using var reader = new StreamReader(pipe, Encoding.UTF8, false, 8192, true);
                    using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 8192, true) { AutoFlush = true };
                    string? line;
                    try
                    {
                        // A client that connects but sends no complete line within 2.5 s is
                        // dropped. The continue disposes this pipe and waits for the next client.
                        line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromMilliseconds(2500), _cts.Token);
                    }
                    catch (TimeoutException)
                    {
                        Log("pipe request timeout");
                        continue;
                    }
                    // The command name is parsed here only for logging and for the connect timing
                    // mark. If parsing fails, only a generic line is logged, and HandleRequest
                    // reports the real error.
                    var commandForLog = "";
                    try
                    {
                        // A null line, where the client closed without sending, is treated as
                        // "{}". HandleRequest answers that as an unknown command.
                        using var doc = JsonDocument.Parse(line ?? "{}");
                        commandForLog = doc.RootElement.TryGetProperty("command", out var command) ? command.GetString() ?? "" : "";
                        Log("request command: " + commandForLog);
                    }
                    catch
                    {
                        Log("request received");
                    }
                    var response = HandleRequest(line ?? "{}");
                    Log("response: " + response);
                    try
                    {
                        // The response write is limited to 1.5 s, so a client that stops reading
                        // cannot stall the loop.
                        await writer.WriteLineAsync(response).WaitAsync(TimeSpan.FromMilliseconds(1500), _cts.Token);
                        // connected_response_sent is logged only for a legacy connect whose
                        // serialized response contains "ok":true.
                        if (commandForLog.Equals("connect", StringComparison.OrdinalIgnoreCase) &&
                            response.Contains("\"ok\":true", StringComparison.OrdinalIgnoreCase))
                        {
                            Log("[Timing] connected_response_sent");
                        }
                    }
                    catch (TimeoutException)
                    {
                        Log("pipe response timeout");
                    }
                }
                catch (OperationCanceledException)
                {
                    // Only cancellation ends the loop. Any other error is logged, and the next
                    // iteration creates a new pipe.
                    break;
                }
                catch (Exception ex)
                {
                    Log("pipe error: " + ex);
                }
            }
        });
    }

    /// <summary>
    /// Calls the manager's crash/reboot cleanup unless the manager is already running. Holding
    /// _lock keeps this from interleaving with a connect that arrives over the pipe while cleanup
    /// runs. The task is fire-and-forget, so failures are only logged.
    /// </summary>
    private void RunStartupCleanupInBackground()
    {
        _ = Task.Run(() =>
        {
            var cleanupStopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                Log("startup network cleanup begin background");
                lock (_lock)
                {
                    if (_manager.IsRunning)
                    {
                        Log("startup network cleanup skipped: vpn already running");
                    }
                    else
                    {
                        _manager.CleanupAfterCrashOrReboot();
                        _activeConfigDeviceId = 0;
                    }
                }
                Log("startup network cleanup end background");
            }
            catch (Exception ex)
            {
                Log("startup network cleanup failed: " + ex);
            }
            finally
            {
                Log("[Timing] startup_cleanup_background_ms=" + cleanupStopwatch.ElapsedMilliseconds);
            }
        }, _cts.Token);
    }

    /// <summary>
    /// The null check means repeated startup calls create only one monitor. It ticks every second
    /// until _cts is cancelled, and a failed observation is logged without stopping it.
    /// </summary>
    private void StartConnectIpRuntimeMonitor()
    {
        if (_connectIpRuntimeMonitorTask is not null) return;
        _connectIpRuntimeMonitorTask = Task.Run(async () =>
        {
            Log("[connect-ip] runtime monitor started");
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), _cts.Token);
                    await ObserveConnectIpRuntimeAsync();
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Log("[connect-ip] runtime monitor observation failed: " + ex.Message);
                }
            }
            Log("[connect-ip] runtime monitor stopped");
        }, _cts.Token);
    }

    /// <summary>
    /// Performs one monitor tick. It first updates the healthy-stretch clock and the attempt budget
    /// under _lock. It then reads the runner proof outside the lock, lets the stale window turn
    /// stale protected receive traffic into a failure, and asks the policy whether to recover given
    /// the running state, any pending start, the armed flag and the attempt count.
    /// </summary>
    private async Task ObserveConnectIpRuntimeAsync()
    {
        bool armed;
        int attempts;
        lock (_lock)
        {
            armed = _connectIpRecoveryArmed;
            attempts = _connectIpRecoveryAttempts;
            if (_connectIpRunner.IsReady && armed)
            {
                // ??= keeps the first ready time. Example: if the runner has been ready and armed
                // since t=0 s with attempts=2, the first tick at t=30 s or later resets attempts
                // to 0, so a runner that stays up for 30 s regains the full recovery budget.
                _connectIpHealthySince ??= DateTimeOffset.UtcNow;
                if (_connectIpRecoveryAttempts > 0 &&
                    DateTimeOffset.UtcNow - _connectIpHealthySince.Value >= TimeSpan.FromSeconds(30))
                {
                    _connectIpRecoveryAttempts = 0;
                    attempts = 0;
                    Log("[connect-ip] runtime recovery budget reset after stable proof");
                }
            }
            else
            {
                // Any tick where the runner is not ready, or recovery is not armed, restarts the
                // 30 s window.
                _connectIpHealthySince = null;
            }
        }

        // Read after leaving _lock, so a start holding the lock cannot stall the tick at this
        // point.
        var proof = _connectIpRunner.GetRuntimeProof();
        var runnerAlive = _connectIpRunner.IsRunning;
        if (_connectIpProtectedRxStaleWindow.Observe(
                proof,
                runnerAlive,
                DateTimeOffset.UtcNow))
        {
            // The stale verdict is folded into the proof as failure code
            // connect_ip_protected_rx_stale. The policy and EffectiveFailureCode then see it like
            // any other failure.
            proof = ConnectIpRuntimeRecoveryPolicy.WithFailure(
                proof,
                "connect_ip_protected_rx_stale");
        }
        var startPending = IsConnectIpStarting();
        if (!ConnectIpRuntimeRecoveryPolicy.ShouldRecover(proof, runnerAlive, startPending, armed, attempts))
        {
            return;
        }

        // Only the caller that flips the flag from 0 to 1 runs recovery; any other caller returns
        // at once. The finally clears the flag even if recovery throws or is cancelled.
        if (Interlocked.CompareExchange(ref _connectIpRecoveryInFlight, 1, 0) != 0) return;
        try
        {
            await RecoverConnectIpRuntimeAsync(proof, runnerAlive);
        }
        finally
        {
            Volatile.Write(ref _connectIpRecoveryInFlight, 0);
        }
    }

    /// <summary>
    /// Snapshots the metadata, device id, generation and next attempt number under _lock, then
    /// works outside the lock: terminal cleanup of the runner, a policy delay, and a restart with
    /// the saved metadata. The generation is rechecked after cleanup, after the delay, after the
    /// restart and before committing. A stop, connect or new connect-ip issued meanwhile therefore
    /// wins, and any runner this recovery brought up is stopped again.
    /// </summary>
    private async Task RecoverConnectIpRuntimeAsync(ConnectIpRuntimeProofSnapshot proof, bool runnerAlive)
    {
        string failureCode;
        int deviceId;
        int generation;
        int attempt;
        JsonElement metadata;
        lock (_lock)
        {
            // Rechecked under the lock because state may have changed since the policy decided.
            // Once attempts reach MaxAttempts, automatic recovery ends until a new start resets
            // the count.
            if (!_connectIpRecoveryArmed ||
                _connectIpRecoveryMetadata.ValueKind != JsonValueKind.Object ||
                _connectIpRecoveryDeviceId <= 0 ||
                _connectIpRecoveryAttempts >= ConnectIpRuntimeRecoveryPolicy.MaxAttempts)
            {
                return;
            }
            // Cloned so the copy used for the restart does not depend on the stored element, which
            // may be replaced later.
            metadata = _connectIpRecoveryMetadata.Clone();
            deviceId = _connectIpRecoveryDeviceId;
            generation = Volatile.Read(ref _connectIpStartGeneration);
            // Attempts count from 1, so the first recovery after a fresh start passes attempt=1 to
            // the retry-delay policy.
            attempt = _connectIpRecoveryAttempts += 1;
            _connectIpHealthySince = null;
        }

        failureCode = ConnectIpRuntimeRecoveryPolicy.EffectiveFailureCode(proof, runnerAlive);
        Log("[connect-ip] runtime recovery begin failure_code=" + failureCode + " attempt=" + attempt);
        // If terminal cleanup fails, returns not ok, or exceeds 8 s, no restart is tried and the
        // attempt stays counted.
        if (!StopConnectIpRunnerAfterTerminalFailureSafely("runtime recovery", failureCode, 8000))
        {
            Log("[connect-ip] runtime recovery cleanup failed attempt=" + attempt);
            return;
        }
        if (generation != Volatile.Read(ref _connectIpStartGeneration))
        {
            Log("[connect-ip] runtime recovery canceled after cleanup");
            return;
        }

        var delayMilliseconds = ConnectIpRuntimeRecoveryPolicy.RetryDelayMilliseconds(attempt);
        if (delayMilliseconds > 0)
        {
            // The delay observes _cts, so a service stop cancels it. The
            // OperationCanceledException then reaches the monitor loop, which exits.
            await Task.Delay(delayMilliseconds, _cts.Token);
        }
        lock (_lock)
        {
            if (!_connectIpRecoveryArmed || generation != Volatile.Read(ref _connectIpStartGeneration))
            {
                Log("[connect-ip] runtime recovery canceled before restart");
                return;
            }
        }

        // StartConnectIpRunnerSafely stops the manager under the same _lock hold before starting
        // the runner.
        var result = StartConnectIpRunnerSafely("runtime recovery", metadata, deviceId, WindowsConnectIpStartupBudget.RunnerTimeoutMs);
        if (generation != Volatile.Read(ref _connectIpStartGeneration))
        {
            if (result.Ok || _connectIpRunner.IsRunning)
            {
                StopConnectIpRunnerSafely("runtime recovery canceled", 6000);
            }
            return;
        }
        // A start that reports ok but whose runner is not ready also counts as a failure. The
        // attempt stays consumed, and a later tick may try again within the budget.
        if (!result.Ok || !_connectIpRunner.IsReady)
        {
            Log("[connect-ip] runtime recovery failed error_code=" + result.ErrorCode + " attempt=" + attempt);
            // Error codes the policy marks as needing fresh route material disarm recovery and
            // drop the saved metadata. The monitor then stops retrying until a client sends a new
            // connect-ip.
            if (ConnectIpRuntimeRecoveryPolicy.RequiresFreshRouteMaterial(result.ErrorCode))
            {
                lock (_lock)
                {
                    if (generation == Volatile.Read(ref _connectIpStartGeneration))
                    {
                        _connectIpRecoveryArmed = false;
                        _connectIpRecoveryMetadata = default;
                        _connectIpRecoveryDeviceId = 0;
                        _connectIpHealthySince = null;
                    }
                }
                Log("[connect-ip] runtime recovery awaits authenticated route refresh error_code=" + result.ErrorCode + " attempt=" + attempt);
            }
            return;
        }
        lock (_lock)
        {
            if (!_connectIpRecoveryArmed || generation != Volatile.Read(ref _connectIpStartGeneration))
            {
                return;
            }
            // On success, the device id is published again and the healthy clock restarts, so
            // after 30 s of readiness a tick resets the attempt count.
            _activeConfigDeviceId = deviceId;
            _connectIpHealthySince = DateTimeOffset.UtcNow;
        }
        Log("[connect-ip] runtime recovery protected proof restored attempt=" + attempt);
    }

    /// <summary>
    /// Invalidates every pending start or recovery, then clears the recovery state and attempt
    /// count. The generation is incremented before waiting for _lock, which a start may hold for a
    /// long time, so that start sees the new generation as soon as it returns.
    /// </summary>
    private void CancelConnectIpRecovery()
    {
        Interlocked.Increment(ref _connectIpStartGeneration);
        _connectIpProtectedRxStaleWindow.Reset();
        lock (_lock)
        {
            _connectIpRecoveryArmed = false;
            _connectIpRecoveryMetadata = default;
            _connectIpRecoveryDeviceId = 0;
            _connectIpRecoveryAttempts = 0;
            _connectIpHealthySince = null;
        }
    }

    /// <summary>
    /// Dispatches on the case-insensitive "command" property. Unknown or missing commands produce
    /// ok=false with the manager's state, as does any exception, such as malformed JSON or a
    /// deviceId that is not a 32-bit number. Every reply is one JSON object; the two status forms
    /// share a shape and differ only in the health text they build.
    /// </summary>
    private string HandleRequest(string json)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            string command = root.TryGetProperty("command", out var c) ? c.GetString() ?? "" : "";
            if (command.Equals("status", StringComparison.OrdinalIgnoreCase))
            {
                // The light status takes no _lock of its own. It reads the proof, state and health
                // text directly so it can answer while a start holds the lock.
                var connectIpProof = _connectIpRunner.GetRuntimeProof();
                var connectIpReady = IsConnectIpReady(connectIpProof);
                var statusResponse = JsonSerializer.Serialize(new
                {
                    ok = true,
                    bypassMode = IsAnyVpnRunning(),
                    state = CurrentState(),
                    active_config_device_id = IsAnyVpnRunning() ? _activeConfigDeviceId : 0,
                    selectedTun = CurrentTunName(),
                    error_code = CurrentErrorCode(),
                    error = CurrentLastError(),
                    health = BuildLightweightServiceHealthText(),
                    connectIpReady = connectIpReady,
                    connectIpFamilyMode = connectIpProof.FamilyMode,
                    connectIpTunPresent = connectIpProof.TunPresent,
                    connectIpDns = connectIpProof.Dns,
                    connectIpHttps = connectIpProof.Https,
                    connectIpExpectedEgress = connectIpProof.ExpectedEgress,
                    connectIpLeakFree = connectIpProof.LeakFree,
                    connectIpMasqueTx = connectIpProof.MasqueTx,
                    connectIpMasqueRx = connectIpProof.MasqueRx,
                    connectIpWintunTx = connectIpProof.WintunTx,
                    connectIpWintunRx = connectIpProof.WintunRx,
                    connectIpProtectedRxAgeMs = connectIpProof.LastProtectedRxMsAgo,
                    cleanup_state = IsAnyVpnRunning() ? "running" : "stopped"
                });
                Log("[Timing] status_total_ms=" + stopwatch.ElapsedMilliseconds);
                return statusResponse;
            }
            if (command.Equals("status-detailed", StringComparison.OrdinalIgnoreCase)
                || command.Equals("diagnostics/status-detailed", StringComparison.OrdinalIgnoreCase))
            {
                // The detailed form builds the full health text from both engines, without the
                // recovery counters that the light form appends.
                var health = BuildServiceHealthText();
                var connectIpProof = _connectIpRunner.GetRuntimeProof();
                var connectIpReady = IsConnectIpReady(connectIpProof);
                var detailedResponse = JsonSerializer.Serialize(new
                {
                    ok = true,
                    bypassMode = IsAnyVpnRunning(),
                    state = CurrentState(),
                    active_config_device_id = IsAnyVpnRunning() ? _activeConfigDeviceId : 0,
                    selectedTun = CurrentTunName(),
                    error_code = CurrentErrorCode(),
                    error = CurrentLastError(),
                    health = health,
                    connectIpReady = connectIpReady,
                    connectIpFamilyMode = connectIpProof.FamilyMode,
                    connectIpTunPresent = connectIpProof.TunPresent,
                    connectIpDns = connectIpProof.Dns,
                    connectIpHttps = connectIpProof.Https,
                    connectIpExpectedEgress = connectIpProof.ExpectedEgress,
                    connectIpLeakFree = connectIpProof.LeakFree,
                    connectIpMasqueTx = connectIpProof.MasqueTx,
                    connectIpMasqueRx = connectIpProof.MasqueRx,
                    connectIpWintunTx = connectIpProof.WintunTx,
                    connectIpWintunRx = connectIpProof.WintunRx,
                    connectIpProtectedRxAgeMs = connectIpProof.LastProtectedRxMsAgo,
                    cleanup_state = IsAnyVpnRunning() ? "running" : "stopped"
                });
                Log("[Timing] status_detailed_total_ms=" + stopwatch.ElapsedMilliseconds);
                return detailedResponse;
            }
            else if (command.Equals("stop", StringComparison.OrdinalIgnoreCase))
            {
                // Cancels recovery first so the monitor cannot restart the runner, then stops the
                // runner, then the manager. The reply has ok=true even on timeout; its state text
                // tells the client that cleanup is still running.
                CancelConnectIpRecovery();
                var connectIpStopped = StopConnectIpRunnerSafely("pipe stop connect-ip", 6000);
                var stopped = StopManagerSafely("pipe stop", 6000);
                return JsonSerializer.Serialize(new { ok = true, bypassMode = false, active_config_device_id = 0, state = stopped && connectIpStopped ? "stopped" : "stop timed out; cleanup continues" });
            }
            else if (command.Equals("repair-vpn", StringComparison.OrdinalIgnoreCase))
            {
                CancelConnectIpRecovery();
                var connectIpStopped = StopConnectIpRunnerSafely("pipe repair-vpn connect-ip", 8000);
                var stopped = StopManagerSafely("pipe repair-vpn stop", 8000);
                // The deep cleanup runs even if either stop timed out. Both stops get 8 s budgets,
                // longer than a plain stop's 6 s.
                _manager.DeepNetworkCleanup();
                return JsonSerializer.Serialize(new
                {
                    ok = true,
                    bypassMode = false,
                    active_config_device_id = 0,
                    health = BuildServiceHealthText(),
                    detail = stopped && connectIpStopped ? "vpn repair cleanup completed" : "vpn repair cleanup completed after stop timeout"
                });
            }
            else if (command.Equals("connect-ip", StringComparison.OrdinalIgnoreCase))
            {
                // deviceId is optional and defaults to 0. launchMetadata must be a JSON object, or
                // the request fails before anything is queued.
                var deviceId = root.TryGetProperty("deviceId", out var deviceElement) ? deviceElement.GetInt32() : 0;
                var launchMetadata = root.TryGetProperty("launchMetadata", out var metadataElement)
                    ? metadataElement
                    : default;
                if (launchMetadata.ValueKind != JsonValueKind.Object)
                {
                    return JsonSerializer.Serialize(new
                    {
                        ok = false,
                        bypassMode = IsAnyVpnRunning(),
                        active_config_device_id = IsAnyVpnRunning() ? _activeConfigDeviceId : 0,
                        error_code = "connect_ip_launch_metadata_missing",
                        connectIpReady = false,
                        connectIpActive = false,
                        error = "connect-ip launchMetadata required",
                    });
                }

                // Fails with connect_ip_runner_busy only when a runner is already running or
                // starting for a different device. The same device gets an ok reply and no second
                // start.
                if (!QueueConnectIpRunnerStart(launchMetadata, deviceId))
                {
                    return JsonSerializer.Serialize(new
                    {
                        ok = false,
                        bypassMode = IsAnyVpnRunning(),
                        active_config_device_id = IsAnyVpnRunning() ? _activeConfigDeviceId : 0,
                        error_code = "connect_ip_runner_busy",
                        connectIpReady = false,
                        connectIpActive = false,
                        error = "connect-ip runner is running or starting for another device",
                    });
                }
                var connectIpProof = _connectIpRunner.GetRuntimeProof();
                // The start runs in the background, so this reply normally reports state
                // "starting" and device id 0. It reports connected only if the runner is already
                // ready for this same device, as with a repeated connect-ip after a successful
                // start.
                var connectIpActive = IsConnectIpReady(connectIpProof) && _activeConfigDeviceId == deviceId;

                return JsonSerializer.Serialize(new
                {
                    ok = true,
                    bypassMode = connectIpActive,
                    state = connectIpActive ? "connected" : "starting",
                    active_config_device_id = connectIpActive ? _activeConfigDeviceId : 0,
                    selectedTun = connectIpActive ? _connectIpRunner.SelectedTunName : "",
                    error_code = "",
                    error = _connectIpRunner.LastError,
                    health = _connectIpRunner.BuildLightweightServiceHealthText(),
                    connectIpReady = connectIpActive,
                    connectIpActive = connectIpActive,
                    connectIpFamilyMode = connectIpProof.FamilyMode,
                    connectIpTunPresent = connectIpProof.TunPresent,
                    connectIpDns = connectIpProof.Dns,
                    connectIpHttps = connectIpProof.Https,
                    connectIpExpectedEgress = connectIpProof.ExpectedEgress,
                    connectIpLeakFree = connectIpProof.LeakFree,
                    connectIpMasqueTx = connectIpProof.MasqueTx,
                    connectIpMasqueRx = connectIpProof.MasqueRx,
                    connectIpWintunTx = connectIpProof.WintunTx,
                    connectIpWintunRx = connectIpProof.WintunRx,
                    connectIpProtectedRxAgeMs = connectIpProof.LastProtectedRxMsAgo,
                    cleanup_state = connectIpActive ? "running" : "starting"
                });
            }
            else if (command.Equals("connect", StringComparison.OrdinalIgnoreCase))
            {
                var xrayConfig = root.TryGetProperty("xrayConfig", out var xrayEl) ? xrayEl.GetString() ?? "" : "";
                var serverIp = root.TryGetProperty("serverIp", out var ipEl) ? ipEl.GetString() ?? "" : "";
                var deviceId = root.TryGetProperty("deviceId", out var deviceEl) ? deviceEl.GetInt32() : 0;
                var routeMode = root.TryGetProperty("routeMode", out var routeModeEl)
                    ? routeModeEl.GetString() ?? ""
                    : "";
                // The flag counts only when it is the JSON literal true; the string "true" does
                // not.
                var legacyLaunchAllowed = root.TryGetProperty("legacyLaunchAllowed", out var legacyAllowedEl)
                    && legacyAllowedEl.ValueKind == JsonValueKind.True;
                Log("[Timing] connect_request_received device_id=" + deviceId);
                // A request rejected by the policy leaves both engines untouched.
                if (!WindowsVpnLaunchPolicy.IsLegacyConnectAuthorized(legacyLaunchAllowed, routeMode))
                {
                    Log("[connect-ip] legacy connect rejected reason=windows_legacy_fallback_blocked device_id=" + deviceId);
                    return JsonSerializer.Serialize(new
                    {
                        ok = false,
                        bypassMode = IsAnyVpnRunning(),
                        active_config_device_id = IsAnyVpnRunning() ? _activeConfigDeviceId : 0,
                        error_code = "windows_legacy_fallback_blocked",
                        error = "legacy connect requires explicit legacy route mode",
                    });
                }
                // A missing or blank xrayConfig or serverIp fails here, after the policy check and
                // before any engine is stopped.
                if (string.IsNullOrWhiteSpace(xrayConfig) || string.IsNullOrWhiteSpace(serverIp))
                {
                    return JsonSerializer.Serialize(new { ok = false, bypassMode = _manager.IsRunning, active_config_device_id = _manager.IsRunning ? _activeConfigDeviceId : 0, error = "xrayConfig/serverIp required" });
                }
                Log("VpnStartRequested device_id=" + deviceId);
                // A legacy connect replaces connect-ip: recovery is cancelled and the runner
                // stopped before the manager starts, with a 45 s start budget.
                CancelConnectIpRecovery();
                StopConnectIpRunnerSafely("pipe connect stop connect-ip", 6000);
                var startResult = StartManagerSafely("pipe connect", xrayConfig, serverIp, 45000);
                // The device id is recorded only if the start completed and the manager reports
                // running. A timed-out start still returns ok=false, but its task keeps running
                // under the lock.
                if (startResult.Ok && _manager.IsRunning)
                {
                    _activeConfigDeviceId = deviceId;
                    Log("VpnStarted active_config_device_id=" + _activeConfigDeviceId);
                }
                var responseStopwatch = System.Diagnostics.Stopwatch.StartNew();
                var response = JsonSerializer.Serialize(new
                {
                    ok = startResult.Ok,
                    bypassMode = _manager.IsRunning,
                    state = _manager.State,
                    active_config_device_id = _manager.IsRunning ? _activeConfigDeviceId : 0,
                    selectedTun = _manager.SelectedTunName,
                    error_code = startResult.ErrorCode,
                    error = _manager.LastError,
                    health = _manager.BuildLightweightServiceHealthText(),
                    error_reason = startResult.Reason,
                });
                Log("[Timing] connect_response_build_ms=" + responseStopwatch.ElapsedMilliseconds);
                return response;
            }
            return JsonSerializer.Serialize(new { ok = false, bypassMode = _manager.IsRunning, active_config_device_id = _manager.IsRunning ? _activeConfigDeviceId : 0, error = "unknown command" });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { ok = false, bypassMode = _manager.IsRunning, active_config_device_id = _manager.IsRunning ? _activeConfigDeviceId : 0, error = ex.ToString() });
        }
    }

    /// <summary>
    /// Either engine counts: the manager through its running flag, connect-ip only when its proof
    /// is ready and no queued start is pending.
    /// </summary>
    private bool IsAnyVpnRunning()
    {
        return _manager.IsRunning || IsConnectIpReady(_connectIpRunner.GetRuntimeProof());
    }

    /// <summary>
    /// The order of precedence is: a ready connect-ip, then any connect-ip failure code, then a
    /// pending or running connect-ip, and only then the manager's own state.
    /// </summary>
    private string CurrentState()
    {
        var proof = _connectIpRunner.GetRuntimeProof();
        if (IsConnectIpReady(proof))
        {
            return "connected";
        }

        if (!string.IsNullOrWhiteSpace(proof.FailureCode))
        {
            return "failed";
        }

        if (IsConnectIpStarting() || _connectIpRunner.IsRunning)
        {
            return "starting";
        }

        return _manager.State;
    }

    private bool IsConnectIpReady(ConnectIpRuntimeProofSnapshot proof)
    {
        // A proof counts as ready only after the queued start task has finished, so readiness seen
        // during a start is reported as starting.
        return proof.Ready && !IsConnectIpStarting();
    }

    private bool IsConnectIpStarting()
    {
        // Null before the first connect-ip and completed afterwards; both read as not starting.
        return _connectIpStartTask is not null && !_connectIpStartTask.IsCompleted;
    }

    private string CurrentTunName()
    {
        if (IsConnectIpReady(_connectIpRunner.GetRuntimeProof()))
        {
            return _connectIpRunner.SelectedTunName;
        }

        return _manager.SelectedTunName;
    }

    /// <summary>
    /// While the manager runs, its code wins. Otherwise the first non-blank of these is returned:
    /// the proof's failure code, the runner's last code, then the manager's last code.
    /// </summary>
    private string CurrentErrorCode()
    {
        if (_manager.IsRunning)
        {
            return _manager.LastErrorCode;
        }

        var proof = _connectIpRunner.GetRuntimeProof();
        if (!string.IsNullOrWhiteSpace(proof.FailureCode))
        {
            return proof.FailureCode;
        }

        return string.IsNullOrWhiteSpace(_connectIpRunner.LastErrorCode)
            ? _manager.LastErrorCode
            : _connectIpRunner.LastErrorCode;
    }

    /// <summary>
    /// Uses the same preference as CurrentErrorCode, minus the proof step.
    /// </summary>
    private string CurrentLastError()
    {
        if (_manager.IsRunning)
        {
            return _manager.LastError;
        }

        return string.IsNullOrWhiteSpace(_connectIpRunner.LastError)
            ? _manager.LastError
            : _connectIpRunner.LastError;
    }

    private string BuildLightweightServiceHealthText()
    {
        // Read without _lock: a CONNECT-IP start holds it for up to 65 s, and status must answer meanwhile.
        var recoveryText =
            "connect_ip_recovery_armed=" + _connectIpRecoveryArmed + Environment.NewLine +
            "connect_ip_recovery_in_flight=" + (Volatile.Read(ref _connectIpRecoveryInFlight) != 0) + Environment.NewLine +
            "connect_ip_recovery_attempts=" + _connectIpRecoveryAttempts + Environment.NewLine +
            "connect_ip_recovery_max_attempts=" + ConnectIpRuntimeRecoveryPolicy.MaxAttempts;

        return _manager.BuildLightweightServiceHealthText()
            + Environment.NewLine
            + _connectIpRunner.BuildLightweightServiceHealthText()
            + Environment.NewLine
            + recoveryText;
    }

    private string BuildServiceHealthText()
    {
        return _manager.BuildServiceHealthText()
            + Environment.NewLine
            + _connectIpRunner.BuildServiceHealthText();
    }

    /// <summary>
    /// Returns "" for a missing property, the string value for a JSON string, and the raw JSON text
    /// for any other kind, so the number 443 becomes "443".
    /// </summary>
    private static string MetadataString(JsonElement metadata, string name)
    {
        if (!metadata.TryGetProperty(name, out var value))
        {
            return "";
        }
        return value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : value.ToString();
    }

    /// <summary>
    /// Accepts a JSON number that fits in Int32 or a string that parses as one. For example, 51820
    /// and "51820" both give 51820, while 1.5, "abc" or a missing property give 0.
    /// </summary>
    private static int MetadataInt(JsonElement metadata, string name)
    {
        if (!metadata.TryGetProperty(name, out var value))
        {
            return 0;
        }
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
        {
            return number;
        }
        if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out number))
        {
            return number;
        }
        return 0;
    }

    /// <summary>
    /// Runs Stop under _lock on a worker task and waits at most timeoutMs. On timeout it returns
    /// false, but the task keeps running, so the stop and the device id reset still happen when it
    /// finishes. Exceptions from Stop surface through Wait and are logged as a failure.
    /// </summary>
    private bool StopManagerSafely(string source, int timeoutMs)
    {
        Log(source + " manager stop begin");
        var task = Task.Run(() =>
        {
            lock (_lock)
            {
                _manager.Stop();
                _activeConfigDeviceId = 0;
            }
        });
        try
        {
            var completed = task.Wait(timeoutMs);
            if (!completed)
            {
                Log(source + " manager stop timeout after " + timeoutMs + " ms");
                return false;
            }
            Log(source + " manager stop completed");
            return true;
        }
        catch (Exception ex)
        {
            Log(source + " manager stop failed: " + ex);
            return false;
        }
    }

    /// <summary>
    /// Stops the manager and starts the runner within one _lock hold, so this path never leaves
    /// both engines running. The wait allows 5 s beyond the runner's own timeout. If even that
    /// passes, a continuation stops the runner whenever the start finally returns, and the caller
    /// gets connect_ip_runner_start_timeout.
    /// </summary>
    private ConnectIpRunnerStartResult StartConnectIpRunnerSafely(
        string source,
        JsonElement launchMetadata,
        int deviceId,
        int timeoutMs)
    {
        Log(source + " connect-ip runner start begin");
        var task = Task.Run(() =>
        {
            lock (_lock)
            {
                _manager.Stop();
                return _connectIpRunner.Start(launchMetadata, deviceId, timeoutMs);
            }
        });
        try
        {
            if (!task.Wait(timeoutMs + 5000))
            {
                Log(source + " connect-ip runner start timeout after " + timeoutMs + " ms");
                _ = task.ContinueWith(
                    _ => StopConnectIpRunnerSafely(source + " late completion cleanup", 6000),
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                return new ConnectIpRunnerStartResult
                {
                    Ok = false,
                    ErrorCode = "connect_ip_runner_start_timeout",
                    Message = "connect-ip runner start timed out"
                };
            }

            var result = task.Result;
            Log(source + " connect-ip runner start completed ok=" + result.Ok + " error_code=" + result.ErrorCode);
            return result;
        }
        catch (AggregateException ex)
        {
            // Wait wraps task exceptions in an AggregateException. The inner exception supplies
            // the message, falling back to the wrapper when there is none.
            var inner = ex.InnerException ?? ex;
            Log(source + " connect-ip runner start failed: " + inner);
            return new ConnectIpRunnerStartResult
            {
                Ok = false,
                ErrorCode = "connect_ip_runner_start_failed",
                Message = inner.Message
            };
        }
        catch (Exception ex)
        {
            Log(source + " connect-ip runner start failed: " + ex);
            return new ConnectIpRunnerStartResult
            {
                Ok = false,
                ErrorCode = "connect_ip_runner_start_failed",
                Message = ex.Message
            };
        }
    }

    /// <summary>
    /// Returns true when a start is queued, or when one is already running or starting for the same
    /// device id. Returns false when the runner is busy with another device. A fresh start bumps
    /// the generation and saves the metadata for recovery, but leaves recovery disarmed until the
    /// background start proves ready.
    /// </summary>
    private bool QueueConnectIpRunnerStart(JsonElement launchMetadata, int deviceId)
    {
        // Cloned once for the start task and again for the stored recovery copy. Neither copy then
        // depends on the request's JsonDocument, which HandleRequest disposes when it returns.
        var clonedMetadata = launchMetadata.Clone();
        _connectIpProtectedRxStaleWindow.Reset();
        lock (_lock)
        {
            if (_connectIpRunner.IsRunning || IsConnectIpStarting())
            {
                return _connectIpRecoveryDeviceId == deviceId;
            }

            var generation = Interlocked.Increment(ref _connectIpStartGeneration);
            _connectIpRecoveryMetadata = clonedMetadata.Clone();
            _connectIpRecoveryDeviceId = deviceId;
            _connectIpRecoveryAttempts = 0;
            _connectIpRecoveryArmed = false;
            _connectIpHealthySince = null;
            _connectIpStartTask = Task.Run(() =>
            {
                var result = StartConnectIpRunnerSafely("pipe connect-ip async", clonedMetadata, deviceId, WindowsConnectIpStartupBudget.RunnerTimeoutMs);
                // A changed generation means a stop, connect or newer start happened while this
                // one ran. Any runner this start brought up is stopped rather than left running.
                if (generation != Volatile.Read(ref _connectIpStartGeneration))
                {
                    if (result.Ok || _connectIpRunner.IsRunning)
                    {
                        StopConnectIpRunnerSafely("pipe connect-ip canceled", 6000);
                    }
                    return;
                }
                // A failed or not-ready start simply ends. Recovery stays disarmed, so the monitor
                // will not retry it.
                if (!result.Ok || !_connectIpRunner.IsReady)
                {
                    return;
                }
                lock (_lock)
                {
                    if (generation != Volatile.Read(ref _connectIpStartGeneration))
                    {
                        return;
                    }
                    _activeConfigDeviceId = deviceId;
                    _connectIpRecoveryArmed = true;
                    _connectIpHealthySince = DateTimeOffset.UtcNow;
                }
                Log("[connect-ip] runner active_config_device_id=" + _activeConfigDeviceId);
            }, _cts.Token);
        }
        return true;
    }

    /// <summary>
    /// Clears the device id only when the manager is not running, so stopping connect-ip does not
    /// hide an active legacy session. A timeout behaves as in StopManagerSafely: false is returned
    /// and the work continues in the background.
    /// </summary>
    private bool StopConnectIpRunnerSafely(string source, int timeoutMs)
    {
        Log(source + " connect-ip runner stop begin");
        var task = Task.Run(() =>
        {
            lock (_lock)
            {
                _connectIpRunner.Stop();
                if (!_manager.IsRunning)
                {
                    _activeConfigDeviceId = 0;
                }
            }
        });
        try
        {
            var completed = task.Wait(timeoutMs);
            if (!completed)
            {
                Log(source + " connect-ip runner stop timeout after " + timeoutMs + " ms");
                return false;
            }
            Log(source + " connect-ip runner stop completed");
            return true;
        }
        catch (Exception ex)
        {
            Log(source + " connect-ip runner stop failed: " + ex);
            return false;
        }
    }

    /// <summary>
    /// Works like StopConnectIpRunnerSafely, but passes the failure code to the runner and returns
    /// the runner's own cleanup result. A timeout, an exception, or cleanup reporting not ok all
    /// return false, which blocks the recovery restart.
    /// </summary>
    private bool StopConnectIpRunnerAfterTerminalFailureSafely(
        string source,
        string failureCode,
        int timeoutMs)
    {
        Log(source + " connect-ip terminal cleanup begin failure_code=" + failureCode);
        var task = Task.Run(() =>
        {
            lock (_lock)
            {
                var result = _connectIpRunner.StopAfterTerminalFailure(failureCode);
                if (!_manager.IsRunning)
                {
                    _activeConfigDeviceId = 0;
                }
                return result;
            }
        });
        try
        {
            if (!task.Wait(timeoutMs))
            {
                Log(source + " connect-ip terminal cleanup timeout after " + timeoutMs + " ms");
                return false;
            }

            var cleanup = task.Result;
            Log(source + " connect-ip terminal cleanup completed ok=" + cleanup.Ok +
                " error_code=" + cleanup.ErrorCode);
            return cleanup.Ok;
        }
        catch (Exception ex)
        {
            Log(source + " connect-ip terminal cleanup failed: " + ex);
            return false;
        }
    }

    /// <summary>
    /// Success means only that Start returned within timeoutMs without throwing. A
    /// TunnelStartupException supplies its own error code, any other failure maps to
    /// connect_failed, and a timeout maps to connect_timeout while the start keeps running under
    /// _lock.
    /// </summary>
    private (bool Ok, string Reason, string ErrorCode) StartManagerSafely(string source, string xrayConfig, string serverIp, int timeoutMs)
    {
        Log(source + " manager start begin");
        var task = Task.Run(() =>
        {
            lock (_lock)
            {
                _manager.Start(xrayConfig, serverIp);
            }
        });
        try
        {
            var completed = task.Wait(timeoutMs);
            if (!completed)
            {
                Log(source + " manager start timeout after " + timeoutMs + " ms");
                return (false, "connect timed out", "connect_timeout");
            }
            Log(source + " manager start completed");
            return (true, "connected", "");
        }
        catch (AggregateException ex)
        {
            var inner = ex.InnerException ?? ex;
            Log(source + " manager start failed: " + inner);
            var code = inner is TunnelStartupException startupException ? startupException.Code : "connect_failed";
            return (false, inner.ToString(), code);
        }
        catch (Exception ex)
        {
            Log(source + " manager start failed: " + ex);
            var code = ex is TunnelStartupException startupException ? startupException.Code : "connect_failed";
            return (false, ex.ToString(), code);
        }
    }
}
