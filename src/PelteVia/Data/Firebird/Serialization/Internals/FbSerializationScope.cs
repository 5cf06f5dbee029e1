/*
 * Serves the serialization contract for Firebird: it lists table names, streams row snapshots of a
 * table, and imports serialized records. The table-list command is prepared once in the
 * constructor, while snapshot and import work is delegated to a helper. That helper receives three
 * callbacks from this class: one creating typed or untyped import parameters, one building
 * commands, and one escaping identifiers as FbIdentifier. On import, one category of Firebird
 * exception is turned into a false result instead of an error.
 */
using PelteVia.Data.Serialization;
using PelteVia.Data.Serialization.Internals;
using FirebirdSql.Data.FirebirdClient;
using System.Data;
using System.Runtime.CompilerServices;

#pragma warning disable DBPRAGMA001 // Quasi tutte le query usate non sono dirette al DB alla quale è inserita

namespace PelteVia.Data.Firebird.Serialization.Internals;

internal sealed partial class FbSerializationScope : FbCommandScope, IDbSerializationScope {
    public FbSerializationScope(in DbCommandScopeOptions options) : base(in options) {
        ListTablesCommand = CreateSelectCommand(SqlListTables);

        _helper = new(CreateImportParameter,
                      CreateCommand,
                      SqlEscape);
    }

    public IAsyncEnumerable<string> ListTablesAsync(CancellationToken cancellationToken)
        => ListTablesCommand.SelectAsync(static async (reader, ct) => (await reader.GetFieldValueAsync<string>("tableName", ct).ConfigureAwait(false)).TrimEnd(), cancellationToken);

    public IAsyncEnumerable<IDbDataRowSnapshot> TakeSnapshotAsync(string tableName, CancellationToken cancellationToken) {
        FbCommand command = _helper.GetSnapshotCommand(new FbIdentifier(tableName));

        // No count command is supplied because snapshots only stream rows and never need a total.
        return new FbSelectCommand(command, null).TakeRowSnapshotsAsync(cancellationToken);
    }

    public async ValueTask<bool> ImportAsync(DbSerializedRecord record, Func<DbImportationSqlArgs, string>? sqlGenerator, CancellationToken cancellationToken) {
        try {
            return await _helper.ImportAsync(record, sqlGenerator, cancellationToken).ConfigureAwait(false);
        }
        catch (FbException exception) when (sqlGenerator is null && FbSafeCommand.SuppressNoDuplication(exception)) {
            return false;
        }
    }

    private DbIdentifier SqlEscape(string identifier) => new FbIdentifier(identifier);

    private FbParameter CreateImportParameter(string name, DbType? dbType) {
        // A null or unlisted DbType, for example DbType.Object, yields null. Byte widens to
        // Integer, and DateTime, DateTime2 and DateTimeOffset all map to TimeStamp.
        FbDbType? fbType = dbType switch {
            DbType.AnsiString => FbDbType.VarChar,
            DbType.Binary => FbDbType.Binary,
            DbType.Byte => FbDbType.Integer,
            DbType.Boolean => FbDbType.Boolean,
            DbType.Currency =>  FbDbType.Numeric,
            DbType.Date => FbDbType.Date,
            DbType.DateTime => FbDbType.TimeStamp,
            DbType.Decimal => FbDbType.Decimal,
            DbType.Double => FbDbType.Double,
            DbType.Guid => FbDbType.Guid,
            DbType.Int16 => FbDbType.SmallInt,
            DbType.Int32 => FbDbType.Integer,
            DbType.Int64 => FbDbType.BigInt,
            DbType.SByte => FbDbType.SmallInt,
            DbType.Single => FbDbType.Float,
            DbType.String => FbDbType.VarChar,
            DbType.Time => FbDbType.Time,
            DbType.UInt16 => FbDbType.SmallInt,
            DbType.UInt32 => FbDbType.Integer,
            DbType.UInt64 => FbDbType.BigInt,
            DbType.VarNumeric => FbDbType.Numeric,
            DbType.AnsiStringFixedLength => FbDbType.Char,
            DbType.StringFixedLength => FbDbType.Char,
            DbType.DateTime2 => FbDbType.TimeStamp,
            DbType.DateTimeOffset => FbDbType.TimeStamp,

            _ => null
        };

        // A typed parameter is created without a value. An untyped one carries DBNull so that
        // Firebird can infer its type.
        return fbType is null ? new FbParameter(name, DBNull.Value) : new FbParameter(name, fbType.Value);
    }
}
