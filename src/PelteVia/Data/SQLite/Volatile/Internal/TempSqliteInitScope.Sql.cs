using Microsoft.Data.Sqlite;

namespace PelteVia.Data.SQLite.Volatile.Internal
{
    internal sealed partial class TempSqliteInitScope
    {
        /// <summary>
        /// Stands in the SQL for the cache size, in the form SQLite's cache_size takes (negative: KiB).
        /// </summary>
        private const string CacheSizeParam = "{cacheSize}";

        /// <summary>
        /// A temporary database needs no durability: no journal on disk, no syncs, temporary data in
        /// memory.
        /// </summary>
        private const string Sql =
            "PRAGMA cache_size = " + CacheSizeParam + ";\n" +
            "PRAGMA journal_mode = MEMORY;\n" +
            "PRAGMA synchronous = OFF;\n" +
            "PRAGMA temp_store = MEMORY;";

        private readonly SqliteCommand _cmdInit;
    }
}
