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
}
