using EvoWorkhorse.Abstractions;
using EvoWorkhorse.Abstractions.Data;
using EvoWorkhorse.Abstractions.Data.Abstractions;
using PelteVia;
using PelteVia.Data.Firebird.Migration;
using PelteVia.Threading;
using ALVERO.Hosting;
using FirebirdSql.Data.FirebirdClient;
using Nito.AsyncEx;
using System.Data;

namespace ALVERO.Data.Abstractions;

/// <summary>
/// Gestisce un Pool di connessioni al database.
/// </summary>
public abstract class BaseFbDatabasePool : IDatabasePool, IDisposable
{
	/// <summary>
	/// Comando di Migrazione
	/// </summary>
	protected IEnumerable<FbMigrationManager> Migrators { private get; init; } = Array.Empty<FbMigrationManager>();

	/// <summary>
	/// Il costruttore inizializza la Pool
	/// </summary>
	protected BaseFbDatabasePool(IAlveroHost alveroHost)
	{
		_alveroHost = alveroHost;

		Builder = new FbConnectionStringBuilder { Pooling = true, ApplicationName = "EvoWorkhorse" };

		// 1. Configurazione Indirizzo/Tipo
		if (EvoSession.FbSrvAddress is { Length: > 0 } address && ((IsNetworked = true)))
		{
			Builder.DataSource = address;
		}
		else
		{
			Builder.ServerType = FbServerType.Embedded;
			Builder.ClientLibrary = EvoSession.FbLib;
		}

		// Migration runs lazily on the first OpenAsync; RetryOnFailure lets a later call run it
		// again after a failure.
		_migrationTask = new AsyncLazy<Empty>(MigrateAsync, AsyncLazyFlags.RetryOnFailure);
	}

	/// <summary>
	/// Il percorso di connessione della pool.
	/// </summary>
	public string ConnectionString => Builder.ConnectionString;

	/// <summary>
	/// La stringa di connessione in uso del server Firebird.
	/// </summary>
	protected readonly FbConnectionStringBuilder Builder;

	protected IEvoSession EvoSession => _alveroHost.EvoSession;

	/// <summary>
	/// Se il DB funziona in un server.
	/// </summary>
	protected readonly bool IsNetworked;

	/// <summary>
	/// Crea una connessione al database che può essere utilizzata anche durante la Migrazione.
	/// </summary>
	/// <returns>La connessione al database, già connessa.</returns>
	public virtual async Task<FbConnection> OpenConnectionAsync(CancellationToken cancellationToken)
	{
		// Credentials are read from the session on every open, so changes take effect on the next
		// connection; this writes to the shared builder.
		string connStr;
		lock (Builder)
		{
			Builder.UserID = EvoSession.FbSrvUser;
			Builder.Password = EvoSession.FbSrvPassword;
			connStr = Builder.ConnectionString;
		}

		var fb = new FbConnection(connStr);

		try
		{
			if (fb.State != ConnectionState.Open) 
				await fb.OpenAsync(cancellationToken).ConfigureAwait(false);

			return fb;
		}
		catch
		{
			await fb.DisposeAsync().IgnoreUnsuccessfulAsync().ConfigureAwait(false);
			throw;
		}
	}

	/// <summary>
	/// Crea una connessione al sysdba.
	/// </summary>
	internal async Task<FbConnection> OpenSysConnectionAsync(CancellationToken cancellationToken)
	{
		// Pooling is off for SYSDBA connections so privileged sessions are not reused by the pool.
		var sysConnStr = GetSysConnectionString();

		var fb = new FbConnection(sysConnStr);

		await fb.OpenAsync(cancellationToken).ConfigureAwait(false);
		return fb;
	}

	/// <summary>
	/// Ottiene la stringa di connessione al database configurata per essere eseguita come `SYSDBA`.
	/// </summary>
	protected string GetSysConnectionString()
	{
		string baseConnStr;
		lock (Builder)
			baseConnStr = Builder.ConnectionString;
		var sysConnStr = new FbConnectionStringBuilder(baseConnStr)
		{
			UserID = "SYSDBA",
			Password = EvoSession.FbSrvSysPassword,
			Pooling = false,
		}.ConnectionString;
		return sysConnStr;
	}

	/// <summary>
	/// Apre una connessione al database serializzata.</summary>
	/// <returns>La connessione al database, già connesso.</returns>
	public virtual async Task<FbConnection> OpenAsync(CancellationToken cancellationToken)
	{
		// Ordinary connections are given out only after boot and every migrator have finished.
		await _migrationTask.Task.WaitAsync(cancellationToken)
			.ConfigureAwait(false);
		return await OpenConnectionAsync(cancellationToken)
			.ConfigureAwait(false);
	}

	private readonly AsyncLazy<Empty> _migrationTask;
	private readonly IAlveroHost _alveroHost;

	private readonly CancellationTokenSource _disposeCts = new();
	/// <summary>
	/// Migration is cancelled only by Dispose, not by callers' tokens, since every caller shares
	/// the single run.
	/// </summary>
	private async Task<Empty> MigrateAsync()
	{
		var ct = _disposeCts.Token;
		// The SYSDBA connection is opened while boot runs; it is used only if at least one
		// migrator exists, and is always closed at the end.
		var fbSysTask = OpenSysConnectionAsync(ct);

		try
		{
			await _alveroHost.Bootstrapper.BootAsync(ct).ConfigureAwait(false);

			foreach (var migrator in Migrators)
			{
				var sysDb = await fbSysTask.ConfigureAwait(false);
				await migrator.RunAsync(sysDb, ct).ConfigureAwait(false);
			}
		}
		finally
		{
			await DisposeSysConnectionAsync(fbSysTask).ConfigureAwait(false);
		}

		return default;
	}

	private static async Task DisposeSysConnectionAsync(Task<FbConnection> fbSysTask)
	{
		try
		{
			var fb = await fbSysTask.ConfigureAwait(false);
			await fb.DisposeAsync().ConfigureAwait(false);
		}
		catch
		{
		}
	}

	public virtual void Dispose()
	{
		_disposeCts.Cancel();
		FbConnection.ClearPool(ConnectionString);
	}
}
