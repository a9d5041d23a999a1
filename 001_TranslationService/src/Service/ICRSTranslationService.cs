/*
 * Contract for a remote text translation client: Translate reports success as a bool and passes
 * the translation, a status, the characters used and the character limit back through out
 * parameters.
 */
using QUALARA.TranslationServiceApiClient.Models;

namespace QUALARA.TranslationService.Service
{
    public interface ICRSTranslationService
    {
        bool Translate(string text, out string translation, string sourceLanguageCode, string targetLanguageCode, out string status, out int charsUsed, out int charsLimit, bool autoDetectSourceLanguage, bool sandboxMode, string glossaryId);

        bool CheckLicense(string moduleName = "smartstore5.translation");

        ServiceUsage GetUsageLive();
    }
}
