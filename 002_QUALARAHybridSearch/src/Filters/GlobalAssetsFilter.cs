/*
 * Adds the module's CSS and facet script links to every rendered result, and optionally a search
 * timing panel and a vector-search badge script, when the module is enabled or vector search is on
 * and the trial service reports it is operational. OnResultExecuting registers the HTML with the
 * widget provider in the "head", "end" and "search_filters_after" zones. The timing panel and
 * badge script read timing values and product ID sets from HttpContext.Items, which search code
 * earlier in the same request must fill. Asset version strings are kept in static fields, so all
 * filter instances share them.
 */
using System;
using System.Diagnostics;
using QUALARA.HybridSearch.Configuration;
using QUALARA.HybridSearch.Services;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Hosting;
using Smartstore.Core.Widgets;

namespace QUALARA.HybridSearch.Filters;

public partial class GlobalAssetsFilter : IResultFilter
{
    private readonly HybridSearchSettings _settings;
    /// <summary>
    /// Shared by all instances and requests; null until the first request computes it, then reused
    /// except in Development.
    /// </summary>
    private static string _cssVersion;
    private static string _jsVersion;
    private static bool _isDevelopment;

    private readonly IWidgetProvider _widgetProvider;
    private readonly Microsoft.AspNetCore.Hosting.IWebHostEnvironment _env;
    private readonly TrialService _trialService;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public GlobalAssetsFilter(
        HybridSearchSettings settings,
        IWidgetProvider widgetProvider,
        Microsoft.AspNetCore.Hosting.IWebHostEnvironment env,
        TrialService trialService,
        IHttpContextAccessor httpContextAccessor)
    {
        _settings = settings;
        _widgetProvider = widgetProvider;
        _env = env;
        _trialService = trialService;
        _httpContextAccessor = httpContextAccessor;
    }

    public void OnResultExecuting(ResultExecutingContext context)
    {
        // Both flags must be false for the filter to skip on settings alone; a non-operational
        // trial skips it whatever the flags say.
        if ((!_settings.Enabled && !_settings.EnableVectorSearch) || !_trialService.IsOperational())
            return;

        // Turns a PathBase such as "/shop/" into "/shop" so the asset URLs below don't get a
        // double slash; with no PathBase it is "".
        string appRoot = context.HttpContext.Request.PathBase.Value?.TrimEnd('/') ?? "";

        // Cache version: recompute on first request or in Development mode
        _isDevelopment = _env.EnvironmentName == "Development";
        // In Development the version is recomputed on every request, so an edited asset gets a new
        // query string at once.
        if (_isDevelopment || _cssVersion == null)
            _cssVersion = GetFileVersion("Modules/QUALARA.HybridSearch/css/hybridsearch.css");
        if (_isDevelopment || _jsVersion == null)
            _jsVersion = GetFileVersion("Modules/QUALARA.HybridSearch/js/facet-fix.js");

        _widgetProvider.RegisterHtml("head",
            new HtmlString($"<link rel=\"stylesheet\" href=\"{appRoot}/Modules/QUALARA.HybridSearch/css/hybridsearch.css?v={_cssVersion}\" />"));

        // Skip facet-fix.js on instantsearch pages
        string currentPath = context.HttpContext.Request.Path.Value ?? "";
        // The match is case-insensitive and anywhere in the path, so any path containing
        // "InstantSearch" also skips the script.
        if (!currentPath.Contains("instantsearch", StringComparison.OrdinalIgnoreCase))
        {
            _widgetProvider.RegisterHtml("end",
                new HtmlString($"<script src=\"{appRoot}/Modules/QUALARA.HybridSearch/js/facet-fix.js?v={_jsVersion}\"></script>"));
        }

        // Search timing widget — only inject when the user has opted in via the admin setting.
        if (_settings.ShowSearchTime)
        {
            InjectSearchTimingWidget(context);
        }

        // KI-found product badges — inject tiny script to add "KI" badge to vector-found products
        InjectVectorBadges(context);
    }

    private void InjectSearchTimingWidget(ResultExecutingContext context)
    {
        var items = context.HttpContext.Items;

        // The panel needs a start timestamp stored as a long; if it is missing or of another type,
        // nothing is rendered.
        if (!items.TryGetValue("HybridSearch_StartTicks", out var startTicksObj) || startTicksObj is not long startTicks)
            return;

        // GetElapsedTime measures from that Stopwatch timestamp to now; totalMs is not used in the
        // markup below.
        double totalMs = Stopwatch.GetElapsedTime(startTicks).TotalMilliseconds;

        // Collect timing details from HttpContext items
        var details = new System.Collections.Generic.List<string>();

        // Each detail is optional and only added when present with the exact expected type (long
        // for timings, int for hits).
        if (items.TryGetValue("HybridSearch_SearchMs", out var searchObj) && searchObj is long searchMs)
            details.Add($"Search: {searchMs}ms");

        if (items.TryGetValue("HybridSearch_FullResultMs", out var fullObj) && fullObj is long fullMs)
            details.Add($"FullResult: {fullMs}ms");

        if (items.TryGetValue("HybridSearch_FacetMs", out var facetObj) && facetObj is long facetMs)
            details.Add($"Facets: {facetMs}ms");

        if (items.TryGetValue("HybridSearch_SpellMs", out var spellObj) && spellObj is long spellMs)
            details.Add($"SpellCheck: {spellMs}ms");

        if (items.TryGetValue("HybridSearch_SearchHits", out var hitsObj) && hitsObj is int hits)
            details.Add($"Hits: {hits}");

        // For example, a search of 12 ms with 40 hits gives "Search: 12ms | Hits: 40".
        string detailText = details.Count > 0
            ? string.Join(" | ", details)
            : "";

        // Facet time detail breakdown (if available)
        string facetDetail = "";
        if (items.TryGetValue("HybridSearch_FacetDetail", out var facetDetailObj) && facetDetailObj is string fd)
            facetDetail = fd;

        // Price filter debug (store filters, exchange rates)
        if (items.TryGetValue("HybridSearch_PriceFilter", out var pfObj) && pfObj is string pf)
            facetDetail += " | PRICEFILTER:" + pf;

        string widget = $@"<div class=""hs-search-timing text-muted small mt-3 pt-2 border-top"">
    <i class=""fa fa-bolt"" style=""color:#347468""></i>
    <span class=""hs-timing-detail"" style=""font-size:0.75rem;opacity:0.7"">{detailText}</span>
    <br/><span class=""hs-timing-detail"" style=""font-size:0.7rem;opacity:0.5"">{facetDetail}</span>
</div>";

        _widgetProvider.RegisterHtml("search_filters_after", new HtmlString(widget));
    }

    /// <summary>
    /// Injects a small script that adds "KI" badge to products found via vector search.
    /// </summary>
    private void InjectVectorBadges(ResultExecutingContext context)
    {
        // Badges are only injected when vector search and the ShowSearchTime setting are both on.
        if (!_settings.EnableVectorSearch || !_settings.ShowSearchTime)
            return;

        var items = context.HttpContext.Items;

        // The stored value must be a non-empty HashSet<int>; any other type or an empty set ends
        // the method.
        if (!items.TryGetValue("HybridSearch_VectorProductIds", out var objKi) || objKi is not System.Collections.Generic.HashSet<int> kiIds || kiIds.Count == 0)
            return;

        // IDs are joined into a JavaScript array literal, e.g. {3, 7} becomes "[3,7]", and fed to
        // a Set in the script.
        string kiJson = "[" + string.Join(",", kiIds) + "]";

        // Get Lucene IDs to exclude from KI (they already get a Lucene badge)
        string luceneJson = "[]";
        // Without Lucene IDs the exclusion set stays empty, so every vector-found product on the
        // page gets a badge.
        if (items.TryGetValue("HybridSearch_LuceneProductIds", out var objLucene) && objLucene is System.Collections.Generic.HashSet<int> luceneIds && luceneIds.Count > 0)
            luceneJson = "[" + string.Join(",", luceneIds) + "]";

        // KI badge only on products found ONLY via vector (not Lucene)
        string script = $@"<script>
(function() {{
    var kiIds = new Set({kiJson});
    var luceneIds = new Set({luceneJson});
    document.querySelectorAll('.art[data-id]').forEach(function(el) {{
        var id = parseInt(el.getAttribute('data-id'));
        if (!kiIds.has(id) || luceneIds.has(id)) return;
        var badge = document.createElement('span');
        badge.className = 'hs-ki-badge';
        badge.innerHTML = '<i class=""fa fa-brain""></i> KI';
        badge.setAttribute('title', 'Dieses Produkt wurde durch semantische KI-Suche zusaetzlich gefunden');
        var target = el.querySelector('.art-name, .fw-semibold, h3, h4');
        if (target) {{
            target.appendChild(document.createTextNode(' '));
            target.appendChild(badge);
        }} else {{
            el.insertBefore(badge, el.firstChild);
        }}
    }});
}})();
</script>";

        _widgetProvider.RegisterHtml("end", new HtmlString(script));
    }

    /// <summary>
    /// Nothing is needed after the result runs; all markup is registered before rendering.
    /// </summary>
    public void OnResultExecuted(ResultExecutedContext context)
    {
    }

    /// <summary>
    /// Computes a cache-bust version from the asset file's last modified time as a short hex string.
    /// Falls back to the assembly version if the file is not available.
    /// </summary>
    private string GetFileVersion(string relativePath)
    {
        try
        {
            var file = _env.WebRootFileProvider.GetFileInfo(relativePath);
            // A missing file or an unset modified time falls through to the assembly version; e.g.
            // a modification time of 255 UTC ticks would give "ff".
            if (file.Exists && file.LastModified != default)
                return file.LastModified.UtcTicks.ToString("x");
        }
        catch { }
        // Exceptions from the file provider are swallowed above, so this fallback also covers
        // lookup errors; with no assembly version it is "1.0".
        return typeof(GlobalAssetsFilter).Assembly.GetName().Version?.ToString() ?? "1.0";
    }
}
