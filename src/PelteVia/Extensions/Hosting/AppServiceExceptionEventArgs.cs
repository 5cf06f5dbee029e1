/*
 * Event data for AppServiceException handlers when a wrapped hosted service fails: the host, the
 * failing service and its exception. Exception is settable, and a handler that sets it to null
 * stops the rethrow.
 */
using System;

using Microsoft.Extensions.Hosting;

namespace PelteVia.Extensions.Hosting;

public class AppServiceExceptionEventArgs : AsyncEventArgs
{
    public          Exception?       Exception             { get; set; }
    public          IHost            Host                  { get;              }
    public          IHostedService?  HostedService         { get;              }

    public AppServiceExceptionEventArgs(IHost host, IHostedService? hostedService, Exception? ex) : base(null, default)
    {
        Host = host;
        HostedService = hostedService;
        Exception = ex;
    }
}
