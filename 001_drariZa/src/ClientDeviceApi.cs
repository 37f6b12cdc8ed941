using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace drariZa;

public sealed class ClientDeviceApi
{
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(ClientApiHttp.BaseUrl),
        Timeout = TimeSpan.FromSeconds(40)
    };

    public async Task<ClientDeviceCreateResponse> CreateDeviceAsync(string token, string deviceName)
    {
        var body = new { device_name = string.IsNullOrWhiteSpace(deviceName) ? Environment.MachineName : deviceName.Trim() };
        using var request = ClientApiHttp.Authorized(HttpMethod.Post, "/api/client/device/create", token);
        request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await Http.SendAsync(request);
        return await ClientApiHttp.ReadAsync<ClientDeviceCreateResponse>(response, "Не удалось создать устройство.");
    }

    public async Task<ClientDeviceExtendResponse> ExtendDeviceAsync(string token, int deviceId, string planCode)
    {
        var body = new { device_id = deviceId, plan_code = planCode };
        using var request = ClientApiHttp.Authorized(HttpMethod.Post, "/api/client/device/extend", token);
        request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await Http.SendAsync(request);
        return await ClientApiHttp.ReadAsync<ClientDeviceExtendResponse>(response, "Не удалось активировать устройство.");
    }
}
