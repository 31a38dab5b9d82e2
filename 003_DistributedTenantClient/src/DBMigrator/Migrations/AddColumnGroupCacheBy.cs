namespace DBMigrator.Migrations
{
    using DistributedTenantClient.Library;
    using SimpleMigrations;

    [Migration(4, "AddColumnGroupCacheBy")]
    internal class AddColumnGroupCacheBy : Migration
    {
        protected override void Down()
        {
        }

        protected override void Up()
        {
            // Existing rows get NULL. Down is empty, so rolling back leaves the column in place.
            Execute("ALTER TABLE `groupcacheinfo` ADD COLUMN `CachedByDC` VARCHAR(150) NULL DEFAULT NULL COLLATE 'utf8mb3_unicode_ci';");
        }
    }
}
