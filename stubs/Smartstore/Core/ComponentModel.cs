// Stand-in for Smartstore's MiniMapper (Smartstore.ComponentModel) and the permission names (Smartstore.Core.Security).
using System.Reflection;

namespace Smartstore.ComponentModel
{
    /// <summary>Copies the public properties of one object to the same-named, assignable properties of another.</summary>
    public static class MiniMapper
    {
        public static TTo Map<TFrom, TTo>(TFrom from) where TTo : class, new()
        {
            var to = new TTo();
            Map(from, to);
            return to;
        }

        public static void Map<TFrom, TTo>(TFrom from, TTo to)
        {
            // A null from or to returns without mapping in this stub, while Smartstore's
            // MiniMapper guards both arguments and throws.
            if (from == null || to == null) return;
            var targets = to.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanWrite && p.GetIndexParameters().Length == 0)
                .ToDictionary(p => p.Name, StringComparer.Ordinal);

            foreach (var source in from.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                if (!targets.TryGetValue(source.Name, out var target)) continue;
                var value = source.GetValue(from);
                if (value == null || target.PropertyType.IsInstanceOfType(value))
                {
                    if (value != null || !target.PropertyType.IsValueType || Nullable.GetUnderlyingType(target.PropertyType) != null)
                        target.SetValue(to, value);
                }
                else
                {
                    try { target.SetValue(to, value.Convert(target.PropertyType)); }
                    catch (Exception) { /* not convertible: leave the target as is */ }
                }
            }
        }
    }
}

namespace Smartstore.Core.Security
{
    /// <summary>The system names of Smartstore's permissions.</summary>
    public static class Permissions
    {
        public static class Catalog
        {
            /// <summary>
            /// Smartstore's Product permissions also include a delete name, which this stub leaves
            /// out.
            /// </summary>
            public static class Product
            {
                public const string Self = "catalog.product";
                public const string Read = "catalog.product.read";
                public const string Update = "catalog.product.update";
                public const string Create = "catalog.product.create";
            }

            public static class Category
            {
                public const string Read = "catalog.category.read";
                public const string Update = "catalog.category.update";
            }
        }

        public static class Configuration
        {
            public static class Setting
            {
                public const string Self = "configuration.setting";
                public const string Read = "configuration.setting.read";
                public const string Update = "configuration.setting.update";
            }
        }

        public static class Cms
        {
            public static class Menu
            {
                public const string Read = "cms.menu.read";
                public const string Update = "cms.menu.update";
            }
        }
    }
}
