/*
 * Per-call settings for backup and restore, where each unset value falls back to the manager's
 * default.
 */
using EvoWorkhorse.Abstractions.Data;
using ALVERO.Data.Abstractions;
using FirebirdSql.Data.FirebirdClient;
using System.Text.Json;
using IOPath = PelteVia.IO.PathString;

namespace ALVERO.Data.Backup;

public class AlveroBackupOptions
{
	public IEnumerable<BaseAlveroBackupAgent>? Agents { get; init; }

	/// <summary>
	/// Null lets a ".gz" path suffix decide whether gzip is used.
	/// </summary>
	public bool? Compress { get; init; }

	public JsonSerializerOptions? JsonOptions { get; init; }

	public Func<FbConnection, CancellationToken, ValueTask<PelteVia.Data.DbCommandScopeOptions>>? ScopeConfiguration { get; init; }

	public Predicate<string>? TablesFilter { get; init; }

	public bool PreserveFile { get; init; }
}
