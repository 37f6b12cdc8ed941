using System.IO.Pipes;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace drariZa;

/// <summary>
/// The app's end of the pipe <c>drariza-service</c>: one UTF-8 JSON line out and one back per connection.
/// Returns null when the service does not answer.
/// </summary>
public sealed class DrariZaServiceClient
{
    public const string DefaultPipeName = "drariza-service";
    private const int PollIntervalMs = 500;
    private const int PollRequestTimeoutMs = 3000;

    private readonly string _pipeName;

    public DrariZaServiceClient(string pipeName = DefaultPipeName)
    {
        _pipeName = pipeName;
    }

    public Task<DrariZaServiceResponse?> StatusAsync(int timeoutMs) => SendAsync(new { command = "status" }, timeoutMs);

    public Task<DrariZaServiceResponse?> StatusDetailedAsync(int timeoutMs) => SendAsync(new { command = "status-detailed" }, timeoutMs);

    public Task<DrariZaServiceResponse?> StopAsync(int timeoutMs) => SendAsync(new { command = "stop" }, timeoutMs);

    public Task<DrariZaServiceResponse?> RepairVpnAsync() => SendAsync(new { command = "repair-vpn" }, 30000);

    /// <summary>The legacy Xray start; the service answers once CoreManager has started or failed.</summary>
    public Task<DrariZaServiceResponse?> ConnectAsync(string xrayConfig, string serverIp, int deviceId, string routeMode, bool legacyLaunchAllowed, int timeoutMs)
        => SendAsync(new { command = "connect", xrayConfig, serverIp, deviceId, routeMode, legacyLaunchAllowed }, timeoutMs);

    /// <summary>
    /// Hands the launch metadata to the service, which answers "starting" at once, then polls <c>status</c> until the
    /// CONNECT-IP proof is ready, the start fails, or <paramref name="timeoutMs"/> passes.
    /// </summary>
    public async Task<DrariZaServiceResponse?> ConnectIpAsync(WindowsConnectIpLaunchMetadata metadata, int timeoutMs)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        var response = await SendAsync(new { command = "connect-ip", deviceId = metadata.DeviceId, launchMetadata = metadata }, Math.Min(timeoutMs, 10000));
        if (response is null || !response.Ok) return response;

        while (!WindowsConnectIpServiceReadiness.IsReady(response))
        {
            if (string.Equals(response.State, "failed", StringComparison.OrdinalIgnoreCase))
            {
                response.Ok = false;
                if (string.IsNullOrWhiteSpace(response.Message)) response.Message = response.LastError;
                return response;
            }
            var remaining = deadline - Environment.TickCount64;
            if (remaining <= 0)
            {
                return new DrariZaServiceResponse
                {
                    Ok = false,
                    State = response.State,
                    ErrorCode = "connect_ip_runner_start_timeout",
                    Message = "CONNECT-IP runner did not become ready in " + timeoutMs + " ms",
                    ServiceHealth = response.ServiceHealth,
                };
            }
            await Task.Delay((int)Math.Min(remaining, PollIntervalMs));
            remaining = Math.Max(1, deadline - Environment.TickCount64);
            response = await StatusAsync((int)Math.Min(remaining, PollRequestTimeoutMs)) ?? response;
        }
        return response;
    }

    /// <summary>True when the pipe answers; starts the installed service first if it is stopped.</summary>
    public async Task<bool> EnsureServiceReadyAsync(int timeoutMs)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        if (await StatusAsync(Math.Min(timeoutMs, 1500)) is { Ok: true }) return true;
        var started = await Task.Run(() =>
        {
            try
            {
                using var controller = new ServiceController(ServiceRepairCommand.ServiceName);
                if (controller.Status == ServiceControllerStatus.Stopped) controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(Math.Max(0, deadline - Environment.TickCount64)));
                return true;
            }
            catch
            {
                return false;
            }
        });
        while (started && Environment.TickCount64 < deadline)
        {
            if (await StatusAsync(1500) is { Ok: true }) return true;
            await Task.Delay(PollIntervalMs);
        }
        return false;
    }

    public Task<bool> IsWindowsServiceInstalledAsync() => Task.Run(() => FindService() is not null);

    public Task<bool> StopWindowsServiceAsync(int timeoutMs) => Task.Run(() =>
    {
        try
        {
            using var controller = new ServiceController(ServiceRepairCommand.ServiceName);
            if (controller.Status != ServiceControllerStatus.Stopped) controller.Stop();
            controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(timeoutMs));
            return true;
        }
        catch
        {
            return false;
        }
    });

    public async Task<ServiceHealthSnapshot> CheckHealthAsync(int timeoutMs, Action<string>? progress)
    {
        var snapshot = new ServiceHealthSnapshot();
        progress?.Invoke("Проверяю системную службу...");
        ReadServiceState(snapshot);
        if (!snapshot.Exists)
        {
            snapshot.Message = "Системная служба drariZa не установлена.";
            return snapshot;
        }

        snapshot.ImagePath = ReadImagePath();
        snapshot.ImagePathOk = File.Exists(ExecutablePath(snapshot.ImagePath));
        if (!snapshot.ImagePathOk)
        {
            snapshot.Message = "Файл системной службы drariZa не найден.";
            return snapshot;
        }

        progress?.Invoke("Подключаюсь к системной службе...");
        snapshot.IpcAvailable = await EnsureServiceReadyAsync(timeoutMs);
        ReadServiceState(snapshot);
        snapshot.Message = snapshot.IsHealthy
            ? "Системная служба drariZa работает."
            : "Системная служба drariZa не отвечает.";
        return snapshot;
    }

    public Task<ServiceRepairResult> RepairAsync() => ServiceRepairCommand.RunAsync();

    private async Task<DrariZaServiceResponse?> SendAsync(object request, int timeoutMs)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            await using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(cts.Token);
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 8192, true);
            await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 8192, true) { AutoFlush = true };
            await writer.WriteLineAsync(JsonSerializer.Serialize(request).AsMemory(), cts.Token);
            var line = await reader.ReadLineAsync(cts.Token);
            return string.IsNullOrWhiteSpace(line) ? null : JsonSerializer.Deserialize<DrariZaServiceResponse>(line);
        }
        catch
        {
            return null;
        }
    }

    private static ServiceController? FindService()
    {
        try
        {
            return ServiceController.GetServices()
                .FirstOrDefault(s => s.ServiceName.Equals(ServiceRepairCommand.ServiceName, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return null;
        }
    }

    private static void ReadServiceState(ServiceHealthSnapshot snapshot)
    {
        using var service = FindService();
        snapshot.Exists = service is not null;
        if (service is null) return;
        try
        {
            snapshot.Status = service.Status.ToString().ToUpperInvariant();
            snapshot.StartType = service.StartType.ToString().ToUpperInvariant();
        }
        catch
        {
        }
    }

    private static string ReadImagePath()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceRepairCommand.ServiceName);
            return key?.GetValue("ImagePath") as string ?? "";
        }
        catch
        {
            return "";
        }
    }

    private static string ExecutablePath(string imagePath)
    {
        var path = Environment.ExpandEnvironmentVariables(imagePath.Trim());
        if (path.StartsWith('"'))
        {
            var end = path.IndexOf('"', 1);
            return end > 0 ? path[1..end] : path.Trim('"');
        }
        var exe = path.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exe > 0 ? path[..(exe + 4)] : path;
    }
}
