using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace QUALARA.HybridSearch.Services.Scope
{
  /// <summary>
  /// Resolves the current tenant's key using reflection-probed access to Smartstore's
  /// ITenantScope. All types and property lookups are resolved lazily at first call and
  /// cached for process lifetime. All public methods are null-safe and return null when
  /// the tenant scope type is unavailable.
  /// </summary>
  internal static class TenantScopeAccessor
  {
    private static bool _probed;
    private static Type _enumerableType;
    private static PropertyInfo _tenantKeyProp;

    private static void EnsureProbed()
    {
      if (_probed)
      {
        return;
      }

      lock (_lock)
      {
        if (_probed)
        {
          return;
        }

        var scopeType = Type.GetType("Smartstore.ITenantScope, Smartstore", false);
        if (scopeType != null)
        {
          _enumerableType = typeof(IEnumerable<>).MakeGenericType(scopeType);
          _tenantKeyProp = scopeType.GetProperty("TenantKey");
        }

        _probed = true;
      }
    }

    /// <summary>
    /// Reads the tenant key from the deepest active tenant scope by resolving
    /// IEnumerable(ITenantScope) via IServiceProvider.GetService. Returns null when
    /// ITenantScope is unavailable, no scope is active, or reflection fails.
    /// </summary>
    public static string GetTenantKey(IServiceProvider services)
    {
      EnsureProbed();
      if (services == null || _enumerableType == null || _tenantKeyProp == null)
      {
        return null;
      }

      var enumerable = services.GetService(_enumerableType) as IEnumerable;
      if (enumerable == null)
      {
        return null;
      }

      object deepest = null;
      foreach (var item in enumerable)
      {
        deepest = item;
      }

      if (deepest == null)
      {
        return null;
      }

      return _tenantKeyProp.GetValue(deepest) as string;
    }

    private static readonly object _lock = new object();
  }
}
