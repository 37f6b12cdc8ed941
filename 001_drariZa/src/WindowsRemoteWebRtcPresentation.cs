/*
 * Host-side consent and window opening for WebRTC screen sessions, with a consent result that ties
 * control to screen sharing.
 */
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

/// <summary>The host's answer to a screen request: control is granted only with the screen.</summary>
public sealed class WindowsRemoteConsentDecision
{
    public WindowsRemoteConsentDecision(bool screen, bool control)
    {
        Screen = screen;
        // Worked case: new WindowsRemoteConsentDecision(false, true) yields Screen false and
        // Control false.
        Control = screen && control;
    }

    public bool Screen { get; }
    public bool Control { get; }
}
