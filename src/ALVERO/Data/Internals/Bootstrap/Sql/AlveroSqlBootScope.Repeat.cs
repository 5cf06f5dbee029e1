/*
 * Stores and looks up GUID hints in a Firebird table, keyed by a small code and a hash. The static
 * constructor fixes the transaction options. The constructor defines the select and the upsert
 * command once. The two async methods then run those commands, passing GUIDs and hashes as byte
 * arrays, so both directions use the same byte layout.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using PelteVia.Data;
using PelteVia.Data.Firebird;
using FirebirdSql.Data.FirebirdClient;

namespace ALVERO.Data.Internals.Bootstrap.Sql;

internal sealed partial class AlveroSqlBootScope : FbCommandScope
{
    static AlveroSqlBootScope()
    {
        // Exclusive with Wait makes lock conflicts wait instead of failing at once, and the hint
        // table is reserved for protected writes while the transaction runs.
        TransactionOptions = new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Exclusive | FbTransactionBehavior.Wait,
            LockTables = new Dictionary<string, FbTransactionBehavior>
            {
                [TableName] = FbTransactionBehavior.Protected | FbTransactionBehavior.LockWrite
            }
        };
    }

    public AlveroSqlBootScope(in DbCommandScopeOptions options) : base(options)
    {
        SelectHintedGuidCommand = DefineSelectCommand(static sqlBuilder =>
        {
            var az = sqlBuilder.Param("az", FbDbType.SmallInt);
            var hash = sqlBuilder.Param("hash", FbDbType.Binary);
            return $"SELECT b.data FROM {TableName} b WHERE b.az = {az} AND b.hash = {hash}";
        });

        // UPDATE OR INSERT lets a single call both create and replace a hint, so no read is needed
        // first.
        UpsertHintedGuidCommand = DefineCommand(static sqlBuilder =>
        {
            var az = sqlBuilder.Param("az", FbDbType.SmallInt);
            var hash = sqlBuilder.Param("hash", FbDbType.Binary);
            var data = sqlBuilder.Param("data", FbDbType.Binary);
            return $"""
            UPDATE OR INSERT INTO {TableName} (az, hash, data)
            VALUES ({az}, {hash}, {data})
            """;
        });
    }

    public async ValueTask<Guid?> TryReadHintedGuidAsync(byte az, Guid hash, CancellationToken cancellationToken)
    {
        var guid = await SelectHintedGuidCommand([az, hash.ToByteArray()]).SingleAsync(async (reader, ct)
            => new Guid(await reader.GetFieldValueAsync<byte[]>("data", cancellationToken).ConfigureAwait(false)), cancellationToken).ConfigureAwait(false);
        // SingleAsync gives default(Guid) when no row matches, which is mapped to null here; two
        // matching rows throw InvalidOperationException instead.
        return guid != Guid.Empty ? guid : null;
    }

    public Task UpsertHintedGuidAsync(byte az, Guid hash, Guid guid, CancellationToken cancellationToken)
    {
        return UpsertHintedGuidCommand([az, hash.ToByteArray(), guid.ToByteArray()]).ExecuteNonQueryAsync(cancellationToken);
    }
}
