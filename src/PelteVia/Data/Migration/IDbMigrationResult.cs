using System.Data;

namespace PelteVia.Data.Migration;

/// <summary>
/// Represents the result of an applied database migration.
/// </summary>
public interface IDbMigrationResult : IDbMigrationDefinition
{
    /// <summary>
    /// Connection on which the migration has been run.
    /// </summary>
    IDbConnection Connection { get; }

    /// <summary>
    /// Instant when the migration has been started.
    /// </summary>
    DateTime StartedAt { get; }

    /// <summary>
    /// Instant when the migration has been completed.
    /// </summary>
    /// <remarks>
    /// When <see langword="null"/> it means the migration was incomplete.
    /// </remarks>
    DateTime? CompletedAt { get; }
}
