/*
 * Non-generic view of DbSafeCommand. It exposes the wrapped IDbCommand and the reader Try methods,
 * which yield null instead of throwing for exceptions the predicate accepts.
 */
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace PelteVia.Data;

public interface IDbSafeCommand
{
    IDbCommand UnsafeCommand { get; }

    IDataReader? TryExecuteReader(CommandBehavior behavior);
    IDataReader? TryExecuteReader();

    ValueTask<IDataReader?> TryExecuteReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken);
    ValueTask<IDataReader?> TryExecuteReaderAsync(CancellationToken cancellationToken);
}
