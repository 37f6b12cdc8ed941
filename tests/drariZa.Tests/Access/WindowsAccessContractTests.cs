using drariZa;
using Xunit;

namespace drariZa.Tests.Access;

public sealed class WindowsAccessContractTests
{
    internal static WindowsAccessDevice Device(string id = "ad_local_0001", string platform = "windows", string deviceClass = "desktop") => new()
    {
        AccessDeviceId = id, DisplayName = "Office PC", Platform = platform, DeviceClass = deviceClass,
        TrustState = "trusted", KeyEpoch = 1, CapabilityRevision = 1, CreatedAtUnixMilliseconds = 1, UpdatedAtUnixMilliseconds = 1
    };

    [Fact]
    public void Base64UrlIsUnpaddedAndStrict()
    {
        var bytes = new byte[] { 0xfb, 0xff, 0x01 };
        Assert.Equal("-_8B", WindowsAccessEncoding.EncodeBase64Url(bytes));
        Assert.Equal(bytes, WindowsAccessEncoding.DecodeBase64Url("-_8B"));
        Assert.Equal(new byte[] { 0xff }, WindowsAccessEncoding.DecodeBase64Url("_w"));
        foreach (var bad in new[] { "_w==", "+/8B", "_x", "abcde", " -_8B" })
            Assert.Throws<FormatException>(() => WindowsAccessEncoding.DecodeBase64Url(bad));
    }

    [Fact]
    public void ValidatorsRejectMalformedValues()
    {
        Assert.Equal("authentication_required", Assert.Throws<WindowsAccessApiException>(() => WindowsAccessContract.RequireBearerToken("  ")).Code);
        Assert.Equal("tok", WindowsAccessContract.RequireBearerToken(" tok "));
        Assert.Throws<ArgumentException>(() => WindowsAccessContract.RequireAccessDeviceId(" ad_local_0001"));
        Assert.Throws<ArgumentException>(() => WindowsAccessContract.RequireAccessDeviceId("ad/../x1"));
        Assert.Throws<ArgumentException>(() => WindowsAccessContract.RequireErrorCode("Bad Code"));
        Assert.Throws<ArgumentException>(() => WindowsAccessContract.RequireCapabilityName("rdp__host"));
        Assert.Throws<ArgumentException>(() => WindowsAccessContract.RequireBase64Url(WindowsAccessEncoding.EncodeBase64Url(new byte[63]), 64, "access_signature_invalid"));
        Assert.Throws<ArgumentException>(() => WindowsAccessContract.NormalizeDisplayName(" \t ", requireValue: true));
        Assert.Equal("Office PC", WindowsAccessContract.NormalizeDisplayName("  Office\r\n  PC "));
        Assert.Equal(64, WindowsAccessContract.NormalizeDisplayName(new string('x', 100)).Length);
        Assert.Throws<WindowsAccessApiException>(() => WindowsAccessContract.ValidateChallenge(new() { ChallengeId = "ch_0000001", Nonce = "nonce_0000001", ExpiresAtUnixMilliseconds = 0 }));

        WindowsAccessContract.ValidateDirectoryDevice(Device(platform: "android", deviceClass: "phone"));
        Assert.Throws<WindowsAccessApiException>(() => WindowsAccessContract.ValidateDevice(Device(platform: "android", deviceClass: "phone")));
        Assert.Throws<WindowsAccessApiException>(() => WindowsAccessContract.ValidateDirectoryDevice(Device(platform: "android", deviceClass: "desktop")));
        var stale = Device();
        stale.KeyEpoch = 0;
        Assert.Throws<WindowsAccessApiException>(() => WindowsAccessContract.ValidateDevice(stale));
    }

    [Fact]
    public void EveryErrorCodeLiteralInTheAppIsAccepted()
    {
        var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../001_drariZa/src"));
        var codes = Directory.EnumerateFiles(root, "*.cs", SearchOption.AllDirectories)
            .SelectMany(file => System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(file),
                "(?:WindowsAccessApiException\\([^,]*,\\s*|WindowsAccessCapabilityObservation\\([^;]*?)\"([a-z0-9_]+)\"")
                .Select(match => match.Groups[1].Value))
            .Distinct().ToArray();
        Assert.NotEmpty(codes);
        foreach (var code in codes) Assert.Equal(code, WindowsAccessContract.RequireErrorCode(code));
    }
}
