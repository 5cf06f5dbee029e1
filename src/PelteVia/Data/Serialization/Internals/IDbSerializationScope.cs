using System.ComponentModel;

namespace PelteVia.Data.Serialization.Internals;

#pragma warning disable IDE0079
#pragma warning disable S3265

/// <summary>
/// Scope that lists tables, snapshots rows and injects serialized records over one connection and
/// its optional transaction.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public interface IDbSerializationScope : IDbCommandScope
{
    /// <summary>
    /// Lists all the tables found in connected database.
    /// </summary>
    IAsyncEnumerable<string> ListTablesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Takes a snapshot of the dataset table, if found, at current identifier position.
    /// </summary>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> has requested cancellation.</exception>
    /// <exception cref="Exception">Generic exceptions may be raised by underlying components.</exception>
    /// <returns>A 1-length enumerable if a dataset is found, otherwise empty.</returns>
    IAsyncEnumerable<IDbDataRowSnapshot> TakeSnapshotAsync(string tableName, CancellationToken cancellationToken);

    /// <summary>
    /// Injects into the dataset table held record data (if any).
    /// </summary>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> has requested cancellation.</exception>
    /// <exception cref="Exception">Generic exceptions may be raised by underlying components.</exception>
    /// <returns><see langword="true"/> if record referred to the current dataset table, otherwise <see langword="false"/>.</returns>
    ValueTask<bool> ImportAsync(DbSerializedRecord record, Func<DbImportationSqlArgs, string> sqlGenerator, CancellationToken cancellationToken);
}
