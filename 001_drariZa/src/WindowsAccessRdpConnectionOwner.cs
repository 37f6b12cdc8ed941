/*
 * Authorizes and launches a remote desktop session from this installation to another access
 * device, and builds the list of devices a user can pick. WindowsAccessRdpConnectionOwner checks
 * that the local device is enrolled and trusted and that its client runtime is online. It then
 * issues and redeems a grant, with both steps ordered through a coordinator action, and hands the
 * resulting private name to the system client. WindowsAccessRdpConnectOwner loads directory
 * snapshots stamped with a revision and remembers which device IDs the latest load offered. Its
 * ConnectAsync accepts only options from that load, allows one connection at a time, and turns
 * failures into result values. WindowsAccessRdpConnectStrings resolves every displayed text from
 * localized resources.
 */
using System.Globalization;

namespace drariZa;

public sealed class WindowsAccessRdpConnectionOwner
{
    /// <summary>
    /// Called once per authorization, so a token changed in settings between connections is picked
    /// up on the next attempt.
    /// </summary>
    readonly Func<string> bearerTokenProvider;
    readonly WindowsAccessIdentity identity;
    readonly IWindowsAccessRdpApi api;
    readonly WindowsAccessActionCoordinator actionCoordinator;
    readonly IWindowsRdpSystemClient systemClient;
    /// <summary>
    /// Called twice per authorization, once for the issue request and once for the redeem request.
    /// By default it returns "ra_" followed by the 32 hex digits of a new GUID; the "N" format has
    /// no hyphens.
    /// </summary>
    readonly Func<string> requestId;

    public WindowsAccessRdpConnectionOwner(Func<string> bearerTokenProvider, WindowsAccessIdentity identity, IWindowsAccessRdpApi api, WindowsAccessActionCoordinator actionCoordinator, IWindowsRdpSystemClient systemClient, Func<string>? requestId = null)
    {
        this.bearerTokenProvider = bearerTokenProvider ?? throw new ArgumentNullException(nameof(bearerTokenProvider));
        this.identity = identity ?? throw new ArgumentNullException(nameof(identity));
        this.api = api ?? throw new ArgumentNullException(nameof(api));
        this.actionCoordinator = actionCoordinator ?? throw new ArgumentNullException(nameof(actionCoordinator));
        this.systemClient = systemClient ?? throw new ArgumentNullException(nameof(systemClient));
        this.requestId = requestId ?? (() => "ra_" + Guid.NewGuid().ToString("N"));
    }

    /// <summary>
    /// Wires the stored-token reader, the local identity, a new API client, the shared action
    /// coordinator and the system client launcher.
    /// </summary>
    public static WindowsAccessRdpConnectionOwner CreateForCurrentUser()
    {
        var identity = WindowsAccessIdentity.OpenOrCreate();
        return new WindowsAccessRdpConnectionOwner(ReadCurrentBearerToken, identity, new WindowsAccessApi(), WindowsAccessActionCoordinator.Shared, new WindowsRdpSystemClientLauncher());
    }

    public Task ConnectAsync(string targetAccessDeviceId, CancellationToken cancellationToken = default) =>
        ConnectAsync(targetAccessDeviceId, null, cancellationToken);

    /// <summary>
    /// Validates the ID before reporting any progress. Progress goes Authorizing, then Launching,
    /// then Ended once LaunchAsync's task completes. If authorization throws, Launching is never
    /// reported.
    /// </summary>
    public async Task ConnectAsync(string targetAccessDeviceId, IProgress<WindowsAccessRdpConnectionStage>? progress, CancellationToken cancellationToken = default)
    {
        var target = WindowsAccessContract.RequireAccessDeviceId(targetAccessDeviceId);
        progress?.Report(WindowsAccessRdpConnectionStage.Authorizing);
        var privateName = await AuthorizePrivateNameAsync(target, cancellationToken).ConfigureAwait(false);
        // Checked between redeem and launch, so a cancelled call does not open the client even
        // though the grant has already been redeemed.
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(WindowsAccessRdpConnectionStage.Launching);
        await systemClient.LaunchAsync(privateName, cancellationToken).ConfigureAwait(false);
        progress?.Report(WindowsAccessRdpConnectionStage.Ended);
    }

    /// <summary>
    /// The whole inspect, runtime, issue and redeem sequence runs inside one coordinator action.
    /// The token is validated before the action is entered, so an invalid token throws without
    /// waiting on the coordinator.
    /// </summary>
    internal async Task<string> AuthorizePrivateNameAsync(string targetAccessDeviceId, CancellationToken cancellationToken)
    {
        var bearerToken = WindowsAccessContract.RequireBearerToken(bearerTokenProvider());
        try {
            // Disposed asynchronously when the try block exits, whether by return or by exception,
            // so the action is never held past this call.
            await using var action = await actionCoordinator.EnterAsync(cancellationToken).ConfigureAwait(false);
            var status = await api.InspectAsync(bearerToken, identity.Descriptor, cancellationToken).ConfigureAwait(false);
            var source = RequireSourceDevice(status);
            if (string.Equals(source.AccessDeviceId, targetAccessDeviceId, StringComparison.Ordinal))
                throw new WindowsAccessApiException(null, "access_rdp_source_target_same");
            var sourceRuntime = await api.GetRuntimeAsync(bearerToken, source.AccessDeviceId, cancellationToken).ConfigureAwait(false);
            var observedSequence = RequireClientRuntime(sourceRuntime, source);
            // The server's time from the runtime snapshot is used as the clock for the grant
            // requests, not the local clock.
            var serverNow = DateTimeOffset.FromUnixTimeMilliseconds(sourceRuntime.ServerTimeUnixMilliseconds);
            // Starts from the source's presence sequence and the server time. The returned point's
            // Sequence and ObservedAt are both sent in the issue request and checked again by
            // ValidateIssueResponse.
            var issuePoint = action.Next(observedSequence, serverNow);
            var issueRequest = WindowsAccessApi.BuildRdpGrantIssueRequest(identity, source, targetAccessDeviceId,
                issuePoint.Sequence, issuePoint.ObservedAt, requestId());
            var issued = await api.IssueRdpGrantAsync(bearerToken, issueRequest, cancellationToken).ConfigureAwait(false);
            WindowsAccessApi.ValidateIssueResponse(issued, source.AccessDeviceId, targetAccessDeviceId, issuePoint.ObservedAt);
            // Committed only after the response passes validation, so a rejected or malformed
            // issue response leaves nothing recorded for this point.
            action.Commit(issuePoint);
            // The redeem point is derived from the committed issue point with time advanced by one
            // millisecond. If issue was observed at T, redeem starts from T+1 ms and the same
            // sequence.
            var redeemPoint = action.Next(issuePoint.Sequence, issuePoint.ObservedAt.AddMilliseconds(1));
            var redeemRequest = WindowsAccessApi.BuildRdpGrantRedeemRequest(identity, issued, redeemPoint.Sequence, redeemPoint.ObservedAt, requestId());
            var redeemed = await api.RedeemRdpGrantAsync(bearerToken, redeemRequest, cancellationToken).ConfigureAwait(false);
            WindowsAccessApi.ValidateRedeemResponse(redeemed, issued, redeemPoint.ObservedAt);
            action.Commit(redeemPoint);
            // A missing grant or path passes null through the ?. chain, and RequirePrivateName
            // decides how that fails.
            return WindowsAccessRdpContract.RequirePrivateName(redeemed.Grant?.Path?.PrivateName);
        } finally {
            bearerToken = "";
        }
    }

    /// <summary>
    /// Throws access_rdp_client_unavailable unless the server reports this installation as
    /// enrolled, trusted, valid and on the same key epoch as the local key material.
    /// </summary>
    WindowsAccessDevice RequireSourceDevice(WindowsAccessEnrollmentStatusResponse status)
    {
        // Because of the ?. short-circuit, a null status or device throws here before
        // RequireEnrollmentState is ever called.
        if (status?.Device is null || !string.Equals(WindowsAccessContract.RequireEnrollmentState(status.State), "enrolled", StringComparison.Ordinal))
            throw new WindowsAccessApiException(null, "access_rdp_client_unavailable");
        WindowsAccessContract.ValidateDevice(status.Device);
        // A server-side key epoch that differs from the locally held key material counts as
        // unavailable, just like an untrusted device.
        if (!string.Equals(status.Device.TrustState, "trusted", StringComparison.Ordinal) || status.Device.KeyEpoch != identity.Descriptor.KeyMaterial.KeyEpoch)
            throw new WindowsAccessApiException(null, "access_rdp_client_unavailable");
        return status.Device;
    }

    /// <summary>
    /// Accepts a runtime snapshot only if it describes the same trusted device and key epoch, is
    /// online, and has presence valid beyond server time. Exactly one active rdp_client capability
    /// must also be current. It returns the presence sequence. For example, with server time 1000,
    /// OnlineUntil 1000 fails because it must be strictly greater. A capability observed at 1000
    /// passes, but one expiring at 1000 fails.
    /// </summary>
    static long RequireClientRuntime(WindowsAccessRuntimeSnapshot runtime, WindowsAccessDevice sourceDevice)
    {
        if (runtime?.Device is null || runtime.Presence is null || runtime.Capabilities is null ||
            !runtime.Online || runtime.ServerTimeUnixMilliseconds <= 0 || runtime.Presence.Sequence <= 0 ||
            runtime.Presence.OnlineUntilUnixMilliseconds <= runtime.ServerTimeUnixMilliseconds ||
            !string.Equals(runtime.Device.AccessDeviceId, sourceDevice.AccessDeviceId, StringComparison.Ordinal) ||
            !string.Equals(runtime.Device.TrustState, "trusted", StringComparison.Ordinal) ||
            runtime.Device.KeyEpoch != sourceDevice.KeyEpoch ||
            runtime.Device.CapabilityRevision != runtime.CapabilityRevision)
        {
            throw new WindowsAccessApiException(null, "access_rdp_client_unavailable");
        }
        // Collects every entry named exactly rdp_client. Two entries fail the Length check even if
        // both are active.
        var capabilities = runtime.Capabilities.Where(value => string.Equals(value.Name, "rdp_client", StringComparison.Ordinal)).ToArray();
        if (capabilities.Length != 1 || !capabilities[0].Active || capabilities[0].Revision != runtime.CapabilityRevision ||
            capabilities[0].ObservedAtUnixMilliseconds > runtime.ServerTimeUnixMilliseconds ||
            capabilities[0].ExpiresAtUnixMilliseconds <= runtime.ServerTimeUnixMilliseconds)
        {
            throw new WindowsAccessApiException(null, "access_rdp_client_unavailable");
        }
        return runtime.Presence.Sequence;
    }

    /// <summary>
    /// Loads settings and unprotects the stored token on every call; the token is not cached.
    /// </summary>
    static string ReadCurrentBearerToken() =>
        TokenProtector.Unprotect(new SettingsManager().Load()?.ClientApiTokenProtected);
}

/// <summary>
/// One selectable target from a directory load. It carries the revision of that load so a stale
/// option can be recognised.
/// </summary>
public sealed class WindowsAccessRdpDeviceOption
{
    /// <summary>
    /// The shorter constructor treats the device as a Windows desktop.
    /// </summary>
    internal WindowsAccessRdpDeviceOption(
        string accessDeviceId,
        string displayName,
        long directoryRevision) : this(accessDeviceId, displayName, "windows", "desktop", directoryRevision) { }

    internal WindowsAccessRdpDeviceOption(
        string accessDeviceId,
        string displayName,
        string platform,
        string deviceClass,
        long directoryRevision)
    {
        AccessDeviceId = WindowsAccessContract.RequireAccessDeviceId(accessDeviceId);
        DisplayName = WindowsAccessContract.NormalizeDisplayName(displayName, true);
        // A null platform or class becomes empty and then fails the check below.
        Platform = (platform ?? "").Trim();
        DeviceClass = (deviceClass ?? "").Trim();
        // && binds tighter than ||, so the first clause rejects any platform other than windows or
        // android. Windows needs desktop, and android needs phone or tablet. For example, android
        // with desktop throws, and windows with desktop passes.
        if (Platform != "windows" && Platform != "android" ||
            (Platform == "windows" && DeviceClass != "desktop") ||
            (Platform == "android" && DeviceClass != "phone" && DeviceClass != "tablet"))
        {
            throw new ArgumentException("access_device_platform_invalid");
        }
        // Zero and negative values are rejected. BeginDirectoryLoad produces revisions starting at
        // 1, so real loads always pass.
        if (directoryRevision <= 0)
            throw new ArgumentOutOfRangeException(nameof(directoryRevision));
        DirectoryRevision = directoryRevision;
    }

    internal string AccessDeviceId { get; }
    internal long DirectoryRevision { get; }
    internal string Platform { get; }
    internal string DeviceClass { get; }
    public string DisplayName { get; }
    /// <summary>
    /// Any platform other than exactly "android" shows the generic device type text.
    /// </summary>
    public string DeviceTypeDisplay => WindowsAccessRdpConnectStrings.DeviceTypeFor(Platform);
    public override string ToString() => $"{DisplayName} · {DeviceTypeDisplay}";
}

/// <summary>
/// A directory result in which Ready always has at least one device and every other state has none.
/// Either mismatch throws.
/// </summary>
public sealed class WindowsAccessRdpDirectorySnapshot
{
    internal WindowsAccessRdpDirectorySnapshot(
        WindowsAccessRdpDirectoryState state,
        IReadOnlyList<WindowsAccessRdpDeviceOption>? devices = null)
    {
        State = state;
        // ToArray copies the caller's list, so later changes to that list do not show in the
        // snapshot. A null list becomes empty.
        Devices = (devices?.ToArray()) ?? Array.Empty<WindowsAccessRdpDeviceOption>();
        if (state == WindowsAccessRdpDirectoryState.Ready && Devices.Count == 0)
            throw new ArgumentException("access_rdp_directory_ready_without_devices", nameof(devices));
        if (state != WindowsAccessRdpDirectoryState.Ready && Devices.Count != 0)
            throw new ArgumentException("access_rdp_directory_state_invalid", nameof(devices));
    }

    public WindowsAccessRdpDirectoryState State { get; }
    public IReadOnlyList<WindowsAccessRdpDeviceOption> Devices { get; }
}

/// <summary>
/// Forwards directory calls to WindowsAccessApi, creating one if none is given.
/// </summary>
public sealed class WindowsAccessRdpDirectoryClient : IWindowsAccessRdpDirectoryClient
{
    readonly WindowsAccessApi api;

    public WindowsAccessRdpDirectoryClient(WindowsAccessApi? api = null)
    {
        this.api = api ?? new WindowsAccessApi();
    }

    public Task<WindowsAccessEnrollmentStatusResponse> InspectAsync(
        string bearerToken,
        WindowsAccessInstallationDescriptor installation,
        CancellationToken cancellationToken = default)
        => api.InspectAsync(bearerToken, installation, cancellationToken);

    public Task<IReadOnlyList<WindowsAccessDevice>> ListDevicesAsync(string bearerToken, CancellationToken cancellationToken = default)
        => api.ListDevicesAsync(bearerToken, cancellationToken);
}

/// <summary>
/// Serves the device picker. LoadAsync publishes which targets are connectable, and ConnectAsync
/// refuses anything not in the latest load. Connection failures are mapped to
/// WindowsAccessRdpConnectResult values instead of being thrown.
/// </summary>
public sealed class WindowsAccessRdpConnectOwner
{
    /// <summary>
    /// Guards directoryRevision and currentTargets together so a revision check and the target set
    /// never disagree.
    /// </summary>
    private readonly object directoryGate = new();
    readonly Func<string> bearerTokenProvider;
    readonly WindowsAccessIdentity identity;
    readonly IWindowsAccessRdpDirectoryClient directoryClient;
    readonly WindowsAccessRdpConnectDelegate connectWindows;
    readonly WindowsAccessRemoteConnectDelegate connectRemote;
    /// <summary>
    /// API error codes that mean the chosen device cannot be reached right now. ConnectAsync
    /// reports these as DeviceUnavailable and other codes as Failed, except
    /// authentication_required.
    /// </summary>
    static readonly HashSet<string> UnavailableCodes = new(new[]
    {
        "access_device_not_found",
        "access_device_not_trusted",
        "access_key_epoch_stale",
        "access_rdp_client_unavailable",
        "access_rdp_source_target_same",
        "rdp_client_unavailable",
        "rdp_host_offline",
        "rdp_host_capability_unavailable",
        "rdp_host_path_unavailable",
        "rdp_grant_invalid",
        "rdp_grant_expired",
        "rdp_grant_consumed",
        "rdp_grant_binding_invalid",
        "remote_peer_device_unavailable",
        "remote_local_access_device_unavailable"
    }, StringComparer.Ordinal);
    /// <summary>
    /// Incremented by every load. Only the load holding the latest value may publish targets.
    /// </summary>
    long directoryRevision;
    /// <summary>
    /// Device IDs from the latest Ready snapshot. It is emptied when a load starts and for any
    /// non-Ready outcome.
    /// </summary>
    HashSet<string> currentTargets = new(StringComparer.Ordinal);
    /// <summary>
    /// 0 when idle and 1 while a connection runs; it is swapped atomically in ConnectAsync.
    /// </summary>
    int connecting;

    /// <summary>
    /// With a single delegate, Android targets are also sent through it, by ID.
    /// </summary>
    public WindowsAccessRdpConnectOwner(
        Func<string> bearerTokenProvider,
        WindowsAccessIdentity identity,
        IWindowsAccessRdpDirectoryClient directoryClient,
        WindowsAccessRdpConnectDelegate connect) : this(
            bearerTokenProvider,
            identity,
            directoryClient,
            connect,
            (target, progress, cancellationToken) => connect(target.AccessDeviceId, progress, cancellationToken)) { }

    public WindowsAccessRdpConnectOwner(
        Func<string> bearerTokenProvider,
        WindowsAccessIdentity identity,
        IWindowsAccessRdpDirectoryClient directoryClient,
        WindowsAccessRdpConnectDelegate connectWindows,
        WindowsAccessRemoteConnectDelegate connectRemote)
    {
        this.bearerTokenProvider = bearerTokenProvider ?? throw new ArgumentNullException(nameof(bearerTokenProvider));
        this.identity = identity ?? throw new ArgumentNullException(nameof(identity));
        this.directoryClient = directoryClient ?? throw new ArgumentNullException(nameof(directoryClient));
        this.connectWindows = connectWindows ?? throw new ArgumentNullException(nameof(connectWindows));
        this.connectRemote = connectRemote ?? throw new ArgumentNullException(nameof(connectRemote));
    }

    /// <summary>
    /// Windows targets go to the remote RDP owner by ID, and the WebRTC owner receives the option's
    /// ID.
    /// </summary>
    public static WindowsAccessRdpConnectOwner CreateForCurrentUser()
    {
        var identity = WindowsAccessIdentity.OpenOrCreate();
        var windowsOwner = WindowsRemoteRdpConnectionOwner.CreateForCurrentUser();
        var remoteOwner = WindowsRemoteWebRtcConnectionOwner.CreateForCurrentUser();
        return new WindowsAccessRdpConnectOwner(
            ReadCurrentBearerToken,
            identity,
            new WindowsAccessRdpDirectoryClient(new WindowsAccessApi()),
            (target, progress, cancellationToken) => windowsOwner.ConnectAsync(target, progress, cancellationToken),
            (target, progress, cancellationToken) => remoteOwner.ConnectAsync(target.AccessDeviceId, progress, cancellationToken));
    }

    /// <summary>
    /// Every exit goes through Snapshot, which discards the result if a newer load has started.
    /// Only cancellation of the caller's token escapes as an exception.
    /// </summary>
    public async Task<WindowsAccessRdpDirectorySnapshot> LoadAsync(CancellationToken cancellationToken = default)
    {
        // Called first, so options from earlier loads stop being connectable at once, even if this
        // load fails.
        var loadRevision = BeginDirectoryLoad();
        var bearerToken = SafeBearerToken();
        // A missing or invalid token yields AuthenticationRequired without any network call.
        if (string.IsNullOrEmpty(bearerToken))
            return Snapshot(loadRevision, WindowsAccessRdpDirectoryState.AuthenticationRequired);
        try {
            WindowsAccessEnrollmentStatusResponse status;
            WindowsAccessDevice[] trusted;
            WindowsAccessRdpDeviceOption[] options;

            try {
                status = await directoryClient.InspectAsync(bearerToken, identity.Descriptor, cancellationToken).ConfigureAwait(false);
                var source = RequireEnrolledSource(status);
                if (source is null)
                    return Snapshot(loadRevision, WindowsAccessRdpDirectoryState.EnrollmentRequired);
                var devices = await directoryClient.ListDevicesAsync(bearerToken, cancellationToken).ConfigureAwait(false);
                // Keeps non-null, trusted, supported devices other than this installation, and
                // keeps the first entry for each ID. The list is sorted by normalized display
                // name, case-insensitive in the current culture, with ties broken by ordinal ID.
                // "alpha" and "Alpha" therefore tie and are ordered by ID.
                trusted = devices.Where(device => device is not null &&
                        string.Equals(device.TrustState, "trusted", StringComparison.Ordinal) &&
                        IsSupportedTarget(device) &&
                        !string.Equals(device.AccessDeviceId, source.AccessDeviceId, StringComparison.Ordinal))
                    .GroupBy(device => device.AccessDeviceId, StringComparer.Ordinal)
                    .Select(group => group.First())
                    .OrderBy(device => WindowsAccessContract.NormalizeDisplayName(device.DisplayName, true), StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(device => device.AccessDeviceId, StringComparer.Ordinal)
                    .ToArray();
                if (trusted.Length == 0)
                    return Snapshot(loadRevision, WindowsAccessRdpDirectoryState.Empty);
                // Each option carries loadRevision, which IsCurrentTarget later compares with the
                // current revision.
                options = trusted.Select(device => new WindowsAccessRdpDeviceOption(device.AccessDeviceId, device.DisplayName, device.Platform, device.DeviceClass, loadRevision))
                    .ToArray();
                return Snapshot(loadRevision, WindowsAccessRdpDirectoryState.Ready, options);
            } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                throw;
            } catch (WindowsAccessApiException ex) {
                return Snapshot(loadRevision, ex.Code == "authentication_required"
                    ? WindowsAccessRdpDirectoryState.AuthenticationRequired
                    : WindowsAccessRdpDirectoryState.Unavailable);
            } catch {
                return Snapshot(loadRevision, WindowsAccessRdpDirectoryState.Unavailable);
            }
        } finally {
            bearerToken = "";
        }
    }

    /// <summary>
    /// Checks the option before taking the busy flag, so a stale or null option returns
    /// DeviceUnavailable without blocking a concurrent valid connection.
    /// </summary>
    public async Task<WindowsAccessRdpConnectResult> ConnectAsync(
        WindowsAccessRdpDeviceOption device,
        IProgress<WindowsAccessRdpConnectionStage>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!IsCurrentTarget(device)) return WindowsAccessRdpConnectResult.DeviceUnavailable;
        // Sets the flag only if it was 0. A second overlapping call returns Busy and does not
        // reach the finally block that clears the flag.
        if (Interlocked.CompareExchange(ref connecting, 1, 0) != 0)
            return WindowsAccessRdpConnectResult.Busy;
        try {
            // Android options go to the remote delegate with the whole option, and every other
            // platform goes to the Windows delegate by ID.
            if (device.Platform == "android")
                await connectRemote(device, progress, cancellationToken).ConfigureAwait(false);
            else
                await connectWindows(device.AccessDeviceId, progress, cancellationToken).ConfigureAwait(false);
            return WindowsAccessRdpConnectResult.Ended;
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            return WindowsAccessRdpConnectResult.Cancelled;
        } catch (WindowsAccessApiException ex) {
            if (ex.Code == "authentication_required")
                return WindowsAccessRdpConnectResult.AuthenticationRequired;
            return UnavailableCodes.Contains(ex.Code)
                ? WindowsAccessRdpConnectResult.DeviceUnavailable
                : WindowsAccessRdpConnectResult.Failed;
        } catch {
            return WindowsAccessRdpConnectResult.Failed;
        } finally {
            Volatile.Write(ref connecting, 0);
        }
    }

    /// <summary>
    /// checked makes an increment at long.MaxValue throw OverflowException instead of wrapping to a
    /// value that older options could match.
    /// </summary>
    long BeginDirectoryLoad()
    {
        lock (directoryGate) {
            directoryRevision = checked(directoryRevision + 1);
            currentTargets = new HashSet<string>(StringComparer.Ordinal);
            return directoryRevision;
        }
    }

    /// <summary>
    /// Any validation exception means the device is not offered. The accepted platform and class
    /// pairs match those the option constructor enforces.
    /// </summary>
    static bool IsSupportedTarget(WindowsAccessDevice device)
    {
        try {
            WindowsAccessContract.ValidateDirectoryDevice(device);
            return device.Platform == "windows" && device.DeviceClass == "desktop" ||
                device.Platform == "android" && (device.DeviceClass == "phone" || device.DeviceClass == "tablet");
        } catch {
            return false;
        }
    }

    /// <summary>
    /// A load whose revision is no longer current gets Unavailable and leaves currentTargets alone.
    /// For example, if load 1 finishes after load 2 has started, load 1 returns Unavailable and
    /// load 2's outcome stands.
    /// </summary>
    WindowsAccessRdpDirectorySnapshot Snapshot(
        long revision,
        WindowsAccessRdpDirectoryState state,
        IReadOnlyList<WindowsAccessRdpDeviceOption>? devices = null)
    {
        lock (directoryGate) {
            if (revision != directoryRevision)
                return new WindowsAccessRdpDirectorySnapshot(WindowsAccessRdpDirectoryState.Unavailable);
            currentTargets = state == WindowsAccessRdpDirectoryState.Ready
                ? new HashSet<string>(
                    (devices ?? Array.Empty<WindowsAccessRdpDeviceOption>()).Select(value => value.AccessDeviceId),
                    StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
            return new WindowsAccessRdpDirectorySnapshot(state, devices);
        }
    }

    /// <summary>
    /// Requires both the revision match and membership, so an option with a reused ID from an older
    /// load is still refused.
    /// </summary>
    bool IsCurrentTarget(WindowsAccessRdpDeviceOption device)
    {
        if (device is null) return false;
        lock (directoryGate) {
            return device.DirectoryRevision == directoryRevision && currentTargets.Contains(device.AccessDeviceId);
        }
    }

    /// <summary>
    /// Returns null instead of throwing for not-enrolled, untrusted or epoch-mismatched states.
    /// Exceptions from RequireEnrollmentState or ValidateDevice still reach LoadAsync's handlers.
    /// </summary>
    WindowsAccessDevice? RequireEnrolledSource(WindowsAccessEnrollmentStatusResponse status)
    {
        if (status is null) return null;
        if (!string.Equals(WindowsAccessContract.RequireEnrollmentState(status.State), "enrolled", StringComparison.Ordinal) || status.Device is null)
            return null;
        WindowsAccessContract.ValidateDevice(status.Device);
        return string.Equals(status.Device.TrustState, "trusted", StringComparison.Ordinal) && status.Device.KeyEpoch == identity.Descriptor.KeyMaterial.KeyEpoch
            ? status.Device
            : null;
    }

    /// <summary>
    /// Turns provider exceptions, blank tokens and tokens that fail validation into "", which
    /// LoadAsync reports as AuthenticationRequired.
    /// </summary>
    string SafeBearerToken()
    {
        try {
            var token = bearerTokenProvider();
            return string.IsNullOrWhiteSpace(token) ? "" : WindowsAccessContract.RequireBearerToken(token);
        } catch {
            return "";
        }
    }

    static string ReadCurrentBearerToken() =>
        TokenProtector.Unprotect(new SettingsManager().Load()?.ClientApiTokenProtected);
}

/// <summary>
/// Looks up each text by resource name in the current UI culture.
/// </summary>
public static class WindowsAccessRdpConnectStrings
{
    static readonly System.Resources.ResourceManager Resources = new(
        "drariZa.Resources.WindowsAccessRdpConnectStrings",
        typeof(WindowsAccessRdpConnectStrings).Assembly);

    public static string EntryButton => Get(nameof(EntryButton));
    public static string WindowTitle => Get(nameof(WindowTitle));
    public static string Header => Get(nameof(Header));
    public static string Intro => Get(nameof(Intro));
    public static string DevicesTitle => Get(nameof(DevicesTitle));
    public static string DeviceType => Get(nameof(DeviceType));
    public static string DeviceTypeAndroid => Get(nameof(DeviceTypeAndroid));
    public static string Loading => Get(nameof(Loading));
    public static string ConnectButton => Get(nameof(ConnectButton));
    public static string RefreshButton => Get(nameof(RefreshButton));
    public static string CloseButton => Get(nameof(CloseButton));
    public static string NoSelection => Get(nameof(NoSelection));
    public static string IncomingTitle => Get(nameof(IncomingTitle));
    /// <summary>
    /// The resource text is a composite format string that receives the device name as its only
    /// argument, formatted with the current culture.
    /// </summary>
    public static string IncomingBody(string deviceName) => string.Format(CultureInfo.CurrentCulture, Get(nameof(IncomingBody)), deviceName);
    public static string AllowButton => Get(nameof(AllowButton));
    public static string DenyButton => Get(nameof(DenyButton));
    public static string ActiveTitle => Get(nameof(ActiveTitle));
    public static string ActiveBody(string deviceName) => string.Format(CultureInfo.CurrentCulture, Get(nameof(ActiveBody)), deviceName);
    public static string StopButton => Get(nameof(StopButton));

    public static string IncomingScreenTitle => Get(nameof(IncomingScreenTitle));
    public static string IncomingScreenBody(string deviceName) => string.Format(
        CultureInfo.CurrentCulture,
        Get(nameof(IncomingScreenBody)),
        deviceName);
    public static string IncomingControlTitle => Get(nameof(IncomingControlTitle));
    public static string IncomingControlBody(string deviceName) => string.Format(
        CultureInfo.CurrentCulture,
        Get(nameof(IncomingControlBody)),
        deviceName);
    public static string ScreenOnlyButton => Get(nameof(ScreenOnlyButton));
    public static string RemoteWindowTitle => Get(nameof(RemoteWindowTitle));

    public static string DeviceTypeFor(string platform) => string.Equals(platform, "android", StringComparison.Ordinal)
        ? DeviceTypeAndroid
        : DeviceType;

    /// <summary>
    /// Builds a new dictionary on each call and resolves all 21 resources immediately, so one
    /// missing resource makes the whole call throw.
    /// </summary>
    public static IReadOnlyDictionary<string, string> RemoteWebRtcLabels() =>
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["window_title"] = Get("RemoteWindowTitle"),
            ["brand"] = Get("RemoteBrand"),
            ["share"] = Get("RemoteShare"),
            ["fit"] = Get("RemoteFit"),
            ["fill"] = Get("RemoteFill"),
            ["native"] = Get("RemoteNative"),
            ["fullscreen"] = Get("RemoteFullscreen"),
            ["back"] = Get("RemoteBack"),
            ["text"] = Get("RemoteText"),
            ["hide"] = Get("RemoteHide"),
            ["stop"] = Get("RemoteStop"),
            ["reveal"] = Get("RemoteReveal"),
            ["text_placeholder"] = Get("RemoteTextPlaceholder"),
            ["text_send"] = Get("RemoteTextSend"),
            ["host_intro"] = Get("RemoteHostIntro"),
            ["viewer_intro"] = Get("RemoteViewerIntro"),
            ["status_waiting_screen"] = Get("RemoteStatusWaitingScreen"),
            ["status_connecting"] = Get("RemoteStatusConnecting"),
            ["status_connected"] = Get("RemoteStatusConnected"),
            ["status_ended"] = Get("RemoteStatusEnded"),
            ["status_failed"] = Get("RemoteStatusFailed")
        };

    /// <summary>
    /// Any state not listed, including Unavailable, gets the unavailable text.
    /// </summary>
    public static string DirectoryStatus(WindowsAccessRdpDirectoryState state) => state switch {
        WindowsAccessRdpDirectoryState.Ready => Get("DirectoryReady"),
        WindowsAccessRdpDirectoryState.AuthenticationRequired => Get("DirectoryAuthenticationRequired"),
        WindowsAccessRdpDirectoryState.EnrollmentRequired => Get("DirectoryEnrollmentRequired"),
        WindowsAccessRdpDirectoryState.Empty => Get("DirectoryEmpty"),
        _ => Get("DirectoryUnavailable")
    };

    /// <summary>
    /// Ended and any unlisted stage share the ConnectionEnded resource, which ConnectionResult also
    /// uses for Ended.
    /// </summary>
    public static string ConnectionStage(WindowsAccessRdpConnectionStage stage) => stage switch {
        WindowsAccessRdpConnectionStage.Authorizing => Get("ConnectionAuthorizing"),
        WindowsAccessRdpConnectionStage.Launching => Get("ConnectionLaunching"),
        _ => Get("ConnectionEnded")
    };

    /// <summary>
    /// Failed and any unlisted result get the failure text.
    /// </summary>
    public static string ConnectionResult(WindowsAccessRdpConnectResult result) => result switch {
        WindowsAccessRdpConnectResult.Ended => Get("ConnectionEnded"),
        WindowsAccessRdpConnectResult.Cancelled => Get("ConnectionCancelled"),
        WindowsAccessRdpConnectResult.Busy => Get("ConnectionBusy"),
        WindowsAccessRdpConnectResult.AuthenticationRequired => Get("ConnectionAuthenticationRequired"),
        WindowsAccessRdpConnectResult.DeviceUnavailable => Get("ConnectionDeviceUnavailable"),
        _ => Get("ConnectionFailed")
    };

    /// <summary>
    /// A missing resource throws with its name appended to the message instead of returning null.
    /// </summary>
    static string Get(string name) => Resources.GetString(name, CultureInfo.CurrentUICulture)
        ?? throw new InvalidOperationException("access_rdp_connect_resource_missing:" + name);
}
