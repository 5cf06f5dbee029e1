using Microsoft.Data.Sqlite;
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using PelteVia.Data.SQLite.Internals;

namespace PelteVia.Data.SQLite;

/// <summary>Fornisce metodi di estensione per la classe <see cref="SqliteConnection"/>.</summary>
public static class SqliteConnectionExtensions
{
    /// <inheritdoc cref="DbConnectionExtensions.OpenWithTransactionAsync{TDbTransaction}(DbConnection, System.Data.IsolationLevel, CancellationToken)" path="/*[not(self::summary)]"/>
    /// <param name="connection">L'oggetto <see cref="SqliteConnection"/> da aprire.</param>
    /// <returns>Un <see cref="SqliteTransaction"/> collegata alla connessione aperta dal metodo.</returns>
    public static Task<SqliteTransaction> OpenWithTransactionAsync(this SqliteConnection connection, IsolationLevel isolationLevel, CancellationToken cancellationToken)
    {
        // Delegates to the generic DbConnection helper, fixing the transaction type to
        // SqliteTransaction so callers get the SQLite type without casting.
        return connection.OpenWithTransactionAsync<SqliteTransaction>(isolationLevel, cancellationToken);
    }

    /// <inheritdoc cref="DbConnectionExtensions.OpenWithTransactionAsync{TDbTransaction}(DbConnection, CancellationToken)" path="/*[not(self::summary)]"/>
    /// <param name="connection">L'oggetto <see cref="SqliteConnection"/> da aprire.</param>
    /// <returns>Un <see cref="SqliteTransaction"/> collegata alla connessione aperta dal metodo.</returns>
    public static Task<SqliteTransaction> OpenWithTransactionAsync(this SqliteConnection connection, CancellationToken cancellationToken)
    {
        // Same delegation without an isolation level; the generic helper decides which level to
        // use.
        return connection.OpenWithTransactionAsync<SqliteTransaction>(cancellationToken);
    }

    /// <summary>Ottiene un <see cref="Uri"/> per la <see cref="SqliteConnection"/> specificata.</summary>
    /// <param name="connection">L'oggetto <see cref="SqliteConnection"/> da usare per ottenere l'URI.</param>
    /// <returns>Un <see cref="Uri"/> che rappresenta la <paramref name="connection"/>.</returns>
    /// <remarks>La connessione non può contenere <i>segmenti di query</i> (i caratteri dopo il valore del campo <see cref="SqliteConnectionStringBuilder.DataSource"/>
    /// contenuti in un'<i>URI di connessione</i>).</remarks>
    /// <exception cref="ArgumentException">La connessione specifica un'<i>URI di connessione</i> non valida nel campo <see cref="SqliteConnectionStringBuilder.DataSource"/>.</exception>
    /// <exception cref="UriFormatException">Il valore del campo <see cref="SqliteConnectionStringBuilder.DataSource"/> della connessione non rappresenta un'<i>URI di connessione</i> valido.</exception>
    public static Uri GetUriRepresentation(this SqliteConnection connection)
    {
        // Only the DataSource value is passed on, so other connection string keys play no part in
        // the resulting URI.
        return SqliteUriRepresentation.CreateUri(connection.DataSource);
    }

    /// <summary>Apre una <see cref="SqliteConnection"/> e ne avvia direttamente una <see cref="SqliteTransaction"/>.</summary>
    /// <param name="connection">L'oggetto <see cref="SqliteConnection"/> da aprire.</param>
    /// <param name="isolationLevel">Specifica il <see cref="IsolationLevel"/> per la transazione.</param>
    /// <param name="deferred">Specifica la modalità <i>DEFERRED</i> della transazione, richiesta da <see cref="SqliteConnection.BeginTransaction(bool)"/>.
    /// Se <c>null</c> viene ignorata e viene invocato <see cref="SqliteConnection.BeginTransaction(IsolationLevel)"/>.</param>
    /// <returns>Un <see cref="SqliteTransaction"/> collegata alla connessione aperta dal metodo.</returns>
    /// <remarks>
    /// <para>Vedi: <see cref="SqliteConnection.BeginTransaction(bool)"/>, <see cref="SqliteConnection.BeginTransaction(IsolationLevel)"/>, <see cref="SqliteConnection.BeginTransaction(IsolationLevel, bool)"/>.</para>
    /// </remarks>
    public static SqliteTransaction OpenWithTransaction(this SqliteConnection connection, IsolationLevel isolationLevel = default, bool? deferred = null)
    {
        // The lambda runs after the helper opens the connection, so BeginTransaction always sees
        // an open connection. With deferred null the two-argument overload is skipped and the
        // provider's default deferred mode applies.
        if (isolationLevel == default)
            isolationLevel = IsolationLevel.Unspecified;
        return connection.OpenWithTransaction<SqliteTransaction>(() => (deferred is not null)
            ? connection.BeginTransaction(isolationLevel, deferred.Value)
            : connection.BeginTransaction(isolationLevel)
            );
    }

    /// <summary>Crea un oggetto <see cref="SqliteCommand"/> aprendo anche una connessione da un oggetto <see cref="SqliteConnectionStringBuilder"/>.</summary>
    /// <param name="connection">Il <see cref="SqliteConnection"/> da cui creare il comando e la transazione.</param>
    /// <param name="isolationLevel">Specifica il <see cref="IsolationLevel"/> per la transazione del comando.</param>
    /// <param name="deferred">Specifica la modalità <i>DEFERRED</i> della transazione del comando, ignorato se <c>null</c> o se la connessione è in modalità di <i>sola lettura</i>.</param>
    /// <param name="connectionOwnership">Specifica se l'oggetto <see cref="DbCommandScopeOptions.ConnectionOwnership"/> dell'oggetto restituito debba essere <c>true</c> (controllo totale)
    /// oppure <c>false</c> (ci si affida all'ambito di validità del comando senza doverselo preoccupare).</param>
    /// <returns>Un oggetto <see cref="DbCommandScopeOptions"/> contenente un oggetto <see cref="SqliteCommand"/> e una <see cref="SqliteTransaction"/> (se <b>isolationLevel</b> non è
    /// <see cref="IsolationLevel.Unspecified"/>).</returns>
    /// <remarks>
    /// <para>Il comportamento di questo metodo è analogo a quello del metodo <see cref="SqliteConnectionStringBuilderExtensions.BeginScope(SqliteConnectionStringBuilder, Func{SqliteConnection, System.Data.Common.DbTransaction}, bool)"/>.
    /// Pertanto si consiglia di leggere anche la sua documentazione.</para>
    /// </remarks>
    public static DbCommandScopeOptions BeginScope(this SqliteConnection connection, IsolationLevel isolationLevel, bool? deferred = null, bool connectionOwnership = false)
    {
        // The transaction is started lazily through the lambda, so the scope helper controls when
        // it is created relative to the command. connectionOwnership defaults to false here
        // because the caller already holds this connection.
        return connection.BeginScope(connectionOwnership, () => (deferred is not null)
            ? connection.BeginTransaction(isolationLevel, deferred.Value)
            : connection.BeginTransaction(isolationLevel)
            );
    }
}
