// Stand-in for Smartstore's module migrations: runs a module's FluentMigrator migrations against the shop database.
using System.Reflection;
using FluentMigrator.Runner;

namespace Smartstore.Web.Infrastructure
{
    public static class ModuleMigrator
    {
        public static void MigrateUp(string connectionString, Assembly assembly)
        {
            if (!assembly.GetTypes().Any(t => typeof(FluentMigrator.IMigration).IsAssignableFrom(t) && !t.IsAbstract))
                return;

            using var sp = new ServiceCollection()
                .AddFluentMigratorCore()
                .ConfigureRunner(rb => rb.AddSQLite().WithGlobalConnectionString(connectionString).ScanIn(assembly).For.Migrations())
                .Configure<FluentMigrator.Runner.Initialization.RunnerOptions>(o => o.AllowBreakingChange = true)
                .BuildServiceProvider(false);
            sp.GetRequiredService<IMigrationRunner>().MigrateUp();
        }
    }
}
