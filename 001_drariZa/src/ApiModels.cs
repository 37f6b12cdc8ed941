using System.Text.Json.Serialization;

namespace drariZa;

public sealed class ClientBootstrapResponse : ClientApiResult
{
    [JsonPropertyName("user")] public ClientUser? User { get; set; }
    [JsonPropertyName("current_device")] public ClientDevice? CurrentDevice { get; set; }
    [JsonPropertyName("devices")] public List<ClientDevice> Devices { get; set; } = [];
    [JsonPropertyName("servers")] public List<ClientServerItem> Servers { get; set; } = [];
    [JsonPropertyName("features")] public Dictionary<string, System.Text.Json.JsonElement> Features { get; set; } = [];
    [JsonPropertyName("traffic")] public ClientTrafficSummaryResponse? Traffic { get; set; }
    [JsonPropertyName("routing_policy")] public RoutingPolicyResponse? RoutingPolicy { get; set; }
    [JsonPropertyName("notifications")] public ClientNotificationsSummary? Notifications { get; set; }
}

public sealed class ClientTariffsResponse : ClientApiResult
{
    [JsonPropertyName("plans")] public List<ClientPlan> Plans { get; set; } = [];
    [JsonPropertyName("products")] public List<ClientTariffProduct> Products { get; set; } = [];
}

public sealed class ClientTrafficSummaryResponse : ClientApiResult
{
    [JsonPropertyName("purchased_gb")] public decimal PurchasedGb { get; set; }
    [JsonPropertyName("used_gb")] public decimal UsedGb { get; set; }
    [JsonPropertyName("remaining_gb")] public decimal RemainingGb { get; set; }
    [JsonPropertyName("purchased_bytes")] public long PurchasedBytes { get; set; }
    [JsonPropertyName("used_bytes")] public long UsedBytes { get; set; }
    [JsonPropertyName("remaining_bytes")] public long RemainingBytes { get; set; }
    [JsonPropertyName("updated_at")] public string? UpdatedAt { get; set; }
    [JsonPropertyName("enforcement_enabled")] public bool EnforcementEnabled { get; set; }
    [JsonPropertyName("carry_over")] public bool CarryOver { get; set; }
}

public sealed class TrafficPurchaseFromBalanceResponse : ClientApiResult
{
    [JsonPropertyName("user")] public ClientUser? User { get; set; }
    [JsonPropertyName("traffic")] public ClientTrafficSummaryResponse? Traffic { get; set; }
    [JsonPropertyName("balance_rub")] public decimal BalanceRub { get; set; }
    [JsonPropertyName("charged_rub")] public decimal ChargedRub { get; set; }
}

public sealed class ClientServersResponse : ClientApiResult
{
    [JsonPropertyName("selected_code")] public string? SelectedCode { get; set; }
    [JsonPropertyName("current_code")] public string? CurrentCode { get; set; }
    [JsonPropertyName("servers")] public List<ClientServerItem> Servers { get; set; } = [];
    [JsonPropertyName("items")] public List<ClientServerItem> Items { get; set; } = [];
}

public sealed class RoutingPolicyResponse : ClientApiResult
{
    [JsonPropertyName("mode")] public string Mode { get; set; } = "off";
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("policy_code")] public string? PolicyCode { get; set; }
    [JsonPropertyName("source_hash")] public string? SourceHash { get; set; }
    [JsonPropertyName("entries_count")] public int EntriesCount { get; set; }
    [JsonPropertyName("domains_count")] public int DomainsCount { get; set; }
    [JsonPropertyName("cidr4_count")] public int Cidr4Count { get; set; }
    [JsonPropertyName("cidr6_count")] public int Cidr6Count { get; set; }
    [JsonPropertyName("entries")] public List<RoutingPolicyEntry> Entries { get; set; } = [];
}

public sealed class NotificationsReadResponse : ClientApiResult
{
    [JsonPropertyName("marked")] public int Marked { get; set; }
    [JsonPropertyName("unread_count")] public int UnreadCount { get; set; }
}

public sealed class PaymentRecentResponse : ClientApiResult
{
    [JsonPropertyName("items")] public List<PaymentRecentItem> Items { get; set; } = [];
}

public sealed class AdminMonitorStatusResponse : ClientApiResult
{
    [JsonPropertyName("updated_at")] public string? UpdatedAt { get; set; }
    [JsonPropertyName("overall")] public string Overall { get; set; } = "";
    [JsonPropertyName("nodes")] public List<AdminMonitorNode> Nodes { get; set; } = [];
    [JsonPropertyName("hosts")] public List<AdminMonitorHost> Hosts { get; set; } = [];
    [JsonPropertyName("recent_events")] public List<AdminMonitorEvent> RecentEvents { get; set; } = [];
    [JsonPropertyName("summary")] public Dictionary<string, System.Text.Json.JsonElement> Summary { get; set; } = [];
}

public sealed class AdminMonitorActionsResponse : ClientApiResult
{
    [JsonPropertyName("actions")] public List<AdminMonitorAction> Actions { get; set; } = [];
}
