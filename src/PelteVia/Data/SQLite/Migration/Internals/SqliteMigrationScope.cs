using System.Data.Common;
using Microsoft.Data.Sqlite;
#if !NETCOREAPP3_1_OR_GREATER
using System.Runtime.CompilerServices;
#endif
using PelteVia.Data.Migration;
using PelteVia.Data.Migration.Internals;
#if NETCOREAPP3_1_OR_GREATER
#endif

namespace PelteVia.Data.SQLite.Migration.Internals;

#if NETCOREAPP3_1_OR_GREATER
internal sealed partial class SqliteMigrationScope : SqliteCommandScope, IDbMigrationScope
{
    public SqliteMigrationScope(in DbCommandScopeOptions options, string tableName)
        : base(options)
    {
        tableName = tableName?.Replace("'", "''");

        string createTableSql = $"""
                                 CREATE TABLE IF NOT EXISTS '{tableName}' (
                                     initial_version INTEGER,
                                     final_version INTEGER NOT NULL,
                                     started_at INTEGER NOT NULL,
                                     completed_at INTEGER NOT NULL,
                                     actor TEXT,
                                     CONSTRAINT '{tableName}_PK' UNIQUE (initial_version),
                                     CONSTRAINT '{tableName}_PK' PRIMARY KEY (final_version),
                                     CONSTRAINT '{tableName}_FK' FOREIGN KEY (initial_version) REFERENCES '{tableName}' (final_version) ON DELETE SET NULL ON UPDATE CASCADE
                                 );
                                 CREATE INDEX IF NOT EXISTS '{tableName}_final_version_IDX' ON '{tableName}' (final_version DESC);
                                 """;
        this.CreateTableCommand = this.CreateCommand(createTableSql);

        string selectSql = $"SELECT * FROM '{tableName}' ORDER BY final_version DESC LIMIT 1";
        this.SelectCommand = this.CreateSelectCommand(selectSql);

        this.InsertCommand = this.DefineCommand(sqlBuilder =>
        {
            var initialVersion = sqlBuilder.Param("@initialVersion", SqliteType.Integer);
            var finalVersion = sqlBuilder.Param("@finalVersion", SqliteType.Integer);
            var startedAt = sqlBuilder.Param("@startedAt", SqliteType.Integer);
            var completedAt = sqlBuilder.Param("@completedAt", SqliteType.Integer);
            var actor = sqlBuilder.Param("@actor", SqliteType.Text);

            return $"""
                    INSERT INTO '{tableName}'
                        (initial_version, final_version, started_at, completed_at, actor)
                    VALUES
                        ({initialVersion}, {finalVersion}, {startedAt}, {completedAt}, {actor})
                    """;
        });
    }

    public void TryCreateTable()
    {
        this.CreateTableCommand.ExecuteNonQuery();
    }

    public Task TryCreateTableAsync(CancellationToken cancellationToken)
    {
        return this.CreateTableCommand.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task InsertAsync(IDbMigrationResult result, DateTimeOffset startedAt, DateTimeOffset completedAt, CancellationToken cancellationToken)
    {
        await this.InsertCommand(
            result.InitialVersion,
            result.FinalVersion,
            startedAt.ToUnixTimeMilliseconds(),
            completedAt.ToUnixTimeMilliseconds(),
            result.Actor
        ).ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public void Insert(IDbMigrationResult result, DateTimeOffset startedAt, DateTimeOffset completedAt)
    {
        this.InsertCommand(
            result.InitialVersion,
            result.FinalVersion,
            startedAt.ToUnixTimeMilliseconds(),
            completedAt.ToUnixTimeMilliseconds(),
            result.Actor
        ).ExecuteNonQuery();
    }

    public Task<IDbMigrationResult> SelectLastAsync(CancellationToken cancellationToken)
    {
        return this.SelectCommand.SingleAsync<IDbMigrationResult>(async (reader, token) =>
        {
            var fromVersion = await reader.GetNullableFieldValueAsync<int?>("initial_version", cancellationToken).ConfigureAwait(false);
            var toVersion = await reader.GetFieldValueAsync<int>("final_version", cancellationToken).ConfigureAwait(false);
            var startedAtMs = await reader.GetFieldValueAsync<long>("started_at", cancellationToken).ConfigureAwait(false);
            var completedAtMs = await reader.GetFieldValueAsync<long>("completed_at", cancellationToken).ConfigureAwait(false);
            var actor = await reader.GetNullableFieldValueAsync<string>("actor", cancellationToken).ConfigureAwait(false);

            var startedAt = DateTimeOffset.FromUnixTimeMilliseconds(startedAtMs).LocalDateTime;
            var completedAt = DateTimeOffset.FromUnixTimeMilliseconds(completedAtMs).LocalDateTime;

            return new DbMigrationResult(
                connection: this.Connection,
                fromVersion,
                toVersion,
                startedAt,
                completedAt,
                actor
            );
        }, cancellationToken);
    }

    public IDbMigrationResult SelectLast()
    {
        return this.SelectCommand.Single(reader =>
        {
            var fromVersion = reader.GetNullableFieldValue<int?>("initial_version");
            var toVersion = reader.GetFieldValue<int>("final_version");
            var startedAtMs = reader.GetFieldValue<long>("started_at");
            var completedAtMs = reader.GetFieldValue<long>("completed_at");
            var actor = reader.GetNullableFieldValue<string?>("actor");

            var startedAt = DateTimeOffset.FromUnixTimeMilliseconds(startedAtMs).LocalDateTime;
            var completedAt = DateTimeOffset.FromUnixTimeMilliseconds(completedAtMs).LocalDateTime;

            return new DbMigrationResult(
                connection: this.Connection,
                fromVersion,
                toVersion,
                startedAt,
                completedAt,
                actor
            );
        });
    }

    private IDbMigrationResult ReadResult(SqliteDataReader reader)
    {
        var fromVersion = reader.GetNullableFieldValue<int?>("initial_version");
        var toVersion = reader.GetFieldValue<int>("final_version");
        var startedAtMs = reader.GetFieldValue<long>("started_at");
        var completedAtMs = reader.GetFieldValue<long>("completed_at");
        var actor = reader.GetNullableFieldValue<string?>("actor");

        var startedAt = DateTimeOffset.FromUnixTimeMilliseconds(startedAtMs).LocalDateTime;
        var completedAt = DateTimeOffset.FromUnixTimeMilliseconds(completedAtMs).LocalDateTime;

        return new DbMigrationResult(
            connection: this.Connection,
            fromVersion,
            toVersion,
            startedAt,
            completedAt,
            actor
        );
    }
}
#endif
