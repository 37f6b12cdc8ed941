using System.Security.Cryptography;
using System.Text;

namespace drariZa;

// Access tokens in settings.json are DPAPI-protected for the current Windows user.
public static class TokenProtector
{
    public static string Protect(string? token)
    {
        if (string.IsNullOrEmpty(token))
            return "";
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(bytes);
    }

    public static string Unprotect(string? protectedToken)
    {
        if (string.IsNullOrWhiteSpace(protectedToken))
            return "";
        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedToken), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return "";
        }
    }
}
