/*
 * Owns the UI-level resources shared by every shop operation in one run. These are a DI scope, the
 * hosting UI process, a single or batch progress window, a caller-supplied cancellation source and
 * a retry lock. Each factory builds the scope, creates the window through the hosting process and
 * links the window's UserCanceled event to cancelling the source. If any step fails, the factory
 * disposes the scope. Per-shop scopes come from CreateSubServiceScope. DisposeAsync closes the
 * window, then unsubscribes from its event and disposes the DI scope even if closing the window
 * throws.
 */
using ALVERO.UI.Elements;
using ALVERO.UI.Elements.Progress;
using ALVERO.UI.Elements.Progress.Batch;
using ALVERO.UI.Hosting;
using ALVERO.CalvoVo.Shops;
using ALVERO.Resilience;

using Microsoft.Extensions.DependencyInjection;

using PelteVia;
using PelteVia.Threading;
using static PelteVia.Threading.LibValueTaskExtensions;
using static PelteVia.Extensions.DependencyInjection.ServiceProviderExtensions;
using ALVERO.CalvoVo.Data.Evo.Model;

namespace ALVERO.CalvoVo.Internals;

internal sealed class ShopOperationUIScope
{
	#region Fields

	private readonly IServiceScopeFactory _serviceScopeFactory;

	#endregion
	#region Properties

	/// <summary>
	/// A single lock per UI scope, picked up by every ShopOperationScope created under it.
	/// </summary>
	public AlveroAsyncRetryLock RetryLock { get; } = new();
	/// <summary>
	/// Supplied by the caller and cancelled on user request. DisposeAsync does not dispose it, so
	/// the caller still owns it.
	/// </summary>
	public CancellationTokenSource CancellationSource { get; }
	public AsyncServiceScope ServiceScope { get; }
	public IAlveroUIProcess HostingProcess { get; }
	private IAlveroProgressWindow? InitWindow { get; set; }

	#endregion

	private ShopOperationUIScope(CancellationTokenSource cts, IServiceScopeFactory serviceScopeFactory)
	{
		_serviceScopeFactory = serviceScopeFactory;
		CancellationSource = cts;

		// The scope is created in the constructor so HostingProcess can be resolved from it right
		// away.
		ServiceScope = _serviceScopeFactory.CreateAsyncScope();
		HostingProcess = ServiceScope.ServiceProvider.GetRequiredService<IAlveroUIProcess>();
	}

	#region Static

	// ReSharper disable once SuggestBaseTypeForParameter
	public static async LibValueTask<ShopOperationUIScope> CreateProgressAsync(CancellationTokenSource cts, IServiceScopeFactory serviceScopeFactory, AlveroProgressWindowOptions options)
	{
		var scope = new ShopOperationUIScope(cts, serviceScopeFactory);
		try
		{
			// The default icon is applied to the options before the window is created. The token
			// also cancels window creation itself.
			scope.InitWindow = await scope.HostingProcess.CreateProgressAsync(ConfigureOptions(options), cts.Token);
			scope.InitWindow.UserCanceled += scope.OnUserCancellation;

			return scope;
		}
		catch
		{
			// Here InitWindow may still be null; DisposeAsync checks for that before touching it.
			await scope.DisposeAsync();
			throw;
		}
	}

	// ReSharper disable once SuggestBaseTypeForParameter
	public static async LibValueTask<ShopOperationUIScope> CreateBatchProgressAsync(CancellationTokenSource cts, IServiceScopeFactory serviceScopeFactory, AlveroBatchProgressWindowOptions<RemoteShop> options)
	{
		var scope = new ShopOperationUIScope(cts, serviceScopeFactory);
		try
		{
			scope.InitWindow = await scope.HostingProcess.CreateBatchProgressAsync(ConfigureBatchOptions(options), cts.Token);
			scope.InitWindow.UserCanceled += scope.OnUserCancellation;

			return scope;
		}
		catch
		{
			await scope.DisposeAsync();
			throw;
		}
	}

	#endregion

	/// <summary>
	/// Throws if read before a factory has created the window.
	/// </summary>
	public IAlveroProgressWindow Window => InitWindow ?? throw new InvalidOperationException("UI non ancora inizializzata.");
	public IServiceProvider Services => ServiceScope.ServiceProvider;

	public async LibValueTask DisposeAsync()
	{
		try
		{
			if(InitWindow is not null)
				await InitWindow.DisposeAsync().WhenComplete();
		}
		finally
		{
			// Kept in finally so the cancellation handler is detached even when disposing the
			// window throws.
			if(InitWindow is not null)
				InitWindow.UserCanceled -= OnUserCancellation;

			await ServiceScope.DisposeAsync().ConfigureAwait(false);
		}
	}

	internal AsyncServiceScope CreateSubServiceScope()
	{
		// Creates a new scope from the factory rather than a child of ServiceScope, then passes
		// this scope's HostingProcess to its provider through Swap.
		var scope = _serviceScopeFactory.CreateAsyncScope();
		try
		{
			scope.ServiceProvider.Swap(HostingProcess);
			return scope;
		}
		catch
		{
			// On failure the new scope is released at once so the caller never receives a
			// half-set-up scope.
			scope.Dispose();
			throw;
		}
	}

	private void OnUserCancellation(object? sender, EventArgs e) => CancellationSource.Cancel();

	private static void ConfigureOptionsCore(AlveroProgressWindowOptions options)
	{
		// Sets the commerce icon only when the caller gave none.
		options.Icon ??= AlveroUIConstant.IconCommerce;
	}
	private static AlveroProgressWindowOptions ConfigureOptions(AlveroProgressWindowOptions options)
	{
		ConfigureOptionsCore(options);
		return options;
	}

	private static AlveroBatchProgressWindowOptions<RemoteShop> ConfigureBatchOptions(AlveroBatchProgressWindowOptions<RemoteShop> options)
	{
		ConfigureOptionsCore(options);
		return options;
	}
}
