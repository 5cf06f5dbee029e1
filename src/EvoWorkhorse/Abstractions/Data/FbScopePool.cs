using System.Collections.Concurrent;
using System.Data.Common;

using PelteVia;
using PelteVia.Data;
using PelteVia.Data.Firebird;
using PelteVia.Reusability;
using PelteVia.Reusability.Events;
using PelteVia.Threading;
using System.Threading.Tasks;
using EvoWorkhorse.Abstractions.Data.Abstractions;

namespace EvoWorkhorse.Abstractions.Data;

/// <summary>
/// Pools opened command scopes as tasks so a scope can be reused instead of reopening a connection
/// each time.
/// </summary>
public sealed class FbScopePool<TFbScope> : IDisposable
	where TFbScope : FbCommandScope
{
	private readonly ReusableObjectPool<Task<TFbScope>> _pool;
	private readonly ConcurrentDictionary<Task<TFbScope>, byte> _leased = new();

	public FbScopePool(IDatabasePool evoDbPool, Func<DbCommandScopeOptions, TFbScope> scopeFactory)
	{
		_pool = new ReusableObjectPool<Task<TFbScope>>(async pool =>
		{
			var connectionOwnership = await evoDbPool.BeginScopeAsync();
			var instance = scopeFactory(connectionOwnership);
			// With a pool size of zero nothing is kept, so the scope is disposed when it is handed
			// back and the pool refuses it.
			return instance;
		});

		// Dropped instances are completed tasks, so Result does not block here.
		_pool.OnInstanceDropped = static async (_, instance) => await instance.Result.DisposeAsync();
	}

	public async ValueTask<PooledQueryScope> AcquireAsync()
	{
		_pool.Acquire(out var scopeTask);

		// The scope is awaited before wrapping, so Scope never blocks on an unfinished task.
		await scopeTask.ConfigureAwait(false);
		_leased.TryAdd(scopeTask, 0);
		return new PooledQueryScope(this, scopeTask);
	}

	public void Dispose() => _pool.Dispose();

	public struct PooledQueryScope
	{
		public PooledQueryScope(FbScopePool<TFbScope> owner, Task<TFbScope> completedTask)
		{
			_owner = new WeakReference<FbScopePool<TFbScope>>(owner);
			_completedTask = completedTask;
		}

		public TFbScope Scope => _completedTask.Result;
		public LibValueTask DisposeAsync(CancellationToken cancellationToken = default) => DisposeAsync(false, cancellationToken);

		/// <summary>
		/// A null commit flag leaves the transaction untouched; true or false commits or rolls back
		/// but keeps the transaction alive for the next user.
		/// </summary>
		public async LibValueTask DisposeAsync(bool? commitTransaction, CancellationToken cancellationToken = default)
		{
			// A second dispose is caught by the pool's lease set; this branch runs if the owner is
			// gone or the pool has been collected, and then the scope is disposed, committing only when
			// the flag is true.
			if (Interlocked.Exchange(ref _owner, null) is not { }  owner || !owner.TryGetTarget(out var scopePool))
			{
				await Scope.DisposeAsync(commitTransaction == true, cancellationToken);
				return;
			}

			if (!scopePool._leased.TryRemove(_completedTask, out _))
				return;

			if (Scope.Transaction is { } transaction)
			{
				var detachOperation = commitTransaction switch
				{
					true => transaction.CommitRetainingAsync(cancellationToken).ConfigureAwait(false),
					false => transaction.RollbackRetainingAsync(cancellationToken).ConfigureAwait(false),
					_ => Task.CompletedTask.ConfigureAwait(false)
				};

				await detachOperation;
			}

			if (!scopePool._pool.Return(_completedTask))// queryContext was not paired to pool. Just dispose it.
				await Scope.DisposeAsync();

		}

		private readonly Task<TFbScope>			  _completedTask;
		/// <summary>
		/// Weak, so an outstanding scope does not keep its pool alive.
		/// </summary>
		private WeakReference<FbScopePool<TFbScope>>? _owner;
	}
}
