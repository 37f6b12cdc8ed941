/*
 * Turns a routing policy reply into a report of what smart routing would do, without applying
 * anything. Build works out a mode and per-kind rule counts, preferring the counts the reply
 * reports and counting entries when those are zero. It then returns either an enabled result or
 * one from Disabled with a reason. Both results carry a one-line key=value summary and a
 * multi-line diagnostic block. Both blocks always report would_change_routes_or_dns and
 * would_start_vpn as false.
 */
namespace drariZa;

internal static class RoutingPolicyDryRunPreview
{
    public static RoutingPolicyDryRunResult Build(RoutingPolicyResponse? routing)
    {
        // A null reply still gives a full result with mode off, every count 0 and reason empty, so
        // callers never have to handle null.
        if (routing is null)
        {
            return Disabled("empty", "off", 0, 0, 0, 0);
        }

        // A blank mode becomes off, and the check below then takes the disabled branch.
        var mode = string.IsNullOrWhiteSpace(routing.Mode) ? "off" : routing.Mode.Trim();
        var domains = Count(routing, "domain", routing.DomainsCount);
        var cidr4 = Count(routing, "cidr4", routing.Cidr4Count);
        var cidr6 = Count(routing, "cidr6", routing.Cidr6Count);
        // Example: EntriesCount 0 with 5 entries, of which 2 are domain and 1 is cidr4, and no
        // reported kind counts. Then domains=2, cidr4=1, cidr6=0, and total=max(5, 3)=5, so
        // entries of other kinds still count toward the total.
        var total = routing.EntriesCount > 0 ? routing.EntriesCount : Math.Max(routing.Entries.Count, domains + cidr4 + cidr6);
        // Any one of these is enough to disable: the flag is off, the mode is off in any letter
        // case, or there are no rules.
        if (!routing.Enabled || string.Equals(mode, "off", StringComparison.OrdinalIgnoreCase) || total <= 0)
        {
            return Disabled("policy_off_or_empty", mode, total, domains, cidr4, cidr6);
        }

        var summary = $"dry_run=ready mode={mode} entries={total} domains={domains} cidr4={cidr4} cidr6={cidr6} action=direct";
        var diagnostic = "Smart routing dry-run preview" + Environment.NewLine +
                         "enabled=true" + Environment.NewLine +
                         $"mode={mode}" + Environment.NewLine +
                         "would_add_xray_direct_rules=true" + Environment.NewLine +
                         "would_change_routes_or_dns=false" + Environment.NewLine +
                         "would_start_vpn=false" + Environment.NewLine +
                         $"rules_total={total}" + Environment.NewLine +
                         $"domain_rules={domains}" + Environment.NewLine +
                         $"cidr4_rules={cidr4}" + Environment.NewLine +
                         $"cidr6_rules={cidr6}";

        return new RoutingPolicyDryRunResult
        {
            WouldApply = true,
            Mode = mode,
            TotalRules = total,
            DomainRules = domains,
            Cidr4Rules = cidr4,
            Cidr6Rules = cidr6,
            SummaryLine = summary,
            DiagnosticText = diagnostic
        };
    }

    /// <summary>
    /// Builds the not-applied result with the same fields and layout as the enabled one, plus
    /// reason=. Counts are still reported so the diagnostic shows what was ignored.
    /// </summary>
    private static RoutingPolicyDryRunResult Disabled(string reason, string mode, int total, int domains, int cidr4, int cidr6)
    {
        var summary = $"dry_run=disabled reason={reason} mode={mode} entries={total} domains={domains} cidr4={cidr4} cidr6={cidr6}";
        return new RoutingPolicyDryRunResult
        {
            WouldApply = false,
            Mode = mode,
            TotalRules = total,
            DomainRules = domains,
            Cidr4Rules = cidr4,
            Cidr6Rules = cidr6,
            SummaryLine = summary,
            DiagnosticText = "Smart routing dry-run preview" + Environment.NewLine +
                             "enabled=false" + Environment.NewLine +
                             $"reason={reason}" + Environment.NewLine +
                             $"mode={mode}" + Environment.NewLine +
                             "would_add_xray_direct_rules=false" + Environment.NewLine +
                             "would_change_routes_or_dns=false" + Environment.NewLine +
                             "would_start_vpn=false" + Environment.NewLine +
                             $"rules_total={total}" + Environment.NewLine +
                             $"domain_rules={domains}" + Environment.NewLine +
                             $"cidr4_rules={cidr4}" + Environment.NewLine +
                             $"cidr6_rules={cidr6}"
        };
    }

    /// <summary>
    /// A positive reported count wins. Otherwise entries are counted whose Kind matches kind,
    /// ignoring case, so a reported 0 falls back to counting.
    /// </summary>
    private static int Count(RoutingPolicyResponse routing, string kind, int fallback)
    {
        if (fallback > 0)
        {
            return fallback;
        }

        return routing.Entries.Count(e => string.Equals(e.Kind, kind, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// An init-only result. Mode defaults to off and the texts default to empty, so an object built
/// without values reads as disabled.
/// </summary>
internal sealed class RoutingPolicyDryRunResult
{
    public bool WouldApply { get; init; }
    public string Mode { get; init; } = "off";
    public int TotalRules { get; init; }
    public int DomainRules { get; init; }
    public int Cidr4Rules { get; init; }
    public int Cidr6Rules { get; init; }
    public string SummaryLine { get; init; } = "";
    public string DiagnosticText { get; init; } = "";
}
