using System.Text.Json;
using Xunit;

namespace drariZa.Tests.Api;

public class SupportAndOtherWindowsApiTests
{
    [Fact]
    public async Task SupportProfileMessagesAndDiagnosticsUpload()
    {
        LoopbackApi.Handle("POST", "/api/support/profile", 200,
            """{"ok":true,"profile":{"full_name":"Иван","phone":"+7900","telegram_username":"ivan","phone_verified":true,"trust_level":2}}""");
        LoopbackApi.Handle("GET", "/api/support/messages", 200,
            """{"ok":true,"messages":[{"id":9,"sender_type":"admin","body":"Здравствуйте","created_at":"12:00"}]}""");
        LoopbackApi.Handle("POST", "/api/support/attachments", 200, """{"ok":true,"attachment_id":6}""");
        var api = new SupportApi();
        var zip = Path.Combine(Path.GetTempPath(), $"drariza-diagnostics-{Guid.NewGuid():N}.zip");
        await File.WriteAllBytesAsync(zip, new byte[64]);

        var saved = await api.SaveProfileAsync("tok", new SupportProfile { FullName = "Иван", Phone = "+7900", TelegramUsername = "ivan" });
        var messages = await api.GetMessagesAsync("tok");
        var upload = await api.UploadDiagnosticsAsync("tok", zip);
        File.Delete(zip);

        var body = JsonDocument.Parse(LoopbackApi.RequestsTo("/api/support/profile").Last().Body).RootElement;
        Assert.Equal("ivan", body.GetProperty("telegram_username").GetString());
        Assert.True(saved.Profile!.PhoneVerified);
        Assert.Equal(2, saved.Profile.TrustLevel);
        Assert.Equal((9, "admin"), (messages.Messages[0].Id, messages.Messages[0].SenderType));
        Assert.Equal(6, upload.AttachmentId);
        Assert.Contains(Path.GetFileName(zip), LoopbackApi.RequestsTo("/api/support/attachments").Last().Body);
    }

    [Fact]
    public async Task NotificationsFetch()
    {
        LoopbackApi.Handle("GET", "/api/client/notifications", request => (200, request.Query == "?limit=30"
            ? """{"ok":true,"unread_count":1,"items":[{"title":"Оплата","body":"Баланс пополнен","read_at":null,"created_at":"2026-01-01"}]}"""
            : """{"ok":false}"""));

        var response = await new NotificationsApi().FetchAsync("tok", 30);

        Assert.Equal(1, response.UnreadCount);
        Assert.Null(response.Items.Single().ReadAt);
        Assert.Equal("Оплата", response.Items[0].Title);
    }

    [Fact]
    public async Task AdminMonitorStatusAndNonAdminAnswer()
    {
        LoopbackApi.Handle("GET", "/api/admin/monitor/status", 200,
            """{"ok":true,"overall":"degraded","hosts":[{"id":"de-1","role":"vpn","status":"online","checks":{"port.443":"ok"},"metrics":{"cpu_percent":12}}],"summary":{"routing":{"entries":3}}}""");
        var api = new AdminMonitorApi();

        var status = await api.StatusAsync("tok");
        LoopbackApi.Handle("GET", "/api/admin/monitor/status", 403, """{"ok":false,"error":"forbidden"}""");
        var denied = await Assert.ThrowsAsync<ClientApiException>(() => api.StatusAsync("tok"));

        Assert.Equal("degraded", status.Overall);
        Assert.Equal("ok", status.Hosts[0].Checks.GetProperty("port.443").GetString());
        Assert.Equal(12, status.Hosts[0].Metrics.GetProperty("cpu_percent").GetInt32());
        Assert.True(status.Summary.ContainsKey("routing"));
        Assert.Equal(403, denied.StatusCode);
    }
}
