// Stands in for the maker's QUALARA.TranslationServiceApiClient library: the service-usage DTO. Its shape
// mirrors DeepL.net's DeepL.Model.Usage (Character is a Detail with Count, Limit, LimitReached) so that
// Mapster's usage.Adapt<ServiceUsage>() maps it by name.
namespace QUALARA.TranslationServiceApiClient.Models
{
    public class ServiceUsage
    {
        public Detail Character { get; set; } = new Detail();

        public class Detail
        {
            public long Count { get; set; }
            public long Limit { get; set; }
            public bool LimitReached { get; set; }
        }
    }
}
