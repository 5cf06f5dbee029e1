/*
 * Holds everything DbSerializer needs for one export or import: a typed connection, the agents it
 * tries for each row, JSON settings, table selection and event handlers. All values are set
 * through init accessors. The explicit IDbSerializationOptions members expose the typed connection
 * as a plain DbConnection. They also wrap the typed scope configuration so the serializer can call
 * it without knowing TConnection.
 */
using System.Data.Common;
using System.Text.Json;
using PelteVia.Data.Serialization.Internals;

namespace PelteVia.Data.Serialization;

/// <inheritdoc cref="IDbSerializationOptions" />
public record DbSerializationOptions<TConnection, TAgent>(TConnection Connection) :
    IDbSerializationOptions<TConnection, TAgent>,
    IDbSerializationOptions
    where TConnection : DbConnection
    where TAgent : IDbSerializationAgent {
    
    /// <inheritdoc />
    public IEnumerable<TAgent> Agents {
        // Empty by default, so with no agents every row uses the context's default export and
        // import path.
        get;
        init;
    } = [];


    /// <inheritdoc />
    public TConnection Connection {
        // The initializer passes the positional constructor argument through Guard.GetNotNull
        // before storing it.
        get;
        init;
    } = Guard.GetNotNull(Connection);


    DbConnection IDbSerializationOptions.Connection
        => Connection;


    /// <inheritdoc />
    public JsonSerializerOptions JsonOptions {
        get;
        init;
    } = JsonSerializerOptions.Default;


    /// <inheritdoc />
    public IEnumerable<string>? TableNames {
        // When null, DbSerializer asks the scope to list the tables. When set, only these names
        // are exported, in this order, and TablesFilter still applies.
        get;
        init;
    }


    /// <inheritdoc />
    public Predicate<string> TablesFilter {
        get;
        init;
    } = DefaultTablesFilter;

    /// <inheritdoc />
    public event EventHandler<DbSerializationEventArgs>? Exported;

    /// <inheritdoc />
    public event EventHandler<DbSerializationEventArgs>? Imported;

    /// <inheritdoc />
    public EventHandler<DbSerializationEventArgs>? OnExported {
        get => Exported;
        // The init accessor adds to the Exported event instead of replacing it, and the getter
        // returns the whole combined delegate, including handlers later added with +=.
        init => Exported += value;
    }

    /// <inheritdoc />
    public EventHandler<DbSerializationEventArgs>? OnImported {
        get => Imported;
        init => Imported += value;
    }


    /// <summary>
    /// The wrapper casts the incoming connection back to TConnection. It works because DbSerializer
    /// passes this same options object's Connection.
    /// </summary>
    Func<DbConnection, CancellationToken, ValueTask<DbCommandScopeOptions>>? IDbSerializationOptions.ScopeConfiguration
        => ScopeConfiguration is null
            ? null
            : (db, ct) => ScopeConfiguration((TConnection)db, ct);


    /// <inheritdoc />
    public Func<TConnection, CancellationToken, ValueTask<DbCommandScopeOptions>>? ScopeConfiguration {
        get;
        init;
    }


    /// <summary>
    /// Accepts every table name, so by default nothing listed is skipped.
    /// </summary>
    private static bool DefaultTablesFilter(string tableName)
        => true;
}
