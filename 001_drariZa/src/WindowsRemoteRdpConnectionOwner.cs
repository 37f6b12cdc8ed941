namespace drariZa;

/// <summary>
/// Viewer side of a remote session to another of the user's Windows PCs: the host's consent,
/// the direct transport, then mstsc on the loopback bridge over it.
/// </summary>
public sealed class WindowsRemoteRdpConnectionOwner
{
    readonly Func<CancellationToken, Task<WindowsRemoteGateway>> openGateway;
    readonly WindowsAccessRdpConnectionOwner grants;
    readonly WindowsRdpClientBridgeOwner bridge;
    readonly TimeSpan pollInterval;

    public WindowsRemoteRdpConnectionOwner(
        Func<CancellationToken, Task<WindowsRemoteGateway>> openGateway,
        WindowsAccessRdpConnectionOwner grants,
        WindowsRdpClientBridgeOwner bridge,
        TimeSpan? pollInterval = null)
    {
        this.openGateway = openGateway ?? throw new ArgumentNullException(nameof(openGateway));
        this.grants = grants ?? throw new ArgumentNullException(nameof(grants));
        this.bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        this.pollInterval = pollInterval ?? TimeSpan.FromSeconds(1);
    }

    public static WindowsRemoteRdpConnectionOwner CreateForCurrentUser() => new(
        WindowsRemoteGateway.OpenForCurrentUserAsync,
        WindowsAccessRdpConnectionOwner.CreateForCurrentUser(),
        new WindowsRdpClientBridgeOwner(new WindowsRdpSystemClientLauncher(), new WindowsRdpLoopbackPeerVerifier()));

    public async Task ConnectAsync(
        string targetAccessDeviceId,
        IProgress<WindowsAccessRdpConnectionStage>? progress,
        CancellationToken cancellationToken = default)
    {
        var target = WindowsAccessContract.RequireAccessDeviceId(targetAccessDeviceId);
        progress?.Report(WindowsAccessRdpConnectionStage.Authorizing);
        // The RDP grant's private name is the only one the code has; it travels as the bridge's hint.
        var privateName = await grants.AuthorizePrivateNameAsync(target, cancellationToken).ConfigureAwait(false);
        var gateway = await openGateway(cancellationToken).ConfigureAwait(false);
        var session = await gateway.RequestAsync(target, cancellationToken).ConfigureAwait(false);
        try {
            while (session.State == WindowsRemoteContract.StateRequested) {
                await Task.Delay(pollInterval, cancellationToken).ConfigureAwait(false);
                session = await gateway.StatusAsync(session, cancellationToken).ConfigureAwait(false);
            }
            RequireLive(session);
            session = await gateway.BeginTransportAsync(session, session.TransportGeneration + 1, cancellationToken).ConfigureAwait(false);
            var offer = WindowsRemoteDirectOffer.Create(session.SessionId, session.TransportGeneration);
            var cursor = (await gateway.PublishSignalAsync(session, "offer", offer.Encode(), cancellationToken).ConfigureAwait(false)).Cursor;
            WindowsRemoteSignal? answerSignal = null;
            while (true) {
                var batch = await gateway.ReadSignalsAsync(session, cursor, cancellationToken).ConfigureAwait(false);
                session = batch.Session;
                RequireLive(session);
                answerSignal = batch.Signals.LastOrDefault(value => value.Kind == "answer" &&
                    value.FromAccessDeviceId == target && value.Generation == session.TransportGeneration);
                if (answerSignal is not null) break;
                cursor = batch.Cursor;
                await Task.Delay(pollInterval, cancellationToken).ConfigureAwait(false);
            }
            var answer = WindowsRemoteDirectAnswer.Decode(answerSignal.Payload, session, DateTimeOffset.UtcNow);
            session = await gateway.AdmitTransportAsync(session, answerSignal.Cursor, cancellationToken).ConfigureAwait(false);

            var termination = new TaskCompletionSource<WindowsRdpBridgeTermination>(TaskCreationOptions.RunContinuationsAsynchronously);
            await using var socket = await WindowsRemoteDirectTransport.ConnectAsync(
                offer, answer, session.GrantExpiresAt, termination.Task, cancellationToken).ConfigureAwait(false);
            progress?.Report(WindowsAccessRdpConnectionStage.Launching);
            var authorization = new WindowsRdpClientBridgeAuthorization(session.SessionId, gateway.LocalAccessDeviceId, target,
                privateName, socket.Session.Generation, session.GrantExpiresAt, socket.Session);
            using var bridgeEnded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var watch = WindowsRemoteWebRtcConnectionOwner.WatchAsync(gateway, session, socket.FirstRead, false, pollInterval, bridgeEnded.Token);
            var launch = bridge.LaunchAuthorizedDetailedAsync(authorization, cancellationToken);
            // A host stop, revoke or expiry ends the bridge.
            if (await Task.WhenAny(launch, watch).ConfigureAwait(false) == watch && !cancellationToken.IsCancellationRequested)
                termination.TrySetResult(watch.Result.State == WindowsRemoteContract.StateExpired
                    ? WindowsRdpBridgeTermination.Expired
                    : WindowsRdpBridgeTermination.Revoked);
            WindowsRdpBridgeResult result;
            try {
                result = await launch.ConfigureAwait(false);
            } finally {
                bridgeEnded.Cancel();
                session = await watch.ConfigureAwait(false);
            }
            cancellationToken.ThrowIfCancellationRequested();
            switch (result.EffectiveTermination) {
                case WindowsRdpBridgeTermination.LaunchFailed:
                    throw new WindowsAccessApiException(null, "rdp_client_unavailable");
                case WindowsRdpBridgeTermination.Disabled or WindowsRdpBridgeTermination.StreamUnavailable or
                    WindowsRdpBridgeTermination.LocalEndpointUnavailable or WindowsRdpBridgeTermination.PeerRejected or
                    WindowsRdpBridgeTermination.HostPathMismatch or WindowsRdpBridgeTermination.CleanupFailed:
                    throw new WindowsAccessApiException(null, "rdp_host_path_unavailable");
            }
        } finally {
            if (!session.IsTerminal) {
                try { await gateway.StopAsync(session, false, CancellationToken.None).ConfigureAwait(false); } catch { }
            }
        }
        progress?.Report(WindowsAccessRdpConnectionStage.Ended);
    }

    internal static void RequireLive(WindowsRemoteSessionSnapshot session)
    {
        if (session.IsTerminal)
            throw new WindowsAccessApiException(null, session.State switch {
                WindowsRemoteContract.StateDenied => "remote_session_denied",
                WindowsRemoteContract.StateExpired => "remote_session_expired",
                _ => "remote_session_revoked"
            });
    }
}
