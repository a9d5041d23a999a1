// Stand-in for Smartstore's admin search settings page (Admin > Configuration > Settings > Search): search mode, the
// search fields to choose from (ViewBag.AvailableSearchFields) and the MegaSearch hint; saves SearchSettings.
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Smartstore.Core.Configuration;
using Smartstore.Core.Localization;
using Smartstore.Core.Search;

namespace Smartstore.Web.Areas.Admin.Controllers
{
    public class SearchSettingsModel
    {
        public SearchMode SearchMode { get; set; }
        public List<string> SearchFields { get; set; } = new();
        public bool InstantSearchEnabled { get; set; }
        public bool IsMegaSearchInstalled { get; set; }
        public string SearchFieldsNote { get; set; }
    }

    [Area("Admin")]
    public class SearchController(ISettingFactory settingFactory, ILocalizationService localization) : Controller
    {
        public async Task<IActionResult> SearchSettings()
        {
            var settings = await settingFactory.LoadSettingsAsync<SearchSettings>();
            var model = new SearchSettingsModel
            {
                SearchMode = settings.SearchMode,
                SearchFields = settings.SearchFields,
                InstantSearchEnabled = settings.InstantSearchEnabled,
                // The host has no MegaSearch: the database search knows few fields, the page says so.
                IsMegaSearchInstalled = false,
                SearchFieldsNote = localization.GetResource("Admin.Configuration.Settings.Search.SearchFieldsNote")
            };
            ViewBag.AvailableSearchFields = new List<SelectListItem>
            {
                new() { Text = localization.GetResource("Admin.Catalog.Products.Fields.ShortDescription"), Value = "shortdescription" },
                new() { Text = localization.GetResource("Admin.Catalog.Products.Fields.Sku"), Value = "sku" }
            };
            return View(model);
        }

        [HttpPost]
        public async Task<IActionResult> SearchSettings(SearchSettingsModel model)
        {
            var settings = await settingFactory.LoadSettingsAsync<SearchSettings>();
            settings.SearchMode = model.SearchMode;
            settings.SearchFields = model.SearchFields ?? new();
            settings.InstantSearchEnabled = model.InstantSearchEnabled;
            await settingFactory.SaveSettingsAsync(settings);
            return RedirectToAction(nameof(SearchSettings));
        }
    }
}
