/*
 * Implements the licence service with fixed answers. GetStatusAsync always reports LicensedActive
 * and IsOperational always returns true. Every other member completes at once with a
 * default-constructed result or does nothing, so a shop that registers it passes the licence check
 * without contacting a licence server.
 */
using QUALARA.Licensing;
using QUALARA.Licensing.Models;

namespace QUALARA.Tests
{
    /// <summary>The tests' own operational licence: translation tests begin behind the check.</summary>
    public class OperationalLicense : IQualaraLicenseService
    {
        public Task<LicenseStatusInfo> GetStatusAsync(CancellationToken cancellationToken = default)
            => Task.FromResult(new LicenseStatusInfo { State = LicenseState.LicensedActive });
        public Task<ActivationResult> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default)
            => Task.FromResult(new ActivationResult());
        public Task RemoveLicenseAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task<TriggerHeartbeatResult> TriggerHeartbeatAsync(CancellationToken cancellationToken = default)
            => Task.FromResult(new TriggerHeartbeatResult());
        public bool IsOperational() => true;
        public void InvalidateCache() { }
    }
}
