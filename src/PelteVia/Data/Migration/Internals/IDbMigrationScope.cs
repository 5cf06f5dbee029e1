using System.ComponentModel;

namespace PelteVia.Data.Migration.Internals;

/// <summary>
/// Scope used by migration runs to record each applied migration and to read the most recently
/// applied one, which decides where the next run starts.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Advanced)]
public interface IDbMigrationScope : IDbCommandScope
{
    /// <summary>
    /// Task unique identifier.
    /// </summary>
    string? TaskId { get; set; }

    /// <summary>
    /// Registers an application for a migration on this scope.
    /// </summary>
    /// <param name="result">Migration which has been applied.</param>
    /// <param name="startedAt">Instant when the migration has been started.</param>
    /// <param name="completedAt">Instant when the migration has been completed.</param>
    void Insert(IDbMigrationResult result, DateTimeOffset startedAt, DateTimeOffset completedAt);

    /// <inheritdoc cref="Insert(IDbMigrationResult, DateTimeOffset, DateTimeOffset)"/>
    Task InsertAsync(IDbMigrationResult result, DateTimeOffset startedAt, DateTimeOffset completedAt, CancellationToken cancellationToken);

    /// <summary>
    /// Selects the last applied migration.
    /// </summary>
    IDbMigrationResult? SelectLast();

    /// <inheritdoc cref="SelectLast"/>
    Task<IDbMigrationResult?> SelectLastAsync(CancellationToken cancellationToken);
}
