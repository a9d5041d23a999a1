/*
 * Runs as an MVC result filter just before a view renders. When the view model has a boolean
 * IsMegaSearchInstalled that is still false, it sets that flag to true, replaces the
 * AvailableSearchFields entry in ViewData with a fixed list of eleven localized search-field
 * options, and clears SearchFieldsNote. Properties are found by reflection on the model's runtime
 * type, so any model with matching members is changed, not only SearchResultModel. Models whose
 * flag is already true pass through untouched.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Smartstore.Core;
using Smartstore.Web.Models.Search;
using System.Collections.Generic;
using System.Reflection;

namespace QUALARA.HybridSearch.Filters
{
    /// <summary>
    /// Überschreibt die AvailableSearchFields des Core-Controllers,
    /// um längere Bezeichnungen ohne Fachfremdwörter anzuzeigen.
    /// Außerdem wird die hohe CPU durch MegaSearch vermieden.
    /// </summary>
    public class SearchSettingsFilter : IResultFilter
    {
        /// <summary>
        /// Used only for its localization service when building the field labels.
        /// </summary>
        private readonly ICommonServices _services;

        public SearchSettingsFilter(ICommonServices services)
        {
            _services = services;
        }

        public void OnResultExecuting(ResultExecutingContext context)
        {
            // Only view results that carry a model are handled; partial views, redirects, JSON and
            // model-less views pass through unchanged.
            if (context.Result is not ViewResult { Model: not null } viewResult)
            {
                return;
            }

            var modelType = viewResult.Model.GetType();

            var prop = modelType.GetProperty(nameof(SearchResultModel.IsMegaSearchInstalled));
            // Models without a bool property of this name are left alone, which also keeps the
            // cast below from failing.
            if (prop == null || prop.PropertyType != typeof(bool))
            {
                return;
            }

            // damit wird MegaSearch nicht geladen.
            if ((bool)prop.GetValue(viewResult.Model))
            {
                // An already-true flag ends the filter here, so the field list and the note are
                // only replaced when this filter is the one setting the flag.
                return;
            }
            prop.SetValue(viewResult.Model, true);

            // Sprechende Feldnamen statt technischer Core-Feldnamen
            ViewDataDictionary viewData = viewResult.ViewData;
            var l = _services.Localization;
            // Each Value is the search-field key sent by the form; each Text is the label read
            // from a localization resource key.
            var fields = new List<SelectListItem>
            {
                new() { Text = l.GetResource("Admin.Catalog.Products.Fields.ShortDescription"), Value = "shortdescription" },
                new() { Text = l.GetResource("Admin.Catalog.Products.Fields.FullDescription"), Value = "fulldescription" },
                new() { Text = l.GetResource("Admin.Catalog.Products.Fields.ProductTags"), Value = "tagname" },
                new() { Text = l.GetResource("Common.Keywords"), Value = "keyword" },
                new() { Text = l.GetResource("Admin.Catalog.Manufacturers"), Value = "manufacturer" },
                new() { Text = l.GetResource("Admin.Catalog.Categories"), Value = "category" },
                new() { Text = l.GetResource("Admin.Catalog.Products.Fields.Sku"), Value = "sku" },
                new() { Text = l.GetResource("Admin.Catalog.Products.Fields.GTIN"), Value = "gtin" },
                new() { Text = l.GetResource("Admin.Catalog.Products.Fields.ManufacturerPartNumber"), Value = "mpn" },
                new() { Text = l.GetResource("Search.Fields.SpecificationAttributeOptionName"), Value = "attrname" },
                new() { Text = l.GetResource("Search.Fields.ProductAttributeOptionName"), Value = "variantname" },
            };

            // This ViewData entry overrides whatever the controller stored under the same key.
            viewData[nameof(SearchResultModel.AvailableSearchFields)] = fields;

            // Hinweistext zu den Suchfeldern ausblenden
            var noteProp = modelType.GetProperty(nameof(SearchResultModel.SearchFieldsNote));
            // Models without a SearchFieldsNote property keep going without error; otherwise null
            // hides the note.
            if (noteProp != null)
            {
                noteProp.SetValue(viewResult.Model, null);
            }
        }

        /// <summary>
        /// Nothing to do after the result runs; the interface requires the method.
        /// </summary>
        public void OnResultExecuted(ResultExecutedContext context)
        {
        }
    }
}
