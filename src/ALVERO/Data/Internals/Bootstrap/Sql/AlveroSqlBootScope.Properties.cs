using PelteVia.Data;
using PelteVia.Data.Firebird;
using FirebirdSql.Data.FirebirdClient;

namespace ALVERO.Data.Internals.Bootstrap.Sql;

internal sealed partial class AlveroSqlBootScope
{
    /// <summary>
    /// The table of the hinted identifiers, keyed by hint code and path hash.
    /// </summary>
    internal const string TableName = "ALVERO$BOOT_HINTS";

    /// <summary>
    /// The options of the transaction a boot scope runs in.
    /// </summary>
    internal static FbTransactionOptions TransactionOptions { get; }

    private DbCommandScope.Defined<FbSelectCommand> SelectHintedGuidCommand { get; }

    private DbCommandScope.Defined<FbCommand> UpsertHintedGuidCommand { get; }
}
