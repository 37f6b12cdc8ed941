/*
 * Wraps the access service's HTTP API for enrollment, device listing, RDP grants, runtime
 * heartbeats and a generic remote POST, and checks every response against strict rules before
 * returning it. Requests that the device must prove come from static builders: each one validates
 * the inputs, turns the fields into newline-joined canonical UTF-8 bytes, signs them with the
 * identity, and returns a copy with the base64url signature attached. The async methods send those
 * requests through SendJsonAsync, SendRdpJsonAsync or SendRemoteJsonAsync. All three resolve paths
 * against one base URI, read at most 131072 response bytes, and convert transport, timeout, status
 * and JSON failures into WindowsAccessApiException codes. Buffers that held canonical bytes,
 * signatures, token digests or RDP and remote bodies are zeroed in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Net.Http;


namespace drariZa 
{
    public sealed class WindowsAccessApi : IWindowsAccessRuntimeApi, IWindowsAccessRdpApi, IWindowsAccessEnrollmentClient {
        /// <summary>
        /// Used when no client is injected. It is static, so every instance built without a client
        /// shares it, and a request that runs past 20 seconds surfaces as a timeout.
        /// </summary>
        private static readonly HttpClient DefaultHttp = new() { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Property names must match the JSON exactly. Because of this, the error body's "error"
        /// key and the contract types' names are matched case-sensitively.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = false };
        /// <summary>
        /// Upper bound on a grant's expires-minus-issued span in ValidateGrant. For example, issued
        /// 1000 and expiring 121000 gives 120000 ms, which is accepted; expiring at 121001 is
        /// rejected.
        /// </summary>
        private static readonly TimeSpan MaximumRdpGrantLifetime = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Clock tolerance for server timestamps. A grant's issue time or a redeem time may lie at
        /// most 30 seconds after the caller's observed or current time.
        /// </summary>
        private static readonly TimeSpan MaximumRdpResponseFutureSkew = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Copies JsonOptions and adds a ban on unmapped members. A response with any property the
        /// target type lacks throws JsonException, which SendRdpJsonAsync reports as
        /// access_response_invalid.
        /// </summary>
        private static readonly JsonSerializerOptions RdpJsonOptions = new(JsonOptions) { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };
        /// <summary>
        /// Caps the capability TTL accepted by the heartbeat builder and the expiry-minus-observed
        /// span accepted by ValidateRuntimeRequest.
        /// </summary>
        private static readonly TimeSpan MaximumRuntimeCapabilityTtl = TimeSpan.FromMinutes(10);

        private readonly HttpClient http;
        private readonly Uri baseUri;

        /// <summary>
        /// Both arguments are optional: a null client falls back to the shared DefaultHttp, and a
        /// null base URI falls back to the built-in service address. Either way, the address goes
        /// through ValidateBaseUri.
        /// </summary>
        public WindowsAccessApi(HttpClient? httpClient = null, Uri? baseUri = null) {
            http = httpClient ?? DefaultHttp;
            this.baseUri = ValidateBaseUri(baseUri ?? new Uri("https://api.access-service.example/"));
        }

        /// <summary>
        /// Sends the installation's identifying fields and returns the server's enrollment status.
        /// The state must pass RequireEnrollmentState. A device record is optional, but when
        /// present it must pass ValidateDevice.
        /// </summary>
        public async Task<WindowsAccessEnrollmentStatusResponse> InspectAsync(string bearerToken, WindowsAccessInstallationDescriptor installation, CancellationToken cancellationToken = default) {
            WindowsAccessEnrollmentStatusRequest request = BuildStatusRequest(installation);
            WindowsAccessEnrollmentStatusResponse response = await SendJsonAsync<WindowsAccessEnrollmentStatusResponse>(HttpMethod.Post, "/v1/access/enrollment/status", bearerToken, request, cancellationToken);
            WindowsAccessContract.RequireEnrollmentState(response.State);
            if (response.Device is not null) WindowsAccessContract.ValidateDevice(response.Device);
            return response;
        }

        /// <summary>
        /// Posts with no body. The returned challenge is validated here, so EnrollAsync and
        /// BuildChallengePayload receive one that has already passed ValidateChallenge.
        /// </summary>
        public async Task<WindowsAccessEnrollmentChallenge> ChallengeAsync(string bearerToken, CancellationToken cancellationToken = default) {
            WindowsAccessEnrollmentChallenge challenge = await SendJsonAsync<WindowsAccessEnrollmentChallenge>(HttpMethod.Post, "/v1/access/enrollment/challenge", bearerToken, null, cancellationToken);
            WindowsAccessContract.ValidateChallenge(challenge);
            return challenge;
        }

        /// <summary>
        /// Runs the full enrollment: it fetches a fresh challenge, signs the canonical challenge
        /// bytes with the identity, and posts the completion request. The account id goes into the
        /// signed bytes only; BuildCompleteRequest puts no account field in the body. The response
        /// must carry a device that passes ValidateDevice.
        /// </summary>
        public async Task<WindowsAccessEnrollmentCompleteResponse> EnrollAsync(string bearerToken, string accountUserId, WindowsAccessIdentity identity, bool ownerConfirmed, string displayName, IReadOnlyList<WindowsAccessCapabilityRecord>? capabilities = null, CancellationToken cancellationToken = default) {
            if (identity is null) throw new ArgumentNullException(nameof(identity));
            string account = WindowsAccessContract.RequireAccountUserId(accountUserId);
            WindowsAccessEnrollmentChallenge challenge = await ChallengeAsync(bearerToken, cancellationToken);
            byte[] canonical = BuildChallengePayload(challenge, account);
            byte[] signature = identity.Sign(canonical);
            // The finally block clears the signed bytes and the raw signature on every path,
            // including when building the request, sending it or validating the reply throws.
            try {
                WindowsAccessEnrollmentCompleteRequest request = BuildCompleteRequest(identity.Descriptor, challenge, ownerConfirmed, displayName, WindowsAccessEncoding.EncodeBase64Url(signature), capabilities);
                WindowsAccessEnrollmentCompleteResponse response = await SendJsonAsync<WindowsAccessEnrollmentCompleteResponse>(HttpMethod.Post, "/v1/access/enrollment/complete", bearerToken, request, cancellationToken);
                if (response.Device is null) throw new WindowsAccessApiException(null, "access_device_response_missing");
                WindowsAccessContract.ValidateDevice(response.Device);
                return response;
            } finally {
                CryptographicOperations.ZeroMemory(canonical);
                CryptographicOperations.ZeroMemory(signature);
            }
        }

        /// <summary>
        /// Each listed device is checked with ValidateDirectoryDevice rather than ValidateDevice.
        /// The first one that fails throws, so the caller gets either a fully checked list or an
        /// exception.
        /// </summary>
        public async Task<IReadOnlyList<WindowsAccessDevice>> ListDevicesAsync(string bearerToken, CancellationToken cancellationToken = default) {
            WindowsAccessDevicesResponse response = await SendJsonAsync<WindowsAccessDevicesResponse>(HttpMethod.Get, "/v1/access/devices", bearerToken, null, cancellationToken);
            foreach (WindowsAccessDevice device in response.Devices) WindowsAccessContract.ValidateDirectoryDevice(device);
            return response.Devices;
        }

        /// <summary>
        /// Each field passes through a contract or identity check, which throws when the value is
        /// unusable. The display name is normalized without requireValue, whereas
        /// BuildCompleteRequest passes requireValue: true.
        /// </summary>
        public static WindowsAccessEnrollmentStatusRequest BuildStatusRequest(WindowsAccessInstallationDescriptor installation) {
            if (installation is null) throw new ArgumentNullException(nameof(installation));
            return new WindowsAccessEnrollmentStatusRequest {
                AccessInstallationId = WindowsAccessIdentity.RequireInstallationId(installation.AccessInstallationId),
                PublicKeyFingerprint = WindowsAccessIdentity.RequireFingerprint(installation.KeyMaterial.Fingerprint),
                ReportedDisplayName = WindowsAccessContract.NormalizeDisplayName(installation.ReportedDisplayName),
                Platform = WindowsAccessContract.RequireWindowsPlatform(installation.Platform),
                DeviceClass = WindowsAccessContract.RequireDesktopClass(installation.DeviceClass),
            };
        }

        /// <summary>
        /// Builds the bytes the identity signs during enrollment: a fixed version tag, the trimmed
        /// challenge id, the account id, the trimmed nonce, and the expiry in whole seconds, one
        /// per line with no trailing newline.
        /// </summary>
        public static byte[] BuildChallengePayload(WindowsAccessEnrollmentChallenge challenge, string accountUserId) {
            WindowsAccessContract.ValidateChallenge(challenge);
            string account = WindowsAccessContract.RequireAccountUserId(accountUserId);
            string canonical = string.Join('\n', [
                "cybedex-access-enrollment-v1",
                challenge.ChallengeId.Trim(),
                account,
                challenge.Nonce.Trim(),
                (challenge.ExpiresAtUnixMilliseconds / 1000).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ]);
            return System.Text.Encoding.UTF8.GetBytes(canonical);
        }

        /// <summary>
        /// Assembles the completion body from the installation descriptor, the validated challenge
        /// and the base64url signature. Capabilities default to an empty array.
        /// </summary>
        public static WindowsAccessEnrollmentCompleteRequest BuildCompleteRequest(
            WindowsAccessInstallationDescriptor installation,
            WindowsAccessEnrollmentChallenge challenge,
            bool ownerConfirmed,
            string displayName,
            string signatureBase64Url,
            IReadOnlyList<WindowsAccessCapabilityRecord>? capabilities = null) {
            if (installation is null) throw new ArgumentNullException(nameof(installation));
            WindowsAccessContract.ValidateChallenge(challenge);
            // Sorting by ordinal name, then revision, gives the same array order whatever order
            // the caller supplied.
            WindowsAccessCapabilityRecord[] orderedCapabilities = (capabilities ?? [])
                .OrderBy(value => value.Name, StringComparer.Ordinal)
                .ThenBy(value => value.Revision)
                .ToArray();
            // A name may appear once, whatever its revision. For example, names b, a, b sort to a,
            // b, b; the b group has two entries, so an ArgumentException is thrown.
            if (orderedCapabilities.GroupBy(value => value.Name, StringComparer.Ordinal).Any(group => group.Count() > 1)) throw new ArgumentException("access_capability_duplicate", nameof(capabilities));
            return new WindowsAccessEnrollmentCompleteRequest {
                AccessInstallationId = WindowsAccessIdentity.RequireInstallationId(installation.AccessInstallationId),
                IdempotencyKey = BuildIdempotencyKey(installation.AccessInstallationId, challenge.ChallengeId),
                OwnerConfirmed = ownerConfirmed,
                DisplayName = WindowsAccessContract.NormalizeDisplayName(displayName, requireValue: true),
                Platform = WindowsAccessContract.RequireWindowsPlatform(installation.Platform),
                DeviceClass = WindowsAccessContract.RequireDesktopClass(installation.DeviceClass),
                ChallengeId = WindowsAccessContract.RequireText(challenge.ChallengeId, "access_challenge_id_missing"),
                PublicKey = WindowsAccessContract.RequireText(installation.KeyMaterial.PublicKeyBase64, "access_public_key_missing"),
                Signature = WindowsAccessContract.RequireBase64Url(signatureBase64Url, 64, "access_signature_invalid"),
                Capabilities = orderedCapabilities,
            };
        }

        /// <summary>
        /// Hashes the version tag line, the checked installation id and the checked challenge id
        /// with SHA-256. The result is "enroll_" followed by the base64url digest, so equal inputs
        /// always yield equal keys.
        /// </summary>
        public static string BuildIdempotencyKey(string accessInstallationId, string challengeId) {
            string installation = WindowsAccessIdentity.RequireInstallationId(accessInstallationId);
            string challenge = WindowsAccessContract.RequireText(challengeId, "access_challenge_id_missing");
            byte[] material = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("cybedex-access-enrollment-idempotency-v1\n" + installation + "\n" + challenge));
            // The digest buffer is zeroed after encoding. The returned string is built before the
            // finally block runs, so the string is unaffected.
            try {
                return "enroll_" + WindowsAccessEncoding.EncodeBase64Url(material);
            } finally {
                CryptographicOperations.ZeroMemory(material);
            }
        }

        /// <summary>
        /// Shared transport for the plain JSON calls: it sends the request, reads the body with a
        /// size limit, maps non-2xx statuses to an error code, and deserializes T with
        /// case-sensitive names.
        /// </summary>
        private async Task<T> SendJsonAsync<T>(HttpMethod method, string path, string bearerToken, object? payload, CancellationToken cancellationToken) {
            using HttpRequestMessage request = new(method, new Uri(baseUri, path.TrimStart('/')));
            // The path has its leading slash trimmed before it is combined with the base URI. A
            // rooted path would resolve from the host root and drop any path segment in the base
            // URI, which ValidateBaseUri keeps by ending it with a slash.
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", WindowsAccessContract.RequireBearerToken(bearerToken));
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            // A body is attached only when a payload is given. GET calls and the challenge POST
            // pass null, so they send no content.
            if (payload is not null) request.Content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), System.Text.Encoding.UTF8, "application/json");
            try {
                using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                // ResponseHeadersRead lets the body be read here through ReadBoundedAsync, so an
                // oversized response is refused while it streams rather than after buffering.
                byte[] body = await ReadBoundedAsync(response, cancellationToken);
                // The body is read before the status is checked, so a failed call can still report
                // the server's own error code through SafeResponseError.
                if (!response.IsSuccessStatusCode) {
                    throw new WindowsAccessApiException(response.StatusCode, SafeResponseError(body, response.StatusCode));
                }
                try {
                    // A JSON literal null deserializes to null. It is turned into a JsonException
                    // so that it reports the same access_response_invalid code as malformed JSON.
                    return JsonSerializer.Deserialize<T>(body, JsonOptions) ?? throw new JsonException("access_response_missing");
                } catch (JsonException exception) {
                    throw new WindowsAccessApiException(response.StatusCode, "access_response_invalid", exception);
                }
            } catch (WindowsAccessApiException) {
                throw;
            } catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested) {
                throw new WindowsAccessApiException(null, "access_request_timeout", exception);
            } catch (HttpRequestException exception) {
                throw new WindowsAccessApiException(exception.StatusCode, "access_request_failed", exception);
            }
        }

        /// <summary>
        /// Returns the whole body only when it is 131072 bytes or less. A declared Content-Length
        /// above that fails before any read. Otherwise the method counts the bytes actually read,
        /// since the header may be absent or wrong.
        /// </summary>
        private static async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, CancellationToken cancellationToken) {
            if (response.Content.Headers.ContentLength is > 131072L) throw new WindowsAccessApiException(response.StatusCode, "access_response_too_large");
            await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken);
            using MemoryStream target = new();
            byte[] buffer = new byte[8192];
            while (true) {
                int read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                if (read == 0) break;
                // The limit is checked before each chunk is appended. For example, 16 full reads
                // of 8192 bytes reach exactly 131072 and are accepted; any further non-empty read
                // throws.
                if (target.Length + read > 131072L) throw new WindowsAccessApiException(response.StatusCode, "access_response_too_large");
                target.Write(buffer, 0, read);
            }
            return target.ToArray();
        }

        /// <summary>
        /// Prefers the server's "error" value when it passes RequireErrorCode. Otherwise it falls
        /// back to a code chosen by status, so an arbitrary server string is never returned
        /// unchecked.
        /// </summary>
        private static string SafeResponseError(byte[] body, System.Net.HttpStatusCode statusCode) {
            try {
                string? code = JsonSerializer.Deserialize<WindowsAccessErrorResponse>(body, JsonOptions)?.Error;
                if (!string.IsNullOrWhiteSpace(code)) return WindowsAccessContract.RequireErrorCode(code);
            } catch (Exception exception) when (exception is JsonException or ArgumentException) {
            }
            // For example, 401 and 423 both map to authentication_required, 503 maps to
            // access_unavailable, and any other status, such as 500, maps to
            // access_request_failed.
            return statusCode switch {
                System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Locked => "authentication_required",
                System.Net.HttpStatusCode.ServiceUnavailable => "access_unavailable",
                _ => "access_request_failed",
            };
        }

        private static Uri ValidateBaseUri(Uri value) {
            if (!value.IsAbsoluteUri || value.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(value.UserInfo)) throw new ArgumentException("access_base_uri_invalid", nameof(value));
            return value.AbsoluteUri.EndsWith("/", StringComparison.Ordinal) ? value : new Uri(value.AbsoluteUri + "/");
        }

        /// <summary>
        /// Shape of an error body. Only the "error" member is read, and it is empty when the key is
        /// missing, which sends SafeResponseError to its status fallback.
        /// </summary>
        private sealed class WindowsAccessErrorResponse {
            [System.Text.Json.Serialization.JsonPropertyName("error")]
            public string Error { get; set; } = "";
        }

        /// <summary>
        /// Refuses to send unless the request already carries a signature. It accepts 201 or 200,
        /// then checks the returned grant against the request's own source, target and observed
        /// time rather than the local clock.
        /// </summary>
        public async Task<WindowsAccessRdpGrantIssueResponse> IssueRdpGrantAsync(string bearerToken, WindowsAccessRdpGrantIssueRequest request, CancellationToken cancellationToken = default) {
            ValidateIssueRequest(request, requireSignature: true);
            WindowsAccessRdpGrantIssueResponse response = await SendRdpJsonAsync<WindowsAccessRdpGrantIssueResponse>(HttpMethod.Post, "/v1/access/rdp/grants", bearerToken, request, [System.Net.HttpStatusCode.Created, System.Net.HttpStatusCode.OK], cancellationToken);
            ValidateIssueResponse(response, request.SourceAccessDeviceId, request.TargetAccessDeviceId, DateTimeOffset.FromUnixTimeMilliseconds(request.ObservedAtUnixMilliseconds));
            return response;
        }

        /// <summary>
        /// Checks the grant the same way as issue, using the request's observed time. The redeem
        /// time must then lie between the grant's issue and expiry times and no more than 30
        /// seconds past the observed time, and it must be positive.
        /// </summary>
        public async Task<WindowsAccessRdpGrantRedeemResponse> RedeemRdpGrantAsync(string bearerToken, WindowsAccessRdpGrantRedeemRequest request, CancellationToken cancellationToken = default) {
            ValidateRedeemRequest(request, requireSignature: true);
            WindowsAccessRdpGrantRedeemResponse response = await SendRdpJsonAsync<WindowsAccessRdpGrantRedeemResponse>(HttpMethod.Post, "/v1/access/rdp/grants/redeem", bearerToken, request, [System.Net.HttpStatusCode.OK], cancellationToken);
            DateTimeOffset observedAt = DateTimeOffset.FromUnixTimeMilliseconds(request.ObservedAtUnixMilliseconds);
            ValidateGrant(response.Grant, request.SourceAccessDeviceId, request.TargetAccessDeviceId, observedAt);
            if (response.Grant is null || response.RedeemedAtUnixMilliseconds <= 0 || response.RedeemedAtUnixMilliseconds < response.Grant.IssuedAtUnixMilliseconds || response.RedeemedAtUnixMilliseconds > response.Grant.ExpiresAtUnixMilliseconds || response.RedeemedAtUnixMilliseconds > observedAt.Add(MaximumRdpResponseFutureSkew).ToUnixTimeMilliseconds()) {
                throw new WindowsAccessApiException(null, "access_rdp_grant_response_invalid");
            }
            return response;
        }

        /// <summary>
        /// The source device must validate, be in the "trusted" state and have the identity's key
        /// epoch; otherwise the call fails with access_key_epoch_stale. Source and target ids must
        /// differ.
        /// </summary>
        public static WindowsAccessRdpGrantIssueRequest BuildRdpGrantIssueRequest(
            WindowsAccessIdentity identity,
            WindowsAccessDevice sourceDevice,
            string targetAccessDeviceId,
            long sequence,
            DateTimeOffset observedAt,
            string requestId) {
            if (identity is null) throw new ArgumentNullException(nameof(identity));
            if (sourceDevice is null) throw new ArgumentNullException(nameof(sourceDevice));
            WindowsAccessContract.ValidateDevice(sourceDevice);
            if (!string.Equals(sourceDevice.TrustState, "trusted", StringComparison.Ordinal) || sourceDevice.KeyEpoch != identity.Descriptor.KeyMaterial.KeyEpoch) {
                throw new WindowsAccessApiException(null, "access_key_epoch_stale");
            }
            string source = WindowsAccessContract.RequireAccessDeviceId(sourceDevice.AccessDeviceId);
            string target = WindowsAccessContract.RequireAccessDeviceId(targetAccessDeviceId);
            if (string.Equals(source, target, StringComparison.Ordinal)) throw new WindowsAccessApiException(null, "access_rdp_source_target_same");
            // The unsigned copy exists only to produce the canonical bytes. The returned request
            // repeats its fields and adds the signature.
            WindowsAccessRdpGrantIssueRequest unsigned = new() {
                SourceAccessDeviceId = source,
                SourceAccessInstallationId = WindowsAccessIdentity.RequireInstallationId(identity.Descriptor.AccessInstallationId),
                TargetAccessDeviceId = target,
                KeyEpoch = sourceDevice.KeyEpoch,
                Sequence = sequence,
                ObservedAtUnixMilliseconds = RequireObservedAt(observedAt),
                RequestId = WindowsAccessRdpContract.RequireRequestId(requestId),
            };
            // Goes through the public payload builder, which revalidates the fields with
            // requireSignature false because the signature does not exist yet.
            byte[] canonical = BuildRdpGrantIssuePayload(unsigned);
            byte[] signature = identity.Sign(canonical);
            try {
                return new() {
                    SourceAccessDeviceId = unsigned.SourceAccessDeviceId,
                    SourceAccessInstallationId = unsigned.SourceAccessInstallationId,
                    TargetAccessDeviceId = unsigned.TargetAccessDeviceId,
                    KeyEpoch = unsigned.KeyEpoch,
                    Sequence = unsigned.Sequence,
                    ObservedAtUnixMilliseconds = unsigned.ObservedAtUnixMilliseconds,
                    RequestId = unsigned.RequestId,
                    Signature = WindowsAccessEncoding.EncodeBase64Url(signature),
                };
            } finally {
                CryptographicOperations.ZeroMemory(canonical);
                CryptographicOperations.ZeroMemory(signature);
            }
        }

        /// <summary>
        /// Before building anything, revalidates the issue response against its own source and
        /// target at the given observed time, so an expired or malformed grant is refused here.
        /// </summary>
        public static WindowsAccessRdpGrantRedeemRequest BuildRdpGrantRedeemRequest(
            WindowsAccessIdentity identity,
            WindowsAccessRdpGrantIssueResponse issued,
            long sequence,
            DateTimeOffset observedAt,
            string requestId) {
            if (identity is null) throw new ArgumentNullException(nameof(identity));
            if (issued?.Grant is null) throw new WindowsAccessApiException(null, "access_rdp_grant_response_invalid");
            ValidateIssueResponse(issued, issued.Grant.SourceAccessDeviceId, issued.Grant.TargetAccessDeviceId, observedAt);
            string token = WindowsAccessRdpContract.RequireGrantToken(issued.GrantToken);
            WindowsAccessRdpGrantRedeemRequest unsigned = new() {
                SourceAccessDeviceId = WindowsAccessContract.RequireAccessDeviceId(issued.Grant.SourceAccessDeviceId),
                SourceAccessInstallationId = WindowsAccessIdentity.RequireInstallationId(identity.Descriptor.AccessInstallationId),
                TargetAccessDeviceId = WindowsAccessContract.RequireAccessDeviceId(issued.Grant.TargetAccessDeviceId),
                KeyEpoch = identity.Descriptor.KeyMaterial.KeyEpoch,
                Sequence = sequence,
                ObservedAtUnixMilliseconds = RequireObservedAt(observedAt),
                RequestId = WindowsAccessRdpContract.RequireRequestId(requestId),
                GrantId = WindowsAccessRdpContract.RequireGrantId(issued.Grant.GrantId),
                GrantToken = token,
            };
            // The signed payload carries a SHA-256 digest of the grant token, not the token
            // itself. The token travels in the request body alongside the signature.
            byte[] canonical = BuildRdpGrantRedeemPayload(unsigned);
            byte[] signature = identity.Sign(canonical);
            try {
                return new() {
                    SourceAccessDeviceId = unsigned.SourceAccessDeviceId,
                    SourceAccessInstallationId = unsigned.SourceAccessInstallationId,
                    TargetAccessDeviceId = unsigned.TargetAccessDeviceId,
                    KeyEpoch = unsigned.KeyEpoch,
                    Sequence = unsigned.Sequence,
                    ObservedAtUnixMilliseconds = unsigned.ObservedAtUnixMilliseconds,
                    RequestId = unsigned.RequestId,
                    GrantId = unsigned.GrantId,
                    GrantToken = unsigned.GrantToken,
                    Signature = WindowsAccessEncoding.EncodeBase64Url(signature),
                };
            } finally {
                CryptographicOperations.ZeroMemory(canonical);
                CryptographicOperations.ZeroMemory(signature);
            }
        }

        /// <summary>
        /// The issue action has no grant id or token digest, so those last two fields are empty.
        /// The canonical text therefore ends with two consecutive newlines.
        /// </summary>
        public static byte[] BuildRdpGrantIssuePayload(WindowsAccessRdpGrantIssueRequest request) {
            ValidateIssueRequest(request, requireSignature: false);
            return BuildRdpActionPayload("issue", request.SourceAccessDeviceId, request.SourceAccessInstallationId, request.TargetAccessDeviceId, request.KeyEpoch, request.Sequence, request.ObservedAtUnixMilliseconds, request.RequestId, "", "");
        }

        /// <summary>
        /// Validates the request and grant token, then hashes the token's UTF-8 bytes so that the
        /// base64url digest fills the payload's final field.
        /// </summary>
        public static byte[] BuildRdpGrantRedeemPayload(WindowsAccessRdpGrantRedeemRequest request) {
            ValidateRedeemRequest(request, requireSignature: false);
            string grantToken = WindowsAccessRdpContract.RequireGrantToken(request.GrantToken);
            byte[] tokenBytes = System.Text.Encoding.UTF8.GetBytes(grantToken);
            byte[] tokenDigest = SHA256.HashData(tokenBytes);
            try {
                return BuildRdpActionPayload(
                    "redeem",
                    request.SourceAccessDeviceId,
                    request.SourceAccessInstallationId,
                    request.TargetAccessDeviceId,
                    request.KeyEpoch,
                    request.Sequence,
                    request.ObservedAtUnixMilliseconds,
                    request.RequestId,
                    request.GrantId,
                    WindowsAccessEncoding.EncodeBase64Url(tokenDigest));
            } finally {
                CryptographicOperations.ZeroMemory(tokenBytes);
                CryptographicOperations.ZeroMemory(tokenDigest);
            }
        }

        /// <summary>
        /// Requires a grant token and a grant that names the expected source and target and is
        /// still valid at the given time. This is the check shared by IssueRdpGrantAsync and
        /// BuildRdpGrantRedeemRequest.
        /// </summary>
        public static void ValidateIssueResponse(WindowsAccessRdpGrantIssueResponse response, string expectedSourceAccessDeviceId, string expectedTargetAccessDeviceId, DateTimeOffset now) {
            if (response is null) throw new WindowsAccessApiException(null, "access_rdp_grant_response_invalid");
            WindowsAccessRdpContract.RequireGrantToken(response.GrantToken);
            ValidateGrant(response.Grant, expectedSourceAccessDeviceId, expectedTargetAccessDeviceId, now);
        }

        /// <summary>
        /// Checks a redeem response against the earlier issue response. The grant must match field
        /// for field, and the redeem time must be positive, not past the grant's expiry and no more
        /// than 30 seconds past the given time.
        /// </summary>
        public static void ValidateRedeemResponse(WindowsAccessRdpGrantRedeemResponse response, WindowsAccessRdpGrantIssueResponse issued, DateTimeOffset now) {
            if (response?.Grant is null || issued?.Grant is null) throw new WindowsAccessApiException(null, "access_rdp_grant_response_invalid");
            ValidateGrant(response.Grant, issued.Grant.SourceAccessDeviceId, issued.Grant.TargetAccessDeviceId, now);
            if (!EquivalentGrant(issued.Grant, response.Grant) || response.RedeemedAtUnixMilliseconds <= 0 || response.RedeemedAtUnixMilliseconds > now.ToUniversalTime().Add(MaximumRdpResponseFutureSkew).ToUnixTimeMilliseconds() || response.RedeemedAtUnixMilliseconds > response.Grant.ExpiresAtUnixMilliseconds) {
                throw new WindowsAccessApiException(null, "access_rdp_grant_response_invalid");
            }
        }
        /// <summary>
        /// Rejects a grant that is missing, or whose path is missing, with
        /// access_rdp_grant_response_invalid. The checks on the ids, grant id and private name
        /// throw their own exceptions.
        /// </summary>
        private static void ValidateGrant(WindowsAccessRdpGrant? grant, string expectedSourceAccessDeviceId, string expectedTargetAccessDeviceId, DateTimeOffset now) {
            if (grant?.Path is null) throw new WindowsAccessApiException(null, "access_rdp_grant_response_invalid");
            string expectedSource = WindowsAccessContract.RequireAccessDeviceId(expectedSourceAccessDeviceId);
            string expectedTarget = WindowsAccessContract.RequireAccessDeviceId(expectedTargetAccessDeviceId);
            WindowsAccessRdpContract.RequireGrantId(grant.GrantId);
            // The private name must already equal what RequirePrivateName returns for it, which
            // the comparison below enforces.
            string expectedPrivateName = WindowsAccessRdpContract.RequirePrivateName(grant.Path.PrivateName);
            // All time checks use UTC milliseconds, so a now value carrying any offset compares
            // correctly with the server's Unix times.
            long nowMilliseconds = now.ToUniversalTime().ToUnixTimeMilliseconds();
            if (!string.Equals(grant.Purpose, "rdp", StringComparison.Ordinal)
                || !string.Equals(grant.SourceAccessDeviceId, expectedSource, StringComparison.Ordinal)
                || !string.Equals(grant.TargetAccessDeviceId, expectedTarget, StringComparison.Ordinal)
                || grant.Path.Mode is not ("direct" or "relay")
                || !string.Equals(grant.Path.PrivateName, expectedPrivateName, StringComparison.Ordinal)
                || grant.Path.Revision <= 0
                || grant.IssuedAtUnixMilliseconds <= 0
                || grant.ExpiresAtUnixMilliseconds <= nowMilliseconds
                || grant.ExpiresAtUnixMilliseconds <= grant.IssuedAtUnixMilliseconds
                || grant.ExpiresAtUnixMilliseconds - grant.IssuedAtUnixMilliseconds > MaximumRdpGrantLifetime.TotalMilliseconds
                || grant.IssuedAtUnixMilliseconds > now.ToUniversalTime().Add(MaximumRdpResponseFutureSkew).ToUnixTimeMilliseconds()
                || grant.Path.ExpiresAtUnixMilliseconds < grant.ExpiresAtUnixMilliseconds) {
                throw new WindowsAccessApiException(null, "access_rdp_grant_response_invalid");
            }
        }

        /// <summary>
        /// Both paths must be present. String == compares ordinally, so every id, mode and name
        /// must match exactly, along with all revision and time fields.
        /// </summary>
        private static bool EquivalentGrant(WindowsAccessRdpGrant left, WindowsAccessRdpGrant right)
            => left.Path is not null
               && right.Path is not null
               && left.GrantId == right.GrantId
               && left.Purpose == right.Purpose
               && left.SourceAccessDeviceId == right.SourceAccessDeviceId
               && left.TargetAccessDeviceId == right.TargetAccessDeviceId
               && left.Path.Mode == right.Path.Mode
               && left.Path.PrivateName == right.Path.PrivateName
               && left.Path.Revision == right.Path.Revision
               && left.Path.ExpiresAtUnixMilliseconds == right.Path.ExpiresAtUnixMilliseconds
               && left.IssuedAtUnixMilliseconds == right.IssuedAtUnixMilliseconds
               && left.ExpiresAtUnixMilliseconds == right.ExpiresAtUnixMilliseconds;

        /// <summary>
        /// Joins eleven values with newlines: a version tag line, the operation, the ids, the
        /// numbers in invariant culture, the request id, the grant id and the token digest. There
        /// is no trailing newline, and every field keeps a fixed position even when it is empty.
        /// </summary>
        private static byte[] BuildRdpActionPayload(
            string operation,
            string sourceAccessDeviceId,
            string sourceAccessInstallationId,
            string targetAccessDeviceId,
            long keyEpoch,
            long sequence,
            long observedAtUnixMilliseconds,
            string requestId,
            string grantId,
            string tokenDigest) {
            string canonical = string.Join(
                '\n',
                "cybedex-access-rdp-device-action-v1",
                operation,
                sourceAccessDeviceId,
                sourceAccessInstallationId,
                targetAccessDeviceId,
                keyEpoch.ToString(System.Globalization.CultureInfo.InvariantCulture),
                sequence.ToString(System.Globalization.CultureInfo.InvariantCulture),
                observedAtUnixMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
                requestId,
                grantId,
                tokenDigest);
            return System.Text.Encoding.UTF8.GetBytes(canonical);
        }

        /// <summary>
        /// Converts to UTC Unix milliseconds and rejects values at or before the Unix epoch.
        /// </summary>
        private static long RequireObservedAt(DateTimeOffset value) {
            long observed = value.ToUniversalTime().ToUnixTimeMilliseconds();
            if (observed <= 0) throw new ArgumentException("access_rdp_observed_at_invalid", nameof(value));
            return observed;
        }

        /// <summary>
        /// Shared by the send path, which demands a signature, and the payload builder, which does
        /// not.
        /// </summary>
        private static void ValidateIssueRequest(WindowsAccessRdpGrantIssueRequest request, bool requireSignature) {
            if (request is null) throw new ArgumentNullException(nameof(request));
            ValidateActionRequest(request.SourceAccessDeviceId, request.SourceAccessInstallationId, request.TargetAccessDeviceId, request.KeyEpoch, request.Sequence, request.ObservedAtUnixMilliseconds, request.RequestId, request.Signature, requireSignature);
        }

        /// <summary>
        /// Adds the grant id and token checks to the common action checks.
        /// </summary>
        private static void ValidateRedeemRequest(WindowsAccessRdpGrantRedeemRequest request, bool requireSignature) {
            if (request is null) throw new ArgumentNullException(nameof(request));
            ValidateActionRequest(request.SourceAccessDeviceId, request.SourceAccessInstallationId, request.TargetAccessDeviceId, request.KeyEpoch, request.Sequence, request.ObservedAtUnixMilliseconds, request.RequestId, request.Signature, requireSignature);
            WindowsAccessRdpContract.RequireGrantId(request.GrantId);
            WindowsAccessRdpContract.RequireGrantToken(request.GrantToken);
        }

        /// <summary>
        /// Source and target must differ. The installation id must already be in the exact form
        /// RequireInstallationId returns. Key epoch, sequence and observed time must all be
        /// positive.
        /// </summary>
        private static void ValidateActionRequest(
            string sourceAccessDeviceId,
            string sourceAccessInstallationId,
            string targetAccessDeviceId,
            long keyEpoch,
            long sequence,
            long observedAtUnixMilliseconds,
            string requestId,
            string signature,
            bool requireSignature) {
            string source = WindowsAccessContract.RequireAccessDeviceId(sourceAccessDeviceId);
            string target = WindowsAccessContract.RequireAccessDeviceId(targetAccessDeviceId);
            if (source == target
                || !string.Equals(WindowsAccessIdentity.RequireInstallationId(sourceAccessInstallationId), sourceAccessInstallationId, StringComparison.Ordinal)
                || keyEpoch <= 0
                || sequence <= 0
                || observedAtUnixMilliseconds <= 0) {
                throw new ArgumentException("access_rdp_action_invalid");
            }
            WindowsAccessRdpContract.RequireRequestId(requestId);
            // The signature is checked only when requested, since the canonical payload has to be
            // built before any signature exists.
            if (requireSignature) WindowsAccessContract.RequireBase64Url(signature, 64, "access_signature_invalid");
        }

        /// <summary>
        /// Like SendJsonAsync but stricter: the body is always sent, and unknown response members
        /// are rejected. The status must be one of the listed values, and the response must carry
        /// Cache-Control no-store.
        /// </summary>
        private async Task<T> SendRdpJsonAsync<T>(HttpMethod method, string path, string bearerToken, object payload, IReadOnlyCollection<System.Net.HttpStatusCode> expectedStatuses, CancellationToken cancellationToken) {
            byte[]? requestBody = null;
            byte[]? responseBody = null;
            try {
                using HttpRequestMessage request = new(method, new Uri(baseUri, path.TrimStart('/')));
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", WindowsAccessContract.RequireBearerToken(bearerToken));
                request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                // Asks that neither the request nor its answer be stored by caches.
                request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoStore = true };
                // Serializing straight to a byte array keeps the request body in a buffer this
                // method owns and can zero in the finally block.
                requestBody = JsonSerializer.SerializeToUtf8Bytes(payload, RdpJsonOptions);
                request.Content = new ByteArrayContent(requestBody);
                request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
                using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                responseBody = await ReadBoundedAsync(response, cancellationToken);
                // The status check runs before the cache check, so an error response reports the
                // server's code even without no-store.
                if (!expectedStatuses.Contains(response.StatusCode)) {
                    throw new WindowsAccessApiException(response.StatusCode, SafeResponseError(responseBody, response.StatusCode));
                }
                // A successful reply without no-store is refused even though its body may be
                // well-formed.
                if (response.Headers.CacheControl?.NoStore != true) throw new WindowsAccessApiException(response.StatusCode, "access_rdp_response_cache_policy_invalid");
                try {
                    return JsonSerializer.Deserialize<T>(responseBody, RdpJsonOptions) ?? throw new JsonException("access_response_missing");
                } catch (JsonException exception) {
                    throw new WindowsAccessApiException(response.StatusCode, "access_response_invalid", exception);
                }
            } catch (WindowsAccessApiException) {
                throw;
            } catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested) {
                throw new WindowsAccessApiException(null, "access_request_timeout", exception);
            } catch (HttpRequestException exception) {
                throw new WindowsAccessApiException(exception.StatusCode, "access_request_failed", exception);
            } finally {
                if (requestBody is not null) CryptographicOperations.ZeroMemory(requestBody);
                if (responseBody is not null) CryptographicOperations.ZeroMemory(responseBody);
            }
        }

        /// <summary>
        /// The id is escaped as a single path segment. The snapshot must describe that same device.
        /// </summary>
        public async Task<WindowsAccessRuntimeSnapshot> GetRuntimeAsync(string bearerToken, string accessDeviceId, CancellationToken cancellationToken = default) {
            string id = WindowsAccessContract.RequireAccessDeviceId(accessDeviceId);
            string path = "/v1/access/devices/" + Uri.EscapeDataString(id) + "/runtime";
            WindowsAccessRuntimeSnapshot snapshot = await SendJsonAsync<WindowsAccessRuntimeSnapshot>(HttpMethod.Get, path, bearerToken, null, cancellationToken);
            ValidateRuntimeSnapshot(snapshot, id);
            return snapshot;
        }

        /// <summary>
        /// Requires a signed heartbeat, then checks the snapshot against the sending device. The
        /// presence sequence must equal the one sent; a missing presence compares as null and is
        /// rejected.
        /// </summary>
        public async Task<WindowsAccessRuntimeSnapshot> PublishRuntimeAsync(string bearerToken, WindowsAccessRuntimeHeartbeatRequest request, CancellationToken cancellationToken = default) {
            ValidateRuntimeRequest(request, requireSignature: true);
            WindowsAccessRuntimeSnapshot snapshot = await SendJsonAsync<WindowsAccessRuntimeSnapshot>(HttpMethod.Post, "/v1/access/runtime/heartbeat", bearerToken, request, cancellationToken);
            ValidateRuntimeSnapshot(snapshot, request.AccessDeviceId);
            if (snapshot.Presence?.Sequence != request.Sequence) throw new WindowsAccessApiException(null, "access_runtime_response_invalid");
            return snapshot;
        }

        /// <summary>
        /// Builds one capability record per name. All records share the given revision, the
        /// observed time and an expiry of the observed time plus the TTL. For example, observed
        /// 5000 ms with a 2 minute TTL gives an expiry of 125000.
        /// </summary>
        public static WindowsAccessRuntimeHeartbeatRequest BuildRuntimeHeartbeatRequest(
            WindowsAccessIdentity identity,
            WindowsAccessDevice device,
            long sequence,
            DateTimeOffset observedAt,
            long capabilityRevision,
            IEnumerable<string> capabilityNames,
            TimeSpan capabilityTtl) {
            if (identity is null) throw new ArgumentNullException(nameof(identity));
            if (device is null) throw new ArgumentNullException(nameof(device));
            WindowsAccessContract.ValidateDevice(device);
            // A device record whose key epoch differs from the identity's key material is refused
            // before any signing.
            if (device.KeyEpoch != identity.Descriptor.KeyMaterial.KeyEpoch) throw new WindowsAccessApiException(null, "access_key_epoch_stale");
            if (sequence <= 0) throw new ArgumentException("access_runtime_sequence_invalid", nameof(sequence));
            if (capabilityRevision <= 0) throw new ArgumentException("access_capability_revision_invalid", nameof(capabilityRevision));
            // The TTL must be greater than zero and no more than 10 minutes.
            if (capabilityTtl <= TimeSpan.Zero || capabilityTtl > MaximumRuntimeCapabilityTtl) throw new ArgumentException("access_capability_ttl_invalid", nameof(capabilityTtl));
            DateTimeOffset observed = observedAt.ToUniversalTime();
            long observedMilliseconds = observed.ToUnixTimeMilliseconds();
            if (observedMilliseconds <= 0) throw new ArgumentException("access_runtime_observed_at_invalid", nameof(observedAt));
            // Names are passed through RequireCapabilityName before sorting. The count and
            // duplicate checks below therefore apply to the values it returns.
            string[] names = (capabilityNames ?? throw new ArgumentNullException(nameof(capabilityNames))).Select(WindowsAccessContract.RequireCapabilityName).OrderBy(value => value, StringComparer.Ordinal).ToArray();
            // For example, 33 names or two equal names both fail with
            // access_runtime_capability_set_invalid.
            if (names.Length > 32 || names.Distinct(StringComparer.Ordinal).Count() != names.Length) throw new ArgumentException("access_runtime_capability_set_invalid", nameof(capabilityNames));
            long expiresMilliseconds = observed.Add(capabilityTtl).ToUnixTimeMilliseconds();
            WindowsAccessCapabilityRecord[] capabilities = names.Select(name => new WindowsAccessCapabilityRecord(name, capabilityRevision, observedMilliseconds, expiresMilliseconds)).ToArray();
            WindowsAccessRuntimeHeartbeatRequest unsigned = new() {
                AccessDeviceId = WindowsAccessContract.RequireAccessDeviceId(device.AccessDeviceId),
                AccessInstallationId = WindowsAccessIdentity.RequireInstallationId(identity.Descriptor.AccessInstallationId),
                KeyEpoch = device.KeyEpoch,
                Sequence = sequence,
                ObservedAtUnixMilliseconds = observedMilliseconds,
                CapabilityRevision = capabilityRevision,
                Capabilities = capabilities,
            };
            byte[] canonical = BuildRuntimePayload(unsigned);
            byte[] signature = identity.Sign(canonical);
            try {
                return new() {
                    AccessDeviceId = unsigned.AccessDeviceId,
                    AccessInstallationId = unsigned.AccessInstallationId,
                    KeyEpoch = unsigned.KeyEpoch,
                    Sequence = unsigned.Sequence,
                    ObservedAtUnixMilliseconds = unsigned.ObservedAtUnixMilliseconds,
                    CapabilityRevision = unsigned.CapabilityRevision,
                    Capabilities = unsigned.Capabilities,
                    Signature = WindowsAccessEncoding.EncodeBase64Url(signature),
                };
            } finally {
                CryptographicOperations.ZeroMemory(canonical);
                CryptographicOperations.ZeroMemory(signature);
            }
        }

        /// <summary>
        /// Writes the version tag line, device id, installation id, key epoch, sequence, observed
        /// time, capability revision and capability count. It then adds one line per capability in
        /// ordinal name order, with no trailing newline.
        /// </summary>
        public static byte[] BuildRuntimePayload(WindowsAccessRuntimeHeartbeatRequest request) {
            ValidateRuntimeRequest(request, requireSignature: false);
            // Sorting here makes the signed bytes independent of the order of the Capabilities
            // list.
            WindowsAccessCapabilityRecord[] capabilities = request.Capabilities.OrderBy(value => value.Name, StringComparer.Ordinal).ThenBy(value => value.Revision).ToArray();
            System.Text.StringBuilder builder = new();
            builder.Append("cybedex-access-runtime-heartbeat-v1\n");
            builder.Append(request.AccessDeviceId).Append('\n');
            builder.Append(request.AccessInstallationId).Append('\n');
            builder.Append(request.KeyEpoch.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
            builder.Append(request.Sequence.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
            builder.Append(request.ObservedAtUnixMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
            builder.Append(request.CapabilityRevision.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
            // The count line is always present. With no capabilities the text ends with "0".
            builder.Append(capabilities.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
            foreach (WindowsAccessCapabilityRecord capability in capabilities) {
                builder.Append('\n');
                // Base64url output contains no tabs or newlines, so a capability name cannot shift
                // the tab and newline field layout.
                builder.Append(WindowsAccessEncoding.EncodeBase64Url(System.Text.Encoding.UTF8.GetBytes(capability.Name)));
                builder.Append('\t').Append(capability.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture));
                builder.Append('\t').Append(capability.ObservedAtUnixMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
                builder.Append('\t').Append(capability.ExpiresAtUnixMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            return System.Text.Encoding.UTF8.GetBytes(builder.ToString());
        }

        /// <summary>
        /// Capability names must already be in the form RequireCapabilityName returns, and must be
        /// unique. Each record must carry the request's revision and observed time. Its expiry must
        /// be after the observed time by no more than 10 minutes.
        /// </summary>
        private static void ValidateRuntimeRequest(WindowsAccessRuntimeHeartbeatRequest request, bool requireSignature) {
            if (request is null) throw new ArgumentNullException(nameof(request));
            WindowsAccessContract.RequireAccessDeviceId(request.AccessDeviceId);
            if (!string.Equals(WindowsAccessIdentity.RequireInstallationId(request.AccessInstallationId), request.AccessInstallationId, StringComparison.Ordinal)) {
                throw new ArgumentException("access_installation_id_invalid", nameof(request));
            }
            // At most 32 capabilities, matching the builder's limit. Every numeric field must be
            // positive.
            if (request.KeyEpoch <= 0 || request.Sequence <= 0 || request.ObservedAtUnixMilliseconds <= 0 || request.CapabilityRevision <= 0 || request.Capabilities is null || request.Capabilities.Count > 32) {
                throw new ArgumentException("access_runtime_request_invalid", nameof(request));
            }
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (WindowsAccessCapabilityRecord capability in request.Capabilities) {
                string name = WindowsAccessContract.RequireCapabilityName(capability.Name);
                if (!string.Equals(name, capability.Name, StringComparison.Ordinal) || !names.Add(name) || capability.Revision != request.CapabilityRevision || capability.ObservedAtUnixMilliseconds != request.ObservedAtUnixMilliseconds || capability.ExpiresAtUnixMilliseconds <= request.ObservedAtUnixMilliseconds || capability.ExpiresAtUnixMilliseconds - request.ObservedAtUnixMilliseconds > MaximumRuntimeCapabilityTtl.TotalMilliseconds) {
                    throw new ArgumentException("access_runtime_capability_set_invalid", nameof(request));
                }
            }
            if (requireSignature) WindowsAccessContract.RequireBase64Url(request.Signature, 64, "access_signature_invalid");
        }

        /// <summary>
        /// The snapshot must describe the expected device with matching capability revisions and a
        /// positive server time. Presence is optional, but when it is present its sequence and
        /// times must be positive.
        /// </summary>
        private static void ValidateRuntimeSnapshot(WindowsAccessRuntimeSnapshot snapshot, string expectedDeviceId) {
            if (snapshot?.Device is null) throw new WindowsAccessApiException(null, "access_runtime_response_invalid");
            WindowsAccessContract.ValidateDevice(snapshot.Device);
            if (!string.Equals(snapshot.Device.AccessDeviceId, expectedDeviceId, StringComparison.Ordinal) || snapshot.CapabilityRevision < 0 || snapshot.Device.CapabilityRevision != snapshot.CapabilityRevision || snapshot.ServerTimeUnixMilliseconds <= 0 || snapshot.Capabilities is null || snapshot.Capabilities.Count > 32) {
                throw new WindowsAccessApiException(null, "access_runtime_response_invalid");
            }
            if (snapshot.Presence is not null && (snapshot.Presence.Sequence <= 0 || snapshot.Presence.LastSeenAtUnixMilliseconds <= 0 || snapshot.Presence.OnlineUntilUnixMilliseconds <= 0)) throw new WindowsAccessApiException(null, "access_runtime_response_invalid");
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (WindowsAccessRuntimeCapability capability in snapshot.Capabilities) {
                string name;
                try {
                    name = WindowsAccessContract.RequireCapabilityName(capability.Name);
                } catch (ArgumentException exception) {
                    throw new WindowsAccessApiException(null, "access_runtime_response_invalid", exception);
                }
                // Names must be canonical and unique. Each capability's revision must equal the
                // snapshot's, and its expiry must come after a positive observed time.
                if (!string.Equals(name, capability.Name, StringComparison.Ordinal) || !names.Add(name) || capability.Revision != snapshot.CapabilityRevision || capability.ObservedAtUnixMilliseconds <= 0 || capability.ExpiresAtUnixMilliseconds <= capability.ObservedAtUnixMilliseconds) throw new WindowsAccessApiException(null, "access_runtime_response_invalid");
            }
        }

        /// <summary>
        /// Always POSTs. Null properties are left out of the body, and any 2xx status is accepted
        /// if the reply carries Cache-Control no-store. Deserialization uses fresh options that do
        /// not reject unknown members, and failures report remote_ codes.
        /// </summary>
        internal async Task<T> SendRemoteJsonAsync<T>(string path, string bearerToken, object payload, CancellationToken cancellationToken) {
            byte[]? requestBody = null;
            byte[]? responseBody = null;
            try {
                using HttpRequestMessage request = new(HttpMethod.Post, new Uri(baseUri, path.TrimStart('/')));
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", WindowsAccessContract.RequireBearerToken(bearerToken));
                request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoStore = true };
                requestBody = JsonSerializer.SerializeToUtf8Bytes(payload, new JsonSerializerOptions { PropertyNameCaseInsensitive = false, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull });
                request.Content = new ByteArrayContent(requestBody);
                request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
                using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                responseBody = await ReadBoundedAsync(response, cancellationToken);
                if (!response.IsSuccessStatusCode) {
                    throw new WindowsAccessApiException(response.StatusCode, SafeResponseError(responseBody, response.StatusCode));
                }
                // As in SendRdpJsonAsync, a success without no-store is refused, here with a
                // remote_ error code.
                if (response.Headers.CacheControl?.NoStore != true) throw new WindowsAccessApiException(response.StatusCode, "remote_response_cache_policy_invalid");
                try {
                    return JsonSerializer.Deserialize<T>(responseBody, new JsonSerializerOptions { PropertyNameCaseInsensitive = false }) ?? throw new JsonException("remote_response_missing");
                } catch (JsonException exception) {
                    throw new WindowsAccessApiException(response.StatusCode, "remote_response_invalid", exception);
                }
            } catch (WindowsAccessApiException) {
                throw;
            } catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested) {
                throw new WindowsAccessApiException(null, "access_request_timeout", exception);
            } catch (HttpRequestException exception) {
                throw new WindowsAccessApiException(exception.StatusCode, "access_request_failed", exception);
            } finally {
                if (requestBody is not null) CryptographicOperations.ZeroMemory(requestBody);
                if (responseBody is not null) CryptographicOperations.ZeroMemory(responseBody);
            }
        }
    }
}
