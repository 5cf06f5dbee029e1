/*
 * Holds the relational logger's settings: database path, session name, value serializer, and
 * whether the path is exported through a process environment variable. Reading the options through
 * the logger marks them read-only. After that, setting any property to a different value throws,
 * while setting it to its current value is allowed. The path falls back to the inherited
 * environment value and then to empty.
 */
using PelteVia.Extensions.Logging.Relational.Format;
using PelteVia.Extensions.Logging.Relational.Options;
using PelteVia.IO;
using System;
using System.Diagnostics;
using System.IO;

namespace PelteVia.Extensions.Logging.Relational.Options
{
	public record RelationalLoggerOptions
	{
		private string _path;
		/// <summary>
		/// Defaults to the executable's file name without extension, falling back to the process
		/// name.
		/// </summary>
		private string _sessionName = System.IO.Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? Process.GetCurrentProcess().ProcessName);
		private bool _isReadOnly;
		private bool _inheritable;
		private IRelationalLoggerSerializer _serializer = RelationalLoggerSerializer.Default;

		public RelationalLoggerOptions(PathString? path) 
			=> _path = (path ?? InheritedPath)?.ToString() ?? string.Empty;
		public RelationalLoggerOptions() : this((PathString?)null) { }

		public PathString Path
		{
			get => _path;
			set
			{
				if (_isReadOnly && value != _path)
					throw EAlreadyStarted(nameof(Path));

				_path = value;
			}
		}

		public string SessionName
		{
			get => _sessionName;
			set
			{
				if (_isReadOnly && value != _sessionName)
					throw EAlreadyStarted(nameof(SessionName));

				_sessionName = value;
			}
		}

		public IRelationalLoggerSerializer Serializer
		{
			get => _serializer;
			set
			{
				// The serializer is compared by reference, so an equivalent but distinct instance
				// still throws once the options are read-only.
				if (_isReadOnly && !ReferenceEquals(_serializer, value))
					throw EAlreadyStarted(nameof(Serializer));

				_serializer = value;
			}
		}

		public bool Inheritable
		{
			get => _inheritable;
			set
			{
				if (_isReadOnly && value != _inheritable)
					throw EAlreadyStarted(nameof(Inheritable));

				_inheritable = value;
			}
		}

		internal RelationalLoggerOptions MarkReadOnly()
		{
			_isReadOnly = true;
			return this;
		}

		public static PathString? InheritedPath => RelationalLogger.EnvVar;
		/// <summary>
		/// Example: a process at /app/svc.exe with no inherited path gets Logs/svc.logx.
		/// </summary>
		public static PathString? DefaultPath => InheritedPath ??
			((Environment.ProcessPath ?? Process.GetCurrentProcess().ProcessName) is { } procPath
				? (PathString)"Logs" / (System.IO.Path.GetFileNameWithoutExtension(procPath) + ".logx")
				: null);

		internal static InvalidOperationException EAlreadyStarted(string propName) =>
			new InvalidOperationException($"Non è consentito modificare la proprietà {propName} dopo la creazione del {nameof(RelationalLogger)}.");
	}
}
