/*
 * Adds async name and path getters, with optional cancellation, to the connection-opening pool
 * contract.
 */
using EvoWorkhorse.Abstractions.Data.Abstractions;
using PelteVia.IO;

namespace EvoWorkhorse.Abstractions.Data;

public interface IAlveroDatabasePool : IDatabasePool {
	ValueTask<string> GetNameAsync(CancellationToken cancellationToken = default);
	ValueTask<PathString> GetPathAsync(CancellationToken cancellationToken = default);
}
