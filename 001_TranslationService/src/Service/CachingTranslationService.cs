/*
 * Wraps another ICRSTranslationService and keeps successful translations in memory, keyed by
 * source language, target language, glossary and text. On a hit it returns the stored text with
 * status "ok" and does not call the inner translator. On a miss it forwards every argument
 * unchanged and stores the result only if the call succeeds. License and usage calls go straight
 * to the inner service. The cache lasts as long as the instance and has no eviction.
 */
using System.Collections.Concurrent;
using QUALARA.TranslationServiceApiClient.Models;

namespace QUALARA.TranslationService.Service
{
    /// <summary>
    /// Wraps a translator and answers a repeated text and language pair from its cache.
    /// </summary>
    public class CachingTranslationService : ICRSTranslationService
    {
        private readonly ICRSTranslationService _inner;
        /// <summary>
        /// Thread-safe map from the composite key to the translated text; entries are added or
        /// overwritten but never removed.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _cache = new();

        public CachingTranslationService(ICRSTranslationService inner)
        {
            _inner = inner;
        }

        public bool Translate(string text, out string translation, string sourceLanguageCode, string targetLanguageCode, out string status, out int charsUsed, out int charsLimit, bool autoDetectSourceLanguage, bool sandboxMode, string glossaryId)
        {
            // With auto-detection the source code becomes "??", so an auto-detected "Hallo" to
            // "en" shares one entry whatever source code was passed; sandboxMode is not part of
            // the key, so sandbox and live results share entries.
            var key = $"{(autoDetectSourceLanguage ? "??" : sourceLanguageCode)}~{targetLanguageCode}~{glossaryId}~{text}";
            if (_cache.TryGetValue(key, out translation))
            {
                status = "ok";
                // No request was made, so both counts are reported as 0 on a hit.
                charsUsed = charsLimit = 0;
                return true;
            }

            var success = _inner.Translate(text, out translation, sourceLanguageCode, targetLanguageCode, out status, out charsUsed, out charsLimit, autoDetectSourceLanguage, sandboxMode, glossaryId);
            // Failed results are not cached, so the same text is sent to the inner translator
            // again on the next call.
            if (success)
            {
                _cache[key] = translation;
            }

            return success;
        }

        public bool CheckLicense(string moduleName = "smartstore5.translation") => _inner.CheckLicense(moduleName);

        public ServiceUsage GetUsageLive() => _inner.GetUsageLive();
    }
}
