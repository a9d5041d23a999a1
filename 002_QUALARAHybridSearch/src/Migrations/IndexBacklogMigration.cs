/*
 * Creates the HybridSearch_IndexBacklog table of scope, entity and operation rows, and drops it on
 * rollback. Creation happens only when the table is missing.
 */
using FluentMigrator;
using Smartstore.Core.Data.Migrations;

namespace QUALARA.HybridSearch.Migrations
{
    [MigrationVersion("2026-03-26 10:00:00", "HybridSearch: create IndexBacklog table")]
    internal class IndexBacklogMigration : Migration
    {
        private const string TABLE_NAME = "HybridSearch_IndexBacklog";

        public override void Up()
        {
            // The composite index is inside this block, so it is created only together with the
            // table.
            if (!Schema.Table(TABLE_NAME).Exists())
            {
                Create.Table(TABLE_NAME)
                    .WithIdColumn()
                    .WithColumn("Scope").AsString(50).NotNullable()
                    .WithColumn("EntityId").AsInt32().NotNullable()
                    .WithColumn("Operation").AsInt32().NotNullable()
                    .WithColumn("HashCode").AsInt32().NotNullable().Unique()
                    .WithColumn("CreatedOnUtc").AsDateTime2().NotNullable().Indexed();

                // Non-unique, so rows with the same (Scope, EntityId, Operation) may coexist.
                Create.Index("IX_HybridSearch_CKey")
                    .OnTable(TABLE_NAME)
                    .OnColumn("Scope").Ascending()
                    .OnColumn("EntityId").Ascending()
                    .OnColumn("Operation").Ascending()
                    .WithOptions().NonClustered();
            }
        }

        public override void Down()
        {
            if (Schema.Table(TABLE_NAME).Exists())
                Delete.Table(TABLE_NAME);
        }
    }
}
