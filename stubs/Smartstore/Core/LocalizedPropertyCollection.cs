// Stand-in for Smartstore's LocalizedPropertyCollection (Smartstore.Core.Localization): the localized values of one
// key group (entity type), loaded at once, for look-ups by language, entity and key.
using System.Collections;

namespace Smartstore.Core.Localization
{
    public class LocalizedPropertyCollection : IReadOnlyCollection<LocalizedProperty>
    {
        private readonly Dictionary<(int LanguageId, int EntityId, string Key), LocalizedProperty> _map;
        private readonly List<LocalizedProperty> _items;

        public LocalizedPropertyCollection(string keyGroup, IEnumerable<LocalizedProperty> items)
        {
            KeyGroup = keyGroup;
            _items = (items ?? []).ToList();
            _map = new();
            foreach (var item in _items)
                _map[(item.LanguageId, item.EntityId, item.LocaleKey?.ToLowerInvariant())] = item;
        }

        public string KeyGroup { get; }
        public int Count => _items.Count;

        public LocalizedProperty Find(int languageId, int entityId, string localeKey)
            => _map.TryGetValue((languageId, entityId, localeKey?.ToLowerInvariant()), out var prop) ? prop : null;

        /// <summary>The localized value, or null when there is none.</summary>
        public string GetValue(int languageId, int entityId, string localeKey)
            => Find(languageId, entityId, localeKey)?.LocaleValue;

        public IEnumerator<LocalizedProperty> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Smartstore.Core.Localization
{
    /// <summary>Marks an entity type whose properties may have localized values.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class LocalizedEntityAttribute : Attribute { }

    /// <summary>Marks a property whose value may be localized.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class LocalizedPropertyAttribute : Attribute { }
}
