/*
 * Two small Windows helpers. One opens the Remote Desktop page of the Settings app through the
 * shell. The other reports whether a native RDP client is available, as a capability observation.
 */
#pragma warning disable CA1416

using System;
using System.Diagnostics;

namespace drariZa;

public sealed class WindowsRdpSettingsLauncher : IWindowsRdpSettingsLauncher
{
    public const string SettingsUri = "ms-settings:remotedesktop";

    public void Open()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("rdp_settings_windows_required");
        }

        // UseShellExecute lets the ms-settings URI open through its shell association; the
        // returned Process, which may be null, is disposed at once without waiting.
        Process.Start(new ProcessStartInfo
        {
            FileName = SettingsUri,
            UseShellExecute = true
        })?.Dispose();
    }
}

public sealed class WindowsRdpClientCapabilitySource : IWindowsAccessCapabilitySource
{
    public const string CapabilityName = "rdp_client";

    private readonly Func<bool> available;

    public WindowsRdpClientCapabilitySource(Func<bool>? available = null)
    {
        // A null delegate falls back to the native client check in WindowsRdpSystemClientLauncher.
        this.available = available ?? WindowsRdpSystemClientLauncher.IsNativeClientAvailable;
    }

    public WindowsAccessCapabilityObservation Observe()
    {
        // The delegate runs on every Observe call, so availability is never cached.
        var present = available();
        return new WindowsAccessCapabilityObservation(
            present ? [CapabilityName] : [],
            present ? "rdp_client_ready" : "rdp_client_unavailable");
    }
}
