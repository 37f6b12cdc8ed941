using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace drariZa;

/// <summary>
/// Incoming remote sessions on this PC: while it is enrolled, polls the inbox, asks the user's consent,
/// then hosts a Windows viewer over the direct transport and the RDP bridge, or an Android viewer over WebRTC.
/// </summary>
public sealed class WindowsRemoteHostLoop
{
    private readonly Func<CancellationToken, Task<WindowsRemoteGateway>> openGateway;
    private readonly IWindowsRemoteHostPresentation presentation;
    private readonly IWindowsRemoteWebRtcPresentation webRtc;
    private readonly TimeSpan pollInterval = TimeSpan.FromSeconds(3);
    private readonly TimeSpan retryInterval = TimeSpan.FromMinutes(1);
    private readonly BackgroundLoop background = new();
    private WindowsRemoteGateway? gateway;

    public WindowsRemoteHostLoop(
        Func<CancellationToken, Task<WindowsRemoteGateway>> openGateway,
        IWindowsRemoteHostPresentation presentation,
        IWindowsRemoteWebRtcPresentation webRtc)
    {
        this.openGateway = openGateway ?? throw new ArgumentNullException(nameof(openGateway));
        this.presentation = presentation ?? throw new ArgumentNullException(nameof(presentation));
        this.webRtc = webRtc ?? throw new ArgumentNullException(nameof(webRtc));
    }

    public static WindowsRemoteHostLoop CreateForCurrentUser(
        IWindowsRemoteHostPresentation presentation,
        IWindowsRemoteWebRtcPresentation webRtc) =>
        new(WindowsRemoteGateway.OpenForCurrentUserAsync, presentation, webRtc);

    public void Start() => background.Start(RunAsync);

    public Task StopAsync() => background.StopAsync();

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var delay = pollInterval;
            try
            {
                await RunOnceAsync(cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch
            {
                // Not enrolled, signed out or offline: open the gateway again later.
                gateway = null;
                delay = retryInterval;
            }
            try
            {
                await Task.Delay(delay, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>One round: the inbox, then each request in turn.</summary>
    internal async Task RunOnceAsync(CancellationToken cancellationToken)
    {
        gateway ??= await openGateway(cancellationToken);
        foreach (var request in await gateway.InboxAsync(cancellationToken))
        {
            if (request.State != WindowsRemoteContract.StateRequested) continue;
            try
            {
                await HostAsync(gateway, request, cancellationToken);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // One failed session does not stop the others.
            }
        }
    }

    private async Task HostAsync(WindowsRemoteGateway gateway, WindowsRemoteSessionSnapshot session, CancellationToken cancellationToken)
    {
        var source = await gateway.ResolveDeviceAsync(session.SourceAccessDeviceId, cancellationToken);
        var name = WindowsAccessContract.NormalizeDisplayName(source.DisplayName, true);
        if (source.Platform == "android")
        {
            await HostWebRtcAsync(gateway, session, name, cancellationToken);
            return;
        }
        var accepted = await presentation.ConfirmAsync(session, name, cancellationToken);
        session = await gateway.DecideAsync(session, accepted, cancellationToken);
        if (!accepted) return;
        var revoke = false;
        try
        {
            session = await HostRdpAsync(gateway, session, name, () => revoke = true, cancellationToken);
        }
        finally
        {
            if (!session.IsTerminal)
            {
                try { await gateway.StopAsync(session, revoke, CancellationToken.None); } catch { }
            }
        }
    }

    private async Task<WindowsRemoteSessionSnapshot> HostRdpAsync(WindowsRemoteGateway gateway, WindowsRemoteSessionSnapshot session,
        string name, Action revoked, CancellationToken cancellationToken)
    {
        ulong cursor = 0;
        WindowsRemoteSignal? offerSignal;
        while (true)
        {
            var batch = await gateway.ReadSignalsAsync(session, cursor, cancellationToken);
            session = batch.Session;
            WindowsRemoteRdpConnectionOwner.RequireLive(session);
            offerSignal = batch.Signals.LastOrDefault(value => value.Kind == "offer" &&
                value.FromAccessDeviceId == session.SourceAccessDeviceId && value.Generation == session.TransportGeneration);
            if (offerSignal is not null) break;
            cursor = batch.Cursor;
            await Task.Delay(pollInterval, cancellationToken);
        }
        var offer = WindowsRemoteDirectOffer.Decode(offerSignal.Payload, session);
        await using var host = WindowsRemoteDirectHost.Open(offer, session, DateTimeOffset.UtcNow);
        session = (await gateway.PublishSignalAsync(session, "answer", host.Answer.Encode(), cancellationToken)).Session;
        var termination = new TaskCompletionSource<WindowsRdpBridgeTermination>(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var socket = await host.AcceptAsync(termination.Task, cancellationToken);
        await using var active = await presentation.ShowActiveAsync(session, name, () =>
        {
            revoked();
            termination.TrySetResult(WindowsRdpBridgeTermination.Revoked);
        }, cancellationToken);
        var bridge = new WindowsRdpHostBridgeOwner(new WindowsRdpLoopbackTcpConnector(), new WindowsRdpHostBridgeReadiness());
        using var bridgeEnded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var watch = WindowsRemoteWebRtcConnectionOwner.WatchAsync(gateway, session, socket.FirstWrite, true, pollInterval, bridgeEnded.Token);
        var run = bridge.RunDetailedAsync(socket.Session, cancellationToken);
        if (await Task.WhenAny(run, watch) == watch && !cancellationToken.IsCancellationRequested)
            termination.TrySetResult(watch.Result.State == WindowsRemoteContract.StateExpired
                ? WindowsRdpBridgeTermination.Expired
                : WindowsRdpBridgeTermination.Revoked);
        try
        {
            await run;
        }
        finally
        {
            bridgeEnded.Cancel();
            session = await watch;
        }
        return session;
    }

    private async Task HostWebRtcAsync(WindowsRemoteGateway gateway, WindowsRemoteSessionSnapshot session, string name,
        CancellationToken cancellationToken)
    {
        var decision = await webRtc.ConfirmWebRtcAsync(session, name, cancellationToken);
        session = await gateway.DecideAsync(session, decision.Screen, decision.Control, cancellationToken);
        if (!decision.Screen) return;
        try
        {
            session = await WindowsRemoteWebRtcConnectionOwner.RunWindowAsync(gateway, session,
                token => WindowsRemoteWebRtcWindow.RunAsync(webRtc, session, "host", decision.Control, token),
                pollInterval, cancellationToken);
        }
        finally
        {
            if (!session.IsTerminal)
            {
                try { await gateway.StopAsync(session, false, CancellationToken.None); } catch { }
            }
        }
    }
}
