using FirebirdSql.Data.FirebirdClient;

namespace ALVERO.Data.Internals.Bootstrap.Sql;

internal sealed partial class EvoSqlBootScope
{
    /// <summary>
    /// The boot table that EvoDbBoot_0_1 creates and EvoDbBoot_1_2 fills.
    /// </summary>
    internal const string TableName = "ALVERO$BOOT";

    /// <summary>
    /// The options of the transaction a boot scope runs in.
    /// </summary>
    internal static FbTransactionOptions TransactionOptions { get; }

    /// <summary>
    /// The database's identifier: row 1 of the boot table, as text.
    /// </summary>
    private const string SelectSql = $"SELECT UUID_TO_CHAR(b.data) AS guid FROM {TableName} b WHERE b.v = 1";

    /// <summary>
    /// The path of the database file, as the server sees it.
    /// </summary>
    private const string SelectDbPathSql = "SELECT m.MON$DATABASE_NAME AS dbPath FROM MON$DATABASE m";
}
