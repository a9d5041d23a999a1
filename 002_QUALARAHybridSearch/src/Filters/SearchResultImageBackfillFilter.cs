/*
 * Before a search result view renders, fills in missing product images for its top products when
 * either search mode is enabled and the trial service reports the module operational. Backfill
 * runs on the model in place, bound to the request's abort token, and the pipeline then continues.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Smartstore.Web.Models.Search;
using QUALARA.HybridSearch.Configuration;
using QUALARA.HybridSearch.Services;

namespace QUALARA.HybridSearch.Filters
{
    public partial class SearchResultImageBackfillFilter : IAsyncResultFilter
    {
        private readonly HybridSearchSettings _settings;
        private readonly ProductImageBackfillService _backfill;
        private readonly TrialService _trialService;

        public SearchResultImageBackfillFilter(ProductImageBackfillService backfill, HybridSearchSettings settings, TrialService trialService)
        {
            _backfill = backfill;
            _settings = settings;
            _trialService = trialService;
        }

        public async Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
        {
            if ((_settings.Enabled || _settings.EnableVectorSearch) && _trialService.IsOperational())
            {
                // Identify if this is a search result view
                if (context.Result is ViewResult viewResult && viewResult.Model is SearchResultModel model)
                {
                    // A missing TopProducts yields null here, so both a null list and an empty one
                    // skip the backfill.
                    var products = model.TopProducts?.Items;

                    if (products != null && products.Count > 0)
                    {
                        // Run backfill asynchronously before view rendering
                        await _backfill.BackfillAsync(products, context.HttpContext.RequestAborted);
                    }
                }
            }

            // Reached on every path that does not throw, so disabled, expired or non-search
            // results still render unchanged.
            await next();
        }
    }
}
