/*
 * Turns an IDbSelectCommand into a sequence of DbDataRowSnapshot values by handing its Select,
 * SelectCounted, SelectAsync and SelectCountedAsync methods a projection that snapshots the
 * reader's current row. The options are captured by each lambda and passed by reference to every
 * snapshot call, and the overloads that take only a CancellationToken pass default options.
 */
using PelteVia.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace PelteVia.Data;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class DbSelectCommandExtensions
{
    public static IEnumerable<DbDataRowSnapshot> TakeRowSnapshots(this IDbSelectCommand selectCommand,
        DbDataSnapshotOptions options = default) =>
        selectCommand.Select(reader => reader.TakeRowSnapshot(in options));

    /// <summary>
    /// The row position argument of the counted projection is discarded; the out count is filled by
    /// SelectCounted itself.
    /// </summary>
    public static IEnumerable<DbDataRowSnapshot> TakeCountedRowSnapshots(this IDbSelectCommand selectCommand,
        out long count, DbDataSnapshotOptions options = default) =>
        selectCommand.SelectCounted(out count,
            (DbDataReader reader, in AsyncCountablePosition _) => reader.TakeRowSnapshot(in options));

    /// <summary>
    /// The Task from TakeRowSnapshotAsync is wrapped in a ValueTask to fit the projection, and each
    /// row uses the token that SelectAsync hands to the lambda.
    /// </summary>
    public static IAsyncEnumerable<DbDataRowSnapshot> TakeRowSnapshotsAsync(this IDbSelectCommand selectCommand,
        DbDataSnapshotOptions options = default, CancellationToken cancellationToken = default) =>
        selectCommand.SelectAsync(
            (reader, ct) => new ValueTask<DbDataRowSnapshot>(reader.TakeRowSnapshotAsync(in options, ct)),
            cancellationToken);

    public static IAsyncEnumerable<DbDataRowSnapshot>
        TakeRowSnapshotsAsync(this IDbSelectCommand selectCommand, CancellationToken cancellationToken) =>
        selectCommand.TakeRowSnapshotsAsync(default, cancellationToken);

    /// <summary>
    /// As in the uncounted form, only the reader and per-row token are used; the middle position
    /// argument is ignored.
    /// </summary>
    public static IAsyncCountableEnumerable<DbDataRowSnapshot> TakeCountedRowSnapshotsAsync(
        this IDbSelectCommand selectCommand, DbDataSnapshotOptions options = default, CancellationToken cancellationToken = default) =>
        selectCommand.SelectCountedAsync(
            (reader, _, ct) => new ValueTask<DbDataRowSnapshot>(reader.TakeRowSnapshotAsync(in options, ct)),
            cancellationToken);

    public static IAsyncCountableEnumerable<DbDataRowSnapshot> TakeCountedRowSnapshotsAsync(
        this IDbSelectCommand selectCommand, CancellationToken cancellationToken) =>
        selectCommand.TakeCountedRowSnapshotsAsync(default, cancellationToken);
}
