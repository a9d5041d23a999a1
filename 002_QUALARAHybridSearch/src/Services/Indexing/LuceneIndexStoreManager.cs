/*
 * Keeps one LuceneIndexStore per scope name for the lifetime of this manager, shared by every
 * caller. GetOrCreateStore builds a scope's store on first request and reuses it afterwards.
 * GetStore only looks up and never creates, so it returns null until some caller has created that
 * scope.
 */
namespace QUALARA.HybridSearch.Services.Indexing;

using System.Collections.Concurrent;
using QUALARA.HybridSearch.Configuration;
using Microsoft.Extensions.Logging;

public partial class LuceneIndexStoreManager
{
    private readonly HybridSearchSettings _settings;
    private readonly ConcurrentDictionary<string, LuceneIndexStore> _stores = new();
    private readonly ILogger<LuceneIndexStoreManager> _logger;

    public LuceneIndexStoreManager(HybridSearchSettings settings, ILogger<LuceneIndexStoreManager> logger)
    {
        _settings = settings;
        _logger = logger;
    }

    public LuceneIndexStore GetOrCreateStore(string scope, string indexPath)
    {
        // indexPath is used only when the scope is first seen; later calls with a different path
        // get the store built with the first path.
        return _stores.GetOrAdd(scope, _ =>
        {
            _logger.LogInformation("HybridSearch: Creating singleton LuceneIndexStore for scope '{Scope}' at '{Path}'.", scope, indexPath);
            return new LuceneIndexStore(indexPath, scope, _settings, _logger);
        });
    }

    /// <summary>
    /// Gets an existing store for a scope, or null if no store exists.
    /// </summary>
    public LuceneIndexStore GetStore(string scope)
    {
        _stores.TryGetValue(scope, out var store);
        return store;
    }
}
