/*
 * Writes log entries into a SQLite database on the background thread supplied by the provider
 * base. Options come either from a private copy or from a monitor whose change events call Reload.
 * The writer loop opens a session and drains batches while the session description stays valid for
 * the current options; it then closes the session and reopens with fresh options, possibly at a
 * new path. Entries, scopes, exception chains with class hierarchies and structured state are
 * written through one writer scope per batch. The first logger constructed becomes the process
 * root, and its path can be exported through an environment variable.
 */
using PelteVia.Data;
using PelteVia.Extensions.Logging.Relational.Format;
using PelteVia.Extensions.Logging.Relational.Internals;
using PelteVia.Extensions.Logging.Relational.Options;
using PelteVia.IO;
using PelteVia.Logging;
using PelteVia.Logging.Internals;
using PelteVia.RPC.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace PelteVia.Extensions.Logging.Relational
{
	using Data;
	using Microsoft.Data.Sqlite;
	using System.Runtime.Versioning;

	[UnsupportedOSPlatform("browser")]
	public sealed class RelationalLogger : BackgroundLoggerProvider
	{
		private const string EnvVarName = "LOGX";

		private readonly Func<RelationalLoggerOptions> _getOptions;
		private readonly IDisposable? _optMonitorListener;
		private static RelationalLogger? __root;

		public RelationalLogger(RelationalLoggerOptions options)
		{
			// The with-copy detaches this logger from later edits to the caller's instance, and
			// the copy is marked read-only on every read of Options.
			_getOptions = (options with { }).MarkReadOnly;
			TrySetRoot(this);
		}

		public RelationalLogger(IOptionsMonitor<RelationalLoggerOptions> optionsMonitor)
		{
			_optMonitorListener = optionsMonitor.OnChange((options, name) => Reload());
			// Each read marks the monitor's current instance read-only, so setting a new value on
			// that instance afterwards throws.
			_getOptions = () => optionsMonitor.CurrentValue.MarkReadOnly();
			TrySetRoot(this);
		}

		public RelationalLoggerOptions Options => _getOptions();

		public void Reload() => Dispatch(null);

		protected override void OnParallelThread(IBackgroundLoggerQueue queue)
		{
			var dataSource = new LogDbConnectionBuilder();
			var multiSessions = true;
			var transaction = new RelationalLoggerTransaction();
			while (multiSessions)
			{
				// Options are re-read at each session start, so a changed path takes effect when
				// the next session opens.
				transaction.Options = Options;
				dataSource.DataSource = transaction.Options.Path;
				using var connection = new SqliteConnection(dataSource.ConnectionString);
				connection.Open();

				LogDbSessionScope.InitializeSchema(connection);
				long sessionId;
				var sessionDesc = new RelationalLogSession(transaction.Options);
				using (var initScope = new LogDbSessionScope(connection.BeginScope(false)))
				{
					sessionId = initScope.InsertSession(sessionDesc);
					initScope.Dispose(true);
				}

				while (sessionDesc.IsValidFor(Options))
				{
					// A null batch ends both loops, and the current session is still marked closed
					// before the thread returns.
					var list = queue.PopAvailable();
					if (list is null)
					{
						multiSessions = false;
						break;
					}

					using (var writerScope = new LogDbWriterScope(sessionId, connection.BeginScope(false)))
					{
						transaction.WriterScope = writerScope;
						foreach (var item in list)
						{
							// Each item receives the shared transaction, whose WriterScope now
							// points at this batch's scope.
							item.Invoke(transaction, queue);
						}
						writerScope.Dispose(true);
					}
				}

				// Reached both when the session stops matching the options and after a null batch.
				using (var exitScope = new LogDbSessionScope(connection.BeginScope()))
				{
					exitScope.SetSessionClosed(sessionId, null);
					exitScope.Dispose(true);
				}
			}
		}

		protected override void OnParallelLog<TScope, TState>(string category, IBackgroundLoggerScope<TScope> scope, object? logTransaction,
			DateTimeOffset timestamp, LogLevel logLevel, EventId eventId, TState state,
			Exception? exception, Func<TState, Exception?, string> formatter)
		{
			var transaction = Guard.As<RelationalLoggerTransaction>(logTransaction);
			// The exception chain is stored before the entry so the entry row can reference its
			// id.
			var jex = JsonInterpolatedException.Interpolate(exception);
			var exceptionId = jex is null ? null : (long?)WriteException(transaction, jex);
			// The formatter receives null instead of the exception, so the message holds only the
			// formatted state, and the exception details live in their own rows.
			var message = formatter(state, null);
			var relScope = RelationalLogScope.GetOrAdd(scope);
			// The scope row is upserted before the entry so that the entry's scope reference
			// resolves.
			if (relScope is not null)
				transaction.WriterScope.UpsertEntryScope(relScope);
			var entryId = transaction.WriterScope.InsertEntry(category, relScope, timestamp, logLevel, message, exceptionId);

			// Only state that exposes key-value pairs gets data rows; for example, template-based
			// state usually carries each placeholder plus {OriginalFormat}.
			if (state is not IEnumerable<KeyValuePair<string, object>> kvState)
			{
				return;
			}

			// WriteException also fills this shared map, so it is cleared again here to keep
			// exception data out of the entry's data.
			transaction.Data.Clear();
			foreach (var (key, value) in kvState)
				transaction.AddSerializedData(key, value);
			foreach (var (key, value) in transaction.Data)
				transaction.WriterScope.SetEntryData(entryId, key, value);
		}

		public override IDisposable BeginScope<TScope>(ISubLogger sublogger, TScope state)
		{
			var disposable = base.BeginScope(sublogger, state);
			// Registering here fixes the scope's id and timestamp when the scope is created rather
			// than at its first log.
			if (disposable is IBackgroundLoggerScope<TScope> scope)
			{
				RelationalLogScope.GetOrAdd(scope);
			}

			return disposable;
		}

		private long WriteException(RelationalLoggerTransaction transaction, JsonInterpolatedException jex)
		{
			string? prevExClass = null;
			// Example: a hierarchy listed as A, B, C upserts C with no parent, then B with C, then
			// A with B.
			foreach (var exClass in jex.ClassHierarchy.Reverse())
			{
				transaction.WriterScope.UpsertExClass(exClass, prevExClass);
				prevExClass = exClass;
			}

			// Inner exceptions are written first, recursively, so each outer row can reference its
			// inner row's id.
			var innerExId = jex.InnerException is null ? null : (long?)WriteException(transaction, jex.InnerException);
			var exId = transaction.WriterScope.InsertException(jex, innerExId);

			if (jex.Data is { } defKV)
			{
				transaction.Data.Clear();
				var it = defKV.GetEnumerator();
				while (it.MoveNext())
					transaction.AddSerializedData($"data:{it.Key}", it.Value);
				foreach (var (key, value) in transaction.Data)
					transaction.WriterScope.SetExData(exId, key, value);
			}

			return exId;
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			_optMonitorListener?.Dispose();
		}

		public static RelationalLogger? Root
		{
			// CompareExchange with null for both arguments reads the field atomically without
			// changing it.
			get => Interlocked.CompareExchange(ref __root, null, null);
			set
			{
				Interlocked.Exchange(ref __root, value);
				// Assigning null clears the root but leaves the environment variable unchanged.
				SetEnvVar(value?.Options);
			}
		}

		internal static void TrySetRoot(RelationalLogger value, RelationalLogger? comparand = null)
		{
			// With the default comparand, the root is set and exported only when no root exists
			// yet.
			if (Interlocked.CompareExchange(ref __root, value, comparand) is null)
			{
				SetEnvVar(value?.Options);
			}
		}

		private static readonly string? InitialEnvVar = Environment.GetEnvironmentVariable(EnvVarName);

		internal static string? EnvVar
		{
			get => Environment.GetEnvironmentVariable(EnvVarName);
			set => Environment.SetEnvironmentVariable(EnvVarName, value, EnvironmentVariableTarget.Process);
		}

		internal static void SetEnvVar(RelationalLoggerOptions? options)
		{
			// The path is exported only when Inheritable is set and the path is non-empty; child
			// processes inherit the variable, so their options default to this path.
			if (options is { Inheritable: true } and { Path: { AsString.Length: > 0 } path })
			{
				EnvVar = (string)path;
			}
		}
	}
}
