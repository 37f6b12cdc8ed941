using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace drariZa;

public sealed class ClientDeviceApi
{
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri("https://drariza.example"),
        Timeout = TimeSpan.FromSeconds(40)
    };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public async Task<ClientDeviceCreateResponse> CreateDeviceAsync(string token, string deviceName)
    {
        var body = new { device_name = string.IsNullOrWhiteSpace(deviceName) ? Environment.MachineName : deviceName.Trim() };
        using var request = Authorized(HttpMethod.Post, "/api/client/device/create", token);
        request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await Http.SendAsync(request);
        var result = JsonSerializer.Deserialize<ClientDeviceCreateResponse>(await response.Content.ReadAsStringAsync(), JsonOptions)
            ?? throw new Exception("Пустой ответ сервера.");
        if (!response.IsSuccessStatusCode || !result.Ok)
            throw new Exception(result.Message ?? result.Error ?? "Не удалось создать устройство.");
        return result;
    }

    public async Task<ClientDeviceExtendResponse> ExtendDeviceAsync(string token, int deviceId, string planCode)
    {
        var body = new { device_id = deviceId, plan_code = planCode };
        using var request = Authorized(HttpMethod.Post, "/api/client/device/extend", token);
        request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await Http.SendAsync(request);
        var result = JsonSerializer.Deserialize<ClientDeviceExtendResponse>(await response.Content.ReadAsStringAsync(), JsonOptions)
            ?? throw new Exception("Пустой ответ сервера.");
        if (!response.IsSuccessStatusCode || !result.Ok)
            throw new Exception(result.Message ?? result.Error ?? "Не удалось активировать устройство.");
        return result;
    }

    private static HttpRequestMessage Authorized(HttpMethod method, string url, string token)
    {
        return new HttpRequestMessage(method, url)
        {
            Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token) }
        };
    }
}
