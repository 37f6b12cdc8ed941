/*
 * Checks whether a VLESS link really gives internet access from this machine. CheckAsync parses
 * the link, picks a free local SOCKS port and writes an Xray config for that port into a temp
 * folder. It then starts the bundled xray.exe with that config and, after a short start-up pause,
 * has RunCurlAsync fetch the external IP through the proxy. Xray's console output is collected in
 * a shared buffer and saved to a log file beside the config. Errors inside the main block come
 * back as a DeviceHealthResult with Ok false, and a still-running Xray is killed before returning.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace drariZa;

public static class DeviceHealthChecker
{
    public static async Task<DeviceHealthResult> CheckAsync(string vlessUri)
    {
        if (string.IsNullOrWhiteSpace(vlessUri) || !vlessUri.StartsWith("vless://", StringComparison.OrdinalIgnoreCase))
            return new DeviceHealthResult { Ok = false, Message = "VLESS-ссылка недоступна." };

        // The file names are fixed inside one temp subfolder, so each check overwrites the
        // previous config and log.
        var dir = Path.Combine(Path.GetTempPath(), "drariZa", "health");
        Directory.CreateDirectory(dir);

        var parser = new VlessLinkParser();
        var profile = parser.Parse(vlessUri);
        if (profile == null)
            return new DeviceHealthResult { Ok = false, Message = "Не удалось разобрать VLESS-ссылку." };

        var configPath = Path.Combine(dir, "xray-health.json");
        var logPath = Path.Combine(dir, "xray-health.log");

        Process? xray = null;
        try
        {
            // The port is picked before the config is built because the config and the later curl
            // call must use the same port.
            var localSocksPort = LocalSocksPortManager.SelectAvailablePort(AppContext.BaseDirectory, null);

            var config = XrayConfigFactory.Build(profile, localSocksPort);
            config = FixInvalidDomainCidrRoutes(config, profile);

            // Written as UTF-8 without a byte-order mark, so the file starts directly with the
            // config text.
            File.WriteAllText(configPath, config, new UTF8Encoding(false));

            var baseDir = AppContext.BaseDirectory;
            var xrayPath = Path.Combine(baseDir, "Resources", "xray.exe");

            if (!File.Exists(xrayPath))
                return new DeviceHealthResult { Ok = false, Message = "Не найден xray.exe.", Details = xrayPath };

            var psi = new ProcessStartInfo
            {
                FileName = xrayPath,
                Arguments = $"run -c \"{configPath}\"",
                WorkingDirectory = Path.GetDirectoryName(xrayPath),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            xray = new Process
            {
                StartInfo = psi,
                EnableRaisingEvents = true
            };

            var assetDir = Path.Combine(baseDir, "Resources");
            // Xray looks for its asset files in the folder named by XRAY_LOCATION_ASSET; here that
            // is the Resources folder holding the executable.
            xray.StartInfo.Environment["XRAY_LOCATION_ASSET"] = assetDir;

            var log = new StringBuilder();

            // Output and error events arrive on thread-pool threads, possibly at the same time, so
            // both handlers lock the shared StringBuilder.
            xray.OutputDataReceived += (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                    lock (log) log.AppendLine("[xray] " + e.Data);
            };

            xray.ErrorDataReceived += (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                    lock (log) log.AppendLine("[xray] " + e.Data);
            };

            xray.Start();
            // Asynchronous reading can only begin after Start. Draining both redirected streams
            // keeps Xray from stalling once a pipe buffer fills.
            xray.BeginOutputReadLine();
            xray.BeginErrorReadLine();

            // The pause gives an Xray that rejects its config time to exit. That case is then
            // reported with its own log instead of as a curl failure.
            await Task.Delay(1400);

            if (xray.HasExited)
            {
                File.WriteAllText(logPath, log.ToString(), new UTF8Encoding(false));

                return new DeviceHealthResult
                {
                    Ok = false,
                    Message = "Xray завершился сразу после запуска.",
                    Details = log.ToString()
                };
            }

            // Curl runs while Xray is still up. Xray is stopped only afterwards, and its log is
            // saved together with curl's details.
            var result = await RunCurlAsync(localSocksPort);

            try
            {
                // Kill(true) also ends child processes; errors such as the process exiting in
                // between are ignored.
                if (!xray.HasExited)
                    xray.Kill(true);
            }
            catch
            {
            }

            File.WriteAllText(
                logPath,
                log + Environment.NewLine + result.Details,
                new UTF8Encoding(false));

            return result;
        }
        catch (Exception ex)
        {
            try
            {
                if (xray != null && !xray.HasExited)
                    xray.Kill(true);
            }
            catch
            {
            }

            return new DeviceHealthResult
            {
                Ok = false,
                Message = "Ошибка проверки доступа.",
                Details = ex.Message
            };
        }
        finally
        {
            // Runs on every exit from the try block, including the early returns, so the process
            // handle is always released.
            xray?.Dispose();
        }
    }

    private static string FixInvalidDomainCidrRoutes(string config, VlessProfile profile)
    {
        try
        {
            var address = profile.Address?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(address) || IPAddress.TryParse(address, out _))
                return config;

            var ipv4 = Dns.GetHostAddresses(address)
                .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork)
                .Select(ip => ip.ToString())
                .ToList();

            if (ipv4.Count == 0)
                return config;

            var ip = ipv4[0];

            config = config.Replace($"{address}/32", $"{ip}/32");
            config = config.Replace($"\\\"{address}/32\\\"", $"\\\"{ip}/32\\\"");

            return config;
        }
        catch
        {
            return config;
        }
    }

    private static async Task<DeviceHealthResult> RunCurlAsync(int localSocksPort)
    {
        try
        {
            // socks5h makes the proxy, not this machine, resolve api.ipify.org. The reply is the
            // public IP that traffic leaves from. -sS hides the progress meter but still prints
            // errors.
            var psi = new ProcessStartInfo
            {
                FileName = "curl.exe",
                Arguments = $"-x socks5h://127.0.0.1:{localSocksPort} https://api.ipify.org --connect-timeout 10 --max-time 15 -sS",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            using var proc = Process.Start(psi);

            if (proc == null)
                return new DeviceHealthResult { Ok = false, Message = "Не удалось запустить curl.exe." };

            // Both streams are read before waiting so neither pipe can fill and stall curl. The 17
            // s guard sits just above curl's own 15 s --max-time, so normally curl times itself
            // out first.
            var outputTask = proc.StandardOutput.ReadToEndAsync();
            var errorTask = proc.StandardError.ReadToEndAsync();
            var waitTask = proc.WaitForExitAsync();

            if (await Task.WhenAny(waitTask, Task.Delay(17000)) != waitTask)
            {
                try
                {
                    proc.Kill(true);
                }
                catch
                {
                }

                return new DeviceHealthResult
                {
                    Ok = false,
                    Message = "Проверка зависла по таймауту.",
                    Details = "curl.exe не завершился за 17 секунд"
                };
            }

            var output = (await outputTask).Trim();
            var error = (await errorTask).Trim();

            // Success needs exit code 0 and a non-empty body; the body becomes Ip and stderr goes
            // to Details.
            if (proc.ExitCode == 0 && !string.IsNullOrWhiteSpace(output))
            {
                return new DeviceHealthResult
                {
                    Ok = true,
                    Ip = output,
                    Message = $"Работает · внешний IP: {output}",
                    Details = error
                };
            }

            return new DeviceHealthResult
            {
                Ok = false,
                Message = "Доступ не отвечает.",
                Details = (output + Environment.NewLine + error).Trim()
            };
        }
        catch (Exception ex)
        {
            return new DeviceHealthResult
            {
                Ok = false,
                Message = "Ошибка curl-проверки.",
                Details = ex.Message
            };
        }
    }
}
