/*
 * Form model for the translation plugin's configuration: connection data for the remote data
 * service, DeepL and Google keys with their enable switches, rankings and language lists, account
 * usage figures, HTML handling switches and license options. The class attribute sets a resource
 * key prefix, and each property's attribute starts with "*", which Smartstore expands by placing
 * the given key after that prefix to find the label. The model declares no validation or range
 * attributes, so it accepts any string or number as bound.
 */
using Smartstore.Web.Modelling;

namespace QUALARA.TranslationService.Models;

[LocalizedDisplay("Plugins.QUALARA.TranslationService.")]
public class TranslationSettingsModel : ModelBase
{
    [LocalizedDisplay("*QualaraDataServicesUrl")]
    public string QualaraDataServicesUrl { get; set; }

    [LocalizedDisplay("*QualaraDataServicesUsername")]
    public string QualaraDataServicesUsername { get; set; }

    /// <summary>
    /// Bound as a plain string like the other text fields; nothing on the model hides or transforms
    /// the value.
    /// </summary>
    [LocalizedDisplay("*QualaraDataServicesPassword")]
    public string QualaraDataServicesPassword { get; set; }

    /// <summary>
    /// Example: "*DeepLAuthenticationKey" resolves to the class prefix followed by
    /// DeepLAuthenticationKey, and every other label key here follows the same pattern.
    /// </summary>
    [LocalizedDisplay("*DeepLAuthenticationKey")]
    public string DeepLAuthenticationKey { get; set; }

    [LocalizedDisplay("*DeepLUpdateExistingEntries")]
    public bool DeepLUpdateExistingEntries { get; set; }

    /// <summary>
    /// A separate bool next to the numeric figures; the model does not derive it from
    /// DeepLAccountCount and DeepLAccountLimit.
    /// </summary>
    [LocalizedDisplay("*DeepLAccountLimitReached")]
    public bool DeepLAccountLimitReached { get; set; }

    /// <summary>
    /// The three DeepL account figures are long, so character counts above int's limit of about 2.1
    /// billion still fit.
    /// </summary>
    [LocalizedDisplay("*DeepLAccountCount")]
    public long DeepLAccountCount { get; set; }

    [LocalizedDisplay("*DeepLAccountLimit")]
    public long DeepLAccountLimit { get; set; }

    [LocalizedDisplay("*DeepLRemainingChars")]
    public long DeepLRemainingChars { get; set; }

    [LocalizedDisplay("*DeepLEnabled")]
    public bool DeepLEnabled { get; set; }

    [LocalizedDisplay("*GoogleTranslationEnabled")]
    public bool GoogleTranslationEnabled { get; set; }

    [LocalizedDisplay("*DeepLAccountUrl")]
    public string DeepLAccountUrl { get; set; }
    [LocalizedDisplay("*ContentTaskUrl")]
    public string ContentTaskUrl { get; set; }

    [LocalizedDisplay("*UiTaskUrl")]
    public string UiTaskUrl { get; set; }

    [LocalizedDisplay("*DeepLSupportedLanguages")]
    public string DeepLSupportedLanguages { get; set; }

    /// <summary>
    /// DeepL and Google each get an int ranking, and the model puts no range on either.
    /// </summary>
    [LocalizedDisplay("*DeepLServiceRanking")]
    public int DeepLServiceRanking { get; set; }

    [LocalizedDisplay("*TextImprovemenEnabled")]
    public bool TextImprovemenEnabled { get; set; }

    [LocalizedDisplay("*GoogleAuthenticationKey")]
    public string GoogleAuthenticationKey { get; set; }

    [LocalizedDisplay("*GoogleSupportedLanguages")]
    public string GoogleSupportedLanguages { get; set; }

    [LocalizedDisplay("*GoogleServiceRanking")]
    public int GoogleServiceRanking { get; set; }

    [LocalizedDisplay("*EnableTranslationLog")]
    public bool EnableTranslationLog { get; set; }

    [LocalizedDisplay("*SmartTranslatorEnabled")]
    public bool SmartTranslatorEnabled { get; set; }

    [LocalizedDisplay("*SetSourceValues")]
    public bool SetSourceValues { get; set; }

    [LocalizedDisplay("*SetSeoTags")]
    public bool SetSeoTags { get; set; }

    [LocalizedDisplay("*CreateDefaultRessourcesProduct")]
    public bool CreateDefaultRessourcesProduct { get; set; }

    [LocalizedDisplay("*CreateDefaultRessourcesCategory")]
    public bool CreateDefaultRessourcesCategory { get; set; }

    [LocalizedDisplay("*CreateDefaultRessourcesOthers")]
    public bool CreateDefaultRessourcesOthers { get; set; }

    [LocalizedDisplay("*TranslateUnpublishedContent")]
    public bool TranslateUnpublishedContent { get; set; }

    [LocalizedDisplay("*AutoDetectSourceLanguage")]
    public bool AutoDetectSourceLanguage { get; set; }

    [LocalizedDisplay("*HtmlContentIgnoreTags")]
    public string HtmlContentIgnoreTags { get; set; }

    [LocalizedDisplay("*LimitToLanguageCodes")]
    public string LimitToLanguageCodes { get; set; }

    [LocalizedDisplay("*CorrectionCharacters")]
    public string CorrectionCharacters { get; set; }

    [LocalizedDisplay("*CorrectionCharactersEnabled")]
    public bool CorrectionCharactersEnabled { get; set; }

    [LocalizedDisplay("*TranslateAllShops")]
    public bool TranslateAllShops { get; set; }

    /// <summary>
    /// An int with no bounds on the model, so a negative value binds as entered.
    /// </summary>
    [LocalizedDisplay("*ProcessingIndexOffset")]
    public int ProcessingIndexOffset { get; set; }

    [LocalizedDisplay("*ForceCollectData")]
    public bool ForceCollectData { get; set; }

    [LocalizedDisplay("*SendRawToDeepL")]
    public bool SendRawToDeepL { get; set; }

    [LocalizedDisplay("*AbortOnError")]
    public bool AbortOnError { get; set; }

    [LocalizedDisplay("*PluginLicenseKey")]
    public string PluginLicenseKey { get; set; }

    [LocalizedDisplay("*GlossaryId")]
    public string GlossaryId { get; set; }

    [LocalizedDisplay("*DeepLInstructions")]
    public string DeepLInstructions { get; set; }

    [LocalizedDisplay("*LicenseServerUrlOverride")]
    public string LicenseServerUrlOverride { get; set; }

    [LocalizedDisplay("*LicensePublicKeyOverride")]
    public string LicensePublicKeyOverride { get; set; }

    [LocalizedDisplay("*DeepLInstructionsExcludedLanguages")]
    public string DeepLInstructionsExcludedLanguages { get; set; }

    [LocalizedDisplay("*DeepLResultMasking")]
    public string DeepLResultMasking { get; set; }

    [LocalizedDisplay("*HtmlDecodeTranslation")]
    public bool HtmlDecodeTranslation { get; set; }

    [LocalizedDisplay("*SplitSpanElements")]
    public bool SplitSpanElements { get; set; }

    [LocalizedDisplay("*SendSanitizedHtmlToDeepL")]
    public bool SendSanitizedHtmlToDeepL { get; set; }

    [LocalizedDisplay("*EnableDuplicateTextCache")]
    public bool EnableDuplicateTextCache { get; set; }

    [LocalizedDisplay("*SanitizeWordHtmlBeforeTranslation")]
    public bool SanitizeWordHtmlBeforeTranslation { get; set; }

    [LocalizedDisplay("*SanitizeHtmlBeforeTranslation")]
    public bool SanitizeHtmlBeforeTranslation { get; set; }

    /// <summary>
    /// The only property with an initializer: a new model starts with this switch on, while every
    /// other bool starts false.
    /// </summary>
    [LocalizedDisplay("*PreserveHtmlStructure")]
    public bool PreserveHtmlStructure { get; set; } = true;
}
