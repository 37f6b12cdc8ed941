using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using drariZa;
using Xunit;

namespace drariZa.Tests.Access;

public sealed class WindowsAccessRuntimeTests
{
    private const long ServerTime = 1_900_000_000_000;
    private static readonly WindowsAccessIdentity Identity =
        WindowsAccessIdentityTests.Open(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "identity.bin"));

    private static FakeAccessHandler Server(string state = "enrolled") => new((path, body) => path switch
    {
        "/v1/access/enrollment/status" => (HttpStatusCode.OK, $$"""{"state":"{{state}}","device":{{FakeAccessHandler.DeviceJson()}}}"""),
        "/v1/access/devices/ad_local_0001/runtime" => (HttpStatusCode.OK,
            $$"""{"device":{{FakeAccessHandler.DeviceJson(revision: 3)}},"online":true,"presence":{"last_seen_at":1,"online_until":2,"sequence":5},"capability_revision":3,"capabilities":[{"name":"rdp_client","revision":3,"observed_at":1,"expires_at":2,"active":true}],"server_time":{{ServerTime}}}"""),
        _ => (HttpStatusCode.OK,
            $$"""{"device":{{FakeAccessHandler.DeviceJson(revision: 4)}},"online":true,"presence":{"last_seen_at":{{ServerTime}},"online_until":{{ServerTime + 60_000}},"sequence":{{body!["sequence"]}}},"capability_revision":4,"capabilities":[],"server_time":{{ServerTime}}}""")
    });

    private static WindowsAccessRuntimeClient Client(FakeAccessHandler handler, string token = "token-1") =>
        new(() => token, Identity, handler.Api(), new WindowsAccessActionCoordinator(),
            [new WindowsRdpClientCapabilitySource(() => true), new WindowsRdpAccessCapabilitySource(new WindowsRdpHostCapabilityProbe(new FakeSignalSource(FakeSignalSource.Ready)))]);

    [Fact]
    public async Task OneRoundPublishesTheObservedCapabilitiesSigned()
    {
        var handler = Server();
        var round = await Client(handler).RunOnceAsync(CancellationToken.None);

        var (path, body) = handler.Requests[^1];
        Assert.Equal("/v1/access/runtime/heartbeat", path);
        var request = body.Deserialize<WindowsAccessRuntimeHeartbeatRequest>()!;
        Assert.Equal(6, request.Sequence);
        Assert.Equal(ServerTime, request.ObservedAtUnixMilliseconds);
        Assert.Equal(4, request.CapabilityRevision);
        Assert.Equal(["rdp_client", "rdp_host"], round.Published);
        Assert.Equal(["rdp_client", "rdp_host"], body!["capabilities"]!.AsArray().Select(c => (string?)c!["name"]));
        Assert.True(WindowsAccessIdentityTests.Verifies(Identity, WindowsAccessApi.BuildRuntimePayload(request),
            WindowsAccessEncoding.DecodeBase64Url(request.Signature)));
        Assert.Equal(new WindowsAccessRuntimeSchedule().HeartbeatDelay(Identity.Descriptor.AccessInstallationId, TimeSpan.FromMinutes(1)), round.Delay);
    }

    [Fact]
    public async Task WithoutTokenOrEnrollmentTheRoundSleepsDormant()
    {
        var dormant = new WindowsAccessRuntimeSchedule().DormantInterval;
        var signedOut = Server();
        Assert.Equal(dormant, (await Client(signedOut, token: "").RunOnceAsync(CancellationToken.None)).Delay);
        Assert.Empty(signedOut.Requests);
        var notEnrolled = Server("not_enrolled");
        var round = await Client(notEnrolled).RunOnceAsync(CancellationToken.None);
        Assert.Equal((dormant, null), (round.Delay, round.Published));
        Assert.Single(notEnrolled.Requests);
    }

    [Fact]
    public void ScheduleSpreadsHeartbeatsAndBacksOffRetries()
    {
        var schedule = new WindowsAccessRuntimeSchedule();
        var id = Identity.Descriptor.AccessInstallationId;
        Assert.InRange(schedule.HeartbeatDelay(id).TotalSeconds, 108, 132);
        Assert.InRange(schedule.HeartbeatDelay(id, TimeSpan.FromSeconds(60)).TotalSeconds, 29.7, 36.3);
        Assert.Equal(schedule.HeartbeatDelay(id), schedule.HeartbeatDelay(id));
        Assert.InRange(schedule.RetryDelay(id, 0).TotalSeconds, 4, 5);
        Assert.InRange(schedule.RetryDelay(id, 2).TotalSeconds, 16, 20);
        Assert.InRange(schedule.RetryDelay(id, 30).TotalSeconds, 96, 120);
        Assert.Throws<ArgumentException>(() => new WindowsAccessRuntimeSchedule(capabilityTtl: TimeSpan.FromMinutes(2)));
    }
}
