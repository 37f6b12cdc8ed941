/*
 * Decides whether the host may be bridged and, if not, why, failing closed. A bridge that is not
 * operational, a signal source that throws or returns null, and any signal not positively
 * confirmed all give a not-ready result with a reason code. Probe gathers the operational flag and
 * the host signals, and Evaluate checks them in a fixed order and returns the first failing
 * reason. Each tri-state check separates an explicit No, which names the problem, from any other
 * non-Yes value, which is reported as unverified.
 */
using System;
using System.Collections.Generic;
namespace drariZa
{
  /// <summary>
  /// In Probe's results Ready is true exactly when ReasonCode is the ready code; Signals holds what
  /// was read, or all-Unknown signals with port 0.
  /// </summary>
  public sealed class WindowsRdpHostBridgeReadinessResult
  {
    internal WindowsRdpHostBridgeReadinessResult(
      bool ready,
      string reasonCode,
      WindowsRdpHostSignals signals)
    {
      Ready = ready;
      ReasonCode = reasonCode;
      Signals = signals;
    }
    public bool Ready { get; }
    public string ReasonCode { get; }
    public WindowsRdpHostSignals Signals { get; }
  }

  /// <summary>Fail-closed host-bridge readiness.</summary>
  public sealed class WindowsRdpHostBridgeReadiness
  {
    private readonly IWindowsRdpHostSignalSource source;
    private readonly Func<bool> bridgeOperational;
    public WindowsRdpHostBridgeReadiness(IWindowsRdpHostSignalSource? source = null, Func<bool>? bridgeOperational = null)
    {
      this.source = source ?? new WindowsRdpHostSystemSignalSource();
      // Without a delegate the bridge counts as not operational, so the public Probe() reports
      // not-ready.
      this.bridgeOperational = bridgeOperational ?? (() => false);
    }

    public WindowsRdpHostBridgeReadinessResult Probe()
    {
      bool operational;
      try
      {
        operational = bridgeOperational();
      }
      catch
      {
        // A throwing delegate is treated the same as one that returns false.
        operational = false;
      }
      return Probe(operational);
    }

    internal WindowsRdpHostBridgeReadinessResult Probe(bool bridgeIsOperational)
    {
      // Returns before the signal source is read, so no host queries happen when the bridge is
      // down.
      if (!bridgeIsOperational)
      {
        return new WindowsRdpHostBridgeReadinessResult(
          false,
          "rdp_host_bridge_not_operational",
          UnknownSignals());
      }
      WindowsRdpHostSignals signals;
      try
      {
        // A null or throwing source falls back to all-Unknown signals, which Evaluate rejects at
        // its first edition check as rdp_host_edition_unverified.
        signals = source.ReadSignals() ?? UnknownSignals();
      }
      catch
      {
        signals = UnknownSignals();
      }
      var reason = Evaluate(signals, bridgeIsOperational: true);
      return new WindowsRdpHostBridgeReadinessResult(
        string.Equals(reason, "rdp_host_bridge_ready", StringComparison.Ordinal),
        reason,
        signals);
    }

    /// <summary>
    /// Order matters. With edition Yes, RDP Unknown and firewall UnsafeOpen, the result is
    /// rdp_host_policy_unverified, because the firewall check is never reached.
    /// </summary>
    public static string Evaluate(WindowsRdpHostSignals? signals, bool bridgeIsOperational)
    {
      if (!bridgeIsOperational) return "rdp_host_bridge_not_operational";
      if (signals == null) return "rdp_host_bridge_signals_unavailable";
      if (signals.EditionSupported == WindowsRdpSignalState.No) return "rdp_host_edition_unsupported";
      if (signals.EditionSupported != WindowsRdpSignalState.Yes) return "rdp_host_edition_unverified";
      if (signals.RdpEnabled == WindowsRdpSignalState.No) return "rdp_host_disabled";
      if (signals.RdpEnabled != WindowsRdpSignalState.Yes) return "rdp_host_policy_unverified";
      if (signals.NlaRequired == WindowsRdpSignalState.No) return "rdp_host_nla_required";
      if (signals.NlaRequired != WindowsRdpSignalState.Yes) return "rdp_host_nla_unverified";
      if (signals.TermServiceRunning == WindowsRdpSignalState.No) return "rdp_host_service_unavailable";
      if (signals.TermServiceRunning != WindowsRdpSignalState.Yes) return "rdp_host_service_unverified";
      // Port validity is checked before the listener's Unknown state, so a port of 0 or 70000
      // reports unavailable even when the listener is only unverified.
      if (signals.ConfiguredPort < 1 || signals.ConfiguredPort > 65535 || signals.ListenerPresent == WindowsRdpSignalState.No) return "rdp_host_listener_unavailable";
      if (signals.ListenerPresent != WindowsRdpSignalState.Yes) return "rdp_host_listener_unverified";
      if (signals.CurrentUserAllowed == WindowsRdpSignalState.No) return "rdp_host_user_not_allowed";
      if (signals.CurrentUserAllowed != WindowsRdpSignalState.Yes) return "rdp_host_user_unverified";
      // Only Blocked passes: UnsafeOpen and ScopedOpen both count as unsafe, and any other value
      // is unverified.
      if (signals.Firewall == WindowsRdpFirewallState.UnsafeOpen || signals.Firewall == WindowsRdpFirewallState.ScopedOpen) return "rdp_host_firewall_scope_unsafe";
      if (signals.Firewall != WindowsRdpFirewallState.Blocked) return "rdp_host_firewall_unverified";
      return "rdp_host_bridge_ready";
    }

    /// <summary>
    /// Port 0 lies outside 1..65535, so these signals would fail the listener check even if every
    /// state were Yes.
    /// </summary>
    private static WindowsRdpHostSignals UnknownSignals() => new WindowsRdpHostSignals(WindowsRdpSignalState.Unknown, WindowsRdpSignalState.Unknown, WindowsRdpSignalState.Unknown, WindowsRdpSignalState.Unknown, WindowsRdpSignalState.Unknown, WindowsRdpSignalState.Unknown, WindowsRdpFirewallState.Unknown, 0);
  }

  /// <summary>
  /// An immutable snapshot of host state that Evaluate reads; each tri-state field counts only when
  /// it is Yes.
  /// </summary>
  public sealed class WindowsRdpHostSignals
  {
    public WindowsRdpHostSignals(
      WindowsRdpSignalState editionSupported,
      WindowsRdpSignalState rdpEnabled,
      WindowsRdpSignalState nlaRequired,
      WindowsRdpSignalState termServiceRunning,
      WindowsRdpSignalState listenerPresent,
      WindowsRdpSignalState currentUserAllowed,
      WindowsRdpFirewallState firewall,
      int configuredPort)
    {
      EditionSupported = editionSupported;
      RdpEnabled = rdpEnabled;
      NlaRequired = nlaRequired;
      TermServiceRunning = termServiceRunning;
      ListenerPresent = listenerPresent;
      CurrentUserAllowed = currentUserAllowed;
      Firewall = firewall;
      ConfiguredPort = configuredPort;
    }
    public WindowsRdpSignalState EditionSupported { get; }
    public WindowsRdpSignalState RdpEnabled { get; }
    public WindowsRdpSignalState NlaRequired { get; }
    public WindowsRdpSignalState TermServiceRunning { get; }
    public WindowsRdpSignalState ListenerPresent { get; }
    public WindowsRdpSignalState CurrentUserAllowed { get; }
    public WindowsRdpFirewallState Firewall { get; }
    public int ConfiguredPort { get; }
  }
  /// <summary>
  /// Pairs a readiness outcome with a list of capability records, which is stored as given.
  /// </summary>
  public sealed class WindowsRdpHostCapabilityResult
  {
    internal WindowsRdpHostCapabilityResult(
      bool ready,
      string reasonCode,
      WindowsRdpHostSignals signals,
      IReadOnlyList<WindowsAccessCapabilityRecord> capabilities)
    {
      Ready = ready;
      ReasonCode = reasonCode;
      Signals = signals;
      Capabilities = capabilities;
    }
    public bool Ready { get; }
    public string ReasonCode { get; }
    public WindowsRdpHostSignals Signals { get; }
    public IReadOnlyList<WindowsAccessCapabilityRecord> Capabilities { get; }
  }
}
