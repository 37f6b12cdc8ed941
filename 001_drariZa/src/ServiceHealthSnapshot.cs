/*
 * Holds the observed state of the Windows service. IsHealthy is derived on every read and requires
 * all of these: the service exists, its status is RUNNING in any case, its image path is accepted,
 * and IPC is reachable.
 */
namespace drariZa;

public sealed class ServiceHealthSnapshot
{
    public bool Exists { get; set; }
    public string Status { get; set; } = "UNKNOWN";
    public string StartType { get; set; } = "UNKNOWN";
    public string ImagePath { get; set; } = "";
    /// <summary>
    /// This defaults to true, so a snapshot where the path was never checked does not fail health
    /// on this field alone.
    /// </summary>
    public bool ImagePathOk { get; set; } = true;
    public bool IpcAvailable { get; set; }
    public bool IsHealthy => Exists && Status.Equals("RUNNING", StringComparison.OrdinalIgnoreCase) && ImagePathOk && IpcAvailable;
    public string Message { get; set; } = "";
}
