/*
 * Registers the translation module's services and the QUALARA licensing components in the
 * dependency container, but only for an installed application. Every registration is scoped.
 * License options are built for each scope from the saved TranslationSettings. The license client,
 * activation client, heartbeat and license service all take their values from that options object.
 * The state store instead takes its module name directly from Module.LicenseOptions. The license
 * service gets the current store's URL through a delegate, so the URL is looked up each time the
 * service calls it, not when the service is constructed.
 */
using QUALARA.Licensing;
using QUALARA.Licensing.Services;
using QUALARA.Licensing.Storage;
using QUALARA.TranslationService.Service;
using QUALARA.TranslationService.Settings;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Smartstore.Core.Configuration;
using Smartstore.Core.Data;
using Smartstore.Core.Security;
using Smartstore.Core.Stores;
using Smartstore.Engine;
using Smartstore.Engine.Builders;

namespace QUALARA.TranslationService
{
    internal class Startup : StarterBase
    {
        public override bool Matches(IApplicationContext appContext)
            => appContext.IsInstalled;

        public override void ConfigureServices(IServiceCollection services, IApplicationContext appContext)
        {
            services.AddScoped<ITranslationService, TranslationService>();
            services.AddScoped<IExternalDataService, ExternalDataService>();
            services.AddScoped<IPermissionProvider, DevToolsPermissionProvider>();

            // QUALARA Licensing
            services.AddScoped(sp =>
            {
                var opts = sp.GetRequiredService<QualaraLicenseOptions>();
                return new QualaraLicenseClient(opts.ModuleName, opts.ModuleVersion, opts.LicenseServerUrl);
            });
            // The state store's row names come from Module.LicenseOptions.ModuleName, not from the
            // resolved options, so the settings overrides cannot change which setting rows hold
            // the state.
            services.AddScoped<ILicenseStateStore>(sp => new Services.Licensing.SmartstoreLicenseStateStore(
                Module.LicenseOptions.ModuleName,
                sp.GetRequiredService<IDbContextFactory<SmartDbContext>>(),
                sp.GetRequiredService<IEncryptor>(),
                sp.GetRequiredService<IApplicationContext>()));

            // Resolve license options; blank admin overrides fall back to the Module values.
            services.AddScoped(sp =>
            {
                // Registration factories are synchronous, so the async settings load blocks here;
                // this runs once in each scope that resolves QualaraLicenseOptions.
                var settings = sp.GetRequiredService<ISettingFactory>().LoadSettingsAsync<TranslationSettings>().GetAwaiter().GetResult();

                // Name, version, trial and grace days always come from the module; only the server
                // URL and public key can be overridden. For example, a LicenseServerUrlOverride of
                // "  " counts as blank and falls back to Module.LicenseOptions.LicenseServerUrl.
                return new QualaraLicenseOptions
                {
                    ModuleName = Module.LicenseOptions.ModuleName,
                    ModuleVersion = Module.LicenseOptions.ModuleVersion,
                    TrialDays = Module.LicenseOptions.TrialDays,
                    GraceDays = Module.LicenseOptions.GraceDays,
                    LicenseServerUrl = !string.IsNullOrWhiteSpace(settings?.LicenseServerUrlOverride) ? settings.LicenseServerUrlOverride : Module.LicenseOptions.LicenseServerUrl,
                    PublicKey = !string.IsNullOrWhiteSpace(settings?.LicensePublicKeyOverride) ? settings.LicensePublicKeyOverride : Module.LicenseOptions.PublicKey,
                };
            });
            services.AddScoped(sp => new ActivationClient(sp.GetRequiredService<QualaraLicenseOptions>()));
            services.AddScoped(sp => new LicenseHeartbeat(sp.GetRequiredService<QualaraLicenseOptions>()));
            // The store URL delegate returns an empty string when there is no current store, so
            // the service never receives null from it.
            services.AddScoped<IQualaraLicenseService>(sp => new QualaraLicenseService(
                sp.GetRequiredService<QualaraLicenseOptions>(),
                sp.GetRequiredService<ILicenseStateStore>(),
                sp.GetRequiredService<ActivationClient>(),
                sp.GetRequiredService<QualaraLicenseClient>(),
                () => sp.GetRequiredService<IStoreContext>().CurrentStore?.Url ?? string.Empty,
                sp.GetRequiredService<LicenseHeartbeat>()));
        }
    }
}
