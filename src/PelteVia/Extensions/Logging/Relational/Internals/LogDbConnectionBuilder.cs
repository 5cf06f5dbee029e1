/*
 * Builds SQLite connection strings for the log database with read-write-create mode, shared cache,
 * no pooling and enforced foreign keys, and turns each assigned data source into an absolute path
 * whose directory is created on assignment.
 */
using PelteVia.IO;
using Microsoft.Data.Sqlite;
using System.IO;

namespace PelteVia.Extensions.Logging.Relational.Internals
{
	public sealed class LogDbConnectionBuilder : SqliteConnectionStringBuilder
	{
		public LogDbConnectionBuilder()
		{
			Mode = SqliteOpenMode.ReadWriteCreate;
			Cache = SqliteCacheMode.Shared;
			Pooling = false;
			ForeignKeys = true;
		}

		public override string? DataSource
		{
			get => base.DataSource;
			set => base.DataSource = value switch
			{
				null or "" or ":memory" => string.Empty,
				":memory:" => ":memory:",
				string str => SanitizePath(str)
			};
		}

		private string SanitizePath(string path)
		{
			// Relative paths resolve against the current working directory, so a path like
			// Logs/app.logx depends on where the process was started.
			path = Path.GetFullPath(path);

			if (Path.GetDirectoryName(path) is { } dir)
				Directory.CreateDirectory(dir);

			return path;
		}
	}
}
