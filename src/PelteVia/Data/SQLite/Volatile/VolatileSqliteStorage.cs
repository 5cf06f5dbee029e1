using System;

namespace PelteVia.Data.SQLite.Volatile
{
    /// <summary>
    /// Modalità per la gestione di un database SQLite
    /// </summary>
    public enum VolatileSqliteStorage
    {
        /// <summary>
        /// Empty is the default value, so an unset field carries no storage mode.
        /// </summary>
        Empty = default,
        Memory = 1,
        FileSystem = 2
    }
}
