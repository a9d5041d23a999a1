using QUALARA.TranslationServiceApiClient.Models;

namespace QUALARA.TranslationService.Service
{
    public interface ICRSTranslationService
    {
        bool Translate(string text, out string translation, string sourceLangage, string targetLanguage, out string status, out int nrOfChars, out int nrOfCharsEffective, bool autoDetectSrcLang, bool sandbox, string glossaryId);

        bool CheckLicense(string moduleName = "smartstore5.translation");

        ServiceUsage GetUsageLiveAsync();
    }
}
