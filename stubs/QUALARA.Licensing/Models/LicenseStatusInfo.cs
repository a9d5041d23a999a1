// Stand-in for the maker's QUALARA.Licensing library (it never grants a licence): the licence status shown to the admin.
namespace QUALARA.Licensing.Models
{
    public class LicenseStatusInfo
    {
        public LicenseState State { get; set; }
        public string DisplayLicenseKey { get; set; }
        public DateTime? ValidUntilUtc { get; set; }
        public int GraceRemainingDays { get; set; }
        public int TrialRemainingDays { get; set; }
        public int TrialDays { get; set; }
        public string RemoteKillReason { get; set; }
        public DateTime? LastServerPingUtc { get; set; }
    }
}
