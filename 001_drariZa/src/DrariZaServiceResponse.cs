/*
 * A data object that System.Text.Json fills from the service's status reply. Each property is
 * bound to an explicit JSON key, and several keys differ from the C# name. Keys missing from the
 * reply leave the default: false, 0, or null for the strings, which have no initializers.
 * WindowsConnectIpServiceReadiness reads the flags and counters to decide whether the connection
 * counts as fully up.
 */
using System.Text.Json.Serialization;

namespace drariZa;

public sealed class DrariZaServiceResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    /// <summary>
    /// The JSON key is bypassMode, not a running key, so IsRunning holds whatever the service
    /// reports under bypassMode.
    /// </summary>
    [JsonPropertyName("bypassMode")] public bool IsRunning { get; set; }
    [JsonPropertyName("detail")] public string Message { get; set; }
    [JsonPropertyName("state")] public string State { get; set; }
    /// <summary>
    /// This key and active_config_device_id use snake_case while the rest are camelCase. Renaming
    /// either side breaks the binding silently, and the property stays at its default.
    /// </summary>
    [JsonPropertyName("error_code")] public string ErrorCode { get; set; }
    [JsonPropertyName("error")] public string LastError { get; set; }
    [JsonPropertyName("selectedTun")] public string SelectedTunName { get; set; }
    [JsonPropertyName("health")] public string ServiceHealth { get; set; }
    [JsonPropertyName("active_config_device_id")] public int ActiveConfigDeviceId { get; set; }
    [JsonPropertyName("launchMetadataAccepted")] public bool LaunchMetadataAccepted { get; set; }
    [JsonPropertyName("connectIpReady")] public bool ConnectIpReady { get; set; }
    [JsonPropertyName("connectIpFamilyMode")] public string ConnectIpFamilyMode { get; set; }
    [JsonPropertyName("connectIpTunPresent")] public bool ConnectIpTunPresent { get; set; }
    [JsonPropertyName("connectIpDns")] public bool ConnectIpDns { get; set; }
    [JsonPropertyName("connectIpHttps")] public bool ConnectIpHttps { get; set; }
    [JsonPropertyName("connectIpExpectedEgress")] public bool ConnectIpExpectedEgress { get; set; }
    [JsonPropertyName("connectIpLeakFree")] public bool ConnectIpLeakFree { get; set; }
    /// <summary>
    /// The transfer counters are long so large totals do not overflow. The readiness check requires
    /// every one of the four to be above zero.
    /// </summary>
    [JsonPropertyName("connectIpMasqueTx")] public long ConnectIpMasqueTx { get; set; }
    [JsonPropertyName("connectIpMasqueRx")] public long ConnectIpMasqueRx { get; set; }
    [JsonPropertyName("connectIpWintunTx")] public long ConnectIpWintunTx { get; set; }
    [JsonPropertyName("connectIpWintunRx")] public long ConnectIpWintunRx { get; set; }
    /// <summary>
    /// The key ends in AgeMs, so the value is an age in milliseconds rather than a timestamp.
    /// </summary>
    [JsonPropertyName("connectIpProtectedRxAgeMs")] public long ConnectIpLastProtectedRxMsAgo { get; set; }
}
