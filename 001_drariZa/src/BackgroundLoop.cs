namespace drariZa;

/// <summary>One background loop that starts once and stops by cancellation, awaiting its end.</summary>
internal sealed class BackgroundLoop
{
    private readonly object gate = new();
    private CancellationTokenSource? stop;
    private Task? loop;

    public void Start(Func<CancellationToken, Task> run)
    {
        lock (gate)
        {
            if (loop is not null) return;
            stop = new CancellationTokenSource();
            var token = stop.Token;
            loop = Task.Run(() => run(token));
        }
    }

    public async Task StopAsync()
    {
        Task? running;
        lock (gate)
        {
            stop?.Cancel();
            running = loop;
            loop = null;
        }
        try
        {
            if (running is not null) await running;
        }
        catch (OperationCanceledException)
        {
        }
    }
}
