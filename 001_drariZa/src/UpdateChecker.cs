using System.Text.Json.Serialization;

namespace drariZa;

public sealed class UpdateCheckResult : ClientApiResult
{
    [JsonPropertyName("latest_version")] public string LatestVersion { get; set; } = "";
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("summary")] public string? Summary { get; set; }
    [JsonPropertyName("changes")] public string[] Changes { get; set; } = [];
    [JsonPropertyName("download_url")] public string? DownloadUrl { get; set; }
    [JsonPropertyName("latest_url")] public string? LatestUrl { get; set; }
    [JsonPropertyName("size_bytes")] public long? SizeBytes { get; set; }
    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }

    [JsonIgnore] public bool IsUpdateAvailable { get; set; }
    [JsonIgnore] public string? ErrorMessage { get; set; }
}

public static class UpdateChecker
{
    public const string ManifestPath = "/api/client/app/update/windows";

    public static string CurrentVersion { get; } =
        (typeof(UpdateChecker).Assembly.GetName().Version ?? new Version(0, 0, 0)).ToString(3);

    // Never throws: the tray and the startup check show ErrorMessage instead.
    public static async Task<UpdateCheckResult> CheckAsync()
    {
        try
        {
            var result = await ClientApi.GetAsync<UpdateCheckResult>(
                ManifestPath + "?current_version=" + Uri.EscapeDataString(CurrentVersion), null,
                "Не удалось проверить обновления.");
            result.IsUpdateAvailable = ParseVersion(result.LatestVersion) is { } latest
                && latest > (ParseVersion(CurrentVersion) ?? new Version(0, 0));
            return result;
        }
        catch (Exception ex)
        {
            return new UpdateCheckResult { ErrorMessage = ex is ClientApiException ? ex.Message : "Не удалось проверить обновления: " + ex.Message };
        }
    }

    private static Version? ParseVersion(string? text)
    {
        var clean = (text ?? "").Trim().TrimStart('v', 'V').Split('-', '+')[0];
        // Missing parts count as 0, so "1.2.0.0" and "1.2" equal the current "1.2.0".
        return Version.TryParse(clean, out var v) ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0)) : null;
    }
}
