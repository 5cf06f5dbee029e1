using PelteVia.Data;
using PelteVia.Data.Firebird;
using PelteVia.IO;
using FirebirdSql.Data.FirebirdClient;

namespace ALVERO.Data.Internals.Bootstrap.Sql;

/// <summary>
/// Represents a boot database command scope based on native SQL commands.
/// </summary>
internal sealed partial class EvoSqlBootScope : FbCommandScope
{
    static EvoSqlBootScope()
    {
        // Each instance shares one static option set: wait for locks, take the transaction
        // exclusively and hold a protected write lock on the boot table, so another reader or
        // writer of that table waits until this transaction ends.
        TransactionOptions = new()
        {
            TransactionBehavior = FbTransactionBehavior.Wait | FbTransactionBehavior.Exclusive,
            LockTables = new Dictionary<string, FbTransactionBehavior>()
            {
                [TableName] = FbTransactionBehavior.LockWrite | FbTransactionBehavior.Protected
            }
        };
    }

    /// <summary>
    /// Initializes the command scope and creates its selection commands.
    /// </summary>
    /// <param name="options">
    /// Common database options.
    /// </param>
    public EvoSqlBootScope(in DbCommandScopeOptions options) : base(in options)
    {
        // Both commands are built once per scope and reused for every read, rather than being
        // rebuilt for each call.
        SelectCommand = CreateSelectCommand(SelectSql);
        SelectDbPathCommand = CreateSelectCommand(SelectDbPathSql);
    }

    /// <summary>
    /// Gets a value indicating the selection command to select the local database unique identifier.
    /// </summary>
    internal DbSelectCommand<FbCommand, FbDataReader> SelectCommand { get; }

    /// <summary>
    /// Gets a value indicating the selection command to select the local database path.
    /// </summary>
    internal DbSelectCommand<FbCommand, FbDataReader> SelectDbPathCommand { get; }

    /// <summary>
    /// Reads the database unique identifier from the connected database.
    /// </summary>
    /// <param name="cancellationToken">
    /// An optional cancellation token to propagate notification that the operation should be canceled.
    /// </param>
    /// <returns>
    /// An awaitable asynchronous operation that resolves to a guid that represents a unique identifier for the local database.
    /// </returns>
    public async ValueTask<Guid> ReadGuidAsync(CancellationToken cancellationToken)
    {
        return await SelectCommand.SingleAsync(async (reader, ct) =>
        {
            // The identity is stored as text and parsed, so a value that is not a valid GUID
            // throws instead of yielding a default.
            return Guid.Parse(await reader.GetFieldValueAsync<string>("guid", cancellationToken).ConfigureAwait(false));
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the database path as a single row and returns it as a path value.
    /// </summary>
    public Task<PathString> GetDbPathAsync(CancellationToken cancellationToken)
    {
        return SelectDbPathCommand.SingleAsync(static async (reader, ct) =>
        {
            // The column value is converted to a path string as it stands, with no other change.
            return (PathString)await reader.GetFieldValueAsync<string>("dbPath", ct).ConfigureAwait(false);
        }, cancellationToken);
    }
}
