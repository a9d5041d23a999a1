/*
 * Persists pending index changes per scope in the HybridSearch_IndexBacklog table and returns them
 * in insertion order. Each entry carries a stable hash of scope, entity and operation. AddAsync
 * uses the hash to skip duplicates within a batch and against stored rows, and RemoveAsync
 * recomputes it to delete matching rows, so both rely on ComputeHash giving the same number on
 * every run.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using QUALARA.HybridSearch.Domain;
using Smartstore.Core.Data;
using Smartstore.Core.Search.Indexing;

namespace QUALARA.HybridSearch.Services.Indexing
{
    /// <summary>
    /// Keeps the index backlog (entities changed since the last indexing) in the table HybridSearch_IndexBacklog.
    /// </summary>
    public class LuceneIndexBacklogService : IIndexBacklogService
    {
        private readonly SmartDbContext _db;

        public LuceneIndexBacklogService(SmartDbContext db)
        {
            _db = db;
        }

        public async Task<int> AddAsync(IEnumerable<IndexBacklogItem> items, CancellationToken cancelToken = default)
        {
            // Null items, entity id 0 and empty scopes are dropped; DistinctBy on the hash folds
            // repeats within the call, so two identical updates yield one entry.
            var entries = (items ?? [])
                .Where(x => x != null && x.EntityId != 0 && !string.IsNullOrEmpty(x.Scope))
                .Select(x => new IndexBacklogEntry
                {
                    Scope = x.Scope,
                    EntityId = x.EntityId,
                    Operation = (int)x.OperationType,
                    HashCode = ComputeHash(x),
                    CreatedOnUtc = DateTime.UtcNow
                })
                .DistinctBy(x => x.HashCode)
                .ToList();

            if (entries.Count == 0)
            {
                return 0;
            }

            // Reads which hashes are already stored, so that a change queued earlier is not
            // inserted again.
            var hashes = entries.Select(x => x.HashCode).ToArray();
            var existing = await _db.HybridSearchIndexBacklogs()
                .Where(x => hashes.Contains(x.HashCode))
                .Select(x => x.HashCode)
                .ToListAsync(cancelToken);

            var added = entries.Where(x => !existing.Contains(x.HashCode)).ToList();
            if (added.Count > 0)
            {
                _db.HybridSearchIndexBacklogs().AddRange(added);
                await _db.SaveChangesAsync(cancelToken);
            }

            // Counts only the rows actually inserted: 3 valid items of which 1 is already stored
            // return 2.
            return added.Count;
        }

        public async Task<IList<IndexBacklogItem>> GetBacklogAsync(string scope, int take = int.MaxValue, CancellationToken cancelToken = default)
        {
            // Ordering by Id returns the oldest changes first, and take limits the batch; with the
            // default of int.MaxValue the whole scope is read.
            var entries = await _db.HybridSearchIndexBacklogs()
                .AsNoTracking()
                .Where(x => x.Scope == scope)
                .OrderBy(x => x.Id)
                .Take(take)
                .ToListAsync(cancelToken);

            return entries
                .Select(x => new IndexBacklogItem(x.Scope, x.EntityId, (IndexOperationType)x.Operation))
                .ToList();
        }

        public async Task<int> RemoveAsync(IEnumerable<IndexBacklogItem> items, CancellationToken cancelToken = default)
        {
            var hashes = (items ?? []).Select(ComputeHash).ToArray();
            if (hashes.Length == 0)
            {
                return 0;
            }

            // ExecuteDeleteAsync deletes in the database without loading entities and returns the
            // number of rows removed.
            return await _db.HybridSearchIndexBacklogs()
                .Where(x => hashes.Contains(x.HashCode))
                .ExecuteDeleteAsync(cancelToken);
        }

        /// <summary>Removes the whole backlog of a scope (after its index was built).</summary>
        public Task<int> PurgeAsync(string scope, CancellationToken cancelToken = default)
        {
            return _db.HybridSearchIndexBacklogs()
                .Where(x => x.Scope == scope)
                .ExecuteDeleteAsync(cancelToken);
        }

        /// <summary>FNV-1a over "scope|entityId|operation": the same across processes and runs.</summary>
        private static int ComputeHash(IndexBacklogItem item)
        {
            unchecked
            {
                // 2166136261 is a uint literal, so unchecked arithmetic wraps modulo 2^32; the
                // final cast to int keeps the bits, so the hash can be negative.
                var hash = 2166136261;
                // For scope "Catalog", entity 42 and an operation whose int value is 1, the bytes
                // of "Catalog|42|1" are hashed.
                foreach (var b in Encoding.UTF8.GetBytes($"{item.Scope}|{item.EntityId}|{(int)item.OperationType}"))
                {
                    hash = (hash ^ b) * 16777619;
                }
                return (int)hash;
            }
        }
    }
}
