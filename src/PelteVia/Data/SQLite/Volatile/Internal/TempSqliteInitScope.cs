/*
 * Builds one initialization command in the constructor and runs it on demand, either synchronously
 * or asynchronously.
 */
using PelteVia.Threading;
using System.Threading;
using System.Threading.Tasks;

namespace PelteVia.Data.SQLite.Volatile.Internal
{
    internal sealed partial class TempSqliteInitScope : SqliteCommandScope
    {
        public TempSqliteInitScope(in DbCommandScopeOptions options, int cacheSize) : base(in options)
        {
            // The cache size is inserted as plain text into the placeholder, so 2000 becomes the
            // literal 2000 in the SQL.
            _cmdInit = CreateCommand(Sql.Replace(CacheSizeParam, cacheSize.ToString()));
        }

        public void Invoke() => _cmdInit.ExecuteNonQuery();
        public Task InvokeAsync(CancellationToken cancellationToken = default) => _cmdInit.ExecuteNonQueryAsync(cancellationToken);
    }
}
