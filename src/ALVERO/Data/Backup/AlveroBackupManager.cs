/*
 * Backs up and restores the database through FbSerializer, writing or reading a file that may be
 * gzip-compressed and whose default location comes from the session and the pool's name. Each
 * operation opens a pooled connection and builds serialization options from the caller's options
 * or the injected agents. Rows are counted through the export and import callbacks into a per-call
 * OperationResult used for the completion log. A failed backup removes its partial file and a
 * successful restore removes its source, unless PreserveFile is set.
 */
using EvoWorkhorse.Abstractions;
using EvoWorkhorse.Abstractions.Data;
using EvoWorkhorse.Abstractions.Data.Abstractions;
using PelteVia.Data.Firebird.Serialization;
using PelteVia.Linq;
using ALVERO.Data.Abstractions;
using ALVERO.Hosting;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Logging;
using IOPath = PelteVia.IO.PathString;
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;

namespace ALVERO.Data.Backup;

public class AlveroBackupManager
{
	private readonly IAlveroHost _alveroHost;

	private readonly IAlveroDatabasePool _alveroDatabasePool;

	private readonly IEnumerable<BaseAlveroBackupAgent> _serializationAgents;

	private readonly ILogger<AlveroBackupManager> _log;


	public AlveroBackupManager(IAlveroHost alveroHost, IAlveroDatabasePool alveroDatabasePool,
		IEnumerable<BaseAlveroBackupAgent> serializationAgents, ILogger<AlveroBackupManager> log) =>
		(_alveroHost, _alveroDatabasePool, _serializationAgents, _log) =
		(alveroHost, alveroDatabasePool, serializationAgents, log);


	/// <summary>
	/// A failed backup deletes the partial output unless PreserveFile is set, and the exception is
	/// rethrown in every case.
	/// </summary>
	public async ValueTask BackupAsync(IOPath outPath, AlveroBackupOptions? options, CancellationToken cancellationToken = default)
	{
		var result = new OperationResult();
		FileStream? file = null;

		try
		{
			file = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024*4,
				FileOptions.SequentialScan | FileOptions.Asynchronous);
			Stream stream;
			try
			{
				// With Compress unset, the suffix decides: "db.gz" is written through gzip and
				// "db.bak" as plain bytes. The gzip stream owns the file, so disposing it closes
				// the file too.
				stream = (options?.Compress ?? outPath.AsString.EndsWith(".gz"))
					? new GZipStream(file, CompressionMode.Compress, false) : (Stream) file;
			}
			catch
			{
				await file.DisposeAsync().ConfigureAwait(false);
				throw;
			}
			await using var streamScope = stream.ConfigureAwait(false);

			var fbCon = await _alveroDatabasePool.OpenAsync(cancellationToken).ConfigureAwait(false);
			await using var con = fbCon.ConfigureAwait(false);

			var serializationOptions = CreateOptions(fbCon, options, result);
			await PelteVia.Data.Firebird.Serialization.FbSerializer.ExportAsync(stream, serializationOptions, cancellationToken).ConfigureAwait(false);

			_log.LogInformation("Backup completato di {entries} voci in {duration} su {outPath}", 
				result.TotalRows, result.Stopwatch.Elapsed, outPath);
		}
		catch (Exception e)
		{
			_log.LogError(e, "Backup fallito per la destinazione `{outPath}`", outPath);
			// file stays null when the FileStream constructor itself failed, leaving nothing to
			// close or delete.
			if (file is not null)
			{
				if (options is null || !options.PreserveFile)
				{
					// The file was opened with FileShare.None, so it is closed before File.Delete.
					await file.DisposeAsync().ConfigureAwait(false);
					File.Delete(outPath);
				}
			}
			throw;
		}
	}


	private FbSerializationOptions CreateOptions(FbConnection alveroDb, AlveroBackupOptions? options, OperationResult result)
	{
		// The same agents feed both Agents and TableNames, the latter being the concatenation of
		// each agent's AffectedTables.
		var serializationAgents = (options?.Agents ?? _serializationAgents).AsCollection();

		var logExport = LoggerMessage.Define<PelteVia.Data.Serialization.DbSerializationEventArgs>(
			LogLevel.Trace, default, "Esportazione: {exportedRecord}");

		var logImport = LoggerMessage.Define<PelteVia.Data.Serialization.DbSerializationEventArgs>(
			LogLevel.Trace, default, "Importazione: {exportedRecord}");

		// Unset options fall back to the default JSON options and to a filter that accepts every
		// table.
		var serializationOptions = new FbSerializationOptions(alveroDb)
		{
			Agents = serializationAgents,
			TableNames = serializationAgents.SelectMany(a => a.AffectedTables),
			JsonOptions = options?.JsonOptions ?? JsonSerializerOptions.Default,
			ScopeConfiguration = options?.ScopeConfiguration,
			TablesFilter = options?.TablesFilter ?? (static _ => true),

			OnExported = (_, args) =>
			{
				logExport(_log, args, null);
				// Every exported row counts as affected, so a backup's two counters stay equal.
				result.AffectedRows++;
				result.TotalRows++;
			},

			OnImported = (_, args) =>
			{
				logImport(_log, args, null);
				// Only successful imports count as affected, so a restore of 100 rows with 5
				// failures logs 95 / 100.
				if (args.Successful) result.AffectedRows++;
				result.TotalRows++;
			}
		};
		return serializationOptions;
	}


	public async ValueTask BackupAsync(AlveroBackupOptions? options, CancellationToken cancellationToken = default)
	{
		var path = await GetDefaultFileAsync().ConfigureAwait(false);
		await BackupAsync(path, options, cancellationToken).ConfigureAwait(false);
	}


	/// <summary>
	/// The source file is deleted only after a successful import, unless PreserveFile is set. On
	/// failure it is left in place and the exception is rethrown.
	/// </summary>
	public async ValueTask RestoreAsync(IOPath inPath, AlveroBackupOptions? options, CancellationToken cancellationToken)
	{
		var result = new OperationResult();

		try
		{
			FileStream file = new FileStream(inPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024*4,
				FileOptions.SequentialScan | FileOptions.Asynchronous);
			Stream stream;
			try
			{
				stream = (options?.Compress ?? inPath.AsString.EndsWith(".gz"))
					? new GZipStream(file, CompressionMode.Decompress, false) : (Stream) file;
			}
			catch
			{
				await file.DisposeAsync().ConfigureAwait(false);
				throw;
			}
			await using var streamScope = stream.ConfigureAwait(false);

			var fbCon = await _alveroDatabasePool.OpenAsync(cancellationToken).ConfigureAwait(false);
			await using (fbCon.ConfigureAwait(false))
			{
				var serializationOptions = CreateOptions(fbCon, options, result);
				await PelteVia.Data.Firebird.Serialization.FbSerializer.ImportAsync(stream, serializationOptions, cancellationToken).ConfigureAwait(false);
			}

			_log.LogInformation("Ripristino completato di {entries} / {totalEntries} voci in {duration} da {outPath}", 
				result.AffectedRows, result.TotalRows, result.Stopwatch.Elapsed, inPath);

			if (options is null || !options.PreserveFile)
			{
				// The stream, which owns the file, is closed first so that its open handle does
				// not block File.Delete.
				await stream.DisposeAsync().ConfigureAwait(false);
				File.Delete(inPath);
			}
		}
		catch (Exception e)
		{
			_log.LogError(e, "Ripristino fallito per l'origine `{inPath}`", inPath);
			throw;
		}
	}


	public async ValueTask RestoreAsync(AlveroBackupOptions? options, CancellationToken cancellationToken = default)
	{
		var path = await GetDefaultFileAsync().ConfigureAwait(false);
		await RestoreAsync(path, options, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Returns false without touching the database when no default file exists. Since a restore
	/// deletes the file, a given pending backup is restored once unless PreserveFile is set.
	/// </summary>
	public async ValueTask<bool> RestorePendingAsync(AlveroBackupOptions? options, CancellationToken cancellationToken = default)
	{
		var path = await GetDefaultFileAsync().ConfigureAwait(false);
		if (!File.Exists(path))
			return false;

		await RestoreAsync(path, options, cancellationToken).ConfigureAwait(false);
		return true;
	}


	private async ValueTask<IOPath> GetDefaultFileAsync()
	{
		var session  = _alveroHost.EvoSession;
		var connName = await _alveroDatabasePool.GetNameAsync().ConfigureAwait(false);
		// Built from "Dati" and the pool name plus ".gz", for example "main.gz". That suffix makes
		// default files gzip-compressed unless Compress says otherwise.
		var path     = session.GetAzPath("Dati", connName + ".gz");
		return path;
	}

	/// <summary>
	/// Per-call counters written by the serializer callbacks. The stopwatch starts when the
	/// operation creates it, so it times the whole call.
	/// </summary>
	private sealed class OperationResult
	{
		public int TotalRows;
		public int AffectedRows;
		public readonly Stopwatch Stopwatch = Stopwatch.StartNew();
	}
}
