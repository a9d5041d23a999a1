/*
 * Supplies catalog-specific behavior to a Smartstore search engine: per-field boosts, localized
 * field names, sort fields derived from the active filters, and the facet groups shown next to
 * results. Most of the code builds facets. GetFacetMapAsync walks each facet descriptor, loads
 * candidate values from the metadata storage, counts hits per value, and then filters, sorts,
 * trims and groups them. Attribute and variant descriptors go through AddGroupedFacetValues, which
 * makes one group per parent attribute. Counts come from precomputed dictionaries handed in
 * through the Set methods, from GigaSearchService counts over the id set given to
 * SetFullResultProductIds, or from a per-value engine count, roughly in that order of preference.
 * The setters keep per-query state in fields, so they must run before the facet map is built, and
 * their values stay until they are replaced.
 */
using System.Diagnostics;
using QUALARA.HybridSearch.Configuration;
using QUALARA.HybridSearch.Services.Indexing;
using Microsoft.Extensions.Logging;
using Smartstore.Core.Search;
using Smartstore.Core.Search.Facets;
using Smartstore.Core.Search.Indexing;

namespace QUALARA.HybridSearch.Services.Scope;

public partial class CatalogSearchProvider : SearchProviderBase
{
    /// <summary>
    /// Feature switches read on every call: boosting, cache boost, timing output, debug logging and
    /// demoting unavailable products, plus the per-field boost values.
    /// </summary>
    private readonly HybridSearchSettings _settings;
    /// <summary>
    /// Used for counts over a product id set and for the minimum and maximum price that bound the
    /// generated price points.
    /// </summary>
    private readonly GigaSearchService _gigaSearch;
    /// <summary>
    /// May be null; every log call goes through ?. so a missing logger silently disables logging.
    /// </summary>
    private readonly ILogger<CatalogSearchProvider>? _logger;
    /// <summary>
    /// Product ids of the whole current result. When this is null or empty, every GigaSearch count
    /// path is skipped and price points fall back to the 10 to 1000 default.
    /// </summary>
    private HashSet<int>? _fullResultProductIds;
    private HashSet<int>? _relaxedResultProductIds;
    /// <summary>
    /// Outer key is a facet field such as "facet_manufacturerid" or "facet_specattr". Inner key is
    /// a value id as a string, or "parent:option" for variants, and the inner value is the hit
    /// count.
    /// </summary>
    private Dictionary<string, Dictionary<string, int>>? _sortedSetFacetCounts;
    /// <summary>
    /// Same shape as _sortedSetFacetCounts. It is preferred for multi-select manufacturer, category
    /// and delivery facets when it is set, and otherwise those facets fall back to the normal
    /// dictionary.
    /// </summary>
    private Dictionary<string, Dictionary<string, int>>? _relaxedSortedSetFacetCounts;

    public CatalogSearchProvider(HybridSearchSettings settings, GigaSearchService gigaSearch, ILogger<CatalogSearchProvider>? logger)
    {
        _settings = settings;
        _gigaSearch = gigaSearch;
        _logger = logger;
    }

    /// <summary>
    /// The Set methods only store references for the next facet build; passing null turns that
    /// count source off.
    /// </summary>
    public void SetFullResultProductIds(HashSet<int>? productIds) => _fullResultProductIds = productIds;
    public void SetRelaxedResultProductIds(HashSet<int>? productIds) => _relaxedResultProductIds = productIds;
    public void SetSortedSetFacetCounts(Dictionary<string, Dictionary<string, int>>? counts) => _sortedSetFacetCounts = counts;
    public void SetRelaxedSortedSetFacetCounts(Dictionary<string, Dictionary<string, int>>? counts) => _relaxedSortedSetFacetCounts = counts;

    /// <summary>
    /// Returns the filter's own boost unless boosting is enabled and the filter targets a named
    /// attribute field, in which case the matching setting wins.
    /// </summary>
    public override float? GetBoost(ISearchFilter filter)
    {
        if (!_settings.EnableBoost || filter is not IAttributeSearchFilter typed)
            return filter?.Boost;

        // For example, a "sku" filter takes BoostSku, and "metadescription" shares
        // BoostShortDescription. Unlisted fields such as "attrname" keep filter.Boost.
        return typed.FieldName switch
        {
            "name" => (float?)_settings.BoostName ?? filter.Boost,
            "sku" => (float?)_settings.BoostSku ?? filter.Boost,
            "shortdescription" => (float?)_settings.BoostShortDescription ?? filter.Boost,
            "fulldescription" => (float?)_settings.BoostFullDescription ?? filter.Boost,
            "metadescription" => (float?)_settings.BoostShortDescription ?? filter.Boost,
            "tagname" => (float?)_settings.BoostTags ?? filter.Boost,
            "keyword" => (float?)_settings.BoostKeywords ?? filter.Boost,
            "manufacturer" => (float?)_settings.BoostManufacturers ?? filter.Boost,
            "category" => (float?)_settings.BoostCategories ?? filter.Boost,
            _ => filter.Boost
        };
    }

    /// <summary>
    /// Returns null when no localized variant exists, which covers non-attribute filters, an empty
    /// culture and any field not listed.
    /// </summary>
    public override string? GetLocalizedFieldName(ISearchFilter filter, string? languageCulture)
    {
        if (filter is not IAttributeSearchFilter typed || string.IsNullOrEmpty(languageCulture))
            return null;

        // The culture is appended as a suffix, so "name" with culture "de-DE" becomes
        // "name_de-DE".
        return typed.FieldName switch
        {
            "name" => $"name_{languageCulture}",
            "shortdescription" => $"shortdescription_{languageCulture}",
            "fulldescription" => $"fulldescription_{languageCulture}",
            "metadescription" => $"metadescription_{languageCulture}",
            "tagname" => $"tagname_{languageCulture}",
            "keyword" => $"keyword_{languageCulture}",
            "attrname" => $"attrname_{languageCulture}",
            "variantname" => $"variantname_{languageCulture}",
            _ => null
        };
    }

    /// <summary>
    /// Maps a requested sort to index sort fields. An explicit sort always returns here; without
    /// one, only non-search pages get the featured ordering, and search pages get null.
    /// </summary>
    public override IList<SearchSort>? GetSorting(SearchSort? sort, ISearchQuery query)
    {
        List<SearchSort>? result = null;

        if (sort != null)
        {
            // An empty field name means "featured/position" order. It only applies off the search
            // page, so on the search page the result stays null.
            if (string.IsNullOrEmpty(sort.FieldName))
            {
                if (!query.IsSearchPage())
                {
                    result = CreateFeaturedSorting(query, sort.Descending);
                }
            }
            else if (sort.FieldName == "name")
            {
                // The name sort does not use "name" directly; it uses the index field built by
                // IndexField.CreateName from "name_na" and the query culture.
                result = [new SearchSort(IndexField.CreateName("name_na", query.LanguageCulture), sort.TypeCode, sort.Descending)];
            }
            else if (sort.FieldName == "price")
            {
                // Price is sorted on the per-currency field. For example, "USD" gives
                // "price_c-usd", and an empty currency code gives "price_c-eur".
                var currency = string.IsNullOrEmpty(query.CurrencyCode) ? "eur" : query.CurrencyCode.ToLower();
                result = [new SearchSort($"price_c-{currency}", sort.TypeCode, sort.Descending)];
            }
            else
            {
                // Any other field name is passed through unchanged with the requested type and
                // direction.
                result = [new SearchSort(sort.FieldName, sort.TypeCode, sort.Descending)];
            }

            return result;
        }

        // With no sort requested, non-search pages still get featured ordering, ascending.
        if (!query.IsSearchPage())
        {
            result = CreateFeaturedSorting(query, false);
        }

        return result;
    }

    /// <summary>
    /// Returns null when no filter identifies a category, manufacturer or parent, so no featured
    /// sort applies. Otherwise it returns the position sort, optionally preceded by the
    /// availability sort.
    /// </summary>
    private List<SearchSort>? CreateFeaturedSorting(ISearchQuery query, bool descending)
    {
        var sort = CreateFeaturedSortingFromFilters(query, descending);
        if (sort == null)
        {
            return null;
        }

        var sorting = new List<SearchSort>();

        // Added first so it is the primary key: with descending Boolean order, available products
        // come before unavailable ones, and the position sort only orders products within each
        // group.
        if (_settings.DemoteUnavailableProducts)
        {
            sorting.Add(new SearchSort(
                fieldName: "available",
                typeCode: IndexTypeCode.Boolean,
                descending: true));
        }

        sorting.Add(sort);

        return sorting;
    }

    /// <summary>
    /// Scans filters in query order and returns a sort for the first one that names a usable
    /// category, manufacturer or parent. Ids of zero or below fall through to the next filter.
    /// </summary>
    private static SearchSort? CreateFeaturedSortingFromFilters(ISearchQuery query, bool descending)
    {
        foreach (var filter in query.Filters)
        {
            // For a combined filter, only its first attribute filter is considered. Filters of any
            // other kind are skipped.
            var fieldFilter = filter is ICombinedSearchFilter combined
                ? combined.Filters.OfType<IAttributeSearchFilter>().FirstOrDefault()
                : filter as IAttributeSearchFilter;

            if (fieldFilter == null)
            {
                continue;
            }

            switch (fieldFilter.FieldName)
            {
                case "categoryid":
                case "featuredcategoryid":
                case "notfeaturedcategoryid":
                    // Convert.ToInt32 requires a numeric term. For example, term 12 gives the sort
                    // field "categoryorder12".
                    var id = Convert.ToInt32(fieldFilter.Term);
                    if (id > 0)
                    {
                        return new SearchSort(
                            fieldName: $"categoryorder{id}",
                            typeCode: IndexTypeCode.Int32,
                            descending: descending);
                    }
                    break;
                case "categorypath":
                case "featuredcategorypath":
                case "notfeaturedcategorypath":
                    // The last path segment is the category, so "/3/17/" is trimmed to "3/17",
                    // split into ["3","17"], and gives "categoryorder17". An empty or non-numeric
                    // last segment falls through.
                    var path = (fieldFilter.Term as string ?? string.Empty).Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    var lastId = path.LastOrDefault();
                    if (int.TryParse(lastId, out var categoryId) && categoryId > 0)
                    {
                        return new SearchSort(
                            fieldName: $"categoryorder{categoryId}",
                            typeCode: IndexTypeCode.Int32,
                            descending: descending);
                    }
                    break;
                case "manufacturerid":
                case "featuredmanufacturerid":
                case "notfeaturedmanufacturerid":
                    var manufacturerId = Convert.ToInt32(fieldFilter.Term);
                    if (manufacturerId > 0)
                    {
                        return new SearchSort(
                            fieldName: $"manufacturerorder{manufacturerId}",
                            typeCode: IndexTypeCode.Int32,
                            descending: descending);
                    }
                    break;
                // A parent filter always sorts by the plain "order" field, whatever its term.
                case "parentid":
                    return new SearchSort(
                        fieldName: "order",
                        typeCode: IndexTypeCode.Int32,
                        descending: descending);
            }
        }

        return null;
    }

    /// <summary>
    /// Exact names cover the fixed facets. The prefix checks are case-insensitive, so
    /// "Price_c-usd", "attr12" and "variant3_5" all count as facet fields.
    /// </summary>
    public override bool IsFacetField(string fieldName, ISearchQuery query)
    {
        return fieldName == "categoryid"
            || fieldName == "manufacturerid"
            || fieldName == "deliveryid"
            || fieldName == "rating"
            || fieldName == "available"
            || fieldName == "createdon"
            || fieldName.StartsWith("price_c-", StringComparison.OrdinalIgnoreCase)
            || fieldName.StartsWith("attr", StringComparison.OrdinalIgnoreCase)
            || fieldName.StartsWith("variant", StringComparison.OrdinalIgnoreCase);
    }

    #region Faceting

    /// <summary>
    /// Blocks the calling thread on the async version until it finishes.
    /// </summary>
    public override IDictionary<string, FacetGroup> GetFacetMap(ISearchEngine searchEngine, IFacetMetadataStorage storage)
    {
        return GetFacetMapAsync(searchEngine, storage).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Builds one FacetGroup per descriptor, keyed by descriptor key. The grouped attribute and
    /// variant descriptors instead add one group per parent attribute. A descriptor with no values,
    /// or with no facet passing MinHitCount and selection, adds nothing.
    /// </summary>
    public override async Task<IDictionary<string, FacetGroup>> GetFacetMapAsync(ISearchEngine searchEngine, IFacetMetadataStorage storage)
    {
        var result = new Dictionary<string, FacetGroup>();
        var query = searchEngine.Query;

        // With no descriptors, an empty map is returned and no timing detail is stored.
        if (query.FacetDescriptors == null || query.FacetDescriptors.Count == 0)
        {
            return result;
        }

        // Collects "key:Nms" entries only when timing display is on. They are joined and handed to
        // the engine at the end.
        var facetTimes = _settings.ShowSearchTime ? new List<string>() : null;

        foreach (var descriptor in query.FacetDescriptors.Values)
        {
            var descriptorSw = _settings.ShowSearchTime ? System.Diagnostics.Stopwatch.StartNew() : null;

            // Attribute and variant option facets are split into groups by parent, so they take a
            // separate path, record their time, and skip the single-group logic below.
            if (descriptor.Key == "attrvalueid" || descriptor.Key == "variantvalueid")
            {
                await AddGroupedFacetValues(descriptor.Key, descriptor, searchEngine, storage, result);
                if (descriptorSw != null) facetTimes!.Add($"{descriptor.Key}:{descriptorSw.ElapsedMilliseconds}ms");
                continue;
            }

            // Descriptors with no metadata, such as an unknown field or a date facet without
            // descriptor values, produce no group.
            var children = await GetFacetMetadataAsync(descriptor, searchEngine, storage);
            if (children == null || children.Count == 0)
                continue;

            var facets = new List<Facet>();

            var key = descriptor.Key;
            // Price facets are counted against the currency-specific even-price field. For
            // example, "EUR" gives "evenprice_c-eur". Without a currency code the descriptor key
            // is kept.
            if (key.StartsWith("price") && !string.IsNullOrEmpty(query.CurrencyCode))
            {
                key = "evenprice_c-" + query.CurrencyCode.ToLowerInvariant();
            }

            // Per-id counts from GigaSearch for category, manufacturer and delivery facets. They
            // are only computed when cache boost is on and a full result id set is present.
            Dictionary<int, int>? sortedSetCounts = null;
            if (_settings.EnableCacheBoost && _fullResultProductIds is { Count: > 0 })
            {
                // For a multi-select facet with a selected value, counting over the full result
                // would only show the selected values. The id set is therefore replaced by one
                // from the engine with this facet's own filters matched by the predicate.
                var hasSelectedMultiSelect = descriptor.Values?.Any(v => v.IsSelected) == true && descriptor.IsMultiSelect;
                var countIds = _fullResultProductIds;
                if (hasSelectedMultiSelect && searchEngine is LuceneSearchEngine engineForCounting)
                {
                    // Category facets match all six category and category-path filter names, so
                    // selecting a category by id or by path is treated alike.
                    Func<ISearchFilter, bool>? excludeFilter = descriptor.Key switch
                    {
                        var k when k == "manufacturerid" => f => f.FieldName == "manufacturerid",
                        var k when k == "categoryid" || k == "notfeaturedcategoryid" => f => f.FieldName is "categoryid" or "notfeaturedcategoryid" or "featuredcategoryid" or "categorypath" or "featuredcategorypath" or "notfeaturedcategorypath",
                        var k when k == "deliveryid" => f => f.FieldName == "deliveryid",
                        _ => null
                    };
                    if (excludeFilter != null)
                    {
                        // The first argument is a key built from "giga_" and the descriptor key,
                        // passed with the predicate. If the engine is not a LuceneSearchEngine,
                        // the full result ids are used as they are.
                        countIds = engineForCounting.GetProductIdsExcluding("giga_" + descriptor.Key, excludeFilter);
                    }
                }

                // An empty id set leaves sortedSetCounts null, so later count sources are tried
                // instead.
                if (countIds.Count > 0)
                {
                    // notfeaturedcategoryid shares the category counts, since both describe the
                    // same category ids.
                    if (descriptor.Key is "categoryid" or "notfeaturedcategoryid")
                    {
                        sortedSetCounts = _gigaSearch.CountProductsPerCategory(countIds);
                    }
                    else if (descriptor.Key == "manufacturerid")
                    {
                        sortedSetCounts = _gigaSearch.CountProductsPerManufacturer(countIds);
                    }
                    else if (descriptor.Key == "deliveryid")
                    {
                        sortedSetCounts = _gigaSearch.CountProductsPerDeliveryTime(countIds);
                    }
                }
            }

            Dictionary<string, int>? sortedSetStringCounts = null;
            {
                // Relaxed counting only concerns multi-select manufacturer, category and delivery
                // facets, where picking one value should not hide the others.
                var useRelaxedCounts = descriptor.IsMultiSelect && descriptor.Key is
                    "manufacturerid" or "categoryid" or "notfeaturedcategoryid" or "deliveryid";

                if (_settings.EnableCacheBoost)
                {
                    // The relaxed dictionary is used only when this facet qualifies and it was
                    // provided. Otherwise the normal one is used, so a missing relaxed set
                    // silently falls back.
                    var sortedSetSource = useRelaxedCounts && _relaxedSortedSetFacetCounts != null
                        ? _relaxedSortedSetFacetCounts
                        : _sortedSetFacetCounts;

                    if (sortedSetSource != null)
                    {
                        // Maps descriptor keys to the outer keys of the precomputed dictionaries.
                        // Both category keys read "facet_categoryid", and any other facet finds no
                        // string counts.
                        var sortedSetKey = descriptor.Key switch
                        {
                            "categoryid" => "facet_categoryid",
                            "notfeaturedcategoryid" => "facet_categoryid",
                            "manufacturerid" => "facet_manufacturerid",
                            "deliveryid" => "facet_deliveryid",
                            _ => null
                        };
                        if (sortedSetKey != null)
                        {
                            sortedSetSource.TryGetValue(sortedSetKey, out sortedSetStringCounts);
                        }
                    }
                }

                // When such a facet has a selected value, the engine is switched to relaxed
                // counting for this descriptor so the per-value engine counts below use the same
                // predicate. It is switched back after the value loop.
                if (useRelaxedCounts && descriptor.Values != null)
                {
                    var hasSelected = descriptor.Values.Any(v => v.IsSelected);
                    if (hasSelected && searchEngine is LuceneSearchEngine relaxEngine)
                    {
                        Func<ISearchFilter, bool>? excludeFilter = descriptor.Key switch
                        {
                            "manufacturerid" => f => f.FieldName == "manufacturerid",
                            "categoryid" or "notfeaturedcategoryid" => f => f.FieldName is "categoryid" or "notfeaturedcategoryid" or "featuredcategoryid" or "categorypath" or "featuredcategorypath" or "notfeaturedcategorypath",
                            "deliveryid" => f => f.FieldName == "deliveryid",
                            _ => null
                        };
                        if (excludeFilter != null)
                        {
                            relaxEngine.SetRelaxedFacetCounting(descriptor.Key, excludeFilter);
                        }
                    }
                }
            }

            // Running total for price facets counted value by value, so each price point reports
            // all products up to that point.
            long prevPriceCount = 0;
            bool isPriceFacet = key.Contains("price");

            Dictionary<int, long>? gigaPriceCounts = null;
            // Counts per even price point from GigaSearch. When present, they are used as they are
            // and are not accumulated.
            if (isPriceFacet && _settings.EnableCacheBoost && _fullResultProductIds is { Count: > 0 })
            {
                // Only metadata values with a non-null value become price points, each converted
                // to int.
                var evenValues = children.Values
                    .Where(m => m.Value?.Value != null)
                    .Select(m => Convert.ToInt32(m.Value.Value))
                    .ToList();
                if (evenValues.Count > 0)
                {
                    gigaPriceCounts = _gigaSearch.CountProductsPerEvenPrice(_fullResultProductIds, evenValues);
                }
            }

            // Each metadata value becomes at most one facet. Values without a FacetValue are
            // skipped.
            foreach (var child in children.Values)
            {
                var childValue = child.Value;
                if (childValue == null)
                    continue;

                // The copy starts unselected, so selection reflects only this query's descriptor
                // values.
                var facetValue = CloneFacetValue(childValue);
                MarkSelectedValue(facetValue, descriptor);

                long count;

                FacetValue? priceRangeCopy = null;
                // A single price point p is turned into an "up to p" range: no lower bound, upper
                // bound p inclusive, typed Double. For example, point 50 becomes the range (null,
                // 50].
                if (isPriceFacet && facetValue.Value != null && !facetValue.IsRange)
                {
                    priceRangeCopy = CloneFacetValue(facetValue);
                    priceRangeCopy.UpperValue = (double)(int)priceRangeCopy.Value;
                    priceRangeCopy.Value = null;
                    priceRangeCopy.TypeCode = IndexTypeCode.Double;
                    priceRangeCopy.IncludesLower = false;
                    priceRangeCopy.IncludesUpper = true;
                    priceRangeCopy.IsRange = true;
                }

                // Count sources are tried in a fixed order: precomputed string counts keyed by the
                // value's string, then GigaSearch per-id counts, then GigaSearch price counts,
                // then the engine. A value missing from a dictionary counts as 0.
                if (sortedSetStringCounts != null && facetValue.Value != null)
                {
                    sortedSetStringCounts.TryGetValue(facetValue.Value.ToString()!, out var val);
                    count = val;
                }
                else if (sortedSetCounts != null && facetValue.Value != null && int.TryParse(facetValue.Value.ToString(), out var pid))
                {
                    sortedSetCounts.TryGetValue(pid, out var val);
                    count = val;
                }
                else if (gigaPriceCounts != null && facetValue.Value != null && int.TryParse(facetValue.Value.ToString(), out var evenVal))
                {
                    gigaPriceCounts.TryGetValue(evenVal, out var val);
                    count = val;
                }
                else
                {
                    var context = new FacetValueContext
                    {
                        FieldName = key,
                        Descriptor = descriptor
                    };

                    // Fallback count from the engine for this value against the (possibly
                    // currency-specific) field key. Relaxed counting, if it was enabled above, is
                    // still in effect here.
                    count = await searchEngine.GetFacetCountAsync(facetValue, context);
                }

                // Engine-counted prices are made cumulative. For example, per-point counts 3, 5
                // and 2 become 3, 8 and 10, matching the "up to p" ranges built above.
                if (isPriceFacet && gigaPriceCounts == null)
                {
                    prevPriceCount += count;
                    count = prevPriceCount;
                }

                // Values below MinHitCount are dropped unless selected, so a selected value stays
                // visible even with zero hits.
                if (count >= descriptor.MinHitCount || facetValue.IsSelected)
                {
                    var effectiveValue = priceRangeCopy ?? facetValue;
                    // For price facets, the range copy is marked selected when any selected
                    // descriptor value has an upper bound within 1.0 of it. Bounds of zero or
                    // missing never match.
                    if (isPriceFacet && priceRangeCopy != null && descriptor.Values != null)
                    {
                        foreach (var dv in descriptor.Values.Where(v => v.IsSelected))
                        {
                            var dvUpper = dv.UpperValue != null ? Convert.ToDouble(dv.UpperValue) : 0;
                            var cpUpper = priceRangeCopy.UpperValue != null ? Convert.ToDouble(priceRangeCopy.UpperValue) : 0;
                            if (dvUpper > 0 && cpUpper > 0 && Math.Abs(dvUpper - cpUpper) < 1.0)
                            {
                                priceRangeCopy.IsSelected = true;
                                break;
                            }
                        }
                    }
                    var facet = new Facet(effectiveValue)
                    {
                        HitCount = count,
                        Published = true
                    };
                    facets.Add(facet);
                    facetValue = null!;
                    priceRangeCopy = null;
                }
            }

            // The suffix records how price counts were obtained: "(GigaPrice)" for GigaSearch
            // counts and "(Lucene)" for engine counts.
            if (descriptorSw != null)
            {
                var facetInfo = isPriceFacet && gigaPriceCounts != null ? "(GigaPrice)" : isPriceFacet ? "(Lucene)" : "";
                facetTimes!.Add($"{descriptor.Key}:{descriptorSw.ElapsedMilliseconds}ms{facetInfo}");
            }

            // Relaxed counting is cleared after each descriptor so its predicate does not leak
            // into the next descriptor's counts.
            if (searchEngine is LuceneSearchEngine engineCleanup)
            {
                engineCleanup.SetRelaxedFacetCounting(null, null);
            }

            // The method name only reflects whether precomputed string counts were found for this
            // descriptor.
            if (_settings.EnableDebugLogging)
            {
                var method = sortedSetStringCounts != null ? "SortedSetDocValues" : "OpenBitSetDISI";
                var selectedCurrent = facets.Count(f => f.Value.IsSelected);
                var selectedDescriptor = descriptor.Values?.Count(v => v.IsSelected) ?? 0;
                _logger?.LogInformation(
                    "HybridSearch FacetIndex: descriptor={Key}, method={Method}, values={Count}, selected={Selected}, descriptorSelected={DescSelected}",
                    descriptor.Key, method, facets.Count, selectedCurrent, selectedDescriptor);
            }

            // Sorting is done before the price reduction and the choice trimming, so both work on
            // the ordered list.
            facets = SortFacets(facets, descriptor);

            if (descriptor.Key.StartsWith("price"))
            {
                // The price reduction and the "custom" entry are only added when at least one
                // facet survived.
                if (facets.Any(x => x.Published))
                {
                    facets = FacetUtility.GetLessPriceFacets(facets, 10);

                    var anyPriceSelected = facets.Any(x => x.Value.IsSelected);

                    // The "custom" facet at the front carries the descriptor's first value range
                    // for a user-entered price. It is left empty, and so unselected, when any
                    // preset price facet is already selected or when the descriptor has no values.
                    var priceValue = descriptor.Values?.FirstOrDefault();
                    var value = new FacetValue(
                        priceValue == null || anyPriceSelected ? null : priceValue.Value,
                        priceValue == null || anyPriceSelected ? null : priceValue.UpperValue,
                        IndexTypeCode.Double,
                        true,
                        true);

                    value.IsSelected = value.Value != null || value.UpperValue != null;

                    if (searchEngine.Query.FacetDescriptors.Values.Any() || value.IsSelected)
                    {
                        facets.Insert(0, new Facet("custom", value));
                    }
                }
            }

            // Keeps every selected facet plus up to MaxChoicesCount unselected ones, selected
            // first. The result can exceed the limit: with a limit of 5, 2 selected and 10 total,
            // 7 remain. Price facets are exempt.
            if (!descriptor.Key.StartsWith("price") && descriptor.MaxChoicesCount > 0 && facets.Count > descriptor.MaxChoicesCount)
            {
                var selected = facets.Where(f => f.Value.IsSelected).ToList();
                var unselected = facets.Where(f => !f.Value.IsSelected).Take(descriptor.MaxChoicesCount).ToList();
                facets = selected.Union(unselected).ToList();
            }

            if (facets.Count > 0)
            {
                var group = new FacetGroup(
                    "Catalog",
                    descriptor.Key,
                    descriptor.Label,
                    descriptor.IsMultiSelect,
                    false,
                    descriptor.DisplayOrder,
                    facets);

                result[descriptor.Key] = group;
            }
        }

        // The timing entries are joined with " | ", as in "manufacturerid:4ms |
        // price:12ms(GigaPrice)", and stored only on a LuceneSearchEngine.
        if (facetTimes != null && facetTimes.Count > 0)
        {
            var engine = searchEngine as LuceneSearchEngine;
            if (engine != null)
            {
                engine.StoreFacetDetail(string.Join(" | ", facetTimes));
            }
        }

        return result;
    }

    /// <summary>
    /// Returns candidate facet values keyed by string. Rating, price, availability and date values
    /// are built in code, entity-based facets are loaded from the metadata storage, and any other
    /// field returns null.
    /// </summary>
    private async Task<IDictionary<string, FacetMetadata>?> GetFacetMetadataAsync(FacetDescriptor descriptor, ISearchEngine searchEngine, IFacetMetadataStorage storage)
    {
        var fieldName = descriptor.Key;

        // Existing rating descriptor values are reused and keyed by Key, then value, then
        // ToString. Otherwise the fixed 5 to 1 ratings are generated.
        if (fieldName == "rating")
        {
            if (descriptor.Values != null && descriptor.Values.Count > 0)
            {
                var ratingMap = new Dictionary<string, FacetMetadata>(StringComparer.OrdinalIgnoreCase);
                foreach (var val in descriptor.Values)
                {
                    var k = val.Key ?? val.Value?.ToString() ?? val.ToString()!;
                    ratingMap[k] = new FacetMetadata { Value = val };
                }
                return ratingMap;
            }
            return CreateRatingMetadata(descriptor);
        }

        // Price points are computed from the current result, not loaded, and their number is
        // recorded on the engine.
        if (fieldName.StartsWith("price"))
        {
            var priceMap = CreatePriceMetadata(descriptor, searchEngine);
            if (searchEngine is LuceneSearchEngine priceEngine)
            {
                priceEngine.StoreFacetDetail($"price[dynamic count:{priceMap?.Count ?? 0}]");
            }
            return priceMap;
        }

        if (fieldName == "available")
        {
            return CreateBooleanMetadata(descriptor);
        }

        if (fieldName == "createdon")
        {
            return CreateDateMetadata(descriptor);
        }

        // Maps the facet field to the document type passed to the metadata storage. Both category
        // keys use "c".
        string? documentType = fieldName switch
        {
            "categoryid" => "c",
            "notfeaturedcategoryid" => "c",
            "manufacturerid" => "m",
            "deliveryid" => "dt",
            _ => null
        };

        // Attribute and variant id fields are matched by prefix, for example "attrid12" or
        // "variantid3".
        if (documentType == null && fieldName.StartsWith("attrid"))
        {
            documentType = "av";
        }
        else if (documentType == null && fieldName.StartsWith("variantid"))
        {
            documentType = "vv";
        }

        if (documentType == null)
        {
            return null;
        }

        var culture = searchEngine.Query.LanguageCulture;

        // The generator runs per index hit. Hits with no positive entity id or no usable name
        // yield null.
        var context = new FacetMetadataContext
        {
            FieldName = fieldName,
            DocumentType = documentType,
            Query = searchEngine.Query,
            Descriptor = descriptor,
            Cache = true,
            MetadataGenerator = (hit, ctx) =>
            {
                var entityId = hit.EntityId;
                if (entityId <= 0)
                    return null;

                // The localized name is tried first, and the default "name" is used when it is
                // missing or empty.
                var name = !string.IsNullOrEmpty(culture)
                    ? hit.GetString("name", culture)
                    : null;
                if (string.IsNullOrEmpty(name))
                    name = hit.GetString("name");
                if (string.IsNullOrEmpty(name))
                    return null;

                var value = new FacetValue(entityId, IndexTypeCode.Int32)
                {
                    Key = entityId.ToString(),
                    Label = name
                };

                return new FacetMetadata
                {
                    EntityId = entityId,
                    Value = value
                };
            }
        };

        // Loading goes through the metadata storage with Cache set to true.
        return await storage.LoadAsync(searchEngine, context);
    }

    /// <summary>
    /// Builds keys "5" down to "1". Each value is a range starting at i inclusive with no upper
    /// bound, so "4" means four stars or more.
    /// </summary>
    private static IDictionary<string, FacetMetadata> CreateRatingMetadata(FacetDescriptor descriptor)
    {
        var map = new Dictionary<string, FacetMetadata>(StringComparer.OrdinalIgnoreCase);
        for (var i = 5; i >= 1; i--)
        {
            var value = new FacetValue(i, IndexTypeCode.Double)
            {
                Key = i.ToString(),
                IsRange = true,
                IncludesLower = true,
                IncludesUpper = false,
                UpperValue = null!
            };
            map[i.ToString()] = new FacetMetadata { EntityId = i, Value = value };
        }
        return map;
    }

    /// <summary>
    /// Builds integer price points between the result's minimum and maximum price. The points are
    /// counted later as "up to p" ranges.
    /// </summary>
    private IDictionary<string, FacetMetadata>? CreatePriceMetadata(FacetDescriptor descriptor, ISearchEngine searchEngine)
    {
        var map = new Dictionary<string, FacetMetadata>(StringComparer.OrdinalIgnoreCase);

        var min = 10.0;
        var max = 1000.0;

        // GigaSearch bounds replace the 10 to 1000 default only when a result id set exists and
        // its maximum price is positive.
        if (_fullResultProductIds != null && _fullResultProductIds.Count > 0)
        {
            var (gigaMin, gigaMax) = _gigaSearch.GetMinMaxPrice(_fullResultProductIds);
            if (gigaMax > 0)
            {
                min = gigaMin;
                max = gigaMax;
            }
        }

        // The raw bounds are kept only for the diagnostic detail string. The loop uses the
        // even-rounded values.
        double rawMin = min, rawMax = max;
        min = FacetUtility.MakePriceEven(min);
        max = FacetUtility.MakePriceEven(max);

        var displayOrder = 0;
        // The loop steps with FacetUtility.GetNextPrice until it passes max, and display order
        // counts up from 1 in loop order.
        for (var price = min; price <= max; price = FacetUtility.GetNextPrice(price))
        {
            var value = new FacetValue((int)price, IndexTypeCode.Int32)
            {
                DisplayOrder = ++displayOrder
            };
            // Keys are the integer price as a string, so two steps that truncate to the same int
            // overwrite each other.
            var key = (value.Value?.ToString() ?? value.ToString())!;
            map[key] = new FacetMetadata { Value = value };
        }

        if (searchEngine is LuceneSearchEngine engine)
        {
            engine.StoreFacetDetail($"priceCalc[rawMin:{rawMin:F2} rawMax:{rawMax:F2} evenMin:{min} evenMax:{max} points:{map.Count} currency:{searchEngine.Query.CurrencyCode}]");
        }

        // Returns null rather than an empty map when no point fits, for example when the rounded
        // min exceeds the rounded max.
        return map.Count > 0 ? map : null;
    }

    /// <summary>
    /// Uses fixed bands when the descriptor has no values, and otherwise keys the descriptor's own
    /// values by Key or ToString.
    /// </summary>
    private IDictionary<string, FacetMetadata>? CreatePriceMetadataLegacy(FacetDescriptor descriptor, ISearchQuery query)
    {
        var map = new Dictionary<string, FacetMetadata>(StringComparer.OrdinalIgnoreCase);

        if (descriptor.Values == null || descriptor.Values.Count == 0)
        {
            var priceRanges = new[]
            {
                (from: (decimal?)null, to: (decimal?)25m),
                (from: (decimal?)25m, to: (decimal?)50m),
                (from: (decimal?)50m, to: (decimal?)100m),
                (from: (decimal?)100m, to: (decimal?)200m),
                (from: (decimal?)200m, to: (decimal?)500m),
                (from: (decimal?)500m, to: (decimal?)1000m),
                (from: (decimal?)1000m, to: (decimal?)2000m),
                (from: (decimal?)2000m, to: (decimal?)5000m),
                (from: (decimal?)5000m, to: (decimal?)null),
            };

            foreach (var (from, to) in priceRanges)
            {
                // Keys use invariant culture with "*" for an open bound, giving "*~25", "25~50" up
                // to "5000~*". The upper bound is inclusive only when both bounds are set.
                var value = new FacetValue(from, to, IndexTypeCode.Double, true, from != null && to != null)
                {
                    IsRange = true,
                    Key = (from?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "*") + "~" + (to?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "*")
                };
                map[value.Key] = new FacetMetadata { Value = value };
            }
        }
        else
        {
            foreach (var val in descriptor.Values)
            {
                var key = val.Key ?? val.ToString()!;
                if (!string.IsNullOrEmpty(key))
                {
                    map[key] = new FacetMetadata { Value = val };
                }
            }
        }

        return map;
    }

    /// <summary>
    /// Descriptor values are reused when present. Otherwise it builds "1" for true and "0" for
    /// false. Values with an empty key are skipped.
    /// </summary>
    private static IDictionary<string, FacetMetadata> CreateBooleanMetadata(FacetDescriptor descriptor)
    {
        var map = new Dictionary<string, FacetMetadata>(StringComparer.OrdinalIgnoreCase);

        if (descriptor.Values != null && descriptor.Values.Count > 0)
        {
            foreach (var val in descriptor.Values)
            {
                var key = val.Key ?? val.ToString()!;
                if (!string.IsNullOrEmpty(key))
                {
                    map[key] = new FacetMetadata { Value = val };
                }
            }
        }
        else
        {
            var trueVal = new FacetValue(true, IndexTypeCode.Boolean) { Key = "1" };
            map["1"] = new FacetMetadata { Value = trueVal };
            var falseVal = new FacetValue(false, IndexTypeCode.Boolean) { Key = "0" };
            map["0"] = new FacetMetadata { Value = falseVal };
        }
        return map;
    }

    /// <summary>
    /// Date facets only come from descriptor values. With none, the map is empty and the caller
    /// adds no group.
    /// </summary>
    private static IDictionary<string, FacetMetadata> CreateDateMetadata(FacetDescriptor descriptor)
    {
        var map = new Dictionary<string, FacetMetadata>(StringComparer.OrdinalIgnoreCase);
        if (descriptor.Values != null && descriptor.Values.Count > 0)
        {
            foreach (var val in descriptor.Values)
            {
                var key = val.Key ?? val.ToString()!;
                if (!string.IsNullOrEmpty(key))
                {
                    map[key] = new FacetMetadata { Value = val };
                }
            }
        }
        return map;
    }

    /// <summary>
    /// Loads option values (children) and their attributes (parents), counts each option, and adds
    /// one FacetGroup per parent under a key such as "attrid7" or "variantid3". The descriptor key
    /// itself gets no entry.
    /// </summary>
    private async Task AddGroupedFacetValues(string descriptorKey, FacetDescriptor descriptor, ISearchEngine searchEngine, IFacetMetadataStorage storage, IDictionary<string, FacetGroup> result)
    {
        // "attrvalueid" selects specification attributes. Everything else here is treated as a
        // variant, which changes the document types, the parent field name and the count keys.
        var isSpecAttr = descriptorKey == "attrvalueid";
        var documentType = isSpecAttr ? "a" : "v";
        var onParentDocType = isSpecAttr ? "av" : "vv";
        var parentFieldName = isSpecAttr ? "attrid" : "variantid";

        var sw = _settings.ShowSearchTime ? Stopwatch.StartNew() : null;

        var culture = searchEngine.Query.LanguageCulture;
        // Parent hits carry the template hint and, for specification attributes only, their own
        // sort mode. Variants always use DisplayOrder.
        var parentContext = new FacetMetadataContext
        {
            FieldName = parentFieldName,
            DocumentType = documentType,
            Query = searchEngine.Query,
            Descriptor = descriptor,
            Cache = true,
            MetadataGenerator = (hit, ctx) =>
            {
                var entityId = hit.EntityId;
                if (entityId <= 0)
                    return null;

                var name = !string.IsNullOrEmpty(culture)
                    ? hit.GetString("name", culture)
                    : null;
                if (string.IsNullOrEmpty(name))
                    name = hit.GetString("name");
                if (string.IsNullOrEmpty(name))
                    return null;

                var templateHint = (FacetTemplateHint)hit.GetInt("template");
                FacetSorting? sortVal = isSpecAttr ? (FacetSorting)hit.GetInt("sort") : FacetSorting.DisplayOrder;

                var value = new FacetValue(entityId, IndexTypeCode.Int32)
                {
                    Key = entityId.ToString(),
                    Label = name,
                    DisplayOrder = hit.GetInt("order"),
                    Sorting = sortVal
                };

                return new FacetMetadata
                {
                    EntityId = entityId,
                    TemplateHint = templateHint,
                    Value = value
                };
            }
        };

        // Child hits are option values. The generator resolves its parent from ctx.ParentData,
        // keyed by the parent id as a string.
        var childContext = new FacetMetadataContext
        {
            FieldName = descriptorKey,
            DocumentType = onParentDocType,
            Query = searchEngine.Query,
            Descriptor = descriptor,
            Cache = true,
            ParentContext = parentContext,
            MetadataGenerator = (hit, ctx) =>
            {
                var entityId = hit.EntityId;
                if (entityId <= 0)
                    return null;

                // The parent lookup leaves Parent null when the id is missing, and such children
                // are dropped at grouping.
                var parentId = hit.GetInt("parentid");

                FacetMetadata? parentData = null;
                ctx.ParentData?.TryGetValue(parentId.ToString(), out parentData);

                var name = !string.IsNullOrEmpty(culture)
                    ? hit.GetString("name", culture)
                    : null;
                if (string.IsNullOrEmpty(name))
                    name = hit.GetString("name");
                if (string.IsNullOrEmpty(name))
                    return null;

                var value = new FacetValue(entityId, IndexTypeCode.Int32)
                {
                    Key = entityId.ToString(),
                    Label = name,
                    ParentId = parentId,
                    DisplayOrder = hit.GetInt("order"),
                    Color = hit.GetString("color"),
                    PictureUrl = hit.GetString("picture")
                };

                return new FacetMetadata
                {
                    EntityId = entityId,
                    HitCount = hit.GetInt("count"),
                    Value = value,
                    Parent = parentData
                };
            }
        };

        // With no children there is nothing to group, so the method returns before loading
        // parents.
        var children = await storage.LoadAsync(searchEngine, childContext);
        if (children == null || children.Count == 0)
            return;

        var parents = await storage.LoadAsync(searchEngine, parentContext);
        var metaElapsed = sw?.ElapsedMilliseconds ?? 0;

        // Selected options per parent and all selected option ids.
        var selectedByParent = new Dictionary<int, List<FacetValue>>();
        // Selected values that Convert.ToInt32 cannot convert are skipped by the empty catch, so
        // non-numeric selections never reach selectedSpecOptionIds.
        var selectedSpecOptionIds = new HashSet<int>();
        if (descriptor.Values != null)
        {
            foreach (var val in descriptor.Values.Where(v => v.IsSelected))
            {
                if (val.Value is not null)
                {
                    try { selectedSpecOptionIds.Add(Convert.ToInt32(val.Value)); } catch { }
                }
                if (val.ParentId > 0)
                {
                    if (!selectedByParent.TryGetValue(val.ParentId, out var list))
                    {
                        list = new List<FacetValue>();
                        selectedByParent[val.ParentId] = list;
                    }
                    list.Add(val);
                }
            }
        }

        // Any selected option, in any group, switches every group to the filtered counting path
        // below.
        var hasFilteredGroups = selectedByParent.Count > 0 || selectedSpecOptionIds.Count > 0;

        // Selected option ids per parent. It only matches what a group's filters look like, to
        // find them for per-group exclusion.
        var selectedOptionIdsByParent = new Dictionary<int, HashSet<int>>();
        if (hasFilteredGroups && descriptor.Values != null)
        {
            foreach (var val in descriptor.Values.Where(v => v.IsSelected && v.ParentId > 0))
            {
                if (val.Value is not null)
                {
                    try
                    {
                        var optionId = Convert.ToInt32(val.Value);
                        if (!selectedOptionIdsByParent.TryGetValue(val.ParentId, out var optionIds))
                        {
                            optionIds = new HashSet<int>();
                            selectedOptionIdsByParent[val.ParentId] = optionIds;
                        }
                        optionIds.Add(optionId);
                    }
                    catch { }
                }
            }
        }

        Dictionary<int, int>? sortedSetCountsPerSpec = null;
        Dictionary<(int, int), int>? sortedSetCountsPerVariant = null;
        Dictionary<string, int>? sortedSetCounts = null;
        // With no selection, one set of counts for the whole result serves every group.
        if (_settings.EnableCacheBoost && !hasFilteredGroups)
        {
            var sw2 = Stopwatch.StartNew();

            if (_sortedSetFacetCounts != null)
            {
                var sortedSetKey = isSpecAttr ? "facet_specattr" : "facet_variant";
                _sortedSetFacetCounts.TryGetValue(sortedSetKey, out sortedSetCounts);
            }

            // GigaSearch fallback when sorted set counts are unavailable
            if (sortedSetCounts == null && _fullResultProductIds != null && _fullResultProductIds.Count > 0)
            {
                // Spec counts are limited to the loaded option ids. Variant counts are keyed by
                // (parent, option).
                sw2.Restart();
                if (isSpecAttr)
                {
                    var optionIds = children.Values
                        .Where(v => v?.EntityId > 0)
                        .Select(v => v.EntityId)
                        .ToHashSet();
                    sortedSetCountsPerSpec = _gigaSearch.CountProductsPerSpecOption(
                        _fullResultProductIds, optionIds, descriptor.MinHitCount);
                }
                else
                {
                    sortedSetCountsPerVariant = _gigaSearch.CountProductsPerVariantOption(
                        _fullResultProductIds, descriptor.MinHitCount);
                }
            }

            if (_settings.EnableDebugLogging)
            {
                var method = sortedSetCounts != null ? "SortedSet" : (sortedSetCountsPerSpec != null || sortedSetCountsPerVariant != null ? "GigaSearch" : "Lucene");
                _logger?.LogInformation("HybridSearch GroupedFacets {Key}: using {Method} (no attr filters active)",
                    descriptorKey, method);
            }
        }

        // Only children with a positive parent id and a resolved parent are kept. They are ordered
        // by the parent's display order and then grouped by parent id.
        var grouped = children
            .Where(kvp => kvp.Value?.Value?.ParentId > 0 && kvp.Value.Parent != null)
            .OrderBy(kvp => kvp.Value.Parent.Value?.DisplayOrder ?? 0)
            .GroupBy(kvp => kvp.Value.Value.ParentId);

        Dictionary<int, int>? filteredSpecCounts = null;
        Dictionary<(int, int), int>? filteredVariantCounts = null;
        // With a selection active, counts over the full result are computed once. They serve
        // groups that have no selection of their own.
        if (hasFilteredGroups && _settings.EnableCacheBoost && _fullResultProductIds is { Count: > 0 })
        {
            if (isSpecAttr)
            {
                filteredSpecCounts = _gigaSearch.CountAllSpecOptions(_fullResultProductIds);
            }
            else
            {
                filteredVariantCounts = _gigaSearch.CountProductsPerVariantOption(_fullResultProductIds, 0);
            }
        }

        foreach (var parentGroup in grouped)
        {
            var parentId = parentGroup.Key;

            // A group whose parent is not in the loaded parent metadata is skipped entirely.
            if (!parents.TryGetValue(parentId.ToString(), out var parentMetadataItem) || parentMetadataItem?.Value == null)
                continue;

            var parentSelectedOptions = selectedByParent.TryGetValue(parentId, out var parentSelected) ? parentSelected : null;

            Dictionary<int, int>? groupSortedSetCountsPerSpec = null;
            Dictionary<(int, int), int>? groupSortedSetCountsPerVariant = null;

            var hasSelectedOptionsInGroup = selectedOptionIdsByParent.ContainsKey(parentId);

            // A group with no own selection is already narrowed correctly by the other groups'
            // filters, so the shared full-result counts apply.
            if (hasFilteredGroups && _settings.EnableCacheBoost && _fullResultProductIds is { Count: > 0 }
                && !hasSelectedOptionsInGroup)
            {
                if (isSpecAttr)
                {
                    groupSortedSetCountsPerSpec = filteredSpecCounts;
                }
                else
                {
                    groupSortedSetCountsPerVariant = filteredVariantCounts;
                }
            }
            else if (hasFilteredGroups)
            {
                // A group with its own selection is counted over result ids obtained with this
                // group's filters matched by the predicate. Its options then show what choosing
                // them would add, while the other groups' filters still apply.
                if (searchEngine is LuceneSearchEngine baselineEngine)
                {
                    var currentParentOptionIds = selectedOptionIdsByParent.GetValueOrDefault(parentId);
                    var productIdsWithoutThisGroup = baselineEngine.GetProductIdsExcluding(
                        $"{descriptorKey}_{parentId}",
                        f =>
                        {
                            var fn = f.FieldName;
                            if (string.IsNullOrEmpty(fn)) return false;
                            // A filter is matched when it is this group's group filter, or, for
                            // specification attributes, an "attr<N>" field whose N is one of this
                            // group's selected option ids. For example, for group 7 with selected
                            // options {41,42}, "attr_group_7", "attr41" and "attr42" match, while
                            // "attrname…" and "attr_group_9" do not.
                            if (fn == $"attr_group_{parentId}" || fn == $"vari_group_{parentId}") return true;
                            if (currentParentOptionIds is not null && isSpecAttr
                                && fn.StartsWith("attr", StringComparison.Ordinal)
                                && !fn.StartsWith("attrname", StringComparison.Ordinal)
                                && !fn.StartsWith("attr_group_", StringComparison.Ordinal)
                                && int.TryParse(fn.Substring(4), out var otherParentId)
                                && currentParentOptionIds.Contains(otherParentId))
                            {
                                return true;
                            }
                            return false;
                        });
                    // An empty id set, or an engine that is not a LuceneSearchEngine, leaves the
                    // group counts null, so counting falls through to the per-value engine count.
                    if (productIdsWithoutThisGroup.Count > 0)
                    {
                        if (isSpecAttr)
                        {
                            var optionIds = parentGroup
                                .Where(kvp => kvp.Value?.EntityId > 0)
                                .Select(kvp => kvp.Value.EntityId)
                                .ToHashSet();
                            groupSortedSetCountsPerSpec = _gigaSearch.CountProductsPerSpecOption(
                                productIdsWithoutThisGroup, optionIds, descriptor.MinHitCount);
                        }
                        else
                        {
                            groupSortedSetCountsPerVariant = _gigaSearch.CountProductsPerVariantOption(
                                productIdsWithoutThisGroup, descriptor.MinHitCount);
                        }
                    }
                }
            }

            var groupFacets = new List<Facet>();

            foreach (var child in parentGroup)
            {
                var childValue = child.Value.Value;
                if (childValue == null)
                    continue;

                var facetValue = CloneFacetValue(childValue);

                // An option is selected when its entity id is among all selected ids. Otherwise it
                // is compared with its parent's selected values, first as ints and, if conversion
                // throws, as strings.
                if (selectedSpecOptionIds.Contains(child.Value.EntityId))
                {
                    facetValue.IsSelected = true;
                }
                else if (parentSelectedOptions != null)
                {
                    foreach (var sel in parentSelectedOptions)
                    {
                        try
                        {
                            if (Convert.ToInt32(facetValue.Value) == Convert.ToInt32(sel.Value))
                            {
                                facetValue.IsSelected = true;
                                break;
                            }
                        }
                        catch
                        {
                            if (facetValue.Value?.ToString() == sel.Value?.ToString())
                            {
                                facetValue.IsSelected = true;
                                break;
                            }
                        }
                    }
                }

                long count = 0;

                // Count sources in priority order: per-group counts when filtering, then
                // precomputed string counts, then GigaSearch counts over the full result, and
                // finally the engine. A missing entry counts as 0.
                if (hasFilteredGroups && groupSortedSetCountsPerSpec != null && isSpecAttr)
                {
                    groupSortedSetCountsPerSpec.TryGetValue(child.Value.EntityId, out var specCount);
                    count = specCount;
                }
                else if (hasFilteredGroups && groupSortedSetCountsPerVariant != null && !isSpecAttr)
                {
                    groupSortedSetCountsPerVariant.TryGetValue((parentId, child.Value.EntityId), out var varCount);
                    count = varCount;
                }
                else if (sortedSetCounts != null)
                {
                    if (isSpecAttr)
                    {
                        sortedSetCounts.TryGetValue(child.Value.EntityId.ToString(), out var ssCount);
                        count = ssCount;
                    }
                    else
                    {
                        // Variant string counts are keyed "parent:option", as in "3:12". Spec
                        // counts use the option id alone.
                        sortedSetCounts.TryGetValue($"{parentId}:{child.Value.EntityId}", out var ssCount);
                        count = ssCount;
                    }
                }
                else if (sortedSetCountsPerSpec != null && isSpecAttr)
                {
                    sortedSetCountsPerSpec.TryGetValue(child.Value.EntityId, out var specCount);
                    count = specCount;
                }
                else if (sortedSetCountsPerVariant != null && !isSpecAttr)
                {
                    sortedSetCountsPerVariant.TryGetValue((parentId, child.Value.EntityId), out var varCount);
                    count = varCount;
                }
                else
                {
                    // The engine field is "attr<option>" for specs and "variant<parent>_<option>"
                    // for variants, for example "variant3_12".
                    var fieldName = isSpecAttr ? $"attr{child.Value.EntityId}" : $"variant{parentId}_{child.Value.EntityId}";
                    var context = new FacetValueContext
                    {
                        FieldName = fieldName,
                        Descriptor = descriptor
                    };

                    // A failed count is logged and leaves the count at 0. The value can then only
                    // survive if it is selected.
                    try
                    {
                        count = await searchEngine.GetFacetCountAsync(facetValue, context);
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, "HybridSearch: Counting facet value {Field} failed.", fieldName);
                    }
                }

                // Same survival rule as the single-group path: at least MinHitCount hits, or
                // selected.
                if (count >= descriptor.MinHitCount || facetValue.IsSelected)
                {
                    var facet = new Facet(facetValue)
                    {
                        HitCount = count,
                        Published = true,
                        IsChoice = true
                    };
                    groupFacets.Add(facet);
                    facetValue = null!;
                }
            }

            if (_settings.EnableDebugLogging)
            {
                var groupCountMethod = hasFilteredGroups ? "PerGroupRelaxed"
                    : (sortedSetCounts != null ? "SortedSetDocValues"
                    : (sortedSetCountsPerSpec != null || sortedSetCountsPerVariant != null ? "GigaSearch"
                    : "OpenBitSetDISI"));
                _logger?.LogInformation(
                    "HybridSearch FacetIndex: grouped={Key}, parent={ParentId}, method={Method}, values={Count}",
                    descriptorKey, parentId, groupCountMethod, groupFacets.Count);
            }

            if (groupFacets.Count == 0)
                continue;

            // The parent attribute's own sort mode wins over the descriptor's OrderBy when it is
            // set.
            var groupSortValue = parentMetadataItem.Value.Sorting;
            var effectiveSort = groupSortValue ?? descriptor.OrderBy;

            groupFacets = groupFacets
                .OrderBy(effectiveSort, descriptor.IsMultiSelect, true)
                .ToList();

            // Per group, all selected options are kept plus up to MaxChoicesCount unselected ones,
            // so a group can exceed the limit.
            if (descriptor.MaxChoicesCount > 0)
            {
                if (groupFacets.Count > descriptor.MaxChoicesCount)
                {
                    var selected = groupFacets.Where(f => f.Value.IsSelected).ToList();
                    var unselected = groupFacets.Where(f => !f.Value.IsSelected).Take(descriptor.MaxChoicesCount).ToList();
                    groupFacets = selected.Union(unselected).ToList();
                }
            }

            if (groupFacets.Any(f => f.Published))
            {
                // The group key combines the parent field name and the id, so each parent
                // attribute gets its own entry. The label falls back to the id when the parent has
                // none.
                var groupFieldName = $"{parentFieldName}{parentId}";
                var groupLabel = parentMetadataItem.Value.Label ?? parentId.ToString();

                var group = new FacetGroup(
                    "Catalog",
                    groupFieldName,
                    groupLabel,
                    descriptor.IsMultiSelect,
                    false,
                    descriptor.DisplayOrder,
                    groupFacets)
                {
                    TemplateHint = parentMetadataItem.TemplateHint
                };

                result[groupFieldName] = group;
            }
        }

        if (sw != null)
        {
            var engine = searchEngine as LuceneSearchEngine;
            if (engine != null)
            {
                // Reports the whole-result count source only, so the per-group relaxed counts are
                // not reflected here. The metadata time is subtracted from the total to give the
                // counting time.
                var method = sortedSetCountsPerSpec != null ? "GigaSpec"
                    : sortedSetCountsPerVariant != null ? "GigaVar"
                    : sortedSetCounts != null ? "SortedSet"
                    : "Lucene";
                engine.StoreFacetDetail($"{descriptorKey}[meta:{metaElapsed}ms count:{sw.ElapsedMilliseconds - metaElapsed}ms total:{sw.ElapsedMilliseconds}ms method:{method} cb:{_settings.EnableCacheBoost} hasFilter:{hasFilteredGroups} fullIds:{_fullResultProductIds?.Count ?? -1} children:{children?.Count ?? 0}]");
            }
        }
    }

    /// <summary>
    /// Sets IsSelected when any selected descriptor value matches. A range only matches a range,
    /// and a single value only matches a single value.
    /// </summary>
    private static void MarkSelectedValue(FacetValue value, FacetDescriptor descriptor)
    {
        if (descriptor.Values == null || descriptor.Values.Count == 0)
            return;

        foreach (var selected in descriptor.Values)
        {
            if (!selected.IsSelected)
                continue;

            if (value.IsRange && selected.IsRange)
            {
                // Both bounds must be equal under object.Equals, so boxed values of different
                // numeric types, such as int 5 and double 5.0, do not match.
                if (!Equals(value.Value, selected.Value) || !Equals(value.UpperValue, selected.UpperValue))
                    continue;

                value.IsSelected = true;
                return;
            }

            if (!value.IsRange && !selected.IsRange && value.Value != null && selected.Value != null)
            {
                try
                {
                    // Single values are compared as ints. When conversion throws, their strings
                    // are compared instead.
                    if (Convert.ToInt32(value.Value) == Convert.ToInt32(selected.Value))
                    {
                        value.IsSelected = true;
                        return;
                    }
                }
                catch
                {
                    if (value.Value?.ToString() == selected.Value?.ToString())
                    {
                        value.IsSelected = true;
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns Clone() with IsSelected reset to false, so selection is set only on the returned
    /// object and always starts cleared.
    /// </summary>
    private static FacetValue CloneFacetValue(FacetValue source)
    {
        var clone = source.Clone();
        clone.IsSelected = false;
        return clone;
    }

    /// <summary>
    /// Orders facets by the descriptor's sort mode. Ties in hits or display order are broken by
    /// label, and an unhandled mode keeps the list as it is.
    /// </summary>
    private static List<Facet> SortFacets(List<Facet> facets, FacetDescriptor descriptor)
    {
        return descriptor.OrderBy switch
        {
            FacetSorting.HitsDescending => facets.OrderByDescending(f => f.HitCount).ThenBy(f => f.Value.Label).ToList(),
            FacetSorting.ValueAscending => facets.OrderBy(f => f.Value.Value).ToList(),
            FacetSorting.LabelAscending => facets.OrderBy(f => f.Value.Label, StringComparer.OrdinalIgnoreCase).ToList(),
            FacetSorting.DisplayOrder => facets.OrderBy(f => f.Value.DisplayOrder).ThenBy(f => f.Value.Label).ToList(),
            _ => facets
        };
    }

    #endregion
}
