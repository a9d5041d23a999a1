/*
 * Runs as a scheduled task that builds the "Catalog" search index by passing a command string to
 * the indexing service. The command comes from settings by default, and a run can replace it
 * through its "IndexingCommand" parameter.
 */
using System.Threading;
using System.Threading.Tasks;
using QUALARA.HybridSearch.Configuration;
using Smartstore.Core.Search.Indexing;
using Smartstore.Scheduling;

namespace QUALARA.HybridSearch.Tasks
{
    /// <summary>
    /// Custom Indexing Task for Catalog (Products).
    /// </summary>
    public partial class IndexingTask : ITask
    {
        private readonly HybridSearchSettings _settings;
        private readonly IIndexingService _indexingService;

        public IndexingTask(IIndexingService indexingService, HybridSearchSettings settings)
        {
            _indexingService = indexingService;
            _settings = settings;
        }

        public async Task Run(TaskExecutionContext ctx, CancellationToken cancelToken = default)
        {
            // Default command: "rebuild" when AlwaysRebuildIndex is true, otherwise "update".
            var command = _settings.AlwaysRebuildIndex ? "rebuild" : "update";
            // A supplied parameter replaces the default as given, with no check of its value. If
            // Parameters is null or lacks the key, the settings default is used.
            if (ctx.Parameters != null && ctx.Parameters.TryGetValue("IndexingCommand", out var param))
            {
                command = param;
            }
            
            // Use the specific "Catalog" index name
            await _indexingService.BuildIndexAsync("Catalog", ctx, command, cancelToken);
        }
    }
}
