/*
 * Keeps output cache entries in process memory, keyed case-insensitively, with two side indexes
 * that map each tag and each route key to the cache keys stored under it. SetAsync writes the
 * entry and then registers its key in both indexes; each removal path (expiry found on read,
 * explicit removal, route, prefix or tag invalidation) takes the key out of the cache first and
 * then strips it from the indexes. Expired entries are not swept: GetAsync drops them lazily,
 * while listing and counting just skip them. Per-key locks are semaphores held in memory, so they
 * coordinate callers inside this process only.
 */
using System.Collections.Concurrent;
using System.Linq;
using QUALARA.HybridSearch.Configuration;
using Microsoft.Extensions.Logging;
using Smartstore.Collections;
using Smartstore.Core.OutputCache;
using Smartstore.Threading;

namespace QUALARA.HybridSearch.Services.OutputCache
{
    // ============================================================
    // MemoryOutputCacheProvider
    // ============================================================
    public partial class MemoryOutputCacheProvider : IOutputCacheProvider
    {
        private readonly HybridSearchSettings _settings;
        /// <summary>
        /// Case-insensitive keys, so "Home" and "home" address the same entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, OutputCacheItem> _cache = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, HashSet<string>> _tagIndex = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, HashSet<string>> _routeIndex = new(StringComparer.OrdinalIgnoreCase);
        private readonly ILogger<MemoryOutputCacheProvider> _logger;
        /// <summary>
        /// Grows by one lock per distinct key requested through GetLock.
        /// </summary>
        private readonly ConcurrentDictionary<string, InMemoryLock> _locks = new();
        // guards the HashSets of _tagIndex and _routeIndex
        private readonly object _indexLock = new();

        public MemoryOutputCacheProvider(HybridSearchSettings settings, ILogger<MemoryOutputCacheProvider> logger)
        {
            _settings = settings;
            _logger = logger;
        }

        /// <summary>
        /// Returns the same InMemoryLock instance for a key on every call, so all callers for that
        /// key contend on one semaphore.
        /// </summary>
        public IDistributedLock GetLock(string key)
            => _locks.GetOrAdd(key, (k) => new InMemoryLock(k));

        public Task<OutputCacheItem> GetAsync(string key)
        {
            if (_cache.TryGetValue(key, out var item))
            {
                if (item.IsValid(DateTime.UtcNow))
                    return Task.FromResult(item);

                // TryRemove succeeds for only one of several concurrent readers, so the index
                // cleanup runs once per expired entry.
                if (_cache.TryRemove(key, out _))
                    RemoveFromIndexes(key);
            }

            return Task.FromResult<OutputCacheItem>(null);
        }

        public Task SetAsync(string key, OutputCacheItem item)
        {
            if (item == null)
                return Task.CompletedTask;

            // A positive configured duration overrides whatever Duration the caller set; zero or
            // less keeps the caller's value.
            if (_settings.OutputCacheDuration > 0)
                item.Duration = _settings.OutputCacheDuration;

            _cache[key] = item;

            // The index HashSets are not thread-safe, so every read or write of them goes through
            // _indexLock.
            lock (_indexLock)
            {
                if (item.Tags != null)
                {
                    foreach (var tag in item.Tags)
                    {
                        _tagIndex.GetOrAdd(tag, _ =>
                            new HashSet<string>(StringComparer.OrdinalIgnoreCase)).Add(key);
                    }
                }

                if (!string.IsNullOrEmpty(item.RouteKey))
                {
                    _routeIndex.GetOrAdd(item.RouteKey, _ =>
                        new HashSet<string>(StringComparer.OrdinalIgnoreCase)).Add(key);
                }
            }

            return Task.CompletedTask;
        }

        public Task<bool> ExistsAsync(string key)
        {
            // Unlike GetAsync, an expired entry is reported as false but left in the cache.
            if (_cache.TryGetValue(key, out var item))
                return Task.FromResult(item.IsValid(DateTime.UtcNow));

            return Task.FromResult(false);
        }

        public Task RemoveAsync(params string[] keys)
        {
            foreach (var key in keys)
            {
                if (_cache.TryRemove(key, out _))
                    RemoveFromIndexes(key);
            }

            return Task.CompletedTask;
        }

        public Task RemoveAllAsync()
        {
            // Read before Clear, so the logged number is the entry count at that moment, expired
            // entries included.
            var count = _cache.Count;
            _cache.Clear();
            lock (_indexLock)
            {
                _tagIndex.Clear();
                _routeIndex.Clear();
            }
            _logger.LogInformation("HybridSearch OutputCache: Cleared all {Count} entries.", count);
            return Task.CompletedTask;
        }

        public Task<IPagedList<OutputCacheItem>> AllAsync(int pageIndex, int pageSize, bool withContent = false)
        {
            // Newest entries come first, and expired ones are left out of both the page and the
            // total count.
            var all = _cache.Values
                .Where(x => x.IsValid(DateTime.UtcNow))
                .OrderByDescending(x => x.CachedOnUtc)
                .ToList();

            if (!withContent)
            {
                // Clones are emptied rather than the cached items, so a listing without content
                // never strips content from live entries.
                all = [.. all.Select(x =>
                {
                    var clone = x.Clone();
                    clone.Content = null;
                    return clone;
                })];
            }

            return Task.FromResult((IPagedList<OutputCacheItem>)all.ToPagedList(pageIndex, pageSize, all.Count));
        }

        public Task<int> CountAsync()
        {
            // Counts only entries still valid now; expired ones stay in the cache uncounted.
            return Task.FromResult(_cache.Count(x => x.Value.IsValid(DateTime.UtcNow)));
        }

        public Task<int> InvalidateByRouteAsync(params string[] routes)
        {
            int count = 0;
            foreach (var route in routes)
            {
                // The keys are copied under the lock because RemoveFromIndexes below removes the
                // same keys from this route's set, which would change the set while it was being
                // enumerated.
                string[] routeKeys = null;
                lock (_indexLock)
                {
                    if (_routeIndex.TryGetValue(route, out var keys))
                        routeKeys = keys.ToArray();
                }
                if (routeKeys != null)
                {
                    foreach (var key in routeKeys)
                    {
                        if (_cache.TryRemove(key, out _))
                        {
                            RemoveFromIndexes(key);
                            // Counts only keys this call actually removed, so a key already gone,
                            // or removed concurrently, adds nothing.
                            count++;
                        }
                    }
                }
            }

            if (count > 0)
                _logger.LogDebug("HybridSearch OutputCache: Invalidated {Count} entries by routes [{Routes}].", count, string.Join(", ", routes));

            return Task.FromResult(count);
        }

        public Task<int> InvalidateByPrefixAsync(string keyPrefix)
        {
            // The key list is snapshotted with ToArray before removal; matching is
            // case-insensitive, like the cache's own comparer.
            var keysToRemove = _cache.Keys.Where(k => k.StartsWith(keyPrefix, StringComparison.OrdinalIgnoreCase)).ToArray();
            int count = 0;
            foreach (var key in keysToRemove)
            {
                if (_cache.TryRemove(key, out _))
                {
                    RemoveFromIndexes(key);
                    count++;
                }
            }
            return Task.FromResult(count);
        }

        public Task<int> InvalidateByTagAsync(params string[] tags)
        {
            int count = 0;
            foreach (var tag in tags)
            {
                lock (_indexLock)
                {
                    // The tag is removed from the index before its keys are walked, so
                    // RemoveFromIndexes, which scans the remaining tag sets, never touches the set
                    // being enumerated here.
                    if (_tagIndex.TryRemove(tag, out var keys))
                    {
                        foreach (var key in keys)
                        {
                            if (_cache.TryRemove(key, out _))
                            {
                                // Called while _indexLock is already held; C# lock is re-entrant
                                // on the same thread, so this does not block.
                                RemoveFromIndexes(key);
                                count++;
                            }
                        }
                    }
                }
            }

            if (count > 0)
                _logger.LogDebug("HybridSearch OutputCache: Invalidated {Count} entries by tags [{Tags}].", count, string.Join(", ", tags));

            return Task.FromResult(count);
        }

        /// <summary>
        /// Scans every tag and route set, because the cache entry is already gone and the tags and
        /// route it was stored under are not known here.
        /// </summary>
        private void RemoveFromIndexes(string key)
        {
            lock (_indexLock)
            {
                foreach (var idx in _tagIndex)
                    idx.Value.Remove(key);

                foreach (var idx in _routeIndex)
                    idx.Value.Remove(key);
            }
        }

        /// <summary>
        /// A SemaphoreSlim with one slot, so a key's lock is held by at most one caller at a time
        /// and is not re-entrant: a second Acquire by the same holder waits until timeout.
        /// </summary>
        private class InMemoryLock : IDistributedLock
        {
            public string Key { get; }
            private readonly SemaphoreSlim _semaphore = new(1, 1);

            public InMemoryLock(string key) { Key = key; }

            /// <summary>
            /// The semaphore's count is 0 exactly while a handle is outstanding.
            /// </summary>
            public bool IsHeld() => _semaphore.CurrentCount == 0;

            public Task<bool> IsHeldAsync() => Task.FromResult(IsHeld());

            public ILockHandle Acquire(TimeSpan timeout, CancellationToken cancelToken = default)
            {
                // On timeout nothing is acquired and a TimeoutException is thrown; cancellation
                // throws OperationCanceledException from Wait.
                if (!_semaphore.Wait(timeout, cancelToken))
                    throw new TimeoutException($"Timeout while waiting for the lock '{Key}'.");
                return new LockHandle(_semaphore);
            }

            public async Task<ILockHandle> AcquireAsync(TimeSpan timeout, CancellationToken cancelToken = default)
            {
                if (!await _semaphore.WaitAsync(timeout, cancelToken))
                    throw new TimeoutException($"Timeout while waiting for the lock '{Key}'.");
                return new LockHandle(_semaphore);
            }

            /// <summary>
            /// Each handle method releases the semaphore once; SemaphoreSlim throws
            /// SemaphoreFullException when released above its maximum of 1, so a handle should be
            /// released through just one of these methods.
            /// </summary>
            private class LockHandle : ILockHandle
            {
                private readonly SemaphoreSlim _sem;
                public LockHandle(SemaphoreSlim sem) { _sem = sem; }
                public void Release() => _sem.Release();
                public Task ReleaseAsync() { _sem.Release(); return Task.CompletedTask; }
                public void Dispose() { Release(); }
                public ValueTask DisposeAsync() { Release(); return ValueTask.CompletedTask; }
            }
        }
    }
}
