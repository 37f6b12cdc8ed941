using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using drariZa;
using Xunit;

namespace drariZa.Tests.Rdp;

public sealed class RdpTransportTests
{
    internal const string SessionId = "rs_abcdefghijklmnopqrstuvwxyz";

    internal static WindowsRemoteSessionSnapshot Session(long generation, DateTimeOffset grantExpiresAt) => new(
        SessionId, "ad_local_0001", "ad_target_0002", ["screen", "control"], "connecting", generation,
        false, 0, true, false, false, grantExpiresAt.ToUnixTimeMilliseconds());

    internal static WindowsRemoteDirectAnswer Answer(WindowsRemoteSessionSnapshot session, DateTimeOffset expiresAt, byte[] secret) =>
        new(session.SessionId, session.TransportGeneration, expiresAt, [new(IPAddress.Parse("10.255.255.1"), 47240)], secret);

    static async Task<(TcpClient Client, TcpClient Server)> PairAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        var accept = listener.AcceptTcpClientAsync();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await accept;
        listener.Stop();
        return (client, server);
    }

    static async Task<string> ReadAsync(Stream stream, int count)
    {
        var buffer = new byte[count];
        await stream.ReadExactlyAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        return Encoding.ASCII.GetString(buffer);
    }

    static IWindowsRdpHalfCloseAttempt HalfClose(TcpClient client, CancellationToken token) =>
        WindowsRdpBridgeContract.BeginSynchronousHalfClose(() => client.Client.Shutdown(SocketShutdown.Send), token);

    [Fact]
    public async Task DirectHandshakeAuthenticatesBothSidesAndRefusesAWrongSecret()
    {
        var session = Session(1, DateTimeOffset.UtcNow.AddHours(1));
        var offer = WindowsRemoteDirectOffer.Create(session.SessionId, 1);
        var answer = Answer(session, DateTimeOffset.UtcNow.AddSeconds(90), RandomNumberGenerator.GetBytes(32));
        var (client, server) = await PairAsync();
        await Task.WhenAll(
            WindowsRemoteDirectTransport.AuthenticateClientAsync(client.GetStream(), offer, answer, default),
            WindowsRemoteDirectTransport.AuthenticateHostAsync(server.GetStream(), offer, answer, default));

        var wrong = Answer(session, answer.ExpiresAt, RandomNumberGenerator.GetBytes(32));
        (client, server) = await PairAsync();
        var viewer = WindowsRemoteDirectTransport.AuthenticateClientAsync(client.GetStream(), offer, wrong, default);
        await Assert.ThrowsAsync<CryptographicException>(() =>
            WindowsRemoteDirectTransport.AuthenticateHostAsync(server.GetStream(), offer, answer, default));
        server.Dispose();
        await Assert.ThrowsAnyAsync<IOException>(() => viewer);
    }

    [Fact]
    public async Task DuplexPumpRelaysBothWaysAndCompletesOnBothHalfCloses()
    {
        var (left, leftInner) = await PairAsync();
        var (right, rightInner) = await PairAsync();
        var (leftStream, rightStream) = (left.GetStream(), right.GetStream());
        var pump = new WindowsRdpDuplexPump().RunAsync(leftInner.GetStream(), rightInner.GetStream(),
            token => HalfClose(leftInner, token), token => HalfClose(rightInner, token));

        await leftStream.WriteAsync("ping"u8.ToArray());
        Assert.Equal("ping", await ReadAsync(rightStream, 4));
        await rightStream.WriteAsync("pong"u8.ToArray());
        Assert.Equal("pong", await ReadAsync(leftStream, 4));
        left.Client.Shutdown(SocketShutdown.Send);
        right.Client.Shutdown(SocketShutdown.Send);

        Assert.Equal(WindowsRdpBridgeTermination.Completed, await pump.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(0, await rightStream.ReadAsync(new byte[1]));
    }

    sealed class ReadyHost(int port) : IWindowsRdpHostSignalSource
    {
        public WindowsRdpHostSignals ReadSignals() => new(WindowsRdpSignalState.Yes, WindowsRdpSignalState.Yes,
            WindowsRdpSignalState.Yes, WindowsRdpSignalState.Yes, WindowsRdpSignalState.Yes, WindowsRdpSignalState.Yes,
            WindowsRdpFirewallState.Blocked, port);
    }

    [Fact]
    public async Task HostBridgeCarriesTheDirectStreamToTheLocalRdpServiceUntilRevoked()
    {
        var termService = new TcpListener(IPAddress.Loopback, 0);
        termService.Start();
        _ = Task.Run(async () =>
        {
            using var connection = await termService.AcceptTcpClientAsync();
            var stream = connection.GetStream();
            var buffer = new byte[256];
            int read;
            while ((read = await stream.ReadAsync(buffer)) > 0) await stream.WriteAsync(buffer.AsMemory(0, read));
        });
        var (viewer, hostSide) = await PairAsync();
        var revoked = new TaskCompletionSource<WindowsRdpBridgeTermination>();
        var socket = WindowsRemoteDirectTransport.Own(hostSide, 1, DateTimeOffset.UtcNow.AddHours(1), revoked.Task);
        var readiness = new WindowsRdpHostBridgeReadiness(new ReadyHost(((IPEndPoint)termService.LocalEndpoint).Port), () => true);
        var run = new WindowsRdpHostBridgeOwner(new WindowsRdpLoopbackTcpConnector(), readiness).RunAsync(socket.Session);

        await viewer.GetStream().WriteAsync("frame"u8.ToArray());
        Assert.Equal("frame", await ReadAsync(viewer.GetStream(), 5));
        await Task.WhenAll(socket.FirstRead, socket.FirstWrite).WaitAsync(TimeSpan.FromSeconds(5));

        revoked.SetResult(WindowsRdpBridgeTermination.Revoked);
        Assert.Equal(WindowsRdpBridgeTermination.Revoked, await run.WaitAsync(TimeSpan.FromSeconds(10)));
        termService.Stop();
    }

    /// <summary>mstsc's stand-in: it dials the bridge's loopback endpoint as the launched client would.</summary>
    sealed class LoopbackClient : IWindowsRdpLoopbackSystemClient, IWindowsRdpLoopbackClientStartAttempt, IWindowsRdpLoopbackClientSession,
        IWindowsRdpLoopbackPeerVerifier
    {
        public readonly TcpClient Tcp = new();
        readonly TaskCompletionSource exited = new();
        public Task Completion { get; private set; } = Task.CompletedTask;
        public int ProcessId => 4242;
        Task IWindowsRdpLoopbackClientSession.Completion => exited.Task;

        public IWindowsRdpLoopbackClientStartAttempt BeginLoopback(WindowsRdpLoopbackEndpoint endpoint, CancellationToken cancellationToken = default)
        {
            Completion = Tcp.ConnectAsync(endpoint.Address, endpoint.Port, cancellationToken).AsTask();
            return this;
        }

        public IWindowsRdpLoopbackClientSession TakeSession() => this;
        public bool IsOwnedPeer(WindowsRdpLoopbackEndpoint listener, IPEndPoint acceptedPeer, int nativeProcessId) =>
            nativeProcessId == ProcessId && acceptedPeer.Port == ((IPEndPoint)Tcp.Client.LocalEndPoint!).Port;
        public void Abort() => exited.TrySetResult();
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    [Fact]
    public async Task ClientBridgeJoinsTheLaunchedClientToTheDirectStreamUntilRevoked()
    {
        var (host, viewerSide) = await PairAsync();
        var revoked = new TaskCompletionSource<WindowsRdpBridgeTermination>();
        var socket = WindowsRemoteDirectTransport.Own(viewerSide, 1, DateTimeOffset.UtcNow.AddHours(1), revoked.Task);
        var authorization = new WindowsRdpClientBridgeAuthorization(SessionId, "ad_local_0001", "ad_target_0002",
            "a-home.access.cybedex", 1, DateTimeOffset.UtcNow.AddHours(1), socket.Session);
        var mstsc = new LoopbackClient();
        var run = new WindowsRdpClientBridgeOwner(mstsc, mstsc).LaunchAuthorizedAsync(authorization);

        await Task.WhenAny(mstsc.Completion, Task.Delay(5000));
        await mstsc.Tcp.GetStream().WriteAsync("hello"u8.ToArray());
        Assert.Equal("hello", await ReadAsync(host.GetStream(), 5));
        await host.GetStream().WriteAsync("frame"u8.ToArray());
        Assert.Equal("frame", await ReadAsync(mstsc.Tcp.GetStream(), 5));

        revoked.SetResult(WindowsRdpBridgeTermination.Revoked);
        Assert.Equal(WindowsRdpBridgeTermination.Revoked, await run.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
