using System.Net.NetworkInformation;
using System.Security.Claims;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Win32;

namespace drariZa;

/// <summary>
/// Reads this PC's Remote Desktop host state from Windows. Each signal is Unknown when it cannot be read.
/// </summary>
public sealed class WindowsRdpHostSystemSignalSource : IWindowsRdpHostSignalSource
{
    private const string TerminalServerKey = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
    private const string RdpTcpKey = TerminalServerKey + @"\WinStations\RDP-Tcp";
    private const string TerminalServicesPolicyKey = @"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services";
    private const string FirewallKey = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy";
    private const string FirewallPolicyKey = @"SOFTWARE\Policies\Microsoft\WindowsFirewall";
    private const string AdministratorsSid = "S-1-5-32-544";
    private const string RemoteDesktopUsersSid = "S-1-5-32-555";

    public WindowsRdpHostSignals ReadSignals()
    {
        var port = Read(() => ReadDword(RdpTcpKey, "PortNumber") ?? 0, 0);
        return new WindowsRdpHostSignals(
            Read(ReadEdition, WindowsRdpSignalState.Unknown),
            Read(() => FromDword(ReadDword(TerminalServicesPolicyKey, "fDenyTSConnections") ?? ReadDword(TerminalServerKey, "fDenyTSConnections"), yesWhen: 0), WindowsRdpSignalState.Unknown),
            Read(() => FromDword(ReadDword(TerminalServicesPolicyKey, "UserAuthentication") ?? ReadDword(RdpTcpKey, "UserAuthentication"), yesWhen: 1), WindowsRdpSignalState.Unknown),
            Read(ReadTermService, WindowsRdpSignalState.Unknown),
            Read(() => port is < 1 or > 65535 ? WindowsRdpSignalState.Unknown : State(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(endpoint => endpoint.Port == port)), WindowsRdpSignalState.Unknown),
            Read(ReadCurrentUserAllowed, WindowsRdpSignalState.Unknown),
            Read(() => ReadFirewall(port), WindowsRdpFirewallState.Unknown),
            port);
    }

    private static T Read<T>(Func<T> read, T unknown)
    {
        if (!OperatingSystem.IsWindows()) return unknown;
        try { return read(); }
        catch { return unknown; }
    }

    private static WindowsRdpSignalState State(bool value) => value ? WindowsRdpSignalState.Yes : WindowsRdpSignalState.No;

    private static WindowsRdpSignalState FromDword(int? value, int yesWhen) =>
        value is null ? WindowsRdpSignalState.Unknown : State(value == yesWhen);

    private static int? ReadDword(string key, string name)
    {
        using var opened = Registry.LocalMachine.OpenSubKey(key);
        return opened?.GetValue(name) is int value ? value : null;
    }

    /// <summary>Home editions ("Core…") cannot host Remote Desktop; Pro, Enterprise, Education and Server can.</summary>
    private static WindowsRdpSignalState EditionState(string? editionId)
    {
        if (string.IsNullOrWhiteSpace(editionId)) return WindowsRdpSignalState.Unknown;
        if (editionId.StartsWith("Core", StringComparison.OrdinalIgnoreCase)) return WindowsRdpSignalState.No;
        return new[] { "Professional", "Enterprise", "Education", "Server", "IoTEnterprise" }
            .Any(prefix => editionId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            ? WindowsRdpSignalState.Yes
            : WindowsRdpSignalState.Unknown;
    }

    private static WindowsRdpSignalState ReadEdition()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        return EditionState(key?.GetValue("EditionID") as string);
    }

    private static WindowsRdpSignalState ReadTermService()
    {
        using var service = new ServiceController("TermService");
        return State(service.Status == ServiceControllerStatus.Running);
    }

    private static WindowsRdpSignalState ReadCurrentUserAllowed()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // Deny-only claims keep an administrator's membership visible under a UAC-filtered token.
        return State(identity.Claims.Any(claim =>
            claim.Type is ClaimTypes.GroupSid or ClaimTypes.DenyOnlySid &&
            claim.Value is AdministratorsSid or RemoteDesktopUsersSid));
    }

    private static WindowsRdpFirewallState ReadFirewall(int port)
    {
        if (port is < 1 or > 65535) return WindowsRdpFirewallState.Unknown;
        foreach (var (local, policy) in new[] { ("DomainProfile", "DomainProfile"), ("StandardProfile", "PrivateProfile"), ("PublicProfile", "PublicProfile") })
        {
            var enabled = ReadDword(FirewallPolicyKey + @"\" + policy, "EnableFirewall") ?? ReadDword(FirewallKey + @"\" + local, "EnableFirewall");
            if (enabled is null) return WindowsRdpFirewallState.Unknown;
            if (enabled == 0) return WindowsRdpFirewallState.UnsafeOpen;
        }
        var rules = new List<string>();
        foreach (var store in new[] { FirewallKey + @"\FirewallRules", FirewallPolicyKey + @"\FirewallRules" })
        {
            using var key = Registry.LocalMachine.OpenSubKey(store);
            if (key is null) continue;
            rules.AddRange(key.GetValueNames().Select(name => key.GetValue(name) as string ?? ""));
        }
        return EvaluateFirewallRules(rules, port);
    }

    /// <summary>
    /// Judges the stored firewall rules ("v2.x|Action=Allow|Active=TRUE|Dir=In|Protocol=6|LPort=3389|RA4=…|") for inbound TCP
    /// on <paramref name="port"/>: no enabled allow rule is Blocked, one open to any address is UnsafeOpen, else ScopedOpen.
    /// </summary>
    internal static WindowsRdpFirewallState EvaluateFirewallRules(IEnumerable<string> rules, int port)
    {
        var state = WindowsRdpFirewallState.Blocked;
        foreach (var rule in rules)
        {
            var fields = rule.Split('|', StringSplitOptions.RemoveEmptyEntries).Skip(1)
                .Select(field => field.Split('=', 2))
                .Where(pair => pair.Length == 2)
                .ToLookup(pair => pair[0], pair => pair[1], StringComparer.OrdinalIgnoreCase);
            if (!fields["Active"].Contains("TRUE", StringComparer.OrdinalIgnoreCase) ||
                !fields["Action"].Contains("Allow", StringComparer.OrdinalIgnoreCase) ||
                !fields["Dir"].Contains("In", StringComparer.OrdinalIgnoreCase) ||
                fields["Protocol"].Any(protocol => protocol != "6"))
            {
                continue;
            }
            var ports = fields["LPort"].ToArray();
            if (ports.Length > 0 && !ports.Any(value => PortMatches(value, port)))
            {
                continue;
            }
            var remote = fields["RA4"].Concat(fields["RA6"]).ToArray();
            if (remote.Length == 0 || remote.Any(value => value == "*"))
            {
                return WindowsRdpFirewallState.UnsafeOpen;
            }
            state = WindowsRdpFirewallState.ScopedOpen;
        }
        return state;
    }

    private static bool PortMatches(string value, int port)
    {
        var range = value.Split('-');
        return range.Length is 1 or 2 &&
            int.TryParse(range[0], out var low) &&
            int.TryParse(range[^1], out var high) &&
            port >= low && port <= high;
    }
}
