using System.Data.Common;

namespace PelteVia.Data.Migration;

/// <summary>
/// A migration with up and down implementations.
/// </summary>
/// <remarks>
/// Methods are not required to respect any cancellation token or
/// making synchronous procedures asynchronous in general.
/// </remarks>
public interface IDbMigration : IDbMigrationDefinition
{
    /// <summary>
    /// Applies a migration onto a database.
    /// </summary>
    void Apply(DbTransaction migrationTransaction);

    /// <inheritdoc cref="Apply(System.Data.Common.DbTransaction)"/>
    Task ApplyAsync(DbTransaction migrationTransaction, CancellationToken cancellationToken);
}
