/*
 * Admin actions for the hybrid menu edit tab, plus actions that export, diagnose and recompute
 * search data. HybridMenuTab and HybridMenuRotatorProducts both treat a blank entity type as
 * "Category" and look up the menu record through the hybrid menu service. The tab turns that
 * record into an edit model with per-language values. The rotator action turns it into a JSON list
 * of product ids and names. The two export actions read the public HybridSearchSettings properties
 * by reflection: one writes a C# initializer snippet, the other a JSON map. The remaining
 * endpoints report what the menu service picks for a test category, start a recompute of category
 * centroids, and map license states to display labels.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using QUALARA.HybridSearch.Configuration;
using QUALARA.HybridSearch.Domain.HybridMenu;
using QUALARA.HybridSearch.Models;
using QUALARA.HybridSearch.Models.HybridMenu;
using QUALARA.HybridSearch.Services;
using QUALARA.HybridSearch.Services.Embedding;
using QUALARA.HybridSearch.Services.HybridMenu;
using QUALARA.HybridSearch.Services.Vector;
using QUALARA.Licensing;
using Lucene.Net.Search.Spell;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Smartstore.Core.Identity;
using Smartstore.Core.Localization;
using Smartstore.Core.Search;
using Smartstore.Core.Security;
using Smartstore.Core.Stores;
using Smartstore.Data;
using Smartstore.Web.Controllers;
using SystemEnv = System.Environment;

namespace QUALARA.HybridSearch.Controllers
{
    public partial class HybridSearchAdminController : AdminController
    {
        /// <summary>
        /// Builds the hybrid menu edit tab for a category or menu item by copying the resolved
        /// record into HybridMenuTabModel; the same call serves saved entities and entities whose
        /// record has no Id yet.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> HybridMenuTab(
            int entityId,
            string entityType,
            [FromServices] IQualaraHybridMenuService hybridMenuService,
            [FromServices] ILanguageService languageService,
            [FromServices] ILocalizedEntityService localizedEntityService,
            [FromServices] Smartstore.Engine.IApplicationContext appContext)
        {
            // A null application context or module catalog counts as the Creator module being
            // absent. When the module is present, the view gets a single-select media picker URL
            // that targets the hybrid menu.
            ViewBag.HasQualaraCreator = appContext?.ModuleCatalog?.HasModule("QUALARA.Creator") ?? false;
            if ((bool)ViewBag.HasQualaraCreator)
            {
                ViewBag.QualaraCreatorMediaPickerUrl = Url.Action("Index", "QualaraCreatorMedia",
                    new { area = "Admin", page = 1, mode = "single", target = "hybridmenu" });
            }

            // A null or whitespace entity type becomes Category; any other value, including an
            // unrecognized one, is passed on unchanged.
            entityType = string.IsNullOrWhiteSpace(entityType) ? "Category" : entityType;

            // A new entity has no record Id yet, so localization rows are skipped then.
            var record = await hybridMenuService.ResolveAsync(entityId, entityType);

            // BgPictureId values of 0 or less map to null, so an unset background picture reaches
            // the model as no value rather than 0. The localized fields here hold the record's own
            // values; per-language values are added below.
            var model = new HybridMenuTabModel
            {
                Id = record.Id,
                EntityId = entityId,
                EntityType = entityType,
                IsActive = record.IsActive,
                DisplayCategoryPicture = record.DisplayCategoryPicture,
                DisplayBgPicture = record.DisplayBgPicture,
                BgPictureId = record.BgPictureId > 0 ? record.BgPictureId : null,
                BgPictureOpacity = record.BgPictureOpacity,
                BgPictureCover = record.BgPictureCover,
                BgAlignX = record.BgAlignX,
                BgAlignY = record.BgAlignY,
                BgOffsetX = record.BgOffsetX,
                BgOffsetY = record.BgOffsetY,
                MaxItemsPerColumn = record.MaxItemsPerColumn,
                MaxSubItemsPerCategory = record.MaxSubItemsPerCategory,
                MaxSubItemsLevel3 = record.MaxSubItemsLevel3,
                HtmlColumnSpan = record.HtmlColumnSpan,
                TeaserType = record.TeaserType,
                TeaserRotatorItemSelectType = record.TeaserRotatorItemSelectType,
                TeaserRotatorProductIds = record.TeaserRotatorProductIds,
                DisplaySubItemsInline = record.DisplaySubItemsInline,
                AllowSubItemsColumnWrap = record.AllowSubItemsColumnWrap,
                SubItemsWrapTolerance = record.SubItemsWrapTolerance,
                FavorInHybridMenu = record.FavorInHybridMenu,
                MinChildCategoryThreshold = record.MinChildCategoryThreshold,
                MaxRotatorItems = record.MaxRotatorItems,
                BgLink = record.BgLink,
                Summary = record.Summary,
                TeaserHtml = record.TeaserHtml,
                RotatorHeading = record.RotatorHeading,
            };

            // Localized values are stored against the record Id, so they are loaded only for a
            // saved record. Each language returned by the language service gets one locale entry,
            // filled by four sequential lookups for BgLink, Summary, TeaserHtml and
            // RotatorHeading.
            if (record.Id > 0)
            {
                var allLanguages = await languageService.GetAllLanguagesAsync(true);
                foreach (var lang in allLanguages)
                {
                    model.Locales.Add(new HybridMenuTabLocalizedModel
                    {
                        LanguageId = lang.Id,
                        BgLink = await localizedEntityService.GetLocalizedValueAsync(lang.Id, record.Id, "QualaraHybridMenuRecord", "BgLink"),
                        Summary = await localizedEntityService.GetLocalizedValueAsync(lang.Id, record.Id, "QualaraHybridMenuRecord", "Summary"),
                        TeaserHtml = await localizedEntityService.GetLocalizedValueAsync(lang.Id, record.Id, "QualaraHybridMenuRecord", "TeaserHtml"),
                        RotatorHeading = await localizedEntityService.GetLocalizedValueAsync(lang.Id, record.Id, "QualaraHybridMenuRecord", "RotatorHeading"),
                    });
                }
            }

            // Field names are prefixed so that the posted tab inputs arrive under the "hybridmenu"
            // key of the host form's CustomProperties.
            ViewData.TemplateInfo.HtmlFieldPrefix = "CustomProperties[hybridmenu]";

            // Pick the variant view based on entity type.
            var viewName = string.Equals(entityType, "MenuItem", StringComparison.OrdinalIgnoreCase)
                ? "HybridMenuEditTab.MenuItem"
                : "HybridMenuEditTab";

            // "MenuItem" in any casing selects the menu-item variant of the view; every other
            // entity type uses the standard tab view.
            return PartialView(viewName, model);
        }

        /// <summary>
        /// Returns the rotator products of an entity as JSON when its
        /// teaser type is AI matching; otherwise returns empty content.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> HybridMenuRotatorProducts(
            int entityId,
            string entityType,
            int categoryId,
            [FromServices] IQualaraHybridMenuService hybridMenuService,
            [FromServices] Smartstore.Core.Stores.IStoreContext storeContext,
            [FromServices] Smartstore.Core.IWorkContext workContext)
        {
            // Same defaulting as in HybridMenuTab, so both endpoints resolve the same record for
            // the same inputs.
            entityType = string.IsNullOrWhiteSpace(entityType) ? "Category" : entityType;
            var record = await hybridMenuService.ResolveAsync(entityId, entityType);
            // A missing record or any teaser type other than AIMatching gives an empty body
            // instead of JSON, so callers must handle empty content.
            if (record == null || record.TeaserType != TeaserType.AIMatching)
            {
                return Content(string.Empty);
            }

            // A positive categoryId is used as the category; otherwise the entity id is. For
            // example, entityId 12 with categoryId 0 queries category 12. Store and language come
            // from the current request.
            var products = await hybridMenuService.GetRotatorProductsAsync(
                record,
                categoryId > 0 ? categoryId : entityId,
                storeContext.CurrentStore.Id,
                workContext.WorkingLanguage.Id);

            // ids and names are parallel arrays in the same product order; names are localized to
            // the working language.
            return Json(new
            {
                ids = products.Select(p => p.Id).ToArray(),
                names = products.Select(p => p.GetLocalized(x => x.Name).Value).ToArray(),
            });
        }

        /// <summary>
        /// Returns, as plain text, a C# object initializer of the running settings with properties
        /// sorted by name, followed by a SaveSettingsAsync call for store 0. Properties that lack a
        /// getter or a setter are skipped, and so is any property whose getter throws.
        /// </summary>
        [HttpGet]
        public IActionResult ExportSettingsAsCode([FromServices] HybridSearchSettings settings)
        {
            var sb = new System.Text.StringBuilder();
            // The header line records the generation time in UTC, in the universal sortable "u"
            // format.
            sb.AppendLine($"// --- Generated from running settings on {DateTime.UtcNow:u} ---");
            sb.AppendLine("var s = new QUALARA.HybridSearch.Configuration.HybridSearchSettings");
            sb.AppendLine("{");

            var props = typeof(HybridSearchSettings)
                .GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .OrderBy(p => p.Name);

            foreach (var prop in props)
            {
                if (!prop.CanRead || !prop.CanWrite)
                {
                    continue;
                }

                object? value;
                try
                {
                    value = prop.GetValue(settings);
                }
                catch
                {
                    continue;
                }

                var literal = FormatCsLiteral(value, prop.PropertyType);
                // Every line ends with a comma, including the last one; C# accepts a trailing
                // comma in an object initializer.
                sb.Append("    ").Append(prop.Name).Append(" = ").Append(literal).AppendLine(",");
            }

            sb.AppendLine("};");
            sb.AppendLine("await _settingFactory.SaveSettingsAsync(s, 0);");

            return Content(sb.ToString(), "text/plain");
        }

        /// <summary>
        /// Turns a value into C# source text, choosing the format by the declared type with
        /// Nullable unwrapped; a null value of any type becomes the literal null.
        /// </summary>
        private static string FormatCsLiteral(object? value, Type type)
        {
            if (value is null)
            {
                return "null";
            }

            var t = Nullable.GetUnderlyingType(type) ?? type;

            if (t == typeof(string))
            {
                // Only backslashes and double quotes are escaped. Backslashes are escaped first,
                // so the backslash added before a quote is not doubled afterwards.
                return $"\"{value.ToString()!
                    .Replace("\\", "\\\\")
                    .Replace("\"", "\\\"")}\"";
            }

            if (t == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }

            if (t.IsEnum)
            {
                // ToString gives the member name. A '+' in FullName marks a nested type, so
                // Outer+Kind becomes Outer.Kind, which is valid C# syntax.
                return $"{t.FullName!.Replace('+', '.')}.{value}";
            }

            if (t == typeof(double))
            {
                // The round-trip format with the invariant culture keeps full precision and a dot
                // separator under any server culture. For example, 0.5 prints as 0.5, not 0,5, and
                // BoostName 10 prints as 10, which still assigns to double?.
                return ((double)value).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            }

            if (t == typeof(float))
            {
                // Without the f and m suffixes, a fractional literal would be read as double and
                // would not assign to float or decimal.
                return ((float)value).ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "f";
            }

            if (t == typeof(decimal))
            {
                return ((decimal)value).ToString(System.Globalization.CultureInfo.InvariantCulture) + "m";
            }

            // Other types, such as the int and long settings, are printed with Convert.ToString
            // using the invariant culture.
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!;
        }

        /// <summary>
        /// Returns every readable setting as one JSON object sorted by property name. Unlike the
        /// code export, a getter that throws yields null instead of dropping the key, and read-only
        /// properties are included.
        /// </summary>
        [HttpGet]
        public IActionResult ExportSettings([FromServices] HybridSearchSettings settings)
        {
            // Walk every public settings property via reflection.
            var result = new SortedDictionary<string, object?>();

            var props = typeof(HybridSearchSettings)
                .GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            foreach (var prop in props)
            {
                if (!prop.CanRead)
                {
                    continue;
                }

                object? value;
                try
                {
                    value = prop.GetValue(settings);
                }
                catch
                {
                    value = null;
                }

                // Serialise enums as their string name.
                if (value is not null && value.GetType().IsEnum)
                {
                    // Enum values are sent as their member names rather than their numbers.
                    value = value.ToString();
                }

                result[prop.Name] = value;
            }

            return Json(result);
        }

        /// <summary>
        /// Returns diagnostic JSON for the menu service. With a positive testCategoryId it resolves
        /// that category's record and the products the service would rotate for the current store
        /// and language. The cooccurrence entry is a fixed hint text, not a query result.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> DiagnoseKiMenu(
            [FromServices] HybridSearchSettings settings,
            [FromServices] ILanguageService languageService,
            [FromServices] IQualaraHybridMenuService hybridMenuService,
            [FromServices] Smartstore.Core.IWorkContext workContext,
            [FromServices] IStoreContext storeContext,
            int? testCategoryId = null)
        {
            // What the menu service picks for the test category (its record and rotator products).
            var record = testCategoryId > 0 ? await hybridMenuService.ResolveAsync(testCategoryId.Value, "Category") : null;
            // A null testCategoryId makes the lifted comparison above false, so record stays null,
            // the teaser fields come out null and the id list is empty.
            var picked = record == null ? Array.Empty<Smartstore.Core.Catalog.Products.Product>()
                : await hybridMenuService.GetRotatorProductsAsync(record, testCategoryId.Value, storeContext.CurrentStore.Id, workContext.WorkingLanguage.Id);

            var diag = new
            {
                settings = new
                {
                    embeddingModelPath = settings.OnnxModelPath,
                },
                cooccurrenceTableStatus = "check via SQL: SELECT COUNT(*) FROM <prefix>Qualara_ClickCooccurrence",
                inferenceTestCategoryId = testCategoryId,
                teaserType = record?.TeaserType.ToString(),
                teaserRotatorItemSelectType = record?.TeaserRotatorItemSelectType.ToString(),
                pickedProductIds = picked.Select(p => p.Id).ToArray(),
            };

            return Json(diag);
        }

        /// <summary>
        /// Accepts both GET and POST. topN is clamped to 1 to 50, so 0 becomes 1 and 200 becomes
        /// 50. Any exception comes back as success false with its message, not as an error status.
        /// </summary>
        [HttpPost, HttpGet]
        public async Task<IActionResult> RecomputeCategoryCentroids(
            [FromServices] ICategoryCentroidRecomputeService recomputeService,
            int topN = 10)
        {
            try
            {
                var result = await recomputeService.RecomputeAllAsync(languageId: null, topN: Math.Clamp(topN, 1, 50));
                return Json(new
                {
                    success = true,
                    languagesProcessed = result.LanguagesProcessed,
                    categoriesProcessed = result.CategoriesProcessed,
                    centroidsWritten = result.CentroidsCreated,
                    similarityRowsWritten = result.SimilaritiesCreated,
                    duration = result.Elapsed.TotalSeconds.ToString("F1") + "s",
                });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Every state except Locked is labelled with its enum name; Locked is labelled
        /// "ServerLocked".
        /// </summary>
        internal static string GetLicenseStateLabel(LicenseState state)
        {
            if (state != LicenseState.Locked)
            {
                return state.ToString();
            }

            return "ServerLocked";
        }
    }
}
