/*
 * Models the handshake for a direct remote Windows desktop connection. An offer carries a random
 * 32-byte nonce. An answer carries a 32-byte secret, an expiry and up to 16 address candidates. A
 * third type pairs an authenticated stream with its first read and write tasks. Offers and answers
 * round-trip through snake_case JSON, and each Decode binds the payload to a session snapshot by
 * schema string, session id and transport generation before building the object. Secret arrays are
 * copied on construction and temporary buffers are zeroed in finally blocks, so a caller can wipe
 * an array it passed in without touching the stored copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace drariZa;

/// <summary>
/// The constructor is private, so instances come only from Create or Decode, and both paths enforce
/// a positive generation and a 32-byte nonce.
/// </summary>
internal sealed class WindowsRemoteDirectOffer
{
    /// <summary>
    /// Encode writes this tag and Decode requires it verbatim; a payload carrying any other value
    /// fails with remote_offer_binding_invalid.
    /// </summary>
    private const string Schema = "cybedex_windows_rdp_offer_v1";

    private WindowsRemoteDirectOffer(string sessionId, long generation, byte[] nonce)
    {
        SessionId = WindowsRemoteContract.RequireSessionId(sessionId);
        if (generation <= 0) throw new ArgumentOutOfRangeException(nameof(generation));
        Generation = generation;
        // RequireSecret returns a copy, so the caller's array can be zeroed afterwards without
        // affecting Nonce.
        Nonce = RequireSecret(nonce, "remote_offer_nonce_invalid");
    }

    internal string SessionId { get; }

    internal long Generation { get; }

    internal byte[] Nonce { get; }

    internal static WindowsRemoteDirectOffer Create(string sessionId, long generation)
    {
        var nonce = new byte[32];
        try
        {
            // The constructor copies the fresh nonce, and the finally then wipes the local buffer
            // whether construction succeeded or threw.
            RandomNumberGenerator.Fill(nonce);
            return new WindowsRemoteDirectOffer(sessionId, generation, nonce);
        }
        finally { CryptographicOperations.ZeroMemory(nonce); }
    }

    /// <summary>
    /// The nonce travels as Base64Url text in the JSON, and Decode reverses this with
    /// DecodeBase64Url.
    /// </summary>
    internal byte[] Encode() => JsonSerializer.SerializeToUtf8Bytes(new OfferWire
    {
        Schema = Schema,
        SessionId = SessionId,
        Generation = Generation,
        Nonce = WindowsAccessEncoding.EncodeBase64Url(Nonce)
    });

    internal static WindowsRemoteDirectOffer Decode(
        byte[] payload,
        WindowsRemoteSessionSnapshot session)
    {
        // An empty payload, or one larger than 4096 bytes, is rejected before any JSON parsing.
        if (payload is not { Length: > 0 and <= 4096 } ||
            session is null) throw new InvalidDataException("remote_offer_invalid");
        try
        {
            var wire = JsonSerializer.Deserialize<OfferWire>(payload)
                       ?? throw new JsonException("remote_offer_missing");
            // A well-formed offer for another session or another generation is refused here. The
            // catch filter below does not match this InvalidDataException, so it escapes with
            // remote_offer_binding_invalid rather than remote_offer_invalid.
            if (wire.Schema != Schema || wire.SessionId != session.SessionId ||
                wire.Generation != session.TransportGeneration)
                throw new InvalidDataException("remote_offer_binding_invalid");
            // A nonce of any length other than 32 bytes makes RequireSecret throw
            // ArgumentException, and the catch turns that into remote_offer_invalid.
            var nonce = WindowsAccessEncoding.DecodeBase64Url(wire.Nonce);
            try { return new WindowsRemoteDirectOffer(wire.SessionId, wire.Generation, nonce); }
            finally { CryptographicOperations.ZeroMemory(nonce); }
        }
        catch (Exception e) when (e is JsonException or FormatException or ArgumentException)
        { throw new InvalidDataException("remote_offer_invalid", e); }
    }

    private static byte[] RequireSecret(byte[] value, string code)
    {
        // Null and every length other than exactly 32 throw with the caller's code.
        if (value is not { Length: 32 }) throw new ArgumentException(code);
        return value.ToArray();
    }

    /// <summary>
    /// The empty-string defaults mean a missing schema or session_id field fails the binding
    /// comparison in Decode instead of leaving nulls.
    /// </summary>
    private sealed class OfferWire
    {
        [JsonPropertyName("schema")] public string Schema { get; set; } = "";
        [JsonPropertyName("session_id")] public string SessionId { get; set; } = "";
        [JsonPropertyName("generation")] public long Generation { get; set; }
        [JsonPropertyName("nonce")] public string Nonce { get; set; } = "";
    }
}

internal sealed class WindowsRemoteDirectCandidate
{
    internal WindowsRemoteDirectCandidate(IPAddress address, int port)
    {
        Address = address ?? throw new ArgumentNullException(nameof(address));
        // The address is refused unless WindowsRemoteDirectTransport.IsPrivateIpv4 accepts it, and
        // answer decoding relies on this constructor to reject every other candidate.
        if (!WindowsRemoteDirectTransport.IsPrivateIpv4(address)) throw new ArgumentException("remote_candidate_invalid");
        // Port 0 and values above 65535 are refused. ArgumentOutOfRangeException derives from
        // ArgumentException, so answer decoding wraps this as remote_answer_invalid.
        if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        Port = port;
    }

    internal IPAddress Address { get; }

    internal int Port { get; }
}

internal sealed class WindowsRemoteDirectAnswer
{
    private const string Schema = "cybedex_windows_rdp_answer_v1";

    internal WindowsRemoteDirectAnswer(
        string sessionId,
        long generation,
        DateTimeOffset expiresAt,
        IReadOnlyList<WindowsRemoteDirectCandidate> candidates,
        byte[] secret)
    {
        SessionId = WindowsRemoteContract.RequireSessionId(sessionId);
        if (generation <= 0) throw new ArgumentOutOfRangeException(nameof(generation));
        Generation = generation;
        // Stored in UTC so that Encode's Unix-millisecond value and the comparisons in Decode
        // share one offset.
        ExpiresAt = expiresAt.ToUniversalTime();
        // ToArray snapshots the caller's list, so later changes to that list do not alter
        // Candidates.
        Candidates = candidates?.ToArray() ?? throw new ArgumentNullException(nameof(candidates));
        // Decode counts candidates after removing duplicates. For example, 20 entries that
        // collapse to 10 distinct address:port pairs pass this check.
        if (Candidates.Count == 0 || Candidates.Count > 16)
            throw new ArgumentException("remote_candidates_invalid");
        if (secret is not { Length: 32 }) throw new ArgumentException("remote_secret_invalid");
        Secret = secret.ToArray();
    }

    internal string SessionId { get; }
    internal long Generation { get; }
    internal DateTimeOffset ExpiresAt { get; }
    internal IReadOnlyList<WindowsRemoteDirectCandidate> Candidates { get; }
    internal byte[] Secret { get; }

    /// <summary>
    /// ExpiresAt goes out as Unix milliseconds, which drops sub-millisecond precision, and Secret
    /// is written under the JSON name secret.
    /// </summary>
    internal byte[] Encode() => JsonSerializer.SerializeToUtf8Bytes(new AnswerWire
    {
        Schema = Schema,
        SessionId = SessionId,
        Generation = Generation,
        ExpiresAt = ExpiresAt.ToUnixTimeMilliseconds(),
        EncodedKey = WindowsAccessEncoding.EncodeBase64Url(Secret),
        Candidates = Candidates.Select(value => new CandidateWire
        {
            Address = value.Address.ToString(),
            Port = value.Port
        }).ToList()
    });

    internal static WindowsRemoteDirectAnswer Decode(
        byte[] payload,
        WindowsRemoteSessionSnapshot session,
        DateTimeOffset now)
    {
        // An empty payload, or one larger than 16384 bytes, is rejected before parsing.
        if (payload is not { Length: > 0 and <= 16384 } ||
            session is null) throw new InvalidDataException("remote_answer_invalid");
        try
        {
            var wire = JsonSerializer.Deserialize<AnswerWire>(payload)
                       ?? throw new JsonException("remote_answer_missing");
            if (wire.Schema != Schema || wire.SessionId != session.SessionId ||
                wire.Generation != session.TransportGeneration)
                throw new InvalidDataException("remote_answer_binding_invalid");
            // FromUnixTimeMilliseconds throws ArgumentOutOfRangeException for values outside the
            // DateTimeOffset range, and the catch wraps that as remote_answer_invalid.
            var expiresAt = DateTimeOffset.FromUnixTimeMilliseconds(wire.ExpiresAt);
            // The cap is the earlier of the session grant's expiry and two minutes from now. At
            // 10:00 with a grant ending at 10:05 the cap is 10:02, so an answer expiring at 10:03
            // fails. With a grant ending at 10:01 the cap is 10:01.
            var maxExpiry = session.GrantExpiresAt < now.ToUniversalTime().AddMinutes(2)
                ? session.GrantExpiresAt
                : now.ToUniversalTime().AddMinutes(2);
            // The expiry must fall strictly after now and at or before the cap, so an answer that
            // has already expired is rejected.
            if (expiresAt <= now.ToUniversalTime() || expiresAt > maxExpiry)
                throw new InvalidDataException("remote_answer_expiry_invalid");
            // A JSON null candidate list becomes empty, and the constructor then rejects it as
            // remote_candidates_invalid, wrapped as remote_answer_invalid.
            var candidates = (wire.Candidates ?? [])
                .Select(value =>
                {
                    // An unparseable address throws InvalidDataException with its own code, which
                    // the catch filter does not intercept.
                    if (!IPAddress.TryParse(value.Address, out var address))
                        throw new InvalidDataException("remote_candidate_invalid");
                    return new WindowsRemoteDirectCandidate(address, value.Port);
                })
                .DistinctBy(value => $"{value.Address}:{value.Port}")
                .ToArray();
            var secret = WindowsAccessEncoding.DecodeBase64Url(wire.EncodedKey);
            // The constructor copies the secret, so the decoded buffer is wiped whether
            // construction succeeds or throws.
            try { return new WindowsRemoteDirectAnswer(wire.SessionId, wire.Generation, expiresAt, candidates, secret); }
            finally { CryptographicOperations.ZeroMemory(secret); }
        }
        catch (Exception e) when (e is JsonException or FormatException or ArgumentException or ArgumentOutOfRangeException)
        { throw new InvalidDataException("remote_answer_invalid", e); }
    }

    private sealed class AnswerWire
    {
        [JsonPropertyName("schema")] public string Schema { get; set; } = "";
        [JsonPropertyName("session_id")] public string SessionId { get; set; } = "";
        [JsonPropertyName("generation")] public long Generation { get; set; }
        [JsonPropertyName("expires_at")] public long ExpiresAt { get; set; }
        [JsonPropertyName("secret")] public string EncodedKey { get; set; } = "";
        [JsonPropertyName("candidates")] public List<CandidateWire> Candidates { get; set; } = [];
    }

    private sealed class CandidateWire
    {
        [JsonPropertyName("address")] public string Address { get; set; } = "";
        [JsonPropertyName("port")] public int Port { get; set; }
    }
}

/// <summary>
/// Disposal disposes only Session and neither awaits nor observes FirstRead or FirstWrite.
/// </summary>
internal sealed class WindowsRemoteAuthenticatedSocket : IAsyncDisposable
{
    internal WindowsRemoteAuthenticatedSocket(
        WindowsRdpAuthenticatedStream session,
        Task firstRead,
        Task firstWrite)
    {
        Session = session ?? throw new ArgumentNullException(nameof(session));
        FirstRead = firstRead ?? throw new ArgumentNullException(nameof(firstRead));
        FirstWrite = firstWrite ?? throw new ArgumentNullException(nameof(firstWrite));
    }

    internal WindowsRdpAuthenticatedStream Session { get; }

    internal Task FirstRead { get; }

    internal Task FirstWrite { get; }

    public ValueTask DisposeAsync() => Session.DisposeAsync();
}
