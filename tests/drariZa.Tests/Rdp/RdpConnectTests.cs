using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using drariZa;
using drariZa.Tests.Access;
using Xunit;

namespace drariZa.Tests.Rdp;

public sealed class RdpConnectTests
{
    const string Local = "ad_local_0001", Target = "ad_target_0002";

    /// <summary>The access API over AccessFakes' handler: each path answers what its route returns.</summary>
    sealed class FakeAccessApi
    {
        public readonly Dictionary<string, Func<JsonNode?, (int Status, object Body)>> Routes = new();
        public readonly FakeAccessHandler Handler;
        public List<(string Path, JsonNode? Body)> Calls => Handler.Requests;

        public FakeAccessApi() => Handler = new((path, body) =>
        {
            var (status, value) = Routes.TryGetValue(path, out var route) ? route(body) : (404, new { error = "not_found" });
            return ((HttpStatusCode)status, JsonSerializer.Serialize(value));
        });
    }

    static WindowsAccessDevice Device(string id, string name = "Office PC", string platform = "windows", string deviceClass = "desktop", string trust = "trusted")
    {
        var device = WindowsAccessContractTests.Device(id, platform, deviceClass);
        device.DisplayName = name;
        device.TrustState = trust;
        return device;
    }

    static WindowsAccessIdentity NewIdentity() =>
        WindowsAccessIdentityTests.Open(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "identity.bin"));

    static WindowsAccessRdpConnectOwner ConnectOwner(FakeAccessApi fake, string token, WindowsAccessIdentity identity, WindowsAccessRdpConnectDelegate? connect = null) =>
        new(() => token, identity, new WindowsAccessRdpDirectoryClient(fake.Handler.Api()),
            connect ?? ((_, _, _) => Task.CompletedTask));

    static void Enrolled(FakeAccessApi fake, params WindowsAccessDevice[] devices)
    {
        fake.Routes["/v1/access/enrollment/status"] = _ => (200, new { state = "enrolled", device = Device(Local) });
        fake.Routes["/v1/access/devices"] = _ => (200, new { devices });
    }

    [Fact]
    public async Task DirectoryListsOtherTrustedDevicesOnlyForAnEnrolledSignedInPc()
    {
        var identity = NewIdentity();
        var fake = new FakeAccessApi();
        Enrolled(fake, Device(Local), Device(Target, "Zeta PC"), Device("ad_tablet_0003", "Alpha tab", "android", "tablet"),
            Device("ad_revoked_0004", "Old PC", trust: "revoked"));
        var ready = await ConnectOwner(fake, "token", identity).LoadAsync();
        Assert.Equal(WindowsAccessRdpDirectoryState.Ready, ready.State);
        Assert.Equal(["Alpha tab", "Zeta PC"], ready.Devices.Select(value => value.DisplayName));

        fake.Routes["/v1/access/enrollment/status"] = _ => (200, new { state = "not_enrolled" });
        Assert.Equal(WindowsAccessRdpDirectoryState.EnrollmentRequired, (await ConnectOwner(fake, "token", identity).LoadAsync()).State);

        var calls = fake.Calls.Count;
        Assert.Equal(WindowsAccessRdpDirectoryState.AuthenticationRequired, (await ConnectOwner(fake, " ", identity).LoadAsync()).State);
        Assert.Equal(calls, fake.Calls.Count);
    }

    static object Remote(string state, long generation = 0, ulong admission = 0) => new
    {
        schema_version = "cybedex_remote_session_v1", session_id = RdpTransportTests.SessionId,
        source_access_device_id = Local, target_access_device_id = Target, rights = new[] { "screen", "control" },
        state, transport_generation = generation, transport_admitted = admission != 0, transport_admission_cursor = admission,
        control_approved = true, grant_expires_at = DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeMilliseconds()
    };

    /// <summary>An access API that issues the RDP grant and walks a remote session up to the host's answer.</summary>
    static FakeAccessApi ViewerApi(string fault)
    {
        var fake = new FakeAccessApi();
        Enrolled(fake, Device(Local), Device(Target, "Home PC"));
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        fake.Routes[$"/v1/access/devices/{Local}/runtime"] = _ => (200, new
        {
            device = Device(Local), online = true, capability_revision = 1, server_time = now,
            presence = new { last_seen_at = now, online_until = now + 60_000, sequence = 5 },
            capabilities = new[] { new { name = "rdp_client", revision = 1, observed_at = now - 1000, expires_at = now + 60_000, active = true } }
        });
        var grant = new
        {
            grant_id = "rg_" + new string('a', 32), purpose = "rdp", source_access_device_id = Local, target_access_device_id = Target,
            path = new { mode = "direct", revision = 1, private_name = "a-home.access.cybedex", expires_at = now + 120_000 },
            issued_at = now, expires_at = now + 60_000
        };
        fake.Routes["/v1/access/rdp/grants"] = _ => fault == "host_offline"
            ? (409, new { error = "rdp_host_offline" })
            : (201, new { created = true, grant, grant_token = WindowsAccessEncoding.EncodeBase64Url(new byte[32]) });
        fake.Routes["/v1/access/rdp/grants/redeem"] = _ => (200, new { grant, redeemed_at = now });
        const string remote = "/v1/access/remote/sessions/";
        fake.Routes[remote + "request"] = _ => (200, new { remote = Remote("requested") });
        fake.Routes[remote + "status"] = _ => (200, new { remote = Remote(fault == "denied" ? "denied" : "accepted") });
        fake.Routes[remote + "transport/begin"] = _ => (200, new { remote = Remote("connecting", 1) });
        fake.Routes[remote + "signals/publish"] = _ => (200, new { remote = Remote("connecting", 1), cursor = 7 });
        fake.Routes[remote + "signals/read"] = _ =>
        {
            var answer = RdpTransportTests.Answer(RdpTransportTests.Session(1, DateTimeOffset.UtcNow.AddMinutes(10)),
                DateTimeOffset.UtcNow.AddMilliseconds(500), RandomNumberGenerator.GetBytes(32));
            var signal = new { cursor = 8, generation = 1, from_access_device_id = Target, kind = "answer", payload = WindowsAccessEncoding.EncodeBase64Url(answer.Encode()) };
            return (200, new { remote = Remote("connecting", 1), cursor = 8, signals = new[] { signal } });
        };
        fake.Routes[remote + "transport/admit"] = _ => (200, new { remote = Remote("connecting", 1, 8) });
        fake.Routes[remote + "stop"] = _ => (200, new { remote = Remote("connecting", 1, 8) });
        return fake;
    }

    static async Task<WindowsAccessRdpConnectResult> ConnectAsync(FakeAccessApi fake, string fault, List<WindowsAccessRdpConnectionStage> stages,
        CancellationToken cancellationToken = default)
    {
        var identity = NewIdentity();
        var api = fake.Handler.Api();
        var sequences = new WindowsRemoteActionSequenceStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json"));
        var viewer = new WindowsRemoteRdpConnectionOwner(
            _ => Task.FromResult(new WindowsRemoteGateway(() => "token", identity, api,
                Device(Local, trust: fault == "local_untrusted" ? "revoked" : "trusted"), sequences)),
            new WindowsAccessRdpConnectionOwner(() => "token", identity, api, new WindowsAccessActionCoordinator(), new WindowsRdpClientBridgeOwner()),
            new WindowsRdpClientBridgeOwner(),
            TimeSpan.FromMilliseconds(10));
        var owner = ConnectOwner(fake, "token", identity, viewer.ConnectAsync);
        var target = (await owner.LoadAsync()).Devices.Single();
        return await owner.ConnectAsync(target, new SyncProgress(stages.Add), cancellationToken);
    }

    sealed class SyncProgress(Action<WindowsAccessRdpConnectionStage> report) : IProgress<WindowsAccessRdpConnectionStage>
    {
        public void Report(WindowsAccessRdpConnectionStage value) => report(value);
    }

    [Fact]
    public async Task ViewerRequestsWaitsForConsentOffersAndAdmitsTheHostsAnswer()
    {
        var fake = ViewerApi("");
        var stages = new List<WindowsAccessRdpConnectionStage>();
        // The user closes the window as the answer is admitted, so the answer's private candidate is never dialled.
        using var closed = new CancellationTokenSource();
        var admitRoute = fake.Routes["/v1/access/remote/sessions/transport/admit"];
        fake.Routes["/v1/access/remote/sessions/transport/admit"] = body => { closed.Cancel(); return admitRoute(body); };

        Assert.Equal(WindowsAccessRdpConnectResult.Cancelled, await ConnectAsync(fake, "", stages, closed.Token));

        var remote = fake.Calls.Where(call => call.Path.StartsWith("/v1/access/remote/", StringComparison.Ordinal))
            .Select(call => call.Path[27..]).Distinct().ToArray();
        Assert.Equal(["request", "status", "transport/begin", "signals/publish", "signals/read", "transport/admit", "stop"], remote);
        Assert.Contains(fake.Calls, call => call.Path == "/v1/access/rdp/grants/redeem");
        var offer = fake.Calls.Single(call => call.Path.EndsWith("signals/publish", StringComparison.Ordinal)).Body!;
        Assert.Equal("offer", (string?)offer["action"]!["intent"]);
        var offerWire = JsonNode.Parse(WindowsAccessEncoding.DecodeBase64Url((string)offer["payload"]!))!;
        Assert.Equal(RdpTransportTests.SessionId, (string?)offerWire["session_id"]);
        Assert.Equal(1, (long)offerWire["generation"]!);
        var admit = fake.Calls.Single(call => call.Path.EndsWith("transport/admit", StringComparison.Ordinal)).Body!["action"]!;
        Assert.Equal(8UL, (ulong)admit["cursor"]!);
        Assert.Equal("windows_rdp", (string?)admit["intent"]);
        Assert.Equal([WindowsAccessRdpConnectionStage.Authorizing], stages);
    }

    [Theory]
    [InlineData("host_offline", WindowsAccessRdpConnectResult.DeviceUnavailable)]
    [InlineData("local_untrusted", WindowsAccessRdpConnectResult.DeviceUnavailable)]
    [InlineData("denied", WindowsAccessRdpConnectResult.Failed)]
    public async Task ViewerFailuresMapToTheirResults(string fault, WindowsAccessRdpConnectResult expected)
    {
        var fake = ViewerApi(fault);
        Assert.Equal(expected, await ConnectAsync(fake, fault, []));
        Assert.DoesNotContain(fake.Calls, call => call.Path.EndsWith("transport/begin", StringComparison.Ordinal));
    }
}
