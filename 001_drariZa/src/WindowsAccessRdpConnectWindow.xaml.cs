/*
 * A WPF dialog that loads a device directory from a connect owner and starts a remote desktop
 * connection to the device the user picks. RefreshAsync fills the list, and ConnectButton_Click
 * runs ConnectAsync with a progress reporter that updates the status line. Both share the busy
 * flag and the stop token; the Closed handler cancels that token, and every path checks it after
 * an await so no control is touched once the window has closed. SetBusy and
 * ApplyActionAvailability together keep Connect enabled only while the window is idle and a device
 * is selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace drariZa;

public partial class WindowsAccessRdpConnectWindow : Window
{
    private readonly WindowsAccessRdpConnectOwner connectOwner;
    /// <summary>
    /// Cancelled by the Closed handler; each await path checks it before writing to controls or
    /// clearing busy.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Set only through SetBusy; while true, refresh and connect return at once, so no two
    /// operations overlap.
    /// </summary>
    private bool busy;

    /// <summary>
    /// ReadyBrush marks finished or ready states, AttentionBrush marks states needing the user or
    /// failed results, and NormalBrush marks neutral progress.
    /// </summary>
    private static readonly Brush ReadyBrush = new SolidColorBrush(Color.FromRgb(105, 232, 170));
    private static readonly Brush AttentionBrush = new SolidColorBrush(Color.FromRgb(245, 198, 107));
    private static readonly Brush NormalBrush = new SolidColorBrush(Color.FromRgb(238, 247, 255));

    public WindowsAccessRdpConnectWindow(Window owner)
        : this(owner, WindowsAccessRdpConnectOwner.CreateForCurrentUser())
    {
    }

    internal WindowsAccessRdpConnectWindow(Window owner, WindowsAccessRdpConnectOwner connectOwner)
    {
        this.connectOwner = connectOwner ?? throw new ArgumentNullException(nameof(connectOwner));
        InitializeComponent();
        Owner = owner ?? throw new ArgumentNullException(nameof(owner));
        // Cancelling here lets a pending load or connect finish without publishing stale status or
        // re-enabling controls.
        Closed += (_, _) => stop.Cancel();
        // At construction nothing is selected, so this leaves Connect disabled until a device
        // appears.
        ApplyActionAvailability();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        if (busy)
        {
            return;
        }

        if (DevicesList.SelectedItem is not WindowsAccessRdpDeviceOption selected)
        {
            SetStatus(WindowsAccessRdpConnectStrings.NoSelection, AttentionBrush);
            return;
        }

        SetBusy(true);
        try
        {
            // Progress<T> created on the UI thread posts each stage back to it, so SetStatus runs
            // on the dispatcher; the Ended stage is shown in the ready colour.
            var progress = new Progress<WindowsAccessRdpConnectionStage>(stage =>
            {
                if (!stop.IsCancellationRequested)
                {
                    SetStatus(
                        WindowsAccessRdpConnectStrings.ConnectionStage(stage),
                        stage == WindowsAccessRdpConnectionStage.Ended ? ReadyBrush : NormalBrush);
                }
            });
            var result = await connectOwner.ConnectAsync(selected, progress, stop.Token);
            if (!stop.IsCancellationRequested)
            {
                // Ended shows as ready and Cancelled as neutral; every other result is shown in
                // the attention colour.
                SetStatus(
                    WindowsAccessRdpConnectStrings.ConnectionResult(result),
                    result switch
                    {
                        WindowsAccessRdpConnectResult.Ended => ReadyBrush,
                        WindowsAccessRdpConnectResult.Cancelled => NormalBrush,
                        _ => AttentionBrush
                    });
            }
        }
        finally
        {
            // After the window closes, busy stays true and the controls stay disabled.
            if (!stop.IsCancellationRequested)
            {
                SetBusy(false);
            }
        }
    }

    private void DevicesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyActionAvailability();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async Task RefreshAsync()
    {
        if (busy)
        {
            return;
        }

        SetBusy(true);
        // The list is cleared before loading, so a failed or cancelled load leaves no outdated
        // devices on screen.
        DevicesList.ItemsSource = null;
        SetStatus(WindowsAccessRdpConnectStrings.Loading, NormalBrush);
        try
        {
            var snapshot = await connectOwner.LoadAsync(stop.Token);
            if (stop.IsCancellationRequested)
            {
                return;
            }

            DevicesList.ItemsSource = snapshot.Devices;
            if (snapshot.Devices.Count > 0)
            {
                // Selecting the first device fires SelectionChanged, but busy is still true, so
                // Connect stays disabled until the finally block calls SetBusy(false).
                DevicesList.SelectedIndex = 0;
            }
            // Ready shows as ready; AuthenticationRequired and EnrollmentRequired show in the
            // attention colour; any other state is neutral.
            SetStatus(
                WindowsAccessRdpConnectStrings.DirectoryStatus(snapshot.State),
                snapshot.State == WindowsAccessRdpDirectoryState.Ready
                    ? ReadyBrush
                    : snapshot.State == WindowsAccessRdpDirectoryState.AuthenticationRequired ||
                      snapshot.State == WindowsAccessRdpDirectoryState.EnrollmentRequired
                        ? AttentionBrush
                        : NormalBrush);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // The window is closing and does not publish a stale directory.
        }
        finally
        {
            if (!stop.IsCancellationRequested)
            {
                SetBusy(false);
            }
        }
    }

    private void SetBusy(bool value)
    {
        busy = value;
        RefreshButton.IsEnabled = !value;
        DevicesList.IsEnabled = !value;
        // Connect is not toggled directly, because it also depends on the current selection.
        ApplyActionAvailability();
    }

    private void ApplyActionAvailability()
    {
        ConnectButton.IsEnabled = !busy && DevicesList.SelectedItem is WindowsAccessRdpDeviceOption;
    }

    private void SetStatus(string value, Brush brush)
    {
        StatusBlock.Text = value;
        StatusBlock.Foreground = brush;
    }
}
