using PelteVia.Data.Serialization.Internals;
using FirebirdSql.Data.FirebirdClient;

namespace PelteVia.Data.Firebird.Serialization.Internals;

internal sealed partial class FbSerializationScope {
    /// <summary>
    /// The user tables of the database: system tables and views are left out.
    /// </summary>
    private const string SqlListTables =
        "SELECT r.RDB$RELATION_NAME AS tableName\r\n" +
        "FROM RDB$RELATIONS r\r\n" +
        "WHERE COALESCE(r.RDB$SYSTEM_FLAG, 0) = 0 AND r.RDB$VIEW_BLR IS NULL\r\n" +
        "ORDER BY r.RDB$RELATION_NAME";

    private readonly FbSelectCommand ListTablesCommand;

    private readonly DbSerializationScopeCore<FbCommand, FbParameter> _helper;
}
