/*
 * Client for the billing endpoints that manage VPN session plans and active VPN sessions. Three
 * private helpers do the sending. SendV2SessionAsync backs the activate, heartbeat and release
 * calls that use the V2 identity; it uses its own HttpClient, a size limit and its own parsing.
 * SendSessionAsync (account-user heartbeat and release) and SendAuthorizedAsync (plan and session
 * queries, plan change) hand the request to ClientApiHttp.SendAsync. Every request is built with
 * ClientApiHttp.Authorized on a URL from BuildGoApiUrl and carries the same three fixed platform
 * and profile headers, plus a client-instance header. The remaining classes are JSON shapes with
 * snake_case names.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace drariZa;

public sealed class WindowsConnectIpBillingApi
{
    /// <summary>
    /// This limit is compared against the character length of the fully read body string, not its
    /// byte size.
    /// </summary>
    private const int MaxSessionResponseChars = 65_536;
    /// <summary>
    /// This client is static and shared by all instances, and only the V2 session calls use it. Its
    /// 25-second timeout makes SendAsync throw a TaskCanceledException.
    /// </summary>
    private static readonly HttpClient V2Http = new()
    {
        Timeout = TimeSpan.FromSeconds(25)
    };

    /// <summary>
    /// Activate is the only V2 call that sends a readiness proof; its stop reason is always null.
    /// </summary>
    public Task<WindowsConnectIpSessionApiResult> ActivateAsync(
        string token,
        string clientInstanceId,
        WindowsConnectIpV2SessionIdentity identity,
        WindowsConnectIpReadinessProof readiness)
    {
        return SendV2SessionAsync(token,
            WindowsConnectIpContract.BuildGoApiUrl("/v1/billing/vpn-active-sessions/activate"),
            clientInstanceId, identity, readiness, null,
            "Не удалось активировать Windows VPN session.");
    }

    /// <summary>
    /// The heartbeat sends the identity only, with no readiness proof and no stop reason.
    /// </summary>
    public Task<WindowsConnectIpSessionApiResult> HeartbeatV2Async(
        string token,
        string clientInstanceId,
        WindowsConnectIpV2SessionIdentity identity)
    {
        return SendV2SessionAsync(token,
            WindowsConnectIpContract.BuildGoApiUrl("/v1/billing/vpn-active-sessions/heartbeat"),
            clientInstanceId, identity, null, null,
            "Не удалось продлить Windows VPN session.");
    }

    /// <summary>
    /// The release passes the caller's stop reason through, which may be null.
    /// </summary>
    public Task<WindowsConnectIpSessionApiResult> ReleaseV2Async(
        string token,
        string clientInstanceId,
        WindowsConnectIpV2SessionIdentity identity,
        string? stopReason)
    {
        return SendV2SessionAsync(token,
            WindowsConnectIpContract.BuildGoApiUrl("/v1/billing/vpn-active-sessions/release"),
            clientInstanceId, identity, null, stopReason,
            "Не удалось освободить Windows VPN session.");
    }

    /// <summary>
    /// The three GET queries pass a null payload, so their requests carry no body.
    /// </summary>
    public Task<WindowsVpnPlanCatalogResult> PlansAsync(string token, string clientInstanceId)
    {
        return SendAuthorizedAsync<WindowsVpnPlanCatalogResult>(
            HttpMethod.Get,
            "/v1/billing/vpn-session-plans",
            token,
            clientInstanceId,
            null,
            "Не удалось получить тарифы VPN-сессий.");
    }

    public Task<WindowsVpnPlanStateResult> CurrentPlanAsync(string token, string clientInstanceId)
    {
        return SendAuthorizedAsync<WindowsVpnPlanStateResult>(
            HttpMethod.Get,
            "/v1/billing/vpn-session-plan/current",
            token,
            clientInstanceId,
            null,
            "Не удалось получить текущий тариф VPN-сессий.");
    }

    public Task<WindowsVpnActiveSessionsResult> ActiveSessionsAsync(string token, string clientInstanceId)
    {
        return SendAuthorizedAsync<WindowsVpnActiveSessionsResult>(
            HttpMethod.Get,
            "/v1/billing/vpn-active-sessions",
            token,
            clientInstanceId,
            null,
            "Не удалось получить активные VPN-сессии.");
    }

    public Task<WindowsVpnPlanStateResult> ChangePlanAsync(string token, string clientInstanceId, string targetPlanCode)
    {
        // A null plan code becomes an empty string and surrounding whitespace is trimmed;
        // PayloadLogged is sent explicitly as false.
        var payload = new WindowsVpnPlanChangePayload
        {
            TargetPlanCode = (targetPlanCode ?? "").Trim(),
            PayloadLogged = false
        };
        return SendAuthorizedAsync<WindowsVpnPlanStateResult>(
            HttpMethod.Post,
            "/v1/billing/vpn-session-plan/change",
            token,
            clientInstanceId,
            payload,
            "Не удалось изменить тариф VPN-сессий.");
    }

    /// <summary>
    /// This posts to the same heartbeat URL as HeartbeatV2Async, but with an account user id and an
    /// optional session id instead of a V2 identity.
    /// </summary>
    public Task<WindowsConnectIpSessionApiResult> HeartbeatAsync(
        string token,
        string accountUserId,
        string clientInstanceId,
        string? sessionId)
    {
        return SendSessionAsync(token,
            WindowsConnectIpContract.BuildGoApiUrl("/v1/billing/vpn-active-sessions/heartbeat"),
            accountUserId, clientInstanceId, sessionId,
            "Не удалось продлить Windows VPN session.");
    }

    public Task<WindowsConnectIpSessionApiResult> ReleaseAsync(
        string token,
        string accountUserId,
        string clientInstanceId,
        string? sessionId)
    {
        return SendSessionAsync(token,
            WindowsConnectIpContract.BuildGoApiUrl("/v1/billing/vpn-active-sessions/release"),
            accountUserId, clientInstanceId, sessionId,
            "Не удалось освободить Windows VPN session.");
    }

    private static async Task<WindowsConnectIpSessionApiResult> SendSessionAsync(
        string token,
        string url,
        string accountUserId,
        string clientInstanceId,
        string? sessionId,
        string fallback)
    {
        var normalizedClientId = WindowsConnectIpClientIdentity.Normalize(clientInstanceId);
        var payload = new WindowsConnectIpSessionPayload
        {
            AccountUserId = accountUserId,
            ClientInstanceId = normalizedClientId,
            SessionId = string.IsNullOrWhiteSpace(sessionId) ? null : sessionId,
            PayloadLogged = false
        };
        using var request = ClientApiHttp.Authorized(HttpMethod.Post, url, token);
        request.Headers.TryAddWithoutValidation("X-Cybedex-Platform", "windows");
        request.Headers.TryAddWithoutValidation("X-Cybedex-Api-Profile", "windows_connectip_v2");
        request.Headers.TryAddWithoutValidation("X-Cybedex-Client-Generation", "windows_connectip_v2");
        // When the normalized id is blank, the instance header is omitted entirely rather than
        // sent empty.
        if (!string.IsNullOrWhiteSpace(normalizedClientId))
        {
            request.Headers.TryAddWithoutValidation("X-Cybedex-Client-Instance-ID", normalizedClientId);
        }
        request.Content = new StringContent(
            JsonSerializer.Serialize(payload),
            Encoding.UTF8,
            "application/json");
        return await ClientApiHttp.SendAsync<WindowsConnectIpSessionApiResult>(
            request,
            fallback);
    }

    private static async Task<WindowsConnectIpSessionApiResult> SendV2SessionAsync(
        string token,
        string url,
        string clientInstanceId,
        WindowsConnectIpV2SessionIdentity identity,
        WindowsConnectIpReadinessProof? readiness,
        string? stopReason,
        string fallback)
    {
        var normalizedClientId = WindowsConnectIpClientIdentity.Normalize(clientInstanceId);
        // Create assembles the body from the normalized id, the identity, and the readiness proof
        // and stop reason, either of which may be null.
        var payload = WindowsConnectIpV2SessionPayload.Create(
            normalizedClientId,
            identity,
            readiness,
            stopReason);
        using var request = ClientApiHttp.Authorized(HttpMethod.Post, url, token);
        request.Headers.TryAddWithoutValidation("X-Cybedex-Platform", "windows");
        request.Headers.TryAddWithoutValidation("X-Cybedex-Api-Profile", "windows_connectip_v2");
        request.Headers.TryAddWithoutValidation("X-Cybedex-Client-Generation", "windows_connectip_v2");
        if (!string.IsNullOrWhiteSpace(normalizedClientId))
        {
            request.Headers.TryAddWithoutValidation("X-Cybedex-Client-Instance-ID", normalizedClientId);
        }
        request.Content = new StringContent(
            JsonSerializer.Serialize(payload),
            Encoding.UTF8,
            "application/json");
        // The status code is not checked here. A body of any status is parsed into the result
        // type, and the status only appears inside the exceptions thrown below.
        using var response = await V2Http.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        // For example, a 70,000-character body throws ClientApiException with the response status
        // and "session_response_too_large" before any parsing.
        if (body.Length > MaxSessionResponseChars)
        {
            throw new ClientApiException((int)response.StatusCode, fallback, "session_response_too_large");
        }
        try
        {
            // For example, a body of the literal null deserializes to null and raises
            // JsonException("session_response_missing"). The catch below converts that exception,
            // like any malformed JSON, into a ClientApiException with the same message.
            return JsonSerializer.Deserialize<WindowsConnectIpSessionApiResult>(
                       body,
                       ClientApiHttp.JsonOptions)
                   ?? throw new JsonException("session_response_missing");
        }
        catch (JsonException error)
        {
            throw new ClientApiException((int)response.StatusCode, fallback, error.Message);
        }
    }

    private static async Task<T> SendAuthorizedAsync<T>(
        HttpMethod method,
        string path,
        string token,
        string clientInstanceId,
        object? payload,
        string fallback)
        where T : ClientApiResult, new()
    {
        // Here the normalized id goes only into the header; unlike the session helpers, this
        // helper never writes it into a body.
        var normalizedClientId = WindowsConnectIpClientIdentity.Normalize(clientInstanceId);
        using var request = ClientApiHttp.Authorized(
            method,
            WindowsConnectIpContract.BuildGoApiUrl(path),
            token);
        request.Headers.TryAddWithoutValidation("X-Cybedex-Platform", "windows");
        request.Headers.TryAddWithoutValidation("X-Cybedex-Api-Profile", "windows_connectip_v2");
        request.Headers.TryAddWithoutValidation("X-Cybedex-Client-Generation", "windows_connectip_v2");
        if (!string.IsNullOrWhiteSpace(normalizedClientId))
        {
            request.Headers.TryAddWithoutValidation("X-Cybedex-Client-Instance-ID", normalizedClientId);
        }
        // Content is attached only when a payload is given, which keeps GET requests bodiless.
        if (payload is not null)
        {
            request.Content = new StringContent(
                JsonSerializer.Serialize(payload),
                Encoding.UTF8,
                "application/json");
        }
        return await ClientApiHttp.SendAsync<T>(request, fallback);
    }
}

public sealed class WindowsVpnPlanCatalogResult : ClientApiResult
{
    [JsonPropertyName("plans")]
    public System.Collections.Generic.List<WindowsVpnPlan> Plans { get; set; } = [];
}

public sealed class WindowsVpnPlanStateResult : ClientApiResult
{
    [JsonPropertyName("error_code")]
    public string? ErrorCode { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("current_plan")]
    public WindowsVpnPlan? CurrentPlan { get; set; }

    [JsonPropertyName("pending_next_plan")]
    public WindowsVpnPlan? PendingPlan { get; set; }

    [JsonPropertyName("balance_rub")]
    public int BalanceRub { get; set; }

    [JsonPropertyName("entitlement_status")]
    public string? EntitlementStatus { get; set; }

    [JsonPropertyName("effective_at")]
    public string? EffectiveAt { get; set; }
}

public sealed class WindowsVpnActiveSessionsResult : ClientApiResult
{
    [JsonPropertyName("current_plan")]
    public WindowsVpnPlan? CurrentPlan { get; set; }

    /// <summary>
    /// Entries are kept as raw JsonElement values, so sessions of any shape deserialize without a
    /// fixed schema.
    /// </summary>
    [JsonPropertyName("active_sessions")]
    public System.Collections.Generic.List<JsonElement> ActiveSessions { get; set; } = [];
}

public sealed class WindowsVpnPlanChangePayload
{
    [JsonPropertyName("target_plan_code")]
    public string TargetPlanCode { get; set; } = "";

    [JsonPropertyName("payload_logged")]
    public bool PayloadLogged { get; set; }
}

public sealed class WindowsConnectIpSessionApiResult : ClientApiResult
{
    [JsonPropertyName("error_code")]
    public string? ErrorCode { get; set; }

    [JsonPropertyName("released")]
    public bool Released { get; set; }

    [JsonPropertyName("state")]
    public string? State { get; set; }

    [JsonPropertyName("session")]
    public WindowsConnectIpSessionState? Session { get; set; }

    [JsonPropertyName("vpn_session")]
    public WindowsConnectIpVpnSession? VpnSession { get; set; }

    [JsonPropertyName("payload_logged")]
    public bool PayloadLogged { get; set; }

    /// <summary>
    /// The first non-blank value wins, in this order: State, then VpnSession.State, then
    /// Session?.State. For example, with State "" and VpnSession.State "active" the result is
    /// "active". If all three are null the result is "", never null.
    /// </summary>
    public string? EffectiveState => !string.IsNullOrWhiteSpace(State)
        ? State
        : string.IsNullOrWhiteSpace(VpnSession?.State) ? Session?.State ?? "" : VpnSession.State;
}

public sealed class WindowsConnectIpSessionState
{
    [JsonPropertyName("state")]
    public string? State { get; set; }
}
