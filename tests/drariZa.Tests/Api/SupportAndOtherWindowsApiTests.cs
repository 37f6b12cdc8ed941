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
}
