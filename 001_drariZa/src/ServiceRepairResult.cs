/*
 * A result object holding launch flags and a user-facing message.
 */
namespace drariZa;

public sealed class ServiceRepairResult
{
    public bool Started { get; set; }
    public bool ElevatedRepairLaunched { get; set; }
    public string Message { get; set; } = "";
}
