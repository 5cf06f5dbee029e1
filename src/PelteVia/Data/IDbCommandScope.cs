using PelteVia.Threading;
using System.Data;
using System.Diagnostics.CodeAnalysis;

namespace PelteVia.Data;

/// <summary>
/// A disposable context holding a database command alongside additional options and resources.
/// </summary>
/// <seealso cref="IDbMigrationContext"/>
public interface IDbCommandScope : IDisposable, ILibAsyncDisposable
{
    /// <summary>
    /// Underlying connection.
    /// </summary>
    IDbConnection Connection { get; }

    /// <summary>
    /// Optional associated transaction.
    /// </summary>
    IDbTransaction? Transaction { get; }

    /// <summary>
    /// Whether ownership of the connection is transferred to this context or not.
    /// </summary>
    /// <remarks>
    /// When set, this context holds all returned responsibilities of the underlying connection
    /// meaning it will be disposed upon exit.
    /// When not set, ownership mediation is delegated.
    /// </remarks>
    bool OwnsConnection { get; set; }

    /// <summary>
    /// Whether ownership of the transaction is transferred to this context or not.
    /// </summary>
    /// <remarks>
    /// See <see cref="OwnsConnection"/> for further details.
    /// </remarks>
    bool OwnsTransaction { get; set; }

    /// <param name="commitTransaction">Whether to use this occasion to commit the transaction.</param>
    /// <inheritdoc/>
    void Dispose(bool commitTransaction);

    /// <inheritdoc cref="Dispose(bool)"/>
    LibValueTask DisposeAsync(bool commitTransaction, CancellationToken cancellationToken = default);
}
