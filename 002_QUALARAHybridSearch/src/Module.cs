/*
 * Installs and removes the hybrid search module and builds its settings preset. On install it
 * saves a tuned settings preset, imports language resources and adds three scheduled tasks. Vector
 * search in the preset is switched on only when a BGE-M3 ONNX file is found under the content
 * root. On uninstall it deletes the settings, the resources and every task found by the same type
 * strings. The type constants are the only link between the tasks that install adds and the tasks
 * that uninstall removes.
 */
using QUALARA.HybridSearch.Configuration;
using QUALARA.Licensing;
using Smartstore.Engine.Modularity;
using Smartstore.Http;
using Smartstore.Scheduling;

namespace QUALARA.HybridSearch
{
    /// <summary>
    /// Hybrid search module with license support
    /// </summary>
    internal class Module : ModuleBase, IConfigurable
    {
        /// <summary>
        /// These are assembly-qualified type names. InstallTaskAsync and UninstallAsync both look
        /// tasks up by these exact strings, so if a task class is renamed or moved, this string
        /// must change with it.
        /// </summary>
        private const string IndexingTaskType = "QUALARA.HybridSearch.Tasks.IndexingTask, QUALARA.HybridSearch";
        private const string OrderIndexingTaskType = "QUALARA.HybridSearch.Tasks.OrderIndexingTask, QUALARA.HybridSearch";
        private const string VectorEmbeddingTaskType = "QUALARA.HybridSearch.Tasks.VectorEmbeddingTask, QUALARA.HybridSearch";

        /// <summary>
        /// The scheduler's task store, used only by install and uninstall.
        /// </summary>
        private readonly ITaskStore _taskStore;

        /// <summary>
        /// Module license options
        /// </summary>
        public static readonly QualaraLicenseOptions LicenseOptions = new()
        {
            ModuleName = "QUALARA.HybridSearch",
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
        /// Sends the admin to the Configure action of HybridSearchAdmin in the Admin area.
        /// </summary>
        public RouteInfo GetConfigurationRoute()
        {
            return new("Configure", "HybridSearchAdmin", new { area = "Admin" });
        }

        /// <summary>
        /// Whether the BGE-M3 ONNX model lies in one of its default locations below the content root.
        /// </summary>
        public static bool HasBgeM3ModelOnDisk(string contentRoot)
        {
            // The install context can give a null root through its ?. chain, so a blank root
            // counts as "no model" and the preset keeps vector search off.
            if (string.IsNullOrWhiteSpace(contentRoot))
            {
                return false;
            }

            var dirs = new[]
            {
                Path.Combine(contentRoot, "Modules", "QUALARA.HybridSearch", "App_Data", "Models", "bge-m3-onnx"),
                Path.Combine(contentRoot, "App_Data", "Models", "bge-m3-onnx")
            };

            // True as soon as one of the two directories exists and holds bge_m3_model.onnx or
            // model.onnx. The directories are checked in the order listed.
            return dirs.Any(dir => Directory.Exists(dir)
                && (File.Exists(Path.Combine(dir, "bge_m3_model.onnx")) || File.Exists(Path.Combine(dir, "model.onnx"))));
        }

        /// <summary>
        /// The tuned settings preset. With the BGE-M3 model on disk the local ONNX embedding
        /// stack is switched on (vector search in the local store); without it vector search stays off.
        /// </summary>
        public static HybridSearchSettings BuildTunedDefaults(bool hasBgeM3Model)
        {
            // This preset is a complete settings object saved as-is on install. Field boosts are
            // ranked name 10, sku 8, keywords 6, tags and manufacturers 3, short description and
            // categories 2, full description 1.
            var settings = new HybridSearchSettings
            {
                Enabled = true,
                Scopes = "Catalog,Order",
                HitsContainAllSearchedTerms = true,
                MinTermLength = 2,
                IsSpellCheckerActive = true,
                SpellCheckerMaxSuggestions = 5,
                EnableBoost = true,
                BoostName = 10,
                BoostSku = 8,
                BoostKeywords = 6,
                BoostTags = 3,
                BoostManufacturers = 3,
                BoostShortDescription = 2,
                BoostCategories = 2,
                BoostFullDescription = 1,
                DemoteUnavailableProducts = true,
                EnableCacheBoost = true,
                ForceMergeAfterRebuild = true,
                EmbeddingProvider = "onnx",
                OnnxExecutionProvider = "auto",
                VectorStoreProvider = "local",
                LowercaseEmbeddingText = true,
                CosineSimilarityThreshold = 0.5,
                VectorSearchTopN = 100,
                VectorSearchWeight = 1.0,
                EnableVectorSearch = false
            };

            // The preset already names onnx and local, so the model check really only changes
            // EnableVectorSearch. The two repeated assignments keep the provider pair explicit.
            if (hasBgeM3Model)
            {
                settings.EnableVectorSearch = true;
                settings.EmbeddingProvider = "onnx";
                settings.VectorStoreProvider = "local";
            }

            return settings;
        }

        public override async Task InstallAsync(ModuleInstallationContext context)
        {
            // Install settings
            await TrySaveSettingsAsync(BuildTunedDefaults(HasBgeM3ModelOnDisk(context.ApplicationContext?.ContentRoot?.Root)));

            // Language resources are imported after the settings have been saved.
            await ImportLanguageResourcesAsync();

            // Install the catalog, order and vector tasks (disabled until the admin turns them on)
            await InstallTaskAsync("HybridSearch.IndexingTask", IndexingTaskType, "0 */6 * * *");
            // Runs at minute 30 of every sixth hour, half an hour after the catalog task's minute
            // 0 on the same hours, so the two runs don't start together.
            await InstallTaskAsync("HybridSearch.OrderIndexingTask", OrderIndexingTaskType, "30 */6 * * *");
            // The vector embedding task runs once a day at 03:00.
            await InstallTaskAsync("HybridSearch.VectorEmbeddingTask", VectorEmbeddingTaskType, "0 3 * * *");

            await base.InstallAsync(context);
        }

        public override async Task UninstallAsync()
        {
            await DeleteSettingsAsync<HybridSearchSettings>();

            await DeleteLanguageResourcesAsync();

            // A null check per type lets uninstall pass over tasks that were never installed or
            // were already removed.
            foreach (var type in new[] { IndexingTaskType, OrderIndexingTaskType, VectorEmbeddingTaskType })
            {
                var task = await _taskStore.GetTaskByTypeAsync(type);
                if (task != null)
                {
                    await _taskStore.DeleteTaskAsync(task);
                }
            }

            await base.UninstallAsync();
        }

        private async Task InstallTaskAsync(string name, string type, string cronExpression)
        {
            // A task is inserted only if none of that type exists, so reinstalling keeps an
            // existing schedule and Enabled flag. New tasks start disabled.
            if (await _taskStore.GetTaskByTypeAsync(type) == null)
            {
                await _taskStore.InsertTaskAsync(new TaskDescriptor
                {
                    Name = name,
                    CronExpression = cronExpression,
                    Type = type,
                    Enabled = false,
                    StopOnError = false,
                    IsHidden = false
                });
            }
        }
    }
}
