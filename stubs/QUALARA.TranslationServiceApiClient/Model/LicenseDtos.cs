// Stands in for the maker's QUALARA.TranslationServiceApiClient library: the "may I use it" licence request
// and answer of the maker's data-services API (translation/mayiuseit).
namespace QUALARA.TranslationServiceApiClient.Model
{
    public class LicenseRequest
    {
        public string Module { get; set; }
        public string Key { get; set; }
    }

    public class LicenseResponse
    {
        public bool Allowed { get; set; }
    }
}
