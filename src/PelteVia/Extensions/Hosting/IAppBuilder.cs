/*
 * Contract shared by the app builders: access to configuration, environment, logging and the
 * service collection before build, plus an event for hosted-service failures. The generic form
 * adds Build, covariant in the host type.
 */
using System;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using PelteVia.Extensions.Logging;

namespace PelteVia.Extensions.Hosting;

public interface IAppBuilder
{
    #region Proprietà

    ConfigurationManager Configuration { get; }
    IHostEnvironment Environment { get; }
    ILoggingBuilder Logging { get; }
    IServiceCollection Services { get; }

    #endregion

    #region Eventi

    public event EventHandler<AppServiceExceptionEventArgs> AppServiceException;

    #endregion
}

public interface IAppBuilder<out THost> : IAppBuilder
{
    THost Build();
}
