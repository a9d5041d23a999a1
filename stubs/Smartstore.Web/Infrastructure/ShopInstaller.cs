// Stand-in for Smartstore's installer: on first start the schema, one store, English (master) and German, one
// currency and the admin; then each module not yet installed (its migrations, then Module.InstallAsync).
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Common;
using Smartstore.Core.Data;
using Smartstore.Core.Identity;
using Smartstore.Core.Localization;
using Smartstore.Core.Stores;
using Smartstore.Engine;
using Smartstore.Engine.Modularity;

namespace Smartstore.Web.Infrastructure
{
    public class ShopInstaller(ShopHost host, IApplicationContext appContext)
    {
        private string InstalledModulesFile => Path.Combine(appContext.AppDataDirectory, "InstalledModules.txt");

        public async Task RunAsync(IServiceProvider services)
        {
            await using (var scope = services.CreateAsyncScope())
            {
                var factory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<SmartDbContext>>();
                SmartDbContext.IncludeModuleModels = false;
                try
                {
                    await using var db = await factory.CreateDbContextAsync();
                    if (await db.Database.EnsureCreatedAsync())
                        await SeedAsync(db);
                }
                finally
                {
                    SmartDbContext.IncludeModuleModels = true;
                }
            }

            foreach (var module in host.Modules)
            {
                ModuleMigrator.MigrateUp(host.ConnectionString, module.Assembly);
                if (!InstalledModules().Contains(module.SystemName))
                    await InstallModuleAsync(services, module);
            }
        }

        public List<string> InstalledModules()
            => File.Exists(InstalledModulesFile) ? File.ReadAllLines(InstalledModulesFile).Where(x => x.Length > 0).ToList() : new();

        public async Task InstallModuleAsync(IServiceProvider services, ModuleDescriptor module)
        {
            await using var scope = services.CreateAsyncScope();
            var instance = CreateModule(scope.ServiceProvider, module);
            await instance.InstallAsync(new ModuleInstallationContext { ApplicationContext = appContext, ModuleDescriptor = module });
            File.WriteAllLines(InstalledModulesFile, InstalledModules().Append(module.SystemName).Distinct());
        }

        public async Task UninstallModuleAsync(IServiceProvider services, ModuleDescriptor module)
        {
            await using var scope = services.CreateAsyncScope();
            await CreateModule(scope.ServiceProvider, module).UninstallAsync();
            File.WriteAllLines(InstalledModulesFile, InstalledModules().Where(x => x != module.SystemName));
        }

        public static IModule CreateModule(IServiceProvider services, ModuleDescriptor module)
        {
            var instance = services.GetRequiredService<ShopHost>().InjectProperties((IModule)ActivatorUtilities.CreateInstance(services, module.ModuleType));
            instance.Descriptor = module;
            if (instance is ModuleBase mb) mb.Services = services;
            return instance;
        }

        private static async Task SeedAsync(SmartDbContext db)
        {
            var en = new Language { Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en", FlagImageFileName = "us.png", Published = true, DisplayOrder = 1 };
            var de = new Language { Name = "Deutsch", LanguageCulture = "de-DE", UniqueSeoCode = "de", FlagImageFileName = "de.png", Published = true, DisplayOrder = 2 };
            var eur = new Currency { Name = "Euro", CurrencyCode = "EUR", Rate = 1, Published = true, DisplayOrder = 1 };
            db.AddRange(en, de, eur);
            await db.SaveChangesAsync();

            db.Stores.Add(new Store { Name = "Demo Store", Url = "http://127.0.0.1:5000/", DefaultLanguageId = en.Id, DefaultCurrencyId = eur.Id });
            db.CustomerRoles.Add(new CustomerRole { Name = "Administrators", SystemName = SystemCustomerRoleNames.Administrators });
            db.Customers.Add(new Customer { CustomerGuid = Guid.NewGuid(), Username = "admin", Email = "admin@example.com", FirstName = "Shop", LastName = "Admin" });
            db.LocaleStringResources.AddRange(
                new LocaleStringResource { LanguageId = en.Id, ResourceName = "Admin.Configuration.Updated", ResourceValue = "The configuration has been updated." },
                new LocaleStringResource { LanguageId = de.Id, ResourceName = "Admin.Configuration.Updated", ResourceValue = "Die Konfiguration wurde aktualisiert." });
            await db.SaveChangesAsync();
        }
    }
}
