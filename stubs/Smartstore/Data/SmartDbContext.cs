// Stand-in for Smartstore's data layer (Smartstore.Data, Smartstore.Core.Data): SmartDbContext over EF Core with
// the host's entity sets, modules' model assemblies, the data provider's schema look-ups and FastPager.
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Smartstore.Core.Catalog.Attributes;
using Smartstore.Core.Catalog.Brands;
using Smartstore.Core.Catalog.Categories;
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Checkout.Attributes;
using Smartstore.Core.Common;
using Smartstore.Core.Configuration;
using Smartstore.Core.Content.Media;
using Smartstore.Core.Content.Menus;
using Smartstore.Core.Content.Topics;
using Smartstore.Core.Identity;
using Smartstore.Core.Localization;
using Smartstore.Core.Messaging;
using Smartstore.Core.Security;
using Smartstore.Core.Seo;
using Smartstore.Core.Stores;
using Smartstore.Data;
using Smartstore.Domain;
using Smartstore.Scheduling;

namespace Smartstore.Data
{
    public class DataProvider
    {
        private readonly DbContext _context;
        public DataProvider(DbContext context) => _context = context;

        public bool HasColumn(string tableName, string columnName)
        {
            using var cmd = _context.Database.GetDbConnection().CreateCommand();
            cmd.CommandText = "SELECT count(*) FROM pragma_table_info($t) WHERE name=$c";
            var p = cmd.CreateParameter(); p.ParameterName = "$t"; p.Value = tableName; cmd.Parameters.Add(p);
            var c = cmd.CreateParameter(); c.ParameterName = "$c"; c.Value = columnName; cmd.Parameters.Add(c);
            if (cmd.Connection.State != System.Data.ConnectionState.Open) cmd.Connection.Open();
            return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
        }
    }

    /// <summary>Builder handed to <see cref="IDbContextConfigurationSource{TContext}"/> to add a module's model assembly.</summary>
    public class DbFactoryOptionsBuilder
    {
        internal List<Assembly> Assemblies { get; } = new();
        public DbFactoryOptionsBuilder AddModelAssembly(Assembly assembly) { Assemblies.Add(assembly); return this; }
    }

    public class SmartDbContextOptionsExtension : IDbContextOptionsExtension
    {
        public List<Assembly> ModelAssemblies { get; } = new();
        public DbContextOptionsExtensionInfo Info => new ExtInfo(this);
        public void ApplyServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services) { }
        public void Validate(IDbContextOptions options) { }

        private sealed class ExtInfo(IDbContextOptionsExtension e) : DbContextOptionsExtensionInfo(e)
        {
            public override bool IsDatabaseProvider => false;
            public override string LogFragment => string.Empty;
            public override int GetServiceProviderHashCode() => 0;
            public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other) => true;
            public override void PopulateDebugInfo(IDictionary<string, string> debugInfo) { }
        }
    }

    public static class DbContextOptionsBuilderExtensions
    {
        public static DbContextOptionsBuilder UseDbFactory(this DbContextOptionsBuilder builder, Action<DbFactoryOptionsBuilder> configure)
        {
            var b = new DbFactoryOptionsBuilder();
            configure(b);
            var ext = builder.Options.FindExtension<SmartDbContextOptionsExtension>() ?? new SmartDbContextOptionsExtension();
            ext.ModelAssemblies.AddRange(b.Assemblies.Where(a => !ext.ModelAssemblies.Contains(a)));
            ((IDbContextOptionsBuilderInfrastructure)builder).AddOrUpdateExtension(ext);
            return builder;
        }
    }

    /// <summary>Changes context options (lazy loading, auto detect changes) for the lifetime of the scope.</summary>
    public sealed class DbContextScope : IDisposable
    {
        private readonly DbContext _ctx;
        private readonly bool _autoDetect, _lazy;

        /// <summary>
        /// Only auto detect changes and lazy loading are switched here and put back on Dispose,
        /// unlike Smartstore's DbContextScope, which also takes options such as forcing no tracking
        /// and deferring commits.
        /// </summary>
        public DbContextScope(DbContext ctx, bool? autoDetectChanges = null, bool? lazyLoading = null)
        {
            _ctx = ctx;
            _autoDetect = ctx.ChangeTracker.AutoDetectChangesEnabled;
            _lazy = ctx.ChangeTracker.LazyLoadingEnabled;
            if (autoDetectChanges.HasValue) ctx.ChangeTracker.AutoDetectChangesEnabled = autoDetectChanges.Value;
            if (lazyLoading.HasValue) ctx.ChangeTracker.LazyLoadingEnabled = lazyLoading.Value;
        }

        public void Dispose()
        {
            _ctx.ChangeTracker.AutoDetectChangesEnabled = _autoDetect;
            _ctx.ChangeTracker.LazyLoadingEnabled = _lazy;
        }
    }

    /// <summary>Reads a query page by page (by id), as Smartstore's FastPager does.</summary>
    public class FastPager<T> where T : BaseEntity
    {
        private readonly IQueryable<T> _query;
        private readonly int _pageSize;
        private int? _maxId;

        public FastPager(IQueryable<T> query, int pageSize = 1000)
        {
            _query = query;
            _pageSize = pageSize;
        }

        public int CurrentPage { get; private set; }

        public async Task<IList<TShape>> ReadNextPageAsync<TShape>(CancellationToken cancelToken = default)
        {
            var q = _query;
            if (_maxId.HasValue)
            {
                var max = _maxId.Value;
                q = q.Where(x => x.Id > max);
            }
            var page = await q.OrderBy(x => x.Id).Take(_pageSize).ToListAsync(cancelToken);
            if (page.Count == 0)
                return null;
            _maxId = page[^1].Id;
            CurrentPage++;
            return page.Cast<TShape>().ToList();
        }

        public Task<IList<T>> ReadNextPageAsync(CancellationToken cancelToken = default) => ReadNextPageAsync<T>(cancelToken);

        /// <summary>Reads the next page shaped by <paramref name="shaper"/>; <paramref name="idSelector"/> gives a shaped row's id.</summary>
        public async Task<IList<TShape>> ReadNextPageAsync<TShape>(System.Linq.Expressions.Expression<Func<T, TShape>> shaper, Func<TShape, int> idSelector, CancellationToken cancelToken = default)
        {
            var q = _query;
            if (_maxId.HasValue)
            {
                var max = _maxId.Value;
                q = q.Where(x => x.Id > max);
            }
            var page = await q.OrderBy(x => x.Id).Take(_pageSize).Select(shaper).ToListAsync(cancelToken);
            if (page.Count == 0)
                return null;
            _maxId = idSelector(page[^1]);
            CurrentPage++;
            return page;
        }
    }
}

namespace Smartstore.Data.Caching
{
    public static class CachingQueryExtensions
    {
        /// <summary>The stand-in has no second level cache: the query is returned as is.</summary>
        public static IQueryable<T> AsNoCaching<T>(this IQueryable<T> query) => query;
    }
}

namespace Smartstore.Data.Providers
{
}

namespace Smartstore.Core.Data
{
    public interface IDbContextConfigurationSource<TContext> where TContext : DbContext
    {
        void Configure(IServiceProvider services, DbContextOptionsBuilder builder);
    }

    public partial class SmartDbContext : DbContext
    {
        public SmartDbContext(DbContextOptions<SmartDbContext> options) : base(options)
        {
            DataProvider = new DataProvider(this);
        }

        /// <summary>When false, only the host's own entities are mapped (used to create the host schema).</summary>
        public static bool IncludeModuleModels { get; set; } = true;

        public DataProvider DataProvider { get; }

        public DbSet<Language> Languages { get; set; }
        public DbSet<LocalizedProperty> LocalizedProperties { get; set; }
        public DbSet<LocaleStringResource> LocaleStringResources { get; set; }
        public DbSet<Setting> Settings { get; set; }
        public DbSet<Store> Stores { get; set; }
        public DbSet<StoreMapping> StoreMappings { get; set; }
        public DbSet<UrlRecord> UrlRecords { get; set; }
        public DbSet<Product> Products { get; set; }
        public DbSet<Category> Categories { get; set; }
        public DbSet<ProductCategory> ProductCategories { get; set; }
        public DbSet<Manufacturer> Manufacturers { get; set; }
        public DbSet<ProductAttribute> ProductAttributes { get; set; }
        public DbSet<ProductAttributeOptionsSet> ProductAttributeOptionsSets { get; set; }
        public DbSet<ProductAttributeOption> ProductAttributeOptions { get; set; }
        public DbSet<ProductVariantAttribute> ProductVariantAttributes { get; set; }
        public DbSet<ProductVariantAttributeValue> ProductVariantAttributeValues { get; set; }
        public DbSet<SpecificationAttribute> SpecificationAttributes { get; set; }
        public DbSet<SpecificationAttributeOption> SpecificationAttributeOptions { get; set; }
        public DbSet<ProductSpecificationAttribute> ProductSpecificationAttributes { get; set; }
        public DbSet<CheckoutAttribute> CheckoutAttributes { get; set; }
        public DbSet<CheckoutAttributeValue> CheckoutAttributeValues { get; set; }
        public DbSet<Topic> Topics { get; set; }
        public DbSet<MediaFile> MediaFiles { get; set; }
        public DbSet<ProductMediaFile> ProductMediaFiles { get; set; }
        public DbSet<MenuEntity> Menus { get; set; }
        public DbSet<MenuItemEntity> MenuItems { get; set; }
        public DbSet<MessageTemplate> MessageTemplates { get; set; }
        public DbSet<Country> Countries { get; set; }
        public DbSet<StateProvince> StateProvinces { get; set; }
        public DbSet<Currency> Currencies { get; set; }
        public DbSet<DeliveryTime> DeliveryTimes { get; set; }
        public DbSet<QuantityUnit> QuantityUnits { get; set; }
        public DbSet<MeasureWeight> MeasureWeights { get; set; }
        public DbSet<MeasureDimension> MeasureDimensions { get; set; }
        public DbSet<GenericAttribute> GenericAttributes { get; set; }
        public DbSet<Address> Addresses { get; set; }
        public DbSet<Customer> Customers { get; set; }
        public DbSet<CustomerRole> CustomerRoles { get; set; }
        public DbSet<AclRecord> AclRecords { get; set; }
        public DbSet<TaskDescriptor> TaskDescriptors { get; set; }
        public DbSet<Smartstore.Core.Checkout.Shipping.ShippingMethod> ShippingMethods { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Smartstore's table names: the entity name, but for a few
            foreach (var prop in GetType().GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)))
                modelBuilder.Entity(prop.PropertyType.GetGenericArguments()[0]).ToTable(prop.PropertyType.GetGenericArguments()[0].Name);
            modelBuilder.Entity<TaskDescriptor>().ToTable("ScheduleTask");
            modelBuilder.Entity<MenuEntity>().ToTable("MenuRecord");
            modelBuilder.Entity<MenuItemEntity>().ToTable("MenuItemRecord");
            modelBuilder.Entity<LocalizedProperty>().HasOne(x => x.Language).WithMany().HasForeignKey(x => x.LanguageId);
            modelBuilder.Entity<LocalizedProperty>().Navigation(x => x.Language).AutoInclude();
            modelBuilder.Entity<LocaleStringResource>().HasOne(x => x.Language).WithMany().HasForeignKey(x => x.LanguageId);

            var ext = Database.IsRelational() && IncludeModuleModels
                ? this.GetService<IDbContextOptions>().FindExtension<SmartDbContextOptionsExtension>()
                : null;
            foreach (var asm in ext?.ModelAssemblies ?? new List<Assembly>())
            {
                foreach (var t in asm.GetTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(BaseEntity).IsAssignableFrom(t)))
                    modelBuilder.Entity(t);
                modelBuilder.ApplyConfigurationsFromAssembly(asm);
            }
        }

        public void DetachEntities<TEntity>() where TEntity : class
        {
            foreach (var e in ChangeTracker.Entries<TEntity>().ToList())
                e.State = EntityState.Detached;
        }
    }
}
