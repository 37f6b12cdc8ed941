namespace drariZa;

public sealed class SupportApi
{
    public Task<SupportProfileResponse> GetProfileAsync(string token)
        => ClientApi.GetAsync<SupportProfileResponse>("/api/support/profile", token, "Не удалось загрузить профиль поддержки.");

    public Task<SupportProfileResponse> SaveProfileAsync(string token, SupportProfile profile)
        => ClientApi.PostAsync<SupportProfileResponse>("/api/support/profile", token,
            new { full_name = profile.FullName, phone = profile.Phone, telegram_username = profile.TelegramUsername },
            "Не удалось сохранить профиль поддержки.");

    public Task<SupportMessagesResponse> GetMessagesAsync(string token)
        => ClientApi.GetAsync<SupportMessagesResponse>("/api/support/messages", token, "Не удалось загрузить сообщения поддержки.");

    public Task<ClientApiResult> SendMessageAsync(string token, string body)
        => ClientApi.PostAsync<ClientApiResult>("/api/support/messages", token, new { body }, "Не удалось отправить сообщение.");

    public Task<SupportAttachmentResponse> UploadDiagnosticsAsync(string token, string zipPath)
        => SupportAttachmentApi.UploadAsync(token, zipPath);
}

public sealed class ServerCatalogApi
{
    public Task<ClientServersResponse> ServersAsync(string token)
        => ClientApi.GetAsync<ClientServersResponse>("/api/client/servers", token, "Не удалось получить список серверов.");
}

public sealed class RoutingPolicyApi
{
    public Task<RoutingPolicyResponse> GetAsync(string token, bool includeEntries)
        => ClientApi.GetAsync<RoutingPolicyResponse>(
            "/api/client/routing-policy?include_entries=" + (includeEntries ? "true" : "false"), token,
            "Не удалось получить правила маршрутизации.");
}

public sealed class NotificationsApi
{
    public Task<ClientNotificationsResponse> FetchAsync(string token, int limit)
        => ClientApi.GetAsync<ClientNotificationsResponse>("/api/client/notifications?limit=" + limit, token,
            "Не удалось загрузить уведомления.");
}

// 401/403 (not an admin), 404 (no endpoint on this host) and 503 (no watchdog status) reach
// the caller as ClientApiException.StatusCode; BuildAdminMonitorErrorText words them.
public sealed class AdminMonitorApi
{
    public Task<AdminMonitorStatusResponse> StatusAsync(string token)
        => ClientApi.GetAsync<AdminMonitorStatusResponse>("/api/admin/monitor/status", token, "Монитор временно недоступен.");
}
