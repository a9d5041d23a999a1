// Stand-in for the Smartstore host's engine start: module discovery, service registration, the module starters,
// MVC with the modules' controllers and views, and the first-start installation.
using System.Reflection;
using System.Text.Json;
using Autofac;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.ModelBinding.Metadata;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.FileProviders;
using Smartstore.Core;
using Smartstore.Core.Catalog.Brands;
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Catalog.Search;
using Smartstore.Core.Checkout.Orders;
using Smartstore.Core.Checkout.Shipping;
using Smartstore.Core.Common;
using Smartstore.Core.Common.Services;
using Smartstore.Core.Configuration;
using Smartstore.Core.Content.Menus;
using Smartstore.Core.Data;
using Smartstore.Core.Identity;
using Smartstore.Core.Localization;
using Smartstore.Core.Security;
using Smartstore.Core.Seo;
using Smartstore.Core.Stores;
using Smartstore.Core.Widgets;
using Smartstore.Engine;
using Smartstore.Engine.Builders;
using Smartstore.Engine.Modularity;
using Smartstore.Scheduling;
using Smartstore.Threading;
using Smartstore.Web.Modelling;
using Smartstore.Web.Modelling.Settings;

namespace Smartstore.Web.Infrastructure
{
    public class ShopHost
    {
        private readonly ApplicationContext _appContext;
        private readonly List<StarterBase> _starters;

        public ShopHost(IConfiguration configuration, IWebHostEnvironment env)
        {
            var appData = configuration["AppDataPath"] ?? Path.Combine(env.ContentRootPath, "App_Data");
            Directory.CreateDirectory(appData);
            _appContext = new ApplicationContext
            {
                ContentRoot = env.ContentRootPath,
                AppDataDirectory = appData,
                Configuration = configuration,
                HostEnvironment = env,
                // The host installs itself at start, before it serves a request.
                IsInstalled = true
            };
            Modules = DiscoverModules();
            _appContext.ModuleCatalog = new ModuleCatalog(Modules.Select(m => m.SystemName));
            EngineContext.Current = _appContext;
            _starters = Modules
                .SelectMany(m => m.Assembly.GetTypes())
                .Where(t => typeof(StarterBase).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (StarterBase)Activator.CreateInstance(t, nonPublic: true))
                .Where(s => s.Matches(_appContext))
                .OrderBy(s => s.Order)
                .ToList();
        }

        public IReadOnlyList<ModuleDescriptor> Modules { get; }

        private IEnumerable<Type> ModuleTypes => Modules.SelectMany(m => m.Assembly.GetTypes()).Where(t => t.IsClass && !t.IsAbstract);
        public List<Type> ConsumerTypes => ModuleTypes.Where(t => typeof(Smartstore.Events.IConsumer).IsAssignableFrom(t)).ToList();
        public List<Type> HookTypes => ModuleTypes.Where(t => typeof(Smartstore.Data.Hooks.IDbSaveHook).IsAssignableFrom(t)).ToList();

        public string ConnectionString => $"Data Source={Path.Combine(_appContext.AppDataDirectory, "Smartstore.db")}";

        /// <summary>Each folder Modules/{SystemName} beside the host holds module.json; the assembly has the module's system name.</summary>
        private static List<ModuleDescriptor> DiscoverModules()
        {
            var root = Path.Combine(AppContext.BaseDirectory, "Modules");
            if (!Directory.Exists(root)) return new();
            return Directory.GetDirectories(root)
                .Where(d => File.Exists(Path.Combine(d, "module.json")))
                .Select(d =>
                {
                    var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(d, "module.json"))).RootElement;
                    var systemName = json.GetProperty("SystemName").GetString();
                    var asm = Assembly.Load(systemName);
                    return new ModuleDescriptor
                    {
                        SystemName = systemName,
                        FriendlyName = json.TryGetProperty("FriendlyName", out var f) ? f.GetString() : systemName,
                        Version = json.TryGetProperty("Version", out var v) ? v.GetString() : "1.0",
                        Path = d,
                        Assembly = asm,
                        ModuleType = asm.GetTypes().FirstOrDefault(t => typeof(IModule).IsAssignableFrom(t) && !t.IsAbstract)
                    };
                })
                .OrderBy(m => m.SystemName)
                .ToList();
        }

        private IEnumerable<Assembly> AllAssemblies => new[] { typeof(SmartDbContext).Assembly, typeof(ShopHost).Assembly }.Concat(Modules.Select(m => m.Assembly));

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IApplicationContext>(_appContext);
            services.AddSingleton(this);
            services.AddHttpContextAccessor();
            services.AddSingleton<IActionContextAccessor, ActionContextAccessor>();

            // Data
            services.AddDbContextFactory<SmartDbContext>((sp, b) =>
            {
                b.UseSqlite(ConnectionString);
                b.ReplaceService<IModelCacheKeyFactory, SmartModelCacheKeyFactory>();
                b.AddInterceptors(new HookInterceptor(sp, this));
                foreach (var source in sp.GetServices<IDbContextConfigurationSource<SmartDbContext>>())
                    source.Configure(sp, b);
            });
            services.AddScoped(sp => sp.GetRequiredService<IDbContextFactory<SmartDbContext>>().CreateDbContext());

            // Core services
            services.AddSingleton<IAsyncState, AsyncState>();
            services.AddSingleton<IEncryptor, Encryptor>();
            services.AddSingleton<ILocalizedEntityDescriptorProvider, LocalizedEntityDescriptorProvider>();
            services.AddScoped<ILanguageService, LanguageService>();
            services.AddScoped<ILocalizationService, LocalizationService>();
            services.AddScoped<ILocalizedEntityService, LocalizedEntityService>();
            services.AddScoped<ILocalizedEntityLoader, LocalizedEntityLoader>();
            services.AddScoped<ISettingService, SettingService>();
            services.AddSingleton<ISettingFactory, SettingFactory>();
            services.AddScoped<MultiStoreSettingHelper>();
            services.AddScoped<ICommonServices, CommonServices>();
            services.AddScoped<IWorkContext, WorkContext>();
            services.AddScoped<IStoreContext, StoreContext>();
            services.AddScoped<IUrlService, UrlService>();
            services.AddScoped<LinqCatalogSearchService>();
            services.AddScoped<ICatalogSearchService, CatalogSearchService>();
            services.AddScoped<ICookieConsentManager, CookieConsentManager>();
            services.AddScoped<IDeliveryTimeService, DeliveryTimeService>();
            services.AddScoped<IMeasureService, MeasureService>();
            services.AddScoped<ICurrencyService, CurrencyService>();
            services.AddScoped<IMenuStorage, MenuStorage>();
            services.AddScoped<IManufacturerService, ManufacturerService>();
            services.AddScoped<IShippingService, ShippingService>();
            services.AddScoped<IOrderService, OrderService>();
            services.AddScoped<IWidgetService, WidgetService>();
            services.AddScoped<ITaskStore, DbTaskStore>();
            services.AddScoped<TaskRunner>();
            services.AddScoped<Smartstore.Events.IEventPublisher, EventPublisher>();
            services.AddSingleton<Smartstore.Caching.ICacheManager, Smartstore.Caching.MemoryCacheManager>();
            services.AddScoped<Smartstore.Core.Search.Indexing.IIndexManager, Smartstore.Core.Search.Indexing.IndexManager>();
            services.AddScoped<Smartstore.Core.Search.Indexing.IIndexScopeManager, Smartstore.Core.Search.Indexing.IndexScopeManager>();
            services.AddScoped<Smartstore.Core.OutputCache.IDisplayControl, Smartstore.Core.OutputCache.DisplayControl>();
            services.AddScoped<IWidgetProvider, DefaultWidgetProvider>();
            services.AddScoped<Smartstore.Core.Content.Media.IMediaService, Smartstore.Core.Content.Media.MediaService>();
            services.AddScoped<Smartstore.Core.Catalog.Categories.ICategoryService, Smartstore.Core.Catalog.Categories.CategoryService>();
            services.AddScoped<Smartstore.Core.Catalog.Search.Modelling.ICatalogSearchQueryAliasMapper, Smartstore.Core.Catalog.Search.Modelling.CatalogSearchQueryAliasMapper>();
            services.AddScoped<Smartstore.Core.Catalog.Search.Modelling.ICatalogSearchQueryFactory, Smartstore.Core.Catalog.Search.Modelling.CatalogSearchQueryFactory>();
            services.AddScoped<Smartstore.Core.Catalog.Pricing.IPriceCalculationService, Smartstore.Core.Catalog.Pricing.PriceCalculationService>();
            services.AddScoped<Smartstore.Core.Common.Services.IGenericAttributeService, Smartstore.Core.Common.Services.GenericAttributeService>();
            services.AddScoped<IPermissionService, PermissionService>();
            services.AddScoped<IProductCloner, ProductCloner>();
            services.AddScoped(sp => sp.GetRequiredService<IUrlHelperFactory>().GetUrlHelper(sp.GetRequiredService<IActionContextAccessor>().ActionContext));

            // Every settings class resolves to its values for the current store
            foreach (var type in AllAssemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(ISettings).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
                services.AddScoped(type, sp => sp.GetRequiredService<ISettingFactory>().LoadSettings(type, sp.GetRequiredService<IStoreContext>().CurrentStoreIdIfMultiStoreMode));

            // Scheduled tasks of the modules
            foreach (var type in Modules.SelectMany(m => m.Assembly.GetTypes()).Where(t => typeof(ITask).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
                services.AddScoped(type);

            var mvc = services.AddControllersWithViews(o =>
            {
                o.ModelMetadataDetailsProviders.Add(new LocalizedDisplayMetadataProvider());
            });
            // Module views lie at /Views/{Controller}/{Action}.cshtml of the module assembly, also for admin area controllers
            services.Configure<Microsoft.AspNetCore.Mvc.Razor.RazorViewEngineOptions>(o => o.AreaViewLocationFormats.Add("/Views/{1}/{0}.cshtml"));
            foreach (var m in Modules)
            {
                foreach (var part in ApplicationPartFactory.GetApplicationPartFactory(m.Assembly).GetApplicationParts(m.Assembly))
                {
                    if (!mvc.PartManager.ApplicationParts.Any(p => p.GetType() == part.GetType() && p.Name == part.Name))
                        mvc.PartManager.ApplicationParts.Add(part);
                }
            }

            // Both modules register the licensing services (same types, own options); each module gets its own.
            var licensing = new Dictionary<Type, Dictionary<string, ServiceDescriptor>>();
            foreach (var starter in _starters)
            {
                var before = services.Count;
                starter.ConfigureServices(services, _appContext);
                starter.ConfigureMvc(mvc, services, _appContext);
                var module = Modules.First(m => m.Assembly == starter.GetType().Assembly).SystemName;
                foreach (var d in services.Skip(before).Where(d => d.ServiceType.Assembly == typeof(QUALARA.Licensing.QualaraLicenseOptions).Assembly && d.ImplementationFactory != null))
                    (licensing.TryGetValue(d.ServiceType, out var byModule) ? byModule : licensing[d.ServiceType] = new())[module] = d;
            }
            foreach (var (type, byModule) in licensing.Where(x => x.Value.Count > 1))
            {
                var fallback = services.Last(d => d.ServiceType == type);
                services.RemoveAll(type);
                services.AddScoped(type, sp => (byModule.GetValueOrDefault(sp.GetRequiredService<ModuleContext>().SystemName ?? "") ?? fallback).ImplementationFactory(sp));
            }
            services.AddScoped<ModuleContext>();
        }

        /// <summary>The module that the current request (its controller) or task belongs to.</summary>
        public class ModuleContext(ShopHost host, IHttpContextAccessor http)
        {
            private string _systemName;

            public string SystemName
            {
                get => _systemName ??= host.ModuleOf(http.HttpContext?.GetEndpoint()?.Metadata.GetMetadata<Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor>()?.ControllerTypeInfo);
                set => _systemName = value;
            }
        }

        public string ModuleOf(Type type) => type == null ? null : Modules.FirstOrDefault(m => m.Assembly == type.Assembly)?.SystemName;

        public void ConfigureContainer(ContainerBuilder builder)
        {
            foreach (var starter in _starters)
                starter.ConfigureContainer(builder, _appContext);
        }

        public Task InstallAsync(IServiceProvider services)
        {
            _appContext.Services = services;
            return new ShopInstaller(this, _appContext).RunAsync(services);
        }

        public void Configure(WebApplication app)
        {
            app.UseStaticFiles();
            foreach (var m in Modules.Where(m => Directory.Exists(Path.Combine(m.Path, "wwwroot"))))
            {
                app.UseStaticFiles(new StaticFileOptions
                {
                    FileProvider = new PhysicalFileProvider(Path.Combine(m.Path, "wwwroot")),
                    RequestPath = "/Modules/" + m.SystemName
                });
            }
            app.UseRouting();
            app.MapControllerRoute("Search", "search", new { controller = "Search", action = "Search" });
            app.MapControllerRoute("InstantSearch", "instantsearch", new { controller = "Search", action = "InstantSearch" });
            app.MapControllerRoute("areas", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
            app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
        }
    }

    /// <summary>The EF model differs while the host creates its own schema (without the modules' entities).</summary>
    public class SmartModelCacheKeyFactory : IModelCacheKeyFactory
    {
        public object Create(DbContext context, bool designTime) => (context.GetType(), SmartDbContext.IncludeModuleModels, designTime);
    }

    /// <summary>Resolves [LocalizedDisplay] names through the language resources.</summary>
    public class LocalizedDisplayMetadataProvider : IDisplayMetadataProvider
    {
        public void CreateDisplayMetadata(DisplayMetadataProviderContext context)
        {
            var attr = context.Attributes.OfType<LocalizedDisplayAttribute>().FirstOrDefault();
            var member = context.Key.PropertyInfo;
            if (attr == null || member == null) return;
            var key = attr.ResolveKey(member);
            context.DisplayMetadata.DisplayName = () =>
            {
                var http = new HttpContextAccessor().HttpContext;
                return http?.RequestServices.GetService<ILocalizationService>()?.GetResource(key) ?? key;
            };
        }
    }
}
