// Stand-in for small parts of Smartstore's platform the modules name: the tenant scope (Smartstore), file system
// roots (Smartstore.IO), HTML helpers (Smartstore.Utilities.Html), event consumers (Smartstore.Events), the
// DB save hooks (Smartstore.Data.Hooks) and the migration helpers (Smartstore.Core.Data.Migrations).
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using FluentMigrator.Builders.Create.Table;
using Microsoft.EntityFrameworkCore;

namespace Smartstore
{
    /// <summary>The tenant a request or task runs for; its key names the tenant's folders.</summary>
    public interface ITenantScope
    {
        string TenantKey { get; }
    }
}

namespace Smartstore.IO
{
    /// <summary>A file system rooted in a folder.</summary>
    public interface IFileSystem
    {
        /// <summary>The physical root path.</summary>
        string Root { get; }
    }

    /// <summary>
    /// Holds only the root path, whereas Smartstore's LocalFileSystem also reads and writes files
    /// and folders under that root.
    /// </summary>
    public class LocalFileSystem(string root) : IFileSystem
    {
        public string Root { get; } = root;
        public override string ToString() => Root;
        public static implicit operator LocalFileSystem(string root) => root == null ? null : new(root);
    }
}

namespace Smartstore.Utilities.Html
{
    public static class HtmlUtility
    {
        /// <summary>Removes HTML tags (and script/style blocks) and decodes entities.</summary>
        public static string StripTags(string html)
        {
            if (string.IsNullOrEmpty(html)) return html;
            var s = Regex.Replace(html, @"<(script|style)\b[^>]*>.*?</\1>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            s = Regex.Replace(s, "<[^>]+>", " ");
            return Regex.Replace(WebUtility.HtmlDecode(s), @"\s{2,}", " ");
        }
    }
}

namespace Smartstore.Events
{
    /// <summary>Marks a class whose HandleEvent(Async) methods get the events the publisher hands out.</summary>
    public interface IConsumer { }

    public interface IEventPublisher
    {
        Task PublishAsync<T>(T message, CancellationToken cancelToken = default) where T : class;
    }
}

namespace Smartstore.Data.Hooks
{
    public enum HookResult
    {
        Void = -1,
        Ok = 0,
        Failed = 1
    }

    /// <summary>Runs a hook even where hooks of lesser importance are skipped.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ImportantAttribute : Attribute { }

    public interface IHookedEntity
    {
        object Entity { get; }
        Type EntityType { get; }
        EntityState InitialState { get; }
        EntityState State { get; }
        bool IsPropertyModified(string propertyName);
    }

    public interface IDbSaveHook
    {
        Task<HookResult> OnBeforeSaveAsync(IHookedEntity entry, CancellationToken cancelToken);
        Task<HookResult> OnAfterSaveAsync(IHookedEntity entry, CancellationToken cancelToken);
        Task OnBeforeSaveCompletedAsync(IEnumerable<IHookedEntity> entries, CancellationToken cancelToken);
        Task OnAfterSaveCompletedAsync(IEnumerable<IHookedEntity> entries, CancellationToken cancelToken);
    }

    /// <summary>A save hook for one entity type; dispatches on the entity's state.</summary>
    public abstract class AsyncDbSaveHook<TContext, TEntity> : IDbSaveHook
        where TContext : DbContext
        where TEntity : class
    {
        public virtual Task<HookResult> OnBeforeSaveAsync(IHookedEntity entry, CancellationToken cancelToken)
            => entry.InitialState switch
            {
                EntityState.Added => OnInsertingAsync((TEntity)entry.Entity, entry, cancelToken),
                EntityState.Modified => OnUpdatingAsync((TEntity)entry.Entity, entry, cancelToken),
                EntityState.Deleted => OnDeletingAsync((TEntity)entry.Entity, entry, cancelToken),
                _ => Task.FromResult(HookResult.Void)
            };

        public virtual Task<HookResult> OnAfterSaveAsync(IHookedEntity entry, CancellationToken cancelToken)
            => entry.InitialState switch
            {
                EntityState.Added => OnInsertedAsync((TEntity)entry.Entity, entry, cancelToken),
                EntityState.Modified => OnUpdatedAsync((TEntity)entry.Entity, entry, cancelToken),
                EntityState.Deleted => OnDeletedAsync((TEntity)entry.Entity, entry, cancelToken),
                _ => Task.FromResult(HookResult.Void)
            };

        protected virtual Task<HookResult> OnInsertingAsync(TEntity entity, IHookedEntity entry, CancellationToken cancelToken) => Task.FromResult(HookResult.Void);
        protected virtual Task<HookResult> OnUpdatingAsync(TEntity entity, IHookedEntity entry, CancellationToken cancelToken) => Task.FromResult(HookResult.Void);
        protected virtual Task<HookResult> OnDeletingAsync(TEntity entity, IHookedEntity entry, CancellationToken cancelToken) => Task.FromResult(HookResult.Void);
        protected virtual Task<HookResult> OnInsertedAsync(TEntity entity, IHookedEntity entry, CancellationToken cancelToken) => Task.FromResult(HookResult.Void);
        protected virtual Task<HookResult> OnUpdatedAsync(TEntity entity, IHookedEntity entry, CancellationToken cancelToken) => Task.FromResult(HookResult.Void);
        protected virtual Task<HookResult> OnDeletedAsync(TEntity entity, IHookedEntity entry, CancellationToken cancelToken) => Task.FromResult(HookResult.Void);

        public virtual Task OnBeforeSaveCompletedAsync(IEnumerable<IHookedEntity> entries, CancellationToken cancelToken) => Task.CompletedTask;
        public virtual Task OnAfterSaveCompletedAsync(IEnumerable<IHookedEntity> entries, CancellationToken cancelToken) => Task.CompletedTask;
    }
}

namespace Smartstore.Core.Data.Migrations
{
    /// <summary>A FluentMigrator migration whose version is a timestamp ("yyyy-MM-dd HH:mm:ss").</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class MigrationVersionAttribute(string timestamp, string description)
        : FluentMigrator.MigrationAttribute(ParseVersion(timestamp), description)
    {
        private static long ParseVersion(string timestamp)
        {
            var formats = new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd" };
            var dt = DateTime.ParseExact(timestamp.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None);
            return long.Parse(dt.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }
    }

    public static class FluentMigratorExtensions
    {
        /// <summary>Adds the integer identity primary key column "Id".</summary>
        public static ICreateTableColumnOptionOrWithColumnSyntax WithIdColumn(this ICreateTableWithColumnSyntax root)
            => root.WithColumn("Id").AsInt32().PrimaryKey().Identity().NotNullable();
    }
}
