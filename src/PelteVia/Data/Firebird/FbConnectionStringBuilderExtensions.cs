using PelteVia.Net.Http;
using PelteVia.Threading;
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PelteVia.Data.Firebird;

/// <summary>
/// Provides FbConnectionStringBuilder extension methods.
/// </summary>
public static class FbConnectionStringBuilderExtensions
{

	/// <summary>
	/// Embedded connections are represented as relative URIs under this scheme-only base, because
	/// they have no host or port.
	/// </summary>
	private static readonly Uri FbEmbedBaseUri = new Uri( "fbsqlembedded:" );

	/// <summary>
	/// Attempts the creation of an empty database using the connection information specified in
	/// this <see cref="FbConnectionStringBuilder"/>. Does not throw an exception if the database
	/// file already exists and is not overwritten.
	/// </summary>
	/// <param name="builder">Connection string builder.</param>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>true if the database is created; false otherwise.</returns>
	public static async Task<bool> TryCreateDatabaseAsync( this FbConnectionStringBuilder builder, CancellationToken cancellationToken = default )
	{
		// Only FbException errors that SuppressIOError accepts are turned into false. Other
		// failures, such as a null builder or cancellation, propagate.
		try
		{
			// Overwrite is false, so an existing file causes a failure that the filter can swallow
			// instead of the file being replaced.
			await builder.CreateDatabaseAsync( false, cancellationToken ).ConfigureAwait( false );
			// True is returned only when the create call completes.
			return true;
		}
		catch ( FbException ex ) when ( FbSafeCommand.SuppressIOError( ex ) )
		{
			// False is returned when the error was suppressed. No detail about the cause reaches
			// the caller.
			return false;
		}
	}

	/// <summary>
	/// Creates an empty database using the connection information specified in this
	/// <see cref="FbConnectionStringBuilder"/>.
	/// </summary>
	/// <remarks>
	/// <para><paramref name="overwrite"/>: If false, database file must not exist.</para>
	/// </remarks>
	/// <param name="builder">Connection string builder.</param>
	/// <param name="overwrite">Overwrite database file if it already exists.</param>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <exception cref="ArgumentNullException"><paramref name="builder"/> is <see langword="null"/>.</exception>
	/// <exception cref="ArgumentNullException"><see cref="FbConnectionStringBuilder.ConnectionString"/> is <see langword="null"/>.</exception>
	/// <exception cref="FbException">Exception thrown if the database already exists.</exception>
	/// <exception cref="InvalidOperationException">Exception thrown if the maximum num. of connections has already been reached.</exception>
	public static Task CreateDatabaseAsync( this FbConnectionStringBuilder builder, bool overwrite, CancellationToken cancellationToken = default )
		=> FbConnection.CreateDatabaseAsync( builder.ConnectionString, 4096, true, overwrite, cancellationToken );

	/// <summary>
	/// Attempts to drop a database using the connection information specified in this
	/// <see cref="FbConnectionStringBuilder"/>.
	/// </summary>
	/// <param name="builder">Connection string builder.</param>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>true if the database is dropped; false otherwise.</returns>
	public static async Task<bool> TryDropDatabaseAsync( this FbConnectionStringBuilder builder, CancellationToken cancellationToken = default )
	{
		// The same SuppressIOError filter applies to the drop path.
		try
		{
			// This drops the database named by builder.ConnectionString. No connection object is
			// kept afterwards.
			await builder.DropDatabaseAsync( cancellationToken ).ConfigureAwait( false );
			// Reaching this line means the drop succeeded.
			return true;
		}
		catch ( FbException ex ) when ( FbSafeCommand.SuppressIOError( ex ) )
		{
			// A suppressed drop error becomes false.
			return false;
		}
	}

	/// <summary>
	/// Drops a database using the connection information specified in this
	/// <see cref="FbConnectionStringBuilder"/>.
	/// </summary>
	/// <param name="builder">Connection string builder.</param>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <exception cref="ArgumentNullException"><paramref name="builder"/> is <see langword="null"/>.</exception>
	public static Task DropDatabaseAsync( this FbConnectionStringBuilder builder, CancellationToken cancellationToken = default )
		=> FbConnection.DropDatabaseAsync( builder.ConnectionString, cancellationToken );

	/// <summary>
	/// Return a new <see cref="FbConnection"/> from this connection string builder.
	/// </summary>
	/// <returns></returns>
	/// <exception cref="ArgumentNullException"></exception>
	public static async Task<FbConnection> OpenAsync( this FbConnectionStringBuilder builder, CancellationToken cancellationToken = default )
	{
		// The returned connection belongs to the caller, who must dispose it. It is not disposed
		// here even if opening fails.
		var connection = new FbConnection( builder.ConnectionString );
		// If OpenAsync throws, the new connection is not disposed by this method.
		await connection.OpenAsync( cancellationToken ).ConfigureAwait( false );
		// The connection is returned already open.
		return connection;
	}

	/// <summary>
	/// Opens a database connection and starts a transaction.
	/// </summary>
	/// <param name="builder">Connection string builder.</param>
	/// <param name="transactionOptions"></param>
	/// <param name="transactionName"></param>
	/// <param name="cancellationToken"></param>
	/// <returns></returns>
	/// <exception cref="ArgumentNullException"></exception>
	/// <exception cref="ObjectDisposedException"></exception>
	public static Task<FbTransaction> OpenWithTransactionAsync( this FbConnectionStringBuilder builder, FbTransactionOptions transactionOptions, string transactionName = null, CancellationToken cancellationToken = default )
	{
		// A new connection is made on every call. It is reachable only through the returned
		// transaction, whose Connection the caller must dispose.
		var connection = new FbConnection( builder.ConnectionString );
		// Open and BeginTransaction both happen inside the connection extension, so this method
		// adds no cleanup of its own.
		return connection.OpenWithTransactionAsync( transactionOptions, transactionName, cancellationToken );
	}

	/// <summary>
	/// Opens a database connection and starts a transaction.
	/// </summary>
	/// <param name="builder">Connection string builder.</param>
	/// <param name="transactionOptions"></param>
	/// <param name="cancellationToken"></param>
	/// <returns></returns>
	/// <exception cref="ArgumentNullException"></exception>
	/// <exception cref="ObjectDisposedException"></exception>
	public static Task<FbTransaction> OpenWithTransactionAsync( this FbConnectionStringBuilder builder, FbTransactionOptions transactionOptions, CancellationToken cancellationToken )
		=> builder.OpenWithTransactionAsync( transactionOptions, null, cancellationToken );

	/// <summary>
	/// Open a database connection and starts a transaction.
	/// </summary>
	/// <param name="builder">Connection string builder.</param>
	/// <param name="isolationLevel"></param>
	/// <param name="transactionName"></param>
	/// <param name="cancellationToken"></param>
	/// <returns></returns>
	/// <exception cref="ArgumentNullException"></exception>
	/// <exception cref="ObjectDisposedException"></exception>
	public static Task<FbTransaction> OpenWithTransactionAsync( this FbConnectionStringBuilder builder, IsolationLevel isolationLevel = IsolationLevel.Unspecified, string transactionName = null, CancellationToken cancellationToken = default )
	{
		// Each call creates a fresh connection. The caller takes ownership of it through the
		// returned transaction.
		var connection = new FbConnection( builder.ConnectionString );
		// IsolationLevel.Unspecified is passed through unchanged, leaving the choice of default to
		// the provider.
		return connection.OpenWithTransactionAsync( isolationLevel, transactionName, cancellationToken );
	}

	/// <summary>
	/// Open a database connection and starts a transaction.
	/// </summary>
	/// <param name="builder">Connection string builder.</param>
	/// <param name="isolationLevel"></param>
	/// <param name="cancellationToken"></param>
	/// <returns></returns>
	/// <exception cref="ArgumentNullException"></exception>
	/// <exception cref="ObjectDisposedException"></exception>
	public static Task<FbTransaction> OpenWithTransactionAsync( this FbConnectionStringBuilder builder, IsolationLevel isolationLevel, CancellationToken cancellationToken )
		=> builder.OpenWithTransactionAsync( isolationLevel, null, cancellationToken );

	/// <summary>
	/// Open a database connection and starts a transaction.
	/// </summary>
	/// <param name="builder">Connection string builder.</param>
	/// <param name="transactionName"></param>
	/// <param name="cancellationToken"></param>
	/// <returns></returns>
	/// <exception cref="ArgumentNullException"></exception>
	/// <exception cref="ObjectDisposedException"></exception>
	public static Task<FbTransaction> OpenWithTransactionAsync( this FbConnectionStringBuilder builder, string transactionName, CancellationToken cancellationToken = default )
		=> builder.OpenWithTransactionAsync( IsolationLevel.Unspecified, transactionName, cancellationToken );

	/// <summary>
	/// Open a database connection and starts a transaction.
	/// </summary>
	/// <param name="builder">Connection string builder.</param>
	/// <param name="cancellationToken">Cancellation token</param>
	/// <returns></returns>
	/// <exception cref="ArgumentNullException"></exception>
	/// <exception cref="ObjectDisposedException"></exception>
	public static Task<FbTransaction> OpenWithTransactionAsync( this FbConnectionStringBuilder builder, CancellationToken cancellationToken )
		=> builder.OpenWithTransactionAsync( IsolationLevel.Unspecified, null, cancellationToken );

	/// <summary>
	/// Attempts the creation of an empty database using the connection information specified in
	/// this <see cref="FbConnectionStringBuilder"/>. Does not throw an exception if the database
	/// file already exists and is not overwritten.
	/// </summary>
	/// <param name="builder">Connection string builder.</param>
	/// <returns>true if the database is created; false otherwise.</returns>
	public static bool TryCreateDatabase( this FbConnectionStringBuilder builder )
	{
		// This is the synchronous create attempt. It swallows only errors that pass
		// SuppressIOError.
		try
		{
			// Because overwrite is false, an existing file is kept and reported as false through
			// the catch path.
			builder.CreateDatabase( false );
			// True is returned only when a new database was created.
			return true;
		}
		catch ( FbException ex ) when ( FbSafeCommand.SuppressIOError( ex ) )
		{
			// False is returned for any suppressed FbException.
			return false;
		}
	}

	/// <summary>
	/// Creates an empty database using the connection information specified in this
	/// <see cref="FbConnectionStringBuilder"/>.
	/// </summary>
	/// <remarks>
	/// <para><paramref name="overwrite"/>: If false, database file must not exist.</para>
	/// </remarks>
	/// <param name="builder">Connection string builder.</param>
	/// <param name="overwrite">Overwrite database file if it already exists.</param>
	/// <exception cref="ArgumentNullException"><paramref name="builder"/> is <see langword="null"/>.</exception>
	/// <exception cref="ArgumentNullException"><see cref="FbConnectionStringBuilder.ConnectionString"/> is <see langword="null"/>.</exception>
	/// <exception cref="FbException">Exception thrown if the database already exists.</exception>
	/// <exception cref="InvalidOperationException">Exception thrown if the maximum num. of connections has already been reached.</exception>
	public static void CreateDatabase( this FbConnectionStringBuilder builder, bool overwrite )
		=> FbConnection.CreateDatabase( builder.ConnectionString, 4096, true, overwrite );

	/// <summary>
	/// Attempts to drop a database using the connection information specified in this
	/// <see cref="FbConnectionStringBuilder"/>.
	/// </summary>
	/// <param name="builder">Connection string builder.</param>
	/// <returns>true if the database is dropped; false otherwise.</returns>
	public static bool TryDropDatabase( this FbConnectionStringBuilder builder )
	{
		// This is the synchronous drop attempt with the same exception filter as the async
		// version.
		try
		{
			// The drop uses the builder's full connection string.
			builder.DropDatabase();
			// True is returned only after a successful drop.
			return true;
		}
		catch ( FbException ex ) when ( FbSafeCommand.SuppressIOError( ex ) )
		{
			// A suppressed error becomes false.
			return false;
		}
	}

	/// <summary>
	/// Drops a database using the connection information specified in this
	/// <see cref="FbConnectionStringBuilder"/>.
	/// </summary>
	/// <param name="builder">Connection string builder.</param>
	/// <exception cref="ArgumentNullException"><paramref name="builder"/> is <see langword="null"/>.</exception>
	public static void DropDatabase( this FbConnectionStringBuilder builder )
		=> FbConnection.DropDatabase( builder.ConnectionString );

	/// <summary>
	/// Get URI representation of connection string.
	/// </summary>
	/// <param name="builder"></param>
	/// <returns>URI of connection string.</returns>
	public static Uri GetUriRepresentation( this FbConnectionStringBuilder builder )
	{
		// Embedded databases yield a path-only URI. DataSource, UserID and Port are ignored for
		// them.
		if ( builder.ServerType == FbServerType.Embedded )
		{
			// Only builder.Database becomes the path under the fbsqlembedded: base.
			return new RelativeUriBuilder( FbEmbedBaseUri ) { Path = builder.Database }.Uri;
		}
		// The password is never placed in the URI, only UserName. The scheme is fbsql, with
		// DataSource as the host and Database as the path.
		var uriBuilder = new UriBuilder( "fbsql", builder.DataSource ) { Path = builder.Database, UserName = builder.UserID };
		if ( builder.Port is not 0 and not 3050 )
		{
			// Only a nonzero port other than 3050 is written into the URI.
			uriBuilder.Port = builder.Port;
		}

		// UriBuilder escapes the path and user name as needed when producing the Uri.
		return uriBuilder.Uri;
	}

	/// <summary>
	/// Return a new <see cref="FbConnection"/> from this connection string builder.
	/// </summary>
	/// <returns></returns>
	public static FbConnection Open( this FbConnectionStringBuilder builder )
	{
		// The caller owns the returned connection and must dispose it. A failed Open does not
		// dispose it here.
		var connection = new FbConnection( builder.ConnectionString );
		// Open is synchronous and may block until the server answers.
		connection.Open();
		// The connection is returned already open.
		return connection;
	}

	/// <summary>
	/// Opens a database connection and starts a transaction.
	/// </summary>
	/// <param name="builder">Connection string builder.</param>
	/// <param name="transactionOptions"></param>
	/// <param name="transactionName"></param>
	/// <returns></returns>
	/// <exception cref="ArgumentNullException"></exception>
	/// <exception cref="ObjectDisposedException"></exception>
	public static FbTransaction OpenWithTransaction( this FbConnectionStringBuilder builder, FbTransactionOptions transactionOptions, string transactionName = null )
	{
		// A new connection is created for each call, and ownership passes with the returned
		// transaction.
		var connection = new FbConnection( builder.ConnectionString );
		// The connection is opened and the transaction started by the connection extension.
		return connection.OpenWithTransaction( transactionOptions, transactionName );
	}

	/// <summary>
	/// Open a database connection and starts a transaction.
	/// </summary>
	/// <param name="builder">Connection string builder.</param>
	/// <param name="isolationLevel"></param>
	/// <param name="transactionName"></param>
	/// <returns></returns>
	/// <exception cref="ArgumentNullException"></exception>
	/// <exception cref="ObjectDisposedException"></exception>
	public static FbTransaction OpenWithTransaction( this FbConnectionStringBuilder builder, IsolationLevel isolationLevel = IsolationLevel.Unspecified, string transactionName = null )
	{
		// A fresh connection is created, and the transaction's Connection must be disposed by the
		// caller.
		var connection = new FbConnection( builder.ConnectionString );
		// IsolationLevel.Unspecified is forwarded as given.
		return connection.OpenWithTransaction( isolationLevel, transactionName );
	}

	/// <summary>
	/// Begins an async database operations scope.
	/// </summary>
	/// <param name="builder">Connection string builder.</param>
	/// <param name="transactionInitiator"></param>
	/// <param name="connectionOwnership"></param>
	/// <returns></returns>
	public static async LibValueTask<DbCommandScopeOptions> BeginScopeAsync( this FbConnectionStringBuilder builder, Func<FbConnection, ValueTask<FbTransaction>> transactionInitiator = null, bool connectionOwnership = true, CancellationToken cancellationToken = default )
	{
		// The connection is opened before the scope exists. If it fails here, no scope is returned
		// and nothing else is created.
		var connection = await builder.OpenAsync( cancellationToken ).ConfigureAwait( false );
		// This adapts the FbTransaction initiator to the DbTransaction form the scope expects. A
		// null initiator passes null, meaning the scope starts no transaction.
		var transactionInitiatorWrapper = transactionInitiator != null ? new Func<ValueTask<DbTransaction>>( async () => await transactionInitiator( connection ).ConfigureAwait( false ) ) : null;
		// connectionOwnership defaults to true for builder overloads, because the connection was
		// made here and nobody else holds it.
		return await connection.BeginScopeAsync( connectionOwnership, transactionInitiatorWrapper, cancellationToken );
	}

	/// <summary>
	/// Begins an async database operations scope.
	/// </summary>
	/// <param name="builder">Connection string builder.</param>
	/// <param name="isolationLevel"></param>
	/// <param name="transactionName"></param>
	/// <param name="connectionOwnership"></param>
	/// <param name="cancellationToken"></param>
	/// <returns></returns>
	public static LibValueTask<DbCommandScopeOptions> BeginScopeAsync( this FbConnectionStringBuilder builder, IsolationLevel isolationLevel, string transactionName = null, bool connectionOwnership = true, CancellationToken cancellationToken = default )
		=> builder.BeginScopeAsync( connection => new ValueTask<FbTransaction>( connection.BeginTransactionAsync( isolationLevel, transactionName, cancellationToken ) ), connectionOwnership, cancellationToken );

	/// <summary>
	/// Begins an async database operations scope.
	/// </summary>
	/// <param name="builder">Connection string builder.</param>
	/// <param name="transactionOptions"></param>
	/// <param name="transactionName"></param>
	/// <param name="connectionOwnership"></param>
	/// <param name="cancellationToken"></param>
	/// <returns></returns>
	public static LibValueTask<DbCommandScopeOptions> BeginScopeAsync( this FbConnectionStringBuilder builder, FbTransactionOptions transactionOptions, string transactionName = null, bool connectionOwnership = true, CancellationToken cancellationToken = default )
		=> builder.BeginScopeAsync( connection => new ValueTask<FbTransaction>( connection.BeginTransactionAsync( transactionOptions, transactionName, cancellationToken ) ), connectionOwnership, cancellationToken );

	/// <summary>
	/// Begins an sync database operations scope.
	/// </summary>
	/// <param name="builder">Connection string builder.</param>
	/// <param name="transactionInitiator"></param>
	/// <param name="connectionOwnership"></param>
	/// <returns></returns>
	public static DbCommandScopeOptions BeginScope( this FbConnectionStringBuilder builder, Func<FbConnection, FbTransaction> transactionInitiator = null, bool connectionOwnership = true )
	{
		// The connection is opened synchronously before the scope is built, and it is not disposed
		// if a later step throws.
		var connection = builder.Open();
		// The wrapper captures the opened connection so the initiator runs against it. A null
		// initiator stays null.
		var transactionInitiatorWrapper = transactionInitiator != null ? new Func<DbTransaction>( () => transactionInitiator( connection ) ) : null;
		// Passing ownership true lets the scope dispose the connection it received from this
		// method.
		return connection.BeginScope( connectionOwnership, transactionInitiatorWrapper );
	}

	/// <summary>
	/// Begins an sync database operations scope.
	/// </summary>
	/// <param name="builder">Connection string builder.</param>
	/// <param name="isolationLevel"></param>
	/// <param name="transactionName"></param>
	/// <param name="connectionOwnership"></param>
	/// <returns></returns>
	public static DbCommandScopeOptions BeginScope( this FbConnectionStringBuilder builder, IsolationLevel isolationLevel, string transactionName = null, bool connectionOwnership = true )
		=> builder.BeginScope( connection => connection.BeginTransaction( isolationLevel, transactionName ), connectionOwnership );

	/// <summary>
	/// Begins an sync database operations scope.
	/// </summary>
	/// <param name="builder">Connection string builder.</param>
	/// <param name="transactionOptions"></param>
	/// <param name="transactionName"></param>
	/// <param name="connectionOwnership"></param>
	/// <returns></returns>
	public static DbCommandScopeOptions BeginScope( this FbConnectionStringBuilder builder, FbTransactionOptions transactionOptions, string transactionName = null, bool connectionOwnership = true )
		=> builder.BeginScope( connection => connection.BeginTransaction( transactionOptions, transactionName ), connectionOwnership );
}
