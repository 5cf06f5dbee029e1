using FirebirdSql.Data.FirebirdClient;

namespace EvoWorkhorse.Abstractions.Data.Abstractions;

/// <summary>
/// Source of open Firebird connections; callers own and dispose each one.
/// </summary>
public interface IDatabasePool {
	/// <summary>
	/// Opens a connection to the database. You will have to dispose of it.
	/// </summary>
	Task<FbConnection> OpenAsync(CancellationToken cancellationToken);
}
