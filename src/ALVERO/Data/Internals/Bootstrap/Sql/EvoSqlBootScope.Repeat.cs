/*
 * Reads the local database's unique identifier and its file path from the boot database. Each
 * value comes from a select command that the constructor builds once from SelectSql or
 * SelectDbPathSql and that every call reuses. All instances share the transaction options set by
 * the static constructor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using PelteVia.Data;
using PelteVia.Data.Firebird;
using PelteVia.IO;
using FirebirdSql.Data.FirebirdClient;

namespace ALVERO.Data.Internals.Bootstrap.Sql;

internal sealed partial class EvoSqlBootScope : FbCommandScope
{
    /// <summary>
    /// Runs once for the type, so the table lock and the wait behaviour apply to every scope
    /// instance.
    /// </summary>
    static EvoSqlBootScope()
    {
        TransactionOptions = new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Exclusive | FbTransactionBehavior.Wait,
            LockTables = new Dictionary<string, FbTransactionBehavior>
            {
                [TableName] = FbTransactionBehavior.Protected | FbTransactionBehavior.LockWrite
            }
        };
    }

    public EvoSqlBootScope(in DbCommandScopeOptions options) : base(options)
    {
        SelectCommand = CreateSelectCommand(SelectSql);
        SelectDbPathCommand = CreateSelectCommand(SelectDbPathSql);
    }

    public async ValueTask<Guid> ReadGuidAsync(CancellationToken cancellationToken)
    {
        // The guid column is read as text and parsed, so a stored value that is not a valid Guid
        // string throws FormatException.
        return await SelectCommand.SingleAsync(async (FbDataReader reader, CancellationToken token)
            => Guid.Parse(await reader.GetFieldValueAsync<string>("guid",cancellationToken).ConfigureAwait(false)),cancellationToken).ConfigureAwait(false);
    }

    public Task<PathString> GetDbPathAsync(CancellationToken cancellationToken)
    {
        return SelectDbPathCommand.SingleAsync(static async (reader, ct) => (PathString)await reader.GetFieldValueAsync<string>("dbPath", ct).ConfigureAwait(false), cancellationToken);
    }
}
