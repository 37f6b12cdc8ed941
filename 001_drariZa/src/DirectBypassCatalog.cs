namespace drariZa;

// Domains the Xray config sends past the tunnel: the product's own account, API and
// payment hosts, so sign-in, billing and support keep working when the VPN path is down.
public static class DirectBypassCatalog
{
    public static readonly string[] Domains =
    [
        "drariza.example",
        "api.vpn-service.example",
        "vpn-account.example",
        "cabinet.example",
        "api.access-service.example",
    ];

    // Xray's "domain:" matcher covers the domain and its subdomains.
    public static string ToXrayDomainRule(string domain) => "domain:" + domain.Trim();
}
