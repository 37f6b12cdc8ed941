using System.Text.Json;
using Xunit;

namespace drariZa.Tests.Xray;

public class VlessXrayConfigTests
{
    internal const string RealityLink =
        "vless://0b4b2a3c-1111-2222-3333-444455556666@vpn.example.net:443?type=tcp&security=reality&flow=xtls-rprx-vision" +
        "&sni=www.microsoft.com&fp=firefox&pbk=PubKey_123&sid=ab12#%D0%93%D0%B5%D1%80%D0%BC%D0%B0%D0%BD%D0%B8%D1%8F";

    internal const string XhttpLink =
        "vless://7d1e@203.0.113.7:8443/?type=xhttp&security=reality&flow=xtls-rprx-vision&sni=cdn.example&pbk=K9&sid=01" +
        "&path=%2Fxh&host=front.example&mode=packet-up&extra=%7B%22xPaddingBytes%22%3A%22100-1000%22%2C%22noGRPCHeader%22%3Atrue%7D#xh";

    [Fact]
    public void ParsesRealityTlsAndXhttpLinks()
    {
        var parser = new VlessLinkParser();

        var reality = parser.Parse(RealityLink)!;
        Assert.Equal(("0b4b2a3c-1111-2222-3333-444455556666", "vpn.example.net", 443), (reality.Id, reality.Address, reality.Port));
        Assert.Equal(("tcp", "reality", "xtls-rprx-vision"), (reality.Type, reality.Security, reality.Flow));
        Assert.Equal(("www.microsoft.com", "firefox", "PubKey_123", "ab12"), (reality.Sni, reality.Fingerprint, reality.PublicKey, reality.ShortId));
        Assert.Equal("Германия", reality.Name);

        var tls = parser.Parse("vless://u1@10.1.2.3:2053?security=tls&type=raw&sni=tls.example&fp=safari")!;
        Assert.Equal(("tls", "raw", "tls.example", "safari"), (tls.Security, tls.Type, tls.Sni, tls.Fingerprint));
        Assert.True(tls.IsTcp);
        Assert.Equal(("VPN", "", ""), (tls.Name, tls.PublicKey, tls.Flow));

        var xhttp = parser.Parse(XhttpLink)!;
        Assert.True(xhttp.IsXHttp);
        Assert.Equal(("/xh", "front.example", "packet-up"), (xhttp.Path, xhttp.Host, xhttp.Mode));
        Assert.Equal("{\"xPaddingBytes\":\"100-1000\",\"noGRPCHeader\":true}", xhttp.Extra);
    }

    [Theory]
    [InlineData("vmess://abc@host:443")]
    [InlineData("vless://host.example:443?security=reality")]
    [InlineData("vless://id@host:99999")]
    public void MalformedLinkGivesNull(string link) => Assert.Null(new VlessLinkParser().Parse(link));

    [Fact]
    public void ParseManyKeepsOnlyGoodLinksFromPastedText()
    {
        var text = "Профили:\r\n" + RealityLink + "\n  vless://broken \t" + XhttpLink + " конец";
        var profiles = new VlessLinkParser().ParseMany(text);
        Assert.Equal(new[] { "vpn.example.net", "203.0.113.7" }, profiles.Select(p => p.Address));
    }

    [Fact]
    public void FactoryBuildsXrayConfigFromParsedProfiles()
    {
        var parser = new VlessLinkParser();
        var xhttp = parser.Parse(XhttpLink)!;
        xhttp.RouteAddress = "198.51.100.9";

        using var doc = JsonDocument.Parse(XrayConfigFactory.Build(xhttp));
        var root = doc.RootElement;
        Assert.Equal(10808, root.GetProperty("inbounds")[0].GetProperty("port").GetInt32());
        var proxy = root.GetProperty("outbounds")[0];
        var vnext = proxy.GetProperty("settings").GetProperty("vnext")[0];
        Assert.Equal(("203.0.113.7", 8443), (vnext.GetProperty("address").GetString(), vnext.GetProperty("port").GetInt32()));
        Assert.False(vnext.GetProperty("users")[0].TryGetProperty("flow", out _));
        var stream = proxy.GetProperty("streamSettings");
        Assert.Equal("xhttp", stream.GetProperty("network").GetString());
        Assert.Equal("K9", stream.GetProperty("realitySettings").GetProperty("publicKey").GetString());
        var xh = stream.GetProperty("xhttpSettings");
        Assert.Equal(("/xh", "front.example", "packet-up"), (xh.GetProperty("path").GetString(), xh.GetProperty("host").GetString(), xh.GetProperty("mode").GetString()));
        Assert.Equal("100-1000", xh.GetProperty("xPaddingBytes").GetString());
        Assert.True(xh.GetProperty("noGRPCHeader").GetBoolean());

        var rules = root.GetProperty("routing").GetProperty("rules");
        Assert.Contains("domain:drariza.example", rules[0].GetProperty("domain").EnumerateArray().Select(d => d.GetString()));
        Assert.Equal("direct", rules[0].GetProperty("outboundTag").GetString());
        Assert.Equal("198.51.100.9/32", rules[4].GetProperty("ip")[0].GetString());

        using var reality = JsonDocument.Parse(XrayConfigFactory.Build(parser.Parse(RealityLink)!, 20555));
        var realityProxy = reality.RootElement.GetProperty("outbounds")[0];
        Assert.Equal("xtls-rprx-vision", realityProxy.GetProperty("settings").GetProperty("vnext")[0].GetProperty("users")[0].GetProperty("flow").GetString());
        Assert.Equal("tcp", realityProxy.GetProperty("streamSettings").GetProperty("network").GetString());
        Assert.Equal(20555, reality.RootElement.GetProperty("inbounds")[0].GetProperty("port").GetInt32());
    }

    [Fact]
    public void HealthCheckRefusesBadLinkAndNeedsXrayBinary()
    {
        var bad = DeviceHealthChecker.CheckAsync("vless://broken").GetAwaiter().GetResult();
        Assert.Equal((false, "Не удалось разобрать VLESS-ссылку."), (bad.Ok, bad.Message));

        var noXray = DeviceHealthChecker.CheckAsync(XhttpLink).GetAwaiter().GetResult();
        Assert.Equal((false, "Не найден xray.exe."), (noXray.Ok, noXray.Message));
        Assert.EndsWith(Path.Combine("Resources", "xray.exe"), noXray.Details);
    }
}
