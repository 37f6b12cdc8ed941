/*
 * Decides which candidate in a fallback plan may be tried next, given the attempt IDs already
 * reported in order and the failure class of the last one. TrySelectNext runs a fixed series of
 * gates: arguments, plan expiry, ordered attempt history, failure classification and its retry
 * allowlist, remaining budget, candidate expiry, export and runtime flags, and platform support.
 * The first gate that fails sets one of the error constants and returns false. Only when every
 * gate passes does it return the candidate whose position equals the number of attempts so far.
 */
using System;
using System.Collections.Generic;

namespace drariZa;

public static class VpnFallbackPlanner
{
    public const string StateError = "fallback_attempt_state_invalid";
    public const string PlanExpiredError = "fallback_plan_expired";
    public const string FailureMissingError = "fallback_failure_missing";
    public const string TerminalFailureError = "fallback_failure_terminal";
    public const string RetryNotAllowedError = "fallback_retry_not_allowed";
    public const string AttemptsExhaustedError = "fallback_attempts_exhausted";
    public const string CandidateExpiredError = "fallback_candidate_expired";
    public const string ExportOnlyError = "fallback_candidate_export_only";
    public const string RuntimeNotProvenError = "fallback_candidate_runtime_not_proven";
    public const string LaunchMethodUnsupportedError = "fallback_launch_method_unsupported";
    public const string ConfigFormatUnsupportedError = "fallback_config_format_unsupported";
    public const string CapabilityMissingError = "fallback_required_capability_missing";

    /// <summary>
    /// Returns true with the selected candidate, or false with one error constant; because the
    /// checks run in a fixed order, the first rule that fails decides which code the caller sees.
    /// </summary>
    public static bool TrySelectNext(
        VpnFallbackPlan plan,
        VpnFallbackPlatformCapabilities platform,
        DateTimeOffset now,
        IReadOnlyList<string> attemptedAttemptIds,
        string failureClass,
        out VpnFallbackCandidate candidate,
        out string errorCode)
    {
        candidate = null;
        // StateError is the default so that the early null-argument exit still reports a code.
        errorCode = StateError;
        if (plan is null || platform is null || attemptedAttemptIds is null)
        {
            return false;
        }

        var utcNow = now.ToUniversalTime();
        // Invariant: an expired plan stops selection before any candidate work,
        // deep link, recognizer action, or new network attempt.
        if (plan.ExpiresAt <= utcNow)
        {
            return Fail(PlanExpiredError, out errorCode);
        }

        // A history longer than either limit cannot match the plan; rejecting it here also keeps
        // the index loop below within Candidates.
        if (attemptedAttemptIds.Count > plan.MaxAttempts
            || attemptedAttemptIds.Count > plan.Candidates.Count)
        {
            return Fail(StateError, out errorCode);
        }

        // Invariant: a client cannot skip the declared narrow fallback order
        // by reporting an arbitrary attempt identifier.
        for (var index = 0; index < attemptedAttemptIds.Count; index++)
        {
            // This is an exact, position-by-position ordinal match, so history ["a","b"] is
            // accepted only if Candidates[0] and Candidates[1] carry exactly those IDs; a
            // different case or order is rejected.
            if (!string.Equals(
                attemptedAttemptIds[index],
                plan.Candidates[index].AttemptId,
                StringComparison.Ordinal))
            {
                return Fail(StateError, out errorCode);
            }
        }

        if (attemptedAttemptIds.Count == 0)
        {
            // Invariant: the first candidate is always the recommendation and
            // never requires, or receives, a failure classification.
            if (failureClass is not null)
            {
                return Fail(StateError, out errorCode);
            }
        }
        else
        {
            if (failureClass is null)
            {
                return Fail(FailureMissingError, out errorCode);
            }

            // Only classes the contract marks retryable can advance; any other class ends
            // selection with TerminalFailureError.
            if (!VpnFallbackContract.IsRetryableFailure(failureClass))
            {
                return Fail(TerminalFailureError, out errorCode);
            }

            // Here Count is at least 1, so equality means the budget is spent: with MaxAttempts 2
            // and two attempts reported, no third candidate is chosen.
            if (attemptedAttemptIds.Count >= plan.MaxAttempts
                || attemptedAttemptIds.Count >= plan.Candidates.Count)
            {
                return Fail(AttemptsExhaustedError, out errorCode);
            }

            // Invariant: every retryable transition is an explicit allowlist on
            // the just-finished candidate. There is no broad retry fallback.
            if (!ContainsOrdinal(
                plan.Candidates[attemptedAttemptIds.Count - 1].RetryOn,
                failureClass))
            {
                return Fail(RetryNotAllowedError, out errorCode);
            }
        }

        // This check also covers the first-attempt path (Count 0), so an empty candidate list or a
        // MaxAttempts of 0 yields AttemptsExhaustedError.
        if (attemptedAttemptIds.Count >= plan.MaxAttempts
            || attemptedAttemptIds.Count >= plan.Candidates.Count)
        {
            return Fail(AttemptsExhaustedError, out errorCode);
        }

        // The index equals the number of attempts, so after two attempts Candidates[2] is chosen.
        var selected = plan.Candidates[attemptedAttemptIds.Count];
        // An expired candidate is not skipped: selection stops here rather than moving to a later
        // candidate.
        if (selected.ExpiresAt <= utcNow)
        {
            return Fail(CandidateExpiredError, out errorCode);
        }

        // Invariant: export-only and unproven candidates are visible plan data
        // but not actionable application material.
        if (selected.ExportOnly)
        {
            return Fail(ExportOnlyError, out errorCode);
        }

        if (!selected.RuntimeProven)
        {
            return Fail(RuntimeNotProvenError, out errorCode);
        }

        // Invariant: launch method and config format must both be advertised by
        // the current platform; one supported value cannot masquerade as both.
        if (!platform.SupportsLaunchMethod(selected.LaunchMethod))
        {
            return Fail(LaunchMethodUnsupportedError, out errorCode);
        }

        if (!platform.SupportsConfigFormat(selected.ConfigFormat))
        {
            return Fail(ConfigFormatUnsupportedError, out errorCode);
        }

        // Every listed capability must be present on the platform; an empty list passes.
        foreach (var capability in selected.RequiredCapabilities)
        {
            if (!platform.HasCapability(capability))
            {
                return Fail(CapabilityMissingError, out errorCode);
            }
        }

        // candidate is assigned only here, so it stays null on every false return.
        candidate = selected;
        errorCode = string.Empty;
        return true;
    }

    /// <summary>
    /// Linear, case-sensitive membership test used for the RetryOn allowlist.
    /// </summary>
    private static bool ContainsOrdinal(IReadOnlyList<string> values, string expected)
    {
        foreach (var value in values)
        {
            if (string.Equals(value, expected, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Sets the code and returns false so each gate can be a single return statement.
    /// </summary>
    private static bool Fail(string error, out string errorCode)
    {
        errorCode = error;
        return false;
    }
}
