// Stand-in for the Smartstore host's MVC and media parts that modules plug into: module views also under
// ~/Modules/{SystemName}/Views/…, the host's view components (MenuViewComponent), the CustomProperties model binder
// (parts posted with a "__Type__" field and marked [CustomModelPart]), the tab strips of the admin edit pages and the
// media album registry (the IAlbumProvider classes of the modules).
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Razor.Compilation;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Smartstore.Core.Content.Media;
using Smartstore.Engine.Modularity;
using Smartstore.Events;
using Smartstore.Web.Modelling;
using Smartstore.Web.Rendering.Builders;
using Smartstore.Web.Rendering.Events;

namespace Smartstore.Web.Infrastructure
{
    public static class ModuleParts
    {
        public static void AddModuleParts(this IMvcBuilder mvc, IReadOnlyList<ModuleDescriptor> modules)
        {
            mvc.PartManager.FeatureProviders.Add(new HostFeatureProvider(modules));
            mvc.Services.Configure<MvcOptions>(o => o.ModelBinderProviders.Insert(0, new CustomPropertiesModelBinderProvider()));
            foreach (var type in modules.SelectMany(m => m.Assembly.GetTypes()).Where(t => typeof(IAlbumProvider).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
                mvc.Services.AddScoped(typeof(IAlbumProvider), type);
            mvc.Services.AddScoped<AlbumRegistry>();
        }

        /// <summary>Publishes <see cref="TabStripCreated"/> for an edit page; the view renders the tabs the modules added.</summary>
        public static async Task<IActionResult> TabStripViewAsync(this Controller controller, string tabStripName, EntityModelBase model)
        {
            var tabs = new TabFactory();
            await controller.HttpContext.RequestServices.GetRequiredService<IEventPublisher>().PublishAsync(new TabStripCreated(tabStripName, model, tabs));
            controller.ViewBag.Tabs = tabs.Tabs;
            return controller.View(model);
        }
    }

    /// <summary>Module views are found under their module path too; the host's view components live in the Smartstore library.</summary>
    public class HostFeatureProvider(IReadOnlyList<ModuleDescriptor> modules) : IApplicationFeatureProvider<ViewsFeature>, IApplicationFeatureProvider<ViewComponentFeature>
    {
        public void PopulateFeature(IEnumerable<ApplicationPart> parts, ViewsFeature feature)
        {
            foreach (var view in feature.ViewDescriptors.ToList())
            {
                var module = modules.FirstOrDefault(m => m.Assembly == view.Type?.Assembly);
                if (module != null)
                    feature.ViewDescriptors.Add(new CompiledViewDescriptor(view.Item) { RelativePath = $"/Modules/{module.SystemName}{view.RelativePath}" });
            }
        }

        public void PopulateFeature(IEnumerable<ApplicationPart> parts, ViewComponentFeature feature)
            => feature.ViewComponents.Add(typeof(Components.MenuViewComponent).GetTypeInfo());
    }

    public class CustomPropertiesModelBinderProvider : IModelBinderProvider
    {
        public IModelBinder GetBinder(ModelBinderProviderContext context)
            => context.Metadata.PropertyName == nameof(ModelBase.CustomProperties) && typeof(ModelBase).IsAssignableFrom(context.Metadata.ContainerType)
                ? new CustomPropertiesModelBinder() : null;
    }

    /// <summary>Binds CustomProperties[key] as the type its "__Type__" field names, if that type is a [CustomModelPart].</summary>
    public class CustomPropertiesModelBinder : IModelBinder
    {
        private const string TypeSuffix = "].__Type__";

        public async Task BindModelAsync(ModelBindingContext ctx)
        {
            var result = new Dictionary<string, object>();
            var request = ctx.HttpContext.Request;
            var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
            var prefix = ctx.ModelName + "[";
            foreach (var key in form?.Keys.Where(k => k.StartsWith(prefix) && k.EndsWith(TypeSuffix)).ToList() ?? new())
            {
                var name = key[prefix.Length..^TypeSuffix.Length];
                var type = Type.GetType(form[key].ToString(), false);
                if (type?.IsDefined(typeof(CustomModelPartAttribute)) != true) continue;
                var metadata = ctx.HttpContext.RequestServices.GetRequiredService<IModelMetadataProvider>().GetMetadataForType(type);
                var binder = ctx.HttpContext.RequestServices.GetRequiredService<IModelBinderFactory>()
                    .CreateBinder(new ModelBinderFactoryContext { Metadata = metadata, CacheToken = type });
                using (ctx.EnterNestedScope(metadata, name, $"{ctx.ModelName}[{name}]", null))
                {
                    await binder.BindModelAsync(ctx);
                    if (ctx.Result.IsModelSet) result[name] = ctx.Result.Model;
                }
            }
            ctx.Result = ModelBindingResult.Success(result);
        }
    }

    /// <summary>Stand-in for Smartstore's album registry and media tracker: the modules' albums, their tracked properties and tracks.</summary>
    public class AlbumRegistry(IEnumerable<IAlbumProvider> providers)
    {
        public IEnumerable<MediaAlbum> GetAllAlbums() => providers.SelectMany(p => p.GetAlbums());

        private IMediaTrackDetector Detector(string albumName) => providers.OfType<IMediaTrackDetector>().FirstOrDefault(d => d.MatchAlbum(albumName));

        public TrackedMediaPropertyTable GetTrackedProperties(string albumName)
        {
            var table = new TrackedMediaPropertyTable(albumName);
            Detector(albumName)?.ConfigureTracks(albumName, table);
            return table;
        }

        public async Task<List<MediaTrack>> DetectAllTracksAsync(string albumName, CancellationToken cancelToken = default)
        {
            var tracks = new List<MediaTrack>();
            if (Detector(albumName) is { } detector)
                await foreach (var track in detector.DetectAllTracksAsync(albumName, cancelToken))
                    tracks.Add(track);
            return tracks;
        }
    }
}
