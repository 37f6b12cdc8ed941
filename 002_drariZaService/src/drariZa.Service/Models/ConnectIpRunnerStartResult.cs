namespace drariZa.Service;

public sealed class ConnectIpRunnerStartResult
{
    public bool Ok { get; init; }
    public string ErrorCode { get; init; } = "";
    public string Message { get; init; } = "";
}
