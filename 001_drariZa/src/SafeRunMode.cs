/*
 * Decides once, at startup, whether the app must avoid VPN actions. Initialize sets NoVpnActions
 * if the command-line flag is present in any letter case, or if the environment variable holds a
 * truthy value. Until Initialize runs, the property stays false.
 */
namespace drariZa;

internal static class SafeRunMode
{
    private const string NoVpnArgument = "--no-vpn-actions";
    private const string NoVpnEnvironmentVariable = "DRARIZA_WINDOWS_NO_VPN";

    public static bool NoVpnActions { get; private set; }

    public static void Initialize(string[] args)
    {
        NoVpnActions = args.Any(arg => string.Equals(arg, NoVpnArgument, StringComparison.OrdinalIgnoreCase)) ||
                       IsTruthy(Environment.GetEnvironmentVariable(NoVpnEnvironmentVariable));
    }

    /// <summary>
    /// Truthy means 1, true, yes or on, trimmed and case-insensitive. Anything else, including null
    /// or blank, is false.
    /// </summary>
    private static bool IsTruthy(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.Trim();
        return string.Equals(normalized, "1", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, "true", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, "yes", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, "on", StringComparison.OrdinalIgnoreCase);
    }
}
