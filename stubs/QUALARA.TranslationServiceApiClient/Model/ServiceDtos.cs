// Stands in for the maker's QUALARA.TranslationServiceApiClient library: the request and answer DTOs of the
// maker's data-services API (translation/authentic8, translation/usage, translation/tx).
using QUALARA.TranslationServiceApiClient.Models;

namespace QUALARA.TranslationServiceApiClient.Model
{
    public class AuthUser
    {
        public string UserName { get; set; }
        public string PasswordHash { get; set; }
    }

    public class AuthResponse
    {
        public string Token { get; set; }
    }

    public class ServiceUsageRequest
    {
        public string RequestId { get; set; }
        public string DeepLAuthenticationKey { get; set; }
        public string GoogleAuthenticationKey { get; set; }
    }

    public class ServiceUsageResponse
    {
        public string Status { get; set; }
        public string Error { get; set; }
        public ServiceUsage Usage { get; set; }
    }

    public class TranslationRequest
    {
        public string RequestId { get; set; }
        public string SourceLanguage { get; set; }
        public string TargetLanguage { get; set; }
        public string DeepLAuthenticationKey { get; set; }
        public string GoogleAuthenticationKey { get; set; }
        public string Input { get; set; }
    }

    public class TranslationResponse
    {
        public string Status { get; set; }
        public string Error { get; set; }
        public string Translation { get; set; }
        public int CharsTotal { get; set; }
        public int CharsEffective { get; set; }
    }
}
