using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace drariZa;

public static class SupportAttachmentApi
{
    public static async Task<SupportAttachmentResponse> UploadAsync(string token, string filePath, string kind = "file", IProgress<double>? progress = null)
    {
        using var request = ClientApiHttp.Authorized(HttpMethod.Post, "/api/support/attachments", token);
        using var content = new MultipartFormDataContent();
        await using var stream = File.OpenRead(filePath);
        using var fileContent = new ProgressStreamContent(stream, progress);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(GuessContentType(filePath));
        content.Add(new StringContent(kind), "kind");
        content.Add(fileContent, "file", Path.GetFileName(filePath));
        request.Content = content;
        using var http = new HttpClient { BaseAddress = new Uri(ClientApiHttp.BaseUrl), Timeout = TimeSpan.FromSeconds(90) };
        using var response = await http.SendAsync(request);
        return await ClientApiHttp.ReadAsync<SupportAttachmentResponse>(response, "Не удалось отправить вложение.");
    }

    private static string GuessContentType(string filePath)
    {
        return Path.GetExtension(filePath).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".pdf" => "application/pdf",
            ".txt" or ".log" => "text/plain",
            ".zip" => "application/zip",
            ".m4a" => "audio/mp4",
            ".mp3" => "audio/mpeg",
            ".wav" => "audio/wav",
            ".ogg" => "audio/ogg",
            _ => "application/octet-stream"
        };
    }
}

internal sealed class ProgressStreamContent(Stream source, IProgress<double>? progress) : StreamContent(source)
{
    private readonly Stream _source = source;
    private readonly IProgress<double>? _progress = progress;

    protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context)
    {
        var buffer = new byte[81920];
        var total = _source.CanSeek ? _source.Length : 0L;
        long sent = 0;
        int read;
        while ((read = await _source.ReadAsync(buffer.AsMemory(0, buffer.Length))) > 0)
        {
            await stream.WriteAsync(buffer.AsMemory(0, read));
            sent += read;
            if (total > 0)
                _progress?.Report(sent * 100.0 / total);
        }
    }
}
