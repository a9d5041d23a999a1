// Stand-in for Smartstore's engine (Smartstore.Engine, Smartstore.Engine.Modularity, Smartstore.Engine.Builders,
// Smartstore.Http): the application context, starters, the module base with its install helpers, scheduling and
// the security types the modules name.
using System.Reflection;
using System.Xml.Linq;
using Autofac;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Smartstore.Core.Configuration;
using Smartstore.Core.Data;
using Smartstore.Core.Localization;

namespace Smartstore.Engine
{
    public interface IApplicationContext
    {
        bool IsInstalled { get; }
        Smartstore.IO.IFileSystem ContentRoot { get; }
        Smartstore.IO.IFileSystem TenantRoot { get; }
        string AppDataDirectory { get; }
        string TenantDirectory { get; }
        IConfiguration Configuration { get; }
        IWebHostEnvironment HostEnvironment { get; }
        IServiceProvider Services { get; }
        IFileProvider ContentRootProvider { get; }
        Smartstore.Engine.Modularity.IModuleCatalog ModuleCatalog { get; }
    }

    /// <summary>The running application, for code that has no container at hand (entities).</summary>
    public static class EngineContext
    {
        public static IApplicationContext Current { get; set; }
    }

    public class ApplicationContext : IApplicationContext
    {
        public bool IsInstalled { get; set; }
        public Smartstore.IO.LocalFileSystem ContentRoot { get; init; }
        Smartstore.IO.IFileSystem IApplicationContext.ContentRoot => ContentRoot;
        public Smartstore.IO.IFileSystem TenantRoot => new Smartstore.IO.LocalFileSystem(TenantDirectory);
        public string AppDataDirectory { get; init; }
        public string TenantDirectory => Path.Combine(AppDataDirectory, "Tenants", "Default");
        public IConfiguration Configuration { get; init; }
        public IWebHostEnvironment HostEnvironment { get; init; }
        public IServiceProvider Services { get; set; }
        public IFileProvider ContentRootProvider => new PhysicalFileProvider(ContentRoot.Root);
        public Smartstore.Engine.Modularity.IModuleCatalog ModuleCatalog { get; set; }
    }
}

namespace Smartstore.Engine.Builders
{
    using Smartstore.Engine;

    /// <summary>Base of the classes that configure the services of a module at start.</summary>
    public abstract class StarterBase
    {
        public virtual int Order => 0;
        public virtual bool Matches(IApplicationContext appContext) => true;
        public virtual void ConfigureServices(IServiceCollection services, IApplicationContext appContext) { }
        public virtual void ConfigureContainer(ContainerBuilder builder, IApplicationContext appContext) { }
        public virtual void ConfigureMvc(Microsoft.Extensions.DependencyInjection.IMvcBuilder mvcBuilder, IServiceCollection services, IApplicationContext appContext) { }
    }
}

namespace Smartstore.Http
{
    public class RouteInfo
    {
        public RouteInfo(string action, string controller, object routeValues)
        {
            Action = action;
            Controller = controller;
            RouteValues = new Microsoft.AspNetCore.Routing.RouteValueDictionary(routeValues);
        }
        public string Action { get; }
        public string Controller { get; }
        public Microsoft.AspNetCore.Routing.RouteValueDictionary RouteValues { get; }
    }
}

namespace Smartstore.Engine.Modularity
{
    using Smartstore.Engine;
    using Smartstore.Http;

    public interface IModuleCatalog
    {
        bool HasModule(string systemName);
    }

    public class ModuleCatalog(IEnumerable<string> systemNames) : IModuleCatalog
    {
        public bool HasModule(string systemName) => systemNames.Contains(systemName, StringComparer.OrdinalIgnoreCase);
    }

    public interface IConfigurable
    {
        RouteInfo GetConfigurationRoute();
    }

    public class ModuleDescriptor
    {
        public string SystemName { get; init; }
        public string FriendlyName { get; init; }
        public string Version { get; init; }
        public string Path { get; init; }
        public Assembly Assembly { get; init; }
        public Type ModuleType { get; init; }
    }

    public class ModuleInstallationContext
    {
        public IApplicationContext ApplicationContext { get; init; }
        public ModuleDescriptor ModuleDescriptor { get; init; }
        public string Culture { get; init; } = "en-US";
        public bool SeedSampleData { get; init; }
        public Microsoft.Extensions.Logging.ILogger Logger { get; init; }
    }

    public interface IModule
    {
        ModuleDescriptor Descriptor { get; set; }
        Task InstallAsync(ModuleInstallationContext context);
        Task UninstallAsync();
    }

    /// <summary>Base class of a module: settings and language resources install helpers.</summary>
    public abstract class ModuleBase : IModule
    {
        public ModuleDescriptor Descriptor { get; set; }

        /// <summary>Set by the host before install/uninstall.</summary>
        public IServiceProvider Services { get; set; }

        public virtual Task InstallAsync(ModuleInstallationContext context) => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;

        protected async Task TrySaveSettingsAsync<T>(T settings) where T : ISettings, new()
        {
            var settingService = Services.GetRequiredService<ISettingService>();
            var factory = Services.GetRequiredService<ISettingFactory>();
            if (!await settingService.SettingExistsAsync(typeof(T).Name + "." + typeof(T).GetProperties()[0].Name))
                await factory.SaveSettingsAsync(settings);
        }

        protected Task TrySaveSettingsAsync<T>() where T : ISettings, new() => TrySaveSettingsAsync(new T());

        protected Task DeleteSettingsAsync<T>() where T : ISettings, new()
            => Services.GetRequiredService<ISettingService>().RemoveSettingsAsync(typeof(T).Name + ".");

        /// <summary>Imports Localization/resources.{culture}.xml of the module into each language it has a file for.</summary>
        protected async Task ImportLanguageResourcesAsync()
        {
            var db = Services.GetRequiredService<SmartDbContext>();
            var localization = Services.GetRequiredService<ILocalizationService>();
            var dir = System.IO.Path.Combine(Descriptor.Path, "Localization");
            if (!Directory.Exists(dir)) return;
            var languages = await db.Languages.AsNoTracking().ToListAsync();
            foreach (var lang in languages)
            {
                var file = System.IO.Path.Combine(dir, $"resources.{lang.LanguageCulture.ToLowerInvariant()}.xml");
                if (!File.Exists(file))
                    file = Directory.GetFiles(dir, $"resources.{lang.UniqueSeoCode}-*.xml").FirstOrDefault();
                if (file == null) continue;
                await localization.ImportResourcesFromXmlAsync(lang, XDocument.Load(file));
            }
        }

        /// <summary>Deletes the resources the module's files hold.</summary>
        protected async Task DeleteLanguageResourcesAsync()
        {
            var db = Services.GetRequiredService<SmartDbContext>();
            var dir = System.IO.Path.Combine(Descriptor.Path, "Localization");
            if (!Directory.Exists(dir)) return;
            var names = Directory.GetFiles(dir, "resources.*.xml")
                .SelectMany(f => XDocument.Load(f).Root.Elements("LocaleResource").Select(e => e.Attribute("Name")?.Value))
                .Where(n => n != null).Distinct().ToList();
            await db.LocaleStringResources.Where(x => names.Contains(x.ResourceName)).ExecuteDeleteAsync();
        }
    }
}

namespace Smartstore.Scheduling
{
    public interface ITaskStore
    {
        Task<TaskDescriptor> GetTaskByIdAsync(int taskId);
        Task<TaskDescriptor> GetTaskByTypeAsync(string type);
        Task<List<TaskDescriptor>> GetAllTasksAsync(bool includeDisabled = false);
        Task InsertTaskAsync(TaskDescriptor task);
        Task UpdateTaskAsync(TaskDescriptor task);
        Task DeleteTaskAsync(TaskDescriptor task);
    }

    public class DbTaskStore(SmartDbContext db) : ITaskStore
    {
        public Task<TaskDescriptor> GetTaskByIdAsync(int taskId) => db.TaskDescriptors.FirstOrDefaultAsync(x => x.Id == taskId);
        public Task<TaskDescriptor> GetTaskByTypeAsync(string type) => db.TaskDescriptors.FirstOrDefaultAsync(x => x.Type == type);
        public Task<List<TaskDescriptor>> GetAllTasksAsync(bool includeDisabled = false)
            => db.TaskDescriptors.Where(x => includeDisabled || x.Enabled).OrderBy(x => x.Name).ToListAsync();
        public async Task InsertTaskAsync(TaskDescriptor task) { db.TaskDescriptors.Add(task); await db.SaveChangesAsync(); }
        public async Task UpdateTaskAsync(TaskDescriptor task) { db.TaskDescriptors.Update(task); await db.SaveChangesAsync(); }
        public async Task DeleteTaskAsync(TaskDescriptor task) { db.TaskDescriptors.Remove(task); await db.SaveChangesAsync(); }
    }

    public class TaskExecutionContext
    {
        public TaskExecutionContext(ITaskStore taskStore, TaskDescriptor task, IServiceProvider services)
        {
            TaskStore = taskStore;
            ExecutionInfo = task;
            Services = services;
        }
        public ITaskStore TaskStore { get; }
        public TaskDescriptor ExecutionInfo { get; }
        public IServiceProvider Services { get; }
        public IDictionary<string, string> Parameters { get; } = new Dictionary<string, string>();
        /// <summary>
        /// This stub stores neither progress nor message and persists nothing, whereas Smartstore
        /// writes both onto the task's execution info.
        /// </summary>
        public Task SetProgressAsync(int? progress, string message, bool immediately = false) => Task.CompletedTask;

        /// <summary>Progress of the run: <paramref name="value"/> of <paramref name="maximum"/>, with a message.</summary>
        public void SetProgress(int value, int maximum, string message)
        {
            ProgressPercent = maximum > 0 ? Math.Clamp((int)(value * 100L / maximum), 0, 100) : null;
            ProgressMessage = message;
        }

        public int? ProgressPercent { get; private set; }
        public string ProgressMessage { get; private set; }
    }

    public interface ITask
    {
        Task Run(TaskExecutionContext ctx, CancellationToken cancelToken = default);
    }
}

namespace Smartstore.Core.Security
{
    public class PermissionRecord
    {
        public int Id { get; set; }
        public string SystemName { get; set; }
    }

    public class DefaultPermissionRecord
    {
        public string CustomerRoleSystemName { get; set; }
        public IEnumerable<PermissionRecord> PermissionRecords { get; set; }
    }

    public interface IPermissionProvider
    {
        IEnumerable<PermissionRecord> GetPermissions();
        IEnumerable<DefaultPermissionRecord> GetDefaultPermissions();
    }

    public static class PermissionHelper
    {
        /// <summary>The string constants of a permission class.</summary>
        public static IEnumerable<string> GetPermissions(Type type)
            => type.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                .Where(f => f.IsLiteral && f.FieldType == typeof(string))
                .Select(f => (string)f.GetRawConstantValue());
    }

    public interface IEncryptor
    {
        string EncryptText(string plainText);
        string DecryptText(string cipherText);
    }

    /// <summary>Encrypts with AES under the key of the host's configuration (EncryptionKey).</summary>
    public class Encryptor(IConfiguration configuration) : IEncryptor
    {
        private byte[] Key => System.Security.Cryptography.SHA256.HashData((configuration["EncryptionKey"] ?? "smartstore-host").GetBytes());

        public string EncryptText(string plainText)
        {
            if (plainText.IsNullOrEmpty()) return plainText;
            using var aes = System.Security.Cryptography.Aes.Create();
            aes.Key = Key;
            var cipher = aes.EncryptCbc(plainText.GetBytes(), aes.IV);
            return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        }

        public string DecryptText(string cipherText)
        {
            if (cipherText.IsNullOrEmpty()) return cipherText;
            var all = Convert.FromBase64String(cipherText);
            using var aes = System.Security.Cryptography.Aes.Create();
            aes.Key = Key;
            return System.Text.Encoding.UTF8.GetString(aes.DecryptCbc(all[16..], all[..16]));
        }
    }
}
