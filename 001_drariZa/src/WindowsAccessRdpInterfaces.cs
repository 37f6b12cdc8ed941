/*
 * Declares the contracts of a Windows remote-access feature: server calls for enrollment, runtime
 * heartbeats and RDP grants, plus local parts that write connection descriptors, start native
 * processes, bridge loopback traffic and show host prompts. The same InspectAsync signature
 * appears in three interfaces, so one class can satisfy all three with a single method. Each
 * Begin* method returns an attempt object with a Completion task, a Take* member that yields the
 * result, Abort, and asynchronous disposal. The enums at the end name directory states, connect
 * results and stages, bridge termination reasons, firewall states and three-valued signals.
 */
using System.Net;

namespace drariZa;

public interface IWindowsAccessRuntimeApi
{
    Task<WindowsAccessEnrollmentStatusResponse> InspectAsync(
        string bearerToken,
        WindowsAccessInstallationDescriptor installation,
        CancellationToken cancellationToken = default);

    Task<WindowsAccessRuntimeSnapshot> GetRuntimeAsync(
        string bearerToken,
        string accessDeviceId,
        CancellationToken cancellationToken = default);

    Task<WindowsAccessRuntimeSnapshot> PublishRuntimeAsync(
        string bearerToken,
        WindowsAccessRuntimeHeartbeatRequest request,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Extends the runtime contract, so any implementation of the RDP API also provides inspection,
/// runtime reads and heartbeat publishing alongside grant issue and redeem.
/// </summary>
public interface IWindowsAccessRdpApi : IWindowsAccessRuntimeApi
{
    Task<WindowsAccessRdpGrantIssueResponse> IssueRdpGrantAsync(
        string bearerToken,
        WindowsAccessRdpGrantIssueRequest request,
        CancellationToken cancellationToken = default);

    Task<WindowsAccessRdpGrantRedeemResponse> RedeemRdpGrantAsync(
        string bearerToken,
        WindowsAccessRdpGrantRedeemRequest request,
        CancellationToken cancellationToken = default);
}

public interface IWindowsAccessRdpDirectoryClient
{
    Task<WindowsAccessEnrollmentStatusResponse> InspectAsync(
        string bearerToken,
        WindowsAccessInstallationDescriptor installation,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<WindowsAccessDevice>> ListDevicesAsync(
        string bearerToken,
        CancellationToken cancellationToken = default);
}

public interface IWindowsAccessEnrollmentClient
{
    Task<WindowsAccessEnrollmentStatusResponse> InspectAsync(
        string bearerToken,
        WindowsAccessInstallationDescriptor installation,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Enrollment sends the account user, the identity, an explicit owner-confirmation flag, a
    /// display name and the capability list in a single call.
    /// </summary>
    Task<WindowsAccessEnrollmentCompleteResponse> EnrollAsync(
        string bearerToken,
        string accountUserId,
        WindowsAccessIdentity identity,
        bool ownerConfirmed,
        string displayName,
        IReadOnlyList<WindowsAccessCapabilityRecord> capabilities,
        CancellationToken cancellationToken = default);
}

public interface IWindowsAccessCapabilitySource
{
    WindowsAccessCapabilityObservation Observe();
}

public interface IWindowsRdpDescriptorStore
{
    IWindowsRdpDescriptorCreateAttempt BeginCreate(string descriptor, CancellationToken cancellationToken);

    /// <summary>
    /// The path is declared nullable, so implementations must accept null here.
    /// </summary>
    Task DeleteAsync(string? path);
}

public interface IWindowsRdpDescriptorCreateAttempt : IAsyncDisposable
{
    Task Completion { get; }

    string TakePath();

    void Abort();
}

public interface IWindowsRdpSettingsLauncher
{
    void Open();
}

public interface IWindowsRdpNativeProcessLauncher
{
    IWindowsRdpNativeProcessStartAttempt BeginStart(
        string descriptorPath,
        CancellationToken cancellationToken);
}

public interface IWindowsRdpNativeProcessStartAttempt : IAsyncDisposable
{
    Task Completion { get; }

    IWindowsRdpNativeProcess TakeProcess();

    void Abort();
}

/// <summary>
/// Unlike the start attempt, the process itself exposes its ProcessId and a WaitForExitAsync that
/// takes its own cancellation token.
/// </summary>
public interface IWindowsRdpNativeProcess : IAsyncDisposable
{
    int ProcessId { get; }

    Task Completion { get; }

    void Abort();

    Task WaitForExitAsync(CancellationToken cancellationToken);
}

public interface IWindowsRdpLoopbackSystemClient
{
    IWindowsRdpLoopbackClientStartAttempt BeginLoopback(
        WindowsRdpLoopbackEndpoint endpoint,
        CancellationToken cancellationToken = default);
}

public interface IWindowsRdpLoopbackClientStartAttempt : IAsyncDisposable
{
    Task Completion { get; }

    IWindowsRdpLoopbackClientSession TakeSession();

    void Abort();
}

public interface IWindowsRdpLoopbackClientSession : IAsyncDisposable
{
    int ProcessId { get; }

    Task Completion { get; }

    void Abort();
}

public interface IWindowsRdpLoopbackPeerVerifier
{
    /// <summary>
    /// Decides from the listener endpoint, the accepted remote endpoint and the native process id
    /// whether a loopback peer counts as owned; the boolean is the only result.
    /// </summary>
    bool IsOwnedPeer(
        WindowsRdpLoopbackEndpoint listener,
        IPEndPoint acceptedPeer,
        int nativeProcessId);
}

public interface IWindowsRdpHostSignalSource
{
    WindowsRdpHostSignals ReadSignals();
}

public interface IWindowsRdpLoopbackConnector
{
    IWindowsRdpLoopbackConnectAttempt BeginConnect(
        WindowsRdpLoopbackEndpoint endpoint,
        CancellationToken cancellationToken);
}

public interface IWindowsRdpLoopbackConnectAttempt : IAsyncDisposable
{
    Task Completion { get; }

    WindowsRdpLoopbackConnection TakeConnection();

    void Abort();
}

public interface IWindowsRdpSystemClient
{
    Task LaunchAsync(string privateName, CancellationToken cancellationToken = default);
}

public interface IWindowsRdpHalfCloseAttempt : IAsyncDisposable
{
    Task Completion { get; }
    void Abort();
}

/// <summary>
/// Ready is listed first, so an unset value of this type reads as Ready.
/// </summary>
public enum WindowsAccessRdpDirectoryState
{
    Ready,
    AuthenticationRequired,
    EnrollmentRequired,
    Empty,
    Unavailable
}

/// <summary>
/// Both connect delegates report WindowsAccessRdpConnectionStage through IProgress; this one names
/// the target by its id string, the next one by a device option.
/// </summary>
public delegate Task WindowsAccessRdpConnectDelegate(
    string targetAccessDeviceId,
    IProgress<WindowsAccessRdpConnectionStage> progress,
    CancellationToken cancellationToken);

public delegate Task WindowsAccessRemoteConnectDelegate(
    WindowsAccessRdpDeviceOption target,
    IProgress<WindowsAccessRdpConnectionStage> progress,
    CancellationToken cancellationToken);

public interface IWindowsRemoteHostPresentation
{
    Task<bool> ConfirmAsync(
        WindowsRemoteSessionSnapshot session,
        string sourceDisplayName,
        CancellationToken cancellationToken);

    /// <summary>
    /// Receives a stop callback and returns a nullable disposable, so callers must handle a null
    /// handle and dispose a non-null one.
    /// </summary>
    Task<IAsyncDisposable?> ShowActiveAsync(
        WindowsRemoteSessionSnapshot session,
        string sourceDisplayName,
        Action stop,
        CancellationToken cancellationToken);
}

/// <summary>
/// Ended is value zero, so a default result reads as Ended.
/// </summary>
public enum WindowsAccessRdpConnectResult
{
    Ended,
    Cancelled,
    Busy,
    AuthenticationRequired,
    DeviceUnavailable,
    Failed
}

public enum WindowsAccessRdpConnectionStage
{
    Authorizing,
    Launching,
    Ended
}

/// <summary>
/// Completed is value zero; the other members name the reasons a bridge can stop.
/// </summary>
public enum WindowsRdpBridgeTermination
{
    Completed,
    Disabled,
    Revoked,
    Expired,
    Cancelled,
    StaleGeneration,
    Replaced,
    ApplicationStopped,
    NativeProcessExited,
    StreamUnavailable,
    LocalEndpointUnavailable,
    TransportClosed,
    LaunchFailed,
    PeerRejected,
    HostPathMismatch,
    CleanupFailed
}

/// <summary>
/// Unknown is value zero here and in WindowsRdpSignalState, so unset fields default to Unknown
/// rather than to a definite answer.
/// </summary>
public enum WindowsRdpFirewallState
{
    Unknown,
    Blocked,
    ScopedOpen,
    UnsafeOpen
}

public enum WindowsRdpSignalState
{
    Unknown,
    No,
    Yes
}
