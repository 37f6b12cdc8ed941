using System.Text.Json;
using System.Text.Json.Serialization;

namespace drariZa;

public sealed class ClientUser
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("email")] public string Email { get; set; } = "";
    [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
    [JsonPropertyName("email_verified")] public bool EmailVerified { get; set; }
    [JsonPropertyName("email_verified_at")] public string? EmailVerifiedAt { get; set; }
    [JsonPropertyName("needs_email_verification")] public bool NeedsEmailVerification { get; set; }
    [JsonPropertyName("balance_rub")] public decimal BalanceRub { get; set; }
    [JsonPropertyName("devices_count")] public int DevicesCount { get; set; }
    [JsonPropertyName("active_devices_count")] public int ActiveDevicesCount { get; set; }
    [JsonPropertyName("is_pro")] public bool IsPro { get; set; }
    [JsonPropertyName("pro_until")] public string? ProUntil { get; set; }
}

public sealed class ClientDevice
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("device_name")] public string DeviceName { get; set; } = "";
    [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("access_status")] public string? AccessStatus { get; set; }
    [JsonPropertyName("is_active")] public bool IsActive { get; set; }
    [JsonPropertyName("config_available")] public bool ConfigAvailable { get; set; }
    [JsonPropertyName("remaining_days")] public int RemainingDays { get; set; }
    [JsonPropertyName("remaining_seconds")] public int RemainingSeconds { get; set; }
    [JsonPropertyName("country_flag")] public string? CountryFlag { get; set; }

    [JsonIgnore]
    public string UiTitle => !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName.Trim()
        : !string.IsNullOrWhiteSpace(DeviceName) ? DeviceName.Trim()
        : "Устройство #" + Id;
}

public sealed class ClientProfile
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("vless_uri")] public string? VlessUri { get; set; }
    [JsonPropertyName("qr_payload")] public string? QrPayload { get; set; }
    [JsonPropertyName("subscription_url")] public string? SubscriptionUrl { get; set; }
    [JsonPropertyName("remaining_days")] public int RemainingDays { get; set; }
    [JsonPropertyName("remaining_seconds")] public int RemainingSeconds { get; set; }
}

// Carried by ClientTariffsResponse, ClientBootstrapResponse, PaymentRecentResponse and
// AdminMonitorStatusResponse/AdminMonitorActionsResponse; the app reads none of their fields.
public sealed class ClientPlan { }
public sealed class ClientTariffProduct { }
public sealed class ClientNotificationsSummary { }
public sealed class PaymentRecentItem { }
public sealed class AdminMonitorEvent { }
public sealed class AdminMonitorAction { }

public sealed class ClientServerItem
{
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
    [JsonPropertyName("country")] public string? Country { get; set; }
    [JsonPropertyName("city")] public string? City { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("availability")] public string? Availability { get; set; }
    [JsonPropertyName("load_level")] public string? LoadLevel { get; set; }
    [JsonPropertyName("load_percent")] public int? LoadPercent { get; set; }
    [JsonPropertyName("load_bars")] public int? LoadBars { get; set; }
    [JsonPropertyName("load_label")] public string? LoadLabel { get; set; }
    [JsonPropertyName("metrics_fresh")] public bool? MetricsFresh { get; set; }
    [JsonPropertyName("ping_ms")] public int? PingMs { get; set; }
    [JsonPropertyName("ping_host")] public string? PingHost { get; set; }
    [JsonPropertyName("probe_url")] public string? ProbeUrl { get; set; }
    [JsonPropertyName("measured_at")] public string? MeasuredAt { get; set; }
    [JsonPropertyName("is_current")] public bool IsCurrent { get; set; }
    [JsonPropertyName("is_recommended")] public bool IsRecommended { get; set; }
}

public sealed class RoutingPolicyEntry
{
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
}

public sealed class ClientNotificationsResponse : ClientApiResult
{
    [JsonPropertyName("unread_count")] public int UnreadCount { get; set; }
    [JsonPropertyName("items")] public List<ClientNotificationItem> Items { get; set; } = [];
}

public sealed class ClientNotificationItem
{
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("body")] public string? Body { get; set; }
    [JsonPropertyName("read_at")] public string? ReadAt { get; set; }
    [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
}

public sealed class AdminMonitorNode
{
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("checked_at")] public string? CheckedAt { get; set; }
}

public sealed class AdminMonitorHost
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("role")] public string? Role { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("checks")] public JsonElement Checks { get; set; }
    [JsonPropertyName("metrics")] public JsonElement Metrics { get; set; }
}

public sealed class ClientAuthResponse : ClientApiResult
{
    [JsonPropertyName("access_token")] public string? AccessToken { get; set; }
    [JsonPropertyName("user")] public ClientUser? User { get; set; }
}

public sealed class ClientMeResponse : ClientApiResult
{
    [JsonPropertyName("user")] public ClientUser? User { get; set; }
}

public sealed class ClientEmailVerificationResponse : ClientApiResult
{
    [JsonPropertyName("already_verified")] public bool AlreadyVerified { get; set; }
}

public sealed class ClientDeviceCreateResponse : ClientApiResult
{
    [JsonPropertyName("user")] public ClientUser? User { get; set; }
    [JsonPropertyName("device")] public ClientDevice? Device { get; set; }
}

public sealed class ClientDeviceExtendResponse : ClientApiResult
{
    [JsonPropertyName("user")] public ClientUser? User { get; set; }
    [JsonPropertyName("device")] public ClientDevice? Device { get; set; }
    [JsonPropertyName("profile")] public ClientProfile? Profile { get; set; }
}

public sealed class ClientActivateDeviceResponse : ClientApiResult
{
    [JsonPropertyName("device")] public ClientDevice? Device { get; set; }
}

public sealed class ClientDeviceConfigResponse : ClientApiResult
{
    [JsonPropertyName("device")] public ClientDevice? Device { get; set; }
    [JsonPropertyName("profile")] public ClientProfile? Profile { get; set; }
}

public sealed class ClientPaymentStartResponse : ClientApiResult
{
    [JsonPropertyName("payment_url")] public string PaymentUrl { get; set; } = "";
    [JsonPropertyName("order_id")] public int OrderId { get; set; }
}

public sealed class SupportProfile
{
    [JsonPropertyName("full_name")] public string? FullName { get; set; }
    [JsonPropertyName("phone")] public string? Phone { get; set; }
    [JsonPropertyName("telegram_username")] public string? TelegramUsername { get; set; }
    [JsonPropertyName("phone_verified")] public bool PhoneVerified { get; set; }
    [JsonPropertyName("telegram_verified")] public bool TelegramVerified { get; set; }
    [JsonPropertyName("trust_level")] public int TrustLevel { get; set; }
}

public sealed class SupportProfileResponse : ClientApiResult
{
    [JsonPropertyName("profile")] public SupportProfile? Profile { get; set; }
}

public sealed class SupportMessage
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("sender_type")] public string SenderType { get; set; } = "";
    [JsonPropertyName("body")] public string Body { get; set; } = "";
    [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
}

public sealed class SupportMessagesResponse : ClientApiResult
{
    [JsonPropertyName("messages")] public List<SupportMessage> Messages { get; set; } = [];
}

public sealed class SupportAttachmentResponse : ClientApiResult
{
    [JsonPropertyName("attachment_id")] public int AttachmentId { get; set; }
}

public sealed class WindowsVpnPlan
{
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("daily_price_rub")] public int DailyPriceRub { get; set; }
    [JsonPropertyName("effective_session_limit")] public int EffectiveSessionLimit { get; set; }
    [JsonPropertyName("is_active")] public bool IsActive { get; set; }
    [JsonPropertyName("deprecated")] public bool Deprecated { get; set; }
}

public sealed class LocalPlan
{
    public string Code { get; init; } = "";
    public string Title { get; init; } = "";
    public decimal PriceRub { get; init; }

    // The device plan codes /api/client/device/extend takes: +1 день, +7 дней, +1 месяц.
    public static List<LocalPlan> DefaultPlans() =>
    [
        new() { Code = "day", Title = "1 день", PriceRub = 10m },
        new() { Code = "week", Title = "7 дней", PriceRub = 50m },
        new() { Code = "month", Title = "1 месяц", PriceRub = 150m }
    ];
}
