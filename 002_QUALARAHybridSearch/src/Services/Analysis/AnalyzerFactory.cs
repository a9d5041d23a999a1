using System.Text.RegularExpressions;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Analysis.Cz;
using Lucene.Net.Analysis.De;
using Lucene.Net.Analysis.El;
using Lucene.Net.Analysis.En;
using Lucene.Net.Analysis.Es;
using Lucene.Net.Analysis.Fi;
using Lucene.Net.Analysis.Fr;
using Lucene.Net.Analysis.Hu;
using Lucene.Net.Analysis.It;
using Lucene.Net.Analysis.Miscellaneous;
using Lucene.Net.Analysis.No;
using Lucene.Net.Analysis.Pt;
using Lucene.Net.Analysis.Ru;
using Lucene.Net.Analysis.Snowball;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.Sv;
using Lucene.Net.Analysis.Tr;
using Lucene.Net.Analysis.Util;
using Lucene.Net.Util;

namespace QUALARA.HybridSearch.Services.Analysis;

/// <summary>
/// Builds the Lucene analyzers of the hybrid search index.
///
/// Text fields are tokenized by the <see cref="StandardTokenizer"/>, lower-cased and
/// reduced by a light (or minimal) stemmer of their language — no stop words are
/// removed, so short product queries never analyse to nothing. The language of a field
/// comes, in this order, from an explicit (field, language) pair, from a culture suffix
/// of the field name (<c>name_en-US</c>, <c>shortdescription_fr-FR</c>) and else from the
/// default language of the index.
///
/// Identifier fields (sku, gtin, mpn) are kept whole and only lower-cased, so
/// "AB-1234/X" stays one token that a wildcard query can match as a substring.
/// </summary>
public static class AnalyzerFactory
{
    /// <summary>Fields that hold identifiers: one lower-cased token per value.</summary>
    private static readonly string[] _identifierFields = ["sku", "gtin", "mpn"];

    /// <summary>Field name prefixes of the not-analyzed sort copies (name_na, name_na_de-DE).</summary>
    private const string NotAnalyzedNamePrefix = "name_na";

    // "de", "de-DE", "zh-Hans-CN", "sr-Latn-RS" … as the last "_" part of a field name.
    private static readonly Regex _cultureSuffix = new(@"^[a-z]{2,3}(-[A-Za-z0-9]{2,8})*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Creates the per-field analyzer of an index whose default language is <paramref name="languageCode"/>
    /// (two-letter code or culture, e.g. "de" or "de-DE").
    /// </summary>
    public static PerFieldAnalyzerWrapper CreatePerFieldAnalyzer(LuceneVersion version, string languageCode)
        => CreatePerFieldAnalyzer(version, languageCode, null);

    /// <summary>
    /// Creates the per-field analyzer of an index whose default language is <paramref name="languageCode"/>,
    /// with the fields of <paramref name="additionalLanguages"/> analysed in the language given for them.
    /// </summary>
    public static PerFieldAnalyzerWrapper CreatePerFieldAnalyzer(
        LuceneVersion version,
        string languageCode,
        IEnumerable<(string Field, string LanguageCode)> additionalLanguages)
    {
        // Field names match case-sensitively, so "SKU" does not hit the identifier entry and falls
        // through to the default analyzer.
        var fieldAnalyzers = new Dictionary<string, Analyzer>(StringComparer.Ordinal);

        // Its components ignore the field name, so one instance can serve all three identifier
        // fields.
        var identifierAnalyzer = CreateIdentifierAnalyzer(version);
        foreach (var field in _identifierFields)
        {
            fieldAnalyzers[field] = identifierAnalyzer;
        }

        // Pairs are applied after the identifier fields. A pair naming "sku" replaces its keyword
        // analyzer, and a later pair for the same field replaces an earlier one.
        if (additionalLanguages != null)
        {
            var byLanguage = new Dictionary<string, Analyzer>(StringComparer.Ordinal);
            foreach (var (field, code) in additionalLanguages)
            {
                if (string.IsNullOrWhiteSpace(field))
                {
                    continue;
                }

                // A blank code falls back to the index default, e.g. ("name", null) with "de-DE"
                // gives "de". If both are blank, the result is "" and the field is only
                // lower-cased.
                var language = NormalizeLanguageCode(code) ?? NormalizeLanguageCode(languageCode) ?? string.Empty;
                // One analyzer per language is shared by all fields listed for that language.
                if (!byLanguage.TryGetValue(language, out var analyzer))
                {
                    analyzer = CreateLanguageAnalyzer(version, language);
                    byLanguage[language] = analyzer;
                }

                fieldAnalyzers[field] = analyzer;
            }
        }

        // PerFieldAnalyzerWrapper checks this dictionary first. An explicit pair therefore wins
        // over a field's culture suffix, and the suffix rule applies only to fields that are not
        // listed.
        var defaultAnalyzer = new FieldLanguageAnalyzer(version, NormalizeLanguageCode(languageCode), identifierAnalyzer);
        return new PerFieldAnalyzerWrapper(defaultAnalyzer, fieldAnalyzers);
    }

    /// <summary>
    /// Creates the text analyzer of one language: StandardTokenizer, lower-casing
    /// (with the language's own rules where it has them) and a light stemmer.
    /// Unknown languages get tokenizing and lower-casing only.
    /// </summary>
    public static Analyzer CreateLanguageAnalyzer(LuceneVersion version, string languageCode)
    {
        var language = NormalizeLanguageCode(languageCode) ?? string.Empty;

        return Analyzer.NewAnonymous((fieldName, reader) =>
        {
            var source = new StandardTokenizer(version, reader);
            TokenStream result = new StandardFilter(version, source);
            // Lower-casing has to come before each stemmer, because the light stemmers compare
            // against lower-case endings.
            result = AddLanguageFilters(version, language, result);
            return new TokenStreamComponents(source, result);
        });
    }

    /// <summary>
    /// Two-letter lower-case language code of a language code or culture
    /// ("de-DE" → "de", "EN" → "en"); null for an empty input.
    /// </summary>
    public static string NormalizeLanguageCode(string languageCode)
    {
        if (string.IsNullOrWhiteSpace(languageCode))
        {
            return null;
        }

        var code = languageCode.Trim();
        // Cuts at the first "-" or "_": "pt_BR" → "pt", "zh-Hans-CN" → "zh", "fil-PH" → "fil". A
        // leading separator (cut == 0) leaves the code whole, so "-de" stays "-de".
        var cut = code.IndexOfAny(['-', '_']);
        if (cut > 0)
        {
            code = code[..cut];
        }

        return code.ToLowerInvariant();
    }

    private static TokenStream AddLanguageFilters(LuceneVersion version, string language, TokenStream stream)
    {
        // Expects a code already passed through NormalizeLanguageCode. A code not listed here,
        // including "", gets lower-casing only.
        switch (language)
        {
            case "de":
                stream = new LowerCaseFilter(version, stream);
                // ä/ö/ü → a/o/u, ß → ss: "Schuhe", "schühe" and "Schuhe" meet in one term.
                stream = new GermanNormalizationFilter(stream);
                return new GermanLightStemFilter(stream);

            case "en":
                stream = new EnglishPossessiveFilter(version, stream);
                stream = new LowerCaseFilter(version, stream);
                return new EnglishMinimalStemFilter(stream);

            case "fr":
                // Elision runs before lower-casing, so the article set must ignore case for "L'"
                // and "l'" to match alike.
                stream = new ElisionFilter(stream, FrenchAnalyzer.DEFAULT_ARTICLES);
                stream = new LowerCaseFilter(version, stream);
                return new FrenchLightStemFilter(stream);

            case "it":
                stream = new ElisionFilter(stream, ItalianArticles);
                stream = new LowerCaseFilter(version, stream);
                return new ItalianLightStemFilter(stream);

            case "es":
                stream = new LowerCaseFilter(version, stream);
                return new SpanishLightStemFilter(stream);

            case "pt":
                stream = new LowerCaseFilter(version, stream);
                return new PortugueseLightStemFilter(stream);

            case "nl":
                stream = new LowerCaseFilter(version, stream);
                return new SnowballFilter(stream, "Dutch");

            case "sv":
                stream = new LowerCaseFilter(version, stream);
                return new SwedishLightStemFilter(stream);

            case "da":
                stream = new LowerCaseFilter(version, stream);
                return new SnowballFilter(stream, "Danish");

            case "no":
            case "nb":
            case "nn":
                stream = new LowerCaseFilter(version, stream);
                return new NorwegianLightStemFilter(stream);

            case "fi":
                stream = new LowerCaseFilter(version, stream);
                return new FinnishLightStemFilter(stream);

            case "hu":
                stream = new LowerCaseFilter(version, stream);
                return new HungarianLightStemFilter(stream);

            case "cs":
                stream = new LowerCaseFilter(version, stream);
                return new CzechStemFilter(stream);

            case "ru":
                stream = new LowerCaseFilter(version, stream);
                return new RussianLightStemFilter(stream);

            case "tr":
                // Turkish casing: I → ı, İ → i.
                stream = new TurkishLowerCaseFilter(stream);
                return new SnowballFilter(stream, "Turkish");

            case "el":
                // Greek gets its own lower-casing only, with no stemmer.
                return new GreekLowerCaseFilter(version, stream);

            default:
                return new LowerCaseFilter(version, stream);
        }
    }

    /// <summary>
    /// The third argument makes matching case-insensitive, which is needed because ElisionFilter
    /// runs before LowerCaseFilter.
    /// </summary>
    private static readonly CharArraySet ItalianArticles = new(
        LuceneVersion.LUCENE_48,
        new[] { "c", "l", "all", "dall", "dell", "nell", "sull", "coll", "pell", "gl", "agl", "dagl", "degl", "negl", "sugl", "un", "m", "t", "s", "v", "d" },
        true);

    /// <summary>Keeps the whole value as one token and lower-cases it.</summary>
    private static Analyzer CreateIdentifierAnalyzer(LuceneVersion version)
    {
        return Analyzer.NewAnonymous((fieldName, reader) =>
        {
            var source = new KeywordTokenizer(reader);
            TokenStream result = new LowerCaseFilter(version, source);
            // Strips surrounding whitespace, so " AB-1234 " and "AB-1234" index as the same term.
            result = new TrimFilter(version, result);
            return new TokenStreamComponents(source, result);
        });
    }

    /// <summary>
    /// Default analyzer of the per-field wrapper: chooses the language analyzer by the
    /// culture suffix of the field name, else the index's default language. The
    /// not-analyzed name copies get the identifier analyzer.
    /// </summary>
    private sealed class FieldLanguageAnalyzer : AnalyzerWrapper
    {
        private readonly LuceneVersion _version;
        private readonly string _defaultLanguage;
        private readonly Analyzer _identifierAnalyzer;
        /// <summary>
        /// Caches one analyzer per language. Guarded by _lock because search and indexing threads
        /// can ask for wrapped analyzers at the same time.
        /// </summary>
        private readonly Dictionary<string, Analyzer> _analyzers = new(StringComparer.Ordinal);
        private readonly object _lock = new();

        /// <summary>
        /// PER_FIELD_REUSE_STRATEGY caches components per field, which is needed because different
        /// fields map to different wrapped analyzers.
        /// </summary>
        public FieldLanguageAnalyzer(LuceneVersion version, string defaultLanguage, Analyzer identifierAnalyzer)
            : base(PER_FIELD_REUSE_STRATEGY)
        {
            _version = version;
            _defaultLanguage = defaultLanguage ?? string.Empty;
            _identifierAnalyzer = identifierAnalyzer;
        }

        protected override Analyzer GetWrappedAnalyzer(string fieldName)
        {
            // Checked before the culture suffix, so "name_na_de-DE" stays one lower-cased token
            // instead of being stemmed as German. The match ignores case.
            if (fieldName != null && fieldName.StartsWith(NotAnalyzedNamePrefix, StringComparison.OrdinalIgnoreCase))
            {
                return _identifierAnalyzer;
            }

            var language = LanguageOfField(fieldName) ?? _defaultLanguage;

            lock (_lock)
            {
                if (!_analyzers.TryGetValue(language, out var analyzer))
                {
                    analyzer = CreateLanguageAnalyzer(_version, language);
                    _analyzers[language] = analyzer;
                }

                return analyzer;
            }
        }

        private static string LanguageOfField(string fieldName)
        {
            if (string.IsNullOrEmpty(fieldName))
            {
                return null;
            }

            // Only the part after the last "_" counts: "name_en-US" → "en-US" → "en". "name_" and
            // "_de" give null.
            var cut = fieldName.LastIndexOf('_');
            if (cut <= 0 || cut == fieldName.Length - 1)
            {
                return null;
            }

            var suffix = fieldName[(cut + 1)..];
            // Any last part of two or three lower-case letters, optionally followed by subtags, is
            // taken as a language. "description" fails because it is longer than three letters.
            return _cultureSuffix.IsMatch(suffix) ? NormalizeLanguageCode(suffix) : null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposes only the cached language analyzers. The shared identifier analyzer is
                // not disposed here.
                lock (_lock)
                {
                    foreach (var analyzer in _analyzers.Values)
                    {
                        analyzer.Dispose();
                    }
                    _analyzers.Clear();
                }
            }

            base.Dispose(disposing);
        }
    }
}
