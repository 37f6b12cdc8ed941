/*
 * Shows the host-side consent prompts and session windows on a WPF dispatcher, so work from any
 * calling thread is marshalled at Send priority. Each prompt needs an owner window from the
 * supplied delegate and brings the main window forward first. A session window is owned by that
 * window only when it is visible. The direct-session window is closed through a one-shot lease,
 * while the WebRTC window is returned to the caller once it has initialized.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace drariZa;

public sealed class WindowsRemoteHostPresentation : IWindowsRemoteHostPresentation,
    IWindowsRemoteWebRtcPresentation
{
    private readonly Dispatcher dispatcher;
    /// <summary>
    /// This is called on the UI thread each time, so every prompt uses whatever window is current.
    /// Null means no owner is available.
    /// </summary>
    private readonly Func<System.Windows.Window?> owner;

    public WindowsRemoteHostPresentation(Dispatcher dispatcher,
        Func<System.Windows.Window?> owner)
    {
        this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
    }

    /// <summary>
    /// Resolves to true only when the user picks the primary (Allow) button. The dispatcher call
    /// doesn't return until the dialog is answered.
    /// </summary>
    public async Task<bool> ConfirmAsync(WindowsRemoteSessionSnapshot session,
        string sourceDisplayName, CancellationToken cancellationToken)
    {
        if (session is null) throw new ArgumentNullException(nameof(session));
        cancellationToken.ThrowIfCancellationRequested();
        return await dispatcher.InvokeAsync(() =>
        {
            // Cancellation is checked again on the UI thread, because it may arrive while the call
            // is still queued.
            cancellationToken.ThrowIfCancellationRequested();
            System.Windows.Window? window = owner.Invoke();
            if (window is null) throw new InvalidOperationException(
                "remote_presentation_owner_unavailable");
            // When the owner is the main window, it is brought up before the prompt appears.
            if (window is MainWindow main) main.ShowMainWindow();
            return AppDialog.Choice(window, WindowsAccessRdpConnectStrings.IncomingTitle,
                WindowsAccessRdpConnectStrings.IncomingBody(sourceDisplayName),
                WindowsAccessRdpConnectStrings.AllowButton, "",
                WindowsAccessRdpConnectStrings.DenyButton) == AppDialogChoice.Primary;
        }, DispatcherPriority.Send, cancellationToken);
    }

    /// <summary>
    /// Opens the active-session window, which receives the stop callback, and returns a lease whose
    /// disposal closes that window.
    /// </summary>
    public async Task<IAsyncDisposable> ShowActiveAsync(
        WindowsRemoteSessionSnapshot session, string sourceDisplayName, Action stop,
        CancellationToken cancellationToken)
    {
        if (session is null) throw new ArgumentNullException(nameof(session));
        if (stop is null) throw new ArgumentNullException(nameof(stop));
        cancellationToken.ThrowIfCancellationRequested();
        WindowsRemoteActiveWindow window = await dispatcher.InvokeAsync(() =>
        {
            var active = new WindowsRemoteActiveWindow(sourceDisplayName, stop);
            System.Windows.Window? owningWindow = owner.Invoke();
            // Ownership is set only when the owner window is visible; otherwise the session window
            // stands alone.
            if (owningWindow is not null && owningWindow.IsVisible)
                active.Owner = owningWindow;
            active.Show(); active.Activate();
            return active;
        }, DispatcherPriority.Send, cancellationToken);
        return new PresentationLease(dispatcher, window);
    }

    /// <summary>
    /// Asks twice. The first prompt allows viewing; declining it gives (false, false). The second
    /// prompt comes only when the session requested control, so no control request gives (true,
    /// false). Picking the screen-only button gives (true, false).
    /// </summary>
    public async Task<WindowsRemoteConsentDecision> ConfirmWebRtcAsync(
        WindowsRemoteSessionSnapshot session, string sourceDisplayName,
        CancellationToken cancellationToken)
    {
        if (session is null) throw new ArgumentNullException(nameof(session));
        cancellationToken.ThrowIfCancellationRequested();
        return await dispatcher.InvokeAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            System.Windows.Window window = owner.Invoke() ??
                throw new InvalidOperationException("remote_presentation_owner_unavailable");
            if (window is MainWindow main) main.ShowMainWindow();
            var view = AppDialog.Choice(window,
                WindowsAccessRdpConnectStrings.IncomingScreenTitle,
                WindowsAccessRdpConnectStrings.IncomingScreenBody(sourceDisplayName),
                WindowsAccessRdpConnectStrings.AllowButton, "",
                WindowsAccessRdpConnectStrings.DenyButton);
            if (view != AppDialogChoice.Primary)
                return new WindowsRemoteConsentDecision(false, false);
            if (!session.ControlRequested)
                return new WindowsRemoteConsentDecision(true, false);
            var control = AppDialog.Choice(window,
                WindowsAccessRdpConnectStrings.IncomingControlTitle,
                WindowsAccessRdpConnectStrings.IncomingControlBody(sourceDisplayName),
                WindowsAccessRdpConnectStrings.AllowButton, "",
                WindowsAccessRdpConnectStrings.ScreenOnlyButton);
            return new WindowsRemoteConsentDecision(true,
                control == AppDialogChoice.Primary);
        }, DispatcherPriority.Send, cancellationToken);
    }

    public async Task<WindowsRemoteWebRtcWindow> OpenWebRtcAsync(
        WindowsRemoteSessionSnapshot session, string role, bool controlAllowed,
        CancellationToken cancellationToken)
    {
        if (session is null) throw new ArgumentNullException(nameof(session));
        cancellationToken.ThrowIfCancellationRequested();
        WindowsRemoteWebRtcWindow window = await dispatcher.InvokeAsync(() =>
        {
            var active = new WindowsRemoteWebRtcWindow(session, role, controlAllowed);
            System.Windows.Window? owningWindow = owner.Invoke();
            if (owningWindow is not null && owningWindow.IsVisible)
                active.Owner = owningWindow;
            active.Show(); active.Activate();
            return active;
        }, DispatcherPriority.Send, cancellationToken);
        // If initialization fails or is cancelled, the window that was shown is disposed before
        // the error is rethrown.
        try
        {
            // InvokeAsync returns an operation that wraps InitializeAsync's task. The outer await
            // gets that task, and the inner await waits for initialization to finish.
            await await dispatcher.InvokeAsync(() => window.InitializeAsync(cancellationToken),
                DispatcherPriority.Send, cancellationToken);
            return window;
        }
        catch { await window.DisposeAsync(); throw; }
    }

    /// <summary>
    /// Closes the session window at most once, on the dispatcher, through CloseWithoutStop.
    /// </summary>
    private sealed class PresentationLease : IAsyncDisposable
    {
        private readonly Dispatcher dispatcher;
        private WindowsRemoteActiveWindow? window;

        internal PresentationLease(Dispatcher dispatcher, WindowsRemoteActiveWindow window)
        {
            this.dispatcher = dispatcher;
            this.window = window;
        }

        public async ValueTask DisposeAsync()
        {
            // Swapping the field to null means only the first of several concurrent or repeated
            // disposals gets the window and closes it.
            WindowsRemoteActiveWindow? value = Interlocked.Exchange(ref window, null);
            if (value is null) return;
            await dispatcher.InvokeAsync(value.CloseWithoutStop, DispatcherPriority.Send);
        }
    }
}
