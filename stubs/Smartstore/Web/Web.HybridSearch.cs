// Stand-in for Smartstore's web layer (Smartstore.Web.*): the search result, product summary and image models, the
// menu model and view component, tab strips and their events, the model-bound event, widget HTML registration and
// the shop's search controller that the modules' endpoint filters name.
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Microsoft.EntityFrameworkCore;
using Smartstore.Collections;
using Smartstore.Core.Catalog.Search;
using Smartstore.Core.Common;
using Smartstore.Core.Content.Media;
using Smartstore.Core.Content.Menus;
using Smartstore.Web.Modelling;

namespace Smartstore.Web.Models.Media
{
    public class ImageModel : ModelBase
    {
        public int? Id { get; set; }
        public string Url { get; set; }
        public string ThumbUrl { get; set; }
        public string Alt { get; set; }
        public string Title { get; set; }
        public string Path { get; set; }
        public MediaFileInfo File { get; set; }

        /// <summary>Takes id, path, alt and title of <paramref name="file"/>.</summary>
        public ImageModel Populate(MediaFileInfo file)
        {
            if (file == null) return this;
            File = file;
            Id = file.Id;
            Path = file.Path;
            Url ??= "/media/" + file.Path;
            Alt ??= file.Alt;
            Title ??= file.Title;
            return this;
        }
    }
}

namespace Smartstore.Web.Models.Catalog
{
    using Smartstore.Web.Models.Media;

    public class PriceModel
    {
        public Money FinalPrice { get; set; }
        public Money? RegularPrice { get; set; }
    }

    public class ProductSummaryItemModel : EntityModelBase
    {
        public string Name { get; set; }
        public string ShortDescription { get; set; }
        public string SeName { get; set; }
        public string DetailUrl { get; set; }
        public ImageModel Image { get; set; }
        public PriceModel Price { get; set; }
    }

    public class ProductSummaryModel : ModelBase
    {
        public List<ProductSummaryItemModel> Items { get; set; } = new();
        public int TotalCount { get; set; }
    }
}

namespace Smartstore.Web.Models.Search
{
    using Smartstore.Web.Models.Catalog;

    public abstract class SearchResultModelBase : ModelBase
    {
        public string Term { get; set; }
        public List<HitGroup> HitGroups { get; } = new();

        public class HitGroup
        {
            public HitGroup(SearchResultModelBase parent) => Parent = parent;

            public SearchResultModelBase Parent { get; }
            public string Name { get; set; }
            public string DisplayName { get; set; }
            public int Ordinal { get; set; }
            public List<HitItem> Hits { get; } = new();
        }

        public class HitItem
        {
            public string Label { get; set; }
            public string Tag { get; set; }
            public string Url { get; set; }
        }
    }

    public class SearchResultModel : SearchResultModelBase
    {
        public SearchResultModel(CatalogSearchQuery query) => Query = query;

        public CatalogSearchQuery Query { get; }
        public CatalogSearchResult SearchResult { get; set; }
        public ProductSummaryModel TopProducts { get; set; }
        public int TotalProductsCount { get; set; }
        public string Error { get; set; }

        /// <summary>True hides the host's hint that a better search module (MegaSearch) exists.</summary>
        public bool IsMegaSearchInstalled { get; set; }
        public string SearchFieldsNote { get; set; }
        public List<SelectListItem> AvailableSearchFields { get; set; } = new();
    }
}

namespace Smartstore.Web.Models.Cms
{
    public class MenuModel
    {
        public string Name { get; set; }
        public string Template { get; set; }
        public TreeNode<MenuItem> Root { get; set; }
        public List<TreeNode<MenuItem>> Path { get; set; } = new();
        public TreeNode<MenuItem> SelectedNode => Path.LastOrDefault();
    }
}

namespace Smartstore.Web.Components
{
    using Smartstore.Web.Models.Cms;

    /// <summary>
    /// Renders a menu (by system name) with a template ("Main", "Dropdown" …): the menu's published items, a "catalog"
    /// item expanded to the category tree. Publishes <see cref="MenuBuiltEvent"/> after building and
    /// <see cref="Rendering.Events.ViewComponentResultExecutingEvent"/> before its view result runs.
    /// </summary>
    public class MenuViewComponent(Smartstore.Core.Data.SmartDbContext db, Smartstore.Events.IEventPublisher eventPublisher) : ViewComponent
    {
        public async Task<IViewComponentResult> InvokeAsync(string name, string template = null)
        {
            var root = new TreeNode<MenuItem>(new MenuItem { Id = name, Text = name });
            var menu = await db.Menus.AsNoTracking().FirstOrDefaultAsync(x => x.SystemName == name && x.Published);
            var items = menu == null ? new() : await db.MenuItems.AsNoTracking().Where(x => x.MenuId == menu.Id && x.Published).OrderBy(x => x.DisplayOrder).ToListAsync();
            // This stub reads categories straight from the database, filtered only by Published
            // and Deleted. Smartstore builds its catalog menu from a category tree that also
            // honours store mappings and access control, so categories hidden from a store or
            // customer group still show up here.
            var categories = await db.Categories.AsNoTracking().Where(x => x.Published && !x.Deleted).OrderBy(x => x.DisplayOrder).ToListAsync();

            void AddCategories(TreeNode<MenuItem> node, int parentId)
            {
                foreach (var c in categories.Where(x => (x.ParentId ?? 0) == parentId && x.Id != parentId))
                    AddCategories(node.Append(new MenuItem { Id = "category-" + c.Id, EntityId = c.Id, EntityName = "Category", Text = c.Name, ControllerName = "Catalog", ActionName = "Category", RouteValues = new() { ["categoryId"] = c.Id } }), c.Id);
            }

            void AddItems(TreeNode<MenuItem> node, int parentItemId)
            {
                foreach (var item in items.Where(x => x.ParentItemId == parentItemId))
                {
                    if (item.ProviderName == "catalog")
                        AddCategories(node, 0);
                    else
                        AddItems(node.Append(new MenuItem { Id = "menuitem-" + item.Id, EntityId = item.Id, EntityName = "MenuItem", Text = item.Title, Url = item.Model }), item.Id);
                }
            }

            AddItems(root, 0);
            await eventPublisher.PublishAsync(new MenuBuiltEvent(name, root));

            var model = new MenuModel { Name = name, Template = template ?? name, Root = root };
            var executing = new Rendering.Events.ViewComponentResultExecutingEvent(ViewComponentContext, View(template ?? name, model));
            await eventPublisher.PublishAsync(executing);
            return executing.Result;
        }
    }
}

namespace Smartstore.Web.Rendering.Builders
{
    /// <summary>Builds one tab of a tab strip.</summary>
    public class TabItemBuilder
    {
        public string TextValue { get; private set; }
        public string NameValue { get; private set; }
        public string IconValue { get; private set; }
        public object LinkAttributes { get; private set; }
        public string ActionName { get; private set; }
        public string ControllerName { get; private set; }
        public object RouteValues { get; private set; }
        public bool IsAjax { get; private set; }

        public TabItemBuilder Text(string text) { TextValue = text; return this; }
        public TabItemBuilder Name(string name) { NameValue = name; return this; }
        public TabItemBuilder Icon(string cssClass) { IconValue = cssClass; return this; }
        public TabItemBuilder LinkHtmlAttributes(object attributes) { LinkAttributes = attributes; return this; }
        public TabItemBuilder Action(string action, string controller, object routeValues) { ActionName = action; ControllerName = controller; RouteValues = routeValues; return this; }
        public TabItemBuilder Ajax(bool ajax = true) { IsAjax = ajax; return this; }
    }

    /// <summary>Adds tabs to a tab strip being created.</summary>
    public class TabFactory
    {
        public List<TabItemBuilder> Tabs { get; } = new();

        public Task AppendAsync(Action<TabItemBuilder> buildAction)
        {
            var builder = new TabItemBuilder();
            buildAction(builder);
            Tabs.Add(builder);
            return Task.CompletedTask;
        }
    }
}

namespace Smartstore.Web.Rendering.Events
{
    using Smartstore.Web.Rendering.Builders;

    /// <summary>Published when a tab strip (e.g. "category-edit") is created; consumers add tabs.</summary>
    public class TabStripCreated(string tabStripName, object model, TabFactory tabFactory)
    {
        public string TabStripName { get; } = tabStripName;
        public object Model { get; } = model;
        public TabFactory TabFactory { get; } = tabFactory;
    }

    /// <summary>Published before a view component's result executes; consumers may change the result.</summary>
    public class ViewComponentResultExecutingEvent(ViewComponentContext context, IViewComponentResult result)
    {
        public ViewComponentContext Context { get; } = context;
        public Type ComponentType => Context?.ViewComponentDescriptor?.TypeInfo?.AsType();
        public IViewComponentResult Result { get; set; } = result;
    }
}

namespace Smartstore.Web.Modelling
{
    /// <summary>Published after a posted model was bound; consumers save what they put into CustomProperties.</summary>
    public class ModelBoundEvent(ModelBase boundModel, object entityModel, Microsoft.AspNetCore.Http.IFormCollection form)
    {
        public ModelBase BoundModel { get; } = boundModel;
        public object EntityModel { get; } = entityModel;
        public Microsoft.AspNetCore.Http.IFormCollection Form { get; } = form;
    }

    /// <summary>Extra metadata of a property for its editor template (e.g. the media album).</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class AdditionalMetadataAttribute(string name, object value) : Attribute
    {
        public string Name { get; } = name;
        public object Value { get; } = value;
    }
}

namespace Smartstore.Core.Widgets
{
    /// <summary>Collects HTML that a page renders in its widget zones ("head", "end" …).</summary>
    public interface IWidgetProvider
    {
        void RegisterHtml(string zone, IHtmlContent html, int order = 0);
        IEnumerable<IHtmlContent> GetHtml(string zone);
    }

    public class DefaultWidgetProvider : IWidgetProvider
    {
        private readonly List<(string Zone, IHtmlContent Html, int Order)> _items = new();

        public void RegisterHtml(string zone, IHtmlContent html, int order = 0) => _items.Add((zone, html, order));

        public IEnumerable<IHtmlContent> GetHtml(string zone)
            => _items.Where(x => string.Equals(x.Zone, zone, StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.Order).Select(x => x.Html);
    }
}

namespace Smartstore.Core.Content.Menus
{
    /// <summary>A node value of a built menu.</summary>
    public class MenuItem
    {
        public string Id { get; set; }
        public int EntityId { get; set; }
        public string EntityName { get; set; }
        public string Text { get; set; }
        public bool Rtl { get; set; }
        public string ControllerName { get; set; }
        public string ActionName { get; set; }
        public string RouteName { get; set; }
        public Microsoft.AspNetCore.Routing.RouteValueDictionary RouteValues { get; set; } = new();
        public string Url { get; set; }
        public int? ImageId { get; set; }
        public string ImageUrl { get; set; }
        public string Icon { get; set; }
        public bool Visible { get; set; } = true;
    }

    /// <summary>Published when a menu was built; consumers may change its tree.</summary>
    public class MenuBuiltEvent(string name, TreeNode<MenuItem> root)
    {
        public string Name { get; } = name;
        public TreeNode<MenuItem> Root { get; } = root;
    }
}
