using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using drariZa;
using drariZa.Tests.Access;
using Xunit;

namespace drariZa.Tests.Remote;

public sealed class RemoteSessionTests
{
    private const string Local = "ad_local_0001", Peer = "ad_peer_0002";
    private static readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private static readonly WindowsAccessIdentity Identity = WindowsAccessIdentityTests.Open(Path.Combine(Folder, "identity.bin"));

    private static string Wire(string state, string source, string target, long generation = 0, string rights = "\"screen\",\"control\"") =>
        $$"""{"schema_version":"cybedex_remote_session_v1","session_id":"rs_abcdefghijklmnopqrstuvwxyz","source_access_device_id":"{{source}}","target_access_device_id":"{{target}}","rights":[{{rights}}],"state":"{{state}}","transport_generation":{{generation}},"transport_admitted":false,"transport_admission_cursor":0,"control_approved":true,"host_capture_proved":false,"viewer_first_frame_proved":false,"grant_expires_at":4102444800000,"ice_servers":[]}""";

    private static (HttpStatusCode, string) Remote(string state, string source, string target, long generation = 0) =>
        (HttpStatusCode.OK, $$"""{"remote":{{Wire(state, source, target, generation)}},"cursor":1,"signals":[]}""");

    private static Func<CancellationToken, Task<WindowsRemoteGateway>> Gateway(FakeAccessHandler handler) => _ =>
        Task.FromResult(new WindowsRemoteGateway(() => "token-1", Identity, handler.Api(),
            JsonSerializer.Deserialize<WindowsAccessDevice>(FakeAccessHandler.DeviceJson())!,
            new WindowsRemoteActionSequenceStore(Path.Combine(Folder, "sequences.json"))));

    private static string Intent(FakeAccessHandler handler, string operation) =>
        (string)handler.Requests.Single(request => request.Path.EndsWith("/" + operation)).Body!["action"]!["intent"]!;

    // The service checks each remote-session call: this PC's key over the action's fields in this order.
    private static bool SignedByThisPc(JsonNode body)
    {
        var action = body["action"]!;
        var payload = (string?)body["payload"];
        var canonical = string.Join("\n", "cybedex-remote-device-action-v1", (string?)action["operation"], (string?)action["actor_access_device_id"],
            (string?)action["actor_access_installation_id"], (string?)action["peer_access_device_id"], (string?)action["session_id"],
            (long)action["key_epoch"]!, (long)action["sequence"]!, (long)action["transport_generation"]!, (long)action["observed_at"]!,
            (string?)action["request_id"], (string?)action["intent"],
            payload is null ? "" : WindowsAccessEncoding.EncodeBase64Url(SHA256.HashData(WindowsAccessEncoding.DecodeBase64Url(payload))),
            (ulong)action["cursor"]!);
        return WindowsAccessIdentityTests.Verifies(Identity, Encoding.UTF8.GetBytes(canonical), WindowsAccessEncoding.DecodeBase64Url((string)action["signature"]!));
    }

    private sealed class FakePresentation(bool accept) : IWindowsRemoteHostPresentation, IWindowsRemoteWebRtcPresentation
    {
        public string? AskedFor { get; private set; }

        public Task<bool> ConfirmAsync(WindowsRemoteSessionSnapshot session, string sourceDisplayName, CancellationToken cancellationToken)
        {
            AskedFor = sourceDisplayName;
            return Task.FromResult(accept);
        }

        public Task<IAsyncDisposable?> ShowActiveAsync(WindowsRemoteSessionSnapshot session, string sourceDisplayName, Action stop, CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        public Task<WindowsRemoteConsentDecision> ConfirmWebRtcAsync(WindowsRemoteSessionSnapshot session, string sourceDisplayName, CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        public Task<WindowsRemoteWebRtcWindow> OpenWebRtcAsync(WindowsRemoteSessionSnapshot session, string role, bool controlAllowed, CancellationToken cancellationToken) =>
            throw new NotSupportedException();
    }

    [Theory]
    [InlineData(false, "deny", "\"screen\",\"control\"")]
    [InlineData(true, "accept_screen_control", "\"screen\",\"control\"")]
    [InlineData(true, "accept_screen", "\"screen\"")]
    public async Task HostLoopSendsTheUsersDecisionAndOnAcceptReadsTheOffer(bool accept, string intent, string rights)
    {
        var handler = new FakeAccessHandler((path, _) => path switch
        {
            "/v1/access/remote/sessions/inbox" => (HttpStatusCode.OK, $$"""{"requests":[{{Wire("requested", Peer, Local, 0, rights)}}]}"""),
            "/v1/access/devices" => (HttpStatusCode.OK,
                $$"""{"devices":[{{FakeAccessHandler.DeviceJson().Replace(Local, Peer).Replace("Office PC", "Home PC")}}]}"""),
            "/v1/access/remote/sessions/decision" => Remote(accept ? "accepted" : "denied", Peer, Local),
            _ => Remote("revoked", Peer, Local)
        });
        var presentation = new FakePresentation(accept);

        await new WindowsRemoteHostLoop(Gateway(handler), presentation, presentation).RunOnceAsync(CancellationToken.None);

        Assert.Equal("Home PC", presentation.AskedFor);
        Assert.Equal(intent, Intent(handler, "decision"));
        Assert.Equal(accept, handler.Requests.Any(request => request.Path == "/v1/access/remote/sessions/signals/read"));
        Assert.All(handler.Requests.Where(request => request.Path.StartsWith("/v1/access/remote/")), request => Assert.True(SignedByThisPc(request.Body!)));
    }

    [Fact]
    public async Task WebRtcOwnerRequestsWaitsForAcceptOpensTheViewerAndStops()
    {
        var handler = new FakeAccessHandler((path, _) => path switch
        {
            "/v1/access/remote/sessions/request" => Remote("requested", Local, Peer),
            "/v1/access/remote/sessions/status" => Remote("accepted", Local, Peer),
            "/v1/access/remote/sessions/transport/begin" => Remote("connecting", Local, Peer, 1),
            _ => Remote("revoked", Local, Peer, 1)
        });
        WindowsRemoteSessionSnapshot? viewed = null;
        var owner = new WindowsRemoteWebRtcConnectionOwner(Gateway(handler), (session, _) =>
        {
            viewed = session;
            return Task.CompletedTask;
        }, TimeSpan.FromMilliseconds(10));

        await owner.ConnectAsync(Peer, null);

        Assert.Equal(1, viewed!.TransportGeneration);
        Assert.Equal(["request", "status", "begin", "stop"], handler.Requests.Select(request => request.Path.Split('/')[^1]));
        Assert.Equal("stop", Intent(handler, "stop"));
    }

    [Fact]
    public async Task WebRtcOwnerEndsOnADeniedRequestWithoutOpeningTheViewer()
    {
        var handler = new FakeAccessHandler((path, _) => Remote(path.EndsWith("/request") ? "requested" : "denied", Local, Peer));
        var owner = new WindowsRemoteWebRtcConnectionOwner(Gateway(handler), (_, _) => throw new InvalidOperationException("opened"),
            TimeSpan.FromMilliseconds(10));

        var error = await Assert.ThrowsAsync<WindowsAccessApiException>(() => owner.ConnectAsync(Peer, null));

        Assert.Equal("remote_session_denied", error.Code);
        Assert.DoesNotContain(handler.Requests, request => request.Path.EndsWith("/stop"));
    }
}
