namespace drariZa;

public interface IWindowsRemoteWebRtcPresentation
{
    Task<WindowsRemoteConsentDecision> ConfirmWebRtcAsync(
        WindowsRemoteSessionSnapshot session,
        string sourceDisplayName,
        CancellationToken cancellationToken);

    Task<WindowsRemoteWebRtcWindow> OpenWebRtcAsync(
        WindowsRemoteSessionSnapshot session,
        string role,
        bool controlAllowed,
        CancellationToken cancellationToken);
}
