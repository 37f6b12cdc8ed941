using System.Diagnostics;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace drariZa;

public sealed record DiagnosticsBundleResult(string ZipPath, long SizeBytes, string Sha256);

// The support diagnostics zip: app version, service state, the app's and the service's logs,
// routes, DNS and network configuration. Every text goes through Redact before it is written.
public static class DiagnosticsBundle
{
    private static readonly (Regex Pattern, string Replacement)[] Rules =
    [
        (new Regex(@"vless://[^\s""'<>]+", RegexOptions.IgnoreCase), "vless://***"),
        (new Regex(@"(?im)^(\s*(?:set-)?cookie\s*:\s*).+$"), "$1***"),
        (new Regex(@"\b(Bearer\s+)[A-Za-z0-9\-._~+/]+=*", RegexOptions.IgnoreCase), "$1***"),
        (new Regex(@"(""?\b(?:access_token|refresh_token|token|password|passwd|pwd|secret|cookie)""?\s*[:=]\s*""?)[^""\s,;&]+", RegexOptions.IgnoreCase), "$1***"),
        (new Regex(@"\beyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]*"), "***"),
        (new Regex(@"\b[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\b"), "<uuid>")
    ];

    public static string Redact(string text)
    {
        foreach (var (pattern, replacement) in Rules)
            text = pattern.Replace(text, replacement);
        return text;
    }

    public static async Task<DiagnosticsBundleResult> CreateAsync(AppSettings settings, VlessProfile? profile, bool vpnRunning)
    {
        var folder = Path.Combine(Path.GetTempPath(), "drariZa", "diagnostics");
        Directory.CreateDirectory(folder);
        var zipPath = Path.Combine(folder, $"drariza-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip");

        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            Add(zip, "app.txt", AppText(settings, profile, vpnRunning));
            Add(zip, "service.txt", await RunAsync("sc", "query drariZaService"));
            Add(zip, "network.txt", NetworkText()
                + await RunAsync("ipconfig", "/all")
                + await RunAsync("route", "print"));
            foreach (var (name, path) in LogFiles())
                Add(zip, "logs/" + name, await ReadSharedAsync(path));
        }

        await using var stream = File.OpenRead(zipPath);
        var sha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream)).ToLowerInvariant();
        return new DiagnosticsBundleResult(zipPath, stream.Length, sha256);
    }

    private static void Add(ZipArchive zip, string name, string text)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        writer.Write(Redact(text));
    }

    private static string AppText(AppSettings settings, VlessProfile? profile, bool vpnRunning)
    {
        var lines = new List<string>
        {
            "app_version=" + UpdateChecker.CurrentVersion,
            "os=" + Environment.OSVersion,
            "created_at_utc=" + DateTime.UtcNow.ToString("O"),
            "vpn_running=" + vpnRunning,
            "desired_vpn_on=" + settings.DesiredVpnOn,
            "signed_in=" + !string.IsNullOrWhiteSpace(settings.ClientApiTokenProtected),
            "selected_device_id=" + settings.ClientApiSelectedDeviceId,
            "selected_device_status=" + settings.ClientApiSelectedDeviceStatus,
            "connect_ip_state=" + settings.WindowsConnectIpV2State,
            "vpn_session_plan=" + settings.WindowsVpnSessionPlanCode,
            "routing=" + settings.ClientRoutingDryRunSummary,
            "server=" + settings.ClientServerCode + " " + settings.ClientServerStatus,
            "legacy_fallback_allowed=" + settings.WindowsLegacyFallbackAllowed,
            "profiles=" + settings.Profiles.Count
        };
        if (profile is not null)
            lines.Add($"profile={profile.Name} device_id={profile.ClientDeviceId} address={profile.Address}:{profile.Port} type={profile.Type} security={profile.Security}");
        return string.Join(Environment.NewLine, lines) + Environment.NewLine;
    }

    private static string NetworkText()
    {
        var builder = new StringBuilder();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            var ip = nic.GetIPProperties();
            builder.AppendLine($"{nic.Name} type={nic.NetworkInterfaceType} status={nic.OperationalStatus}"
                + " addresses=" + string.Join(",", ip.UnicastAddresses.Select(a => a.Address))
                + " dns=" + string.Join(",", ip.DnsAddresses));
        }
        return builder.ToString();
    }

    // sc, ipconfig and route exist on Windows only; elsewhere the section says so.
    private static async Task<string> RunAsync(string file, string arguments)
    {
        var header = Environment.NewLine + "> " + file + " " + arguments + Environment.NewLine;
        if (!OperatingSystem.IsWindows())
            return header + "(Windows only)" + Environment.NewLine;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(file, arguments)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            })!;
            var output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            return header + output;
        }
        catch (Exception ex)
        {
            return header + "failed: " + ex.Message + Environment.NewLine;
        }
    }

    // App logs in %APPDATA%\drariZa and %TEMP%\drariZa (core.log, health\xray-health.log);
    // the service log %ProgramData%\drariZa\service.log.
    private static IEnumerable<(string Name, string Path)> LogFiles()
    {
        var folders = new[]
        {
            ("app", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "drariZa")),
            ("app", Path.Combine(Path.GetTempPath(), "drariZa")),
            ("app-health", Path.Combine(Path.GetTempPath(), "drariZa", "health")),
            ("service", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "drariZa"))
        };
        foreach (var (tag, folder) in folders)
        {
            if (!Directory.Exists(folder))
                continue;
            foreach (var file in Directory.EnumerateFiles(folder, "*.log"))
                yield return (tag + "-" + Path.GetFileName(file), file);
        }
    }

    private static async Task<string> ReadSharedAsync(string path)
    {
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream);
            return await reader.ReadToEndAsync();
        }
        catch (Exception ex)
        {
            return "unreadable: " + ex.Message;
        }
    }
}
