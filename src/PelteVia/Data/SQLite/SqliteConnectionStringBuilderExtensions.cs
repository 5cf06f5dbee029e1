using Microsoft.Data.Sqlite;
using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using PelteVia.Data.SQLite.Internals;
using PelteVia.Threading;

namespace PelteVia.Data.SQLite;

/// <summary>Fornisce metodi di estensione per la classe <see cref="SqliteConnectionStringBuilder"/>.</summary>
public static class SqliteConnectionStringBuilderExtensions
{
    /// <summary>Ottiene un oggetto <see cref="SqliteConnection"/> e lo apre in modo asincrono.</summary>
    /// <param name="builder">Il <see cref="SqliteConnectionStringBuilder"/> da cui generare l'oggetto <see cref="SqliteConnection"/>.</param>
    /// <param name="cancellationToken">Un oggetto <see cref="CancellationToken"/> opzionale, usato per cancellare il task.</param>
    /// <returns>Un <see cref="Task"/> che restituisce il <see cref="SqliteConnection"/> aperto, ottenuto da <paramref name="builder"/>.</returns>
    public static async Task<SqliteConnection> OpenAsync(this SqliteConnectionStringBuilder builder, CancellationToken cancellationToken = default)
    {
        // Build goes through ISqliteConnectionFactory when the builder implements it, so a
        // VolatileSqliteConnectionStringBuilder yields a VolatileSqliteConnection whose OpenAsync
        // runs its own initialisation.
        SqliteConnection connection = builder.Build();
        // If opening fails or is cancelled, the built connection is not disposed here and the
        // exception propagates.
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    /// <summary>Ottiene un oggetto <see cref="SqliteConnection"/> e lo apre, iniziando anche una nuova transazione.</summary>
    /// <param name="builder">Il <see cref="SqliteConnectionStringBuilder"/> da cui generare l'oggetto <see cref="SqliteConnection"/>.</param>
    /// <param name="isolationLevel">Specifica il <see cref="IsolationLevel"/> per la transazione.</param>
    /// <param name="cancellationToken">Un oggetto <see cref="CancellationToken"/> opzionale, usato per cancellare il task.</param>
    /// <returns>Un <see cref="Task"/> che restituisce l'oggetto <see cref="SqliteTransaction"/> avviato nella connessione, dentro cui la connessione è aperta.</returns>
    public static async Task<SqliteTransaction> OpenWithTransactionAsync(this SqliteConnectionStringBuilder builder, IsolationLevel isolationLevel = default, CancellationToken cancellationToken = default)
    {
        // The connection is built but not opened here; the SqliteConnection overload opens it
        // before starting the transaction.
        SqliteConnection connection = builder.Build();
        if (isolationLevel == default)
            isolationLevel = IsolationLevel.Unspecified;

        // The returned transaction is the only handle to the new connection, so whoever disposes
        // the transaction must also close transaction.Connection.
        return await connection.OpenWithTransactionAsync(isolationLevel, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc cref="OpenWithTransactionAsync(SqliteConnectionStringBuilder, IsolationLevel, CancellationToken)" path="/*[not(summary|param[@name='isolationLevel'])]"/>
    /// <inheritdoc cref="IsolationLevel" path="/summary/node()"/>
    public static Task<SqliteTransaction> OpenWithTransactionAsync(this SqliteConnectionStringBuilder builder, CancellationToken cancellationToken)
    {
        // Passes default for the isolation level, which the overload above takes as
        // IsolationLevel.Unspecified.
        return OpenWithTransactionAsync(builder, default, cancellationToken);
    }

    /// <summary>Ottiene un <see cref="Uri"/> per la <see cref="SqliteConnection"/> specificata.</summary>
    /// <param name="builder">Il <see cref="SqliteConnectionStringBuilder"/> da cui generare un <see cref="Uri"/>.</param>
    /// <returns>Un <see cref="Uri"/> che rappresenta la <paramref name="builder"/>.</returns>
    /// <remarks>La connessione non può contenere <i>segmenti di query</i> (i caratteri dopo il valore del campo <see cref="SqliteConnectionStringBuilder.DataSource"/>
    /// contenuti in un'<i>URI di connessione</i>).</remarks>
    /// <exception cref="ArgumentException">La connessione specifica un'<i>URI di connessione</i> non valida nel campo <see cref="SqliteConnectionStringBuilder.DataSource"/>.</exception>
    /// <exception cref="UriFormatException">Il valore del campo <see cref="SqliteConnectionStringBuilder.DataSource"/> della connessione non rappresenta un'<i>URI di connessione</i> valido.</exception>
    public static Uri GetUriRepresentation(this SqliteConnectionStringBuilder builder)
    {
        // Same URI rule as the connection overload: only DataSource is read, so a builder and its
        // built connection give the same URI.
        return SqliteUriRepresentation.CreateUri(builder.DataSource);
    }

    /// <summary>Ottiene un oggetto <see cref="SqliteConnection"/> e lo apre.</summary>
    /// <param name="builder">Il <see cref="SqliteConnectionStringBuilder"/> da cui generare l'oggetto <see cref="SqliteConnection"/>.</param>
    /// <returns>Un <see cref="SqliteConnection"/>, aperto ed ottenuto da <paramref name="builder"/>.</returns>
    public static SqliteConnection Open(this SqliteConnectionStringBuilder builder)
    {
        // Open is virtual, so a VolatileSqliteConnection produced by Build runs its initialisation
        // here as well.
        SqliteConnection connection = builder.Build();
        connection.Open();
        return connection;
    }

    /// <summary>Ottiene un oggetto <see cref="SqliteConnection"/> e lo apre, iniziando anche una nuova transazione.</summary>
    /// <param name="builder">Il <see cref="SqliteConnectionStringBuilder"/> da cui generare l'oggetto <see cref="SqliteConnection"/>.</param>
    /// <param name="isolationLevel">Specifica il <see cref="IsolationLevel"/> per la transazione.</param>
    /// <param name="deferred">Specifica la modalità <i>DEFERRED</i> della transazione, richiesta da <see cref="SqliteConnection.BeginTransaction(bool)"/>.
    /// Se <c>null</c> viene ignorata e viene invocato <see cref="SqliteConnection.BeginTransaction(IsolationLevel)"/>.</param>
    /// <returns>Un <see cref="SqliteTransaction"/> collegata alla connessione aperta dal metodo.</returns>
    /// <remarks>
    /// <para>Vedi: <see cref="SqliteConnection.BeginTransaction(bool)"/>, <see cref="SqliteConnection.BeginTransaction(IsolationLevel)"/>, <see cref="SqliteConnection.BeginTransaction(IsolationLevel, bool)"/>.</para>
    /// </remarks>
    public static SqliteTransaction OpenWithTransaction(this SqliteConnectionStringBuilder builder, IsolationLevel isolationLevel = default, bool? deferred = null)
    {
        // Build, not the public Open, is used because the generic OpenWithTransaction helper opens
        // the connection itself; opening it here first would open it twice.
        SqliteConnection connection = builder.Build();
        if (isolationLevel == default)
            isolationLevel = IsolationLevel.Unspecified;
        return connection.OpenWithTransaction<SqliteTransaction>(() => (deferred is not null)
            ? connection.BeginTransaction(isolationLevel, deferred.Value)
            : connection.BeginTransaction(isolationLevel)
            );
    }

    /// <summary>Ottiene un oggetto <see cref="SqliteConnection"/> dal metodo di costruzione del <see cref="SqliteConnectionStringBuilder"/>.</summary>
    private static SqliteConnection Build(this SqliteConnectionStringBuilder builder)
    {
        // Plain builders fall back to a new SqliteConnection on their ConnectionString. Factory
        // builders supply their own subtype. A factory returning null also falls back to the plain
        // connection.
        return (builder as ISqliteConnectionFactory)?.Build() ?? new(builder.ConnectionString);
    }

    #region BeginScopeAsync

    /// <summary>Crea un oggetto <see cref="SqliteCommand"/>, aprendo anche una connessione da un oggetto <see cref="SqliteConnectionStringBuilder"/>.</summary>
    /// <param name="builder">Il <see cref="SqliteConnectionStringBuilder"/> da cui ottenere la connessione.</param>
    /// <param name="transactionInitiator">Una funzione anonima che, ricevuta la <see cref="SqliteConnection"/> appena aperta, inizia una transazione e la restituisce.
    /// Se <c>null</c> la transazione non viene iniziata.</param>
    /// <param name="connectionOwnership">Specifica se l'oggetto <see cref="DbCommandScopeOptions.ConnectionOwnership"/> dell'oggetto restituito debba essere <c>true</c> (controllo totale)
    /// oppure <c>false</c> (ci si affida all'ambito di validità del comando senza doverselo preoccupare).</param>
    /// <param name="cancellationToken">Un oggetto <see cref="CancellationToken"/> opzionale, usato per cancellare il task.</param>
    /// <returns>Un <see cref="Task"/> che restituisce un oggetto <see cref="DbCommandScopeOptions"/> contenente un <see cref="SqliteCommand"/>
    /// (su cui è stato chiamato <see cref="SqliteConnection.CreateCommand"/> per la <see cref="SqliteConnection"/> che viene aperta e a cui viene
    /// associata la <see cref="SqliteTransaction"/> se la funzione <paramref name="transactionInitiator"/> è stata fornita) e, opzionalmente, la
    /// <see cref="SqliteTransaction"/> stessa.</returns>
    /// <remarks>Se <paramref name="transactionInitiator"/> specifica una transazione, l'oggetto restituito conterrà anche questa.</remarks>
    public static async LibValueTask<DbCommandScopeOptions> BeginScopeAsync(this SqliteConnectionStringBuilder builder, Func<SqliteConnection, ValueTask<DbTransaction>>? transactionInitiator = null, bool connectionOwnership = true, CancellationToken cancellationToken = default)
    {
        // The connection is opened before the scope exists. If BeginScopeAsync or the transaction
        // initiator throws, nothing here closes it.
        SqliteConnection connection = await builder.OpenAsync(cancellationToken);

        // The initiator is wrapped so it captures the already-open connection. A null initiator
        // becomes a null function, which the scope treats as no transaction.
        return await connection.BeginScopeAsync(connectionOwnership, (transactionInitiator is not null
            ? async () => await transactionInitiator.Invoke(connection).ConfigureAwait(false)
            : null
            ), cancellationToken);
    }

    /// <summary>Restituisce un comando e una transazione creata dal metodo <see cref="SqliteConnection.BeginTransactionAsync(IsolationLevel, CancellationToken)"/>.</summary>
    /// <inheritdoc cref="BeginScopeAsync(SqliteConnectionStringBuilder, Func{SqliteConnection, ValueTask{DbTransaction}}?, bool, CancellationToken)" path="/*[not(self::summary|self::param[@name='transactionInitiator'])]"/>
    /// <param name="isolationLevel">Specifica il <see cref="IsolationLevel"/> per la transazione.</param>
    public static LibValueTask<DbCommandScopeOptions> BeginScopeAsync(this SqliteConnectionStringBuilder builder, IsolationLevel isolationLevel, bool connectionOwnership = true, CancellationToken cancellationToken = default)
    {
        // The same cancellation token is used both for opening and for starting the transaction.
        return builder.BeginScopeAsync(connection => connection.BeginTransactionAsync(isolationLevel, cancellationToken), connectionOwnership, cancellationToken);
    }
    #endregion

    #region BeginCommand
    /// <inheritdoc cref="SqliteConnectionExtensions.BeginScope(SqliteConnection, IsolationLevel, bool?, bool)"/>
    /// <summary>Crea un comando e ne avvia una transazione.</summary>
    /// <param name="builder">Il <see cref="SqliteConnectionStringBuilder"/> da cui generare l'oggetto <see cref="SqliteConnection"/>.</param>
    /// <param name="transactionInitiator">Una funzione anonima che, ricevuta la <see cref="SqliteConnection"/> appena aperta, inizia una transazione e la restituisce.
    /// Se <c>null</c> la transazione non viene richiesta.</param>
    /// <param name="connectionOwnership">Specifica se l'oggetto <see cref="DbCommandScopeOptions.ConnectionOwnership"/> dell'oggetto restituito debba essere <c>true</c> (controllo totale)
    /// oppure <c>false</c> (ci si affida all'ambito di validità del comando senza doverselo preoccupare).</param>
    /// <returns>Un oggetto <see cref="DbCommandScopeOptions"/> contenente un <see cref="SqliteCommand"/> (su cui è stato chiamato
    /// <see cref="SqliteConnection.CreateCommand"/> per la <see cref="SqliteConnection"/> aperta e a cui è stata associata la <see cref="SqliteTransaction"/>) e,
    /// opzionalmente, la <see cref="SqliteTransaction"/> stessa.</returns>
    /// <remarks>Se <paramref name="transactionInitiator"/> specifica una transazione, l'oggetto restituito conterrà anche questa.</remarks>
    public static DbCommandScopeOptions BeginScope(this SqliteConnectionStringBuilder builder, Func<SqliteConnection, DbTransaction>? transactionInitiator = null, bool connectionOwnership = true)
    {
        // The connection is opened first because transactionInitiator expects an open connection.
        SqliteConnection connection = builder.Open();

        // Adapts the connection-taking initiator to the parameterless form the scope helper needs,
        // keeping null to mean no transaction.
        Func<DbTransaction>? transactionFunction = (transactionInitiator is not null
            ? () => transactionInitiator.Invoke(connection)
            : null
            );

        // connectionOwnership defaults to true for builder overloads, since the connection was
        // created here and nobody else holds it.
        return connection.BeginScope(connectionOwnership, transactionFunction);
    }

    /// <inheritdoc cref="SqliteConnectionExtensions.BeginScope(SqliteConnection, IsolationLevel, bool?, bool)"/>
    /// <summary>Crea un comando, aprendo anche una connessione da un oggetto <see cref="SqliteConnectionStringBuilder"/>, e ne avvia una transazione.</summary>
    /// <param name="builder">Il <see cref="SqliteConnectionStringBuilder"/> da cui creare il comando e la transazione.</param>
    /// <param name="isolationLevel">Specifica il <see cref="IsolationLevel"/> per la transazione.</param>
    /// <param name="deferred">Specifica la modalità <i>DEFERRED</i> della transazione, richiesta da <see cref="SqliteConnection.BeginTransaction(bool)"/>.
    /// Se <c>null</c> viene ignorata e viene invocato <see cref="SqliteConnection.BeginTransaction(IsolationLevel)"/>.</param>
    /// <param name="connectionOwnership">Specifica se l'oggetto <see cref="DbCommandScopeOptions.ConnectionOwnership"/> dell'oggetto restituito debba essere <c>true</c> (controllo totale)
    /// oppure <c>false</c> (ci si affida all'ambito di validità del comando senza doverselo preoccupare).</param>
    /// <returns>Un oggetto <see cref="DbCommandScopeOptions"/> contenente un <see cref="SqliteCommand"/> (su cui è stato chiamato
    /// <see cref="SqliteConnection.CreateCommand"/> per la <see cref="SqliteConnection"/> aperta e a cui è stata associata la <see cref="SqliteTransaction"/>) e,
    /// opzionalmente, la <see cref="SqliteTransaction"/> stessa.</returns>
    public static DbCommandScopeOptions BeginScope(this SqliteConnectionStringBuilder builder, IsolationLevel isolationLevel, bool? deferred = null, bool connectionOwnership = true)
    {
        // Same deferred rule as the connection overloads: null selects the single-argument
        // BeginTransaction.
        return builder.BeginScope((connection) => deferred is not null
            ? connection.BeginTransaction(isolationLevel, deferred.Value)
            : connection.BeginTransaction(isolationLevel), connectionOwnership
            );
    }
    #endregion
}
