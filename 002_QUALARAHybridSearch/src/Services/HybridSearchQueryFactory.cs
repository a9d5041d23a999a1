/*
 * Adds attribute and variant filters taken from the request URL to catalog search queries after
 * the base factory has converted a request. OnConvertedAsync is the hook. When the plugin settings
 * enable it and the query is not an instant search, it calls ParseSelectedAttributeValues and
 * ParseSelectedVariantValues. These read the current request's query string and turn keys and
 * values into (attribute id, option id) pairs, using numeric prefixes or the alias mapper. Each
 * list of pairs becomes mandatory search filters grouped per attribute, plus a facet descriptor
 * whose values are marked as selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QUALARA.HybridSearch.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Smartstore;
using Smartstore.Core;
using Smartstore.Core.Catalog;
using Smartstore.Core.Catalog.Search;
using Smartstore.Core.Catalog.Search.Modelling;
using Smartstore.Core.Search;
using Smartstore.Core.Search.Facets;
using Smartstore.Domain;

namespace QUALARA.HybridSearch.Services
{
  /// <summary>
  /// Custom search query factory that preserves specific attribute and variant filters from URL.
  /// Extends native CatalogSearchQueryFactory but adds support for attrXX and variXX filters.
  /// </summary>
  public partial class HybridSearchQueryFactory : CatalogSearchQueryFactory
  {
    /// <summary>
    /// Gates the whole hook and, separately, the spec branch, the variant branch and debug logging.
    /// </summary>
    private readonly HybridSearchSettings _hybridSettings;
    /// <summary>
    /// Used by both parsers as the fallback whenever a key or value carries no usable number.
    /// </summary>
    private readonly ICatalogSearchQueryAliasMapper _aliasMapper;
    private readonly ILogger _logger;

    public HybridSearchQueryFactory(
      IHttpContextAccessor httpContextAccessor,
      ICommonServices services,
      ICatalogSearchQueryAliasMapper catalogSearchQueryAliasMapper,
      CatalogSettings catalogSettings,
      SearchSettings searchSettings,
      HybridSearchSettings hybridSettings,
      ILogger<HybridSearchQueryFactory> logger)
      : base(httpContextAccessor, services, catalogSearchQueryAliasMapper, catalogSettings, searchSettings)
    {
      _hybridSettings = hybridSettings;
      _aliasMapper = catalogSearchQueryAliasMapper;
      _logger = logger;
    }

    /// <summary>
    /// Receives the query from the base conversion and only appends filters and facets to it;
    /// nothing already on the query is removed.
    /// </summary>
    protected override Task OnConvertedAsync(CatalogSearchQuery query, string origin)
    {
      if (!_hybridSettings.Enabled)
      {
        return Task.CompletedTask;
      }

      // Do not interfere with instant search queries — native behavior must be preserved.
      if (query.IsInstantSearch())
      {
        return Task.CompletedTask;
      }

      // Aliases are resolved per language, so the working language is read once and passed to both
      // parsers.
      var languageId = _services.WorkContext.WorkingLanguage.Id;

      // Preserve specific attribute filters added from URL as mandatory search filters.
      if (_hybridSettings.EnableSpecificationAttributeFilters)
      {
        // The facet is created and attached even when the URL has no attribute values, in which
        // case it has no selected values. Display order 100 places it ahead of the variant facet
        // at 101.
        var filter = new FacetDescriptor("attrvalueid")
        {
          IsMultiSelect = true,
          DisplayOrder = 100,
          OrderBy = FacetSorting.DisplayOrder,
          MinHitCount = _searchSettings.FilterMinHitCount,
          MaxChoicesCount = _searchSettings.FilterMaxChoicesCount,
        };

        var selectedValues = ParseSelectedAttributeValues(languageId);

        if (selectedValues.Count > 0)
        {
          // Builds one filter per attribute. For example, attr5=opt7,opt9 plus attr8=opt2 yields a
          // combined mandatory filter attr_group_5 over two field filters and a separate mandatory
          // filter for option 2, so each attribute's group must match.
          foreach (var grp in selectedValues.GroupBy(x => x.Attribute))
          {
            // The field name is built from the option id: option 7 becomes field attr7 with value
            // 7, matched exactly and not analyzed.
            var filters = grp.Select(x => SearchFilter.ByField($"attr{x.OptionId}", x.OptionId).ExactMatch().NotAnalyzed()).ToArray();

            if (filters.Length == 1)
            {
              query.WithFilter(filters[0].Mandatory());
            }
            else
            {
              query.WithFilter(SearchFilter.Combined($"attr_group_{grp.Key}", filters).Mandatory());
            }
          }
        }

        // Every parsed pair, duplicates included, becomes a selected facet value whose ParentId
        // links it back to its attribute.
        foreach (var (attributeId, optionId) in selectedValues)
        {
          filter.AddValue(new FacetValue(optionId, IndexTypeCode.Int32)
          {
            IsSelected = true,
            ParentId = attributeId,
          });
        }

        if (_hybridSettings.EnableDebugLogging && selectedValues.Count > 0)
        {
          _logger.LogInformation(
            "HybridSearch QueryFactory: {Count} spec attribute filters from URL: [{Values}]",
            selectedValues.Count,
            string.Join(", ", selectedValues.Select(x => $"attr{x.Attribute}=opt{x.OptionId}")));
        }

        query.WithFacet(filter);
      }

      // Preserve variant-value filters added from URL as mandatory search filters.
      if (_hybridSettings.EnableVariantAttributeFilters)
      {
        // Mirrors the spec branch for variant values, under its own facet key.
        var variantFilter = new FacetDescriptor("variantvalueid")
        {
          IsMultiSelect = true,
          DisplayOrder = 101,
          OrderBy = FacetSorting.DisplayOrder,
          MinHitCount = _searchSettings.FilterMinHitCount,
          MaxChoicesCount = _searchSettings.FilterMaxChoicesCount,
        };

        var selectedVariantValues = ParseSelectedVariantValues(languageId);

        if (selectedVariantValues.Count > 0)
        {
          foreach (var grp in selectedVariantValues.GroupBy(x => x.Attribute))
          {
            // Variant field names carry both ids: attribute 3 with option 15 gives field
            // variant3_15, matched against 15.
            var filters = grp
              .Select(x => SearchFilter.ByField($"variant{x.Attribute}_{x.OptionId}", x.OptionId).ExactMatch().NotAnalyzed())
              .ToArray();

            if (filters.Length == 1)
            {
              query.WithFilter(filters[0].Mandatory());
            }
            else
            {
              query.WithFilter(SearchFilter.Combined($"vari_group_{grp.Key}", filters).Mandatory());
            }
          }
        }

        foreach (var (attributeId, optionId) in selectedVariantValues)
        {
          variantFilter.AddValue(new FacetValue(optionId, IndexTypeCode.Int32)
          {
            IsSelected = true,
            ParentId = attributeId,
          });
        }

        if (_hybridSettings.EnableDebugLogging && selectedVariantValues.Count > 0)
        {
          _logger.LogInformation(
            "HybridSearch QueryFactory: {Count} variant attribute filters from URL: [{Values}]",
            selectedVariantValues.Count,
            string.Join(", ", selectedVariantValues.Select(x => $"vari{x.Attribute}=opt{x.OptionId}")));
        }

        query.WithFacet(variantFilter);
      }

      return Task.CompletedTask;
    }

    /// <summary>
    /// Returns pairs in query-string order with no deduplication, so attr5=opt7,opt7 yields (5,7)
    /// twice.
    /// </summary>
    private List<(int Attribute, int OptionId)> ParseSelectedAttributeValues(int languageId)
    {
      var result = new List<(int Attribute, int OptionId)>();

      // Without a current HTTP request there is no query collection, and the result is empty.
      var query = _httpContextAccessor.HttpContext?.Request?.Query;
      if (query == null)
      {
        return result;
      }

      foreach (var q in query)
      {
        var key = q.Key;
        if (string.IsNullOrEmpty(key))
        {
          continue;
        }

        var attributeId = 0;

        // attr12 gives 12. A bare attr, attr0 or a non-numeric suffix leaves 0, and the whole key
        // then goes to the alias lookup, so any key may select an attribute.
        if (key.StartsWith("attr", StringComparison.OrdinalIgnoreCase) && key.Length > 4)
        {
          int.TryParse(key.Substring(4), out attributeId);
        }

        if (attributeId == 0)
        {
          attributeId = _aliasMapper.GetAttributeIdByAlias(key, languageId);
        }

        // A key still at 0 after the alias lookup is skipped, which drops unrelated query
        // parameters.
        if (attributeId == 0)
        {
          continue;
        }

        foreach (var value in q.Value)
        {
          if (string.IsNullOrEmpty(value))
          {
            continue;
          }

          // A repeated key supplies several values, and each value may hold a comma list. Entries
          // are trimmed and empty ones dropped, so "opt7, ,9" gives opt7 and 9.
          var optionValues = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

          foreach (var optionValue in optionValues)
          {
            var optionId = 0;

            if (optionValue.StartsWith("opt", StringComparison.OrdinalIgnoreCase))
            {
              int.TryParse(optionValue.Substring(3), out optionId);
            }

            // Falls back to a plain number, then to an option alias scoped to the resolved
            // attribute.
            if (optionId == 0)
            {
              int.TryParse(optionValue, out optionId);
            }

            if (optionId == 0)
            {
              optionId = _aliasMapper.GetAttributeOptionIdByAlias(optionValue, attributeId, languageId);
            }

            // Only positive ids are kept. A negative number such as -3 parses to a nonzero value,
            // skips the alias lookup and is dropped here.
            if (optionId > 0)
            {
              result.Add((attributeId, optionId));
            }
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Parses the same way as ParseSelectedAttributeValues, but keys use the vari prefix and
    /// lookups go to the variant alias methods.
    /// </summary>
    private List<(int Attribute, int OptionId)> ParseSelectedVariantValues(int languageId)
    {
      var result = new List<(int Attribute, int OptionId)>();

      var query = _httpContextAccessor.HttpContext?.Request?.Query;
      if (query == null)
      {
        return result;
      }

      foreach (var q in query)
      {
        var key = q.Key;
        if (string.IsNullOrEmpty(key))
        {
          continue;
        }

        var attributeId = 0;

        // vari3 gives 3; otherwise the whole key is tried as a variant alias.
        if (key.StartsWith("vari", StringComparison.OrdinalIgnoreCase) && key.Length > 4)
        {
          int.TryParse(key.Substring(4), out attributeId);
        }

        if (attributeId == 0)
        {
          attributeId = _aliasMapper.GetVariantIdByAlias(key, languageId);
        }

        if (attributeId == 0)
        {
          continue;
        }

        foreach (var value in q.Value)
        {
          if (string.IsNullOrEmpty(value))
          {
            continue;
          }

          var optionValues = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

          foreach (var optionValue in optionValues)
          {
            var optionId = 0;

            if (optionValue.StartsWith("opt", StringComparison.OrdinalIgnoreCase))
            {
              int.TryParse(optionValue.Substring(3), out optionId);
            }

            if (optionId == 0)
            {
              int.TryParse(optionValue, out optionId);
            }

            if (optionId == 0)
            {
              optionId = _aliasMapper.GetVariantOptionIdByAlias(optionValue, attributeId, languageId);
            }

            if (optionId > 0)
            {
              result.Add((attributeId, optionId));
            }
          }
        }
      }

      return result;
    }
  }
}
