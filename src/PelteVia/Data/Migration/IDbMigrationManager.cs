using PelteVia.Linq;
using PelteVia.Threading;
using System.Collections;
using System.Data;
using System.Data.Common;

namespace PelteVia.Data.Migration;

/// <summary>
/// A migration manager.
/// </summary>
public interface IDbMigrationManager
{
    /// <summary>
    /// Whether the migration can be applied to a version beyond the target version of the manager.
    /// </summary>
    bool AllowBeyondTargetVersion { get; set; }

    /// <summary>
    /// Migrations that have been added to the manager.
    /// </summary>
    IEnumerable<IDbMigrationDefinition> Migrations { get; }

    /// <summary>
    /// Whether to attempt to commit at least some migrations even if not all succeeded.
    /// </summary>
    bool PartialCommits { get; set; }

    /// <summary>
    /// Whether the migration should be validated.
    /// </summary>
    bool Validate { get; set; }

    /// <summary>
    /// Target version for ascending migrations.
    /// </summary>
    int? TargetVersion { get; }

    /// <summary>
    /// Tries to add a migration to the manager.
    /// </summary>
    /// <param name="migration"></param>
    /// <returns>Whether the migration was successfully added or it could not because there already is a migration with the same initial version among those added before.</returns>
    bool TryAdd(IDbMigration migration);

    /// <summary>
    /// Adds a migration into the manager or raises an exception otherwise.
    /// </summary>
    /// <param name="migration"></param>
    /// <exception cref="InvalidOperationException">There already is a migration with the same initial version among those added before.</exception>
    void Add(IDbMigration migration);

    /// <summary>
    /// Migrates a database.
    /// </summary>
    /// <param name="connection">Database to run migrations on.</param>
    /// <returns>Completed migration results.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="connection"/> is <see langword="null"/>.</exception>
    /// <exception cref="ObjectDisposedException">The manager has been disposed.</exception>
    /// <exception cref="DirectionConflictException">Ascending migrations will be followed with descending ones or vice versa.</exception>
    /// <exception cref="ValidationException"><see cref="Validate"/> is <see langword="true"/> and a validation has failed.</exception>
    IReadOnlyList<IDbMigrationResult> Run(IDbConnection connection);

    /// <summary>
    /// Asynchronously migrates a database.
    /// </summary>
    /// <param name="connection">Database to run migrations on.</param>
    /// <param name="cancellationToken">Cancellation requests.</param>
    /// <returns>Completed migration results.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="connection"/> is <see langword="null"/>.</exception>
    /// <exception cref="ObjectDisposedException">The manager has been disposed.</exception>
    /// <exception cref="DirectionConflictException">Ascending migrations will be followed with descending ones or vice versa.</exception>
    /// <exception cref="ValidationException"><see cref="Validate"/> is <see langword="true"/> and a validation has failed.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> has been signalled.</exception>
    Task<IReadOnlyList<IDbMigrationResult>> RunAsync(DbConnection connection, CancellationToken cancellationToken = default);

    /// <summary>
    /// Tries to add a migration to the manager.
    /// </summary>
    /// <typeparam name="TMigration">Migration to add.</typeparam>
    /// <returns>Whether the migration was successfully added or it could not because there already is a migration with the same initial version among those added before.</returns>
    bool TryAdd<TMigration>() where TMigration : IDbMigration, new() => TryAdd(new TMigration());

    /// <summary>
    /// Adds a migration into the manager or raises an exception otherwise.
    /// </summary>
    /// <typeparam name="TMigration">Migration to add.</typeparam>
    /// <exception cref="InvalidOperationException">There already is a migration with the same initial version among those added before.</exception>
    void Add<TMigration>() where TMigration : IDbMigration, new() => Add(new TMigration());
}
