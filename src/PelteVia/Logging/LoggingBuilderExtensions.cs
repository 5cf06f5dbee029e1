/*
 * Registers logging providers with the dependency injection container. A generic helper registers
 * a provider as a singleton and forwards the ILoggerProvider entry to that same instance, and can
 * bind an options type to the provider's logging configuration. The console setup swaps in a
 * custom formatter selected by name and sends output to standard error. The rolling file setup
 * builds a Serilog file logger from options when the provider is first resolved, and falls back to
 * a null provider when no path is set or the level is None.
 */
using PelteVia.Logging.Internals;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Configuration;
using Microsoft.Extensions.Logging.Console;
using Microsoft.Extensions.Logging.Debug;
using Microsoft.Extensions.Options;

using System.ComponentModel;

using IO = PelteVia.IO;

namespace PelteVia.Logging;
using JetBrains.Annotations;

using global::Serilog;
using global::Serilog.Events;
using global::Serilog.Extensions.Logging;

using PelteVia.Logging.Options;

using Microsoft.Extensions.Logging.Abstractions;


[EditorBrowsable(EditorBrowsableState.Never)]
[PublicAPI]
public static class LoggingBuilderExtensions
{
    /// <summary>
    /// TryAdd keeps the first registration of TProvider, so a later factory for the same type is
    /// ignored. TryAddEnumerable skips a second ILoggerProvider entry with the same implementation
    /// type.
    /// </summary>
    public static ILoggingBuilder AddProvider<TProvider>(this ILoggingBuilder builder, Func<IServiceProvider, TProvider>? factory = null)
        where TProvider : class, ILoggerProvider
    {
        TProvider ResolveProvider(IServiceProvider services) => services.GetRequiredService<TProvider>();
        if (factory is null)
            builder.Services.TryAddSingleton<TProvider>();
        else
            builder.Services.TryAddSingleton(factory);
        // The factory resolves the TProvider singleton, so logging and direct injection share one
        // instance instead of two.
        builder.Services.TryAddEnumerable(ServiceDescriptor.Singleton<ILoggerProvider, TProvider>(ResolveProvider));
        return builder;
    }

    // A convenience method to make the provider aware of options changes via IOptionsMonitor<TOptions>.
    public static ILoggingBuilder AddProvider<TProvider, TOptions>(this ILoggingBuilder builder, Func<IServiceProvider, TProvider>? factory, Action<TOptions>? configure = null)
        where TProvider : class, ILoggerProvider
        where TOptions : class
    {
        // Makes provider-specific logging configuration available, which RegisterProviderOptions
        // below needs in order to bind TOptions.
        builder.AddConfiguration();
        builder.AddProvider<TProvider>(factory);
        if (configure is not null)
            builder.Services.Configure(configure);
        // Binds TOptions from the logging configuration section for TProvider, so
        // IOptionsMonitor<TOptions> follows configuration changes.
        LoggerProviderOptions.RegisterProviderOptions<TOptions, TProvider>(builder.Services);

        return builder;
    }

    // A convenience method to make the provider aware of options changes via IOptionsMonitor<TOptions>.
    public static ILoggingBuilder AddProvider<TProvider, TOptions>(this ILoggingBuilder builder, Action<TOptions>? configure = null)
        where TProvider : class, ILoggerProvider
        where TOptions : class => builder.AddProvider<TProvider, TOptions>(factory: null, configure);

    public static ILoggingBuilder AddEvoDebug(this ILoggingBuilder logBuilder)
    {
        // Removes registrations whose service type is DebugLoggerProvider, then adds one instance
        // of the custom provider.
        logBuilder.Services.RemoveAll<DebugLoggerProvider>();
        logBuilder.AddProvider(new ZalreviaDebugLoggerProvider()); // Add the custom logger provider
        return logBuilder;
    }

    public static ILoggingBuilder AddEvoConsole(this ILoggingBuilder logBuilder, IConfiguration? config = null,
        Action<EvoConsoleFormatterOptions>? configure = null)
    {
        if (logBuilder is null)
            throw new ArgumentNullException(nameof(logBuilder));

        if (config is not null)
            logBuilder.Services.Configure<EvoConsoleFormatterOptions>(config);

        logBuilder.Services.RemoveAll<ConsoleLoggerProvider>();
        // The wrapping lambda lets configure be null. AddConsole then registers the console
        // provider that uses this formatter.
        logBuilder.AddConsoleFormatter<ZalreviaConsoleFormatter, EvoConsoleFormatterOptions>(options => { configure?.Invoke(options); }).AddConsole();
        logBuilder.Services.Configure<ConsoleLoggerOptions>(options =>
        {
            // Selects the formatter by name; this must match the name ZalreviaConsoleFormatter
            // registers under, or the console falls back to a default formatter.
            options.FormatterName = ZalreviaConsoleFormatter.Name;
            // Every level is at or above Trace, so all console output goes to standard error.
            options.LogToStandardErrorThreshold = LogLevel.Trace;
        });

        return logBuilder;
    }

    public static ILoggingBuilder AddEvoConsole(this ILoggingBuilder logBuilder, IConfigurationRoot? configRoot,
        Action<EvoConsoleFormatterOptions>? configure = null) =>
        logBuilder.AddEvoConsole(configRoot?.GetSection("Logging").GetSection("Console"), configure);

    public static ILoggingBuilder AddEvoConsole(this ILoggingBuilder logBuilder, Action<EvoConsoleFormatterOptions>? configure) =>
        logBuilder.AddEvoConsole(config: null, configure);


    /// <summary>
    /// Aggiunge il provider serilog con le opzioni configurate
    /// </summary>
    public static ILoggingBuilder AddEvoRollingFile(this ILoggingBuilder logBuilder, IConfiguration? config = null,
        Action<EvoRollingFileOptions>? configure = null)
    {
        // Binding is registered before configure, and configure actions run in registration order,
        // so configure can override bound values.
        if (config is not null)
            logBuilder.Services.Configure<EvoRollingFileOptions>(config);
        if (configure is not null)
            logBuilder.Services.Configure(configure);

        // Registers the factory as an ILoggerProvider singleton. Options are read once, when the
        // provider is first resolved, so later changes do not reach the file logger.
        logBuilder.Services.AddSingleton(ProviderFactory);

        return logBuilder;

        static ILoggerProvider? ProviderFactory(IServiceProvider services)
        {
            EvoRollingFileOptions? opt = services.GetService<IOptionsMonitor<EvoRollingFileOptions>>()?.CurrentValue;

            IO::PathString? logPath = opt?.Path;

            // A non-null path implies opt is non-null, so opt.MinimumLevel is read only when opt
            // exists.
            if(logPath is null || opt.MinimumLevel is LogLevel.None)
                return NullLoggerProvider.Instance;

            // Maps levels one to one; Critical and any other value become Fatal, so a Critical
            // minimum writes only fatal events.
            LogEventLevel logEventLevel = opt.MinimumLevel switch
            {
                LogLevel.Trace       => LogEventLevel.Verbose,
                LogLevel.Debug       => LogEventLevel.Debug,
                LogLevel.Information => LogEventLevel.Information,
                LogLevel.Warning     => LogEventLevel.Warning,
                LogLevel.Error       => LogEventLevel.Error,
                _                    => LogEventLevel.Fatal,
            };

            // Any value outside the four named intervals, such as an undefined one, means the file
            // never rolls by time.
            RollingInterval rollingInterval = opt.RollingInterval switch
            {
                EvoRollingInterval.Yearly  => RollingInterval.Year,
                EvoRollingInterval.Monthly => RollingInterval.Month,
                EvoRollingInterval.Daily   => RollingInterval.Day,
                EvoRollingInterval.Hourly  => RollingInterval.Hour,
                _                          => RollingInterval.Infinite,
            };

            // Uses one level for both the logger minimum and the file sink. Rolling on size is
            // enabled, and it applies only when FileSizeLimit is set.
            LoggerConfiguration loggerConfig = new LoggerConfiguration()
                .MinimumLevel.Is(logEventLevel)
                .Enrich.FromLogContext()
                .WriteTo.File(
                    opt.Path,
                    logEventLevel,
                    opt.OutputTemplate,
                    opt.FormatProvider,
                    opt.FileSizeLimit,
                    buffered: opt.Buffered,
                    shared: opt.Shared,
                    flushToDiskInterval: opt.FlushInterval,
                    rollingInterval: rollingInterval,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: opt.RetainedFileCountLimit,
                    encoding: opt.Encoding,
                    retainedFileTimeLimit: opt.RetainedFileExpiry);

            // Passing true makes the provider dispose the Serilog logger when the provider itself
            // is disposed.
            SerilogLoggerProvider provider = new(loggerConfig.CreateLogger(), true);

            return provider;
        }
    }

    public static ILoggingBuilder AddEvoRollingFile(this ILoggingBuilder logBuilder, IConfigurationRoot configRoot,
        Action<EvoRollingFileOptions>? configure = null) =>
        logBuilder.AddEvoRollingFile(configRoot?.GetSection("Logging").GetSection("File"), configure);

    public static ILoggingBuilder AddEvoRollingFile(this ILoggingBuilder logBuilder, Action<EvoRollingFileOptions>? configure) =>
        logBuilder.AddEvoRollingFile(config: null, configure);
}
