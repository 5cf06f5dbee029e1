/*
 * Abstract base for one shop's operation inside a ShopOperationUIScope. It opens a child DI scope
 * from the parent, shares the parent's cancellation source and retry lock, and hands the
 * RemoteShop to the child services. The static factories build the typed subclass, assign its
 * context, then run Setup. If a factory step throws, the child service scope is disposed before
 * the exception is rethrown. DisposeAsync releases the context first and then the service scope.
 */
using ALVERO.CalvoVo.Shops;
using ALVERO.CalvoVo.Shops.Contexts.Internals;
using ALVERO.Resilience;
using ALVERO.UI.Elements.Progress;

using Microsoft.Extensions.DependencyInjection;

using PelteVia;
using PelteVia.Threading;
using PelteVia.Extensions.DependencyInjection;

namespace ALVERO.CalvoVo.Internals;

internal abstract class ShopOperationScope : ILibAsyncDisposable
{
	#region Fields

	protected ShopOperationUIScope ParentScope { get; }
	public RemoteShop RemoteShop { get; }
	public AsyncServiceScope ServiceScope { get; }

	/// <summary>
	/// Stays unassigned until a factory sets it. DisposeAsync dereferences it, so every scope must
	/// get a context before it is disposed.
	/// </summary>
	public BaseShopOperationContext Context { get; protected set; } = default!;

	#endregion
	#region Properties

	public CancellationTokenSource CancellationSource => ParentScope.CancellationSource;
	public AlveroAsyncRetryContextPool RetryContextPool { get; }

	public IServiceProvider Services => ServiceScope.ServiceProvider;

	#endregion

	protected ShopOperationScope(ShopOperationUIScope parentScope, RemoteShop remoteShop)
	{
		ParentScope = parentScope;
		RemoteShop = remoteShop;
		ServiceScope = parentScope.CreateSubServiceScope();
		// Each scope gets its own retry context pool, but every scope under the same UI scope uses
		// the parent's single RetryLock instance.
		RetryContextPool = new AlveroAsyncRetryContextPool { RetryLock = parentScope.RetryLock };
		Services.Swap(RemoteShop);
	}

	public async LibValueTask DisposeAsync()
	{
		// The context is disposed while the service scope it was built from is still alive. Only
		// after that is the scope itself disposed.
		await Context.DisposeAsync().ConfigureAwait(false);
		await ServiceScope.DisposeAsync().ConfigureAwait(false);
	}

	#region Static

	public static async LibValueTask<ShopOperationScope<ShopPublishContext>> CreatePublishContextAsync(ShopOperationUIScope uiScope, RemoteShop remoteShop, ShopOperationScope<ShopPublishContext>.Configurator? configure = null)
	{
		var scope = new ShopOperationScope<ShopPublishContext>(uiScope, remoteShop, configure);
		try
		{
			scope.Context = new(scope);
			return scope.Setup();
		}
		catch
		{
			// The partly built scope is never returned on failure, so its child service scope is
			// released here before the exception propagates.
			await scope.ServiceScope.DisposeAsync().ConfigureAwait(false);
			throw;
		}
	}

	public static async LibValueTask<ShopOperationScope<ShopRetrieveContext>> CreateRetrieveContextAsync(ShopOperationUIScope parentScope, RemoteShop remoteShop, ShopOperationScope<ShopRetrieveContext>.Configurator? configure = null)
	{
		var scope = new ShopOperationScope<ShopRetrieveContext>(parentScope, remoteShop, configure);
		try
		{
			scope.Context = new(scope);
			return scope.Setup();
		}
		catch
		{
			await scope.ServiceScope.DisposeAsync().ConfigureAwait(false);
			throw;
		}
	}

	#endregion
}
