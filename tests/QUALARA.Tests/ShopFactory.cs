/*
 * Hosts the shop in-process for tests and sets its AppDataPath setting to a new temporary folder
 * for each factory, so every instance starts on its own data. An optional service hook is applied
 * in ConfigureWebHost. Run gives callers a new DI scope and blocks until their async work ends.
 * The assembly attribute turns off parallel test runs across the assembly.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace QUALARA.Tests
{
    /// <summary>Starts the shop in-process on its own App_Data folder; the first start installs shop and modules.</summary>
    public class ShopFactory : WebApplicationFactory<Program>
    {
        /// <summary>
        /// The "N" GUID format has no dashes, so each factory gets a distinct, plain folder name.
        /// </summary>
        public string AppData { get; } = Path.Combine(Path.GetTempPath(), "qualara-tests", Guid.NewGuid().ToString("N"));

        public Action<IServiceCollection> TestServices { get; init; }

        protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder)
        {
            builder.UseSetting("AppDataPath", AppData);
            if (TestServices != null)
                builder.ConfigureServices(TestServices);
        }

        /// <summary>
        /// Redirects are not followed, so tests can assert the Redirect status directly.
        /// </summary>
        public HttpClient Client() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        public T Run<T>(Func<IServiceProvider, Task<T>> fn)
        {
            // A new scope for each call gives fresh scoped services, which are disposed when Run
            // returns.
            using var scope = base.Services.CreateScope();
            return fn(scope.ServiceProvider).GetAwaiter().GetResult();
        }

        /// <summary>Loads the settings, changes them and saves them, as the Configure page does.</summary>
        public void ChangeSettings<TSettings>(Action<TSettings> change) where TSettings : Smartstore.Core.Configuration.ISettings, new()
            => Run(async sp =>
            {
                var factory = sp.GetRequiredService<Smartstore.Core.Configuration.ISettingFactory>();
                var settings = await factory.LoadSettingsAsync<TSettings>();
                change(settings);
                // The save result is returned only so the lambda fits Run's Task<T>;
                // ChangeSettings discards it.
                return await factory.SaveSettingsAsync(settings);
            });
    }
}
