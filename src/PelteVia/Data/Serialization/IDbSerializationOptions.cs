using System.ComponentModel;
using System.Data.Common;
using System.Text.Json;

namespace PelteVia.Data.Serialization;
#pragma warning disable IDE0079
#pragma warning disable S3261
#pragma warning disable SA1623
#pragma warning disable SA1633
#pragma warning disable SA1642
#pragma warning disable SA1643

/// <summary>
/// A collection of serialization components.
/// </summary>
public interface IDbSerializationOptions
{
    /// <summary>
    /// Serialization agents which are used with priority given
    /// to those which are inserted before earlier.
    /// </summary>
    IEnumerable<IDbSerializationAgent> Agents { get; }

    /// <summary>
    /// Underlying connection.
    /// </summary>
    DbConnection Connection { get; }

    /// <summary>
    /// JSON serializer options.
    /// </summary>
    JsonSerializerOptions JsonOptions { get; }

    /// <summary>
    /// Optional database command scope configuration function.
    /// </summary>
    /// <param name="connection">Connection used when constructing this command scope.</param>
    /// <param name="cancellationToken">Cancellation request to be forwarded to any underlying operation.</param>
    /// <returns>Options to apply when constructing the scope.</returns>
    Func<DbConnection, CancellationToken, ValueTask<DbCommandScopeOptions>> ScopeConfiguration { get; }

    /// <summary>
    /// Table names to include.
    /// </summary>
    /// <remarks>
    /// To filter a single table name, prefer <see cref="TablesFilter"/>. This one is meant for batch filtering.
    /// </remarks>
    IEnumerable<string> TableNames { get; }

    /// <summary>
    /// Table names filter, applied to <see cref="TableNames"/>.
    /// </summary>
    Predicate<string> TablesFilter { get; }

    /// <inheritdoc cref="Exported"/>
    [EditorBrowsable(EditorBrowsableState.Never)]
    EventHandler<DbSerializationEventArgs> OnExported { get; }

    /// <inheritdoc cref="Imported"/>
    [EditorBrowsable(EditorBrowsableState.Never)]
    EventHandler<DbSerializationEventArgs> OnImported { get; }

    /// <summary>
    /// Raised after serializing a record for a dataset on an external stream.
    /// </summary>
    event EventHandler<DbSerializationEventArgs> Exported;

    /// <summary>
    /// Raised after importing a record from a dataset of an external stream.
    /// </summary>
    event EventHandler<DbSerializationEventArgs> Imported;
}
