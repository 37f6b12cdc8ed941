using System.Net;
using System.Text.Json.Nodes;
using drariZa;
using Xunit;

namespace drariZa.Tests.Access;

public sealed class WindowsAccessEnrollmentTests
{
    private static readonly string IdentityPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "identity.bin");

    private static WindowsAccessEnrollmentOwner Owner(FakeAccessHandler handler, string token = "token-1") =>
        new(() => token, () => "42", WindowsAccessIdentityTests.Open(IdentityPath), handler.Api(),
            new WindowsRdpHostCapabilityProbe(new FakeSignalSource(FakeSignalSource.Ready)),
            new WindowsRdpClientCapabilitySource(() => true));

    [Fact]
    public async Task ConfirmedEnrollmentSignsTheChallengeWithThisPcsKey()
    {
        var handler = new FakeAccessHandler((path, _) => path switch
        {
            "/v1/access/enrollment/status" => (HttpStatusCode.OK, """{"state":"not_enrolled","proposed_display_name":"Office PC"}"""),
            "/v1/access/enrollment/challenge" => (HttpStatusCode.OK, """{"challenge_id":"ch_0123456789","nonce":"nonce_abcdefgh","expires_at":1900000000000}"""),
            _ => (HttpStatusCode.OK, """{"created":true,"device":""" + FakeAccessHandler.DeviceJson() + "}")
        });

        var snapshot = await Owner(handler).ConfirmAndEnrollAsync(true);

        Assert.True(snapshot.Enrolled);
        Assert.Equal("Office PC", snapshot.DeviceName);
        Assert.Equal(["/v1/access/enrollment/status", "/v1/access/enrollment/challenge", "/v1/access/enrollment/complete"], handler.Requests.Select(r => r.Path));
        var identity = WindowsAccessIdentityTests.Open(IdentityPath);
        var status = handler.Requests[0].Body!;
        Assert.Equal(identity.Descriptor.KeyMaterial.Fingerprint, (string?)status["public_key_fingerprint"]);
        var complete = handler.Requests[2].Body!;
        Assert.True((bool)complete["owner_confirmed"]!);
        Assert.Equal(identity.Descriptor.KeyMaterial.PublicKeyBase64, (string?)complete["public_key"]);
        Assert.Equal(["rdp_client", "rdp_host"], complete["capabilities"]!.AsArray().Select(c => (string?)c!["name"]));
        var payload = WindowsAccessApi.BuildChallengePayload(
            new WindowsAccessEnrollmentChallenge { ChallengeId = "ch_0123456789", Nonce = "nonce_abcdefgh", ExpiresAtUnixMilliseconds = 1900000000000 }, "42");
        Assert.True(WindowsAccessIdentityTests.Verifies(identity, payload, WindowsAccessEncoding.DecodeBase64Url((string)complete["signature"]!)));
    }

    [Fact]
    public async Task EveryOutcomeGivesTheWindowASnapshot()
    {
        var calls = new FakeAccessHandler((_, _) => (HttpStatusCode.OK, "{}"));
        var signedOut = await Owner(calls, token: " ").InspectAsync();
        Assert.Equal("authentication_required", signedOut.State);
        Assert.Empty(calls.Requests);
        Assert.True(signedOut.HostReady);

        var down = await Owner(new FakeAccessHandler((_, _) => (HttpStatusCode.ServiceUnavailable, "{}"))).ConfirmAndEnrollAsync(true);
        Assert.Equal(("unavailable", "access_unavailable", false), (down.State, down.ErrorCode, down.CanEnroll));

        var untrusted = await Owner(new FakeAccessHandler((_, _) =>
            (HttpStatusCode.OK, """{"state":"enrolled","device":""" + FakeAccessHandler.DeviceJson("revoked") + "}"))).InspectAsync();
        Assert.False(untrusted.Enrolled);
        Assert.False(untrusted.CanEnroll);
    }

    [Fact]
    public async Task ABaseAddressKeepsItsPath()
    {
        var handler = new FakeAccessHandler((_, _) => (HttpStatusCode.OK, """{"devices":[]}"""));

        await new WindowsAccessApi(new HttpClient(handler), new Uri("https://api.access-service.example/gateway")).ListDevicesAsync("token-1");

        Assert.Equal("/gateway/v1/access/devices", handler.Requests.Single().Path);
    }
}
