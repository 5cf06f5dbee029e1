using Microsoft.Data.Sqlite;
using System;
using System.Runtime.CompilerServices;
using PelteVia.Data.SQLite.Internals;
using PelteVia.IO;

namespace PelteVia.Data.SQLite.Volatile;

/// <summary>Rappresenta una <i>stringa di connessione</i> ottimizzata per database SQLite temporanei in memoria o su file.</summary>
public class VolatileSqliteConnectionStringBuilder : SqliteConnectionStringBuilder, ISqliteConnectionFactory
{
    /// <summary>Dimensione predefinita per la cache; assomma a 32 MiB.</summary>
    internal const uint DefaultCacheSize = 32u * 1024 * 1024;

    /// <summary>Ottiene o imposta la dimensione in byte da dedicare alla cache del database.</summary>
    public uint CacheSize { get; set; } = DefaultCacheSize;

    /// <summary>Costruttore che inizializza la <i>stringa di connessione</i> con la modalità di memorizzazione specificata.</summary>
    /// <param name="storage">Specifica la modalità di memorizzazione dei dati da impostare.</param>
    public VolatileSqliteConnectionStringBuilder(VolatileSqliteStorage storage = default)
    {
        // Goes through the VolatileStorage setter, which writes base.DataSource, because the
        // overridden DataSource setter always throws.
        VolatileStorage = storage;
    }

    /// <summary>Costruttore che inizializza la <i>stringa di connessione</i> per database temporanei su <i>file system</i> nella directory specificata.</summary>
    /// <param name="tempDirectory">La <see cref="PathString"/> della directory dove saranno creati i database temporanei.</param>
    public VolatileSqliteConnectionStringBuilder(PathString tempDirectory)
    {
        // The TempDirectory setter also resets Mode and gives DataSource a fresh file name.
        TempDirectory = tempDirectory;
    }

    /// <summary>
    /// Holds the directory separately because DataSource carries the generated file name, not the
    /// directory.
    /// </summary>
    private PathString _tempDir;

    /// <summary>Ottiene o imposta la <see cref="PathString"/> della directory temporanea dove devono essere generati i database temporanei su <i>file system</i>.</summary>
    /// <remarks>Il valore di <see cref="VolatileStorage"/> diventa <see cref="VolatileSqliteStorage.FileSystem"/> quando questo campo è impostato.</remarks>
    public PathString TempDirectory
    {
        get => _tempDir;

        set
        {
            // Resets Mode to its default so a mode left over from another storage setting does not
            // carry into the on-disk database.
            Mode = default;

            _tempDir = value;
            // A new GUID file name is generated on every set, so each assignment points to a
            // different database file, e.g. "<dir>/.~<guid>.db".
            base.DataSource = value / $".~{Guid.NewGuid()}.db";
        }
    }

    /// <summary>Stringa di connessione formattata per la modalità di default di <see cref="VolatileSqliteStorage.Memory"/>.</summary>
    private static readonly Lazy<string> __memoryDefaultString = new(() => new VolatileSqliteConnectionStringBuilder(VolatileSqliteStorage.Memory).ConnectionString);

    /// <summary>Stringa di connessione formattata per la modalità di default di <see cref="VolatileSqliteStorage.Empty"/>.</summary>
    private static readonly Lazy<string> __emptyDefaultString = new(() => new VolatileSqliteConnectionStringBuilder(VolatileSqliteStorage.Empty).ConnectionString);

    /// <summary>Stringa di connessione formattata per la modalità di default di <see cref="VolatileSqliteStorage.FileSystem"/>.</summary>
    private static readonly Lazy<string> __fileDefaultString = new(() => new VolatileSqliteConnectionStringBuilder(VolatileSqliteStorage.FileSystem).ConnectionString);

    /// <summary>Sorgente dati di un database SQLite volatile in memoria.</summary>
    private const string MemoryConnectionString = ":memory:";

    /// <summary>Ottiene o imposta lo spazio di memorizzazione dei dati del database.</summary>
    public VolatileSqliteStorage VolatileStorage
    {
        // Derived from DataSource, not stored. Any non-empty value other than ":memory:" counts as
        // FileSystem, and an empty value maps to the default.
        get => DataSource switch {
            MemoryConnectionString => VolatileSqliteStorage.Memory,
            { Length: > 0 } => VolatileSqliteStorage.FileSystem,
            _ => default
        };

        // Every branch writes DataSource through base or TempDirectory, because the overridden
        // setter rejects all writes.
        set
        {
            switch (value)
            {
                case VolatileSqliteStorage.Memory:
                    base.DataSource = MemoryConnectionString;
                    break;

                case VolatileSqliteStorage.FileSystem:
                    // Each FileSystem selection places a new uniquely named file in the system
                    // temp directory.
                    TempDirectory = System.IO.Path.GetTempPath();
                    break;

                case VolatileSqliteStorage.Empty:
                // Unknown enum values are treated as Empty rather than rejected.
                default:
                    base.DataSource = "";
                    break;
            }
        }
    }

    /// <summary>
    /// Overridden so DataSource can only change through VolatileStorage or TempDirectory, which
    /// keeps VolatileStorage consistent with it.
    /// </summary>
    public override string DataSource
    {
        get => base.DataSource;
        // The error flag makes any compile-time assignment fail; the throw covers assignments
        // through the base type.
        [Obsolete($"Non è consentito impostare direttamente il campo {nameof(DataSource)} di {nameof(VolatileSqliteConnectionStringBuilder)}.", true)]
        set => throw new NotSupportedException();
    }

    /// <summary>Restituisce una stringa di connessione ottimizzata per l'utilizzo di database volatili.</summary>
    internal static string GetDefaultString(VolatileSqliteStorage storage) => storage switch {
        VolatileSqliteStorage.Memory => __memoryDefaultString.Value,
        VolatileSqliteStorage.FileSystem => __fileDefaultString.Value,
        VolatileSqliteStorage.Empty => __emptyDefaultString.Value,
        _ => throw new ArgumentOutOfRangeException(nameof(storage), storage, null)
    };

    /// <summary>Crea un oggetto <see cref="SqliteConnection"/> da questa <i>stringa di connessione SQLite</i>.</summary>
    /// <returns>Un oggetto <see cref="SqliteConnection"/> con il campo <see cref="VolatileSqliteConnectionStringBuilder.ConnectionString"/> impostato uguale alla stringa di connessione di questo oggetto.</returns>
    public VolatileSqliteConnection Build() => new(this);

    /// <summary>
    /// Explicit implementation used by the SqliteConnectionStringBuilder extensions' Build, so they
    /// create a VolatileSqliteConnection.
    /// </summary>
    SqliteConnection ISqliteConnectionFactory.Build() => Build();
}
