/*
 * Outcome of one access check: pass flag, user message, external IP on success and raw details.
 */
using System.Windows;
using System.Windows.Controls;

namespace drariZa;

public sealed class DeviceHealthResult
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    public string? Ip { get; set; }
    public string? Details { get; set; }
}
