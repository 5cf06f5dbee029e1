using PelteVia.Data;
using PelteVia.Data.Firebird;
using FirebirdSql.Data.FirebirdClient;

namespace ALVERO.Data.Internals.Bootstrap.Sql;

/// <summary>
/// Represents a boot database command scope based on native SQL commands.
/// </summary>
internal sealed partial class AlveroSqlBootScope : FbCommandScope
{
    static AlveroSqlBootScope()
    {
        // Same locking rules as the other boot scope: wait, exclusive access, and a protected
        // write lock on this table for the whole transaction.
        TransactionOptions = new()
        {
            TransactionBehavior = FbTransactionBehavior.Wait | FbTransactionBehavior.Exclusive,
            LockTables = new Dictionary<string, FbTransactionBehavior>()
            {
                [TableName] = FbTransactionBehavior.LockWrite | FbTransactionBehavior.Protected
            }
        };
    }

    public AlveroSqlBootScope(in DbCommandScopeOptions options) : base(in options)
    {
        SelectHintedGuidCommand = DefineSelectCommand((sqlBuilder) =>
        {
            var az = sqlBuilder.Param("az", FbDbType.SmallInt);
            var hash = sqlBuilder.Param("hash", FbDbType.Binary);

            // A hint is keyed by the pair of hint code and path hash, so each pair selects at most
            // the one row this read expects.
            return $"SELECT b.data FROM {TableName} b WHERE b.az = {az} AND b.hash = {hash}";
        });

        UpsertHintedGuidCommand = DefineCommand((sqlBuilder) =>
        {
            var az = sqlBuilder.Param("az", FbDbType.SmallInt);
            var hash = sqlBuilder.Param("hash", FbDbType.Binary);
            var data = sqlBuilder.Param("data", FbDbType.Binary);

            // UPDATE OR INSERT matches on the table's key, so writing the same hint code and hash
            // again replaces the stored data instead of adding a second row.
            return
                $"UPDATE OR INSERT INTO {TableName} (az, hash, data)\r\nVALUES ({az}, {hash}, {data})";
        });
    }

    /// <summary>
    /// Tries to read a hinted unique identifier from the hint database.
    /// </summary>
    /// <param name="az">
    /// The hint code.
    /// </param>
    /// <param name="hash">
    /// The target's path hash code.
    /// </param>
    /// <param name="cancellationToken">
    /// An optional cancellation token to propagate notification that the operation should be canceled.
    /// </param>
    /// <returns>
    /// An awaitable asynchronous operation that returns the specified <see cref="Guid"/>. Or, <see langword="null"/> if hint cannot be found.
    /// </returns>
    public async ValueTask<Guid?> TryReadHintedGuidAsync(byte az, Guid hash, CancellationToken cancellationToken)
    {
        // The hash is passed as its 16-byte array form, the same form the upsert writes, so both
        // operations key the row the same way.
        var guid = await SelectHintedGuidCommand
            .Invoke(az, hash.ToByteArray())
            .SingleAsync(async (reader, ct) =>
            {
                var hintHashStream = await reader.GetFieldValueAsync<byte[]>("data", cancellationToken).ConfigureAwait(false);

                // The stored bytes must be exactly 16 long, or the Guid constructor throws.
                return new Guid(hintHashStream);
            }, cancellationToken).ConfigureAwait(false);

        // An all-zero identifier is reported as absent, so a stored Guid.Empty is
        // indistinguishable from a missing hint.
        return guid != Guid.Empty ? guid : default(Guid?);
    }

    /// <summary>
    /// Upserts a hinted path to a unique identifier mapping to the hint database.
    /// </summary>
    /// <param name="az">
    /// The hint code.
    /// </param>
    /// <param name="hash">
    /// The target's path hash code.
    /// </param>
    /// <param name="guid">
    /// The unique identifier to upsert.
    /// </param>
    /// <param name="cancellationToken">
    /// An optional cancellation token to propagate notification that the operation should be canceled.
    /// </param>
    /// <returns>
    /// An awaitable asynchronous operation.
    /// </returns>
    public Task UpsertHintedGuidAsync(byte az, Guid hash, Guid guid, CancellationToken cancellationToken)
    {
        // The hash and identifier are both written as 16-byte arrays, matching the form the read
        // expects.
        return UpsertHintedGuidCommand.Invoke(az, hash.ToByteArray(), guid.ToByteArray()).ExecuteNonQueryAsync(cancellationToken);
    }
}
