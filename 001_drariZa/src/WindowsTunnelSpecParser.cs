/*
 * Strictly validates a tunnel spec JSON object into a WindowsTunnelSpec, builds an equivalent
 * IPv4-only spec from legacy route data, and compares two specs by meaning rather than by text.
 * TryParse runs its checks in a fixed order: an allowlist of field names, then JSON kinds of
 * optional fields, then required scalars and the leak policy, then per-family addressing through
 * ReadFamily, then cross-field egress and NAT64 rules. Each failure returns false with a short
 * error code and leaves spec as a default instance. Strings must be non-empty where required and
 * carry no surrounding whitespace. The comparison helpers normalize address text so that
 * differently written but equal addresses match.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace drariZa;

/// <summary>
/// Strict parser and comparer for tunnel specs.
/// </summary>
public static class WindowsTunnelSpecParser
{
    /// <summary>
    /// Allowlist of accepted property names; any other name rejects the whole spec.
    /// </summary>
    private static readonly HashSet<string> SpecFields = new(StringComparer.Ordinal)
    {
        "schema_version","family_mode","assigned_ipv4_cidr","assigned_ipv6_cidr","dns_ipv4",
        "dns_ipv6","routes_ipv4","routes_ipv6","mtu","route_metric_ipv4","route_metric_ipv6",
        "expected_egress_ipv4","expected_egress_ipv6","expected_egress_ipv6_prefixes",
        "nat64_prefix","leak_policy"
    };
    /// <summary>
    /// Must match exactly on parse, and is also stamped onto specs built from legacy data.
    /// </summary>
    public const string SchemaVersion = "cybedex_vpn_tunnel_spec_v1";
    /// <summary>
    /// The kind check through HasMalformedOptionalField has to come before value reads, because
    /// OptionalString, OptionalInt and ReadStringArray turn a wrongly typed field into an empty
    /// value that would otherwise pass as absent.
    /// </summary>
    public static bool TryParse(JsonElement value, out WindowsTunnelSpec spec, out string error)
    {
        spec = new WindowsTunnelSpec();
        error = "";
        if (value.ValueKind != JsonValueKind.Object) { error = "tunnel_spec_not_object"; return false; }
        foreach (var property in value.EnumerateObject()) if (!SpecFields.Contains(property.Name)) { error = "tunnel_spec_unknown_field"; return false; }
        if (HasMalformedOptionalField(value)) { error = "tunnel_spec_optional_field_invalid"; return false; }
        // MTU must lie in 576–9000, and any family carrying IPv6 needs at least 1280: dual_stack
        // with 1200 fails, ipv4_only with 1200 passes. RequiredInt treats 0 as missing. All three
        // leak-policy flags must be true.
        if (!RequiredString(value, "schema_version", out var schema) ||
            schema != SchemaVersion ||
            !RequiredString(value, "family_mode", out var family) ||
            (family != "ipv4_only" && family != "ipv6_only" && family != "dual_stack" && family != "nat64") ||
            !RequiredInt(value, "mtu", out var mtu) || mtu < 576 || mtu > 9000 ||
            ((family != "ipv4_only") && mtu < 1280) || !TryLeakPolicy(value, out var leakPolicy) ||
            !leakPolicy.FailClosed || !leakPolicy.BlockIpv4Underlay || !leakPolicy.BlockIpv6Underlay)
            { error = "tunnel_spec_invalid"; return false; }
        // nat64 counts as IPv6-only for addressing, so its IPv4 fields must be absent.
        var hasIpv4 = family is "ipv4_only" or "dual_stack";
        var hasIpv6 = family is "ipv6_only" or "dual_stack" or "nat64";
        // The same ReadFamily call either requires a family's fields or requires them to be
        // absent. Egress prefixes are always optional here but must be valid IPv6 network CIDRs.
        if (!ReadFamily(value, "ipv4", hasIpv4, AddressFamily.InterNetwork, out var assignedIpv4, out var dnsIpv4, out var routesIpv4, out var metricIpv4, out var egressIpv4) ||
            !ReadFamily(value, "ipv6", hasIpv6, AddressFamily.InterNetworkV6, out var assignedIpv6, out var dnsIpv6, out var routesIpv6, out var metricIpv6, out var egressIpv6) ||
            !ReadCidrs(value, "expected_egress_ipv6_prefixes", AddressFamily.InterNetworkV6, false, out var prefixes))
            { error = "tunnel_spec_family_invalid"; return false; }
        // ReadFamily requires egress addresses only for IPv4, so IPv6 needs at least one explicit
        // egress address or at least one egress prefix.
        if (hasIpv6 && egressIpv6.Count == 0 && prefixes.Count == 0) { error = "tunnel_spec_expected_egress_ipv6_missing"; return false; }
        if (!hasIpv6 && prefixes.Count != 0) { error = "tunnel_spec_expected_egress_ipv6_unexpected"; return false; }
        var nat64 = OptionalString(value, "nat64_prefix");
        // Because && binds tighter than ||, two cases are rejected: a nat64 family without a valid
        // IPv6 network CIDR, and any other family with a non-empty nat64_prefix.
        if (family == "nat64" && !TryNetworkCidr(nat64, AddressFamily.InterNetworkV6) || family != "nat64" && nat64 != "") 
            { error = "tunnel_spec_nat64_invalid"; return false; }
        spec = new WindowsTunnelSpec {
            SchemaVersion = schema, FamilyMode = family, AssignedIpv4Cidr = assignedIpv4, AssignedIpv6Cidr = assignedIpv6,
            DnsIpv4 = dnsIpv4, DnsIpv6 = dnsIpv6, RoutesIpv4 = routesIpv4, RoutesIpv6 = routesIpv6, Mtu = mtu,
            RouteMetricIpv4 = metricIpv4, RouteMetricIpv6 = metricIpv6, ExpectedEgressIpv4 = egressIpv4, ExpectedEgressIpv6 = egressIpv6,
            ExpectedEgressIpv6Prefixes = prefixes, Nat64Prefix = nat64, LeakPolicy = leakPolicy
        };
        return true;
    }
    public static bool HasRequiredTunnelSpecCapabilities(IEnumerable<string> capabilities, WindowsTunnelSpec spec, out string error)
    {
        // A null capability list is treated as empty, which fails the first check.
        error = ""; var set = new HashSet<string>(capabilities ?? Array.Empty<string>(), StringComparer.Ordinal);
        if (!set.Contains("vpn_tunnel_spec_v1")) { error = "tunnel_spec_capability_missing"; return false; }
        if (spec.RequiresIpv6 && !set.Contains("vpn_dual_stack_v1")) { error = "tunnel_spec_dual_stack_capability_missing"; return false; }
        return true;
    }
    /// <summary>
    /// Assigned address falls back from the route to the snapshot. MTU defaults to 1200 when
    /// missing or not an int32. Invalid egress entries are dropped silently and duplicates are
    /// removed; the build fails only when none are left. The result is a /32 host address with one
    /// default route, metric 1 and all leak flags true.
    /// </summary>
    public static bool TryBuildStrictLegacyIpv4(WindowsRouteSnapshotRoute route, WindowsRouteSnapshotResponse snapshot, WindowsRouteSnapshotEndpoint endpoint, out WindowsTunnelSpec spec, out string error)
    {
        spec = new WindowsTunnelSpec(); error = "";
        var assigned = route.AssignedClientIpv4 ?? snapshot.AssignedClientIpv4 ?? "";
        var dns = ReadLaunchString(route.Launch, "dns_server");
        var mtu = ReadLaunchInt(route.Launch, "mtu") ?? 1200;
        var egress = endpoint.ExpectedEgressIpv4.Where(IsStrictIpv4).Distinct(StringComparer.Ordinal).ToArray();
        if (!IsStrictIpv4(assigned) || !IsStrictIpv4(dns) || mtu < 576 || mtu > 9000 || egress.Length == 0)
            { error = "legacy_ipv4_contract_incomplete"; return false; }
        spec = new WindowsTunnelSpec { SchemaVersion = SchemaVersion, FamilyMode = "ipv4_only", AssignedIpv4Cidr = assigned + "/32", DnsIpv4 = new[] { dns }, RoutesIpv4 = new[] { "0.0.0.0/0" }, Mtu = mtu, RouteMetricIpv4 = 1, ExpectedEgressIpv4 = egress, LeakPolicy = new WindowsTunnelLeakPolicy { FailClosed = true, BlockIpv4Underlay = true, BlockIpv6Underlay = true } };
        return true;
    }
    public static bool SameAddress(string plainAddress, string cidr)
    {
        if (string.IsNullOrEmpty(plainAddress) || string.IsNullOrEmpty(cidr)) return string.IsNullOrEmpty(plainAddress) && string.IsNullOrEmpty(cidr);
        var plain = plainAddress.Split('/')[0]; var parsedCidr = cidr.Split('/')[0];
        return IPAddress.TryParse(plain, out var left) && IPAddress.TryParse(parsedCidr, out var right) && left.Equals(right);
    }
    /// <summary>
    /// Set comparison ignores order and duplicates; unparseable entries are compared as raw text.
    /// </summary>
    public static bool SameAddressSet(IEnumerable<string> left, IEnumerable<string> right)
        => new HashSet<string>(left.Select(NormalizeAddress), StringComparer.Ordinal).SetEquals(right.Select(NormalizeAddress));
    public static bool SameCidrSet(IEnumerable<string> left, IEnumerable<string> right)
        => new HashSet<string>(left.Select(NormalizeCidr), StringComparer.Ordinal).SetEquals(right.Select(NormalizeCidr));
    /// <summary>
    /// The empty-string filter on Nat64Prefix makes two absent prefixes compare as equal empty
    /// sets.
    /// </summary>
    public static bool SemanticallyEqual(WindowsTunnelSpec left, WindowsTunnelSpec right)
        => left.SchemaVersion == right.SchemaVersion && left.FamilyMode == right.FamilyMode && left.Mtu == right.Mtu &&
           left.RouteMetricIpv4 == right.RouteMetricIpv4 && left.RouteMetricIpv6 == right.RouteMetricIpv6 &&
           SameAddress(left.AssignedIpv4Cidr, right.AssignedIpv4Cidr) && SameAddress(left.AssignedIpv6Cidr, right.AssignedIpv6Cidr) &&
           SameAddressSet(left.DnsIpv4, right.DnsIpv4) && SameAddressSet(left.DnsIpv6, right.DnsIpv6) &&
           SameCidrSet(left.RoutesIpv4, right.RoutesIpv4) && SameCidrSet(left.RoutesIpv6, right.RoutesIpv6) &&
           SameAddressSet(left.ExpectedEgressIpv4, right.ExpectedEgressIpv4) && SameAddressSet(left.ExpectedEgressIpv6, right.ExpectedEgressIpv6) &&
           SameCidrSet(left.ExpectedEgressIpv6Prefixes, right.ExpectedEgressIpv6Prefixes) &&
           SameCidrSet(new[] { left.Nat64Prefix }.Where(value => value != ""), new[] { right.Nat64Prefix }.Where(value => value != "")) &&
           left.LeakPolicy.FailClosed == right.LeakPolicy.FailClosed && left.LeakPolicy.BlockIpv4Underlay == right.LeakPolicy.BlockIpv4Underlay && left.LeakPolicy.BlockIpv6Underlay == right.LeakPolicy.BlockIpv6Underlay;
    /// <summary>
    /// When not required, every field must be absent or empty, with the metric at 0. When required,
    /// the spec needs a host CIDR, a metric of 1–9999, and at least one DNS address and one route.
    /// Egress is mandatory only for IPv4. The default route is matched as exact text, so "0::/0"
    /// passes CIDR checks but does not count.
    /// </summary>
    private static bool ReadFamily(JsonElement value, string suffix, bool required, AddressFamily family, out string assigned, out IReadOnlyList<string> dns, out IReadOnlyList<string> routes, out int metric, out IReadOnlyList<string> egress)
    {
        assigned = OptionalString(value, "assigned_" + suffix + "_cidr"); bool dnsOk = ReadAddresses(value, "dns_" + suffix, family, required, out dns); metric = OptionalInt(value, "route_metric_" + suffix);
        bool routesOk = ReadCidrs(value, "routes_" + suffix, family, required, out routes);
        bool egressOk = ReadAddresses(value, "expected_egress_" + suffix, family, required && suffix == "ipv4", out egress);
        if (!required) return assigned == "" && dns.Count == 0 && metric == 0 && routes.Count == 0 && egress.Count == 0;
        return TryHostCidr(assigned, family) && dnsOk && metric is >= 1 and <= 9999 && routesOk && egressOk && routes.Any(route => route == (family == AddressFamily.InterNetwork ? "0.0.0.0/0" : "::/0"));
    }
    private static bool TryLeakPolicy(JsonElement value, out WindowsTunnelLeakPolicy policy)
    {
        policy = new WindowsTunnelLeakPolicy();
        if (!value.TryGetProperty("leak_policy", out var leak) || leak.ValueKind != JsonValueKind.Object) return false;
        var expected = new HashSet<string>(new[] { "fail_closed", "block_ipv4_underlay", "block_ipv6_underlay" }, StringComparer.Ordinal);
        // Any extra key fails, and each flag must be a JSON boolean.
        if (leak.EnumerateObject().Any(property => !expected.Contains(property.Name)) || !RequiredBool(leak, "fail_closed", out var fail) || !RequiredBool(leak, "block_ipv4_underlay", out var blockIpv4) || !RequiredBool(leak, "block_ipv6_underlay", out var blockIpv6)) return false;
        policy = new WindowsTunnelLeakPolicy { FailClosed = fail, BlockIpv4Underlay = blockIpv4, BlockIpv6Underlay = blockIpv6 }; return true;
    }
    private static bool ReadCidrs(JsonElement value, string name, AddressFamily family, bool required, out IReadOnlyList<string> values)
    {
        // Duplicates are detected after normalization, so "2001:0db8::/32" and "2001:db8::/32"
        // collide. Each entry must also have no host bits set.
        values = ReadStringArray(value, name); return (!required || values.Count > 0) && values.Select(NormalizeCidr).Distinct(StringComparer.Ordinal).Count() == values.Count && values.All(item => TryNetworkCidr(item, family));
    }
    private static bool ReadAddresses(JsonElement value, string name, AddressFamily family, bool required, out IReadOnlyList<string> values)
    {
        // Unlike ReadCidrs, duplicates are found by raw text only.
        values = ReadStringArray(value, name); return (!required || values.Count > 0) && values.Distinct(StringComparer.Ordinal).Count() == values.Count && values.All(item => TryAddress(item, family));
    }
    private static IReadOnlyList<string> ReadStringArray(JsonElement value, string name)
    {
        // A missing or non-array property gives an empty list, and so does any non-string, empty
        // or untrimmed element.
        if (!value.TryGetProperty(name, out var item) || item.ValueKind != JsonValueKind.Array) return Array.Empty<string>();
        var output = new List<string>(); foreach (var child in item.EnumerateArray()) { if (child.ValueKind != JsonValueKind.String || !IsExact(child.GetString(), out var text)) return Array.Empty<string>(); output.Add(text); }
        return output;
    }
    /// <summary>
    /// An empty or untrimmed string is treated as missing.
    /// </summary>
    private static bool RequiredString(JsonElement value, string name, out string text) { text = OptionalString(value, name); return text != ""; }
    private static string OptionalString(JsonElement value, string name) => value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String && IsExactOptional(item.GetString(), out var text) ? text : "";
    private static bool RequiredInt(JsonElement value, string name, out int number) { number = OptionalInt(value, name); return number != 0; }
    private static int OptionalInt(JsonElement value, string name) => value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var number) ? number : 0;
    /// <summary>
    /// The comparison exists only to assign result inside the expression and is always true.
    /// Success therefore depends on the property being a JSON boolean.
    /// </summary>
    private static bool RequiredBool(JsonElement value, string name, out bool result) { result = false; return value.TryGetProperty(name, out var item) && (item.ValueKind is JsonValueKind.True or JsonValueKind.False) && (result = item.GetBoolean()) == item.GetBoolean(); }
    /// <summary>
    /// IsExact demands non-empty text without leading or trailing whitespace; IsExactOptional below
    /// also accepts an empty string.
    /// </summary>
    private static bool IsExact(string? value, out string text) { text = value ?? ""; return text.Length > 0 && text == text.Trim(); }
    private static bool IsExactOptional(string? value, out string text) { text = value ?? ""; return text == text.Trim(); }
    private static bool IsStrictIpv4(string? value) => IsExact(value, out var text) && TryAddress(text, AddressFamily.InterNetwork);
    private static bool TryAddress(string? value, AddressFamily family) => IsExact(value, out var text) && IPAddress.TryParse(text, out var address) && address.AddressFamily == family;
    /// <summary>
    /// The value must be non-null. It needs exactly one slash and a prefix within the family's
    /// range written in canonical decimal, so "024" or "+24" is rejected.
    /// </summary>
    private static bool TryCidr(string? value, AddressFamily family) { var pieces = value!.Split('/'); return pieces.Length == 2 && TryAddress(pieces[0], family) && int.TryParse(pieces[1], out var prefix) && prefix >= 0 && prefix <= (family == AddressFamily.InterNetwork ? 32 : 128) && pieces[1] == prefix.ToString(CultureInfo.InvariantCulture); }
    private static bool TryHostCidr(string? value, AddressFamily family) => TryCidr(value, family) && value!.EndsWith(family == AddressFamily.InterNetwork ? "/32" : "/128", StringComparison.Ordinal);
    private static bool TryNetworkCidr(string? value, AddressFamily family)
    {
        if (!TryCidr(value, family)) return false;
        var pieces = value!.Split('/'); var address = IPAddress.Parse(pieces[0]); var prefix = int.Parse(pieces[1], CultureInfo.InvariantCulture);
        var bytes = address.GetAddressBytes(); for (int index = prefix; index < bytes.Length * 8; index++) bytes[index / 8] &= (byte)~(1 << (7 - index % 8));
        return address.Equals(new IPAddress(bytes));
    }
    private static bool HasMalformedOptionalField(JsonElement value)
    {
        // A present field with the wrong JSON kind, including explicit null, counts as malformed.
        // Scalar strings may be empty but not untrimmed.
        foreach (var name in new[] { "assigned_ipv4_cidr", "assigned_ipv6_cidr", "nat64_prefix" }) if (value.TryGetProperty(name, out var item) && (item.ValueKind != JsonValueKind.String || !IsExactOptional(item.GetString(), out _))) return true;
        foreach (var name in new[] { "route_metric_ipv4", "route_metric_ipv6" }) if (value.TryGetProperty(name, out var item) && (item.ValueKind != JsonValueKind.Number || !item.TryGetInt32(out _))) return true;
        foreach (var name in new[] { "dns_ipv4", "dns_ipv6", "routes_ipv4", "routes_ipv6", "expected_egress_ipv4", "expected_egress_ipv6", "expected_egress_ipv6_prefixes" }) {
            if (!value.TryGetProperty(name, out var item)) continue;
            // Arrays may be empty, but every element must be a non-empty, trimmed string.
            if (item.ValueKind == JsonValueKind.Array && !item.EnumerateArray().Any(child => child.ValueKind != JsonValueKind.String || !IsExact(child.GetString(), out _))) continue;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Canonicalizes parseable addresses, so "2001:0db8::1" becomes "2001:db8::1"; any other text
    /// passes through unchanged.
    /// </summary>
    private static string NormalizeAddress(string value) => IPAddress.TryParse(value, out var address) ? address.ToString() : value;
    private static string NormalizeCidr(string value)
    {
        // Normalizes address and prefix text, turning "/024" into "/24", but keeps host bits as
        // written.
        var pieces = value.Split('/'); return pieces.Length == 2 && IPAddress.TryParse(pieces[0], out var address) && int.TryParse(pieces[1], out var prefix) ? address!.ToString() + "/" + prefix.ToString(CultureInfo.InvariantCulture) : value;
    }
    /// <summary>
    /// Missing, wrongly typed or untrimmed launch values yield "" here and null in ReadLaunchInt,
    /// which lets the caller apply its fallbacks.
    /// </summary>
    private static string ReadLaunchString(Dictionary<string, JsonElement>? values, string key)
        => values is not null && values.TryGetValue(key, out var item) && item.ValueKind == JsonValueKind.String && IsExact(item.GetString(), out var text) ? text : "";
    private static int? ReadLaunchInt(Dictionary<string, JsonElement>? values, string key)
        => values is not null && values.TryGetValue(key, out var item) && item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var number) ? number : null;
}
