using System.Buffers.Text;
using System.Text;
using System.Text.RegularExpressions;

namespace drariZa;

public static class WindowsAccessEncoding
{
    private static readonly Regex Alphabet = new("^[A-Za-z0-9_-]*$", RegexOptions.CultureInvariant);

    public static string EncodeBase64Url(byte[] value) =>
        Base64Url.EncodeToString(value ?? throw new ArgumentNullException(nameof(value)));

    /// <summary>Unpadded base64url only, with canonical trailing bits.</summary>
    public static byte[] DecodeBase64Url(string value)
    {
        if (value is null) throw new ArgumentNullException(nameof(value));
        if (!Alphabet.IsMatch(value) || value.Length % 4 == 1) throw new FormatException("access_base64url_invalid");
        var bytes = Base64Url.DecodeFromChars(value);
        if (!string.Equals(EncodeBase64Url(bytes), value, StringComparison.Ordinal)) throw new FormatException("access_base64url_invalid");
        return bytes;
    }
}

public static class WindowsAccessContract
{
    private static readonly Regex IdPattern = new("^[A-Za-z0-9_-]{8,128}$", RegexOptions.CultureInvariant);
    private static readonly Regex CodePattern = new("^[a-z][a-z0-9]*(?:_[a-z0-9]+)*$", RegexOptions.CultureInvariant);
    private static readonly Regex CapabilityPattern = new("^[a-z][a-z0-9]*(?:_[a-z0-9]+)*$", RegexOptions.CultureInvariant);
    private static readonly Regex TokenPattern = new("^[\\x21-\\x7E]{1,8192}$", RegexOptions.CultureInvariant);
    private static readonly Regex AccountPattern = new("^[A-Za-z0-9_-]{1,128}$", RegexOptions.CultureInvariant);
    private const int DisplayNameMaxLength = 64;

    public static string RequireAccessDeviceId(string value) =>
        Require(value, IdPattern, "access_device_id_invalid");

    public static string RequireBearerToken(string? value)
    {
        var token = (value ?? "").Trim();
        if (!TokenPattern.IsMatch(token)) throw new WindowsAccessApiException(null, "authentication_required");
        return token;
    }

    public static string RequireErrorCode(string value)
    {
        if (value is null || value.Length > 128 || !CodePattern.IsMatch(value)) throw new ArgumentException("access_error_code_invalid", nameof(value));
        return value;
    }

    public static string RequireCapabilityName(string value)
    {
        if (value is null || value.Length > 64 || !CapabilityPattern.IsMatch(value)) throw new ArgumentException("access_capability_name_invalid", nameof(value));
        return value;
    }

    public static string RequireAccountUserId(string value) =>
        Require(value, AccountPattern, "access_account_user_id_invalid");

    public static string RequireText(string value, string code)
    {
        var text = (value ?? "").Trim();
        if (text.Length == 0 || text.Any(char.IsControl)) throw new ArgumentException(code, nameof(value));
        return text;
    }

    public static string RequireBase64Url(string value, int bytes, string code)
    {
        try
        {
            var decoded = WindowsAccessEncoding.DecodeBase64Url(value);
            if (decoded.Length == bytes) return value;
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException)
        {
        }
        throw new ArgumentException(code, nameof(value));
    }

    public static string RequireWindowsPlatform(string value) =>
        value == "windows" ? value : throw new ArgumentException("access_platform_invalid", nameof(value));

    public static string RequireDesktopClass(string value) =>
        value == "desktop" ? value : throw new ArgumentException("access_device_class_invalid", nameof(value));

    public static string RequireEnrollmentState(string value) =>
        value is "enrolled" or "not_enrolled" ? value : throw new WindowsAccessApiException(null, "access_enrollment_state_invalid");

    /// <summary>Trims, drops control characters, folds whitespace runs and caps the length.</summary>
    public static string NormalizeDisplayName(string value, bool requireValue = false)
    {
        var builder = new StringBuilder();
        foreach (var ch in (value ?? "").Trim())
        {
            if (char.IsControl(ch)) continue;
            if (char.IsWhiteSpace(ch))
            {
                if (builder.Length > 0 && builder[^1] != ' ') builder.Append(' ');
                continue;
            }
            builder.Append(ch);
        }
        var name = builder.ToString().Trim();
        if (name.Length > DisplayNameMaxLength)
            name = name[..(char.IsHighSurrogate(name[DisplayNameMaxLength - 1]) ? DisplayNameMaxLength - 1 : DisplayNameMaxLength)].TrimEnd();
        if (requireValue && name.Length == 0) throw new ArgumentException("access_display_name_invalid", nameof(value));
        return name;
    }

    public static void ValidateChallenge(WindowsAccessEnrollmentChallenge challenge)
    {
        if (challenge is null || !IdPattern.IsMatch(challenge.ChallengeId ?? "") ||
            !IdPattern.IsMatch(challenge.Nonce ?? "") || challenge.ExpiresAtUnixMilliseconds <= 0)
            throw new WindowsAccessApiException(null, "access_challenge_invalid");
    }

    /// <summary>This PC's own record: a Windows desktop.</summary>
    public static void ValidateDevice(WindowsAccessDevice device)
    {
        ValidateDirectoryDevice(device);
        if (device.Platform != "windows" || device.DeviceClass != "desktop")
            throw new WindowsAccessApiException(null, "access_device_response_invalid");
    }

    /// <summary>Any listed device: Windows desktops and Android phones or tablets.</summary>
    public static void ValidateDirectoryDevice(WindowsAccessDevice device)
    {
        if (device is null || !IdPattern.IsMatch(device.AccessDeviceId ?? "") ||
            NormalizeDisplayName(device.DisplayName).Length == 0 ||
            !(device.Platform == "windows" && device.DeviceClass == "desktop" ||
              device.Platform == "android" && device.DeviceClass is "phone" or "tablet") ||
            !CodePattern.IsMatch(device.TrustState ?? "") ||
            device.KeyEpoch <= 0 || device.CapabilityRevision < 0 || device.PathRevision < 0 ||
            device.LastSeenAtUnixMilliseconds < 0 || device.CreatedAtUnixMilliseconds < 0 || device.UpdatedAtUnixMilliseconds < 0)
            throw new WindowsAccessApiException(null, "access_device_response_invalid");
    }

    private static string Require(string value, Regex pattern, string code)
    {
        var normalized = (value ?? "").Trim();
        if (!string.Equals(normalized, value, StringComparison.Ordinal) || !pattern.IsMatch(normalized))
            throw new ArgumentException(code, nameof(value));
        return normalized;
    }
}
