/*
 * Intercepts MVC results just before they execute, and serves or stores rendered HTML for selected
 * routes. OnResultExecutionAsync runs a chain of early exits: the setting, the trial state, GET
 * only, ViewResult only, the Admin area and a known route key. It then builds a key from route,
 * host, path, query, language, currency and active role IDs. A stored item is written straight to
 * the response and the view is cancelled. Otherwise the view renders into a memory buffer,
 * qualifying output is stored, and the buffer is copied to the real body. All instances share one
 * static set of cacheable routes, filled once from every ICacheableRouteProvider and cleared by
 * ResetRouteCache.
 */
using QUALARA.HybridSearch.Configuration;
using QUALARA.HybridSearch.Services;
using QUALARA.HybridSearch.Services.OutputCache;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Smartstore.Core;
using Smartstore.Core.OutputCache;
using Smartstore.Domain;
using System.Security.Cryptography;
using System.Text;

namespace QUALARA.HybridSearch.Filters
{
    /// <summary>
    /// Smartstore native MVC output cache filter using IOutputCacheProvider.
    /// Runs as a result filter, before view rendering.
    /// On cache HIT: serves cached HTML directly, skipping the view.
    /// On cache MISS: renders normally, then stores result.
    /// Uses SHA256 hash for compact cache keys.
    /// Only caches routes registered via ICacheableRouteProvider.
    /// </summary>
    public partial class OutputCacheFilter : IAsyncResultFilter
    {
        private readonly HybridSearchSettings _settings;
        private readonly MemoryOutputCacheProvider _cacheProvider;
        private readonly IDisplayControl _displayControl;
        private readonly IWorkContext _workContext;
        private readonly ILogger<OutputCacheFilter> _logger;

        /// <summary>
        /// Guards the one-time fill of the static route set, which every filter instance shares.
        /// </summary>
        private static readonly object _routeLock = new();
        /// <summary>
        /// Null until EnsureRoutes first runs, and again after ResetRouteCache; entries are
        /// compared ignoring case.
        /// </summary>
        private static HashSet<string>? _cacheableRoutes;
        private readonly TrialService _trialService;

        public OutputCacheFilter(
            HybridSearchSettings settings,
            MemoryOutputCacheProvider cacheProvider,
            IDisplayControl displayControl,
            IWorkContext workContext,
            ILogger<OutputCacheFilter> logger,
            TrialService trialService)
        {
            _settings = settings;
            _cacheProvider = cacheProvider;
            _displayControl = displayControl;
            _workContext = workContext;
            _logger = logger;
            _trialService = trialService;
        }

        public async Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
        {
            // With output caching switched off the result executes untouched, with no logging.
            if (!_settings.OutputCacheEnabled)
            {
                await next();
                return;
            }

            // The filter also passes through whenever the trial service reports it is not
            // operational.
            if (!_trialService.IsOperational())
            {
                await next();
                return;
            }

            // Only cache GET requests (no POST, PUT, DELETE)
            if (!HttpMethods.IsGet(context.HttpContext.Request.Method))
            {
                if (_settings.LogOutputCache)
                    _logger.LogDebug("OutputCache SKIP: not GET ({Method})", context.HttpContext.Request.Method);
                await next();
                return;
            }

            // Only cache ViewResult responses (not JSON, redirects, files, etc.)
            if (context.Result is not ViewResult)
            {
                if (_settings.LogOutputCache)
                    _logger.LogDebug("OutputCache SKIP: not ViewResult ({ResultType}), path={Path}", context.Result?.GetType().Name, context.HttpContext.Request.Path);
                await next();
                return;
            }

            // Skip admin area routes - admin pages need fresh input field values
            var area = context.RouteData.Values["area"]?.ToString();
            // The comparison ignores case, so "admin" is skipped too; a missing area gives null,
            // which fails the comparison and continues.
            if ("Admin".Equals(area, StringComparison.OrdinalIgnoreCase))
            {
                await next();
                return;
            }

            // Build route key (e.g. "QUALARAHybridSearch/HybridSearch")
            var routeKey = GetRouteKey(context);
            if (routeKey == null)
            {
                if (_settings.LogOutputCache)
                    _logger.LogDebug("OutputCache SKIP: no route key, path={Path}", context.HttpContext.Request.Path);
                await next();
                return;
            }

            // Check if route is registered via ICacheableRouteProvider
            EnsureRoutes(context.HttpContext);
            // EnsureRoutes leaves the static set non-null here, hence the null-forgiving operator;
            // the key must match a registered entry apart from case, so "Catalog/Category" does
            // not match a key that carries an area prefix.
            if (!_cacheableRoutes!.Contains(routeKey))
            {
                if (_settings.LogOutputCache)
                    _logger.LogDebug("OutputCache SKIP: route not cacheable ({RouteKey}), path={Path}", routeKey, context.HttpContext.Request.Path);
                await next();
                return;
            }

            // Build output cache key from route, host, path, query string, language, currency and customer roles
            var languageId = _workContext.WorkingLanguage?.Id ?? 0;
            var currencyId = _workContext.WorkingCurrency?.Id ?? 0;
            var customerRoles = GetCustomerRoles();
            // Missing language or currency become 0 and missing roles an empty string; language 1,
            // currency 2 and roles 3 and 5 give the vary string "1|2|3,5".
            var cacheKey = BuildCacheKey(context.HttpContext, routeKey, $"{languageId}|{currencyId}|{customerRoles}");

            if (_settings.LogOutputCache)
                _logger.LogDebug("OutputCache CHECK: key={Key}, route={Route}, url={Url}",
                    cacheKey, routeKey, context.HttpContext.Request.Path + context.HttpContext.Request.QueryString);

            // === CACHE HIT: serve directly, skip view ===
            var cached = await _cacheProvider.GetAsync(cacheKey);
            if (cached != null)
            {
                if (_settings.LogOutputCache)
                    _logger.LogDebug("OutputCache HIT: key={Key}, size={Size}", cacheKey, cached.Content?.Length ?? 0);

                // Cancel stops the ViewResult from running, so only the cached HTML reaches the
                // client; content type and header are set before WriteAsync starts the response.
                context.Cancel = true;
                // A stored item without a content type is served as UTF-8 HTML.
                context.HttpContext.Response.ContentType = cached.ContentType ?? "text/html; charset=utf-8";
                context.HttpContext.Response.Headers["X-OutputCache"] = "HIT";
                await context.HttpContext.Response.WriteAsync(cached.Content ?? "", Encoding.UTF8);
                return;
            }

            // === CACHE MISS: render normally, capture output ===
            if (_settings.LogOutputCache)
                _logger.LogDebug("OutputCache MISS: key={Key}", cacheKey);

            // The real body stream is kept so finally can restore it; during next() the view
            // writes into the buffer instead.
            var originalBody = context.HttpContext.Response.Body;
            using var buffer = new MemoryStream();
            context.HttpContext.Response.Body = buffer;

            try
            {
                await next();

                // Only status 200 responses are stored, and not when the display control has
                // flagged the request as uncacheable; other responses are still forwarded below.
                if (context.HttpContext.Response.StatusCode == 200 && !_displayControl.IsUncacheableRequest)
                {
                    // Rendering leaves the buffer positioned at its end, so it is rewound before
                    // reading.
                    buffer.Seek(0, SeekOrigin.Begin);
                    var content = await new StreamReader(buffer, Encoding.UTF8).ReadToEndAsync();

                    // Empty output, or output of 5,000,000 characters or more, is not stored but
                    // is still sent to the client.
                    if (content.Length > 0 && content.Length < 5_000_000)
                    {
                        string[]? contentTags = null;
                        // A failing tag lookup is swallowed, and the item is then stored with an
                        // empty tag array.
                        try { contentTags = await _displayControl.GetAllCacheControlTagsAsync(); } catch { }

                        var item = new OutputCacheItem
                        {
                            CacheKey = cacheKey,
                            RouteKey = routeKey,
                            CachedOnUtc = DateTime.UtcNow,
                            Url = context.HttpContext.Request.Path + context.HttpContext.Request.QueryString,
                            QueryString = context.HttpContext.Request.QueryString.ToString(),
                            Duration = _settings.OutputCacheDuration > 0 ? _settings.OutputCacheDuration : 300,
                            Tags = contentTags ?? Array.Empty<string>(),
                            ContentType = context.HttpContext.Response.ContentType,
                            Content = content,
                            StoreId = 0,
                            LanguageId = languageId,
                            CurrencyId = currencyId,
                            CustomerRoles = customerRoles,
                            Theme = ""
                        };

                        // The item is stored under the same key the lookup used; the header can
                        // still be added because nothing has reached the client yet.
                        await _cacheProvider.SetAsync(cacheKey, item);
                        context.HttpContext.Response.Headers["X-OutputCache"] = "MISS (stored)";

                        if (_settings.LogOutputCache)
                            _logger.LogDebug("OutputCache STORED: key={Key}, route={Route}, url={Url}, tags={Tags}, size={Size}",
                                cacheKey, routeKey, item.Url, contentTags?.Length ?? 0, content.Length);
                    }
                }

                // Runs on every miss, stored or not, because this copy is the only way the
                // rendered output reaches the client.
                buffer.Seek(0, SeekOrigin.Begin);
                await buffer.CopyToAsync(originalBody);
            }
            finally
            {
                // Restoring the body in finally means later components write to the real stream
                // even when rendering throws.
                context.HttpContext.Response.Body = originalBody;
            }
        }

        /// <summary>
        /// Get route key from controller + action (e.g. "QUALARAHybridSearch/HybridSearch"),
        /// prefixed with the area when present.
        /// Returns null when either controller or action is missing.
        /// When a controller has multiple cacheable actions, each must be registered separately
        /// (e.g. "Controller/Action1,Controller/Action2").
        /// </summary>
        private static string? GetRouteKey(ResultExecutingContext context)
        {
            var controller = context.RouteData.Values["controller"]?.ToString();
            var action = context.RouteData.Values["action"]?.ToString();

            // A null result makes the caller skip caching for this request.
            if (string.IsNullOrEmpty(controller) || string.IsNullOrEmpty(action))
                return null;

            var area = context.RouteData.Values["area"]?.ToString();
            // Controller "Catalog" and action "Category" give "Catalog/Category" with no area, and
            // "Shop/Catalog/Category" with area "Shop".
            var areaPrefix = !string.IsNullOrEmpty(area) ? area + "/" : "";

            return $"{areaPrefix}{controller}/{action}";
        }

        /// <summary>
        /// Lazy-load cacheable routes from all ICacheableRouteProvider implementations.
        /// Skips 'vc:' prefixed routes.
        /// </summary>
        private void EnsureRoutes(HttpContext context)
        {
            // This fast path avoids the lock once the set is loaded; the check inside the lock
            // makes concurrent first requests load it only once.
            if (_cacheableRoutes != null) return;

            lock (_routeLock)
            {
                if (_cacheableRoutes != null) return;

                // Providers are resolved from the request services of whichever request first
                // reaches this point.
                var routeProviders = context.RequestServices.GetServices<ICacheableRouteProvider>();
                var allRoutes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var provider in routeProviders)
                {
                    try
                    {
                        // Routes are added as they are read, so a provider that throws part-way
                        // keeps the routes it yielded before the exception and loses the rest.
                        foreach (var route in provider.GetCacheableRoutes())
                        {
                            // Entries beginning with "vc:" are left out, and duplicates from
                            // different providers collapse into one entry.
                            if (!route.StartsWith("vc:"))
                                allRoutes.Add(route);
                        }
                    }
                    catch { }
                }

                // The field is assigned only after the set is fully built, so readers on the
                // unlocked fast path never see a partial set.
                _cacheableRoutes = allRoutes;
                _logger.LogInformation("OutputCache: Loaded {Count} cacheable routes: [{Routes}]",
                    allRoutes.Count, string.Join(", ", allRoutes));
            }
        }

        /// <summary>
        /// Build compact output cache key: oc:{RouteKey}:{SHA256Hash(routeKey + host + path + queryString)}.
        /// Hash ensures fixed-length keys regardless of URL/QueryString length.
        /// </summary>
        private static string BuildCacheKey(HttpContext context, string routeKey)
        {
            // Passing null leaves the hash input ending at the query string, with no trailing
            // separator.
            return BuildCacheKey(context, routeKey, null);
        }

        /// <summary>
        /// Build compact output cache key including additional vary-by values
        /// (language, currency, customer roles) in the hash input.
        /// </summary>
        private static string BuildCacheKey(HttpContext context, string routeKey, string? varyBy)
        {
            // The hash input is "{routeKey}|{host}|{path}|{query}", plus "|{varyBy}" when a vary
            // string is given; the query includes its leading "?" when present.
            var uniqueInput = new StringBuilder();
            uniqueInput.Append(routeKey);
            uniqueInput.Append('|');
            uniqueInput.Append(context.Request.Host);
            uniqueInput.Append('|');
            uniqueInput.Append(context.Request.Path);
            uniqueInput.Append('|');
            uniqueInput.Append(context.Request.QueryString);
            if (varyBy != null)
            {
                uniqueInput.Append('|');
                uniqueInput.Append(varyBy);
            }

            // SHA-256 runs over the UTF-8 bytes and the result is hex-encoded in upper case; the
            // first 16 characters (8 bytes) are kept, giving keys such as "oc:Catalog/Category:"
            // followed by those 16 characters.
            var hash = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(uniqueInput.ToString())))[..16];

            return $"oc:{routeKey}:{hash}";
        }

        /// <summary>
        /// Get current customer's active role IDs as comma-separated string for cache vary keys.
        /// </summary>
        private string GetCustomerRoles()
        {
            // Any exception while reading the roles yields "", the same value as a customer with
            // no roles.
            try
            {
                // Only mappings whose role is active count, and the IDs are sorted so the same
                // roles always give the same string; active roles 5 and 3 give "3,5", while no
                // customer, no mappings or no active roles give "".
                return _workContext.CurrentCustomer?.CustomerRoleMappings?
                    .Where(x => x.CustomerRole?.Active == true)
                    .Select(x => x.CustomerRoleId)
                    .OrderBy(x => x)
                    .ToArray() is { Length: > 0 } roles ? string.Join(",", roles) : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Reset cached routes.
        /// </summary>
        public static void ResetRouteCache()
        {
            // The next EnsureRoutes call reloads the set from the providers; this assignment does
            // not take the lock.
            _cacheableRoutes = null;
        }
    }
}
