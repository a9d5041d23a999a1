/*
 * Carries license, trial and remote-kill state with their dates, remaining day counts, the server
 * URL and key for display, and the outcome of the last heartbeat call in HeartbeatDiagnostics.
 * Every property is init-only, so values are fixed once the object is built. Strings default to
 * empty rather than null, while LastHeartbeat and both nullable dates have no default and can be
 * null.
 */
namespace QUALARA.TranslationService.Models;

public class LicenseStatusVm
{
    public bool IsLicensed { get; init; }
    public bool IsLicensedInGrace { get; init; }
    public bool IsLicensedExpired { get; init; }
    public bool IsRemoteKilled { get; init; }
    public bool IsTrialActive { get; init; }
    public bool IsTrialExpired { get; init; }
    public DateTime? ValidUntilUtc { get; init; }
    public int GraceRemainingDays { get; init; }
    public int TrialRemainingDays { get; init; }
    public int TrialDays { get; init; }
    public DateTime? LastServerPingUtc { get; init; }
    public string StateName { get; init; } = String.Empty;
    public string DisplayLicenseKey { get; init; } = String.Empty;
    public string RemoteKillReason { get; init; } = String.Empty;
    public string LicenseServerUrl { get; init; } = String.Empty;
    public bool HasPublicKey { get; init; }
    public HeartbeatDiagnostics LastHeartbeat { get; init; }
    public bool AutoActivationSuppressed { get; init; }
}

public class HeartbeatDiagnostics
{
    public bool Sent { get; init; }
    public string Status { get; init; } = string.Empty;
    public bool KillApplied { get; init; }
    public string KillReason { get; init; } = string.Empty;
    public bool AutoActivated { get; init; }
    public string AutoActivationLicenseKey { get; init; } = string.Empty;
    public string Error { get; init; } = string.Empty;
    public string StateAtCall { get; init; } = string.Empty;
}
