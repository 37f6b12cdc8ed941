using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace drariZa.Tests;

public sealed record LoopbackRequest(string Method, string Path, string Query, string Body, string? Authorization, WebHeaderCollection Headers);

/// <summary>
/// One loopback HTTP server for the whole test process. The API base-address settings point at it
/// before any API class is touched; each test answers the paths it calls.
/// </summary>
public static class LoopbackApi
{
    private static readonly ConcurrentDictionary<string, Func<LoopbackRequest, (int Status, string Body)>> Handlers = new();
    private static readonly HttpListener Listener = new();

    public static string BaseUrl { get; private set; } = "";
    public static ConcurrentQueue<LoopbackRequest> Requests { get; } = new();

    [ModuleInitializer]
    internal static void Start()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        Listener.Prefixes.Add(BaseUrl + "/");
        Listener.Start();
        Environment.SetEnvironmentVariable("DRARIZA_API_BASE_URL", BaseUrl);
        Environment.SetEnvironmentVariable("DRARIZA_GO_API_BASE_URL", BaseUrl);
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Answers <paramref name="method"/> <paramref name="path"/> until replaced.</summary>
    public static void Handle(string method, string path, Func<LoopbackRequest, (int Status, string Body)> handler)
        => Handlers[method.ToUpperInvariant() + " " + path] = handler;

    public static void Handle(string method, string path, int status, string body)
        => Handle(method, path, _ => (status, body));

    public static LoopbackRequest[] RequestsTo(string path)
        => Requests.Where(request => request.Path == path).ToArray();

    private static async Task ServeAsync()
    {
        while (Listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await Listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private static void Answer(HttpListenerContext context)
    {
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        var request = new LoopbackRequest(
            context.Request.HttpMethod,
            context.Request.Url?.AbsolutePath ?? "",
            context.Request.Url?.Query ?? "",
            reader.ReadToEnd(),
            context.Request.Headers["Authorization"],
            new WebHeaderCollection { context.Request.Headers });
        Requests.Enqueue(request);
        var (status, body) = Handlers.TryGetValue(request.Method + " " + request.Path, out var handler)
            ? handler(request)
            : (404, "{\"ok\":false,\"error\":\"not_found\"}");
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }
}
