extern alias service;

using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Xunit;
using ServicePolicy = service::drariZa.WindowsVpnLaunchPolicy;

namespace drariZa.Tests.Service;

/// <summary>The app's pipe client against a stand-in pipe server that answers with the service's own reply names.</summary>
public sealed class ServiceClientTests : IAsyncDisposable
{
    private readonly string _pipeName = "drariza-test-" + Guid.NewGuid().ToString("N")[..12];
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentQueue<JsonElement> _requests = new();
    private Task? _server;

    private void Serve(Func<JsonElement, int, string> reply)
    {
        _server = Task.Run(async () =>
        {
            var count = 0;
            while (!_cts.IsCancellationRequested)
            {
                await using var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(_cts.Token);
                using var reader = new StreamReader(pipe, Encoding.UTF8, false, 8192, true);
                await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 8192, true) { AutoFlush = true };
                var request = JsonDocument.Parse(await reader.ReadLineAsync(_cts.Token) ?? "{}").RootElement.Clone();
                _requests.Enqueue(request);
                await writer.WriteLineAsync(reply(request, count++));
            }
        });
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        try { if (_server is not null) await _server; } catch (OperationCanceledException) { }
    }

    // Shaped like DrariZaWindowsService.HandleRequest's status answer.
    private static string Status(string state, bool ready = false, string errorCode = "") => JsonSerializer.Serialize(new
    {
        ok = true,
        bypassMode = ready,
        state,
        active_config_device_id = ready ? 42 : 0,
        selectedTun = ready ? "drariZa-TUN-CIP" : "",
        error_code = errorCode,
        error = errorCode.Length > 0 ? "runner failed" : "",
        health = "connect_ip_recovery_in_flight=False",
        connectIpReady = ready,
        connectIpTunPresent = ready,
        connectIpDns = ready,
        connectIpHttps = ready,
        connectIpExpectedEgress = ready,
        connectIpLeakFree = ready,
        connectIpMasqueTx = ready ? 1 : 0,
        connectIpMasqueRx = ready ? 1 : 0,
        connectIpWintunTx = ready ? 1 : 0,
        connectIpWintunRx = ready ? 1 : 0,
        connectIpProtectedRxAgeMs = 120,
        cleanup_state = ready ? "running" : "starting",
    });

    private DrariZaServiceClient Client() => new(_pipeName);

    [Fact]
    public async Task StatusReadsTheServiceNames()
    {
        Serve((_, _) => Status("connected", ready: true));

        var status = await Client().StatusAsync(3000);

        Assert.Equal("status", _requests.Single().GetProperty("command").GetString());
        Assert.NotNull(status);
        Assert.True(status.IsRunning);
        Assert.Equal(42, status.ActiveConfigDeviceId);
        Assert.Equal("drariZa-TUN-CIP", status.SelectedTunName);
        Assert.Equal(120, status.ConnectIpLastProtectedRxMsAgo);
        Assert.False(WindowsDesiredVpnRecoveryPolicy.ServiceRecoveryInFlight(status.ServiceHealth));
        Assert.True(WindowsConnectIpServiceReadiness.IsReady(status));
    }

    [Fact]
    public async Task RepairVpnReadsTheServiceDetail()
    {
        // Shaped like HandleRequest's repair-vpn answer: its outcome travels in "detail".
        Serve((_, _) => JsonSerializer.Serialize(new { ok = true, bypassMode = false, active_config_device_id = 0, health = "core_state=stopped", detail = "vpn repair cleanup completed" }));

        var response = await Client().RepairVpnAsync();

        Assert.Equal("repair-vpn", _requests.Single().GetProperty("command").GetString());
        Assert.Equal("vpn repair cleanup completed", response?.Message);
    }

    [Fact]
    public async Task ParsedLinkReachesTheServiceConnectWithEveryField()
    {
        var profile = new VlessLinkParser().Parse(Xray.VlessXrayConfigTests.RealityLink)!;
        profile.ClientDeviceId = 77;
        var config = XrayConfigFactory.Build(profile);
        // Shaped like HandleRequest's answer to an authorized "connect".
        Serve((_, _) => JsonSerializer.Serialize(new
        {
            ok = true, bypassMode = true, state = "connected", active_config_device_id = 77, selectedTun = "drariZa-TUN",
            error_code = "", error = "", health = "state=connected", error_reason = "connected",
        }));

        var response = await Client().ConnectAsync(config, "198.51.100.20", profile.ClientDeviceId, WindowsVpnLaunchPolicy.LegacyRouteMode, true, 5000);

        var request = _requests.Single();
        Assert.Equal("connect", request.GetProperty("command").GetString());
        Assert.Equal(config, request.GetProperty("xrayConfig").GetString());
        Assert.Equal("198.51.100.20", request.GetProperty("serverIp").GetString());
        Assert.Equal(77, request.GetProperty("deviceId").GetInt32());
        Assert.True(ServicePolicy.IsLegacyConnectAuthorized(request.GetProperty("legacyLaunchAllowed").GetBoolean(), request.GetProperty("routeMode").GetString() ?? ""));
        Assert.NotNull(response);
        Assert.True(response.Ok);
        Assert.True(response.IsRunning);
        Assert.Equal(77, response.ActiveConfigDeviceId);
        Assert.Equal("drariZa-TUN", response.SelectedTunName);
    }

    [Fact]
    public async Task NoServiceGivesNull()
        => Assert.Null(await Client().StatusAsync(300));

    [Fact]
    public async Task ConnectIpPollsFromStartingToReady()
    {
        Serve((request, n) => n < 3 ? Status("starting") : Status("connected", ready: true));

        var response = await Client().ConnectIpAsync(new WindowsConnectIpLaunchMetadata { DeviceId = 42, AdmissionToken = "adm" }, 10000);

        Assert.NotNull(response);
        Assert.True(WindowsConnectIpServiceReadiness.IsReady(response));
        Assert.Equal(42, response.ActiveConfigDeviceId);
        var first = _requests.First();
        Assert.Equal("connect-ip", first.GetProperty("command").GetString());
        Assert.Equal(42, first.GetProperty("deviceId").GetInt32());
        Assert.Equal("adm", first.GetProperty("launchMetadata").GetProperty("admission_token").GetString());
        Assert.All(_requests.Skip(1), r => Assert.Equal("status", r.GetProperty("command").GetString()));
    }

    [Fact]
    public async Task ConnectIpReturnsTheRunnerFailure()
    {
        Serve((_, n) => n < 2 ? Status("starting") : Status("failed", errorCode: "connect_ip_runner_exited"));

        var response = await Client().ConnectIpAsync(new WindowsConnectIpLaunchMetadata { DeviceId = 42 }, 10000);

        Assert.NotNull(response);
        Assert.False(response.Ok);
        Assert.Equal("connect_ip_runner_exited", response.ErrorCode);
        Assert.Equal("runner failed", response.Message);
    }

    [Fact]
    public async Task ConnectIpTimesOutWithTheRecoverableCode()
    {
        Serve((_, _) => Status("starting"));

        var response = await Client().ConnectIpAsync(new WindowsConnectIpLaunchMetadata { DeviceId = 42 }, 1500);

        Assert.NotNull(response);
        Assert.False(response.Ok);
        Assert.Equal("connect_ip_runner_start_timeout", response.ErrorCode);
        Assert.True(WindowsDesiredVpnRecoveryPolicy.IsRecoverableStartFailure(response.ErrorCode));
    }
}
