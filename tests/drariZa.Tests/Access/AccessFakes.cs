using System.Net;
using System.Text.Json.Nodes;
using drariZa;

namespace drariZa.Tests.Access;

/// <summary>Answers WindowsAccessApi's calls in-process, by path.</summary>
internal sealed class FakeAccessHandler(Func<string, JsonNode?, (HttpStatusCode Status, string Body)> answer) : HttpMessageHandler
{
    public List<(string Path, JsonNode? Body)> Requests { get; } = new();

    public WindowsAccessApi Api() => new(new HttpClient(this), new Uri("https://api.access-service.example/"));

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync(cancellationToken));
        var path = request.RequestUri!.AbsolutePath;
        lock (Requests) Requests.Add((path, body));
        var (status, json) = answer(path, body);
        // The remote-session calls refuse a response that may be cached.
        return new HttpResponseMessage(status) { Content = new StringContent(json), Headers = { CacheControl = new() { NoStore = true } } };
    }

    public static string DeviceJson(string trust = "trusted", long revision = 0) =>
        $$"""{"access_device_id":"ad_local_0001","display_name":"Office PC","platform":"windows","device_class":"desktop","trust_state":"{{trust}}","key_epoch":1,"capability_revision":{{revision}},"path_revision":0,"last_seen_at":0,"created_at":1,"updated_at":1}""";
}

internal sealed class FakeSignalSource(WindowsRdpHostSignals? signals) : IWindowsRdpHostSignalSource
{
    public static readonly WindowsRdpHostSignals Ready = new(WindowsRdpSignalState.Yes, WindowsRdpSignalState.Yes, WindowsRdpSignalState.Yes,
        WindowsRdpSignalState.Yes, WindowsRdpSignalState.Yes, WindowsRdpSignalState.Yes, WindowsRdpFirewallState.Blocked, 3389);

    public WindowsRdpHostSignals ReadSignals() => signals ?? throw new InvalidOperationException("unreadable");
}
