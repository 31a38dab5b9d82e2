using System;
using System.Reflection;
using DistributedTenantClient.Library;
using DBMigrator.Library;
using MySql.Data.MySqlClient;
using SimpleMigrations.DatabaseProvider;
using SimpleMigrations;
using SimpleMigrations.VersionProvider;

namespace DBMigrator
{
    /// <summary>
    /// Applies pending migrations at start. Any failure is only traced, not rethrown, so startup
    /// carries on.
    /// </summary>
    public static class Migrator
    {
        /// <summary>
        /// Migrations are found only in the assembly holding DistributedTenantClient.Program.
        /// </summary>
        static Assembly migrationsAssembly = typeof(DistributedTenantClient.Program).Assembly;

        public static void Migrate()
        {
            // Must run first, since the connection settings come from Config.
            Config.ReadConfig();
            try
            {
                var databaseProvider = new MysqlDatabaseProvider(DBConnector.Connect(false));
                var migrator = new SimpleMigrator(migrationsAssembly, databaseProvider);
                migrator.Load();
                migrator.MigrateToLatest();
            }
            catch (Exception ex)
            {
                Logs.Trace("Migrator.Migrate : " + ex.ToString());
            }
        }
    }
}
