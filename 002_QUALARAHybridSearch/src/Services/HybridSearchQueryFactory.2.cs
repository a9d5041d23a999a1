using QUALARA.HybridSearch.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Smartstore.Core;
using Smartstore.Core.Catalog;
using Smartstore.Core.Catalog.Search;
using Smartstore.Core.Catalog.Search.Modelling;
using Smartstore.Core.Search;
using Smartstore.Core.Search.Facets;

namespace QUALARA.HybridSearch.Services;

/// <summary>
/// Adds spec/variant attribute facets to HybridSearch queries.
/// Reads selected attribute values from URL query parameters and creates
/// ExactMatch filters + facet descriptors.
/// </summary>
public class HybridSearchQueryFactory(
    IHttpContextAccessor httpContextAccessor,
    ICommonServices services,
    ICatalogSearchQueryAliasMapper catalogSearchQueryAliasMapper,
    CatalogSettings catalogSettings,
    SearchSettings searchSettings,
    HybridSearchSettings hybridSettings,
    ILogger<HybridSearchQueryFactory> logger) : CatalogSearchQueryFactory(httpContextAccessor, services, catalogSearchQueryAliasMapper, catalogSettings, searchSettings)
{
    private readonly HybridSearchSettings _hybridSettings = hybridSettings;
    private readonly ICatalogSearchQueryAliasMapper _aliasMapper = catalogSearchQueryAliasMapper;
    private readonly ILogger _logger = logger;

    protected override Task OnConvertedAsync(CatalogSearchQuery query, string origin)
    {
        if (!_hybridSettings.Enabled)
            return Task.CompletedTask;

        if (query.IsInstantSearch())
        {
            return Task.CompletedTask;
        }

        var languageId = _services.WorkContext.WorkingLanguage.Id;

        // Spec attribute filters (ProductSpecificationAttribute)
        if (_hybridSettings.EnableSpecificationAttributeFilters)
        {
            var specFacet = new FacetDescriptor("attrvalueid")
            {
                IsMultiSelect = true,
                DisplayOrder = 100,
                OrderBy = FacetSorting.DisplayOrder,
                MinHitCount = _searchSettings.FilterMinHitCount,
                MaxChoicesCount = _searchSettings.FilterMaxChoicesCount
            };

            var selectedSpecValues = ParseSelectedAttributeValues(languageId);
            if (selectedSpecValues.Count > 0)
            {
                foreach (var attrGroup in selectedSpecValues.GroupBy(x => x.AttributeId))
                {
                    var filters = attrGroup
                        .Select(x => Smartstore.Core.Search.SearchFilter.ByField($"attr{x.OptionId}", x.OptionId).ExactMatch().NotAnalyzed())
                        .ToArray();

                    if (filters.Length == 1)
                    {
                        query.WithFilter(filters[0].Mandatory());
                    }
                    else
                    {
                        query.WithFilter(Smartstore.Core.Search.SearchFilter.Combined($"attr_group_{attrGroup.Key}", filters));
                    }
                }
            }

            foreach (var sv in selectedSpecValues)
            {
                specFacet.AddValue(new FacetValue(sv.OptionId, IndexTypeCode.Int32)
                {
                    IsSelected = true,
                    ParentId = sv.AttributeId
                });
            }

            if (_hybridSettings.EnableDebugLogging && selectedSpecValues.Count > 0)
            {
                _logger.LogInformation(
                    "HybridSearch QueryFactory: {Count} spec attribute filters from URL: [{Values}]",
                    selectedSpecValues.Count,
                    string.Join(", ", selectedSpecValues.Select(x => $"attr{x.AttributeId}=opt{x.OptionId}")));
            }

            query.WithFacet(specFacet);
        }

        // Variant attribute filters (ProductVariantQuery)
        if (_hybridSettings.EnableVariantAttributeFilters)
        {
            var variantFacet = new FacetDescriptor("variantvalueid")
            {
                IsMultiSelect = true,
                DisplayOrder = 101,
                OrderBy = FacetSorting.DisplayOrder,
                MinHitCount = _searchSettings.FilterMinHitCount,
                MaxChoicesCount = _searchSettings.FilterMaxChoicesCount
            };

            var selectedVariantValues = ParseSelectedVariantValues(languageId);
            if (selectedVariantValues.Count > 0)
            {
                foreach (var attrGroup in selectedVariantValues.GroupBy(x => x.AttributeId))
                {
                    var filters = attrGroup
                        .Select(x => Smartstore.Core.Search.SearchFilter.ByField($"variant{x.AttributeId}_{x.OptionId}", x.OptionId).ExactMatch().NotAnalyzed())
                        .ToArray();

                    if (filters.Length == 1)
                    {
                        query.WithFilter(filters[0].Mandatory());
                    }
                    else
                    {
                        query.WithFilter(Smartstore.Core.Search.SearchFilter.Combined($"vari_group_{attrGroup.Key}", filters));
                    }
                }
            }

            foreach (var sv in selectedVariantValues)
            {
                variantFacet.AddValue(new FacetValue(sv.OptionId, IndexTypeCode.Int32)
                {
                    IsSelected = true,
                    ParentId = sv.AttributeId
                });
            }

            if (_hybridSettings.EnableDebugLogging && selectedVariantValues.Count > 0)
            {
                _logger.LogInformation(
                    "HybridSearch QueryFactory: {Count} variant attribute filters from URL: [{Values}]",
                    selectedVariantValues.Count,
                    string.Join(", ", selectedVariantValues.Select(x => $"vari{x.AttributeId}=opt{x.OptionId}")));
            }

            query.WithFacet(variantFacet);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Parses spec attribute selections from URL query parameters.
    /// Handles both numeric ("attr83") and alias-based ("attr_acilim") params.
    /// Returns list of (attributeId, optionId) pairs.
    /// </summary>
    private List<(int AttributeId, int OptionId)> ParseSelectedAttributeValues(int languageId)
    {
        var results = new List<(int, int)>();
        var queryParams = _httpContextAccessor.HttpContext?.Request?.Query;
        if (queryParams == null) return results;

        foreach (var param in queryParams)
        {
            var key = param.Key;
            if (string.IsNullOrEmpty(key)) continue;

            var attrId = 0;

            // Numeric ID format: attr83=101
            if (key.StartsWith("attr", StringComparison.OrdinalIgnoreCase) && key.Length > 4)
            {
                int.TryParse(key[4..], out attrId);
            }

            // Alias format: attr_acilim=opt_45
            if (attrId == 0)
            {
                attrId = _aliasMapper.GetAttributeIdByAlias(key, languageId);
            }

            if (attrId == 0) continue;

            foreach (var valueStr in param.Value)
            {
                if (string.IsNullOrEmpty(valueStr)) continue;
                // Split CSV-encoded values: "opt_11,opt_12,opt_13" -> ["opt_11", "opt_12", "opt_13"]
                foreach (var val in valueStr.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    var optRaw = val.Trim();
                    var optId = 0;

                    // Numeric ID format: opt101
                    if (optRaw.StartsWith("opt", StringComparison.OrdinalIgnoreCase))
                    {
                        int.TryParse(optRaw[3..], out optId);
                    }

                    // Extract raw number if no prefix
                    if (optId == 0)
                    {
                        int.TryParse(optRaw, out optId);
                    }

                    // Alias format: opt_acilim_5_pt_45 -> resolve to ID
                    if (optId == 0)
                    {
                        optId = _aliasMapper.GetAttributeOptionIdByAlias(optRaw, attrId, languageId);
                    }

                    if (optId > 0)
                    {
                        results.Add((attrId, optId));
                    }
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Parses variant attribute selections from URL query parameters.
    /// Handles both numeric ("vari6") and alias-based ("vari_renk") params.
    /// </summary>
    private List<(int AttributeId, int OptionId)> ParseSelectedVariantValues(int languageId)
    {
        var results = new List<(int, int)>();
        var queryParams = _httpContextAccessor.HttpContext?.Request?.Query;
        if (queryParams == null) return results;

        foreach (var param in queryParams)
        {
            var key = param.Key;
            if (string.IsNullOrEmpty(key)) continue;

            var attrId = 0;

            // Numeric ID format: vari6=101
            if (key.StartsWith("vari", StringComparison.OrdinalIgnoreCase) && key.Length > 4)
            {
                int.TryParse(key[4..], out attrId);
            }

            // Alias format: vari_renk=opt_45
            if (attrId == 0)
            {
                attrId = _aliasMapper.GetVariantIdByAlias(key, languageId);
            }

            if (attrId == 0) continue;

            foreach (var valueStr in param.Value)
            {
                if (string.IsNullOrEmpty(valueStr)) continue;
                // Split CSV-encoded values: "opt_11,opt_12,opt_13" -> ["opt_11", "opt_12", "opt_13"]
                foreach (var val in valueStr.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    var optRaw = val.Trim();
                    var optId = 0;

                    // Numeric ID format: opt101
                    if (optRaw.StartsWith("opt", StringComparison.OrdinalIgnoreCase))
                    {
                        int.TryParse(optRaw[3..], out optId);
                    }

                    // Extract raw number if no prefix
                    if (optId == 0)
                    {
                        int.TryParse(optRaw, out optId);
                    }

                    // Alias format: opt_renk_red -> resolve to ID
                    if (optId == 0)
                    {
                        optId = _aliasMapper.GetVariantOptionIdByAlias(optRaw, attrId, languageId);
                    }

                    if (optId > 0)
                    {
                        results.Add((attrId, optId));
                    }
                }
            }
        }

        return results;
    }
}
