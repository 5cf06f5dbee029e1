/*
 * Tests the Firebird and SQLite data layers against throwaway databases. They cover migration
 * managers that apply versioned steps once and roll back a failing step, a command scope that
 * enumerates rows with their position and count, and a serializer whose dump is loaded into an
 * empty copy of the same schema. Each test builds its own database, through TestFirebird or a temp
 * SQLite file, so no state is shared between tests.
 */
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;
using PelteVia.Data;
using PelteVia.Data.Firebird;
using PelteVia.Data.Firebird.Migration;
using PelteVia.Data.Firebird.Security;
using PelteVia.Data.Firebird.Serialization;
using PelteVia.Data.Migration;
using PelteVia.Data.SQLite.Migration;
using Xunit;

namespace ALVERO.Tests;

public class DataTests
{
    /// <summary>
    /// A minimal migration whose step is a list of raw SQL strings, each turned into one command by
    /// the migration context. A null from marks the step that runs when no version is recorded yet.
    /// </summary>
    private sealed class FbStep(int? from, int to, params string[] sql) : FbMigration
    {
        public override int? InitialVersion => from;
        public override int FinalVersion => to;
        protected override IEnumerable<FbCommand> GetMigrationCommands(IFbMigrationContext context) => sql.Select(context.CreateCommand);
    }

    /// <summary>
    /// Exposes the protected CreateSelectCommand so the test can build select commands inside a
    /// scope begun on a connection.
    /// </summary>
    private sealed class Scope(in DbCommandScopeOptions options) : FbCommandScope(in options)
    {
        public FbSelectCommand Select(string sql) => CreateSelectCommand(sql);
    }

    [Fact]
    public async Task FbMigrationManager_RunsPendingMigrationsOnce()
    {
        using var db = new TestFirebird();
        // A fresh manager is built for each run, so the second run can learn what was applied only
        // from the TEST$MIGRATIONS table, not from state in memory.
        FbMigrationManager Manager()
        {
            var manager = new FbMigrationManager("TEST$MIGRATIONS") { PublicPrivileges = FbTablePrivileges.All };
            manager.Add(new FbStep(null, 1, "CREATE TABLE T (ID INTEGER NOT NULL PRIMARY KEY)"));
            // The second step also carries a grant passed as one more SQL string. The final
            // assertion expects two privilege rows for that user on T, one for the select and one
            // for the column update.
            manager.Add(new FbStep(1, 2, "INSERT INTO T (ID) VALUES (1)",
                new FbGrantSql("ALVERO_TEST", FbTablePermission.Select("T"), FbTablePermission.Update("T", "ID"))!));
            return manager;
        }

        // The first run reports both steps in order of their final versions, 1 then 2. The second
        // run, on a new connection and a new manager, finds nothing pending.
        await using (var connection = db.Open())
            Assert.Equal([1, 2], (await Manager().RunAsync(connection)).Select(r => r.FinalVersion));
        await using (var connection = db.Open())
            Assert.Empty(await Manager().RunAsync(connection));

        // Two rows in the version table, one per applied step, and one row in T show that the
        // insert step ran exactly once.
        Assert.Equal(2, Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM \"TEST$MIGRATIONS\"")));
        Assert.Equal(1, Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM T")));
        Assert.Equal(2, Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM RDB$USER_PRIVILEGES WHERE RDB$USER = 'ALVERO_TEST' AND RDB$RELATION_NAME = 'T'")));
    }

    [Fact]
    public async Task FbMigrationManager_FailingMigrationRollsBack()
    {
        using var db = new TestFirebird();
        var manager = new FbMigrationManager("TEST$MIGRATIONS") { PublicPrivileges = FbTablePrivileges.All };
        manager.Add(new FbStep(null, 1, "CREATE TABLE T (ID INTEGER NOT NULL PRIMARY KEY)"));
        // The second step inserts a valid row and then fails on a table that does not exist, so
        // the whole step must be undone.
        manager.Add(new FbStep(1, 2, "INSERT INTO T (ID) VALUES (1)", "INSERT INTO MISSING_TABLE (ID) VALUES (1)"));

        await using (var connection = db.Open())
            await Assert.ThrowsAsync<DbMigrationException>(() => manager.RunAsync(connection));

        // The insert from the failed step is gone and the recorded version stays at 1: step 1
        // stayed committed while step 2 was rolled back.
        Assert.Equal(0, Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM T")));
        Assert.Equal(1, Convert.ToInt32(db.Scalar("SELECT MAX(final_version) FROM \"TEST$MIGRATIONS\"")));
    }

    [Fact]
    public async Task SelectCommand_CountsAndEnumeratesRows()
    {
        using var db = new TestFirebird();
        db.Execute("CREATE TABLE T (ID INTEGER NOT NULL, NAME VARCHAR(10))");
        // Three rows are inserted in one statement by selecting constants from RDB$DATABASE,
        // Firebird's single-row system table.
        db.Execute("INSERT INTO T SELECT 1, 'uno' FROM RDB$DATABASE UNION ALL SELECT 2, 'due' FROM RDB$DATABASE UNION ALL SELECT 3, 'tre' FROM RDB$DATABASE");

        await using var connection = db.Open();
        await using var scope = new Scope(await connection.BeginScopeAsync(CancellationToken.None));
        // SelectCountedAsync gives each row its zero-based position and the total row count. For
        // the second of three rows the projection yields 2/3:due.
        var rows = scope.Select("SELECT ID, NAME FROM T ORDER BY ID")
            .SelectCountedAsync(async (reader, position, ct) => $"{position.Current + 1}/{position.Count}:{await reader.GetFieldValueAsync<string>(1, ct)}");

        // The same sequence is enumerated twice, once to count and once to list, and yields the
        // same three rows both times.
        Assert.Equal(3, await rows.CountAsync());
        Assert.Equal(["1/3:uno", "2/3:due", "3/3:tre"], await rows.ToListAsync());
        Assert.Equal("due", await scope.Select("SELECT NAME FROM T WHERE ID = 2").SingleAsync((reader, ct) => new ValueTask<string>(reader.GetString(0))));
        // SingleAsync returns null rather than throwing when the query yields no row.
        Assert.Null(await scope.Select("SELECT NAME FROM T WHERE ID = 9").SingleAsync((reader, ct) => new ValueTask<string>(reader.GetString(0))));
    }

    [Fact]
    public async Task FbSerializer_ExportsRowsAndImportsThemIntoEmptyCopy()
    {
        // Both databases get the same schema so a dump of one can be imported into the other. The
        // NUMERIC(9,2) column checks that decimals come through.
        const string Schema = "CREATE TABLE T (ID INTEGER NOT NULL PRIMARY KEY, NAME VARCHAR(20), PRICE NUMERIC(9,2))";
        using var source = new TestFirebird();
        source.Execute(Schema);
        source.Execute("INSERT INTO T VALUES (1, 'tazza', 3.50)");
        // The NULL name checks that a null column value passes through export and import.
        source.Execute("INSERT INTO T VALUES (2, NULL, 12.00)");
        using var copy = new TestFirebird();
        copy.Execute(Schema);

        using var dump = new MemoryStream();
        await using (var connection = source.Open())
            await FbSerializer.ExportAsync(dump, new FbSerializationOptions(connection));
        Assert.Contains("tazza", Encoding.UTF8.GetString(dump.ToArray()));

        // Rewinding is needed because the export leaves the stream positioned at its end, where
        // the import would find nothing to read.
        dump.Position = 0;
        await using (var connection = copy.Open())
            await FbSerializer.ImportAsync(dump, new FbSerializationOptions(connection));

        Assert.Equal("tazza", copy.Scalar("SELECT NAME FROM T WHERE ID = 1"));
        // Firebird returns NUMERIC as decimal, so it compares equal to 12.00m.
        Assert.Equal(12.00m, copy.Scalar("SELECT PRICE FROM T WHERE ID = 2"));
    }

    /// <summary>
    /// The same shape as FbStep, but with exactly one SQL statement per step.
    /// </summary>
    private sealed class SqliteStep(int? from, int to, string sql) : SqliteMigration
    {
        public override int? InitialVersion => from;
        public override int FinalVersion => to;
        protected override IEnumerable<SqliteCommand> GetMigrationCommands(ISqliteMigrationContext context) => [context.CreateCommand(sql)];
    }

    [Fact]
    public async Task SqliteMigrationManager_MigratesOnce()
    {
        // A file database under a random name, deleted in finally, so every run starts empty.
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".db");
        try
        {
            SqliteMigrationManager Manager()
            {
                var manager = new SqliteMigrationManager("TEST$MIGRATIONS");
                manager.Add(new SqliteStep(null, 1, "CREATE TABLE T (ID INTEGER PRIMARY KEY)"));
                manager.Add(new SqliteStep(1, 2, "INSERT INTO T (ID) VALUES (7)"));
                return manager;
            }

            // Pooling=False keeps no pooled handle on the file after the connection closes, so the
            // File.Delete in finally can remove it.
            await using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
            await connection.OpenAsync();
            // Both managers run on the same open connection. The second one finds version 2
            // already recorded and returns an empty result.
            Assert.Equal(2, (await Manager().RunAsync(connection)).Count);
            Assert.Empty(await Manager().RunAsync(connection));

            await using var command = new SqliteCommand("SELECT ID FROM T", connection);
            // SQLite returns INTEGER values as long, hence 7L.
            Assert.Equal(7L, await command.ExecuteScalarAsync());
        }
        finally
        {
            File.Delete(path);
        }
    }
}
