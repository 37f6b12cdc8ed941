using System.Text.Json;
using Xunit;

namespace drariZa.Tests.Api;

public class ClientApiTests
{
    private readonly ClientApi _api = new();

    [Fact]
    public async Task LoginReturnsTokenAndUser()
    {
        LoopbackApi.Handle("POST", "/api/client/auth/login", 200,
            """{"ok":true,"access_token":"tok-1","user":{"id":7,"email":"a@b.c","balance_rub":12.5,"devices_count":2}}""");

        var response = await _api.LoginAsync(" a@b.c ", "secret", "PC");

        Assert.Equal("tok-1", response.AccessToken);
        Assert.Equal(12.5m, response.User!.BalanceRub);
        var body = JsonDocument.Parse(LoopbackApi.RequestsTo("/api/client/auth/login").Last().Body).RootElement;
        Assert.Equal("a@b.c", body.GetProperty("email").GetString());
        Assert.Equal("PC", body.GetProperty("device_name").GetString());
    }

    [Fact]
    public async Task LoginRejectedIsClientApiExceptionWithFriendlyText()
    {
        LoopbackApi.Handle("POST", "/api/client/auth/login", 401, """{"ok":false,"error":"invalid_credentials"}""");

        var ex = await Assert.ThrowsAsync<ClientApiException>(() => _api.LoginAsync("a@b.c", "bad", "PC"));

        Assert.Equal(401, ex.StatusCode);
        Assert.Equal("invalid_credentials", ex.Message);
        Assert.Equal("Неверный email или пароль", ex.UserMessage);
    }

    [Fact]
    public async Task ExpiredSessionOnDeviceCreateReachesSessionHandlingAs401()
    {
        LoopbackApi.Handle("POST", "/api/client/device/create", 401, """{"ok":false,"message":"Сессия истекла"}""");

        var ex = await Assert.ThrowsAsync<ClientApiException>(() => new ClientDeviceApi().CreateDeviceAsync("old", "PC"));

        Assert.Equal(401, ex.StatusCode);
        Assert.Equal("Bearer old", LoopbackApi.RequestsTo("/api/client/device/create").Last().Authorization);
    }

    [Fact]
    public async Task DeviceListAndDeviceConfig()
    {
        LoopbackApi.Handle("GET", "/api/client/devices", 200,
            """{"ok":true,"user":{"id":7},"devices":[{"id":3,"device_name":"PC","is_active":true,"config_available":true,"remaining_seconds":90000}]}""");
        LoopbackApi.Handle("POST", "/api/client/device/config", 200,
            """{"ok":true,"device":{"id":3},"profile":{"name":"RU","vless_uri":"vless://x@h:443","remaining_days":1}}""");

        var devices = await _api.DevicesAsync("tok");
        var config = await _api.DeviceConfigAsync("tok", devices.Devices[0].Id);

        Assert.True(devices.Devices[0].ConfigAvailable);
        Assert.Equal("PC", devices.Devices[0].UiTitle);
        Assert.Equal("vless://x@h:443", config.Profile!.VlessUri);
        Assert.Contains("\"device_id\":3", LoopbackApi.RequestsTo("/api/client/device/config").Last().Body);
    }

    [Fact]
    public async Task PaymentStartAndStatus()
    {
        LoopbackApi.Handle("POST", "/api/client/payments/start", 200, """{"ok":true,"payment_url":"https://pay.example/1","order_id":41}""");
        LoopbackApi.Handle("GET", "/api/client/payments/status", request =>
            (200, request.Query == "?order_id=41" ? """{"ok":true,"order_id":41,"status":"paid","paid":true,"balance_rub":150}""" : """{"ok":false}"""));

        var payment = await _api.StartPaymentAsync("tok", 150m, "windows");
        var status = await _api.PaymentStatusAsync("tok", payment.OrderId);

        Assert.Equal("https://pay.example/1", payment.PaymentUrl);
        Assert.True(status.Paid);
        Assert.Equal(150m, status.BalanceRub);
    }

    [Fact]
    public async Task SupportMessageAndAttachmentUploadWithProgress()
    {
        LoopbackApi.Handle("POST", "/api/support/messages", 200, """{"ok":true}""");
        LoopbackApi.Handle("POST", "/api/support/attachments", 200, """{"ok":true,"attachment_id":5}""");
        var file = Path.Combine(Path.GetTempPath(), $"drariza-test-{Guid.NewGuid():N}.log");
        await File.WriteAllBytesAsync(file, new byte[200_000]);
        var reported = new List<double>();

        await new SupportApi().SendMessageAsync("tok", "Привет");
        var result = await SupportAttachmentApi.UploadAsync("tok", file, "file", new SyncProgress(reported.Add));
        File.Delete(file);

        Assert.Equal("Привет", JsonDocument.Parse(LoopbackApi.RequestsTo("/api/support/messages").Last().Body).RootElement.GetProperty("body").GetString());
        Assert.Equal(5, result.AttachmentId);
        Assert.Equal(100, reported.Last());
        Assert.Contains("name=file", LoopbackApi.RequestsTo("/api/support/attachments").Last().Body);
    }

    [Fact]
    public async Task ServerList()
    {
        LoopbackApi.Handle("GET", "/api/client/servers", 200,
            """{"ok":true,"servers":[{"code":"ru-1","display_name":"Москва","is_current":true,"ping_ms":null,"load_percent":40}]}""");

        var servers = await new ServerCatalogApi().ServersAsync("tok");

        Assert.Equal("ru-1", servers.Servers.Single().Code);
        Assert.True(servers.Servers[0].IsCurrent);
        Assert.Equal(40, servers.Servers[0].LoadPercent);
    }

    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
