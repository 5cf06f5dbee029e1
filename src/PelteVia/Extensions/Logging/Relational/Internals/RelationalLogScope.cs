/*
 * Attaches a numbered record, holding the scope's text and its UTC creation time, to each logger
 * scope object. A weak table keyed by the scope keeps each record alive only as long as its scope,
 * and ids come from a process-wide atomic counter that starts at 1.
 */
using PelteVia.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;

namespace PelteVia.Extensions.Logging.Relational.Internals
{
	internal sealed record RelationalLogScope(long Id, string Name, DateTimeOffset Timestamp)
	{
		private static long _idGen;
		private static readonly ConditionalWeakTable<IBackgroundLoggerScope, RelationalLogScope> __relationalScopes = new();

		public RelationalLogScope(string name) : this(Interlocked.Increment(ref _idGen), name ?? string.Empty, DateTimeOffset.UtcNow) { }

		[return: NotNullIfNotNull("scope")]
		internal static RelationalLogScope? GetOrAdd<TState>(IBackgroundLoggerScope<TState>? scope)
		{
			if (scope is null)
				return null;

			return __relationalScopes.GetValue((IBackgroundLoggerScope)scope,
				static scope => new RelationalLogScope(scope.ToString()!));
		}
	}
}
