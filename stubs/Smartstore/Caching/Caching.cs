// Stand-in for Smartstore's cache abstraction (Smartstore.Caching): the cache manager with its entry options,
// kept in process memory with expiry and pattern removal.
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Smartstore.Caching
{
    public class CacheEntryOptions
    {
        public TimeSpan? Duration { get; private set; }
        public string[] Tags { get; private set; } = [];

        public CacheEntryOptions ExpiresIn(TimeSpan duration)
        {
            Duration = duration;
            return this;
        }

        public CacheEntryOptions NoExpiration()
        {
            Duration = null;
            return this;
        }

        public CacheEntryOptions DependsOn(params string[] tags)
        {
            Tags = [.. Tags, .. tags];
            return this;
        }
    }

    public interface ICacheManager
    {
        T Get<T>(string key, bool independent = false);
        Task<T> GetAsync<T>(string key, Func<CacheEntryOptions, Task<T>> acquirer, bool independent = false);
        T Get<T>(string key, Func<CacheEntryOptions, T> acquirer, bool independent = false);
        void Put(string key, object value, CacheEntryOptions options = null);
        bool Contains(string key);
        void Remove(string key);
        long RemoveByPattern(string pattern);
        Task<long> RemoveByPatternAsync(string pattern);
        void Clear();
    }

    /// <summary>In-memory cache; patterns use '*' as wildcard.</summary>
    public class MemoryCacheManager : ICacheManager
    {
        private sealed record Entry(object Value, DateTime? ExpiresUtc);

        private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

        private bool TryGet(string key, out object value)
        {
            value = null;
            if (!_entries.TryGetValue(key, out var entry))
                return false;
            if (entry.ExpiresUtc.HasValue && entry.ExpiresUtc.Value <= DateTime.UtcNow)
            {
                _entries.TryRemove(key, out _);
                return false;
            }
            value = entry.Value;
            return true;
        }

        public T Get<T>(string key, bool independent = false)
            => TryGet(key, out var value) && value is T t ? t : default;

        public async Task<T> GetAsync<T>(string key, Func<CacheEntryOptions, Task<T>> acquirer, bool independent = false)
        {
            if (TryGet(key, out var value) && value is T t)
                return t;

            // Nothing serialises concurrent misses, so two callers can both run the acquirer for
            // one key; Smartstore locks per key while it acquires.
            var options = new CacheEntryOptions();
            var result = await acquirer(options);
            Put(key, result, options);
            return result;
        }

        public T Get<T>(string key, Func<CacheEntryOptions, T> acquirer, bool independent = false)
        {
            if (TryGet(key, out var value) && value is T t)
                return t;

            var options = new CacheEntryOptions();
            var result = acquirer(options);
            Put(key, result, options);
            return result;
        }

        public void Put(string key, object value, CacheEntryOptions options = null)
        {
            if (value == null)
                return;
            // Only the duration is kept and DependsOn tags are dropped, so removing a tag's key
            // leaves these entries in place; in Smartstore, removing a dependency also evicts its
            // dependents.
            var expires = options?.Duration is TimeSpan d ? DateTime.UtcNow.Add(d) : (DateTime?)null;
            _entries[key] = new Entry(value, expires);
        }

        public bool Contains(string key) => TryGet(key, out _);

        public void Remove(string key) => _entries.TryRemove(key, out _);

        public long RemoveByPattern(string pattern)
        {
            var regex = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
            long count = 0;
            foreach (var key in _entries.Keys.Where(k => regex.IsMatch(k)).ToList())
            {
                if (_entries.TryRemove(key, out _))
                    count++;
            }
            return count;
        }

        public Task<long> RemoveByPatternAsync(string pattern) => Task.FromResult(RemoveByPattern(pattern));

        public void Clear() => _entries.Clear();
    }
}
