/*
 * Registers the relational logger as a logging provider. It reuses the process-wide root logger
 * when that logger's path equals the monitored options' current path, and otherwise builds a new
 * logger bound to the options monitor.
 */
using PelteVia.Extensions.Logging.Relational.Options;
using PelteVia.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;

namespace PelteVia.Extensions.Logging.Relational
{
	public static class LoggingBuilderExtensions
	{
		public static ILoggingBuilder AddZalreviaRelational(this ILoggingBuilder builder, Action<RelationalLoggerOptions>? configure = null)
		{
			return builder.AddProvider(RelationalLoggerFactory, configure);
		}

		internal static RelationalLogger RelationalLoggerFactory(IServiceProvider provider)
		{
			var optionsMon = provider.GetRequiredService<IOptionsMonitor<RelationalLoggerOptions>>();
			var specLogger = RelationalLogger.Root;
			// A logger built here still becomes the root if no root exists yet, because the
			// constructor calls TrySetRoot.
			if (specLogger is not null && specLogger.Options.Path == optionsMon.CurrentValue.Path)
			{
				return specLogger;
			}
			else
			{
				return new RelationalLogger(optionsMon);
			}
		}
	}
}
