/*
 * Turns a server-sent JSON fallback plan into immutable objects, or into a single error code.
 * TryParse runs its checks in a fixed order: object shape, forbidden field names at any depth,
 * exact root fields, schema and contract versions, metadata, payload_logged, the attempt bound,
 * plan expiry, and then each candidate in turn. The first check that fails sets its error code and
 * returns false. VpnFallbackContract holds the bounds and the retryable failure classes; the
 * parser uses that list both to cap retry_on length and to test each entry. In the shown code,
 * plans and candidates are built only by TryParse, and each one copies its lists into read-only
 * arrays.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json;

namespace drariZa;

public static class VpnFallbackContract
{
    /// <summary>
    /// The plan's schema_version must equal this text exactly, using ordinal comparison. Its length
    /// is also the maximum length passed to TryReadString, so any longer value fails before the
    /// comparison is made.
    /// </summary>
    public const string SchemaVersion = "cybedex_vpn_fallback_plan_v1";
    /// <summary>
    /// session_contract_version must be exactly this number; any other integer gives
    /// SessionContractVersionError.
    /// </summary>
    public const int SessionContractVersion = 2;
    /// <summary>
    /// The candidates array must hold 1 to 3 entries; an empty or larger array gives
    /// AttemptBoundError, not CandidateError.
    /// </summary>
    public const int MaximumCandidates = 3;
    /// <summary>
    /// max_attempts must fall within 1..3 inclusive; 0 or 4 gives AttemptBoundError.
    /// </summary>
    public const int MaximumAttempts = 3;

    /// <summary>
    /// This one array backs both the read-only view and the lookup set. Its count of 8 is also the
    /// maximum length of a candidate's retry_on array.
    /// </summary>
    private static readonly string[] RetryableFailureClassValues =
    {
        "connect_timeout",
        "handshake_timeout",
        "first_packet_timeout",
        "dns_unreachable",
        "https_unreachable",
        "network_changed",
        "transport_unavailable",
        "route_unreachable"
    };

    /// <summary>
    /// Ordinal comparison, so case must match exactly: "Connect_Timeout" is not retryable.
    /// </summary>
    private static readonly HashSet<string> RetryableFailureClassSet =
        new HashSet<string>(RetryableFailureClassValues, StringComparer.Ordinal);

    /// <summary>
    /// Array.AsReadOnly wraps the array, so callers cannot change the list through this view.
    /// </summary>
    public static IReadOnlyList<string> RetryableFailureClasses { get; } =
        Array.AsReadOnly(RetryableFailureClassValues);

    /// <summary>
    /// A null class is treated as not retryable.
    /// </summary>
    public static bool IsRetryableFailure(string failureClass) =>
        failureClass is not null && RetryableFailureClassSet.Contains(failureClass);
}

public sealed class VpnFallbackPlan
{
    /// <summary>
    /// The constructor takes values TryParse has already validated and does no checks of its own.
    /// </summary>
    internal VpnFallbackPlan(
        string policyId,
        int sessionContractVersion,
        string vpnSessionId,
        int maxAttempts,
        DateTimeOffset expiresAt,
        IReadOnlyList<VpnFallbackCandidate> candidates)
    {
        PolicyId = policyId;
        SessionContractVersion = sessionContractVersion;
        VpnSessionId = vpnSessionId;
        MaxAttempts = maxAttempts;
        ExpiresAt = expiresAt;
        // Copying means later changes to the caller's list, here the parser's List, do not reach
        // the plan.
        Candidates = Copy(candidates);
    }

    /// <summary>
    /// Not stored: the parser accepts only this schema, so the constant is returned.
    /// </summary>
    public string SchemaVersion => VpnFallbackContract.SchemaVersion;
    public string PolicyId { get; }
    public int SessionContractVersion { get; }
    public string VpnSessionId { get; }
    public int MaxAttempts { get; }
    public DateTimeOffset ExpiresAt { get; }
    public IReadOnlyList<VpnFallbackCandidate> Candidates { get; }
    /// <summary>
    /// Always false, because the parser rejects plans whose payload_logged is true.
    /// </summary>
    public bool PayloadLogged => false;

    private static IReadOnlyList<VpnFallbackCandidate> Copy(IReadOnlyList<VpnFallbackCandidate> source)
    {
        var copy = new VpnFallbackCandidate[source.Count];
        for (var index = 0; index < source.Count; index++) copy[index] = source[index];
        return Array.AsReadOnly(copy);
    }
}

public sealed class VpnFallbackCandidate
{
    internal VpnFallbackCandidate(
        string attemptId,
        string protocolId,
        string routeId,
        string launchMethod,
        string configFormat,
        DateTimeOffset expiresAt,
        IReadOnlyList<string> retryOn,
        IReadOnlyList<string> requiredCapabilities,
        bool exportOnly,
        bool runtimeProven)
    {
        AttemptId = attemptId;
        ProtocolId = protocolId;
        RouteId = routeId;
        LaunchMethod = launchMethod;
        ConfigFormat = configFormat;
        ExpiresAt = expiresAt;
        // Both string lists are copied into fresh read-only arrays, detached from the parser's
        // lists.
        RetryOn = Copy(retryOn);
        RequiredCapabilities = Copy(requiredCapabilities);
        ExportOnly = exportOnly;
        RuntimeProven = runtimeProven;
    }

    public string AttemptId { get; }
    public string ProtocolId { get; }
    public string RouteId { get; }
    public string LaunchMethod { get; }
    public string ConfigFormat { get; }
    public DateTimeOffset ExpiresAt { get; }
    public IReadOnlyList<string> RetryOn { get; }
    public IReadOnlyList<string> RequiredCapabilities { get; }
    public bool ExportOnly { get; }
    public bool RuntimeProven { get; }

    private static IReadOnlyList<string> Copy(IReadOnlyList<string> source)
    {
        var copy = new string[source.Count];
        for (var index = 0; index < source.Count; index++) copy[index] = source[index];
        return Array.AsReadOnly(copy);
    }
}

public sealed class VpnFallbackPlatformCapabilities
{
    private readonly HashSet<string> supportedLaunchMethods;
    private readonly HashSet<string> supportedConfigFormats;
    private readonly HashSet<string> capabilities;

    /// <summary>
    /// Each argument must be non-null, and every item must be non-blank with no leading or trailing
    /// whitespace. Duplicates collapse silently into the sets.
    /// </summary>
    public VpnFallbackPlatformCapabilities(
        IEnumerable<string>? supportedLaunchMethods,
        IEnumerable<string>? supportedConfigFormats,
        IEnumerable<string>? capabilities)
    {
        this.supportedLaunchMethods = CopySet(
            supportedLaunchMethods,
            nameof(supportedLaunchMethods));
        this.supportedConfigFormats = CopySet(
            supportedConfigFormats,
            nameof(supportedConfigFormats));
        this.capabilities = CopySet(capabilities, nameof(capabilities));

        // Keep the immutable list as small as the deduplicated capability set.
        SupportedLaunchMethods = CopyList(this.supportedLaunchMethods);
        SupportedConfigFormats = CopyList(this.supportedConfigFormats);
        Capabilities = CopyList(this.capabilities);
    }

    public IReadOnlyList<string> SupportedLaunchMethods { get; }
    public IReadOnlyList<string> SupportedConfigFormats { get; }
    public IReadOnlyList<string> Capabilities { get; }

    /// <summary>
    /// Lookups are ordinal and case-sensitive, so "Direct" and "direct" are different methods.
    /// </summary>
    internal bool SupportsLaunchMethod(string launchMethod) =>
        supportedLaunchMethods.Contains(launchMethod);

    internal bool SupportsConfigFormat(string configFormat) =>
        supportedConfigFormats.Contains(configFormat);

    internal bool HasCapability(string capability) => capabilities.Contains(capability);

    /// <summary>
    /// A null source throws ArgumentNullException. The first bad item throws ArgumentException
    /// naming the parameter; for example, " tun" fails because trimming changes it.
    /// </summary>
    private static HashSet<string> CopySet(IEnumerable<string>? source, string parameterName)
    {
        if (source is null) throw new ArgumentNullException(parameterName);

        var copy = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in source)
        {
            if (String.IsNullOrWhiteSpace(item) ||
                !String.Equals(item, item.Trim(), StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "Capability values must be non-empty canonical strings.",
                    parameterName);
            }

            copy.Add(item);
        }
        return copy;
    }

    /// <summary>
    /// Sorting ordinally makes the list order independent of input order and set iteration. For
    /// example, {"b","a","A"} becomes ["A","a","b"], because uppercase code points come first.
    /// </summary>
    private static IReadOnlyList<string> CopyList(HashSet<string> source)
    {
        var copy = new string[source.Count];
        source.CopyTo(copy);
        Array.Sort(copy, StringComparer.Ordinal);
        return new ReadOnlyCollection<string>(copy);
    }
}

public static class VpnFallbackParser
{
    /// <summary>
    /// TryParse reports failures only through these stable codes; no exception text is exposed to
    /// callers.
    /// </summary>
    public const string InvalidJsonError = "fallback_plan_json_invalid";
    public const string SensitiveFieldError = "fallback_plan_sensitive_field_forbidden";
    public const string ShapeError = "fallback_plan_shape_invalid";
    public const string SchemaVersionError = "fallback_plan_schema_unsupported";
    public const string SessionContractVersionError = "fallback_plan_session_contract_unsupported";
    public const string MetadataError = "fallback_plan_metadata_invalid";
    public const string PayloadLoggingError = "fallback_plan_payload_logging_forbidden";
    public const string AttemptBoundError = "fallback_plan_attempt_bound_invalid";
    public const string ExpiredError = "fallback_plan_expired";
    public const string CandidateError = "fallback_plan_candidate_invalid";
    public const string CandidateExpiredError = "fallback_plan_candidate_expired";
    public const string CandidateIdentityError = "fallback_plan_candidate_identity_duplicate";
    public const string RetryClassError = "fallback_plan_retry_class_invalid";

    /// <summary>
    /// Length limits count UTF-16 characters. A value over its limit fails with the error code of
    /// the check that read it.
    /// </summary>
    private const int MaximumPolicyIdLength = 128;
    private const int MaximumSessionIdLength = 256;
    private const int MaximumAttemptIdLength = 256;
    private const int MaximumProtocolIdLength = 96;
    private const int MaximumRouteIdLength = 256;
    private const int MaximumLaunchMethodLength = 96;
    private const int MaximumConfigFormatLength = 96;
    private const int MaximumCapabilityLength = 96;

    /// <summary>
    /// The root object must contain exactly these eight names, no more and none missing.
    /// </summary>
    private static readonly string[] RootFields =
    {
        "schema_version",
        "policy_id",
        "session_contract_version",
        "vpn_session_id",
        "max_attempts",
        "expires_at",
        "candidates",
        "payload_logged"
    };

    private static readonly string[] CandidateFields =
    {
        "attempt_id",
        "protocol_id",
        "route_id",
        "launch_method",
        "config_format",
        "expires_at",
        "retry_on",
        "required_capabilities",
        "export_only",
        "runtime_proven"
    };

    /// <summary>
    /// These fragments are matched as substrings against names that have been lowercased with
    /// underscores and hyphens removed. Because "config" and "payload" would match two required
    /// fields, those two names are exempted by exact spelling.
    /// </summary>
    private static readonly string[] SensitiveFieldFragments =
    {
        "token",
        "secret",
        "credential",
        "password",
        "privatekey",
        "config",
        "account",
        "userid",
        "username",
        "deviceid",
        "clientid",
        "email",
        "phone",
        "identity",
        "endpoint",
        "hostname",
        "address",
        "admission",
        "subscription",
        "payload"
    };

    /// <summary>
    /// On success, plan is set and errorCode is empty. On failure, plan stays null and errorCode
    /// holds one of the constants above. Every expiry check uses the supplied now, not the system
    /// clock.
    /// </summary>
    public static bool TryParse(
        string? json,
        DateTimeOffset now,
        out VpnFallbackPlan? plan,
        out string errorCode)
    {
        plan = null;
        // The default code covers null, empty or whitespace input, which returns false before any
        // parsing.
        errorCode = InvalidJsonError;

        if (String.IsNullOrWhiteSpace(json)) return false;

        try
        {
            // Strict parsing: comments, trailing commas and nesting deeper than 16 all raise
            // JsonException, which is reported as InvalidJsonError.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 16
            });
            var root = document.RootElement;

            if (root.ValueKind is not JsonValueKind.Object)
            {
                return Fail(ShapeError, out errorCode);
            }

            // This scan runs before the shape check and covers names at every depth, including
            // inside candidates. An extra root field such as "user_email" therefore yields
            // SensitiveFieldError rather than ShapeError. Only names are scanned, not string
            // values.
            if (ContainsSensitiveField(root))
            {
                return Fail(SensitiveFieldError, out errorCode);
            }

            // Once this passes, every root field exists exactly once, so the GetProperty calls
            // below cannot miss.
            if (!HasExactFields(root, RootFields))
            {
                return Fail(ShapeError, out errorCode);
            }

            if (!TryReadString(root, "schema_version", VpnFallbackContract.SchemaVersion.Length, out var schemaVersion) ||
                !String.Equals(schemaVersion, VpnFallbackContract.SchemaVersion, StringComparison.Ordinal))
            {
                return Fail(SchemaVersionError, out errorCode);
            }

            if (!TryReadInt32(root, "session_contract_version", out var sessionContractVersion) ||
                sessionContractVersion != VpnFallbackContract.SessionContractVersion)
            {
                return Fail(SessionContractVersionError, out errorCode);
            }

            if (!TryReadString(
                    root,
                    "policy_id",
                    MaximumPolicyIdLength,
                    out var policyId) ||
                !TryReadString(
                    root,
                    "vpn_session_id",
                    MaximumSessionIdLength,
                    out var vpnSessionId))
            {
                return Fail(MetadataError, out errorCode);
            }

            // Only a literal JSON false is accepted; true or a non-boolean value both give
            // PayloadLoggingError.
            if (!TryReadBoolean(root, "payload_logged", out var payloadLogged) || payloadLogged)
            {
                return Fail(PayloadLoggingError, out errorCode);
            }

            // The value must be a JSON number that fits in Int32; the string "2" is rejected.
            if (!TryReadInt32(root, "max_attempts", out var maxAttempts) ||
                maxAttempts < 1 ||
                maxAttempts > VpnFallbackContract.MaximumAttempts)
            {
                return Fail(AttemptBoundError, out errorCode);
            }

            if (!TryReadTimestamp(root, "expires_at", out var planExpiresAt))
            {
                return Fail(MetadataError, out errorCode);
            }

            var comparisonNow = now.ToUniversalTime();
            // Expiry is exclusive: a plan whose expires_at equals now is already expired.
            if (planExpiresAt <= comparisonNow)
            {
                return Fail(ExpiredError, out errorCode);
            }

            var candidatesElement = root.GetProperty("candidates");
            if (candidatesElement.ValueKind is not JsonValueKind.Array)
            {
                return Fail(CandidateError, out errorCode);
            }

            var candidateCount = candidatesElement.GetArrayLength();
            if (candidateCount < 1 ||
                candidateCount > VpnFallbackContract.MaximumCandidates)
            {
                return Fail(AttemptBoundError, out errorCode);
            }

            // The candidates keep the same order as the JSON array.
            var candidates = new List<VpnFallbackCandidate>(candidateCount);
            // Both sets span the whole array, so uniqueness is enforced across all candidates, not
            // just within one.
            var attemptIds = new HashSet<string>(StringComparer.Ordinal);
            var identities = new HashSet<string>(StringComparer.Ordinal);

            foreach (var candidateElement in candidatesElement.EnumerateArray())
            {
                // Each candidate must be an object with exactly the ten candidate fields, with no
                // extras or repeats.
                if (candidateElement.ValueKind is not JsonValueKind.Object ||
                    !HasExactFields(candidateElement, CandidateFields))
                {
                    return Fail(CandidateError, out errorCode);
                }

                if (!TryReadString(
                        candidateElement,
                        "attempt_id",
                        MaximumAttemptIdLength,
                        out var attemptId) ||
                    !TryReadString(
                        candidateElement,
                        "protocol_id",
                        MaximumProtocolIdLength,
                        out var protocolId) ||
                    !TryReadString(
                        candidateElement,
                        "route_id",
                        MaximumRouteIdLength,
                        out var routeId) ||
                    !TryReadString(
                        candidateElement,
                        "launch_method",
                        MaximumLaunchMethodLength,
                        out var launchMethod) ||
                    !TryReadString(
                        candidateElement,
                        "config_format",
                        MaximumConfigFormatLength,
                        out var configFormat) ||
                    !TryReadTimestamp(
                        candidateElement,
                        "expires_at",
                        out var candidateExpiresAt) ||
                    !TryReadBoolean(candidateElement, "export_only", out var exportOnly) ||
                    !TryReadBoolean(
                        candidateElement,
                        "runtime_proven",
                        out var runtimeProven))
                {
                    return Fail(CandidateError, out errorCode);
                }

                // A candidate must outlive now and may not outlive its plan. With a plan expiring
                // at 12:00Z, a candidate expiring at 12:00Z passes and one at 12:00:01Z fails.
                if (candidateExpiresAt <= comparisonNow ||
                    candidateExpiresAt > planExpiresAt)
                {
                    return Fail(CandidateExpiredError, out errorCode);
                }

                // retry_on may be empty and can hold at most 8 distinct entries;
                // required_capabilities needs 1 to 32. Every item in either array is limited to 96
                // characters.
                if (!TryReadStringArray(
                        candidateElement,
                        "retry_on",
                        minimumCount: 0,
                        VpnFallbackContract.RetryableFailureClasses.Count,
                        MaximumCapabilityLength,
                        out var retryOn) ||
                    !TryReadStringArray(
                        candidateElement,
                        "required_capabilities",
                        minimumCount: 1,
                        maximumCount: 32,
                        MaximumCapabilityLength,
                        out var requiredCapabilities))
                {
                    return Fail(CandidateError, out errorCode);
                }

                // Unknown retry classes get their own error code, RetryClassError, separate from
                // structural candidate errors.
                foreach (var retryClass in retryOn)
                {
                    if (!VpnFallbackContract.IsRetryableFailure(retryClass))
                    {
                        return Fail(RetryClassError, out errorCode);
                    }
                }

                // The unit separator cannot appear inside either part, because TryReadString
                // rejects control characters. So "a"+"b_c" and "a_b"+"c" produce different keys.
                var identity = protocolId + "\u001F" + routeId;
                // A repeated attempt_id, or a repeated protocol_id and route_id pair, rejects the
                // whole plan.
                if (!attemptIds.Add(attemptId) || !identities.Add(identity))
                {
                    return Fail(CandidateIdentityError, out errorCode);
                }

                candidates.Add(new VpnFallbackCandidate(
                    attemptId,
                    protocolId,
                    routeId,
                    launchMethod,
                    configFormat,
                    candidateExpiresAt,
                    retryOn,
                    requiredCapabilities,
                    exportOnly,
                    runtimeProven));
            }

            // The plan is built only after every candidate has passed, so a single bad candidate
            // means no plan is returned.
            plan = new VpnFallbackPlan(
                policyId,
                sessionContractVersion,
                vpnSessionId,
                maxAttempts,
                planExpiresAt,
                candidates);
            errorCode = "";
            return true;
        }
        catch (JsonException)
        {
            return Fail(InvalidJsonError, out errorCode);
        }
    }

    /// <summary>
    /// Returns false as soon as an unknown name or a repeated name is seen; repeats can reach this
    /// point because JsonDocument keeps duplicate properties. SetEquals then catches missing names.
    /// For example, {"a":1,"a":2} checked against ["a"] fails on the second Add.
    /// </summary>
    private static bool HasExactFields(
        JsonElement value,
        IReadOnlyList<string> requiredFields)
    {
        // Every field is mandatory. Provided names must be unique and exactly match the
        // requested schema; this contract has no optional fields.
        var requiredFieldSet = new HashSet<string>(requiredFields, StringComparer.Ordinal);
        var providedFields = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            if (!requiredFieldSet.Contains(property.Name) ||
                !providedFields.Add(property.Name))
            {
                return false;
            }
        }

        return providedFields.SetEquals(requiredFieldSet);
    }

    /// <summary>
    /// The caller must confirm the property exists first, because GetProperty throws when it is
    /// absent. A value fails if it is blank, too long, padded with whitespace (" id"), or contains
    /// any control character.
    /// </summary>
    private static bool TryReadString(
        JsonElement value,
        string propertyName,
        int maximumLength,
        out string result)
    {
        result = "";

        var element = value.GetProperty(propertyName);
        if (element.ValueKind is not JsonValueKind.String) return false;

        var text = element.GetString();
        if (String.IsNullOrWhiteSpace(text) ||
            text.Length > maximumLength ||
            !String.Equals(text, text.Trim(), StringComparison.Ordinal))
        {
            return false;
        }

        // UTF-16 control characters are never valid plan metadata. This prevents log
        // forging and keeps identifiers safe even if an opaque value is reported in
        // diagnostics after it has passed the parser.
        foreach (var character in text)
        {
            if (Char.IsControl(character)) return false;
        }

        result = text;
        return true;
    }

    private static bool TryReadInt32(
        JsonElement value,
        string propertyName,
        out int result)
    {
        result = 0;
        var element = value.GetProperty(propertyName);
        return element.ValueKind is JsonValueKind.Number &&
            element.TryGetInt32(out result);
    }

    /// <summary>
    /// result is false on every failure, so only the return value tells a JSON false apart from a
    /// missing boolean.
    /// </summary>
    private static bool TryReadBoolean(
        JsonElement value,
        string propertyName,
        out bool result)
    {
        result = false;
        var element = value.GetProperty(propertyName);
        if (element.ValueKind is JsonValueKind.True)
        {
            result = true;
            return true;
        }

        return element.ValueKind is JsonValueKind.False;
    }

    /// <summary>
    /// Requires a 'T' after the first character and an explicit offset: a trailing Z, or a '+' or
    /// '-' after the 'T'. A value like "…T12:00:00" fails because its hyphens all come before the
    /// 'T'. Accepted values are converted to UTC, so "…T12:00:00+03:00" becomes 09:00 UTC.
    /// </summary>
    private static bool TryReadTimestamp(
        JsonElement value,
        string propertyName,
        out DateTimeOffset timestamp)
    {
        timestamp = default;
        var element = value.GetProperty(propertyName);
        if (element.ValueKind is not JsonValueKind.String) return false;

        var text = element.GetString();
        if (String.IsNullOrWhiteSpace(text) ||
            !String.Equals(text, text.Trim(), StringComparison.Ordinal))
        {
            return false;
        }

        var separator = text.IndexOf('T');
        var hasExplicitOffset = text.EndsWith("Z", StringComparison.Ordinal) ||
            text.LastIndexOf('+') > separator ||
            text.LastIndexOf('-') > separator;
        if (separator <= 0 || !hasExplicitOffset)
        {
            return false;
        }

        // After the offset pre-check, the parsing itself is left to System.Text.Json's ISO 8601
        // reader.
        if (!element.TryGetDateTimeOffset(out timestamp))
        {
            return false;
        }

        // Normalising to a zero offset keeps the stored ExpiresAt values consistent for comparison
        // and display.
        timestamp = timestamp.ToUniversalTime();
        return true;
    }

    /// <summary>
    /// The array length is checked before any item is read. Items must be non-blank strings,
    /// unpadded, within the length limit, and ordinally unique.
    /// </summary>
    private static bool TryReadStringArray(
        JsonElement value,
        string propertyName,
        int minimumCount,
        int maximumCount,
        int maximumItemLength,
        out IReadOnlyList<string> result)
    {
        result = Array.Empty<string>();
        var element = value.GetProperty(propertyName);
        if (element.ValueKind is not JsonValueKind.Array) return false;

        var arrayLength = element.GetArrayLength();
        if (arrayLength < minimumCount || arrayLength > maximumCount) return false;

        var items = new List<string>(arrayLength);
        var unique = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in element.EnumerateArray())
        {
            if (item.ValueKind is not JsonValueKind.String) return false;
            var text = item.GetString();
            if (String.IsNullOrWhiteSpace(text) ||
                text.Length > maximumItemLength ||
                !String.Equals(text, text.Trim(), StringComparison.Ordinal) ||
                !unique.Add(text))
            {
                return false;
            }

            items.Add(text);
        }

        result = items.AsReadOnly();
        return true;
    }

    /// <summary>
    /// Recurses through objects and arrays; the depth is bounded by the parser's MaxDepth of 16.
    /// </summary>
    private static bool ContainsSensitiveField(JsonElement value)
    {
        if (value.ValueKind is JsonValueKind.Object)
        {
            foreach (var property in value.EnumerateObject())
            {
                if (IsSensitiveFieldName(property.Name) || ContainsSensitiveField(property.Value))
                {
                    return true;
                }
            }
        }
        else if (value.ValueKind is JsonValueKind.Array)
        {
            foreach (var child in value.EnumerateArray())
            {
                if (ContainsSensitiveField(child)) return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The exemptions match exact spellings only. "Private-Key" normalises to "privatekey" and is
    /// rejected, and "configFormat" becomes "configformat", which still contains "config".
    /// </summary>
    private static bool IsSensitiveFieldName(string name)
    {
        if (String.Equals(name, "config_format", StringComparison.Ordinal) ||
            String.Equals(name, "payload_logged", StringComparison.Ordinal))
        {
            return false;
        }

        var normalized = name.Replace("_", "").Replace("-", "").ToLowerInvariant();
        foreach (var fragment in SensitiveFieldFragments)
        {
            if (normalized.Contains(fragment, StringComparison.Ordinal)) return true;
        }

        return false;
    }

    /// <summary>
    /// Lets each check set the error code and return false in a single return statement.
    /// </summary>
    private static bool Fail(string error, out string errorCode)
    {
        errorCode = error;
        return false;
    }
}
