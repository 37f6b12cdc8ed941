namespace drariZa;

public static class DeviceDisplayNameGenerator
{
    // A short name for this PC: the computer name, unless Windows generated it (DESKTOP-8F3K2LQ).
    public static string Generate()
    {
        var machine = (Environment.MachineName ?? "").Trim();
        var generated = machine.Length == 0
            || machine.StartsWith("DESKTOP-", StringComparison.OrdinalIgnoreCase)
            || machine.StartsWith("LAPTOP-", StringComparison.OrdinalIgnoreCase)
            || machine.StartsWith("WIN-", StringComparison.OrdinalIgnoreCase);
        var user = (Environment.UserName ?? "").Trim();
        var name = !generated ? machine : user.Length > 0 ? "ПК " + user : "Windows ПК";
        return name.Length > 28 ? name[..28].Trim() : name;
    }
}
