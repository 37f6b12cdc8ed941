extern alias service;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Xunit;
using Runner = service::drariZa.Service.ConnectIpMasqueWintunRunner;
using WindowsService = service::drariZa.Service.DrariZaWindowsService;

namespace drariZa.Tests.Service;

/// <summary>Runs the runner against a stand-in client script that speaks the documented stdin/stdout contract.</summary>
public sealed class ConnectIpRunnerTests : IDisposable
{
    private const string ReadyReport =
        "{\"tun_present\":true,\"family_mode\":\"ipv4_only\",\"dns\":true,\"https\":true,\"expected_egress\":true,\"leak_free\":true," +
        "\"masque_tx\":10,\"masque_rx\":20,\"wintun_tx\":30,\"wintun_rx\":40,\"last_protected_tx_ms_ago\":5,\"last_protected_rx_ms_ago\":7}";

    private readonly string _dir = Directory.CreateTempSubdirectory("drariza-runner-").FullName;
    private readonly Runner _runner;

    public ConnectIpRunnerTests()
    {
        _runner = new Runner(_dir);
    }

    public void Dispose()
    {
        _runner.Stop();
        Directory.Delete(_dir, true);
    }

    private static JsonElement Metadata(string admissionToken = "secret-admission")
        => JsonSerializer.SerializeToElement(new WindowsConnectIpLaunchMetadata
        {
            AdmissionToken = admissionToken,
            AssignedClientIpv4 = "10.64.0.2",
            Host = "node.example",
        });

    private void Client(string body)
    {
        File.WriteAllText(Path.Combine(_dir, "wintun.dll"), "");
        var path = Path.Combine(_dir, Runner.RunnerFileName);
        File.WriteAllText(path, "#!/bin/sh\ncd \"$(dirname \"$0\")\"\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    [Fact]
    public void ClientReportBecomesReadyProofAndTokenTravelsOnStdin()
    {
        Client("cat > stdin.txt\necho \"$@\" > args.txt\necho starting\necho '" + ReadyReport + "'\nsleep 30");

        var result = _runner.Start(Metadata(), 7, 5000);

        Assert.True(result.Ok, result.ErrorCode);
        Assert.True(_runner.IsReady);
        Assert.Equal(Runner.TunName, _runner.SelectedTunName);
        var proof = _runner.GetRuntimeProof();
        Assert.Equal("ipv4_only", proof.FamilyMode);
        Assert.Equal((10, 20, 30, 40), (proof.MasqueTx, proof.MasqueRx, proof.WintunTx, proof.WintunRx));
        Thread.Sleep(50);
        Assert.True(_runner.GetRuntimeProof().LastProtectedRxMsAgo >= 50);
        Assert.Contains("secret-admission", File.ReadAllText(Path.Combine(_dir, "stdin.txt")));
        Assert.DoesNotContain("secret-admission", File.ReadAllText(Path.Combine(_dir, "args.txt")));

        _runner.Stop();
        Assert.False(_runner.IsRunning);
        Assert.Equal("", _runner.GetRuntimeProof().FailureCode);
    }

    [Theory]
    [InlineData("echo '{\"tun_present\":true,\"failure_code\":\"connect_ip_admission_rejected\"}'\nsleep 30", "connect_ip_admission_rejected")]
    [InlineData("echo broken >&2\nexit 3", "connect_ip_runner_exited")]
    [InlineData("echo '{\"tun_present\":true,\"masque_tx\":1}'\nsleep 30", "connect_ip_runner_readiness_incomplete")]
    [InlineData("sleep 30", "connect_ip_runner_start_timeout")]
    public void StartFailsWithTheClientsOutcome(string body, string code)
    {
        Client("cat > /dev/null\n" + body);

        var result = _runner.Start(Metadata(), 7, 1500);

        Assert.False(result.Ok);
        Assert.Equal(code, result.ErrorCode);
        Assert.False(_runner.IsRunning);
        Assert.Equal(code, _runner.GetRuntimeProof().FailureCode);
        Assert.Equal(code, _runner.LastErrorCode);
    }

    [Fact]
    public void RefusesIncompleteLaunchAndMissingClient()
    {
        Assert.Equal("connect_ip_admission_missing", _runner.Start(Metadata(""), 7, 1000).ErrorCode);
        Assert.Equal("connect_ip_runner_missing", _runner.Start(Metadata(), 7, 1000).ErrorCode);
    }

    [Fact]
    public void TerminalStopKeepsFailureUntilNextStop()
    {
        Client("cat > /dev/null\necho '" + ReadyReport + "'\nsleep 30");
        Assert.True(_runner.Start(Metadata(), 7, 5000).Ok);

        var cleanup = _runner.StopAfterTerminalFailure("connect_ip_protected_rx_stale");

        Assert.True(cleanup.Ok);
        Assert.False(_runner.IsRunning);
        Assert.Equal("connect_ip_protected_rx_stale", _runner.GetRuntimeProof().FailureCode);
        _runner.Stop();
        Assert.Equal("", _runner.GetRuntimeProof().FailureCode);
    }

    [Fact]
    public void ServiceAnswersStatusWhileAConnectIpStartIsPending()
    {
        // The service as its pipe server runs it, without the Windows-only ServiceBase constructor.
        var service = (WindowsService)RuntimeHelpers.GetUninitializedObject(typeof(WindowsService));
        foreach (var field in typeof(WindowsService).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                     .Where(field => field.IsInitOnly && field.FieldType.GetConstructor(Type.EmptyTypes) is not null))
            field.SetValue(service, Activator.CreateInstance(field.FieldType));
        typeof(WindowsService).GetField("_connectIpRunner", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(service, _runner);
        typeof(WindowsService).GetField("_logDir", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(service, _dir);
        var handle = typeof(WindowsService).GetMethod("HandleRequest", BindingFlags.NonPublic | BindingFlags.Instance)!;
        JsonElement Request(object request) => JsonDocument.Parse((string)handle.Invoke(service, [JsonSerializer.Serialize(request)])!).RootElement;
        Client("cat > /dev/null\nsleep 3");

        Assert.Equal("starting", Request(new { command = "connect-ip", deviceId = 7, launchMetadata = Metadata() }).GetProperty("state").GetString());
        Assert.True(SpinWait.SpinUntil(() => _runner.IsRunning, 5000));
        var watch = Stopwatch.StartNew();
        var status = Request(new { command = "status" });

        Assert.True(watch.ElapsedMilliseconds < 1500, "status waited " + watch.ElapsedMilliseconds + " ms");
        Assert.Equal("starting", status.GetProperty("state").GetString());
        Assert.Equal("stopped", Request(new { command = "stop" }).GetProperty("state").GetString());
    }
}
