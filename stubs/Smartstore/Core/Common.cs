// Stand-in for Smartstore's core helpers (namespace Smartstore and Smartstore.Threading): the string, conversion
// and collection extensions the modules call, logging shortcuts and the in-memory async state.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Text;

namespace Smartstore
{
    public interface ICloneable<T> : ICloneable
    {
        new T Clone();
    }

    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);
        public static bool IsEmpty(this string value) => string.IsNullOrWhiteSpace(value);
        public static bool HasValue(this string value) => !string.IsNullOrWhiteSpace(value);
        public static byte[] GetBytes(this string value) => Encoding.UTF8.GetBytes(value ?? string.Empty);
        public static string FormatInvariant(this string format, params object[] args)
            => args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
        public static string NullEmpty(this string value) => string.IsNullOrEmpty(value) ? null : value;
        public static bool EqualsNoCase(this string value, string other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
    }

    public static class ConversionExtensions
    {
        public static T Convert<T>(this object value) => (T)Convert(value, typeof(T));

        public static object Convert(this object value, Type to)
        {
            if (value == null || value is DBNull) return to.IsValueType ? Activator.CreateInstance(to) : null;
            if (to.IsInstanceOfType(value)) return value;
            if (to == typeof(string)) return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            var t = Nullable.GetUnderlyingType(to) ?? to;
            var conv = TypeDescriptor.GetConverter(t);
            if (value is string s && conv.CanConvertFrom(typeof(string))) return conv.ConvertFromInvariantString(s);
            return System.Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
        }
    }

    public static class CollectionExtensions
    {
        public static Dictionary<TKey, TSource> ToDictionarySafe<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            var dict = new Dictionary<TKey, TSource>();
            foreach (var item in source) dict[keySelector(item)] = item;
            return dict;
        }

        public static TValue Get<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key)
            => dict.TryGetValue(key, out var v) ? v : default;

        public static void AddRange<T>(this ICollection<T> list, IEnumerable<T> items)
        {
            foreach (var item in items) list.Add(item);
        }

        /// <summary>Hands out the list and tells whether it holds anything.</summary>
        public static bool Out<T>(this IList<T> source, out IList<T> result)
        {
            result = source;
            return source != null && source.Count > 0;
        }

        public static void Each<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source) action(item);
        }
    }
}

namespace Microsoft.Extensions.Logging
{
    /// <summary>Smartstore's logging shortcuts.</summary>
    public static class SmartstoreLoggingExtensions
    {
        public static void Info(this ILogger l, string msg, params object[] args) => l.LogInformation(msg, args);
        public static void Warn(this ILogger l, string msg, params object[] args) => l.LogWarning(msg, args);
        public static void Warn(this ILogger l, Exception ex, string msg, params object[] args) => l.LogWarning(ex, msg, args);
        public static void Error(this ILogger l, string msg, params object[] args) => l.LogError(msg, args);
        public static void Error(this ILogger l, Exception ex, string msg = null, params object[] args) => l.LogError(ex, msg ?? ex.Message, args);
        public static void Error(this ILogger l, Exception ex) => l.LogError(ex, ex.Message);
    }
}

namespace Smartstore.Threading
{
    public interface IAsyncState
    {
        T Get<T>(string name = null);
        void Create<T>(T state, string name = null, bool neverExpires = false, CancellationTokenSource cancelTokenSource = default);
    }

    /// <summary>Process-wide state of long running tasks (progress), keyed by type and name.</summary>
    public class AsyncState : IAsyncState
    {
        private readonly ConcurrentDictionary<string, object> _states = new();
        private static string Key<T>(string name) => typeof(T).FullName + ":" + name;

        public T Get<T>(string name = null) => _states.TryGetValue(Key<T>(name), out var v) ? (T)v : default;
        /// <summary>
        /// Stores the state under its type-and-name key but ignores neverExpires and
        /// cancelTokenSource, so entries stay until overwritten and no token source is kept to
        /// cancel the task later; Smartstore's AsyncState keeps entries with an expiry unless
        /// neverExpires is set and holds the token source so the running task can be cancelled.
        /// </summary>
        public void Create<T>(T state, string name = null, bool neverExpires = false, CancellationTokenSource cancelTokenSource = default)
            => _states[Key<T>(name)] = state;
    }
}

namespace Smartstore.Utilities
{
    public static class Prettifier
    {
        /// <summary>Bytes as "12.3 MB".</summary>
        public static string HumanizeBytes(long bytes)
        {
            string[] units = ["B", "KB", "MB", "GB", "TB"];
            double value = bytes;
            var i = 0;
            for (; value >= 1024 && i < units.Length - 1; i++) value /= 1024;
            return value.ToString(i == 0 ? "0" : "0.#", System.Globalization.CultureInfo.InvariantCulture) + " " + units[i];
        }
    }
}
