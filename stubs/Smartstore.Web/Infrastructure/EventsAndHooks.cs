// Stand-in for Smartstore's event publisher and database save hooks: events go to the HandleEvent(Async) methods
// of the modules' IConsumer classes; entity saves run the modules' IDbSaveHook classes before and after.
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Smartstore.Data.Hooks;
using Smartstore.Events;

namespace Smartstore.Web.Infrastructure
{
    public class EventPublisher(IServiceProvider services, ShopHost host) : IEventPublisher
    {
        public async Task PublishAsync<T>(T message, CancellationToken cancelToken = default) where T : class
        {
            foreach (var type in host.ConsumerTypes)
            {
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => (m.Name == "HandleEventAsync" || m.Name == "HandleEvent") && m.GetParameters().FirstOrDefault()?.ParameterType.IsAssignableFrom(typeof(T)) == true))
                {
                    var consumer = ActivatorUtilities.CreateInstance(services, type);
                    var args = method.GetParameters().Select((p, i) => i == 0 ? message
                        : p.ParameterType == typeof(CancellationToken) ? cancelToken
                        : services.GetService(p.ParameterType)).ToArray();
                    if (method.Invoke(consumer, args) is Task task) await task;
                }
            }
        }
    }

    public class HookedEntity(Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry entry) : IHookedEntity
    {
        public object Entity => entry.Entity;
        public Type EntityType => entry.Entity.GetType();
        public EntityState InitialState { get; } = entry.State;
        public EntityState State => entry.State;
        public bool IsPropertyModified(string propertyName) => entry.Property(propertyName).IsModified;
    }

    /// <summary>Runs the hooks whose entity type matches each saved entry.</summary>
    public class HookInterceptor(IServiceProvider root, ShopHost host) : SaveChangesInterceptor
    {
        // Per context: an AsyncLocal set in SavingChangesAsync would not flow back to the caller and reach SavedChangesAsync.
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<DbContext, List<(IDbSaveHook, List<IHookedEntity>)>> _pending = new();

        private static Type HookedType(Type hook)
        {
            for (var t = hook; t != null; t = t.BaseType)
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(AsyncDbSaveHook<,>)) return t.GetGenericArguments()[1];
            return typeof(object);
        }

        public override async ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
        {
            var entries = eventData.Context.ChangeTracker.Entries()
                .Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
                .Select(e => (IHookedEntity)new HookedEntity(e)).ToList();
            var pending = new List<(IDbSaveHook, List<IHookedEntity>)>();
            if (entries.Count > 0)
            {
                var scope = root.CreateScope();
                foreach (var hookType in host.HookTypes)
                {
                    var matching = entries.Where(e => HookedType(hookType).IsAssignableFrom(e.EntityType)).ToList();
                    if (matching.Count == 0) continue;
                    var hook = (IDbSaveHook)ActivatorUtilities.CreateInstance(scope.ServiceProvider, hookType);
                    foreach (var e in matching) await hook.OnBeforeSaveAsync(e, cancellationToken);
                    await hook.OnBeforeSaveCompletedAsync(matching, cancellationToken);
                    pending.Add((hook, matching));
                }
            }
            _pending.AddOrUpdate(eventData.Context, pending);
            return result;
        }

        public override async ValueTask<int> SavedChangesAsync(SaveChangesCompletedEventData eventData, int result, CancellationToken cancellationToken = default)
        {
            var pending = _pending.TryGetValue(eventData.Context, out var p) ? p : new();
            _pending.Remove(eventData.Context);
            foreach (var (hook, entries) in pending)
            {
                foreach (var e in entries) await hook.OnAfterSaveAsync(e, cancellationToken);
                await hook.OnAfterSaveCompletedAsync(entries, cancellationToken);
            }
            return result;
        }
    }
}
