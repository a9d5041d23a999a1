/*
 * Sets up and tears down the translation module in the host. On install it saves default
 * translation settings, imports language resources and adds two scheduled translation tasks, each
 * disabled, and only if no task with that type is already stored. Uninstall removes the settings,
 * the resources and whichever of the tasks exist, then defers to the base class. A separate
 * permission provider publishes the DevToolsPermissions names and gives DevToolsPermissions.Self
 * to administrators by default.
 */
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
    /// <summary>
    /// Both InstallAsync and UninstallAsync find tasks by their assembly-qualified type string, so
    /// these strings must match the Type values written at install.
    /// </summary>
    private readonly ITaskStore _taskStore;

    /// <summary>
    /// Starts as the null logger, so the property is usable even if nothing assigns it.
    /// </summary>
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

    /// <summary>
    /// Opens the Configure action of the Translation controller in the Admin area.
    /// </summary>
    public RouteInfo GetConfigurationRoute()
    {
        return new("Configure", "Translation", new { area = "Admin" });
    }

    public override async Task InstallAsync(ModuleInstallationContext context)
    {
        // Install settings
        await TrySaveSettingsAsync(new TranslationSettings
        {
            DeepLInstructions = TranslationDefaults.DeepLInstructions,
            // Some Language Codes are not supported by DeepL yet
            DeepLInstructionsExcludedLanguages = TranslationDefaults.DeepLInstructionsExcludedLanguages,
            // Translate language resources and localized entities with HTML Encoded content
            HtmlDecodeTranslation = true,
            // When translating Word HTML, this setting decides whether to sanitize the HTML to make it cleaner.
            SanitizeWordHtmlBeforeTranslation = true,
            // Ignore tags in HTML content
            HtmlContentIgnoreTags = TranslationDefaults.HtmlContentIgnoreTags,
        });

        // Resources are imported after the settings and before the tasks are created.
        await ImportLanguageResourcesAsync();

        // Install Translation UI Import Task
        if (await _taskStore.GetTaskByTypeAsync("QUALARA.TranslationService.UiTranslationTask, QUALARA.TranslationService") == null)
        {
            // Inserted only when the type lookup returned null, so a reinstall adds no duplicate.
            // Enabled is false, so the task stays idle until switched on. The cron expression
            // means daily at 01:00.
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
            // Uses the same daily 01:00 schedule as the UI task, so once both are enabled they
            // start at the same time.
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

        // The base install runs only after every step above has finished.
        await base.InstallAsync(context);
    }

    public override async Task UninstallAsync()
    {
        await DeleteSettingsAsync<TranslationSettings>();

        await DeleteLanguageResourcesAsync();

        // Uninstall Content Translation Task
        var contentTask = await _taskStore.GetTaskByTypeAsync("QUALARA.TranslationService.ContentTranslationTask, QUALARA.TranslationService");
        // The null check lets uninstall go on when the task was already deleted or never created.
        if (contentTask != null)
        {
            await _taskStore.DeleteTaskAsync(contentTask);
        }

        // Uninstall Translation UI Import Task
        var uiTask = await _taskStore.GetTaskByTypeAsync("QUALARA.TranslationService.UiTranslationTask, QUALARA.TranslationService");
        if (uiTask != null)
        {
            await _taskStore.DeleteTaskAsync(uiTask);
        }
    
        // The base uninstall runs last, after this module's own data is removed.
        await base.UninstallAsync();
    }
}

internal class DevToolsPermissionProvider : IPermissionProvider
{
	public IEnumerable<PermissionRecord> GetPermissions()
    {
        // Each name from PermissionHelper becomes a record with only SystemName set.
        return PermissionHelper.GetPermissions(typeof(DevToolsPermissions)).Select(x => new PermissionRecord
        {
            SystemName = x
        });
    }

    public IEnumerable<DefaultPermissionRecord> GetDefaultPermissions()
    {
        // Only the Administrators role gets a default, and only the Self permission.
        return new[]
        {
            new DefaultPermissionRecord
            {
                CustomerRoleSystemName = SystemCustomerRoleNames.Administrators,
                PermissionRecords = new[]
                {
                    new PermissionRecord { SystemName = DevToolsPermissions.Self }
                }
            }
        };
    }
}
