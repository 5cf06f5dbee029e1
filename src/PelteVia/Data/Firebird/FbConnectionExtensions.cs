using PelteVia.Threading;
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace PelteVia.Data.Firebird;

/// <summary>
/// Provides extension methods to the <see cref="FbConnection"/>.
/// </summary>
public static class FbConnectionExtensions
{

	/// <summary>
	/// Attempts creation of an empty database using the connection string of this connection.
	/// Does not throw an exception if the database file already exists and is not overwritten.
	/// </summary>
	/// <param name="connection">Database connection.</param>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>true if the database is created; false otherwise.</returns>
	public static async Task<bool> TryCreateDatabaseAsync( this FbConnection connection, CancellationToken cancellationToken = default )
	{
		// Only FbException errors accepted by FbSafeCommand.SuppressIOError become a false result.
		// Any other exception, including cancellation, still propagates to the caller.
		try
		{
			// Overwrite is always false here, so an existing database file makes the create call
			// fail. The filter above turns that failure into false instead of destroying the file.
			await connection.CreateDatabaseAsync( false, cancellationToken ).ConfigureAwait( false );
			// True is returned only after the create call completes without throwing.
			return true;
		}
		catch ( FbException ex ) when ( FbSafeCommand.SuppressIOError( ex ) )
		{
			// A suppressed error is reported as false with no detail. Callers cannot tell an
			// existing file apart from any other error that SuppressIOError accepts.
			return false;
		}
	}

	/// <summary>
	/// Creates an empty database using the connection string of this connection and the specified options.
	/// </summary>
	/// <remarks>
	/// <para><paramref name="overwrite"/>: If <see langword="false"/>, database file must not exist.</para>
	/// </remarks>
	/// <param name="connection">Database connection.</param>
	/// <param name="overwrite">Overwrite database file if it already exists.</param>
	/// <exception cref="ArgumentNullException"><paramref name="connection"/> is <see langword="null"/>.</exception>
	/// <exception cref="ArgumentNullException"><paramref name="connection.ConnectionString"/> is a <see langword="null"/> or <see cref="string.Empty"/>.</exception>
	/// <exception cref="FbException">Exception thrown if the database already exists or some IO error occur.</exception>
	/// <exception cref="InvalidOperationException">Exception thrown if the maximum num. of connections has already been reached.</exception>
    public static Task CreateDatabaseAsync( this FbConnection connection, bool overwrite, CancellationToken cancellationToken = default )
		=> FbConnection.CreateDatabaseAsync( connection.ConnectionString, 4096, true, overwrite, cancellationToken );

	/// <summary>
	/// Attempts to drop a database using the connection information specified in this
	/// <see cref="FbConnection"/>.
	/// </summary>
	/// <param name="connection">Database connection.</param>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>true if the database is dropped; false otherwise.</returns>
	public static async Task<bool> TryDropDatabaseAsync( this FbConnection connection, CancellationToken cancellationToken = default )
	{
		// This uses the same filter as the create path. Drop errors that SuppressIOError accepts
		// become false, and everything else is rethrown.
		try
		{
			// This delegates to the DropDatabaseAsync extension below, which drops the database
			// named by the connection string, not the connection's open session.
			await connection.DropDatabaseAsync( cancellationToken ).ConfigureAwait( false );
			// Reaching this line means the drop call completed without an exception.
			return true;
		}
		catch ( FbException ex ) when ( FbSafeCommand.SuppressIOError( ex ) )
		{
			// A suppressed drop error yields false. The database may or may not still exist,
			// because the suppressed error is not inspected any further.
			return false;
		}
	}

	/// <summary>
	/// Drops a database using the connection information specified in this
	/// <see cref="FbConnection"/>.
	/// </summary>
	/// <param name="connection">Database connection.</param>
	/// <exception cref="ArgumentNullException"><paramref name="connection"/> is <see langword="null"/>.</exception>
	/// <exception cref="ArgumentNullException"><paramref name="connection.ConnectionString"/> is a <see langword="null"/> or <see cref="string.Empty"/>.</exception>
	/// <exception cref="FbException">Exception thrown if some IO error occur.</exception>
	/// <exception cref="InvalidOperationException">Exception thrown if the maximum num. of connections has already been reached.</exception>
	public static Task DropDatabaseAsync( this FbConnection connection, CancellationToken cancellationToken = default )
		=> FbConnection.DropDatabaseAsync( connection.ConnectionString, cancellationToken );

	/// <summary>
	/// Opens a database connection and starts a transaction.
	/// </summary>
	/// <param name="connection">The database connection</param>
	/// <param name="transactionOptions"></param>
	/// <param name="transactionName"></param>
	/// <param name="cancellationToken"></param>
	/// <returns></returns>
	/// <exception cref="ArgumentNullException"></exception>
	/// <exception cref="ObjectDisposedException"></exception>
	public static Task<FbTransaction> OpenWithTransactionAsync( this FbConnection connection, FbTransactionOptions transactionOptions, string transactionName = null, CancellationToken cancellationToken = default )
		=> connection.OpenWithTransactionAsync( () => new ValueTask<FbTransaction>( connection.BeginTransactionAsync( transactionOptions, transactionName, cancellationToken ) ), cancellationToken );

	/// <summary>
	/// Opens a database connection and starts a transaction.
	/// </summary>
	/// <param name="connection">The database connection</param>
	/// <param name="transactionOptions"></param>
	/// <param name="cancellationToken"></param>
	/// <returns></returns>
	/// <exception cref="ArgumentNullException"></exception>
	/// <exception cref="ObjectDisposedException"></exception>
	public static Task<FbTransaction> OpenWithTransactionAsync( this FbConnection connection, FbTransactionOptions transactionOptions, CancellationToken cancellationToken )
		=> connection.OpenWithTransactionAsync( transactionOptions, null, cancellationToken );

	/// <summary>
	/// Open a database connection and starts a transaction.
	/// </summary>
	/// <param name="connection">The database connection</param>
	/// <param name="isolationLevel"></param>
	/// <param name="transactionName"></param>
	/// <param name="cancellationToken"></param>
	/// <returns></returns>
	/// <exception cref="ArgumentNullException"><paramref name="connection"/> is <see langword="null"/>.</exception>
	/// <exception cref="ObjectDisposedException">Connection is disposed.</exception>
	public static Task<FbTransaction> OpenWithTransactionAsync( this FbConnection connection, IsolationLevel isolationLevel = IsolationLevel.Unspecified, string transactionName = null, CancellationToken cancellationToken = default )
		=> connection.OpenWithTransactionAsync( () => new ValueTask<FbTransaction>( connection.BeginTransactionAsync( isolationLevel, transactionName, cancellationToken ) ), cancellationToken );

	/// <summary>
	/// Open a database connection and starts a transaction.
	/// </summary>
	/// <param name="connection">The database connection</param>
	/// <param name="isolationLevel"></param>
	/// <param name="cancellationToken"></param>
	/// <returns></returns>
	/// <exception cref="ArgumentNullException"><paramref name="connection"/> is <see langword="null"/>.</exception>
	/// <exception cref="ObjectDisposedException">Connection is disposed.</exception>
	public static Task<FbTransaction> OpenWithTransactionAsync( this FbConnection connection, IsolationLevel isolationLevel, CancellationToken cancellationToken )
		=> connection.OpenWithTransactionAsync( isolationLevel, null, cancellationToken );

	/// <summary>
	/// Open a database connection and starts a transaction.
	/// </summary>
	/// <param name="connection">The database connection</param>
	/// <param name="transactionName">Transaction name</param>
	/// <param name="cancellationToken">Cancellation token</param>
	/// <exception cref="ArgumentNullException"><paramref name="connection"/> is <see langword="null"/>.</exception>
	/// <exception cref="ObjectDisposedException">Connection is disposed.</exception>
	public static Task<FbTransaction> OpenWithTransactionAsync( this FbConnection connection, string transactionName, CancellationToken cancellationToken = default )
		=> connection.OpenWithTransactionAsync( IsolationLevel.Unspecified, transactionName, cancellationToken );

	/// <summary>
	/// Open a database connection and starts a transaction.
	/// </summary>
	/// <param name="connection">The database connection</param>
	/// <param name="cancellationToken">Cancellation token</param>
	/// <exception cref="ArgumentNullException"><paramref name="connection"/> is <see langword="null"/>.</exception>
	/// <exception cref="ObjectDisposedException">Connection is disposed.</exception>
	public static Task<FbTransaction> OpenWithTransactionAsync( this FbConnection connection, CancellationToken cancellationToken )
		=> connection.OpenWithTransactionAsync( IsolationLevel.Unspecified, null, cancellationToken );

	/// <summary>
	/// Attempts creation of an empty database using the connection string of this connection.
	/// Does not throw an exception if the database file already exists and is not overwritten.
	/// </summary>
	/// <param name="connection">Database connection.</param>
	/// <returns>true if the database is created; false otherwise.</returns>
	public static bool TryCreateDatabase( this FbConnection connection )
	{
		// This is the synchronous twin of TryCreateDatabaseAsync and follows the same rule: only
		// errors passing SuppressIOError are swallowed.
		try
		{
			// Passing false means an existing file is never overwritten, so a second call for the
			// same path takes the catch path.
			connection.CreateDatabase( false );
			// True means a new database file was created by this call.
			return true;
		}
		catch ( FbException ex ) when ( FbSafeCommand.SuppressIOError( ex ) )
		{
			// False also covers the case where the file already existed before the call.
			return false;
		}
	}

	/// <summary>
	/// Creates an empty database using the connection string of this connection and the specified options.
	/// </summary>
	/// <remarks>
	/// <para><paramref name="overwrite"/>: If <see langword="false"/>, database file must not exist.</para>
	/// </remarks>
	/// <param name="connection">Database connection.</param>
	/// <param name="overwrite">Overwrite database file if it already exists.</param>
	/// <exception cref="ArgumentNullException"><paramref name="connection"/> is <see langword="null"/>.</exception>
	/// <exception cref="ArgumentNullException"><paramref name="connection.ConnectionString"/> is a <see langword="null"/> or <see cref="string.Empty"/>.</exception>
	/// <exception cref="FbException">Exception thrown if the database already exists or some IO error occur.</exception>
	/// <exception cref="InvalidOperationException">Exception thrown if the maximum num. of connections has already been reached.</exception>
	public static void CreateDatabase( this FbConnection connection, bool overwrite )
		=> FbConnection.CreateDatabase( connection.ConnectionString, 4096, true, overwrite );

	/// <summary>
	/// Attempts to drop a database using the connection information specified in this
	/// <see cref="FbConnection"/>.
	/// </summary>
	/// <param name="connection">Database connection.</param>
	/// <returns>true if the database is dropped; false otherwise.</returns>
	public static bool TryDropDatabase( this FbConnection connection )
	{
		// This is the synchronous twin of TryDropDatabaseAsync. Errors outside the SuppressIOError
		// filter still throw.
		try
		{
			// The drop goes through the ConnectionString of this connection, whether or not the
			// connection is open.
			connection.DropDatabase();
			// True is returned only after the drop call returns normally.
			return true;
		}
		catch ( FbException ex ) when ( FbSafeCommand.SuppressIOError( ex ) )
		{
			// A suppressed error is reported as false without distinguishing its cause.
			return false;
		}
	}

	/// <summary>
	/// Drops a database using the connection information specified in this
	/// <see cref="FbConnection"/>.
	/// </summary>
	/// <param name="connection">Database connection.</param>
	/// <exception cref="ArgumentNullException"><paramref name="connection"/> is <see langword="null"/>.</exception>
	/// <exception cref="ArgumentNullException"><paramref name="connection.ConnectionString"/> is a <see langword="null"/> or <see cref="string.Empty"/>.</exception>
	/// <exception cref="FbException">Exception thrown if some IO error occur.</exception>
	/// <exception cref="InvalidOperationException">Exception thrown if the maximum num. of connections has already been reached.</exception>
	public static void DropDatabase( this FbConnection connection )
		=> FbConnection.DropDatabase( connection.ConnectionString );

	/// <summary>
	/// Opens a database connection and starts a transaction.
	/// </summary>
	/// <param name="connection">The database connection</param>
	/// <param name="transactionOptions"></param>
	/// <param name="transactionName"></param>
	/// <returns></returns>
	/// <exception cref="ArgumentNullException"></exception>
	/// <exception cref="ObjectDisposedException"></exception>
	public static FbTransaction OpenWithTransaction( this FbConnection connection, FbTransactionOptions transactionOptions, string transactionName = null )
		=> connection.OpenWithTransaction( () => connection.BeginTransaction( transactionOptions, transactionName ) );

	/// <summary>
	/// Open a database connection and starts a transaction.
	/// </summary>
	/// <param name="connection">The database connection</param>
	/// <param name="isolationLevel"></param>
	/// <param name="transactionName"></param>
	/// <returns></returns>
	/// <exception cref="ArgumentNullException"><paramref name="connection"/> is <see langword="null"/>.</exception>
	/// <exception cref="ObjectDisposedException">Connection is disposed.</exception>
	public static FbTransaction OpenWithTransaction( this FbConnection connection, IsolationLevel isolationLevel = IsolationLevel.Unspecified, string transactionName = null )
		=> connection.OpenWithTransaction( () => connection.BeginTransaction( isolationLevel, transactionName ) );

	/// <summary>
	/// Open a database connection and starts a transaction.
	/// </summary>
	/// <param name="connection">The database connection</param>
	/// <param name="transactionName">Transaction name</param>
	/// <returns></returns>
	/// <exception cref="ArgumentNullException"><paramref name="connection"/> is <see langword="null"/>.</exception>
	/// <exception cref="ObjectDisposedException">Connection is disposed.</exception>
	public static FbTransaction OpenWithTransaction( this FbConnection connection, string transactionName )
		=> connection.OpenWithTransaction( IsolationLevel.Unspecified, transactionName );

	/// <summary>
	/// Begins an async database operations scope.
	/// </summary>
	/// <param name="connection"></param>
	/// <param name="isolationLevel"></param>
	/// <param name="transactionName"></param>
	/// <param name="connectionOwnership"></param>
	/// <param name="cancellationToken"></param>
	/// <returns></returns>
	public static LibValueTask<DbCommandScopeOptions> BeginScopeAsync( this FbConnection connection, IsolationLevel isolationLevel = IsolationLevel.Unspecified, string transactionName = null, bool connectionOwnership = false, CancellationToken cancellationToken = default )
		=> connection.BeginScopeAsync( connectionOwnership, async () => await connection.BeginTransactionAsync( isolationLevel, transactionName, cancellationToken ).ConfigureAwait( false ), cancellationToken );

	/// <summary>
	/// Begins an async database operations scope.
	/// </summary>
	/// <param name="connection"></param>
	/// <param name="transactionName"></param>
	/// <param name="connectionOwnership"></param>
	/// <param name="cancellationToken"></param>
	/// <returns></returns>
	public static LibValueTask<DbCommandScopeOptions> BeginScopeAsync( this FbConnection connection, string transactionName, bool connectionOwnership = false, CancellationToken cancellationToken = default )
		=> connection.BeginScopeAsync( IsolationLevel.Unspecified, transactionName, connectionOwnership, cancellationToken );

	/// <summary>
	/// Begins an async database operations scope.
	/// </summary>
	/// <param name="connection"></param>
	/// <param name="transactionOptions"></param>
	/// <param name="transactionName"></param>
	/// <param name="connectionOwnership"></param>
	/// <returns></returns>
	public static LibValueTask<DbCommandScopeOptions> BeginScopeAsync( this FbConnection connection, FbTransactionOptions transactionOptions, string transactionName = null, bool connectionOwnership = false, CancellationToken cancellationToken = default )
		=> connection.BeginScopeAsync( connectionOwnership, async () => await connection.BeginTransactionAsync( transactionOptions, transactionName, cancellationToken ).ConfigureAwait( false ), cancellationToken );

	/// <summary>
	/// Begins an sync database operations scope.
	/// </summary>
	/// <param name="connection"></param>
	/// <param name="transactionOptions"></param>
	/// <param name="transactionName"></param>
	/// <param name="connectionOwnership"></param>
	/// <returns></returns>
	public static DbCommandScopeOptions BeginScope( this FbConnection connection, FbTransactionOptions transactionOptions, string transactionName = null, bool connectionOwnership = false )
		=> connection.BeginScope( connectionOwnership, () => connection.BeginTransaction( transactionOptions, transactionName ) );

	/// <summary>
	/// Begins an sync database operations scope.
	/// </summary>
	/// <param name="connection"></param>
	/// <param name="isolationLevel"></param>
	/// <param name="transactionName"></param>
	/// <param name="connectionOwnership"></param>
	/// <returns></returns>
	public static DbCommandScopeOptions BeginScope( this FbConnection connection, IsolationLevel isolationLevel, string transactionName, bool connectionOwnership = false )
			=> connection.BeginScope( connectionOwnership, () => connection.BeginTransaction( isolationLevel, transactionName ) );

	/// <summary>
	/// Begins an sync database operations scope.
	/// </summary>
	/// <param name="connection"></param>
	/// <param name="transactionName"></param>
	/// <param name="connectionOwnership"></param>
	/// <returns></returns>
	public static DbCommandScopeOptions BeginScope( this FbConnection connection, string transactionName, bool connectionOwnership = false )
		=> connection.BeginScope( IsolationLevel.Unspecified, transactionName, connectionOwnership );
}
