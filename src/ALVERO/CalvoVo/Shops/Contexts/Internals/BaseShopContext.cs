/*
 * Holds the state shared by shop contexts: the remote shop, the logger, a cancellation token and a
 * service scope. The mappings database pool is resolved from that scope at construction. When a
 * child-process pipe exists, the class lazily creates an IPC callback service.
 */
using ALVERO.CalvoVo.Data.Evo.Model;
using ALVERO.CalvoVo.Internals;
using ALVERO.CalvoVo.Model.Remote;
using ALVERO.CalvoVo.Net.Http;
using ALVERO.Resilience;
using ALVERO.UI.Elements.Progress;
using ALVERO.UI.Exceptions;
using ALVERO.UI.Resilience;

using EvoWorkhorse.Abstractions.Data;

using PelteVia.Collections;
using PelteVia.Data;
using PelteVia.Net.Http;
using PelteVia.SeTC.IPC;
using PelteVia.Threading;

using FirebirdSql.Data.FirebirdClient;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Nito.AsyncEx;

using System.Collections.Concurrent;
using System.Net.Http.Headers;

namespace ALVERO.CalvoVo.Shops.Contexts.Internals;

internal abstract class BaseShopContext : IBaseShopContext
{
    private readonly IServiceScope _services;
    private IAlveroCommerceCallbackService? _ipcCallbackSvc;

    public RemoteShop Shop { get; }
    public ILogger Log { get; }
    public object? RootObject { get; internal set; }
    public CancellationToken OperationCanceled { get; }
    public IEvoDatabasePool MappingsDatabasePool { get; }

    public IAlveroCommerceCallbackService? TryGetIpcCallbackService()
    {
        // CompareExchange with default for both value and comparand acts as an atomic read, so a
        // cached service is returned without touching the pipe.
        if (Interlocked.CompareExchange(ref _ipcCallbackSvc, default, default) is { } cbk) return cbk;

        // Without a pipe instance this returns null and leaves the field unset, so a later call
        // tries again. Concurrent first calls may each build a service; the last Exchange is the
        // one kept.
        if (ChildProcessSetcPipe.TryGetInstance() is not { } pipe) return default;
        cbk = new AlveroCommerceCallbackService(pipe);
        Interlocked.Exchange(ref _ipcCallbackSvc, cbk);
        return cbk;
    }

    protected BaseShopContext(RemoteShop shop, IServiceScope serviceScope, ILogger log,
        CancellationToken cancellationToken = default)
    {
        _services = serviceScope;
        Shop = shop;
        Log = log;
        OperationCanceled = cancellationToken;
        // GetRequiredService throws when no pool is registered, so construction fails immediately
        // instead of on first use.
        MappingsDatabasePool = serviceScope.ServiceProvider.GetRequiredService<IEvoDatabasePool>();
    }

    public EvoShopParameters ShopParameters => Shop.Parameters;
    public IServiceProvider Services => _services.ServiceProvider;

    public virtual ValueTask DisposeAsync()
    {
        return default;
    }
}
