/*
 * Supplies the output cache with the routes it may cache, chosen from the hybrid search settings
 * held by this provider; each page-type flag adds its route only while output caching as a whole
 * is enabled.
 */
using System.Collections.Concurrent;
using QUALARA.HybridSearch.Configuration;
using Microsoft.Extensions.Logging;
using Smartstore.Collections;
using Smartstore.Core.OutputCache;
using Smartstore.Engine.Modularity;
using Smartstore.Threading;

namespace QUALARA.HybridSearch.Services.OutputCache
{
    internal sealed partial class CacheableRoutes : ICacheableRouteProvider
    {
        private readonly HybridSearchSettings _settings;
        public CacheableRoutes(HybridSearchSettings settings)
        {
            _settings = settings;
        }

        public int Order => 0;

        /// <summary>
        /// Being an iterator, the settings are read when the sequence is enumerated, not when this
        /// method is called.
        /// </summary>
        public IEnumerable<string> GetCacheableRoutes()
        {
            // The master switch overrides every per-page flag, so disabling it yields an empty
            // sequence.
            if (!_settings.OutputCacheEnabled)
                yield break;

            if (_settings.OutputCacheHomePage)
                yield return OutputCacheDefaults.HomeRoute;

            if (_settings.OutputCacheCategoryPages)
                yield return OutputCacheDefaults.CategoryRoute;

            if (_settings.OutputCacheProductPages)
                yield return OutputCacheDefaults.ProductDetailsRoute;

            // One flag covers both the single-manufacturer and all-manufacturers routes.
            if (_settings.OutputCacheManufacturerPages)
            {
                yield return OutputCacheDefaults.ManufacturerRoute;
                yield return OutputCacheDefaults.ManufacturerAllRoute;
            }

            if (_settings.OutputCacheSearchResults)
                yield return OutputCacheDefaults.SearchRoute;

            if (_settings.OutputCacheTopicPages)
                yield return OutputCacheDefaults.TopicDetailsRoute;

            // These two routes have no flag of their own and are returned whenever caching is
            // enabled.
            yield return OutputCacheDefaults.ProductsByTagRoute;
            yield return OutputCacheDefaults.RecentlyAddedProductsRoute;
        }
    }
}
