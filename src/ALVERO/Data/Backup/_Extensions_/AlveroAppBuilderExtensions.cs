using EvoWorkhorse.Abstractions.Data;
using PelteVia.Extensions.DependencyInjection;
using ALVERO.Bootstrap;
using ALVERO.Data.Abstractions;
using ALVERO.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace ALVERO.Data.Backup._Extensions_;

public static class AlveroAppBuilderExtensions
{
	/// <summary>
	/// Registra un agente per la serializzazione del database all'ALVERO.
	/// </summary>
	/// <typeparam name="TAgent">L'agente da registrare.</typeparam>
	/// <param name="serviceCollection">La collezione di Servizi.</param>
	public static IServiceCollection AddAlveroBackupAgent<TAgent>(this IServiceCollection serviceCollection)
		where TAgent : BaseAlveroBackupAgent
	{
		// Registered as transient and also under the base type, so the backup manager receives a
		// fresh instance of every registered agent.
		serviceCollection.AddTransient<TAgent>();
		serviceCollection.AddAlias<BaseAlveroBackupAgent, TAgent>();
		return serviceCollection;
	}
}
