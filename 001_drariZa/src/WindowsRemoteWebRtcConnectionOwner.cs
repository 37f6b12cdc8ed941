namespace drariZa;

/// <summary>
/// Viewer side of a remote session to one of the user's Android devices: the device's consent,
/// then the WebRTC window until it ends or the session turns terminal.
/// </summary>
public sealed class WindowsRemoteWebRtcConnectionOwner
{
    readonly Func<CancellationToken, Task<WindowsRemoteGateway>> openGateway;
    readonly Func<WindowsRemoteSessionSnapshot, CancellationToken, Task> runViewer;
    readonly TimeSpan pollInterval;

    /// <summary>The app's presentation; its window sets it at start, and the viewer window opens through it.</summary>
    public static IWindowsRemoteWebRtcPresentation? Presentation { get; set; }

    public WindowsRemoteWebRtcConnectionOwner(
        Func<CancellationToken, Task<WindowsRemoteGateway>> openGateway,
        Func<WindowsRemoteSessionSnapshot, CancellationToken, Task> runViewer,
        TimeSpan? pollInterval = null)
    {
        this.openGateway = openGateway ?? throw new ArgumentNullException(nameof(openGateway));
        this.runViewer = runViewer ?? throw new ArgumentNullException(nameof(runViewer));
        this.pollInterval = pollInterval ?? TimeSpan.FromSeconds(1);
    }

    public static WindowsRemoteWebRtcConnectionOwner CreateForCurrentUser() => new(
        WindowsRemoteGateway.OpenForCurrentUserAsync,
        (session, cancellationToken) => WindowsRemoteWebRtcWindow.RunAsync(
            Presentation ?? throw new InvalidOperationException("remote_presentation_owner_unavailable"),
            session, "viewer", session.ControlApproved, cancellationToken));

    public async Task ConnectAsync(
        string targetAccessDeviceId,
        IProgress<WindowsAccessRdpConnectionStage>? progress,
        CancellationToken cancellationToken = default)
    {
        var target = WindowsAccessContract.RequireAccessDeviceId(targetAccessDeviceId);
        progress?.Report(WindowsAccessRdpConnectionStage.Authorizing);
        var gateway = await openGateway(cancellationToken).ConfigureAwait(false);
        var session = await gateway.RequestAsync(target, cancellationToken).ConfigureAwait(false);
        try {
            while (session.State == WindowsRemoteContract.StateRequested) {
                await Task.Delay(pollInterval, cancellationToken).ConfigureAwait(false);
                session = await gateway.StatusAsync(session, cancellationToken).ConfigureAwait(false);
            }
            WindowsRemoteRdpConnectionOwner.RequireLive(session);
            session = await gateway.BeginTransportAsync(session, session.TransportGeneration + 1, cancellationToken).ConfigureAwait(false);
            progress?.Report(WindowsAccessRdpConnectionStage.Launching);
            session = await RunWindowAsync(gateway, session, token => runViewer(session, token), pollInterval, cancellationToken).ConfigureAwait(false);
        } finally {
            if (!session.IsTerminal) {
                try { await gateway.StopAsync(session, false, CancellationToken.None).ConfigureAwait(false); } catch { }
            }
        }
        progress?.Report(WindowsAccessRdpConnectionStage.Ended);
    }

    /// <summary>Runs a WebRTC window until it ends or the session turns terminal; the window closes on its token.</summary>
    internal static async Task<WindowsRemoteSessionSnapshot> RunWindowAsync(
        WindowsRemoteGateway gateway,
        WindowsRemoteSessionSnapshot session,
        Func<CancellationToken, Task> window,
        TimeSpan pollInterval,
        CancellationToken cancellationToken)
    {
        using var ended = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var running = window(ended.Token);
        var watch = WatchAsync(gateway, session, null, false, pollInterval, ended.Token);
        await Task.WhenAny(running, watch).ConfigureAwait(false);
        ended.Cancel();
        session = await watch.ConfigureAwait(false);
        await running.ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        return session;
    }

    /// <summary>
    /// Reads the session until it turns terminal or the token cancels. Once <paramref name="proof"/>
    /// completes, proves the media (the host's capture or the viewer's first frame) instead.
    /// </summary>
    internal static async Task<WindowsRemoteSessionSnapshot> WatchAsync(
        WindowsRemoteGateway gateway,
        WindowsRemoteSessionSnapshot session,
        Task? proof,
        bool hostCapture,
        TimeSpan pollInterval,
        CancellationToken cancellationToken)
    {
        try {
            while (!session.IsTerminal) {
                var delay = Task.Delay(pollInterval, cancellationToken);
                await (proof is null ? delay : Task.WhenAny(proof, delay)).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                try {
                    if (proof is { IsCompleted: true }) {
                        session = await gateway.ProveActiveAsync(session, hostCapture, cancellationToken).ConfigureAwait(false);
                        proof = null;
                    } else {
                        session = await gateway.StatusAsync(session, cancellationToken).ConfigureAwait(false);
                    }
                } catch (WindowsAccessApiException) {
                    // A missed round is read again on the next one.
                }
            }
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
        }
        return session;
    }
}
