// Stand-in for Smartstore's settings (Smartstore.Core.Configuration): ISettings classes stored as
// "{ClassName}.{Property}" rows per store in the Setting table, the setting factory and service.
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Data;

namespace Smartstore.Core.Configuration
{
    /// <summary>Marker for settings classes.</summary>
    public interface ISettings { }

    public interface ISettingFactory
    {
        Task<T> LoadSettingsAsync<T>(int storeId = 0) where T : ISettings, new();
        Task<ISettings> LoadSettingsAsync(Type settingsType, int storeId = 0);
        T LoadSettings<T>(int storeId = 0) where T : ISettings, new();
        ISettings LoadSettings(Type settingsType, int storeId = 0);
        Task<int> SaveSettingsAsync<T>(T settings, int storeId = 0) where T : ISettings;
    }

    public interface ISettingService
    {
        Task ApplySettingAsync<T>(string key, T value, int storeId = 0);
        Task<bool> SettingExistsAsync(string key, int storeId = 0);
        Task<int> RemoveSettingsAsync(string keyPrefix);
        Task<int> SaveChangesAsync();
    }

    internal static class SettingConvert
    {
        public static string ToStorage(object value)
        {
            if (value == null) return null;
            var t = value.GetType();
            if (value is string s) return s;
            if (value is DateTime dt) return dt.ToString("o", CultureInfo.InvariantCulture);
            if (t.IsPrimitive || value is decimal || t.IsEnum || value is Guid) return Convert.ToString(value, CultureInfo.InvariantCulture);
            return JsonSerializer.Serialize(value, t);
        }

        public static object FromStorage(string value, Type type)
        {
            if (value == null) return null;
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (t == typeof(string)) return value;
            if (value.Length == 0 && Nullable.GetUnderlyingType(type) != null) return null;
            if (t.IsEnum) return Enum.Parse(t, value, true);
            if (t == typeof(DateTime)) return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (t == typeof(Guid)) return Guid.Parse(value);
            if (t.IsPrimitive || t == typeof(decimal)) return TypeDescriptor.GetConverter(t).ConvertFromInvariantString(value);
            return JsonSerializer.Deserialize(value, type);
        }
    }

    public class SettingService(SmartDbContext db) : ISettingService
    {
        public async Task ApplySettingAsync<T>(string key, T value, int storeId = 0)
        {
            var k = key.ToLowerInvariant();
            var row = await db.Settings.FirstOrDefaultAsync(x => x.Name.ToLower() == k && x.StoreId == storeId);
            var str = SettingConvert.ToStorage(value);
            row ??= db.Settings.Local.FirstOrDefault(x => x.Name.ToLowerInvariant() == k && x.StoreId == storeId);
            if (row == null)
                db.Settings.Add(new Setting { Name = key, Value = str, StoreId = storeId });
            else
                row.Value = str;
        }

        public Task<bool> SettingExistsAsync(string key, int storeId = 0)
        {
            var k = key.ToLowerInvariant();
            return db.Settings.AnyAsync(x => x.Name.ToLower() == k && x.StoreId == storeId);
        }

        public Task<int> RemoveSettingsAsync(string keyPrefix)
        {
            var p = keyPrefix.ToLowerInvariant();
            return db.Settings.Where(x => x.Name.ToLower().StartsWith(p)).ExecuteDeleteAsync();
        }

        public Task<int> SaveChangesAsync() => db.SaveChangesAsync();
    }

    public class SettingFactory(IDbContextFactory<SmartDbContext> dbFactory) : ISettingFactory
    {
        private static IEnumerable<PropertyInfo> Props(Type t)
            => t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0);

        /// <summary>
        /// Each call reads the matching rows through a new context and builds a new instance,
        /// whereas Smartstore's factory keeps loaded settings in its cache, so repeated loads there
        /// do not query the table.
        /// </summary>
        public ISettings LoadSettings(Type settingsType, int storeId = 0)
        {
            using var db = dbFactory.CreateDbContext();
            var prefix = settingsType.Name.ToLowerInvariant() + ".";
            var rows = db.Settings.AsNoTracking().Where(x => x.Name.ToLower().StartsWith(prefix) && (x.StoreId == 0 || x.StoreId == storeId)).ToList();
            var settings = (ISettings)Activator.CreateInstance(settingsType);
            foreach (var p in Props(settingsType))
            {
                var name = prefix + p.Name.ToLowerInvariant();
                var row = rows.Where(x => x.Name.ToLowerInvariant() == name).OrderByDescending(x => x.StoreId).FirstOrDefault();
                if (row == null) continue;
                try { p.SetValue(settings, SettingConvert.FromStorage(row.Value, p.PropertyType)); }
                catch (Exception) { /* keep the default on a value that does not convert */ }
            }
            return settings;
        }

        public T LoadSettings<T>(int storeId = 0) where T : ISettings, new() => (T)LoadSettings(typeof(T), storeId);
        /// <summary>
        /// Runs the synchronous load and wraps the result in a completed task, so the database read
        /// blocks the calling thread; Smartstore's async overloads query asynchronously.
        /// </summary>
        public Task<ISettings> LoadSettingsAsync(Type settingsType, int storeId = 0) => Task.FromResult(LoadSettings(settingsType, storeId));
        public Task<T> LoadSettingsAsync<T>(int storeId = 0) where T : ISettings, new() => Task.FromResult(LoadSettings<T>(storeId));

        public async Task<int> SaveSettingsAsync<T>(T settings, int storeId = 0) where T : ISettings
        {
            await using var db = await dbFactory.CreateDbContextAsync();
            var type = settings.GetType();
            var prefix = type.Name.ToLowerInvariant() + ".";
            var rows = db.Settings.Where(x => x.Name.ToLower().StartsWith(prefix) && x.StoreId == storeId).ToList();
            foreach (var p in Props(type))
            {
                var name = type.Name + "." + p.Name;
                var value = SettingConvert.ToStorage(p.GetValue(settings));
                var row = rows.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (row == null)
                    db.Settings.Add(new Setting { Name = name, Value = value, StoreId = storeId });
                else if (row.Value != value)
                    row.Value = value;
            }
            return await db.SaveChangesAsync();
        }
    }
}
