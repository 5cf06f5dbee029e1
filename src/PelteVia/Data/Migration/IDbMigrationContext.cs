using System.Data.Common;

namespace PelteVia.Data.Migration;

/// <summary>
/// A context passed to migrations to perform their task.
/// </summary>
public interface IDbMigrationContext : IDbCommandScope
{
    /// <summary>
    /// Constructs a new command within migration.
    /// </summary>
    DbCommand CreateCommand(string sql, params DbParameter[] parameters);

    /// <summary>
    /// Constructs a select command.
    /// </summary>
    IDbSelectCommand CreateSelectCommand(string sql, params DbParameter[] parameters);
}
