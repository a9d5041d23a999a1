// Stand-in for Smartstore's MVC filter helpers (Smartstore.Web.Controllers, Microsoft.AspNetCore.Mvc): filters that
// run only for one controller's actions or under a condition, route value helpers, and the shop's SearchController.
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Smartstore.Core.Catalog.Search;
using Smartstore.Core.Catalog.Search.Modelling;
using Smartstore.Web.Models.Catalog;
using Smartstore.Web.Models.Search;

namespace Smartstore.Web.Controllers
{
    /// <summary>The shop's search page and instant search: the query from the request, searched by the catalog search.</summary>
    public class SearchController : PublicController
    {
        public async Task<IActionResult> Search()
        {
            var model = await CreateModelAsync();
            return View(model);
        }

        [AcceptVerbs("GET", "POST")]
        public async Task<IActionResult> InstantSearch()
        {
            var settings = HttpContext.RequestServices.GetRequiredService<Smartstore.Core.Search.SearchSettings>();
            var term = Request.Query["q"].ToString().Trim();
            if (!settings.InstantSearchEnabled || term.Length < settings.InstantSearchTermMinLength)
                return Content(string.Empty);

            var model = await CreateModelAsync();
            return PartialView(model);
        }

        private async Task<SearchResultModel> CreateModelAsync()
        {
            var services = HttpContext.RequestServices;
            var query = await services.GetRequiredService<ICatalogSearchQueryFactory>().CreateFromQueryAsync();
            var model = new SearchResultModel(query) { Term = query.DefaultTerm };
            if (query.DefaultTerm.IsEmpty())
                return model;

            var result = await services.GetRequiredService<ICatalogSearchService>().SearchAsync(query);
            var hits = await result.GetHitsAsync();
            model.SearchResult = result;
            model.TotalProductsCount = result.TotalHitsCount;
            model.TopProducts = new ProductSummaryModel
            {
                TotalCount = result.TotalHitsCount,
                Items = hits.Select(x => new ProductSummaryItemModel { Id = x.Id, Name = x.Name, ShortDescription = x.ShortDescription }).ToList()
            };
            return model;
        }
    }
}

namespace Microsoft.AspNetCore.Mvc
{
    /// <summary>Runs <typeparamref name="TFilter"/> (resolved from the request services) only when a condition holds.</summary>
    internal sealed class ConditionalFilter<TFilter>(Func<ActionContext, bool> condition, int order)
        : IFilterFactory, IOrderedFilter where TFilter : IFilterMetadata
    {
        public int Order { get; } = order;
        public bool IsReusable => false;

        public IFilterMetadata CreateInstance(IServiceProvider serviceProvider)
            => new Runner(ActivatorUtilities.GetServiceOrCreateInstance<TFilter>(serviceProvider), condition);

        private sealed class Runner(TFilter inner, Func<ActionContext, bool> condition) : IAsyncActionFilter, IAsyncResultFilter
        {
            public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
            {
                if (!condition(context))
                {
                    await next();
                }
                else if (inner is IAsyncActionFilter asyncFilter)
                {
                    await asyncFilter.OnActionExecutionAsync(context, next);
                }
                else if (inner is IActionFilter filter)
                {
                    filter.OnActionExecuting(context);
                    if (context.Result == null)
                        filter.OnActionExecuted(await next());
                }
                else
                {
                    await next();
                }
            }

            public async Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
            {
                if (!condition(context))
                {
                    await next();
                }
                else if (inner is IAsyncResultFilter asyncFilter)
                {
                    await asyncFilter.OnResultExecutionAsync(context, next);
                }
                else if (inner is IResultFilter filter)
                {
                    filter.OnResultExecuting(context);
                    if (!context.Cancel)
                        filter.OnResultExecuted(await next());
                }
                else
                {
                    await next();
                }
            }
        }
    }

    public static class SmartFilterCollectionExtensions
    {
        /// <summary>Adds a filter that runs only for the actions of <typeparamref name="TController"/>.</summary>
        public static IFilterMetadata AddEndpointFilter<TFilter, TController>(this FilterCollection filters, int order = 0)
            where TFilter : IFilterMetadata
            where TController : ControllerBase
        {
            var filter = new ConditionalFilter<TFilter>(
                ctx => ctx.ActionDescriptor is ControllerActionDescriptor cad && typeof(TController).IsAssignableFrom(cad.ControllerTypeInfo),
                order);
            filters.Add(filter);
            return filter;
        }

        /// <summary>Adds a filter that runs only where <paramref name="condition"/> holds.</summary>
        public static IFilterMetadata AddConditional<TFilter>(this FilterCollection filters, Func<ActionContext, bool> condition, int order = 0)
            where TFilter : IFilterMetadata
        {
            var filter = new ConditionalFilter<TFilter>(condition, order);
            filters.Add(filter);
            return filter;
        }
    }
}

namespace Smartstore
{
    using Microsoft.AspNetCore.Routing;

    public static class SmartRouteValueDictionaryExtensions
    {
        public static string GetAreaName(this RouteValueDictionary values) => values.TryGetValue("area", out var v) ? v?.ToString() ?? string.Empty : string.Empty;
        public static string GetControllerName(this RouteValueDictionary values) => values.TryGetValue("controller", out var v) ? v?.ToString() ?? string.Empty : string.Empty;
        public static string GetActionName(this RouteValueDictionary values) => values.TryGetValue("action", out var v) ? v?.ToString() ?? string.Empty : string.Empty;
    }
}
