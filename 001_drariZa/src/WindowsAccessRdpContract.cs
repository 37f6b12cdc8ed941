/*
 * Defines the JSON request and response shapes for issuing and redeeming RDP grants at two fixed
 * API paths. It also provides validators that accept a value only if it is already canonical. Each
 * validator trims the input (private names are also lower-cased) and throws when the result
 * differs from the input, so whitespace or wrong case is rejected rather than corrected. Bad
 * request ids raise ArgumentException, while bad grant ids, private names and grant tokens raise
 * WindowsAccessApiException.
 */
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace drariZa;

/// <summary>
/// Signed issue request. The observed time is in Unix epoch milliseconds, and the JSON property
/// names come from the attributes.
/// </summary>
public sealed class WindowsAccessRdpGrantIssueRequest {
    [JsonPropertyName("key_epoch")] public long KeyEpoch { get; init; }
    [JsonPropertyName("sequence")] public long Sequence { get; init; }
    [JsonPropertyName("observed_at")] public long ObservedAtUnixMilliseconds { get; init; }
    [JsonPropertyName("source_access_device_id")] public string SourceAccessDeviceId { get; init; } = "";
    [JsonPropertyName("source_access_installation_id")] public string SourceAccessInstallationId { get; init; } = "";
    [JsonPropertyName("target_access_device_id")] public string TargetAccessDeviceId { get; init; } = "";
    [JsonPropertyName("request_id")] public string RequestId { get; init; } = "";
    [JsonPropertyName("signature")] public string Signature { get; init; } = "";
}

/// <summary>
/// Redeem request: the issue fields plus the grant id and grant token returned by an issue
/// response.
/// </summary>
public sealed class WindowsAccessRdpGrantRedeemRequest {
    [JsonPropertyName("key_epoch")] public long KeyEpoch { get; init; }
    [JsonPropertyName("sequence")] public long Sequence { get; init; }
    [JsonPropertyName("observed_at")] public long ObservedAtUnixMilliseconds { get; init; }
    [JsonPropertyName("source_access_device_id")] public string SourceAccessDeviceId { get; init; } = "";
    [JsonPropertyName("source_access_installation_id")] public string SourceAccessInstallationId { get; init; } = "";
    [JsonPropertyName("target_access_device_id")] public string TargetAccessDeviceId { get; init; } = "";
    [JsonPropertyName("request_id")] public string RequestId { get; init; } = "";
    [JsonPropertyName("grant_id")] public string GrantId { get; init; } = "";
    [JsonPropertyName("grant_token")] public string GrantToken { get; init; } = "";
    [JsonPropertyName("signature")] public string Signature { get; init; } = "";
}

public sealed class WindowsAccessRdpPrivatePath {
    [JsonPropertyName("mode")] public string Mode { get; set; } = "";
    [JsonPropertyName("revision")] public long Revision { get; set; }
    [JsonPropertyName("private_name")] public string PrivateName { get; set; } = "";
    /// <summary>
    /// Unix epoch milliseconds, like the other "_at" fields here.
    /// </summary>
    [JsonPropertyName("expires_at")] public long ExpiresAtUnixMilliseconds { get; set; }
}

public sealed class WindowsAccessRdpGrant {
    [JsonPropertyName("grant_id")] public string GrantId { get; set; } = "";
    [JsonPropertyName("purpose")] public string Purpose { get; set; } = "";
    [JsonPropertyName("source_access_device_id")] public string SourceAccessDeviceId { get; set; } = "";
    [JsonPropertyName("target_access_device_id")] public string TargetAccessDeviceId { get; set; } = "";
    [JsonPropertyName("path")] public WindowsAccessRdpPrivatePath? Path { get; set; }
    [JsonPropertyName("issued_at")] public long IssuedAtUnixMilliseconds { get; set; }
    [JsonPropertyName("expires_at")] public long ExpiresAtUnixMilliseconds { get; set; }
}

public sealed class WindowsAccessRdpGrantIssueResponse {
    /// <summary>
    /// Carries the issue response's "created" flag.
    /// </summary>
    [JsonPropertyName("created")] public bool Created { get; set; }
    [JsonPropertyName("grant")] public WindowsAccessRdpGrant? Grant { get; set; }
    [JsonPropertyName("grant_token")] public string GrantToken { get; set; } = "";
}

public sealed class WindowsAccessRdpGrantRedeemResponse {
    [JsonPropertyName("grant")] public WindowsAccessRdpGrant? Grant { get; set; }
    [JsonPropertyName("redeemed_at")] public long RedeemedAtUnixMilliseconds { get; set; }
}

public static class WindowsAccessRdpContract {
    public const string IssuePath = "/v1/access/rdp/grants";
    public const string RedeemPath = "/v1/access/rdp/grants/redeem";
    /// <summary>
    /// 8 to 96 characters drawn from letters, digits, dot, underscore and hyphen.
    /// </summary>
    private static readonly Regex RequestIdPattern = new("^[A-Za-z0-9._-]{8,96}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// "rg_" followed by exactly 32 lowercase hex characters.
    /// </summary>
    private static readonly Regex GrantIdPattern = new("^rg_[a-f0-9]{32}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// After "a-" comes a label of 1 to 63 characters that starts and ends with a letter or digit,
    /// with hyphens allowed only inside, followed by the fixed suffix. For example,
    /// "a-pc1.access.cybedex" matches.
    /// </summary>
    private static readonly Regex PrivateNamePattern = new("^a-[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\\.access\\.cybedex$", RegexOptions.CultureInvariant);

    internal static string RequireRequestId(string value) {
        var id = (value ?? "").Trim();
        // A null input becomes "", which differs from null and so throws. Any leading or trailing
        // whitespace also fails the equality check.
        if (!string.Equals(id, value, StringComparison.Ordinal) || !RequestIdPattern.IsMatch(id)) {
            throw new ArgumentException("access_rdp_request_id_invalid", nameof(value));
        }
        return id;
    }

    internal static string RequireGrantId(string value) {
        var id = (value ?? "").Trim();
        if (!string.Equals(id, value, StringComparison.Ordinal) || !GrantIdPattern.IsMatch(id)) {
            // Uses the grant-response error code rather than ArgumentException, so a bad id
            // surfaces as an API error.
            throw new WindowsAccessApiException(null, "access_rdp_grant_response_invalid");
        }
        return id;
    }

    internal static string RequirePrivateName(string value) {
        var name = (value ?? "").Trim().ToLowerInvariant();
        // The pattern and Uri.CheckHostName must both pass, so the name must also parse as a DNS
        // host name.
        if (!string.Equals(name, value, StringComparison.Ordinal) || !PrivateNamePattern.IsMatch(name) || Uri.CheckHostName(name) != UriHostNameType.Dns) {
            throw new WindowsAccessApiException(null, "access_rdp_private_name_invalid");
        }
        return name;
    }

    /// <summary>
    /// The token must decode from base64url to exactly 32 bytes and re-encode to the identical
    /// text, which rejects any alternate spelling of the same bytes.
    /// </summary>
    internal static string RequireGrantToken(string value) {
        var normalized = (value ?? "").Trim();
        byte[]? raw = null;
        try {
            // Decoding runs before the whitespace check. Any ArgumentException or FormatException,
            // including one from decoding, is rewrapped as WindowsAccessApiException.
            raw = WindowsAccessEncoding.DecodeBase64Url(normalized);
            if (!string.Equals(normalized, value, StringComparison.Ordinal) || raw.Length != 32 ||
                !string.Equals(WindowsAccessEncoding.EncodeBase64Url(raw), normalized, StringComparison.Ordinal)) {
                throw new FormatException("access_rdp_grant_token_invalid");
            }
            return normalized;
        } catch (Exception ex) when (ex is ArgumentException or FormatException) {
            throw new WindowsAccessApiException(null, "access_rdp_grant_token_invalid", ex);
        } finally {
            // The decoded bytes are wiped on every path, success or failure.
            if (raw is not null) CryptographicOperations.ZeroMemory(raw);
        }
    }
}
