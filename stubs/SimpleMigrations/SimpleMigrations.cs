// Stand-in for Simple.Migrations (not served): what DBMigrator.Migrator and its migrations call.
// SimpleMigrator(assembly, provider).Load() finds the [Migration] classes in the assembly (public or
// not) and reads the database's current version; MigrateToLatest() runs Up of every migration above
// that version, in version order, recording each in the version table as it completes. A second run
// finds nothing to apply.
using System.Data.Common;
using System.Reflection;
using SimpleMigrations.VersionProvider;

namespace SimpleMigrations
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class MigrationAttribute : Attribute
    {
        public MigrationAttribute(long version, string description = null) { Version = version; Description = description; }
        public long Version { get; }
        public string Description { get; }
    }

    public abstract class Migration
    {
        DbConnection _connection;

        protected abstract void Up();
        /// <summary>
        /// This stub never calls Down. Simple.Migrations runs it when MigrateTo targets a lower
        /// version.
        /// </summary>
        protected abstract void Down();

        protected void Execute(string sql)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Up runs here on the bare connection with no transaction, whereas Simple.Migrations by
        /// default wraps each migration in a transaction of its own.
        /// </summary>
        internal void RunUp(DbConnection connection) { _connection = connection; Up(); }
    }

    public interface IDatabaseProvider
    {
        DbConnection Connection { get; }
        MysqlVersionProvider VersionProvider { get; }
    }

    public class SimpleMigrator
    {
        readonly Assembly _assembly;
        readonly IDatabaseProvider _provider;
        List<(long Version, string Description, Type Type)> _migrations;
        long _current;

        public SimpleMigrator(Assembly migrationsAssembly, IDatabaseProvider databaseProvider)
        {
            _assembly = migrationsAssembly;
            _provider = databaseProvider;
        }

        public void Load()
        {
            Type[] types;
            try { types = _assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            _migrations = types
                .Where(t => typeof(Migration).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (t, a: t.GetCustomAttribute<MigrationAttribute>()))
                .Where(x => x.a != null)
                .Select(x => (x.a.Version, x.a.Description ?? x.t.Name, x.t))
                .OrderBy(m => m.Version).ToList();
            var dup = _migrations.GroupBy(m => m.Version).FirstOrDefault(g => g.Count() > 1);
            if (dup != null) throw new InvalidOperationException($"More than one migration has version {dup.Key}");
            _current = _provider.VersionProvider.EnsureCreatedAndGetCurrentVersion(_provider.Connection);
        }

        public void MigrateToLatest()
        {
            if (_migrations == null) throw new InvalidOperationException("Load() must be called first");
            var v = _provider.VersionProvider;
            var conn = _provider.Connection;
            v.AcquireLock(conn);
            try
            {
                // Another instance may have migrated while this one waited for the lock.
                _current = v.GetCurrentVersion(conn);
                foreach (var m in _migrations.Where(m => m.Version > _current))
                {
                    var migration = (Migration)Activator.CreateInstance(m.Type, nonPublic: true);
                    migration.RunUp(conn);
                    v.Record(conn, m.Version, m.Description);
                    _current = m.Version;
                }
            }
            finally { v.ReleaseLock(conn); }
        }
    }
}

namespace SimpleMigrations.VersionProvider
{
    // The version table on MySQL/MariaDB: one row per applied migration; the current version is the highest.
    public class MysqlVersionProvider
    {
        public string TableName { get; } = "VersionInfo";
        const string LockName = "SimpleMigrations-migrate";

        static object Scalar(DbConnection c, string sql, params (string, object)[] args)
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (n, v) in args) { var p = cmd.CreateParameter(); p.ParameterName = n; p.Value = v; cmd.Parameters.Add(p); }
            return cmd.ExecuteScalar();
        }

        public long EnsureCreatedAndGetCurrentVersion(DbConnection c)
        {
            Scalar(c, $"CREATE TABLE IF NOT EXISTS `{TableName}` (`Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY, `Version` BIGINT NOT NULL, " +
                      "`AppliedOn` DATETIME NOT NULL, `Description` VARCHAR(255) NOT NULL)");
            return GetCurrentVersion(c);
        }

        public long GetCurrentVersion(DbConnection c) =>
            Scalar(c, $"SELECT MAX(`Version`) FROM `{TableName}`") is object v and not DBNull ? Convert.ToInt64(v) : 0;

        public void Record(DbConnection c, long version, string description) =>
            Scalar(c, $"INSERT INTO `{TableName}` (`Version`, `AppliedOn`, `Description`) VALUES (@v, UTC_TIMESTAMP(), @d)", ("@v", version), ("@d", description));

        // Serialises concurrent migrators on the same database (e.g. two instances starting at once).
        public void AcquireLock(DbConnection c)
        {
            if (Convert.ToInt64(Scalar(c, "SELECT GET_LOCK(@n, 600)", ("@n", LockName))) != 1)
                throw new TimeoutException("Could not take the migration lock");
        }

        public void ReleaseLock(DbConnection c) => Scalar(c, "SELECT RELEASE_LOCK(@n)", ("@n", LockName));
    }
}

namespace SimpleMigrations.DatabaseProvider
{
    public class MysqlDatabaseProvider : IDatabaseProvider
    {
        public MysqlDatabaseProvider(DbConnection connection)
        {
            Connection = connection;
            if (connection.State != System.Data.ConnectionState.Open) connection.Open();
        }

        public DbConnection Connection { get; }
        public MysqlVersionProvider VersionProvider { get; } = new MysqlVersionProvider();
    }
}
