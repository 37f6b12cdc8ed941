/*
 * Describes a payment-status reply read through System.Text.Json, binding each snake_case JSON key
 * to a typed property and inheriting whatever ClientApiResult declares.
 */
using System.Text.Json.Serialization;

namespace drariZa;

public sealed class ClientPaymentStatusResponse : ClientApiResult
{
    [JsonPropertyName("order_id")]
    public int OrderId { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; }

    [JsonPropertyName("paid")]
    public bool Paid { get; set; }

    [JsonPropertyName("amount_rub")]
    public decimal AmountRub { get; set; }

    [JsonPropertyName("balance_rub")]
    public decimal BalanceRub { get; set; }

    /// <summary>
    /// Kept as the raw JSON string, so no date parsing happens here.
    /// </summary>
    [JsonPropertyName("paid_at")]
    public string PaidAt { get; set; }

    [JsonPropertyName("user")]
    public ClientUser User { get; set; }
}
