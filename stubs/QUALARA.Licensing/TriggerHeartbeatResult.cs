// Stand-in for the maker's QUALARA.Licensing library (it never grants a licence): what one heartbeat did.
namespace QUALARA.Licensing
{
    public class TriggerHeartbeatResult
    {
        public bool Sent { get; set; }
        public string Status { get; set; }
        public bool KillApplied { get; set; }
        public string KillReason { get; set; }
        public bool AutoActivated { get; set; }
        public string AutoActivationLicenseKey { get; set; }
        public string Error { get; set; }
        public LicenseState StateAtCall { get; set; }
    }
}
