using System;
using System.Collections.Generic;

namespace drariZa;

public class AppSettings
{
    public string ClientApiTokenProtected { get; set; }
    public int ClientApiUserId { get; set; }
    public string ClientApiEmail { get; set; }
    public string ClientApiDisplayName { get; set; }
    public bool ClientApiEmailVerified { get; set; }
    public string ClientApiEmailVerifiedAt { get; set; }
    public bool ClientApiNeedsEmailVerification { get; set; }
    public decimal ClientApiBalanceRub { get; set; }
    public int ClientApiDevicesCount { get; set; }
    public int ClientApiActiveDevicesCount { get; set; }
    public bool ClientApiIsPro { get; set; }
    public string ClientApiProUntil { get; set; }
    public string ClientApiLastDeviceTitle { get; set; }
    public bool ClientApiLastAccessIsActive { get; set; }
    public int ClientApiLastAccessRemainingDays { get; set; }
    public string ClientApiReferralCode { get; set; }
    public int ClientApiPreferredCurrency { get; set; }
    public decimal ClientApiDailyBurnForecastRub { get; set; }

    public int ClientApiSelectedDeviceId { get; set; }
    public string ClientApiSelectedDeviceName { get; set; }
    public string ClientApiSelectedDeviceStatus { get; set; }
    public int ClientApiSelectedDeviceRemainingDays { get; set; }
    public int ClientApiSelectedDeviceRemainingSeconds { get; set; }
    public bool ClientApiSelectedDeviceConfigCached { get; set; }
    public int ClientApiSelectedDeviceConfigDeviceId { get; set; }

    // Must match ONLY the selected config that was launched.
    public int ActiveConfigDeviceId { get; set; }
    public string ActiveConfigDeviceName { get; set; }
    public string ActiveConfigStartedAtUtc { get; set; }

    // Used only to avoid repeating the same update prompt on the same launch/version.
    public string LastUpdatePromptVersion { get; set; }
    public string LastUpdatePromptAtUtc { get; set; }

    // Server-owned support identity snapshot. Name doubles as the support-request
    // contact name; phone/Telegram are editable client hints acknowledged by the API.
    public string SupportFullName { get; set; }
    public string SupportPhone { get; set; }
    public string SupportTelegramUsername { get; set; }
    public bool SupportPhoneVerified { get; set; }
    public bool SupportTelegramVerified { get; set; }
    public int SupportTrustLevel { get; set; }

    // Traffic is account-scoped. Cache the last API snapshot for UI continuity.
    public decimal ClientTrafficPurchasedGb { get; set; }
    public decimal ClientTrafficUsedGb { get; set; }
    public decimal ClientTrafficRemainingGb { get; set; }
    public bool ClientTrafficEnforcementEnabled { get; set; }
    public string ClientTrafficUpdatedAt { get; set; }

    // Server truth for lobby UI. These fields are public API data only: no
    // node IPs, sing-box credentials, or LAN configuration. probe_url/host may
    // identify a public edge/ALB endpoint; real latency remains the adapter path.
    public string ClientServerCode { get; set; }
    public string ClientServerName { get; set; }
    public string ClientServerCountry { get; set; }
    public string ClientServerCity { get; set; }
    public string ClientServerStatus { get; set; }
    public string ClientServerAvailability { get; set; }
    public string ClientServerLoadLevel { get; set; }
    public int? ClientServerLoadPercent { get; set; }
    public int? ClientServerLoadBars { get; set; }
    public string ClientServerLoadLabel { get; set; }
    public bool? ClientServerMetricsFresh { get; set; }
    public int? ClientServerPingMs { get; set; }
    public string ClientServerPingHost { get; set; }
    public string ClientServerProbeUrl { get; set; }
    public string ClientServerMeasuredAt { get; set; }

    // Server-owned routing policy snapshot. Only mode and aggregate counts are
    // persisted here; the v1 client echoes them in launch contracts but does
    // not own planner, steering, generated config or escape execution.
    public string ClientRoutingMode { get; set; }
    public bool ClientRoutingEnabled { get; set; }
    public int ClientRoutingEntriesCount { get; set; }
    public int ClientRoutingDomainsCount { get; set; }
    public int ClientRoutingCidr4Count { get; set; }
    public int ClientRoutingCidr6Count { get; set; }
    public string ClientRoutingDryRunSummary { get; set; }
    public string ClientDashboardCacheUpdatedAtUtc { get; set; }
    public string WindowsConnectIpClientInstanceId { get; set; }
    public string WindowsConnectIpRouteRequestId { get; set; }
    public string WindowsConnectIpActiveSessionId { get; set; }
    public string WindowsConnectIpActiveClientInstanceId { get; set; }
    public string WindowsConnectIpActiveStartedAtUtc { get; set; }
    public int WindowsConnectIpV2SessionContractVersion { get; set; }
    public string WindowsConnectIpV2SessionId { get; set; }
    public string WindowsConnectIpV2AttemptId { get; set; }
    public string WindowsConnectIpV2State { get; set; }
    public string WindowsConnectIpV2AllocationLeaseId { get; set; }
    public string WindowsConnectIpV2ExpiresAt { get; set; }
    public bool WindowsConnectIpV2ReleasePending { get; set; }
    public string WindowsConnectIpLastHeartbeatAtUtc { get; set; }
    public string WindowsConnectIpLastReleaseAtUtc { get; set; }
    public string WindowsVpnSessionPlanCode { get; set; }
    public string WindowsVpnSessionPlanTitle { get; set; }
    public int WindowsVpnSessionDailyPriceRub { get; set; }
    public int WindowsVpnSessionLimit { get; set; }
    public int WindowsVpnActiveSessionCount { get; set; }
    public string WindowsVpnEntitlementStatus { get; set; }
    public string WindowsVpnPendingPlanCode { get; set; }
    public string WindowsVpnPendingPlanEffectiveAt { get; set; }

    // Product desired state is intentionally separate from sing-box's temporary Running state.
    // DesiredVpnOn=true means the customer last chose VPN ON and wants resilience after
    // process exits or transport switches. AutoConnectOnStart still comes from the board.
    public bool DesiredVpnOn { get; set; }
    public bool AutoConnectOnStart { get; set; }
    // Explicit, server-gated emergency downgrade for users behind networks that block the
    // normal authenticated HTTPS lifecycle path. Default false so an older file cannot
    // enable cleartext fallback silently.
    public bool WindowsLegacyFallbackAllowed { get; set; }
    public List<VlessProfile> Profiles { get; set; } = [];
    public string SelectedProfileId { get; set; } = "";
}

public class VlessProfile
{
    public int ClientDeviceId { get; set; } = 0;
    public string ConfigSavedAtUtc { get; set; }
    // VPN-only fingerprint saved by the same client-secret HTTPS response as the sing-box
    // JSON. Stored here only for diagnostics and stale-config protection.
    public string ConfigFingerprint { get; set; }
    public bool IsXHttp => string.Equals(Type, "xhttp", System.StringComparison.OrdinalIgnoreCase);
    public bool IsTcp => string.Equals(Type, "tcp", System.StringComparison.OrdinalIgnoreCase)
        || string.Equals(Type, "raw", System.StringComparison.OrdinalIgnoreCase);
    public string LocalId { get; set; } = System.Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "VPN";
    public string Address { get; set; } = "";
    // Public IP the device admission already bound to Xray. If the DNS name in
    // Address later resolves to a different A record, keep routing policy and
    // the validated socket/session bound to this admission truth.
    public string RouteAddress { get; set; } = "";
    public int Port { get; set; } = 443;
    public string Id { get; set; } = "";
    public string Security { get; set; } = "reality";
    public string Type { get; set; } = "tcp";
    public string Flow { get; set; } = "";
    public string Sni { get; set; } = "www.microsoft.com";
    public string Fingerprint { get; set; } = "chrome";
    public string PublicKey { get; set; } = "";
    public string ShortId { get; set; } = "";
    public string Path { get; set; } = "/";
    public string Host { get; set; } = "";
    public string Mode { get; set; } = "";
    public string Extra { get; set; } = "";
    public string DisplayName
    {
        get
        {
            string cleanName = string.IsNullOrWhiteSpace(Name) ? "Windows PC" : Name.Trim();

            // Device titles are often stored as:
            // Windows PC (ws_u14_d123_web_u14_d123_1778123456) Germany
            //
            // The real customer name is usually already exactly what the user entered
            // during device creation. Keep it if it is present, but make the fallback
            // less ugly. Do not expose the technical Web device id in normal UI.
            int webMarker = cleanName.IndexOf("web_u", StringComparison.OrdinalIgnoreCase);
            if (webMarker >= 0)
            {
                int endParen = cleanName.IndexOf(")", webMarker, StringComparison.OrdinalIgnoreCase);
                if (endParen < 0)
                    endParen = cleanName.IndexOf("]", webMarker, StringComparison.OrdinalIgnoreCase);
                if (endParen < 0)
                    endParen = cleanName.Length;

                string technicalPart = cleanName.Substring(webMarker, Math.Max(0, endParen - webMarker));
                int startParen = cleanName.LastIndexOfAny(new[] { '(', '[' }, webMarker);
                string customerPart = (cleanName.Substring(0, startParen >= 0 ? startParen : webMarker) + " " + cleanName.Substring(Math.Min(cleanName.Length, endParen + 1))).Trim();
                int dMarker = technicalPart.IndexOf("_d", StringComparison.OrdinalIgnoreCase);
                if (customerPart.Length > 0)
                    cleanName = customerPart;
                else if (dMarker >= 0)
                {
                    int restart = technicalPart.IndexOf("_", dMarker + 2, StringComparison.OrdinalIgnoreCase);
                    if (restart >= 0 && restart + 1 < technicalPart.Length)
                        cleanName = technicalPart.Substring(restart + 1);
                }
            }

            cleanName = cleanName
                .Replace("_", " ")
                .Replace("-", " ")
                .Trim();

            while (cleanName.Contains("  "))
                cleanName = cleanName.Replace("  ", " ");

            if (string.IsNullOrWhiteSpace(cleanName))
                cleanName = "Windows PC";

            // Keep the VPN selector compact. The original long title is still in
            // the config card / provider name and is never shown as the board name.
            if (cleanName.Length > 28)
                cleanName = cleanName.Substring(0, 28).Trim() + "…";

            // VPN-only lobby markers derived from the profile's server address.
            bool isPublicVpnServer = Address.Contains("drariza", StringComparison.OrdinalIgnoreCase)
                || Address.StartsWith("203.0.113.", StringComparison.OrdinalIgnoreCase);
            string vpnMark = isPublicVpnServer ? "🇷🇺 RU" : "🌐 VPN";

            return $"{vpnMark} · {cleanName}";
        }
    }
    public override string ToString() => DisplayName;

    public VlessProfile Clone() => new()
    {
        LocalId = LocalId,
        ClientDeviceId = ClientDeviceId,
        Name = Name,
        Address = Address,
        RouteAddress = RouteAddress,
        Port = Port,
        Id = Id,
        Security = Security,
        Type = Type,
        Flow = Flow,
        Sni = Sni,
        Fingerprint = Fingerprint,
        PublicKey = PublicKey,
        ShortId = ShortId,
        Path = Path,
        Host = Host,
        Mode = Mode,
        Extra = Extra,
        ConfigSavedAtUtc = ConfigSavedAtUtc,
        ConfigFingerprint = ConfigFingerprint
    };
}
