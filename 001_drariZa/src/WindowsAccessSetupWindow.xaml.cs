/*
 * Shows the enrollment and host status held in snapshots from the enrollment owner, and lets the
 * user enroll or open a settings page. Three events lead to RefreshAsync, which calls InspectAsync
 * and then Render: the window loading, the refresh button, and the window being activated again
 * after settings were opened. The enroll button calls ConfirmAndEnrollAsync and also passes its
 * result to Render. The busy flag and lastSnapshot are shared state. SetBusy and Render both end
 * in ApplyActionAvailability, so the buttons always reflect both. Closing the window cancels the
 * stop token, which ends any pending awaits.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace drariZa;

public partial class WindowsAccessSetupWindow : Window
{
    /// <summary>
    /// These static brushes are shared by every instance; Render picks ready, attention or normal
    /// from the snapshot's flags.
    /// </summary>
    private static readonly Brush ReadyBrush =
        new SolidColorBrush(Color.FromRgb(105, 232, 170));
    private static readonly Brush AttentionBrush =
        new SolidColorBrush(Color.FromRgb(245, 198, 107));
    private static readonly Brush NormalBrush =
        new SolidColorBrush(Color.FromRgb(238, 247, 255));
    private readonly WindowsAccessEnrollmentOwner enrollmentOwner;
    private readonly IWindowsRdpSettingsLauncher settingsLauncher;
    /// <summary>
    /// Every awaited call receives this token, and the Closed handler cancels it. The handlers
    /// swallow OperationCanceledException only when this token caused it.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// SetBusy sets this around each async operation, and each entry point returns early while it
    /// is true, so a refresh and an enrollment never overlap.
    /// </summary>
    private bool busy;
    /// <summary>
    /// This is set only after the settings launcher succeeds. The next Activated event clears it
    /// and refreshes once.
    /// </summary>
    private bool settingsOpened;
    /// <summary>
    /// This stays null until the first Render, so both action buttons remain disabled until a
    /// snapshot arrives.
    /// </summary>
    private WindowsAccessSetupSnapshot? lastSnapshot;

    public WindowsAccessSetupWindow(Window owner)
        : this(owner,
            WindowsAccessEnrollmentOwner.CreateForCurrentUser(),
            new WindowsRdpSettingsLauncher())
    {
    }

    internal WindowsAccessSetupWindow(
        Window owner,
        WindowsAccessEnrollmentOwner enrollmentOwner,
        IWindowsRdpSettingsLauncher settingsLauncher)
    {
        this.enrollmentOwner = enrollmentOwner ?? throw new ArgumentNullException(nameof(enrollmentOwner));
        this.settingsLauncher = settingsLauncher ?? throw new ArgumentNullException(nameof(settingsLauncher));
        InitializeComponent();
        Owner = owner ?? throw new ArgumentNullException(nameof(owner));
        Activated += Window_Activated;
        // Cancelling here makes any in-flight inspect, enroll or activation delay end without
        // touching the closed window.
        Closed += (_, _) => stop.Cancel();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private async void EnrollButton_Click(object sender, RoutedEventArgs e)
    {
        if (busy)
        {
            return;
        }
        var confirmed = AppDialog.Choice(
            this,
            WindowsAccessSetupStrings.ConfirmTitle,
            WindowsAccessSetupStrings.ConfirmMessage,
            WindowsAccessSetupStrings.ConfirmButton,
            "",
            WindowsAccessSetupStrings.CancelButton);
        // Any dialog result other than Primary leaves the window unchanged.
        if (confirmed != AppDialogChoice.Primary)
        {
            return;
        }

        SetBusy(true);
        try
        {
            var snapshot = await enrollmentOwner.ConfirmAndEnrollAsync(true, stop.Token);
            // Render runs even when enrollment did not succeed, so the banners show the new state;
            // the success dialog appears only when Enrolled is true.
            Render(snapshot);
            if (snapshot.Enrolled)
            {
                AppDialog.Info(this, WindowsAccessSetupStrings.EnrollmentSuccessTitle,
                    WindowsAccessSetupStrings.EnrollmentSuccessMessage);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // Закрытое окно не должно получать последующий UI-результат.
        }
        finally
        {
            // This re-enables the buttons after success, cancellation or an exception; exceptions
            // other than a cancellation escape this async void handler.
            SetBusy(false);
        }
    }

    private void OpenSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (busy)
        {
            return;
        }
        try
        {
            settingsLauncher.Open();
            // If Open throws, the flag stays false, a warning is shown, and no refresh happens
            // when the user returns.
            settingsOpened = true;
            SettingsHintBlock.Visibility = Visibility.Visible;
        }
        catch
        {
            AppDialog.Warning(this, WindowsAccessSetupStrings.ErrorTitle,
                WindowsAccessSetupStrings.SettingsError);
        }
    }

    private async void Window_Activated(object? sender, EventArgs e)
    {
        if (!settingsOpened || busy || !IsLoaded)
        {
            return;
        }
        // The flag is cleared before the delay so that repeated activations during the wait do not
        // schedule further refreshes.
        settingsOpened = false;
        try
        {
            // Closing the window during this 500 ms wait cancels it, and the refresh is skipped.
            await Task.Delay(TimeSpan.FromMilliseconds(500), stop.Token);
            await RefreshAsync();
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // Окно закрыто: refresh больше не должен запускаться.
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async Task RefreshAsync()
    {
        // A refresh requested while busy, for example by an activation during enrollment, is
        // silently dropped rather than queued.
        if (busy)
        {
            return;
        }
        SetBusy(true);
        try
        {
            var snapshot = await enrollmentOwner.InspectAsync(stop.Token);
            Render(snapshot);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // Окно закрыто: прерванный refresh не должен обновлять баннер.
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void Render(WindowsAccessSetupSnapshot snapshot)
    {
        lastSnapshot = snapshot;
        EnrollmentStatusBlock.Text = WindowsAccessSetupStrings.EnrollmentStatus(snapshot);
        HostStatusBlock.Text = WindowsAccessSetupStrings.HostStatus(snapshot);
        HostChecklistBlock.Text = WindowsAccessSetupStrings.HostChecklist(snapshot);
        // If Enrolled is true the ready brush is used; otherwise CanEnroll true gives attention;
        // if both are false the normal brush is used.
        EnrollmentStatusBlock.Foreground = snapshot.Enrolled ? ReadyBrush
            : snapshot.CanEnroll ? AttentionBrush : NormalBrush;
        HostStatusBlock.Foreground = snapshot.HostReady ? ReadyBrush : AttentionBrush;
        ApplyActionAvailability();
    }

    private void SetBusy(bool value)
    {
        busy = value;
        RefreshButton.IsEnabled = !value;
        ApplyActionAvailability();
    }

    private void ApplyActionAvailability()
    {
        // The comparison with true treats a missing snapshot as false, so both buttons stay off
        // before the first Render.
        EnrollButton.IsEnabled = !busy && lastSnapshot?.CanEnroll == true;
        OpenSettingsButton.IsEnabled = !busy
            && lastSnapshot?.CanOpenWindowsSettings == true;
    }
}
