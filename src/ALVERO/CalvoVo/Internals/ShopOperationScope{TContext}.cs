/*
 * Typed operation scope that keeps a concrete context in sync with the base class and the child
 * service provider. Setup runs the optional configurator first, so callers can preset any Init
 * value. It then fills the values still left null with defaults: a progress controller, logged
 * HTTP client options, a connection built by the RemoteShop from this context, and the shop itself
 * as root object.
 */
using ALVERO.CalvoVo.Net.Http;
using ALVERO.CalvoVo.Shops;
using ALVERO.CalvoVo.Shops.Contexts.Internals;

using PelteVia.IO;
using PelteVia.Net.Http;
using PelteVia.Threading;

using System;

using ALVERO.UI.Elements.Progress;
using ALVERO.UI.Elements.Progress.Batch;

using Microsoft.Extensions.DependencyInjection;

using static PelteVia.Extensions.DependencyInjection.ServiceProviderExtensions;
using static PelteVia.Threading.LibValueTaskExtensions;
using ALVERO.CalvoVo.Data.Evo.Model;

namespace ALVERO.CalvoVo.Internals;

internal sealed class ShopOperationScope<TContext>(ShopOperationUIScope parentScope, RemoteShop remoteShop, ShopOperationScope<TContext>.Configurator? configurator) : ShopOperationScope(parentScope, remoteShop) where TContext : BaseShopOperationContext
{
	#region Fields

	private TContext? _context;
	private readonly Configurator? _configurator = configurator;

	#endregion
	#region Properties

	public new TContext Context
	{
		// Reading the context before a factory assigns it throws.
		get => _context ?? throw new InvalidOperationException("Contesto non ancora inizializzato.");
		internal set
		{
			_context = value;
			base.Context = value;
			// One assignment updates the typed field, the base property and the
			// BaseShopOperationContext entry in the scope's services.
			Services.Swap<BaseShopOperationContext>(value);
		}
	}

	#endregion

	/// <summary>
	/// Under a batch window, each shop gets the controller for its own row. Otherwise every scope
	/// reports to the one shared window.
	/// </summary>
	private IAlveroProgressController CreateWindow() => ParentScope.Window is IAlveroBatchProgressWindow<RemoteShop> batchWindow ? batchWindow.GetController(RemoteShop) : ParentScope.Window;

	internal ShopOperationScope<TContext> Setup()
	{
		_configurator?.Invoke(this);
		// The ??= operators keep any value the configurator has already set.
		Context.InitUI ??= CreateWindow();
		Context.InitHttpClientOptions ??= CreateHttpClientOptions();
		// The connection is initialized after the UI and HTTP options are filled, so
		// InitializeConnection receives a context that already has them.
		Context.InitConnection ??= RemoteShop.InitializeConnection(Context);
		Context.RootObject ??= RemoteShop;
		return this;
	}

	private LoggedHttpClientOptions CreateHttpClientOptions(bool forceTracking = false)
	{
		var factory = Services.GetRequiredService<ShopLogger>();
		// Setup never passes true, so a HAR file is produced only when the shop is in debugging
		// mode. It is always named with the operation "Setup".
		var har = forceTracking ? factory.CreateHar(RemoteShop, "Setup") : factory.CreateDebugHar(RemoteShop, "Setup");

		var logger = factory.CreateLogger(RemoteShop, "HttpClient");
		var options = new LoggedHttpClientOptions(logger, har);

		return options;
	}

	public delegate void Configurator(ShopOperationScope<TContext> scope);
}
