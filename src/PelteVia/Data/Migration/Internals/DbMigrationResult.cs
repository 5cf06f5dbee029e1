using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Text;

namespace PelteVia.Data.Migration.Internals;

/// <summary>
/// Default database migration result.
/// </summary>
[DebuggerDisplay("{AsString}")]
public class DbMigrationResult : IDbMigrationResult
{
    /// <summary>
    /// Constructs a migration result.
    /// </summary>
    /// <param name="connection">Connection on which the migration has been run.</param>
    /// <param name="initialVersion">Initial version where the migration has been applied.</param>
    /// <param name="finalVersion">Final version where the migration has been applied.</param>
    /// <param name="startedAt">Instant when the migration has been started.</param>
    /// <param name="completedAt">Instant when the migration has been completed.</param>
    /// <param name="actor">Actor who has requested the migration to be applied.</param>
    public DbMigrationResult(DbConnection connection, int? initialVersion, int finalVersion, DateTime startedAt, DateTime? completedAt, string actor)
    {
        // The display text is computed on first access and cached, so the debugger view never
        // reruns ToString. Because every property is init-only, the cached text stays in step
        // unless an object initializer changes a value after construction.
        _asStringLazy = new Lazy<string>(ToString);
        Connection = connection;
        InitialVersion = initialVersion;
        FinalVersion = finalVersion;
        StartedAt = startedAt;
        CompletedAt = completedAt;
        Actor = actor;
    }

    /// <summary>
    /// Constructs a migration result.
    /// </summary>
    /// <param name="connection">Connection on which the migration has been run.</param>
    /// <param name="initialVersion">Initial version where the migration has been applied.</param>
    /// <param name="finalVersion">Final version where the migration has been applied.</param>
    /// <param name="startedAt">Instant when the migration has been started.</param>
    /// <param name="actor">Actor who has requested the migration to be applied.</param>
    public DbMigrationResult(DbConnection connection, int? initialVersion, int finalVersion, DateTime startedAt, string actor)
        : this(connection, initialVersion, finalVersion, startedAt, completedAt: null, actor)
    { }

    /// <summary>
    /// Constructs a migration result as a copy of another with a given ending instant.
    /// </summary>
    /// <param name="copyFrom">Partial copy from.</param>
    /// <param name="completedAt"></param>
    public DbMigrationResult(DbMigrationResult copyFrom, DateTime completedAt)
        : this(copyFrom.Connection, copyFrom.InitialVersion, copyFrom.FinalVersion, copyFrom.StartedAt, completedAt, copyFrom.Actor)
    { }

    /// <inheritdoc/>
    public DbConnection Connection { get; init; }

    /// <inheritdoc/>
    IDbConnection IDbMigrationResult.Connection => Connection;

    /// <summary>
    /// Equality and hashing use Connection, InitialVersion, FinalVersion and StartedAt only, so a
    /// copy made with a completion instant still equals the incomplete result it came from.
    /// </summary>
    public int? InitialVersion { get; init; }

    /// <inheritdoc/>
    public int FinalVersion { get; init; }

    /// <inheritdoc/>
    public string? Actor { get; init; }
    
    /// <inheritdoc/>
    public DateTime StartedAt { get; init; }

    /// <inheritdoc/>
    public DateTime? CompletedAt { get; init; }

    /// <inheritdoc/>
    public override int GetHashCode() => HashCode.Combine(Connection, InitialVersion, FinalVersion, StartedAt);

    /// <inheritdoc/>
    public override bool Equals(object? obj) =>
        obj is IDbMigrationResult result
        && result.Connection == Connection
        && result.InitialVersion == InitialVersion
        && result.FinalVersion == FinalVersion
        && result.StartedAt == StartedAt;

    /// <summary>
    /// Debugger display, rendered without debugger exceptions.
    /// </summary>
    public string AsString => _asStringLazy.Value;

    private readonly Lazy<string> _asStringLazy;

    /// <inheritdoc/>
    public override string ToString()
    {
        var sb = new StringBuilder();

        // A null initial version marks the first migration and renders as "<Null>", as in the path
        // string.
        if (InitialVersion is not null)
        {
            var asVersion = InitialVersion.GetValueOrDefault();
            sb.Append(asVersion);
        }
        else
            sb.Append("<Null>");

        sb.Append(" -> ");
        sb.Append(FinalVersion);
        sb.Append(" (");
        // A completed result shows its completion instant. An incomplete one shows its start
        // instant prefixed with '*', for example "3 -> 4 (*start)".
        if (CompletedAt is not null)
        {
            _ = sb.Append(CompletedAt);
        }
        else
        {
            _ = sb.Append('*').Append(StartedAt);
        }

        // The actor is appended only when it is non-empty, so no dangling ", " is written.
        if (Actor is not null and { Length: > 0 })
        {
            sb.Append(", ");
            sb.Append(Actor);
        }
        sb.Append(')');

        return sb.ToString();
    }
}
