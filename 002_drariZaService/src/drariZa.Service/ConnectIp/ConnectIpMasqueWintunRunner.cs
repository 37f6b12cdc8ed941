using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace drariZa.Service;

/// <summary>
/// Runs the CONNECT-IP/MASQUE client (<c>Resources\connect-ip-masque-wintun.exe</c>, shipped beside the service with
/// <c>wintun.dll</c>) on the Wintun adapter <see cref="TunName"/>.
/// The client is started as <c>connect-ip-masque-wintun.exe --tun drariZa-TUN-CIP --metadata-stdin</c> and reads the
/// launch metadata JSON (the app's <c>WindowsConnectIpLaunchMetadata</c>) as one line on stdin, so the admission token
/// never appears on its command line. On stdout it writes one JSON status object per line, e.g.
/// <c>{"tun_present":true,"family_mode":"ipv4_only","dns":true,"https":true,"expected_egress":true,"leak_free":true,
/// "masque_tx":1,"masque_rx":1,"wintun_tx":1,"wintun_rx":1,"last_protected_tx_ms_ago":0,"last_protected_rx_ms_ago":0,
/// "failure_code":""}</c>; a non-empty <c>failure_code</c> is terminal. Other lines are logged.
/// </summary>
public sealed class ConnectIpMasqueWintunRunner
{
    public const string RunnerFileName = "connect-ip-masque-wintun.exe";
    public const string TunName = "drariZa-TUN-CIP";

    private readonly string _resourcesDirectory;
    private readonly object _sync = new();
    private readonly AutoResetEvent _changed = new(false);
    private Process? _process;
    private ClientReport? _report;
    private long _reportAt;
    private string _failureCode = "";
    private bool _outputEnded;

    public ConnectIpMasqueWintunRunner(string? resourcesDirectory = null)
    {
        _resourcesDirectory = resourcesDirectory ?? Path.Combine(AppContext.BaseDirectory, "Resources");
    }

    public event Action<string>? LogReceived;

    public bool IsRunning
    {
        get
        {
            lock (_sync) return _process is not null && !HasExited(_process);
        }
    }

    public bool IsReady => IsRunning && GetRuntimeProof().Ready;
    public string SelectedTunName { get; private set; } = "";
    public string LastError { get; private set; } = "";
    public string LastErrorCode { get; private set; } = "";

    public ConnectIpRunnerStartResult Start(JsonElement launchMetadata, int deviceId, int timeoutMs)
    {
        Stop();
        if (launchMetadata.ValueKind != JsonValueKind.Object)
        {
            return Fail("connect_ip_launch_metadata_missing", "connect-ip launch metadata required");
        }
        if (string.IsNullOrWhiteSpace(MetadataString(launchMetadata, "admission_token")))
        {
            return Fail("connect_ip_admission_missing", "connect-ip launch metadata has no admission token");
        }
        if (string.IsNullOrWhiteSpace(MetadataString(launchMetadata, "assigned_client_ipv4")))
        {
            return Fail("connect_ip_assigned_client_ipv4_missing", "connect-ip launch metadata has no assigned client IPv4");
        }

        var runnerPath = Path.Combine(_resourcesDirectory, RunnerFileName);
        if (!File.Exists(runnerPath) || !File.Exists(Path.Combine(_resourcesDirectory, "wintun.dll")))
        {
            return Fail("connect_ip_runner_missing", "connect-ip runner not found: " + runnerPath);
        }

        var process = new Process
        {
            StartInfo = new ProcessStartInfo(runnerPath)
            {
                ArgumentList = { "--tun", TunName, "--metadata-stdin" },
                WorkingDirectory = _resourcesDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            },
        };
        process.OutputDataReceived += (_, e) => OnOutput(process, e.Data);
        process.ErrorDataReceived += (_, e) => Log(e.Data);
        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            process.Dispose();
            return Fail("connect_ip_runner_start_failed", ex.Message);
        }

        lock (_sync)
        {
            _process = process;
            _outputEnded = false;
        }
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            process.StandardInput.WriteLine(launchMetadata.GetRawText());
            process.StandardInput.Close();
        }
        catch (IOException)
        {
        }
        Log("runner started device_id=" + deviceId + " tun=" + TunName);

        var deadline = Environment.TickCount64 + timeoutMs;
        while (true)
        {
            var proof = GetRuntimeProof();
            if (proof.Ready)
            {
                SelectedTunName = TunName;
                Log("runner ready family_mode=" + proof.FamilyMode);
                return new ConnectIpRunnerStartResult { Ok = true, Message = "connect-ip runner ready" };
            }
            if (!string.IsNullOrWhiteSpace(proof.FailureCode))
            {
                return Fail(proof.FailureCode, "connect-ip runner failed: " + proof.FailureCode);
            }
            var remaining = deadline - Environment.TickCount64;
            if (remaining <= 0)
            {
                bool reported;
                lock (_sync) reported = _report is not null;
                return reported
                    ? Fail("connect_ip_runner_readiness_incomplete", "connect-ip runner did not prove readiness in time")
                    : Fail("connect_ip_runner_start_timeout", "connect-ip runner start timed out");
            }
            _changed.WaitOne((int)Math.Min(remaining, 1000));
        }
    }

    public void Stop()
    {
        Process? process;
        lock (_sync)
        {
            process = _process;
            _process = null;
            _report = null;
            _failureCode = "";
            SelectedTunName = "";
            LastError = "";
            LastErrorCode = "";
        }
        if (process is not null)
        {
            Log("runner stop");
            Kill(process);
        }
    }

    /// <summary>Cleans up like <see cref="Stop"/> but keeps <paramref name="failureCode"/>, so status reports "failed".</summary>
    public ConnectIpRunnerStartResult StopAfterTerminalFailure(string failureCode)
    {
        Process? process;
        lock (_sync)
        {
            process = _process;
            _process = null;
            _report = null;
            SelectedTunName = "";
        }
        var stopped = process is null || Kill(process);
        SetFailure(failureCode, "connect-ip runner stopped after " + failureCode);
        return stopped
            ? new ConnectIpRunnerStartResult { Ok = true, ErrorCode = failureCode, Message = "connect-ip runner stopped" }
            : new ConnectIpRunnerStartResult { Ok = false, ErrorCode = "connect_ip_runner_stop_failed", Message = "connect-ip runner did not exit" };
    }

    /// <summary>The latest client report, its protected traffic ages advanced to now.</summary>
    public ConnectIpRuntimeProofSnapshot GetRuntimeProof()
    {
        ClientReport? report;
        long reportAt;
        string failureCode;
        bool exited;
        lock (_sync)
        {
            report = _report;
            reportAt = _reportAt;
            failureCode = _failureCode;
            exited = _process is not null && _outputEnded;
        }
        if (string.IsNullOrWhiteSpace(failureCode))
        {
            failureCode = !string.IsNullOrWhiteSpace(report?.FailureCode) ? report.FailureCode
                : exited ? "connect_ip_runner_exited" : "";
        }
        if (report is null)
        {
            return new ConnectIpRuntimeProofSnapshot { FailureCode = failureCode };
        }

        var elapsed = Math.Max(0, Environment.TickCount64 - reportAt);
        return new ConnectIpRuntimeProofSnapshot
        {
            Ready = string.IsNullOrWhiteSpace(failureCode) &&
                    report.TunPresent && report.Dns && report.Https && report.ExpectedEgress && report.LeakFree &&
                    report.MasqueTx > 0 && report.MasqueRx > 0 && report.WintunTx > 0 && report.WintunRx > 0,
            FamilyMode = report.FamilyMode ?? "",
            TunPresent = report.TunPresent,
            Dns = report.Dns,
            Https = report.Https,
            ExpectedEgress = report.ExpectedEgress,
            LeakFree = report.LeakFree,
            MasqueTx = report.MasqueTx,
            MasqueRx = report.MasqueRx,
            WintunTx = report.WintunTx,
            WintunRx = report.WintunRx,
            LastProtectedTxMsAgo = report.LastProtectedTxMsAgo < 0 ? -1 : report.LastProtectedTxMsAgo + elapsed,
            LastProtectedRxMsAgo = report.LastProtectedRxMsAgo < 0 ? -1 : report.LastProtectedRxMsAgo + elapsed,
            FailureCode = failureCode,
        };
    }

    public string BuildLightweightServiceHealthText()
    {
        var proof = GetRuntimeProof();
        return "connect_ip_runner_running=" + IsRunning + Environment.NewLine +
               "connect_ip_ready=" + proof.Ready + Environment.NewLine +
               "connect_ip_tun=" + SelectedTunName + Environment.NewLine +
               "connect_ip_failure_code=" + proof.FailureCode + Environment.NewLine +
               "connect_ip_protected_rx_age_ms=" + proof.LastProtectedRxMsAgo;
    }

    public string BuildServiceHealthText()
    {
        var proof = GetRuntimeProof();
        return BuildLightweightServiceHealthText() + Environment.NewLine +
               "connect_ip_family_mode=" + proof.FamilyMode + Environment.NewLine +
               "connect_ip_proof tun=" + proof.TunPresent + " dns=" + proof.Dns + " https=" + proof.Https +
               " expected_egress=" + proof.ExpectedEgress + " leak_free=" + proof.LeakFree + Environment.NewLine +
               "connect_ip_counters masque_tx=" + proof.MasqueTx + " masque_rx=" + proof.MasqueRx +
               " wintun_tx=" + proof.WintunTx + " wintun_rx=" + proof.WintunRx + Environment.NewLine +
               "connect_ip_protected_tx_age_ms=" + proof.LastProtectedTxMsAgo + Environment.NewLine +
               "connect_ip_last_error=" + LastError;
    }

    private void OnOutput(Process process, string? line)
    {
        if (line is null)
        {
            lock (_sync)
            {
                if (ReferenceEquals(_process, process)) _outputEnded = true;
            }
            _changed.Set();
            return;
        }
        if (string.IsNullOrWhiteSpace(line)) return;
        if (!line.TrimStart().StartsWith('{'))
        {
            Log(line);
            return;
        }
        ClientReport? report;
        try
        {
            report = JsonSerializer.Deserialize<ClientReport>(line);
        }
        catch (JsonException)
        {
            Log("unreadable runner report");
            return;
        }
        lock (_sync)
        {
            if (!ReferenceEquals(_process, process) || report is null) return;
            _report = report;
            _reportAt = Environment.TickCount64;
        }
        _changed.Set();
    }

    private ConnectIpRunnerStartResult Fail(string code, string message)
    {
        Process? process;
        lock (_sync)
        {
            process = _process;
            _process = null;
        }
        if (process is not null) Kill(process);
        SetFailure(code, message);
        Log("runner failed error_code=" + code);
        return new ConnectIpRunnerStartResult { Ok = false, ErrorCode = code, Message = message };
    }

    private void SetFailure(string code, string message)
    {
        lock (_sync)
        {
            _failureCode = code;
            LastErrorCode = code;
            LastError = message;
        }
    }

    private static bool Kill(Process process)
    {
        try
        {
            if (!process.HasExited) process.Kill(true);
            return process.WaitForExit(5000);
        }
        catch (InvalidOperationException)
        {
            return true;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            process.Dispose();
        }
    }

    private static bool HasExited(Process process)
    {
        try
        {
            return process.HasExited;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
    }

    private static string MetadataString(JsonElement metadata, string name)
        => metadata.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    private void Log(string? line)
    {
        if (!string.IsNullOrWhiteSpace(line)) LogReceived?.Invoke("[connect-ip] " + line);
    }

    private sealed class ClientReport
    {
        [JsonPropertyName("tun_present")] public bool TunPresent { get; set; }
        [JsonPropertyName("family_mode")] public string? FamilyMode { get; set; }
        [JsonPropertyName("dns")] public bool Dns { get; set; }
        [JsonPropertyName("https")] public bool Https { get; set; }
        [JsonPropertyName("expected_egress")] public bool ExpectedEgress { get; set; }
        [JsonPropertyName("leak_free")] public bool LeakFree { get; set; }
        [JsonPropertyName("masque_tx")] public long MasqueTx { get; set; }
        [JsonPropertyName("masque_rx")] public long MasqueRx { get; set; }
        [JsonPropertyName("wintun_tx")] public long WintunTx { get; set; }
        [JsonPropertyName("wintun_rx")] public long WintunRx { get; set; }
        [JsonPropertyName("last_protected_tx_ms_ago")] public long LastProtectedTxMsAgo { get; set; } = -1;
        [JsonPropertyName("last_protected_rx_ms_ago")] public long LastProtectedRxMsAgo { get; set; } = -1;
        [JsonPropertyName("failure_code")] public string? FailureCode { get; set; }
    }
}
