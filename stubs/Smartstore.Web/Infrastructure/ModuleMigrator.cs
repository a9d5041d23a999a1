// Stand-in for Smartstore's module migrations: runs a module's FluentMigrator migrations (public or internal
// classes, as Smartstore's migrator finds them) against the shop database.
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Initialization;

namespace Smartstore.Web.Infrastructure
{
    public static class ModuleMigrator
    {
        private class ModuleMigrationSource(Assembly assembly) : IFilteringMigrationSource
        {
            public IEnumerable<IMigration> GetMigrations(Func<Type, bool> predicate)
                => assembly.GetTypes()
                    .Where(t => typeof(IMigration).IsAssignableFrom(t) && !t.IsAbstract && predicate(t))
                    .Select(t => (IMigration)Activator.CreateInstance(t, nonPublic: true));
        }

        public static void MigrateUp(string connectionString, Assembly assembly)
        {
            if (!assembly.GetTypes().Any(t => typeof(IMigration).IsAssignableFrom(t) && !t.IsAbstract))
                return;

            // The runner is always built for SQLite, whereas Smartstore uses the provider of the
            // shop's configured database.
            using var sp = new ServiceCollection()
                .AddFluentMigratorCore()
                .ConfigureRunner(rb => rb.AddSQLite().WithGlobalConnectionString(connectionString))
                .AddSingleton<IFilteringMigrationSource>(new ModuleMigrationSource(assembly))
                .Configure<RunnerOptions>(o => o.AllowBreakingChange = true)
                .BuildServiceProvider(false);
            sp.GetRequiredService<IMigrationRunner>().MigrateUp();
        }
    }
}
