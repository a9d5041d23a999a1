// Stand-in for the maker's QUALARA.Licensing library (it never grants a licence): the licence service contract.
using QUALARA.Licensing.Models;

namespace QUALARA.Licensing
{
    public interface IQualaraLicenseService
    {
        Task<LicenseStatusInfo> GetStatusAsync(CancellationToken cancellationToken = default);
        Task<ActivationResult> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default);
        Task RemoveLicenseAsync(CancellationToken cancellationToken = default);
        Task<TriggerHeartbeatResult> TriggerHeartbeatAsync(CancellationToken cancellationToken = default);

        /// <summary>True only while the module may run: in this stand-in, only during an active trial.</summary>
        bool IsOperational();

        void InvalidateCache();
    }
}
