namespace DBMigrator.Migrations
{
    using SimpleMigrations;
    using DistributedTenantClient.Library;

    [Migration(1, "LongerPasswords")]
    public class LongerPasswords : Migration
    {
        protected override void Up()
        {
            Execute("ALTER TABLE `user` MODIFY COLUMN `Password` VARCHAR(255);");
        }

        protected override void Down()
        {
            // Shrinking back fails or truncates if any stored password exceeds 100 characters.
            Execute("ALTER TABLE `user` MODIFY COLUMN `Password` VARCHAR(100);");
        }
    }
}
