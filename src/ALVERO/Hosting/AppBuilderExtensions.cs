using PelteVia.Extensions.Hosting;

using Microsoft.Extensions.DependencyInjection;

using System;
using System.Linq;
using System.Threading;

namespace ALVERO.Hosting;

/// <summary>
/// Extension methods for building an application from an app builder and resolving its <see cref="IAlveroHost"/>.
/// </summary>
public static class AppBuilderExtensions
{
	/// <summary>
	/// The token parameter is not used by this method.
	/// </summary>
	public static IAlveroHost BuildAlvero<TApp>(this IAppBuilder<TApp> appBuilder, CancellationToken cancellationToken = default)
		where TApp : Microsoft.Extensions.Hosting.IHost
	{
		TApp hostInstance = appBuilder.Build();

		// Retrieve the ALVERO host instance
		return hostInstance.Services.GetRequiredService<IAlveroHost>();
	}

	/// <summary>
	/// Returns the app itself so the caller keeps ownership and disposal of it, while also getting
	/// the resolved host.
	/// </summary>
	public static TApp Build<TApp>(this IAppBuilder<TApp> appBuilder, out IAlveroHost alveroHost) where TApp : IServiceProvider
	{
		TApp app = appBuilder.Build();

		alveroHost = app.GetRequiredService<IAlveroHost>();

		return app;
	}
}
