/*
 * Tells the Smartstore indexer which analyzer applies to which catalog field. The first entry of
 * the passed language list counts as the default language, and every later language gets its own
 * culture-suffixed fields. Save and Delete register the full field set, while Load registers only
 * name fields.
 */
using Smartstore.Core.Localization;
using Smartstore.Core.Search.Indexing;

namespace QUALARA.HybridSearch.Services.Scope;

/// <summary>
/// Index analyzer that registers the searchable catalog fields for the first
/// (default) language and the localized text fields for every further language,
/// without depending on the default store language.
/// </summary>
public class CatalogIndexAnalyzer : IIndexAnalyzer
{
    public IndexAnalyzerType? GetDefaultAnalyzerType(IndexAnalysisReason reason, IIndexStore indexStore)
    {
        // Load gets no default analyzer (NA), and every other reason gets Default.
        return reason == IndexAnalysisReason.Load
            ? IndexAnalyzerType.NA
            : IndexAnalyzerType.Default;
    }

    public IList<IndexAnalyzerInfo> GetAnalyzerInfos(IndexAnalysisReason reason, IList<Language> languages, IIndexStore indexStore)
    {
        var infos = new List<IndexAnalyzerInfo>();
        // An empty language list falls back to "en-US". The Skip(1) loops then add nothing, so
        // only the default-language entries are produced.
        var defaultLang = languages.FirstOrDefault()?.LanguageCulture ?? "en-US";

        if (reason is IndexAnalysisReason.Save or IndexAnalysisReason.Delete)
        {
            infos.Add(new IndexAnalyzerInfo(defaultLang, null,
                "name", "shortdescription", "fulldescription", "metadescription",
                "tagname", "keyword", "manufacturer", "category"
            ));

            // Identifier fields get type NA instead of the null type used for the text fields
            // above.
            infos.Add(new IndexAnalyzerInfo(defaultLang, IndexAnalyzerType.NA,
                "sku", "gtin", "mpn"
            ));

            infos.Add(new IndexAnalyzerInfo(defaultLang, IndexAnalyzerType.Locale,
                "name_na"
            ));

            // Example: for [de-DE, fr-FR], de-DE is the default and fr-FR adds name_fr-FR,
            // shortdescription_fr-FR, fulldescription_fr-FR and metadescription_fr-FR.
            foreach (var language in languages.Skip(1))
            {
                infos.Add(new IndexAnalyzerInfo(language.LanguageCulture, null,
                    "name_" + language.LanguageCulture,
                    "shortdescription_" + language.LanguageCulture,
                    "fulldescription_" + language.LanguageCulture,
                    "metadescription_" + language.LanguageCulture
                ));
            }
        }
        else if (reason == IndexAnalysisReason.Load)
        {
            // Only name and name_<culture> are registered at load time.
            infos.Add(new IndexAnalyzerInfo(defaultLang, IndexAnalyzerType.Locale, "name"));

            foreach (var language in languages.Skip(1))
            {
                infos.Add(new IndexAnalyzerInfo(language.LanguageCulture, IndexAnalyzerType.Locale,
                    "name_" + language.LanguageCulture));
            }
        }

        // Any reason other than Save, Delete or Load returns an empty list.
        return infos;
    }
}
