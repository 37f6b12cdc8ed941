using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace drariZa;

public class ClientApiResult
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}

public sealed class ClientApiException : Exception
{
    public ClientApiException(int statusCode, string message, string? detail = null)
        : base(message)
    {
        StatusCode = statusCode;
        Detail = detail;
    }

    public int StatusCode { get; }
    public string? Detail { get; }
    // The text FriendlyLoginError shows for a failed login or registration.
    public string UserMessage => StatusCode switch
    {
        401 or 403 => "Неверный email или пароль",
        404 => "Аккаунт не найден",
        0 => "Нет соединения с сервером",
        >= 500 => "Сервер временно недоступен",
        _ => Message
    };
}

public static class ClientApiHttp
{
    public const string DefaultBaseUrl = "https://drariza.example";
    public const string BaseUrlEnvironmentVariable = "DRARIZA_API_BASE_URL";

    public static string BaseUrl { get; } = ReadBaseUrl();

    public static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(BaseUrl),
        Timeout = TimeSpan.FromSeconds(40)
    };

    public static HttpRequestMessage Authorized(HttpMethod method, string url, string? token)
    {
        var request = new HttpRequestMessage(method, url);
        if (!string.IsNullOrWhiteSpace(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    public static async Task<T> SendAsync<T>(HttpRequestMessage request, string fallback)
        where T : ClientApiResult
    {
        HttpResponseMessage response;
        try
        {
            response = await Http.SendAsync(request);
        }
        catch (HttpRequestException ex)
        {
            throw new ClientApiException(0, fallback, ex.Message);
        }
        catch (TaskCanceledException ex)
        {
            throw new ClientApiException(0, fallback, ex.Message);
        }

        using (response)
            return await ReadAsync<T>(response, fallback);
    }

    public static async Task<T> ReadAsync<T>(HttpResponseMessage response, string fallback)
        where T : ClientApiResult
    {
        var status = (int)response.StatusCode;
        var body = await response.Content.ReadAsStringAsync();
        T? result = null;
        try
        {
            result = string.IsNullOrWhiteSpace(body) ? null : JsonSerializer.Deserialize<T>(body, JsonOptions);
        }
        catch (JsonException ex)
        {
            if (response.IsSuccessStatusCode)
                throw new ClientApiException(status, fallback, ex.Message);
        }

        if (!response.IsSuccessStatusCode || result is null || !result.Ok)
        {
            var message = FirstText(result?.Message, result?.Error, fallback);
            throw new ClientApiException(status, message, result?.Error);
        }

        return result;
    }

    public static StringContent Json(object body)
        => new(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");

    private static string FirstText(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";

    private static string ReadBaseUrl()
    {
        var configured = Environment.GetEnvironmentVariable(BaseUrlEnvironmentVariable);
        return string.IsNullOrWhiteSpace(configured) ? DefaultBaseUrl : configured.Trim().TrimEnd('/');
    }
}
