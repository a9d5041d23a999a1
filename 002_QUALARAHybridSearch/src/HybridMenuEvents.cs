/*
 * Connects the module to four Smartstore events through one consumer that shares injected
 * settings, the database context, common services and license and localization services. When a
 * category or menu-item edit page builds its tab strip, it adds an Ajax tab. When that tab's model
 * is bound on save, it creates or updates a record keyed by entity id and type, then writes
 * localized values. While the storefront "Main" menu is built, it adds a brand node of up to 80
 * manufacturers. When that menu's view component is about to render, it swaps in the module's own
 * view.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using QUALARA.HybridSearch.Domain;
using QUALARA.HybridSearch.Models.HybridMenu;
using QUALARA.HybridSearch.Configuration;
using QUALARA.HybridSearch.Domain.HybridMenu;
using QUALARA.HybridSearch.Services.HybridMenu;
using QUALARA.Licensing;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Smartstore;
using Smartstore.Collections;
using Smartstore.Core;
using Smartstore.Core.Catalog.Brands;
using Smartstore.Core.Content.Media;
using Smartstore.Core.Content.Media.Imaging;
using Smartstore.Core.Content.Menus;
using Smartstore.Core.Data;
using Smartstore.Core.Localization;
using Smartstore.Core.Seo;
using Smartstore.Events;
using Smartstore.Web.Components;
using Smartstore.Web.Modelling;
using Smartstore.Web.Rendering;
using Smartstore.Web.Rendering.Builders;
using Smartstore.Web.Rendering.Events;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Smartstore.Web.Models.Cms;

namespace QUALARA.HybridSearch
{
    /// <summary>
    /// Smartstore event consumer integrating Hybrid-Menu functionality:
    /// - Tab injection in category and menu-item admin edit pages
    /// - Tab save logic (create/update QualaraHybridMenuRecord)
    /// - Brand entry injection into the storefront Main menu
    /// - Replacement of the Main menu view with the Hybrid-Menu view
    /// </summary>
    public partial class HybridMenuEvents : IConsumer
    {
        private readonly HybridSearchSettings _settings;
        private readonly SmartDbContext _db;
        private readonly ICommonServices _services;
        private readonly ILocalizedEntityService _localizedEntityService;
        private readonly QUALARA.HybridSearch.Services.HybridMenu.IQualaraHybridMenuService _hybridMenuService;
        private readonly QUALARA.Licensing.IQualaraLicenseService _licenseService;

        public HybridMenuEvents(
            SmartDbContext db,
            ICommonServices services,
            ILocalizedEntityService localizedEntityService,
            HybridSearchSettings settings,
            QUALARA.HybridSearch.Services.HybridMenu.IQualaraHybridMenuService hybridMenuService,
            QUALARA.Licensing.IQualaraLicenseService licenseService)
        {
            _db = db;
            _services = services;
            _localizedEntityService = localizedEntityService;
            _settings = settings;
            _hybridMenuService = hybridMenuService;
            _licenseService = licenseService;
        }

        /// <summary>
        /// Defaults to the null logger so the Warn and Info calls below work even when nothing
        /// assigns a logger.
        /// </summary>
        public ILogger Logger { get; set; } = NullLogger.Instance;

        /// <summary>
        /// Injects the "Hybrid-Menu" tab into category and menu-item admin edit pages when the feature is enabled.
        /// </summary>
        public async Task HandleEventAsync(TabStripCreated message)
        {
            // The negated "or" pattern lets only the two named tab strips through; a product edit
            // tab strip, for example, returns here.
            if (message.TabStripName is not ("category-edit" or "menu-item-edit"))
            {
                return;
            }

            if (!_settings.HybridMenuEnabled)
            {
                return;
            }

            // The cast assumes the edit page's model derives from EntityModelBase. Id and type
            // become route values so the admin action can load the record for this entity.
            var entityId = ((EntityModelBase)message.Model).Id;
            var entityType = message.TabStripName == "category-edit" ? "Category" : "MenuItem";

            // The tab's content is fetched by Ajax from the HybridMenuTab action of the
            // HybridSearchAdmin controller in the Admin area, not rendered with the edit page.
            await message.TabFactory.AppendAsync(builder => builder
                .Text("Hybrid-Menu")
                .Name("tab-hybridmenu")
                .Icon("fa fa-bars")
                .LinkHtmlAttributes(new { data_tab_item = "hybridmenu" })
                .Action("HybridMenuTab", "HybridSearchAdmin", new { entityId, entityType, Area = "Admin" })
                .Ajax());
        }

        /// <summary>
        /// Persists the bound Hybrid-Menu tab model as a QualaraHybridMenuRecord together with its localized values.
        /// </summary>
        public async Task HandleEventAsync(ModelBoundEvent message)
        {
            // The tab form supplies its model under the custom property key "hybridmenu"; every
            // other bound model passes through untouched.
            if (!message.BoundModel.CustomProperties.TryGetValue("hybridmenu", out var model))
            {
                return;
            }

            if (model is not HybridMenuTabModel typedModel)
            {
                return;
            }

            // An EntityId of 0 leaves nothing to key the record on, so nothing is saved.
            if (typedModel.EntityId == 0)
            {
                return;
            }

            // The comparison ignores case, so "category" also needs the catalog permission. Any
            // other type, null included, needs "cms.menu.update".
            var permission = string.Equals(typedModel.EntityType, "Category", StringComparison.OrdinalIgnoreCase)
                ? "catalog.category.update"
                : "cms.menu.update";

            // Without the permission the handler returns silently and writes nothing.
            if (!await _services.Permissions.AuthorizeAsync(permission))
            {
                return;
            }

            // The record is keyed by the pair (EntityId, EntityType). A match is updated and gets
            // UpdatedOnUtc; otherwise a new record is added with only CreatedOnUtc set.
            var entity = await _db.QualaraHybridMenuRecords().FirstOrDefaultAsync(x => x.EntityId == typedModel.EntityId && x.EntityType == typedModel.EntityType);
            if (entity == null)
            {
                entity = new QualaraHybridMenuRecord
                {
                    EntityId = typedModel.EntityId,
                    EntityType = typedModel.EntityType,
                    CreatedOnUtc = DateTime.UtcNow
                };
                _db.QualaraHybridMenuRecords().Add(entity);
            }
            else
            {
                entity.UpdatedOnUtc = DateTime.UtcNow;
            }

            entity.IsActive = typedModel.IsActive;
            entity.DisplayCategoryPicture = typedModel.DisplayCategoryPicture;
            entity.DisplayBgPicture = typedModel.DisplayBgPicture;
            // A null picture id is stored as 0.
            entity.BgPictureId = typedModel.BgPictureId ?? 0;
            entity.BgPictureOpacity = typedModel.BgPictureOpacity;
            entity.BgPictureCover = typedModel.BgPictureCover;
            entity.BgAlignX = typedModel.BgAlignX;
            entity.BgAlignY = typedModel.BgAlignY;
            entity.BgOffsetX = typedModel.BgOffsetX;
            entity.BgOffsetY = typedModel.BgOffsetY;
            entity.MaxItemsPerColumn = typedModel.MaxItemsPerColumn;
            entity.MaxSubItemsPerCategory = typedModel.MaxSubItemsPerCategory;
            entity.MaxSubItemsLevel3 = typedModel.MaxSubItemsLevel3;
            entity.HtmlColumnSpan = typedModel.HtmlColumnSpan;

            entity.TeaserType = typedModel.TeaserType;
            entity.TeaserRotatorItemSelectType = typedModel.TeaserRotatorItemSelectType;
            entity.TeaserRotatorProductIds = typedModel.TeaserRotatorProductIds;
            entity.DisplaySubItemsInline = typedModel.DisplaySubItemsInline;
            entity.AllowSubItemsColumnWrap = typedModel.AllowSubItemsColumnWrap;
            entity.SubItemsWrapTolerance = typedModel.SubItemsWrapTolerance;
            entity.FavorInHybridMenu = typedModel.FavorInHybridMenu;
            entity.MinChildCategoryThreshold = typedModel.MinChildCategoryThreshold;
            entity.MaxRotatorItems = typedModel.MaxRotatorItems;

            // These are the base values of the four fields that also get per-language values
            // below.
            entity.BgLink = typedModel.BgLink;
            entity.Summary = typedModel.Summary;
            entity.TeaserHtml = typedModel.TeaserHtml;
            entity.RotatorHeading = typedModel.RotatorHeading;

            // Saving first gives a new record its Id before localized values are attached to it.
            await _db.SaveChangesAsync();

            if (typedModel.Locales != null)
            {
                // Null entries and entries with LanguageId 0 are skipped; each remaining language
                // gets all four values, e.g. two languages give eight calls.
                foreach (var loc in typedModel.Locales.Where(l => l is { LanguageId: > 0 }))
                {
                    await _localizedEntityService.ApplyLocalizedValueAsync(entity, x => x.BgLink, loc.BgLink, loc.LanguageId);
                    await _localizedEntityService.ApplyLocalizedValueAsync(entity, x => x.Summary, loc.Summary, loc.LanguageId);
                    await _localizedEntityService.ApplyLocalizedValueAsync(entity, x => x.TeaserHtml, loc.TeaserHtml, loc.LanguageId);
                    await _localizedEntityService.ApplyLocalizedValueAsync(entity, x => x.RotatorHeading, loc.RotatorHeading, loc.LanguageId);
                }

                // This second save stores the localized values and runs only when Locales is not
                // null.
                await _db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// When the storefront Main menu is being built, inserts a root-level brand entry that links
        /// to /manufacturer (ManufacturerAll) and lists the store's manufacturers as children.
        /// Inserted only when Hybrid-Menu, <see cref="HybridSearchSettings.HybridMenuDisplayBrandMenu"/>
        /// and the license are active. The placement (first/last) is controlled by
        /// <see cref="HybridSearchSettings.HybridMenuBrandLinkPlacement"/>.
        /// </summary>
        public async Task HandleEventAsync(MenuBuiltEvent message)
        {
            // Only the menu named "Main" gets the brand entry; other menus are left as built.
            if (message.Name != "Main")
            {
                return;
            }

            // Every skip reason is logged explicitly so an admin can see why
            // the brand entry is missing.
            if (!_settings.HybridMenuEnabled)
            {
                Logger.Warn("[QUALARA.HybridMenu] Brand menu skipped: HybridMenuEnabled=false. Activate in /admin/hybridsearch/configure → tab Hybrid-Menu.");
                return;
            }

            if (!_settings.HybridMenuDisplayBrandMenu)
            {
                Logger.Warn("[QUALARA.HybridMenu] Brand menu skipped: HybridMenuDisplayBrandMenu=false. Tick 'Markenmenue anzeigen' in /admin/hybridsearch/configure.");
                return;
            }

            // The license is checked only after both settings pass, so the warning names the first
            // reason that applies.
            if (!_licenseService.IsOperational())
            {
                Logger.Warn("[QUALARA.HybridMenu] Brand menu skipped: license not operational (trial expired / server-locked). Check /admin/hybridsearch/configure → License section.");
                return;
            }

            // The search for an existing root child with Id "brand" ignores case. A match only
            // produces a warning and the entry is still added, so two such nodes can appear.
            var rootItem = message.Root.Children
                .FirstOrDefault(c => string.Equals(c.Value?.Id, "brand", StringComparison.OrdinalIgnoreCase));

            if (rootItem != null)
            {
                // Another node with Id="brand" already exists, so the dropdown would show a duplicate.
                Logger.Warn($"[QUALARA.HybridMenu] A node with Id='brand' is already present in the root menu (text='{rootItem.Value?.Text}', entity={rootItem.Value?.EntityName}/{rootItem.Value?.EntityId}). Adding HybridMenu brand anyway — if the dropdown shows duplicate 'Hersteller' tabs, uninstall the legacy Smartstore.MegaMenu plugin.");
            }

            // The root entry links to the Catalog controller's ManufacturerAll action. Its text
            // comes from a resource string and its direction from the working language.
            var brandLink = new MenuItem
            {
                Id = "brand",
                EntityId = -10,
                Text = _services.Localization.GetResource("Plugins.QUALARA.HybridSearch.HybridMenu.BrandLinkText"),
                Rtl = _services.WorkContext.WorkingLanguage.Rtl,
                ControllerName = "Catalog",
                ActionName = "ManufacturerAll"
            };

            var brandNode = new TreeNode<MenuItem>(brandLink, "hm-brand");

            // Take(80) runs before any sorting, so alphabetical order applies only to the 80
            // manufacturers already loaded, not to every manufacturer of the store.
            var manufacturers = await _db.Manufacturers
                .AsNoTracking()
                .ApplyStandardFilter(storeId: _services.StoreContext.CurrentStore.Id)
                .Take(80) // safety: dropdown UI has limited room
                .ToListAsync();

            // Pre-resolve brand logos (Manufacturer.MediaFileId)
            var mediaIds = manufacturers
                .Select(x => x.MediaFileId ?? 0)
                .Where(x => x != 0)
                .Distinct()
                .ToArray();

            // Manufacturers without a logo map to 0 and are dropped above, and Distinct removes
            // shared ids. This loads every logo in one call and indexes the files by id.
            var files = (await _services.MediaService.GetFilesByIdsAsync(mediaIds, MediaLoadFlags.AsNoTracking))
                .ToDictionarySafe(x => x.Id);

            // The projection is lazy: items are built when OrderBy or AppendRange enumerates them,
            // so the sort below needs no extra pass.
            var menuItems = manufacturers.Select(m =>
            {
                var name = m.GetLocalized(x => x.Name);

                // A manufacturer without a logo looks up key 0, which is never in the dictionary,
                // so file stays null.
                files.TryGetValue(m.MediaFileId ?? 0, out var file);

                // Child ids take the form "brand-" plus the manufacturer id, e.g. manufacturer 7
                // becomes "brand-7". Each child routes to the "Manufacturer" route by its active
                // slug.
                return new MenuItem
                {
                    Id = "brand-" + m.Id,
                    EntityId = m.Id,
                    EntityName = "Manufacturer",
                    Text = name.Value,
                    Rtl = name.CurrentLanguage.Rtl,
                    ImageId = m.MediaFileId,
                    RouteName = "Manufacturer",
                    RouteValues = new RouteValueDictionary { { "SeName", m.GetActiveSlug() } },
                    ImageUrl = _services.MediaService.GetUrl(file, null, string.Empty, true)
                };
            });

            // Optional alphabetical sort of the brand list; otherwise the DB order is kept.
            var sortAlpha = (_settings.HybridMenuBrandDisplayType == Domain.HybridMenu.BrandDisplayType.Simple && _settings.HybridMenuBrandSortOrderGraphical == Domain.HybridMenu.BrandSortOrder.Alphabetical)
                || (_settings.HybridMenuBrandDisplayType == Domain.HybridMenu.BrandDisplayType.Advanced && _settings.HybridMenuBrandSortOrderTextual == Domain.HybridMenu.BrandSortOrder.Alphabetical);
            // The Simple display type reads the graphical sort setting and Advanced reads the
            // textual one. For example, Simple with graphical set to Alphabetical sorts whatever
            // the textual setting holds; any other display type never sorts.
            if (sortAlpha)
            {
                // Sorts by the localized display text with the default string ordering.
                menuItems = menuItems.OrderBy(x => x.Text);
            }

            brandNode.AppendRange(menuItems);

            // Placement: first or last among the root entries.
            if (_settings.HybridMenuBrandLinkPlacement == Domain.HybridMenu.BrandPlacement.Prepend)
            {
                message.Root.Prepend(brandNode);
            }
            else
            {
                // Any placement value other than Prepend adds the brand node as the last root
                // entry.
                message.Root.Append(brandNode);
            }

            // The logged count is the number of manufacturers loaded, so it is at most 80.
            Logger.Info($"[QUALARA.HybridMenu] Brand menu attached ({manufacturers.Count} manufacturers, placement={_settings.HybridMenuBrandLinkPlacement}, sortAlpha={sortAlpha}).");
        }

        /// <summary>
        /// Replaces the default Main menu view with the Hybrid-Menu view when enabled.
        /// </summary>
        public async Task HandleEventAsync(ViewComponentResultExecutingEvent message)
        {
            if (!_settings.HybridMenuEnabled)
            {
                return;
            }

            // Only results of the built-in menu view component are considered.
            if (message.ComponentType != typeof(MenuViewComponent))
            {
                return;
            }

            // Only view results whose model is a MenuModel can be redirected; anything else keeps
            // its normal rendering.
            if (message.Result is not ViewViewComponentResult result)
            {
                return;
            }

            if (result.ViewData?.Model is not MenuModel menu)
            {
                return;
            }

            // Both the name "Main" and the template "main" must match, ignoring case; the Main
            // menu rendered with another template keeps its default view.
            if (!menu.Name.EqualsNoCase("Main") || !menu.Template.EqualsNoCase("main"))
            {
                return;
            }

            // The license is checked after the cheaper type and model tests, so most unrelated
            // view components return earlier.
            if (!_licenseService.IsOperational())
            {
                return;
            }

            // Wraps the original menu model with the settings so the replacement view can read
            // both.
            var model = new HybridMenuNavigationModel
            {
                Menu = menu,
                Settings = _settings
            };

            result.ViewName = "~/Modules/QUALARA.HybridSearch/Views/Shared/HybridMenu.cshtml";
            // A new typed dictionary is needed because the replacement view expects
            // HybridMenuNavigationModel. It carries over the existing view data entries and
            // replaces only the model.
            result.ViewData = new ViewDataDictionary<HybridMenuNavigationModel>(result.ViewData!, model);

            // Nothing here awaits real work; the handler finishes synchronously and returns a
            // completed task.
            await Task.CompletedTask;
        }
    }
}
