/*
 * Sets up a direct TCP link between two Windows peers on a private IPv4 network, and makes both
 * ends prove they hold the same per-session secret before the socket is handed over. The host side
 * opens a listener on a random port in a fixed range. It publishes an answer that carries its
 * candidate addresses, a fresh 32-byte secret and a short expiry, then accepts and checks peers.
 * The connecting side tries each candidate in turn and runs the matching client handshake. Both
 * sides finish in Own, which wraps the socket in an authenticated stream and exposes first-read
 * and first-write signals.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace drariZa;
/// <summary>
/// Owns one listening socket from Open until a peer authenticates or the host is disposed. The
/// offer and answer it holds supply the values the handshake expects and the key it uses.
/// </summary>
internal sealed class WindowsRemoteDirectHost : IAsyncDisposable {
    /// <summary>
    /// The range is inclusive and spans 20 ports, 47240 through 47259.
    /// </summary>
    internal const int MinimumListenerPort = 47240, MaximumListenerPort = 47259;
    private readonly TcpListener listener;
    private readonly WindowsRemoteDirectOffer offer;
    private readonly WindowsRemoteDirectAnswer answer;
    /// <summary>
    /// This lifetime goes to the authenticated stream. It is set to the session's grant expiry,
    /// which is never earlier than the answer's own expiry.
    /// </summary>
    private readonly DateTimeOffset streamExpiresAt;
    /// <summary>
    /// DisposeAsync sets this to 1 through Interlocked.Exchange, so cleanup runs only once.
    /// </summary>
    private int disposed;
    private WindowsRemoteDirectHost(TcpListener listener, WindowsRemoteDirectOffer offer, WindowsRemoteDirectAnswer answer, DateTimeOffset streamExpiresAt) { this.listener = listener; this.offer = offer; this.answer = answer; this.streamExpiresAt = streamExpiresAt; }
    internal WindowsRemoteDirectAnswer Answer => answer;
    internal static WindowsRemoteDirectHost Open(WindowsRemoteDirectOffer offer, WindowsRemoteSessionSnapshot session, DateTimeOffset now) {
        // An offer whose session id or transport generation differs from the snapshot is rejected
        // before any port is bound.
        if (offer is null || session is null || offer.SessionId != session.SessionId || offer.Generation != session.TransportGeneration) throw new ArgumentException("remote_offer_binding_invalid");
        TcpListener listener = OpenListener();
        // Any failure after the listener has started stops it before the exception is rethrown, so
        // the port isn't left bound.
        try {
            // The candidates advertise the port the listener actually bound, which is read back
            // from its local endpoint.
            var candidates = WindowsRemoteDirectTransport.LocalCandidates(((IPEndPoint)listener.LocalEndpoint).Port);
            byte[] secret = new byte[32]; RandomNumberGenerator.Fill(secret);
            // The answer expires 90 seconds after now in UTC, capped at the grant expiry. For
            // example, a grant that ends in 40 seconds gives a 40-second answer.
            DateTimeOffset expires = now.ToUniversalTime().AddSeconds(90);
            if (expires > session.GrantExpiresAt) expires = session.GrantExpiresAt;
            var result = new WindowsRemoteDirectAnswer(session.SessionId, session.TransportGeneration, expires, candidates, secret);
            // The local secret buffer is wiped once the answer has been built from it.
            // DisposeAsync separately wipes answer.Secret.
            CryptographicOperations.ZeroMemory(secret); return new WindowsRemoteDirectHost(listener, offer, result, session.GrantExpiresAt);
        } catch { listener.Stop(); throw; }
    }
    private static TcpListener OpenListener() {
        // A random starting offset spreads hosts across the range, and the attempts walk forward
        // with wraparound. For example, offset 17 tries 47257, 47258 and 47259, then 47240 up to
        // 47256, so each port is tried once.
        int range = MaximumListenerPort - MinimumListenerPort + 1, offset = RandomNumberGenerator.GetInt32(range);
        Exception? last = null;
        for (int attempt = 0; attempt < range; attempt++) {
            int port = MinimumListenerPort + (offset + attempt) % range;
            var candidate = new TcpListener(IPAddress.Any, port);
            // Exclusive address use stops another socket from binding the same port, and the
            // backlog is 1. If binding fails, that listener is stopped and the next port is tried.
            try { candidate.Server.ExclusiveAddressUse = true; candidate.Start(1); return candidate; } catch (SocketException caught) { last = caught; candidate.Stop(); }
        }
        // This is reached only after all 20 ports have failed. The last socket error is attached
        // as the inner exception.
        throw new IOException("remote_direct_listener_unavailable", last);
    }
    /// <summary>
    /// Accepts connections until one passes the handshake. It makes at most 8 tries, all bounded by
    /// the answer's expiry.
    /// </summary>
    internal async Task<WindowsRemoteAuthenticatedSocket> AcceptAsync(Task<WindowsRdpBridgeTermination> termination, CancellationToken cancellationToken) {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        TimeSpan remaining = answer.ExpiresAt - DateTimeOffset.UtcNow;
        // An answer that has already expired fails at once. Otherwise the linked source cancels
        // when the answer expires or the caller cancels.
        if (remaining <= TimeSpan.Zero) throw new TimeoutException("remote_answer_expired"); timeout.CancelAfter(remaining);
        Exception? last = null;
        for (int attempt = 0; attempt < 8; attempt++) {
            TcpClient? client = null;
            try {
                client = await listener.AcceptTcpClientAsync(timeout.Token); client.NoDelay = true;
                // Only peers with a private IPv4 address get past this check. Any other peer is
                // closed and counts as a failed attempt.
                if (client.Client.RemoteEndPoint is not IPEndPoint endpoint || !WindowsRemoteDirectTransport.IsPrivateIpv4(endpoint.Address))
                    throw new IOException("remote_peer_rejected");
                await WindowsRemoteDirectTransport.AuthenticateHostAsync(client.GetStream(), offer, answer, timeout.Token);
                // The listener stops after the first success, so the host serves a single
                // connection.
                listener.Stop();
                var authenticated = WindowsRemoteDirectTransport.Own(client, answer.Generation, streamExpiresAt, termination);
                // Clearing client hands ownership to the authenticated socket, so the finally
                // block doesn't dispose it.
                client = null;
                return authenticated;
            } catch (Exception caught) when (!timeout.IsCancellationRequested && caught is IOException or SocketException or CryptographicException) {
                last = caught;
            } finally { client?.Dispose(); }
        }
        // After eight failed peers the host gives up, with the last error attached.
        throw new IOException("remote_direct_authentication_failed", last);
    }
    public ValueTask DisposeAsync() {
        // Second and later calls return without doing anything.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return ValueTask.CompletedTask;
        // Stops listening and wipes the shared secret and the offer nonce in place. After this, no
        // handshake can match.
        listener.Stop(); CryptographicOperations.ZeroMemory(answer.Secret); CryptographicOperations.ZeroMemory(offer.Nonce);
        return ValueTask.CompletedTask;
    }
}
internal static class WindowsRemoteDirectTransport {
    /// <summary>
    /// The frame sizes are fixed. The request is 8 magic + 32 session hash + 8 generation + 32
    /// offer nonce + 32 client nonce + 32 MAC = 144 bytes. The response is 8 magic + 32 server
    /// nonce + 32 MAC = 72 bytes.
    /// </summary>
    private const int RequestBytes = 144, ResponseBytes = 72;
    /// <summary>
    /// Each frame starts with one of these eight-byte ASCII tags, which the receiving side compares
    /// in fixed time.
    /// </summary>
    private static readonly byte[] RequestMagic = Encoding.ASCII.GetBytes("SHALRDP1");
    private static readonly byte[] ResponseMagic = Encoding.ASCII.GetBytes("SHALRDA1");
    internal static System.Collections.Generic.IReadOnlyList<WindowsRemoteDirectCandidate> LocalCandidates(int port) {
        var values = NetworkInterface.GetAllNetworkInterfaces()
            .Where(value => value.OperationalStatus == OperationalStatus.Up && value.NetworkInterfaceType != NetworkInterfaceType.Loopback && value.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
            .SelectMany(value => value.GetIPProperties().UnicastAddresses.Select(address => new {
                address.Address, Rank = value.NetworkInterfaceType == NetworkInterfaceType.Ethernet || value.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? 0 : 1
            }))
            .Where(value => IsPrivateIpv4(value.Address)).OrderBy(value => value.Rank).ThenBy(value => value.Address.ToString(), StringComparer.Ordinal)
            .DistinctBy(value => value.Address).Take(16).Select(value => new WindowsRemoteDirectCandidate(value.Address, port)).ToArray();
        // Finding no usable address is an error rather than an empty list, so every answer carries
        // at least one candidate.
        return values.Length == 0 ? throw new IOException("remote_direct_candidate_unavailable") : values;
    }
    /// <summary>
    /// Tries the answer's candidates in order and returns the first one that connects and passes
    /// the client handshake.
    /// </summary>
    internal static async Task<WindowsRemoteAuthenticatedSocket> ConnectAsync(WindowsRemoteDirectOffer offer, WindowsRemoteDirectAnswer answer, DateTimeOffset streamExpiresAt, Task<WindowsRdpBridgeTermination> termination, CancellationToken cancellationToken) {
        if (offer is null || answer is null || offer.SessionId != answer.SessionId || offer.Generation != answer.Generation) throw new ArgumentException("remote_answer_binding_invalid");
        Exception? last = null;
        foreach (var candidate in answer.Candidates) {
            // Caller cancellation stops the walk before another socket is created.
            cancellationToken.ThrowIfCancellationRequested();
            TcpClient? client = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
            try {
                using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                TimeSpan remaining = answer.ExpiresAt - DateTimeOffset.UtcNow;
                // An expired answer throws TimeoutException. The catch filter below doesn't match
                // it, so the walk ends here.
                if (remaining <= TimeSpan.Zero) throw new TimeoutException("remote_answer_expired");
                // Each candidate gets at most 5 seconds, or less if the answer expires sooner. For
                // example, 3 seconds left gives a 3-second attempt.
                attempt.CancelAfter(remaining < TimeSpan.FromSeconds(5) ? remaining : TimeSpan.FromSeconds(5));
                await client.ConnectAsync(candidate.Address, candidate.Port, attempt.Token);
                await AuthenticateClientAsync(client.GetStream(), offer, answer, attempt.Token);
                var authenticated = Own(client, answer.Generation, streamExpiresAt, termination);
                // Ownership passes to the returned socket, and nulling client skips the disposal
                // in the finally block.
                client = null;
                return authenticated;
            } catch (Exception caught) when (caught is SocketException or IOException or OperationCanceledException or CryptographicException) {
                // A per-attempt timeout or a handshake failure moves on to the next candidate.
                // Only cancellation of the caller's token rethrows.
                if (cancellationToken.IsCancellationRequested) throw;
                last = caught;
            } finally { client?.Dispose(); }
        }
        // This is reached when every candidate has failed, or at once if the list is empty.
        throw new IOException("remote_direct_connect_failed", last);
    }
    internal static bool IsPrivateIpv4(IPAddress? address) {
        if (address is null || address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(address)) return false;
        byte[] value = address.GetAddressBytes();
        return value[0] == 10 || (value[0] == 172 && value[1] is >= 16 and <= 31) || (value[0] == 192 && value[1] == 168);
    }
    internal static WindowsRemoteAuthenticatedSocket Own(TcpClient client, long generation, DateTimeOffset expiresAt, Task<WindowsRdpBridgeTermination> termination) {
        // The observer sits directly on the network stream, so the first-read and first-write
        // tasks reflect real traffic.
        var observed = new ObservedStream(client.GetStream());
        // Half-close shuts down only the send direction, and full disposal disposes the TcpClient.
        var stream = new WindowsRdpAuthenticatedStream(observed, generation, expiresAt, termination,
            token => WindowsRdpBridgeContract.BeginSynchronousHalfClose(() => ShutdownSend(client), token), client.Dispose);
        return new WindowsRemoteAuthenticatedSocket(stream, observed.FirstRead, observed.FirstWrite);
    }
    /// <summary>
    /// This is the client side of a mutual handshake. It sends a request whose MAC binds the
    /// session hash, the generation, the offer nonce and a fresh client nonce. It then checks the
    /// host's MAC over the whole request plus the first 40 bytes of the response.
    /// </summary>
    internal static async Task AuthenticateClientAsync(Stream stream, WindowsRemoteDirectOffer offer, WindowsRemoteDirectAnswer answer, CancellationToken cancellationToken) {
        byte[] request = new byte[RequestBytes], response = new byte[ResponseBytes], clientNonce = new byte[32];
        byte[] sessionHash = SHA256.HashData(Encoding.UTF8.GetBytes(offer.SessionId));
        try {
            RandomNumberGenerator.Fill(clientNonce); RequestMagic.CopyTo(request, 0); sessionHash.CopyTo(request, 8);
            BinaryPrimitives.WriteInt64BigEndian(request.AsSpan(40, 8), offer.Generation); offer.Nonce.CopyTo(request, 48); clientNonce.CopyTo(request, 80);
            // The HMAC-SHA256, keyed with the answer secret, covers bytes 0 to 111 and fills bytes
            // 112 to 143.
            byte[] requestMac = HMACSHA256.HashData(answer.Secret, request.AsSpan(0, 112)); requestMac.CopyTo(request, 112);
            CryptographicOperations.ZeroMemory(requestMac); await stream.WriteAsync(request, cancellationToken); await stream.FlushAsync(cancellationToken);
            await ReadExactlyAsync(stream, response, cancellationToken);
            // The magic is checked before the MAC, and both failures raise the same message.
            if (!CryptographicOperations.FixedTimeEquals(response.AsSpan(0, 8), ResponseMagic)) throw new CryptographicException("remote_handshake_response_invalid");
            // The MAC input is 184 bytes: the full 144-byte request followed by the response's
            // magic and server nonce. This ties the reply to this request's client nonce.
            byte[] context = new byte[RequestBytes + 40];
            try {
                request.CopyTo(context, 0); response.AsSpan(0, 40).CopyTo(context.AsSpan(RequestBytes));
                byte[] responseMac = HMACSHA256.HashData(answer.Secret, context);
                // A mismatch means the responder doesn't hold the secret or is answering a
                // different request.
                if (!CryptographicOperations.FixedTimeEquals(responseMac, response.AsSpan(40, 32))) throw new CryptographicException("remote_handshake_response_invalid");
                CryptographicOperations.ZeroMemory(responseMac);
            } finally { CryptographicOperations.ZeroMemory(context); }
        } finally { CryptographicOperations.ZeroMemory(request); CryptographicOperations.ZeroMemory(response); CryptographicOperations.ZeroMemory(clientNonce); CryptographicOperations.ZeroMemory(sessionHash); }
    }
    /// <summary>
    /// This is the host side. It reads the 144-byte request and checks the magic, the session hash,
    /// the generation and the offer nonce, then the MAC. Only after all of that does it send its
    /// own nonce and MAC.
    /// </summary>
    internal static async Task AuthenticateHostAsync(Stream stream, WindowsRemoteDirectOffer offer, WindowsRemoteDirectAnswer answer, CancellationToken cancellationToken) {
        byte[] request = new byte[RequestBytes], response = new byte[ResponseBytes], sessionHash = SHA256.HashData(Encoding.UTF8.GetBytes(offer.SessionId)), serverNonce = new byte[32];
        try {
            await ReadExactlyAsync(stream, request, cancellationToken);
            // The byte fields are compared in fixed time, and the generation is read big-endian,
            // the way the client wrote it.
            if (!CryptographicOperations.FixedTimeEquals(request.AsSpan(0, 8), RequestMagic) || !CryptographicOperations.FixedTimeEquals(request.AsSpan(8, 32), sessionHash) ||
                BinaryPrimitives.ReadInt64BigEndian(request.AsSpan(40, 8)) != offer.Generation || !CryptographicOperations.FixedTimeEquals(request.AsSpan(48, 32), offer.Nonce))
                throw new CryptographicException("remote_handshake_request_invalid");
            byte[] requestMac = HMACSHA256.HashData(answer.Secret, request.AsSpan(0, 112));
            if (!CryptographicOperations.FixedTimeEquals(requestMac, request.AsSpan(112, 32))) throw new CryptographicException("remote_handshake_request_invalid");
            CryptographicOperations.ZeroMemory(requestMac);
            // A fresh server nonce for every handshake makes each response MAC different, even for
            // a repeated request.
            RandomNumberGenerator.Fill(serverNonce); ResponseMagic.CopyTo(response, 0); serverNonce.CopyTo(response, 8);
            byte[] context = new byte[RequestBytes + 40];
            try {
                request.CopyTo(context, 0); response.AsSpan(0, 40).CopyTo(context.AsSpan(RequestBytes));
                byte[] responseMac = HMACSHA256.HashData(answer.Secret, context); responseMac.CopyTo(response, 40); CryptographicOperations.ZeroMemory(responseMac);
            } finally { CryptographicOperations.ZeroMemory(context); }
            // The response is written only after every check has passed. Any failure throws
            // without sending anything.
            await stream.WriteAsync(response, cancellationToken); await stream.FlushAsync(cancellationToken);
        } finally { CryptographicOperations.ZeroMemory(request); CryptographicOperations.ZeroMemory(response); CryptographicOperations.ZeroMemory(sessionHash); CryptographicOperations.ZeroMemory(serverNonce); }
    }
    /// <summary>
    /// Fills the whole buffer across partial reads. A zero-byte read before the buffer is full
    /// throws EndOfStreamException, which callers catch as an IOException.
    /// </summary>
    private static async Task ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken) {
        int offset = 0;
        while (offset < buffer.Length) {
            int read = await stream.ReadAsync(buffer.AsMemory(offset), cancellationToken);
            if (read == 0) throw new EndOfStreamException("remote_handshake_truncated");
            offset += read;
        }
    }
    private static void ShutdownSend(TcpClient client) {
        // Errors from a socket that is already closed or disposed are ignored, so a late
        // half-close doesn't throw.
        try { client.Client.Shutdown(SocketShutdown.Send); } catch (SocketException) { } catch (ObjectDisposedException) { }
    }
    /// <summary>
    /// A pass-through stream that completes FirstRead on the first read that returns data, and
    /// FirstWrite after the first non-empty write finishes. Later calls leave the tasks as they
    /// are, because TrySetResult has no effect once they are set.
    /// </summary>
    private sealed class ObservedStream : Stream {
        private readonly Stream inner;
        /// <summary>
        /// Continuations run asynchronously, so code awaiting these tasks doesn't run inside the
        /// read or write call that completed them.
        /// </summary>
        private readonly TaskCompletionSource firstRead = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource firstWrite = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal ObservedStream(Stream inner) { this.inner = inner ?? throw new ArgumentNullException(nameof(inner)); }
        internal Task FirstRead => firstRead.Task; internal Task FirstWrite => firstWrite.Task;
        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => inner.CanWrite;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override Task FlushAsync(CancellationToken token) => inner.FlushAsync(token);
        /// <summary>
        /// A zero-byte read, which is end of stream, doesn't count as the first read.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) { int read = inner.Read(buffer, offset, count); if (read > 0) firstRead.TrySetResult(); return read; }
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) { int read = await inner.ReadAsync(buffer, cancellationToken); if (read > 0) firstRead.TrySetResult(); return read; }
        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) { int read = await inner.ReadAsync(buffer, offset, count, cancellationToken); if (read > 0) firstRead.TrySetResult(); return read; }
        public override void Write(byte[] buffer, int offset, int count) { inner.Write(buffer, offset, count); if (count > 0) firstWrite.TrySetResult(); }
        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) { await inner.WriteAsync(buffer, cancellationToken); if (buffer.Length > 0) firstWrite.TrySetResult(); }
        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) { await inner.WriteAsync(buffer, offset, count, cancellationToken); if (count > 0) firstWrite.TrySetResult(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        /// <summary>
        /// Disposing the observer also disposes the wrapped network stream.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
        public override async ValueTask DisposeAsync() { await inner.DisposeAsync(); GC.SuppressFinalize(this); }
    }
}
