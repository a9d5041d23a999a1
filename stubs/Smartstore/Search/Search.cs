// Stand-in for Smartstore's search abstraction (Smartstore.Core.Search): search queries with their filters, facet
// descriptors and sorting, the search engine, hit and provider contracts and the search settings.
using System.Globalization;
using Smartstore.Core.Configuration;
using Smartstore.Core.Search.Facets;

namespace Smartstore.Core.Search
{
    public enum IndexTypeCode
    {
        Empty = 0,
        Boolean = 3,
        Int32 = 9,
        Double = 14,
        DateTime = 16,
        String = 18
    }

    public enum SearchFilterOccurence
    {
        Must = 0,
        Should = 1,
        MustNot = 2
    }

    public enum SearchMode
    {
        ExactMatch = 0,
        StartsWith = 1,
        Contains = 2
    }

    [Flags]
    public enum SearchResultFlags
    {
        WithHits = 1 << 0,
        WithFacets = 1 << 1,
        WithSuggestions = 1 << 2,
        Full = WithHits | WithFacets | WithSuggestions
    }

    public interface ISearchFilter
    {
        string FieldName { get; }
        SearchFilterOccurence Occurence { get; }
        float Boost { get; }
    }

    public interface IAttributeSearchFilter : ISearchFilter
    {
        IndexTypeCode TypeCode { get; }
        object Term { get; }
        bool IsExactMatch { get; }
        bool IsNotAnalyzed { get; }
        SearchMode Mode { get; }
    }

    public interface IRangeSearchFilter : IAttributeSearchFilter
    {
        object UpperTerm { get; }
        bool IncludesLower { get; }
        bool IncludesUpper { get; }
    }

    public interface ICombinedSearchFilter : ISearchFilter
    {
        ICollection<ISearchFilter> Filters { get; }
    }

    public class SearchFilter : IAttributeSearchFilter
    {
        protected SearchFilter() { }

        public string FieldName { get; protected set; }
        public SearchFilterOccurence Occurence { get; protected set; } = SearchFilterOccurence.Should;
        public float Boost { get; protected set; } = 1f;
        public IndexTypeCode TypeCode { get; protected set; }
        public object Term { get; protected set; }
        public bool IsExactMatch { get; protected set; }
        public bool IsNotAnalyzed { get; protected set; }
        public SearchMode Mode { get; protected set; } = SearchMode.Contains;

        public SearchFilter Mandatory(bool mandatory = true) { Occurence = mandatory ? SearchFilterOccurence.Must : SearchFilterOccurence.Should; return this; }
        public SearchFilter Forbidden() { Occurence = SearchFilterOccurence.MustNot; return this; }
        public SearchFilter Weighted(float boost) { Boost = boost; return this; }
        public SearchFilter ExactMatch() { IsExactMatch = true; Mode = SearchMode.ExactMatch; return this; }
        public SearchFilter NotAnalyzed() { IsNotAnalyzed = true; return this; }
        public SearchFilter HasSearchMode(SearchMode mode) { Mode = mode; return this; }

        public static SearchFilter ByField(string fieldName, string term, SearchMode mode = SearchMode.Contains, bool escape = false, bool isNotAnalyzed = false)
            => new() { FieldName = fieldName, Term = term, TypeCode = IndexTypeCode.String, Mode = mode, IsNotAnalyzed = isNotAnalyzed };
        public static SearchFilter ByField(string fieldName, int term) => new() { FieldName = fieldName, Term = term, TypeCode = IndexTypeCode.Int32 };
        public static SearchFilter ByField(string fieldName, bool term) => new() { FieldName = fieldName, Term = term, TypeCode = IndexTypeCode.Boolean };
        public static SearchFilter ByField(string fieldName, double term) => new() { FieldName = fieldName, Term = term, TypeCode = IndexTypeCode.Double };
        public static SearchFilter ByField(string fieldName, DateTime term) => new() { FieldName = fieldName, Term = term, TypeCode = IndexTypeCode.DateTime };

        public static RangeSearchFilter ByRange(string fieldName, int? lower, int? upper, bool includeLower = true, bool includeUpper = true)
            => new(fieldName, lower, upper, IndexTypeCode.Int32, includeLower, includeUpper);
        public static RangeSearchFilter ByRange(string fieldName, double? lower, double? upper, bool includeLower = true, bool includeUpper = true)
            => new(fieldName, lower, upper, IndexTypeCode.Double, includeLower, includeUpper);
        public static RangeSearchFilter ByRange(string fieldName, DateTime? lower, DateTime? upper, bool includeLower = true, bool includeUpper = true)
            => new(fieldName, lower, upper, IndexTypeCode.DateTime, includeLower, includeUpper);

        public static CombinedSearchFilter Combined(string fieldName, params ISearchFilter[] filters) => new(fieldName, filters);
        public static CombinedSearchFilter Combined(params ISearchFilter[] filters) => new(null, filters);

        public override string ToString() => $"{FieldName}:{Term}";
    }

    public class RangeSearchFilter : SearchFilter, IRangeSearchFilter
    {
        public RangeSearchFilter(string fieldName, object lower, object upper, IndexTypeCode typeCode, bool includeLower, bool includeUpper)
        {
            FieldName = fieldName;
            Term = lower;
            UpperTerm = upper;
            TypeCode = typeCode;
            IncludesLower = includeLower;
            IncludesUpper = includeUpper;
        }

        public object UpperTerm { get; }
        public bool IncludesLower { get; }
        public bool IncludesUpper { get; }
    }

    public class CombinedSearchFilter : ICombinedSearchFilter
    {
        public CombinedSearchFilter(string fieldName, IEnumerable<ISearchFilter> filters)
        {
            FieldName = fieldName;
            Filters = new List<ISearchFilter>(filters ?? []);
        }

        public string FieldName { get; }
        public SearchFilterOccurence Occurence { get; private set; } = SearchFilterOccurence.Should;
        public float Boost { get; private set; } = 1f;
        public ICollection<ISearchFilter> Filters { get; }

        public CombinedSearchFilter Mandatory(bool mandatory = true) { Occurence = mandatory ? SearchFilterOccurence.Must : SearchFilterOccurence.Should; return this; }
        public CombinedSearchFilter Forbidden() { Occurence = SearchFilterOccurence.MustNot; return this; }
        public CombinedSearchFilter Add(ISearchFilter filter) { Filters.Add(filter); return this; }
    }

    public class SearchSort
    {
        public SearchSort(string fieldName, IndexTypeCode typeCode, bool descending)
        {
            FieldName = fieldName;
            TypeCode = typeCode;
            Descending = descending;
        }

        /// <summary>Empty field name: sort by relevance.</summary>
        public string FieldName { get; }
        public IndexTypeCode TypeCode { get; }
        public bool Descending { get; }

        public static SearchSort ByRelevance(bool descending = false) => new(null, IndexTypeCode.Empty, descending);
        public static SearchSort ByStringField(string fieldName, bool descending = false) => new(fieldName, IndexTypeCode.String, descending);
        public static SearchSort ByIntField(string fieldName, bool descending = false) => new(fieldName, IndexTypeCode.Int32, descending);
        public static SearchSort ByDoubleField(string fieldName, bool descending = false) => new(fieldName, IndexTypeCode.Double, descending);
        public static SearchSort ByDateTimeField(string fieldName, bool descending = false) => new(fieldName, IndexTypeCode.DateTime, descending);
        public static SearchSort ByBooleanField(string fieldName, bool descending = false) => new(fieldName, IndexTypeCode.Boolean, descending);
    }

    public interface ISearchQuery
    {
        string Scope { get; }
        string[] Fields { get; }
        string Term { get; }
        /// <summary>The term as the user typed it (trimmed); filters may carry other forms of it.</summary>
        string DefaultTerm { get; }
        SearchMode Mode { get; }
        bool EscapeTerm { get; }
        bool IsFuzzySearch { get; }
        int? LanguageId { get; }
        string LanguageSeoCode { get; }
        string LanguageCulture { get; }
        string CurrencyCode { get; }
        int? StoreId { get; }
        ICollection<ISearchFilter> Filters { get; }
        IReadOnlyDictionary<string, FacetDescriptor> FacetDescriptors { get; }
        ICollection<SearchSort> Sorting { get; }
        int Skip { get; }
        int Take { get; }
        int PageIndex { get; }
        SearchResultFlags ResultFlags { get; }
        string Origin { get; }
        int SpellCheckerMaxSuggestions { get; }
        int SpellCheckerMinQueryLength { get; }
        int SpellCheckerMaxHitCount { get; }
        IDictionary<string, object> CustomData { get; }
    }

    public class SearchQuery : SearchQuery<SearchQuery>
    {
        public SearchQuery() : base((string[])null, null) { }
        public SearchQuery(string field, string term, SearchMode mode = SearchMode.Contains, bool escape = false, bool isFuzzySearch = false)
            : base(field.HasValue() ? [field] : null, term, mode, escape, isFuzzySearch) { }
        public SearchQuery(string[] fields, string term, SearchMode mode = SearchMode.Contains, bool escape = false, bool isFuzzySearch = false)
            : base(fields, term, mode, escape, isFuzzySearch) { }
    }

    public class SearchQuery<TQuery> : ISearchQuery where TQuery : class, ISearchQuery
    {
        private readonly Dictionary<string, FacetDescriptor> _facetDescriptors = new(StringComparer.OrdinalIgnoreCase);

        protected SearchQuery(string[] fields, string term, SearchMode mode = SearchMode.Contains, bool escape = false, bool isFuzzySearch = false)
        {
            Fields = fields;
            Term = term;
            DefaultTerm = term?.Trim();
            Mode = mode;
            EscapeTerm = escape;
            IsFuzzySearch = isFuzzySearch;
        }

        public string Scope { get; protected set; }
        public string[] Fields { get; set; }
        public string Term { get; set; }
        public string DefaultTerm { get; set; }
        public SearchMode Mode { get; set; }
        public bool EscapeTerm { get; protected set; }
        public bool IsFuzzySearch { get; protected set; }
        public int? LanguageId { get; protected set; }
        public string LanguageSeoCode { get; protected set; }
        public string LanguageCulture { get; protected set; }
        public string CurrencyCode { get; protected set; }
        public int? StoreId { get; protected set; }
        public ICollection<ISearchFilter> Filters { get; } = new List<ISearchFilter>();
        public IReadOnlyDictionary<string, FacetDescriptor> FacetDescriptors => _facetDescriptors;
        public ICollection<SearchSort> Sorting { get; } = new List<SearchSort>();
        public int Skip { get; set; }
        public int Take { get; set; } = int.MaxValue;
        public int PageIndex => Take > 0 && Take != int.MaxValue ? Skip / Take : 0;
        public SearchResultFlags ResultFlags { get; protected set; } = SearchResultFlags.WithHits;
        public string Origin { get; protected set; }
        public int SpellCheckerMaxSuggestions { get; protected set; }
        public int SpellCheckerMinQueryLength { get; protected set; } = 4;
        public int SpellCheckerMaxHitCount { get; protected set; } = 3;
        public IDictionary<string, object> CustomData { get; } = new Dictionary<string, object>();

        public bool IsInstantSearch() => SearchQueryExtensions.IsInstantSearch(this);
        public bool IsSearchPage() => SearchQueryExtensions.IsSearchPage(this);

        public TQuery HasStoreId(int id) { StoreId = id; return this as TQuery; }

        public TQuery WithLanguage(Smartstore.Core.Localization.Language language)
        {
            LanguageId = language?.Id;
            LanguageSeoCode = language?.UniqueSeoCode;
            LanguageCulture = language?.LanguageCulture;
            return this as TQuery;
        }

        public TQuery WithCurrency(Smartstore.Core.Common.Currency currency) { CurrencyCode = currency?.CurrencyCode; return this as TQuery; }
        public TQuery WithCurrency(string currencyCode) { CurrencyCode = currencyCode; return this as TQuery; }

        public TQuery Slice(int skip, int take)
        {
            Skip = Math.Max(0, skip);
            Take = take;
            return this as TQuery;
        }

        public TQuery CheckSpelling(int maxSuggestions, int minQueryLength = 4, int maxHitCount = 3)
        {
            SpellCheckerMaxSuggestions = Math.Max(0, maxSuggestions);
            SpellCheckerMinQueryLength = minQueryLength;
            SpellCheckerMaxHitCount = maxHitCount;
            if (maxSuggestions > 0) ResultFlags |= SearchResultFlags.WithSuggestions;
            return this as TQuery;
        }

        public TQuery BuildHits(bool build = true) { ResultFlags = build ? ResultFlags | SearchResultFlags.WithHits : ResultFlags & ~SearchResultFlags.WithHits; return this as TQuery; }
        public TQuery BuildFacetMap(bool build) { ResultFlags = build ? ResultFlags | SearchResultFlags.WithFacets : ResultFlags & ~SearchResultFlags.WithFacets; return this as TQuery; }
        public TQuery OriginatesFrom(string origin) { Origin = origin; return this as TQuery; }

        public TQuery WithFilter(ISearchFilter filter)
        {
            ArgumentNullException.ThrowIfNull(filter);
            Filters.Add(filter);
            return this as TQuery;
        }

        public TQuery WithFacet(FacetDescriptor facetDescriptor)
        {
            ArgumentNullException.ThrowIfNull(facetDescriptor);
            _facetDescriptors[facetDescriptor.Key] = facetDescriptor;
            return this as TQuery;
        }

        public TQuery SortBy(SearchSort sort)
        {
            Sorting.Add(sort);
            return this as TQuery;
        }

        public override string ToString() => $"{GetType().Name}: '{Term}' ({Filters.Count} filters)";
    }

    public static class SearchQueryExtensions
    {
        /// <summary>True when the query comes from the instant search (the search box's drop-down).</summary>
        public static bool IsInstantSearch(this ISearchQuery query)
            => query?.Origin != null && query.Origin.Equals("Search/InstantSearch", StringComparison.OrdinalIgnoreCase);

        /// <summary>True when the query comes from the search page.</summary>
        public static bool IsSearchPage(this ISearchQuery query)
            => query?.Origin != null && query.Origin.Equals("Search/Search", StringComparison.OrdinalIgnoreCase);
    }

    public interface ISearchHit
    {
        int EntityId { get; }
        float Score { get; }
        int GetInt(string name);
        double GetDouble(string name);
        bool GetBoolean(string name);
        string GetString(string name);
        string GetString(string name, string languageSeoCode);
        DateTime GetDateTime(string name);
        IEnumerable<string> GetStoredFieldNames();
    }

    public interface ISearchEngine
    {
        ISearchQuery Query { get; }
        ISearchHit Get(int id);
        Task<ISearchHit> GetAsync(int id);
        int Count();
        Task<int> CountAsync();
        IEnumerable<ISearchHit> Search();
        Task<IEnumerable<ISearchHit>> SearchAsync();
        IDictionary<string, FacetGroup> GetFacetMap();
        Task<IDictionary<string, FacetGroup>> GetFacetMapAsync();
        long GetFacetCount(FacetValue value, FacetValueContext context);
        Task<long> GetFacetCountAsync(FacetValue value, FacetValueContext context);
        string[] CheckSpelling();
        Task<string[]> CheckSpellingAsync();
        string Highlight(string input, string fieldName, string preMatch, string postMatch);
    }

    /// <summary>Scope-specific knowledge of a search: boosts, localized field names, sorting and facets.</summary>
    public interface ISearchProvider
    {
        float? GetBoost(ISearchFilter filter);
        string GetLocalizedFieldName(ISearchFilter filter, string languageCulture);
        IList<SearchSort> GetSorting(SearchSort sort, ISearchQuery query);
        bool IsFacetField(string fieldName, ISearchQuery query);
        IDictionary<string, FacetGroup> GetFacetMap(ISearchEngine searchEngine, IFacetMetadataStorage storage);
        Task<IDictionary<string, FacetGroup>> GetFacetMapAsync(ISearchEngine searchEngine, IFacetMetadataStorage storage);
    }

    public abstract class SearchProviderBase : ISearchProvider
    {
        public virtual float? GetBoost(ISearchFilter filter) => filter?.Boost;
        public virtual string GetLocalizedFieldName(ISearchFilter filter, string languageCulture) => null;
        public virtual IList<SearchSort> GetSorting(SearchSort sort, ISearchQuery query) => sort == null ? null : [sort];
        public virtual bool IsFacetField(string fieldName, ISearchQuery query) => false;
        public virtual IDictionary<string, FacetGroup> GetFacetMap(ISearchEngine searchEngine, IFacetMetadataStorage storage) => new Dictionary<string, FacetGroup>();
        public virtual Task<IDictionary<string, FacetGroup>> GetFacetMapAsync(ISearchEngine searchEngine, IFacetMetadataStorage storage)
            => Task.FromResult(GetFacetMap(searchEngine, storage));
    }

    public class SearchSettings : ISettings
    {
        public SearchMode SearchMode { get; set; } = SearchMode.Contains;
        public List<string> SearchFields { get; set; } = ["sku", "shortdescription"];
        public int InstantSearchNumberOfProducts { get; set; } = 10;
        public bool InstantSearchEnabled { get; set; } = true;
        public int InstantSearchTermMinLength { get; set; } = 2;
        public int FilterMinHitCount { get; set; } = 1;
        public int FilterMaxChoicesCount { get; set; } = 20;
        public int DefaultSortOrder { get; set; }
        public int SpellCheckerMaxSuggestions { get; set; }
        public int SpellCheckerMinQueryLength { get; set; } = 4;
        public int SpellCheckerMaxHitCount { get; set; } = 3;
        public bool UseCatalogSearchInBackend { get; set; }
    }
}
