namespace DBMigrator.Migrations
{
    using SimpleMigrations;
    using DistributedTenantClient.Library;

    [Migration(3, "DeleteGroupSyncLock")]
    public class DeleteGroupSyncLock : Migration
    {
        protected override void Up()
        {
            // Without wildcards LIKE matches only 'groupsync' itself, under the column's
            // collation.
            Execute("DELETE from `dtclockfactory` WHERE resource LIKE 'groupsync';");
        }

        protected override void Down()
        {
        }
    }
}
