using System.Net.Http;

namespace drariZa;

public sealed class ClientApi
{
    private readonly ClientDeviceApi _devices = new();

    public Task<ClientAuthResponse> LoginAsync(string email, string password, string deviceName)
        => PostAsync<ClientAuthResponse>("/api/client/auth/login", null,
            new { email = email.Trim(), password, device_name = deviceName },
            "Не удалось выполнить вход.");

    public Task<ClientAuthResponse> RegisterAsync(string email, string password, string displayName, string deviceName)
        => PostAsync<ClientAuthResponse>("/api/client/auth/register", null,
            new { email = email.Trim(), password, display_name = displayName, device_name = deviceName },
            "Не удалось создать аккаунт.");

    public Task<ClientMeResponse> MeAsync(string token)
        => GetAsync<ClientMeResponse>("/api/client/me", token, "Не удалось загрузить кабинет.");

    public Task<ClientApiResult> LogoutAsync(string token)
        => PostAsync<ClientApiResult>("/api/client/auth/logout", token, new { }, "Не удалось выйти из аккаунта.");

    public Task<ClientEmailVerificationResponse> SendEmailVerificationAsync(string token)
        => PostAsync<ClientEmailVerificationResponse>("/api/client/email/verification/send", token, new { },
            "Не удалось отправить письмо подтверждения.");

    public Task<ClientBootstrapResponse> DevicesAsync(string token)
        => GetAsync<ClientBootstrapResponse>("/api/client/devices", token, "Не удалось получить список устройств.");

    public async Task<ClientDeviceCreateResponse> CreateDeviceAsync(string token, string deviceName, bool activateTrial)
    {
        var created = await _devices.CreateDeviceAsync(token, deviceName);
        if (activateTrial && created.Device is not null)
            created.Device = (await ActivateDeviceTrialAsync(token, created.Device.Id)).Device ?? created.Device;
        return created;
    }

    public Task<ClientActivateDeviceResponse> ActivateDeviceReferralAsync(string token, int deviceId, string referralCode)
        => PostAsync<ClientActivateDeviceResponse>("/api/client/device/activate-referral", token,
            new { device_id = deviceId, referral_code = referralCode.Trim() },
            "Не удалось активировать устройство по приглашению.");

    public Task<ClientActivateDeviceResponse> ActivateDeviceTrialAsync(string token, int deviceId)
        => PostAsync<ClientActivateDeviceResponse>("/api/client/device/activate-trial", token,
            new { device_id = deviceId },
            "Не удалось включить пробный доступ.");

    public Task<ClientDeviceConfigResponse> DeviceConfigAsync(string token, int deviceId)
        => PostAsync<ClientDeviceConfigResponse>("/api/client/device/config", token,
            new { device_id = deviceId },
            "Не удалось загрузить доступ устройства.");

    public Task<ClientPaymentStartResponse> StartPaymentAsync(string token, decimal amountRub, string source)
        => PostAsync<ClientPaymentStartResponse>("/api/client/payments/start", token,
            new { amount_rub = amountRub, source },
            "Не удалось создать платёж.");

    public Task<ClientPaymentStatusResponse> PaymentStatusAsync(string token, int orderId)
        => GetAsync<ClientPaymentStatusResponse>("/api/client/payments/status?order_id=" + orderId, token,
            "Не удалось проверить платёж.");

    internal static async Task<T> GetAsync<T>(string url, string? token, string fallback) where T : ClientApiResult
    {
        using var request = ClientApiHttp.Authorized(HttpMethod.Get, url, token);
        return await ClientApiHttp.SendAsync<T>(request, fallback);
    }

    internal static async Task<T> PostAsync<T>(string url, string? token, object body, string fallback) where T : ClientApiResult
    {
        using var request = ClientApiHttp.Authorized(HttpMethod.Post, url, token);
        request.Content = ClientApiHttp.Json(body);
        return await ClientApiHttp.SendAsync<T>(request, fallback);
    }
}
