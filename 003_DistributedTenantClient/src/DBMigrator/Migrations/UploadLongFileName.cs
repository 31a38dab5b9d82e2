namespace DBMigrator.Migrations
{
    using SimpleMigrations;
    using DistributedTenantClient.Library;

    [Migration(2, "UploadLongFileName")]
    public class UploadLongFileName : Migration
    {
        protected override void Down()
        {
            // Rolling back fails or truncates if any stored path exceeds 255 characters.
            Execute("ALTER TABLE `upload` MODIFY COLUMN `UploadPath` VARCHAR(255);");
        }

        protected override void Up()
        {
            Execute("ALTER TABLE `upload` MODIFY COLUMN `UploadPath` VARCHAR(1000);");
        }
    }
}
