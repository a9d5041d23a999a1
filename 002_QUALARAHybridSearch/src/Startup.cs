/*
 * Registers this module's services in the host's two containers once the application is installed.
 * ConfigureServices wires up the database model, Lucene storage, licensing, output caching,
 * embedding and vector services, the log filter and MVC filters. ConfigureContainer then registers
 * the Lucene indexing services and the catalog and order index scopes with Autofac. Licensing
 * objects depend on one scoped options instance built from stored settings, with fallback to the
 * static Module defaults.
 */
using Autofac;
using QUALARA.HybridSearch.Configuration;
using QUALARA.HybridSearch.Filters;
using QUALARA.HybridSearch.Services;
using QUALARA.HybridSearch.Services.Embedding;
using QUALARA.HybridSearch.Services.HybridMenu;
using QUALARA.HybridSearch.Services.Indexing;
using QUALARA.HybridSearch.Services.OutputCache;
using QUALARA.HybridSearch.Services.Scope;
using QUALARA.HybridSearch.Services.Vector;
using QUALARA.HybridSearch.Tasks;
using QUALARA.Licensing;
using QUALARA.Licensing.Services;
using QUALARA.Licensing.Storage;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Smartstore;
using Smartstore.Core.Catalog.Search.Modelling;
using Smartstore.Core.Configuration;
using Smartstore.Core.Data;
using Smartstore.Core.OutputCache;
using Smartstore.Core.Search.Facets;
using Smartstore.Core.Search.Indexing;
using Smartstore.Core.Security;
using Smartstore.Core.Stores;
using Smartstore.Data;
using Smartstore.Engine;
using Smartstore.Engine.Builders;
using Smartstore.Web.Controllers;

namespace QUALARA.HybridSearch
{
    internal class Startup : StarterBase
    {
        /// <summary>
        /// Adds the module's entity types to SmartDbContext; GetType() is this nested type, so its
        /// assembly is the module's own assembly.
        /// </summary>
        private class SmartDbContextConfigurer : IDbContextConfigurationSource<SmartDbContext>
        {
            public void Configure(IServiceProvider services, DbContextOptionsBuilder builder)
            {
                builder.UseDbFactory(b => b.AddModelAssembly(GetType().Assembly));
            }
        }

        /// <summary>
        /// Used as the Autofac key and as the metadata Name for both the catalog index scope and
        /// the catalog collector, so all of these stay in step.
        /// </summary>
        public const string Scope = "Catalog";

        /// <summary>
        /// Gates every registration below on IsInstalled, so nothing is wired up while the
        /// application is not yet installed.
        /// </summary>
        public override bool Matches(IApplicationContext appContext)
            => appContext.IsInstalled;

        public override void ConfigureServices(IServiceCollection services, IApplicationContext appContext)
        {
            // DbContext model assembly via AddModelAssembly
            services.AddTransient<IDbContextConfigurationSource<SmartDbContext>, SmartDbContextConfigurer>();

            // Lucene index store manager
            services.AddSingleton<LuceneIndexStoreManager>();

            services.AddScoped<GigaSearchService>();

            // HybridMenu services - semantic topic mapping, similarity, centroid recompute
            services.AddScoped<IQualaraHybridMenuService, QualaraHybridMenuService>();
            services.AddScoped<ICategorySimilarityService, CategorySimilarityService>();
            services.AddScoped<ICategoryCentroidRecomputeService, CategoryCentroidRecomputeService>();

            // QUALARA Licensing
            services.AddScoped(sp =>
            {
                // Takes the scoped options resolved further down, so an admin server URL override
                // reaches this client as well.
                var opts = sp.GetRequiredService<QualaraLicenseOptions>();
                return new QualaraLicenseClient(opts.ModuleName, opts.ModuleVersion, opts.LicenseServerUrl);
            });
            // Takes the module name straight from the static Module options, not from the resolved
            // options, but both carry the same ModuleName value.
            services.AddScoped<ILicenseStateStore>(sp => new Services.Licensing.SmartstoreLicenseStateStore(
                Module.LicenseOptions.ModuleName,
                sp.GetRequiredService<IDbContextFactory<SmartDbContext>>(),
                sp.GetRequiredService<IEncryptor>(),
                sp.GetRequiredService<IApplicationContext>()));

            // Resolve license options; blank admin overrides fall back to the Module values.
            services.AddScoped(sp =>
            {
                // A new options object is built in each scope, so a changed override takes effect
                // in later requests without a restart.
                var settingFactory = sp.GetRequiredService<ISettingFactory>();

                // Read HybridSearchSettings at request time; may be null.
                var hybrid = settingFactory.LoadSettingsAsync<HybridSearchSettings>().GetAwaiter().GetResult();

                // Example: an override of "   " counts as whitespace, so the Module URL is used;
                // when hybrid is null, the null-conditional also yields null and the Module URL is
                // used.
                var serverUrl = !string.IsNullOrWhiteSpace(hybrid?.LicenseServerUrlOverride)
                    ? hybrid!.LicenseServerUrlOverride!
                    : Module.LicenseOptions.LicenseServerUrl;

                var publicKey = !string.IsNullOrWhiteSpace(hybrid?.LicensePublicKeyOverride)
                    ? hybrid!.LicensePublicKeyOverride!
                    : Module.LicenseOptions.PublicKey;

                // Only the server URL and the public key can be overridden; name, version, trial
                // days and grace days always come from Module.
                return new QualaraLicenseOptions
                {
                    ModuleName = Module.LicenseOptions.ModuleName,
                    ModuleVersion = Module.LicenseOptions.ModuleVersion,
                    TrialDays = Module.LicenseOptions.TrialDays,
                    GraceDays = Module.LicenseOptions.GraceDays,
                    LicenseServerUrl = serverUrl,
                    PublicKey = publicKey,
                };
            });
            // ActivationClient and LicenseHeartbeat resolved in one scope share the same options
            // instance.
            services.AddScoped(sp => new ActivationClient(sp.GetRequiredService<QualaraLicenseOptions>()));
            services.AddScoped(sp => new LicenseHeartbeat(sp.GetRequiredService<QualaraLicenseOptions>()));
            services.AddHostedService<LicenseHeartbeatStartup>();
            // The store URL is passed as a delegate, so IStoreContext is only resolved when the
            // service calls it; with no current store, it returns an empty string.
            services.AddScoped<IQualaraLicenseService>(sp => new QualaraLicenseService(
                sp.GetRequiredService<QualaraLicenseOptions>(),
                sp.GetRequiredService<ILicenseStateStore>(),
                sp.GetRequiredService<ActivationClient>(),
                sp.GetRequiredService<QualaraLicenseClient>(),
                () => sp.GetRequiredService<IStoreContext>().CurrentStore?.Url ?? string.Empty,
                sp.GetRequiredService<LicenseHeartbeat>()));
            services.AddScoped<TrialService>();

            // Lucene-backed faceted search metadata
            services.AddSingleton<IFacetMetadataStorage, LuceneMetadataStorage>();

            // Central in-memory output cache provider, also exposed as IOutputCacheProvider
            // so the endpoint filters can resolve it from DI.
            services.AddSingleton<MemoryOutputCacheProvider>();
            // Forwards the interface to the concrete singleton, so both resolve to one cache
            // instance; registering the interface against the type directly would create a second
            // cache.
            services.AddSingleton<IOutputCacheProvider>(sp => sp.GetRequiredService<MemoryOutputCacheProvider>());

            // Whitelist the search endpoints for HTML output caching.
            services.AddScoped<ICacheableRouteProvider, CacheableRoutes>();

            // Hybrid semantic search - ONNX or Remote embedding service
            services.AddSingleton<OnnxEmbeddingService>();
            services.AddSingleton<RemoteEmbeddingService>();
            // The choice is made once, when the singleton is first resolved; later changes to the
            // provider setting do not switch services until the host restarts.
            services.AddSingleton<IEmbeddingService>(sp =>
            {
                var settings = sp.GetRequiredService<HybridSearchSettings>();
                // Example: "Remote" or "REMOTE" with an endpoint set selects the remote service;
                // "remote" with a blank endpoint falls back to ONNX.
                if (string.Equals(settings.EmbeddingProvider, "remote", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(settings.RemoteEmbeddingEndpoint))
                {
                    return sp.GetRequiredService<RemoteEmbeddingService>();
                }
                return sp.GetRequiredService<OnnxEmbeddingService>();
            });
            services.AddSingleton<LocalVectorStore>();
            services.AddSingleton<QdrantVectorStore>();
            services.AddSingleton<IVectorStore, VectorStoreRouter>();
            services.AddScoped<RankFusionService>();
            services.AddScoped<VectorEmbeddingTask>();
            services.AddScoped<ProductImageBackfillService>();

            // Faceted search template selector
            services.AddSingleton<IFacetTemplateSelector, HybridSearchFacetTemplateSelector>();

            // Hybrid Search diagnostic log gate. Events of this module below Error are only
            // emitted when the debug logging gate is open.
            services.Configure<Microsoft.Extensions.Logging.LoggerFilterOptions>(opts =>
            {
                // Null provider, category and level make this rule apply to every logger; the
                // filter runs on each log call.
                opts.Rules.Add(new Microsoft.Extensions.Logging.LoggerFilterRule(
                    providerName: null,
                    categoryName: null,
                    logLevel: null,
                    filter: (_, category, level) =>
                    {
                        // Categories outside the module's namespace prefix are never filtered
                        // here; the comparison is ordinal and therefore case-sensitive.
                        if (string.IsNullOrEmpty(category)
                            || !category.StartsWith("QUALARA.HybridSearch", StringComparison.Ordinal))
                        {
                            return true;
                        }
                        if (level >= Microsoft.Extensions.Logging.LogLevel.Error)
                        {
                            return true;
                        }
                        // Example: a Warning in a module category passes only while the gate is
                        // open; an Error or Critical always passes.
                        return HybridSearchLoggingGate.DebugEnabled;
                    }));
            });

            // Startup task that initializes the log gate.
            services.AddSingleton<Microsoft.Extensions.Hosting.IHostedService, HybridSearchLoggingInitializer>();

            // Register global filters (applies to all pages)
            services.Configure<MvcOptions>(o =>
            {
                // These two filters run on every MVC action, not just on search.
                o.Filters.Add<GlobalAssetsFilter>();
                o.Filters.Add<OutputCacheFilter>();

                // Endpoint filters on SearchController
                o.Filters.AddEndpointFilter<TopEntitiesFilter, SearchController>(order: 0);

                o.Filters.AddEndpointFilter<InstantSearchLayoutFilter, SearchController>(order: 0);

                o.Filters.AddEndpointFilter<SearchResultImageBackfillFilter, SearchController>(order: 0);

                // Conditional action filter for Admin > Search
                o.Filters.AddConditional<SearchSettingsFilter>(ctx =>
                    ctx.RouteData.Values.GetAreaName() == "Admin" && ctx.RouteData.Values.GetControllerName() == "Search",
                    order: 0);
            });
        }

        /// <summary>
        /// InstancePerLifetimeScope gives one instance per Autofac lifetime scope, which is one per
        /// request in web requests.
        /// </summary>
        public override void ConfigureContainer(ContainerBuilder builder, IApplicationContext appContext)
        {
            // Lucene-based index provider and service
            builder.RegisterType<LuceneIndexProvider>().As<IIndexProvider>().InstancePerLifetimeScope();
            builder.RegisterType<LuceneIndexingService>().As<IIndexingService>().InstancePerLifetimeScope();
            builder.RegisterType<LuceneIndexBacklogService>().As<IIndexBacklogService>().InstancePerLifetimeScope();

            // Catalog-specific index scope
            builder.RegisterType<CatalogIndexScope>()
                .As<IIndexScope>()
                .Named<IIndexScope>(Scope)
                .WithMetadata<IndexScopeMetadata>(m =>
                {
                    m.For(em => em.Name, Scope);
                })
                .InstancePerLifetimeScope();
            // Registered as itself and keyed, but not as an unkeyed IIndexCollector, so resolving
            // the interface requires the scope name.
            builder.RegisterType<CatalogIndexCollector>()
                .AsSelf()
                .Named<IIndexCollector>(Scope)
                .InstancePerLifetimeScope();

            // Override Smartstore's global catalog search query factory
            builder.RegisterType<HybridSearchQueryFactory>().As<ICatalogSearchQueryFactory>().InstancePerLifetimeScope();

            // Orders-specific index scope (non-catalog)
            builder.RegisterType<OrderIndexScope>()
                .As<IIndexScope>()
                .Named<IIndexScope>("Order")
                .WithMetadata<IndexScopeMetadata>(m =>
                {
                    m.For(em => em.Name, "Order");
                })
                .InstancePerLifetimeScope();

            // The "Order" literal here must match the key and metadata name on the order scope
            // above, or the collector will not pair with its scope.
            builder.RegisterType<OrderIndexCollector>()
                .AsSelf()
                .Named<IIndexCollector>("Order")
                .InstancePerLifetimeScope();
        }
    }
}
