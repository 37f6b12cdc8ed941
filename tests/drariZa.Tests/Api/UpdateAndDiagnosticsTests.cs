using System.IO.Compression;
using Xunit;

namespace drariZa.Tests.Api;

public class UpdateAndDiagnosticsTests
{
    [Theory]
    [InlineData(200, """{"ok":true,"latest_version":"v99.0.1","changes":["fix"]}""", true, false)]
    [InlineData(200, """{"ok":true,"latest_version":"CURRENT.0"}""", false, false)]
    [InlineData(503, """{"ok":false,"message":"Сервер обновлений недоступен"}""", false, true)]
    public async Task UpdateCheckComparesVersionsAndNeverThrows(int status, string body, bool available, bool error)
    {
        LoopbackApi.Handle("GET", UpdateChecker.ManifestPath, status, body.Replace("CURRENT", UpdateChecker.CurrentVersion));

        var result = await UpdateChecker.CheckAsync();

        Assert.Equal(available, result.IsUpdateAvailable);
        Assert.Equal(error, !string.IsNullOrWhiteSpace(result.ErrorMessage));
    }

    [Theory]
    [InlineData("link vless://0b5e4c1a-1111-2222-3333-444455556666@1.2.3.4:443?sni=x#RU end", "link vless://*** end")]
    [InlineData("Authorization: Bearer abc.DEF-123", "Authorization: Bearer ***")]
    [InlineData("{\"access_token\":\"s3cr3t\",\"x\":1}", "{\"access_token\":\"***\",\"x\":1}")]
    [InlineData("login password=hunter2&next=1", "login password=***&next=1")]
    [InlineData("Cookie: sid=1; theme=dark", "Cookie: ***")]
    [InlineData("jwt eyJhbGciOi.eyJzdWIiOjF9.c2ln ok", "jwt *** ok")]
    [InlineData("device 0b5e4c1a-1111-2222-3333-444455556666 ok", "device <uuid> ok")]
    public void RedactMasksSecrets(string input, string expected)
        => Assert.Equal(expected, DiagnosticsBundle.Redact(input));

    [Fact]
    public async Task BundleIsARedactedZipWithItsHash()
    {
        var settings = new AppSettings { ClientApiSelectedDeviceId = 3 };
        var profile = new VlessProfile { Name = "0b5e4c1a-1111-2222-3333-444455556666", Address = "h", ClientDeviceId = 3 };

        var bundle = await DiagnosticsBundle.CreateAsync(settings, profile, vpnRunning: true);

        using (var zip = ZipFile.OpenRead(bundle.ZipPath))
        {
            Assert.Contains(zip.Entries, entry => entry.FullName == "network.txt");
            using var reader = new StreamReader(zip.GetEntry("app.txt")!.Open());
            var app = reader.ReadToEnd();
            Assert.Contains("vpn_running=True", app);
            Assert.Contains("profile=<uuid> device_id=3", app);
        }
        File.Delete(bundle.ZipPath);
    }
}
