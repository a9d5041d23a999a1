/*
 * Holds the translation module's configuration as a Smartstore ISettings class, whose public
 * properties are persisted as settings. The properties are grouped into QUALARA data service
 * access, the DeepL and Google engines, processing switches, HTML handling and license overrides.
 * A few properties start from TranslationDefaults values or from true; all the others start at
 * their type defaults (false, 0, null, DateTime.MinValue). Startup reads the two license override
 * properties when it builds the license options.
 */
using Smartstore.Core.Configuration;

namespace QUALARA.TranslationService.Settings
{
    public class TranslationSettings : ISettings
    {
        // QUALARA data services
        public string QualaraDataServicesUrl { get; set; }
        public string QualaraDataServicesUsername { get; set; }
        /// <summary>
        /// Kept as a plain string property, like the DeepL and Google keys.
        /// </summary>
        public string QualaraDataServicesPassword { get; set; }
        public bool SmartTranslatorEnabled { get; set; }
        public bool TextImprovemenEnabled { get; set; }

        // DeepL
        public bool DeepLEnabled { get; set; } = true;
        public string DeepLAuthenticationKey { get; set; }
        // Empty = DeepL's own server
        public string DeepLServerUrl { get; set; }
        public string DeepLSupportedLanguages { get; set; }
        /// <summary>
        /// Plain integer with default 0; GoogleServiceRanking is its Google counterpart.
        /// </summary>
        public int DeepLServiceRanking { get; set; }
        /// <summary>
        /// These four DeepL account values are plain fields with zero or false defaults.
        /// </summary>
        public long DeepLAccountCount { get; set; }
        public long DeepLAccountLimit { get; set; }
        public bool DeepLAccountLimitReached { get; set; }
        public long DeepLRemainingChars { get; set; }
        /// <summary>
        /// A new instance starts with the TranslationDefaults instructions and excluded languages
        /// rather than null.
        /// </summary>
        public string DeepLInstructions { get; set; } = TranslationDefaults.DeepLInstructions;
        public string DeepLInstructionsExcludedLanguages { get; set; } = TranslationDefaults.DeepLInstructionsExcludedLanguages;
        public string DeepLResultMasking { get; set; }
        public string GlossaryId { get; set; }

        // Google
        public bool GoogleTranslationEnabled { get; set; }
        public string GoogleAuthenticationKey { get; set; }
        public string GoogleSupportedLanguages { get; set; }
        public int GoogleServiceRanking { get; set; }

        // Processing
        public bool Sandbox { get; set; }
        public bool EnableTranslationLog { get; set; }
        public bool TranslateUnpublishedContent { get; set; }
        public bool AutoDetectSourceLanguage { get; set; }
        /// <summary>
        /// Free-text string; empty by default.
        /// </summary>
        public string LimitToLanguageCodes { get; set; }
        public string CorrectionCharacters { get; set; }
        public bool CorrectionCharactersEnabled { get; set; }
        public bool TranslateAllShops { get; set; }
        /// <summary>
        /// Starts at 0 unless it is saved.
        /// </summary>
        public int ProcessingIndexOffset { get; set; }
        public bool ForceCollectData { get; set; }
        public bool SendRawToDeepL { get; set; }
        public bool AbortOnError { get; set; }
        public bool CreateDefaultRessourcesProduct { get; set; }
        public bool CreateDefaultRessourcesCategory { get; set; }
        public bool CreateDefaultRessourcesOthers { get; set; }
        /// <summary>
        /// Until assigned, these timestamps hold DateTime.MinValue.
        /// </summary>
        public DateTime LatestDataCollectionTimeUtc { get; set; }
        public DateTime LatestTranslationTimeUtc { get; set; }

        // HTML handling
        public string HtmlContentIgnoreTags { get; set; } = TranslationDefaults.HtmlContentIgnoreTags;
        public bool HtmlDecodeTranslation { get; set; }
        /// <summary>
        /// Defaults to true, unlike the other HTML switches in this group, which start false.
        /// </summary>
        public bool PreserveHtmlStructure { get; set; } = true;
        public bool SplitSpanElements { get; set; }
        public bool SendSanitizedHtmlToDeepL { get; set; }
        public bool EnableDuplicateTextCache { get; set; }
        public bool SanitizeWordHtmlBeforeTranslation { get; set; }
        public bool SanitizeHtmlBeforeTranslation { get; set; }

        // Licence
        public string PluginLicenseKey { get; set; }
        /// <summary>
        /// When either override is non-blank, Startup uses it in place of the matching
        /// Module.LicenseOptions value; a blank or whitespace override falls back to the module
        /// value.
        /// </summary>
        public string LicenseServerUrlOverride { get; set; }
        public string LicensePublicKeyOverride { get; set; }
    }
}
