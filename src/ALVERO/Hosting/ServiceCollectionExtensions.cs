using System;
using System.Diagnostics.CodeAnalysis;
using ALVERO.Bootstrap;
using ALVERO.Data.Abstractions;
using ALVERO.Data.Backup;
using ALVERO.Data.Internals;
using ALVERO.Data.Internals.Bootstrap;
using ALVERO.Data.Internals.Bootstrap.Migrations;
using ALVERO.Data.Internals.Evo;
using ALVERO.Text;
using ALVERO.UI.Hosting;
using ALVERO.UI.Hosting.Internals;
using EvoWorkhorse.Abstractions;
using EvoWorkhorse.Abstractions.Data;
using EvoWorkhorse.Abstractions.Data.Migrations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using PelteVia.Extensions.DependencyInjection;

namespace ALVERO.Hosting;

public static class ServiceCollectionExtensions
{
    public static void AddAlveroCore(this IServiceCollection serviceCollection)
    {
        // The host is registered once as a concrete singleton; the interface resolves through an
        // alias, so both names yield the same instance.
        serviceCollection.AddSingleton<AlveroHost>();
        serviceCollection.AddAlias<IAlveroHost, AlveroHost>();

        serviceCollection.AddSingleton<EvoSession>();
        serviceCollection.AddAlias<IEvoSession, EvoSession>();

        // The concrete type and the interface are registered separately, so resolving each may
        // produce its own singleton instance.
        serviceCollection.AddSingleton<AlveroBootstrapper>();
        serviceCollection.AddSingleton<IAlveroBootstrapper, AlveroBootstrapper>();

        // Both pools are concrete singletons exposed through aliases, keeping one instance per
        // pool type.
        serviceCollection.AddSingleton<EvoDatabasePoolFactory>();
        serviceCollection.AddSingleton<AlveroDatabasePool>();
        serviceCollection.AddAlias<IEvoDatabasePool, EvoDatabasePoolFactory>();
        serviceCollection.AddAlias<IAlveroDatabasePool, AlveroDatabasePool>();

        // MIGRATIONS
        serviceCollection.AddSingleton<EvoDatabaseBootMigrator>();
        // Registers a boot migration as EvoDatabaseBootMigration; each call adds another
        // registration rather than replacing one.
        serviceCollection.AddEvoBootMigration<EvoDbBoot_0_1>();

        // BACKUP MANAGER
        serviceCollection.AddSingleton<AlveroBackupManager>();
        
        // INSTANCE INITIALIZATION
        serviceCollection.TryAddSingleton(AlveroUIPipeOptions.Instance);
        // The factory defers activation of AlveroUIProcess until it is invoked, so each call builds a
        // new process object.
        serviceCollection.TryAddSingleton<AlveroUIProcessFactory>(services => new AlveroUIProcessFactory(() => services.Activate<AlveroUIProcess>()));
        // TryAdd leaves any earlier registration of IAlveroUIProcess in place.
        serviceCollection.TryAddSwappableScoped<IAlveroUIProcess>(services => services.Activate<AlveroUIProcess>());
        // Secrets are encoded through the UI process, so the encoder lives as long as it does.
        serviceCollection.TryAddScoped<IAlveroSecretEncoder, AlveroSecretEncoder>();

    }

    /// <summary>
    /// Allows the registration of an EVO database migrator, which will then be used at database
    /// initialization.
    /// </summary>
    /// <typeparam name="TMigrator">The type of migrator to register.</typeparam>
    /// <param name="serviceCollection">The service collection to register the migrator within.
    /// </param>
    /// <param name="factory">An optional factory method.</param>
    public static void AddEvoMigrator<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TMigrator>(
            this IServiceCollection serviceCollection,
            Func<IServiceProvider, TMigrator>? factory = null)
        where TMigrator : EvoDatabaseMigrator
    {
        // A supplied factory takes precedence; otherwise the container constructs TMigrator
        // through its public constructors.
        if (factory is {})
        {
            serviceCollection.AddSingleton<EvoDatabaseMigrator>(factory);
        }
        else
        {
            serviceCollection.AddSingleton<EvoDatabaseMigrator, TMigrator>();
        }
    }

    /// <summary>
    /// Allows the registration of an ALVERO database migrator, which will then be used at database
    /// initialization.
    /// </summary>
    /// <typeparam name="TMigrator">The type of migrator to register.</typeparam>
    /// <param name="serviceCollection">The service collection to register the migrator within.
    /// </param>
    /// <param name="factory">An optional factory method.</param>
    public static void AddAlveroMigrator<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TMigrator>(
            this IServiceCollection serviceCollection,
            Func<IServiceProvider, TMigrator>? factory = null)
        where TMigrator : AlveroDatabaseMigrator
    {
        // Same rule as AddEvoMigrator: a factory wins, otherwise TMigrator is constructed by the
        // container.
        if (factory is {})
        {
            serviceCollection.AddSingleton<AlveroDatabaseMigrator>(factory);
        }
        else
        {
            serviceCollection.AddSingleton<AlveroDatabaseMigrator, TMigrator>();
        }
    }

    private static void AddEvoBootMigration<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TMigration>(
            this IServiceCollection serviceCollection)
        where TMigration : EvoDatabaseBootMigration
    {
        serviceCollection.AddSingleton<EvoDatabaseBootMigration, TMigration>();
    }
}
