/*
 * Keeps the release-pending marker in AppSettings consistent with the stored V2 session identity.
 * Before a release, TryMarkPending sets or clears the marker; RepairOrphanedPending clears a
 * marker left with no identity behind it. These methods change only the settings object in memory
 * and save nothing. The readiness proof and identity types below are the inputs of the billing
 * API's V2 session calls.
 */
namespace drariZa;

/// <summary>
/// Фиксирует намерение закрыть session release-first, чтобы прерванный disconnect
/// не потерял завершение сессии.
/// </summary>
public static class WindowsConnectIpSessionReleaseState
{
    /// <summary>
    /// An identity is complete only when the contract version is exactly 2 and both the session id
    /// and the attempt id are non-blank.
    /// </summary>
    public static bool HasCompleteV2Identity(AppSettings settings)
    {
        return settings is not null
            && settings.WindowsConnectIpV2SessionContractVersion == 2
            && !string.IsNullOrWhiteSpace(settings.WindowsConnectIpV2SessionId)
            && !string.IsNullOrWhiteSpace(settings.WindowsConnectIpV2AttemptId);
    }

    /// <summary>
    /// This returns true only when it changed something, that is, when the marker was set but no
    /// identity field is present. A partial identity keeps its marker.
    /// </summary>
    public static bool RepairOrphanedPending(AppSettings settings)
    {
        if (settings is null
            || !settings.WindowsConnectIpV2ReleasePending
            || !IsV2IdentityAbsent(settings))
        {
            return false;
        }
        settings.WindowsConnectIpV2State = null;
        settings.WindowsConnectIpV2ReleasePending = false;
        return true;
    }

    /// <summary>
    /// The result is true only for a complete identity. For example, version 2 with a session id
    /// but a blank attempt id still sets release_pending and the flag, yet returns false. With no
    /// identity at all, the marker is cleared.
    /// </summary>
    public static bool TryMarkPending(AppSettings settings)
    {
        if (settings is null)
        {
            return false;
        }
        if (!HasCompleteV2Identity(settings))
        {
            if (IsV2IdentityAbsent(settings))
            {
                settings.WindowsConnectIpV2State = null;
                settings.WindowsConnectIpV2ReleasePending = false;
            }
            else
            {
                settings.WindowsConnectIpV2State = "release_pending";
                settings.WindowsConnectIpV2ReleasePending = true;
            }
            return false;
        }
        settings.WindowsConnectIpV2State = "release_pending";
        settings.WindowsConnectIpV2ReleasePending = true;
        return true;
    }

    private static bool IsV2IdentityAbsent(AppSettings settings)
    {
        // For example, version 1 with both ids blank is not absent, so TryMarkPending treats it as
        // partial and marks it pending.
        return settings.WindowsConnectIpV2SessionContractVersion <= 0
               && string.IsNullOrWhiteSpace(settings.WindowsConnectIpV2SessionId)
               && string.IsNullOrWhiteSpace(settings.WindowsConnectIpV2AttemptId);
    }
}

public sealed class WindowsConnectIpReadinessProof
{
    [System.Text.Json.Serialization.JsonPropertyName("tun_present")]
    public bool TunPresent { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("first_tx")]
    public bool FirstTx { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("first_rx")]
    public bool FirstRx { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("dns")]
    public bool Dns { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("https")]
    public bool Https { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("expected_egress")]
    public bool ExpectedEgress { get; set; }

    /// <summary>
    /// This sets all six checks to true.
    /// </summary>
    public static WindowsConnectIpReadinessProof Ready()
    {
        return new WindowsConnectIpReadinessProof
        {
            TunPresent = true,
            FirstTx = true,
            FirstRx = true,
            Dns = true,
            Https = true,
            ExpectedEgress = true
        };
    }
}

public sealed class WindowsConnectIpV2SessionIdentity
{
    public int ContractVersion { get; init; }

    public string VpnSessionId { get; init; } = "";

    public string AttemptId { get; init; } = "";

    /// <summary>
    /// This applies the same rule as HasCompleteV2Identity, but to launch metadata instead of
    /// settings.
    /// </summary>
    public bool IsComplete => ContractVersion == 2
                              && !string.IsNullOrWhiteSpace(VpnSessionId)
                              && !string.IsNullOrWhiteSpace(AttemptId);

    /// <summary>
    /// Null ids in the metadata become empty strings; the metadata itself must not be null, or the
    /// first property read throws.
    /// </summary>
    public static WindowsConnectIpV2SessionIdentity FromMetadata(WindowsConnectIpLaunchMetadata metadata)
    {
        return new WindowsConnectIpV2SessionIdentity
        {
            ContractVersion = metadata.SessionContractVersion,
            VpnSessionId = metadata.VpnSessionId ?? "",
            AttemptId = metadata.AttemptId ?? ""
        };
    }
}
