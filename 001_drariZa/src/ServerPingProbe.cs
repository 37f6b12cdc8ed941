/*
 * Measures server latency in milliseconds, either over HTTPS or by opening a plain TCP connection.
 * Each public method makes three attempts 120 ms apart and keeps the timings that succeed. It then
 * picks the median through SelectStableTiming and logs each step through the optional callback. If
 * every attempt fails, the result is null.
 */
using System.Diagnostics;
using System.Net.Http;

namespace drariZa;

internal static class ServerPingProbe
{
    public static async Task<int?> MeasureAsync(string probeUrl, Action<string>? log = null)
    {
        // Only absolute https URLs are probed. Anything else returns null right away, without
        // logging.
        if (!Uri.TryCreate(probeUrl, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        log?.Invoke($"SERVER_PING_START host={uri.Host} path={uri.AbsolutePath}");
        var timings = new List<int>();
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            var oneShot = await MeasureAttemptAsync(uri);
            if (oneShot is { } ms)
            {
                timings.Add(ms);
            }
            log?.Invoke($"SERVER_PING_ATTEMPT index={attempt} ms={oneShot?.ToString() ?? "fail"}");
            // The pause also runs after the third attempt, so a full measurement takes at least
            // 360 ms.
            await Task.Delay(120);
        }
        if (timings.Count == 0)
        {
            log?.Invoke("SERVER_PING_SELECTED ms=fail");
            return null;
        }

        var selected = SelectStableTiming(timings);
        log?.Invoke($"SERVER_PING_SELECTED ms={selected}");
        return selected;
    }

    public static async Task<int?> MeasureTcpHostAsync(string pingHost, Action<string>? log = null)
    {
        // A value that cannot be parsed gives null, as does the HTTPS check, without logging.
        var endpoint = ParseTcpEndpoint(pingHost);
        if (endpoint is null)
        {
            return null;
        }

        var (host, port) = endpoint.Value;
        log?.Invoke($"SERVER_TCP_PING_START host={host} port={port}");
        var timings = new List<int>();
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            var oneShot = await MeasureTcpAttemptAsync(host, port);
            if (oneShot is { } ms)
            {
                timings.Add(ms);
            }
            log?.Invoke($"SERVER_TCP_PING_ATTEMPT index={attempt} ms={oneShot?.ToString() ?? "fail"}");
            await Task.Delay(120);
        }
        if (timings.Count == 0)
        {
            log?.Invoke("SERVER_TCP_PING_SELECTED ms=fail");
            return null;
        }

        var selected = SelectStableTiming(timings);
        log?.Invoke($"SERVER_TCP_PING_SELECTED ms={selected}");
        return selected;
    }

    /// <summary>
    /// HEAD is tried first. GET is the fallback for servers that fail or reject HEAD, so one
    /// attempt can take up to two 2.2 s timeouts.
    /// </summary>
    private static async Task<int?> MeasureAttemptAsync(Uri uri)
    {
        var head = await MeasureHttpAsync(uri, HttpMethod.Head);
        if (head is not null)
        {
            return head;
        }

        return await MeasureHttpAsync(uri, HttpMethod.Get);
    }

    private static async Task<int?> MeasureHttpAsync(Uri uri, HttpMethod method)
    {
        try
        {
            // A fresh handler per request means no pooled connection is reused. Each timing
            // therefore includes DNS, TCP connect and the TLS handshake.
            using var handler = new HttpClientHandler { AllowAutoRedirect = true };
            using var http = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMilliseconds(2200)
            };
            using var request = new HttpRequestMessage(method, uri);
            var sw = Stopwatch.StartNew();
            // ResponseHeadersRead stops the timer once headers arrive, so body download time is
            // not counted.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            sw.Stop();
            var code = (int)response.StatusCode;
            // Any 2xx or 3xx status counts as reachable. A 4xx or 5xx status, a timeout or an
            // exception yields null.
            if ((code >= 200 && code < 300) || (code >= 300 && code < 400))
            {
                // Clamped to at least 1, so a sub-millisecond response is never reported as 0.
                return (int)Math.Max(1, sw.ElapsedMilliseconds);
            }
        }
        catch
        {
            // try the next probe method
        }

        return null;
    }

    private static int SelectStableTiming(List<int> timings)
    {
        // Examples: [30, 45, 200] gives index 1, which is 45. With two values, such as [40, 90],
        // index 1 picks the larger, 90.
        var ordered = timings.OrderBy(x => x).ToList();
        if (ordered.Count == 1)
        {
            return ordered[0];
        }

        // Median reduces a single false-fast response before ranking.
        return ordered[ordered.Count / 2];
    }

    private static async Task<int?> MeasureTcpAttemptAsync(string host, int port)
    {
        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            // The 2.2 s token cancels ConnectAsync. The resulting cancellation exception is caught
            // below and becomes null.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(2200));
            var sw = Stopwatch.StartNew();
            await client.ConnectAsync(host, port, timeout.Token);
            sw.Stop();
            return (int)Math.Max(1, sw.ElapsedMilliseconds);
        }
        catch
        {
            return null;
        }
    }

    private static (string Host, int Port)? ParseTcpEndpoint(string raw)
    {
        var value = (raw ?? "").Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Full URLs use their own port. If the URI has no port (Port is -1), http maps to 80 and
        // any other scheme to 443. Absolute URIs with an empty host fall through to the paths
        // below.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(uri.Host))
        {
            return (uri.Host, uri.Port > 0 ? uri.Port : DefaultPortForScheme(uri.Scheme));
        }

        var host = value.Split(new[] { '/', '\\' }, 2)[0].Trim();
        if (string.IsNullOrWhiteSpace(host))
        {
            return null;
        }

        if (Uri.TryCreate($"tcp://{host}", UriKind.Absolute, out var parsed) && !string.IsNullOrWhiteSpace(parsed.Host))
        {
            return (parsed.Host, parsed.Port > 0 ? parsed.Port : 443);
        }

        var bare = host.Trim('[', ']');
        return bare.Length > 0 ? (bare, 443) : null;
    }

    private static int DefaultPortForScheme(string scheme)
    {
        return string.Equals(scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ? 80 : 443;
    }
}
