// Stand-in for the maker's QUALARA.Licensing library (it never grants a licence): where a module keeps its
// licence state. The modules implement it (e.g. in their database).
namespace QUALARA.Licensing.Storage
{
    public interface ILicenseStateStore
    {
        /// <summary>The stored state; null when nothing was stored yet.</summary>
        Task<LicenseStateRecord> ReadAsync(CancellationToken cancellationToken = default);
        Task WriteAsync(LicenseStateRecord record, CancellationToken cancellationToken = default);

        /// <summary>The admin's sticky "do not auto-activate" flag.</summary>
        Task<bool> ReadAutoActivationSuppressedAsync(CancellationToken cancellationToken = default);
        Task WriteAutoActivationSuppressedAsync(bool suppressed, CancellationToken cancellationToken = default);
    }

    /// <summary>The persisted licence state of one module.</summary>
    public class LicenseStateRecord
    {
        public string LicenseKey { get; set; }
        /// <summary>The signed licence tuple as the server sent it (never accepted by this stand-in).</summary>
        public string SignedLicense { get; set; }
        public DateTime? TrialStartedUtc { get; set; }
        public DateTime? LastServerPingUtc { get; set; }
        public string RemoteKillReason { get; set; }
    }
}
