/*
 * Builds a TrialInfo from the license service's status and the stored license record. State, trial
 * length, remaining days and the kill reason come from the status. The trial start comes from the
 * record, and the elapsed days are derived here from that start. IsOperational passes straight
 * through to the license service.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using QUALARA.Licensing;
using QUALARA.Licensing.Storage;

namespace QUALARA.HybridSearch.Services
{
    /// <summary>
    /// The trial and licence state of the module, read from the licence service.
    /// </summary>
    public class TrialService
    {
        private readonly IQualaraLicenseService _licenseService;
        private readonly ILicenseStateStore _stateStore;

        public TrialService(IQualaraLicenseService licenseService, ILicenseStateStore stateStore)
        {
            _licenseService = licenseService;
            _stateStore = stateStore;
        }

        /// <summary>True while the licence service lets the module run.</summary>
        public bool IsOperational() => _licenseService.IsOperational();

        public async Task<TrialInfo> GetTrialInfoAsync(CancellationToken cancellationToken = default)
        {
            var status = await _licenseService.GetStatusAsync(cancellationToken);
            var record = await _stateStore.ReadAsync(cancellationToken);
            // With no record, or a record without a start date, the start is taken as now, so
            // ElapsedDays comes out as 0.
            var start = record?.TrialStartedUtc ?? DateTime.UtcNow;
            // Elapsed time is counted in whole days, rounded down and never negative. A start 2.9
            // days ago gives 2, and a start in the future gives 0. RemainingDays is taken from the
            // service, not from this figure, so ElapsedDays plus RemainingDays need not equal
            // TrialDays.
            var elapsed = Math.Max(0, (int)Math.Floor((DateTime.UtcNow - start).TotalDays));

            return new TrialInfo
            {
                State = status.State,
                TrialStartUtc = start,
                TrialDays = status.TrialDays,
                ElapsedDays = elapsed,
                RemainingDays = status.TrialRemainingDays,
                IsExpired = status.State == LicenseState.TrialExpired,
                RemoteKilled = status.State == LicenseState.RemoteKilled,
                RemoteKillReason = status.RemoteKillReason
            };
        }
    }

    /// <summary>
    /// Only a snapshot: IsExpired and RemoteKilled are set from State when GetTrialInfoAsync builds
    /// the object, and changing State later does not update them.
    /// </summary>
    public class TrialInfo
    {
        public LicenseState State { get; set; }
        public DateTime TrialStartUtc { get; set; }
        public int TrialDays { get; set; }
        public int ElapsedDays { get; set; }
        public int RemainingDays { get; set; }
        public bool IsExpired { get; set; }
        public bool RemoteKilled { get; set; }
        public string RemoteKillReason { get; set; }
    }
}
