using QUALARA.Licensing;
using QUALARA.TranslationService.Settings;
using Smartstore.Core.Data;
using Smartstore.Core.Identity;
using Smartstore.Core.Security;
using Smartstore.Engine.Modularity;
using Smartstore.Http;
using Smartstore.Scheduling;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace QUALARA.TranslationService;

/// <summary>
/// Translation service module with license support
/// </summary>
internal class Module : ModuleBase, IConfigurable
{
    private readonly ITaskStore _taskStore;

    public ILogger Logger { get; set; } = NullLogger.Instance;

    /// <summary>
    /// Module license options
    /// </summary>
    public static readonly QualaraLicenseOptions LicenseOptions = new()
    {
        ModuleName = "QUALARA.TranslationService",
        ModuleVersion = "1.0",
        TrialDays = 0,
        GraceDays = 14,
        LicenseServerUrl = "https://licensing.example"
    };

    public Module(ITaskStore taskStore)
    {
        _taskStore = taskStore;
    }

    public RouteInfo GetConfigurationRoute()
    {
        return new("Configure", "Translation", new { area = "Admin" });
    }

    public override async Task InstallAsync(ModuleInstallationContext context)
    {
        // Install settings
        await TrySaveSettingsAsync(new TranslationSettings
        {
            DeepLInstructions = "Do not convert units. Keep measurements exactly as written (e.g., '186 mm' must stay '186 mm'); translate the html tag '<br>' always to upper case",
            // Some Language Codes are not supported by DeepL yet
            DeepLInstructionsExcludedLanguages = "nb,uk",
            // Translate language resources and localized entities with HTML Encoded content
            HtmlDecodeTranslation = true,
            // When translating Word HTML, this setting decides whether to sanitize the HTML to make it cleaner.
            SanitizeWordHtmlBeforeTranslation = true,
            // Ignore tags in HTML content
            HtmlContentIgnoreTags = "<br><br>;<br><br><br>",
        });

        await ImportLanguageResourcesAsync();

        // Install Translation UI Import Task
        if (await _taskStore.GetTaskByTypeAsync("QUALARA.TranslationService.UiTranslationTask, QUALARA.TranslationService") == null)
        {
            await _taskStore.InsertTaskAsync(new TaskDescriptor
            {
                Name = "Translation.UiTranslationTask",
                CronExpression = "0 1 * * *",
                Type = "QUALARA.TranslationService.UiTranslationTask, QUALARA.TranslationService",
                Enabled = false,
                StopOnError = false,
                IsHidden = false
            });
        }

        // Install Content Translation Task
        if (await _taskStore.GetTaskByTypeAsync("QUALARA.TranslationService.ContentTranslationTask, QUALARA.TranslationService") == null)
        {
            await _taskStore.InsertTaskAsync(new TaskDescriptor
            {
                Name = "Translation.ContentTranslationTask",
                CronExpression = "0 1 * * *",
                Type = "QUALARA.TranslationService.ContentTranslationTask, QUALARA.TranslationService",
                Enabled = false,
                StopOnError = false,
                IsHidden = false
            });
        }

        await base.InstallAsync(context);
    }

    public override async Task UninstallAsync()
    {
        await DeleteSettingsAsync<TranslationSettings>();

        await DeleteLanguageResourcesAsync();

        // Uninstall Content Translation Task
        var task2 = await _taskStore.GetTaskByTypeAsync("QUALARA.TranslationService.ContentTranslationTask, QUALARA.TranslationService");
        if (task2 != null)
        {
            await _taskStore.DeleteTaskAsync(task2);
        }

        // Uninstall Translation UI Import Task
        var task1 = await _taskStore.GetTaskByTypeAsync("QUALARA.TranslationService.UiTranslationTask, QUALARA.TranslationService");
        if (task1 != null)
        {
            await _taskStore.DeleteTaskAsync(task1);
        }
    
        await base.UninstallAsync();
    }
}

internal class DevToolsPermissionProvider : IPermissionProvider
{
	public IEnumerable<PermissionRecord> GetPermissions()
    {
        return PermissionHelper.GetPermissions(typeof(DevToolsPermissions)).Select(x => new PermissionRecord
        {
            SystemName = x
        });
    }

    public IEnumerable<DefaultPermissionRecord> GetDefaultPermissions()
    {
        return new[]
        {
            new DefaultPermissionRecord
            {
                CustomerRoleSystemName = SystemCustomerRoleNames.Administrators,
                PermissionRecords = new[]
                {
                    new PermissionRecord { SystemName = "devtools" }
                }
            }
        };
    }
}
