using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace drariZa;

/// <summary>
/// The legacy Xray tunnel: xray.exe serves a local SOCKS port, tun2proxy carries the Wintun adapter
/// <see cref="TunName"/> into it, and the default route and DNS point at that adapter.
/// The programs ship in <c>Resources\</c> beside the executable.
/// </summary>
public sealed class CoreManager
{
    public const string TunName = "drariZa-TUN";
    private const string Tun2ProxyFileName = "tun2proxy-bin.exe";
    private const int StepTimeoutMs = 10000;
    private static readonly string[] ResourceFiles = { "xray.exe", Tun2ProxyFileName, "wintun.dll", "geoip.dat", "geosite.dat" };

    // Same cleanup as ServiceRepairCommand: DNS reset on every drariZa adapter, and its default route removed.
    private const string TunCleanupScript =
        "Get-NetAdapter -IncludeHidden -ErrorAction SilentlyContinue | Where-Object { $_.Name -like 'drariZa-TUN*' } | ForEach-Object { " +
        "Remove-NetRoute -InterfaceAlias $_.Name -DestinationPrefix '0.0.0.0/0' -Confirm:$false -ErrorAction SilentlyContinue; " +
        "Set-DnsClientServerAddress -InterfaceAlias $_.Name -ResetServerAddresses -ErrorAction SilentlyContinue }";

    private const string DefaultRouteOwnerScript =
        "Get-NetRoute -AddressFamily IPv4 -ErrorAction SilentlyContinue | Where-Object { $_.DestinationPrefix -in '0.0.0.0/0','0.0.0.0/1','128.0.0.0/1' } | " +
        "Sort-Object { -[int]$_.DestinationPrefix.Split('/')[1] }, { $_.RouteMetric + $_.InterfaceMetric } | Select-Object -First 1 -ExpandProperty InterfaceAlias";

    private readonly object _sync = new();
    private Process? _xray;
    private Process? _tun2proxy;
    private TextWriter? _coreLog;
    private string _state = "stopped";
    private string _serverIp = "";
    private string _underlayName = "";

    public event Action<string>? LogReceived;

    public static string ResourcesDirectory => Path.Combine(AppContext.BaseDirectory, "Resources");
    public static string ConfigPath => Path.Combine(Path.GetTempPath(), "drariZa", "xray.json");
    public static string CoreLogPath => Path.Combine(Path.GetTempPath(), "drariZa", "core.log");

    public bool IsRunning => State == "connected";

    public string State => _state == "connected" && !(Alive(_xray) && Alive(_tun2proxy)) ? "failed" : _state;

    public string SelectedTunName { get; private set; } = "";
    public string LastError { get; private set; } = "";
    public string LastErrorCode { get; private set; } = "";

    /// <summary>Starts the tunnel; throws <see cref="TunnelStartupException"/> with the failing step's code.</summary>
    public void Start(string xrayConfigJson, string serverIp)
    {
        lock (_sync)
        {
            Stop();
            _state = "starting";
            try
            {
                StartTunnel(xrayConfigJson, serverIp);
                _state = "connected";
                Emit("[core] connected tun=" + SelectedTunName);
            }
            catch (Exception ex)
            {
                var code = ex is TunnelStartupException startup ? startup.Code : "connect_failed";
                Emit("[core] start failed error_code=" + code + " " + ex.Message);
                StopTunnel();
                _state = "failed";
                LastError = ex.Message;
                LastErrorCode = code;
                throw;
            }
        }
    }

    public void Stop()
    {
        lock (_sync)
        {
            if (_xray is not null || _tun2proxy is not null || _serverIp.Length > 0)
            {
                Emit("[core] stop");
                StopTunnel();
            }
            _state = "stopped";
            LastError = "";
            LastErrorCode = "";
        }
    }

    /// <summary>Removes what a crashed service or a reboot left: stray xray/tun2proxy, the service's CONNECT-IP client, and the adapters' route and DNS.</summary>
    public void CleanupAfterCrashOrReboot()
    {
        lock (_sync)
        {
            Stop();
            KillStrayResourceProcesses();
            RunPowerShell(TunCleanupScript);
        }
    }

    public void DeepNetworkCleanup()
    {
        lock (_sync)
        {
            CleanupAfterCrashOrReboot();
            RunPowerShell("Get-NetAdapter -IncludeHidden -ErrorAction SilentlyContinue | Where-Object { $_.Name -like 'drariZa-TUN*' } | " +
                          "Disable-NetAdapter -Confirm:$false -ErrorAction SilentlyContinue");
            Run("ipconfig", "/flushdns");
            Emit("[core] deep network cleanup done");
        }
    }

    public string BuildLightweightServiceHealthText()
        => "core_state=" + State + Environment.NewLine +
           "core_running=" + IsRunning + Environment.NewLine +
           "core_tun=" + SelectedTunName + Environment.NewLine +
           "core_error_code=" + LastErrorCode;

    public string BuildServiceHealthText()
    {
        var text = BuildLightweightServiceHealthText();
        if (!IsRunning) return text;
        var owner = RunPowerShell(DefaultRouteOwnerScript).Output.Trim();
        text += Environment.NewLine + "default_route_interface=" + owner;
        if (owner.Length > 0 &&
            !owner.StartsWith("drariZa-TUN", StringComparison.OrdinalIgnoreCase) &&
            !owner.Equals(_underlayName, StringComparison.OrdinalIgnoreCase))
        {
            text += Environment.NewLine + "reason=foreign_vpn_route_override";
        }
        return text;
    }

    private void StartTunnel(string xrayConfigJson, string serverIp)
    {
        foreach (var file in ResourceFiles)
        {
            if (!File.Exists(Path.Combine(ResourcesDirectory, file)))
            {
                throw new TunnelStartupException("missing_resource_file", "missing resource file: " + file);
            }
        }
        var socksPort = ReadSocksPort(xrayConfigJson);

        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, xrayConfigJson, new UTF8Encoding(false));
        _coreLog = TextWriter.Synchronized(new StreamWriter(CoreLogPath, false, new UTF8Encoding(false)) { AutoFlush = true });

        _xray = Launch("xray.exe", "[xray] ", "run", "-c", ConfigPath);
        WaitFor(() => IsPortOpen(socksPort), _xray, "socks_not_open", "socks_not_open", "xray SOCKS port " + socksPort + " did not open");

        var underlay = FindUnderlay();
        _underlayName = underlay?.Name ?? "";
        var gateway = underlay?.GetIPProperties().GatewayAddresses
            .Select(g => g.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));

        _tun2proxy = Launch(Tun2ProxyFileName, "[tun2proxy] ", "--tun", TunName, "--proxy", "socks5://127.0.0.1:" + socksPort, "--dns", "over-tcp");
        try
        {
            WaitFor(() => FindTun() is not null, _tun2proxy, "tun2proxy_exited", "tun_interface_not_found", "adapter " + TunName + " did not appear");
        }
        catch (TunnelStartupException ex) when (ex.Code == "tun2proxy_exited")
        {
            _tun2proxy.WaitForExit();
            var log = ReadCoreLog();
            if (log.Contains("already exists", StringComparison.OrdinalIgnoreCase))
                throw new TunnelStartupException("tun_create_failed_already_exists", "Wintun adapter already exists", ex);
            if (log.Contains("cannot find the file", StringComparison.OrdinalIgnoreCase))
                throw new TunnelStartupException("tun_create_failed_file_not_found", "Wintun adapter file not found", ex);
            throw;
        }
        SelectedTunName = FindTun()!.Name;

        _serverIp = serverIp;
        if (gateway is null ||
            Run("route", "add " + serverIp + " mask 255.255.255.255 " + gateway + " metric 1").ExitCode != 0 ||
            Run("netsh", "interface ipv4 add route 0.0.0.0/0 \"" + SelectedTunName + "\" metric=1 store=active").ExitCode != 0)
        {
            throw new TunnelStartupException("route_failed", "route setup failed, underlay gateway=" + gateway);
        }
        if (Run("netsh", "interface ipv4 set dnsservers name=\"" + SelectedTunName + "\" source=static address=1.1.1.1 register=primary validate=no").ExitCode != 0)
        {
            throw new TunnelStartupException("dns_failed", "DNS setup failed on " + SelectedTunName);
        }
    }

    private void StopTunnel()
    {
        Kill(_tun2proxy);
        Kill(_xray);
        _tun2proxy?.Dispose();
        _xray?.Dispose();
        _tun2proxy = null;
        _xray = null;
        if (_serverIp.Length > 0)
        {
            Run("route", "delete " + _serverIp);
            _serverIp = "";
        }
        if (SelectedTunName.Length > 0)
        {
            RunPowerShell(TunCleanupScript);
            SelectedTunName = "";
        }
        _coreLog?.Dispose();
        _coreLog = null;
    }

    private Process Launch(string fileName, string logPrefix, params string[] args)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(ResourcesDirectory, fileName))
        {
            WorkingDirectory = ResourcesDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        var process = new Process { StartInfo = startInfo };
        process.OutputDataReceived += (_, e) => Forward(logPrefix, e.Data);
        process.ErrorDataReceived += (_, e) => Forward(logPrefix, e.Data);
        try
        {
            process.Start();
        }
        catch (Exception ex) when (ex is Win32Exception or FileNotFoundException)
        {
            throw new TunnelStartupException("defender_may_have_blocked_file", fileName + " could not start: " + ex.Message, ex);
        }
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    private void Forward(string prefix, string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        try { _coreLog?.WriteLine(line); } catch { }
        Emit(prefix + line);
    }

    private void Emit(string line) => LogReceived?.Invoke(line);

    private static void WaitFor(Func<bool> done, Process process, string exitCode, string timeoutCode, string message)
    {
        var deadline = Environment.TickCount64 + StepTimeoutMs;
        while (!done())
        {
            if (process.HasExited) throw new TunnelStartupException(exitCode, message + " (exit code " + process.ExitCode + ")");
            if (Environment.TickCount64 > deadline) throw new TunnelStartupException(timeoutCode, message);
            Thread.Sleep(200);
        }
    }

    private static int ReadSocksPort(string xrayConfigJson)
    {
        using var doc = JsonDocument.Parse(xrayConfigJson);
        if (doc.RootElement.TryGetProperty("inbounds", out var inbounds) && inbounds.ValueKind == JsonValueKind.Array)
        {
            foreach (var inbound in inbounds.EnumerateArray())
            {
                if (inbound.TryGetProperty("protocol", out var protocol) && protocol.GetString() == "socks" &&
                    inbound.TryGetProperty("port", out var port) && port.TryGetInt32(out var value))
                {
                    return value;
                }
            }
        }
        throw new TunnelStartupException("socks_not_open", "xray config has no socks inbound");
    }

    private static bool IsPortOpen(int port)
    {
        try
        {
            using var client = new TcpClient();
            return client.ConnectAsync(IPAddress.Loopback, port).Wait(500) && client.Connected;
        }
        catch
        {
            return false;
        }
    }

    private static NetworkInterface? FindTun()
        => NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => n.Name.StartsWith(TunName, StringComparison.OrdinalIgnoreCase));

    private static NetworkInterface? FindUnderlay()
        => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                        n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                        !n.Name.StartsWith("drariZa-TUN", StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault(n => n.GetIPProperties().GatewayAddresses
                .Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)));

    private string ReadCoreLog()
    {
        try
        {
            using var stream = new FileStream(CoreLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd();
        }
        catch
        {
            return "";
        }
    }

    private void KillStrayResourceProcesses()
    {
        foreach (var name in new[] { "xray", Path.GetFileNameWithoutExtension(Tun2ProxyFileName), "connect-ip-masque-wintun" })
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                try
                {
                    var path = process.MainModule?.FileName ?? "";
                    if (path.StartsWith(ResourcesDirectory, StringComparison.OrdinalIgnoreCase))
                    {
                        Emit("[core] killing stray " + name + " pid=" + process.Id);
                        Kill(process);
                    }
                }
                catch
                {
                }
                finally
                {
                    process.Dispose();
                }
            }
        }
    }

    private static bool Alive(Process? process)
    {
        try
        {
            return process is not null && !process.HasExited;
        }
        catch
        {
            return false;
        }
    }

    private static void Kill(Process? process)
    {
        if (process is null) return;
        try
        {
            if (!process.HasExited) process.Kill(true);
            process.WaitForExit(3000);
        }
        catch
        {
        }
    }

    private (int ExitCode, string Output) RunPowerShell(string script)
        => Run("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"");

    private (int ExitCode, string Output) Run(string fileName, string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            })!;
            var output = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(15000))
            {
                Kill(process);
                Emit("[core] " + fileName + " timed out");
                return (-1, "");
            }
            return (process.ExitCode, output.Result);
        }
        catch (Exception ex)
        {
            Emit("[core] " + fileName + " failed: " + ex.Message);
            return (-1, "");
        }
    }
}
