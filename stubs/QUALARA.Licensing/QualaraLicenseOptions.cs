// Stand-in for the maker's QUALARA.Licensing library (it never grants a licence): a module's licence options.
namespace QUALARA.Licensing
{
    public class QualaraLicenseOptions
    {
        public string ModuleName { get; set; }
        public string ModuleVersion { get; set; }
        public int TrialDays { get; set; }
        public int GraceDays { get; set; }
        public string LicenseServerUrl { get; set; }
        public string PublicKey { get; set; }
    }
}
