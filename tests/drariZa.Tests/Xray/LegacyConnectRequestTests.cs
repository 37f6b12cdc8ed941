extern alias service;

using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Xunit;
using ServicePolicy = service::drariZa.WindowsVpnLaunchPolicy;

namespace drariZa.Tests.Xray;

/// <summary>
/// The app's legacy <c>connect</c> against a stand-in pipe server that reads the request as
/// DrariZaWindowsService.HandleRequest does and answers with its reply names.
/// </summary>
public class LegacyConnectRequestTests
{
    private sealed record ConnectRead(string Command, string XrayConfig, string ServerIp, int DeviceId, bool Authorized);

    private static async Task<(DrariZaServiceResponse? Response, ConnectRead Read)> RoundTripAsync(
        Func<DrariZaServiceClient, Task<DrariZaServiceResponse?>> send, Func<ConnectRead, string> reply)
    {
        var pipeName = "drariza-xray-" + Guid.NewGuid().ToString("N")[..12];
        ConnectRead? read = null;
        var server = Task.Run(async () =>
        {
            await using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(10));
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 8192, true);
            await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 8192, true) { AutoFlush = true };
            using var doc = JsonDocument.Parse(await reader.ReadLineAsync() ?? "{}");
            var root = doc.RootElement;
            var routeMode = root.TryGetProperty("routeMode", out var routeModeEl) ? routeModeEl.GetString() ?? "" : "";
            var legacyLaunchAllowed = root.TryGetProperty("legacyLaunchAllowed", out var allowedEl) && allowedEl.ValueKind == JsonValueKind.True;
            read = new ConnectRead(
                root.GetProperty("command").GetString() ?? "",
                root.TryGetProperty("xrayConfig", out var xrayEl) ? xrayEl.GetString() ?? "" : "",
                root.TryGetProperty("serverIp", out var ipEl) ? ipEl.GetString() ?? "" : "",
                root.TryGetProperty("deviceId", out var deviceEl) ? deviceEl.GetInt32() : 0,
                ServicePolicy.IsLegacyConnectAuthorized(legacyLaunchAllowed, routeMode));
            await writer.WriteLineAsync(reply(read));
        });
        var response = await send(new DrariZaServiceClient(pipeName));
        await server;
        return (response, read!);
    }

    // Shaped like the service's answers to "connect".
    private static string Reply(ConnectRead read) => read.Authorized
        ? JsonSerializer.Serialize(new
        {
            ok = true, bypassMode = true, state = "connected", active_config_device_id = read.DeviceId, selectedTun = "drariZa-TUN",
            error_code = "", error = "", health = "state=connected", error_reason = "connected",
        })
        : JsonSerializer.Serialize(new
        {
            ok = false, bypassMode = false, active_config_device_id = 0,
            error_code = "windows_legacy_fallback_blocked", error = "legacy connect requires explicit legacy route mode",
        });

    [Fact]
    public async Task ParsedLinkReachesTheServiceConnectWithEveryField()
    {
        var profile = new VlessLinkParser().Parse(VlessXrayConfigTests.RealityLink)!;
        profile.ClientDeviceId = 77;
        var config = XrayConfigFactory.Build(profile);

        var (response, read) = await RoundTripAsync(
            c => c.ConnectAsync(config, "198.51.100.20", profile.ClientDeviceId, WindowsVpnLaunchPolicy.LegacyRouteMode, true, 5000), Reply);

        Assert.Equal(new ConnectRead("connect", config, "198.51.100.20", 77, true), read);
        Assert.NotNull(response);
        Assert.True(response.Ok);
        Assert.True(response.IsRunning);
        Assert.Equal(77, response.ActiveConfigDeviceId);
        Assert.Equal("drariZa-TUN", response.SelectedTunName);
    }

    [Theory]
    [InlineData(false, "legacy-connect-stream")]
    [InlineData(true, "connect-ip")]
    public async Task ServiceRefusesConnectWithoutTheLegacyGrant(bool legacyLaunchAllowed, string routeMode)
    {
        var (response, read) = await RoundTripAsync(
            c => c.ConnectAsync("{}", "198.51.100.20", 5, routeMode, legacyLaunchAllowed, 5000), Reply);

        Assert.False(read.Authorized);
        Assert.NotNull(response);
        Assert.False(response.Ok);
        Assert.False(response.IsRunning);
        Assert.Equal("windows_legacy_fallback_blocked", response.ErrorCode);
        Assert.Equal("legacy connect requires explicit legacy route mode", response.LastError);
    }
}
