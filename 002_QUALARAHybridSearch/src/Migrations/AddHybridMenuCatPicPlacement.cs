/*
 * Adds two non-nullable columns to the hybrid menu table, an integer picture placement defaulting
 * to 0 and a boolean bleed flag defaulting to false, and drops them on rollback. Each step checks
 * for the column first, so rerunning either direction on a partly migrated table does not fail.
 */
using FluentMigrator;
using Smartstore.Core.Data.Migrations;

namespace QUALARA.HybridSearch.Migrations
{
  [MigrationVersion("2026-09-07 10:00:00", "QUALARA.HybridSearch: HybridMenu category-picture placement + bleed")]
  internal class AddHybridMenuCatPicPlacement : Migration
  {
    private const string TABLE = "QualaraHybridMenu";

    public override void Up()
    {
      if (!Schema.Table(TABLE).Column("CategoryPicturePlacement").Exists())
      {
        // The default gives rows that already exist a value, which a NotNullable column needs when
        // it is added to a filled table.
        Create.Column("CategoryPicturePlacement").OnTable(TABLE)
          .AsInt32().NotNullable().WithDefaultValue(0);   // 0 = Left
      }
      if (!Schema.Table(TABLE).Column("CategoryPictureBleed").Exists())
      {
        Create.Column("CategoryPictureBleed").OnTable(TABLE)
          .AsBoolean().NotNullable().WithDefaultValue(false);
      }
    }

    public override void Down()
    {
      if (Schema.Table(TABLE).Column("CategoryPicturePlacement").Exists())
      {
        Delete.Column("CategoryPicturePlacement").FromTable(TABLE);
      }
      if (Schema.Table(TABLE).Column("CategoryPictureBleed").Exists())
      {
        Delete.Column("CategoryPictureBleed").FromTable(TABLE);
      }
    }
  }
}
