/*
 * Base class for a remote shop: it holds the shop parameters, shares one remote client between
 * operations, publishes local Aliquote, Categorie and Articoli to the shop, and imports orders
 * into the local database. Subclasses do the actual shop calls through the abstract On* hooks,
 * while this class sets their order, retries and mapping. Publishing runs PublishAsync first,
 * which picks what to snapshot and which orphaned articles to consider from the root object. It
 * then calls OnPublishAsync, which publishes every article in parallel after its Aliquota and
 * category chain, saves the mappings, and finally unpublishes orphans. The Retrieve helpers check
 * the results of this publish run and the snapshots before asking the shop. RetrieveOrdiniAsync
 * writes each order and its lines in its own pooled database scope.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using EvoWorkhorse.Abstractions.Data;
using ALVERO.CalvoVo.Data.Evo.Internals.Models;
using ALVERO.CalvoVo.Data.Evo.Internals.Sql;
using ALVERO.CalvoVo.Data.Evo.Model;
using ALVERO.CalvoVo.Data.Evo.Sql;
using ALVERO.CalvoVo.Internals;
using ALVERO.CalvoVo.Model;
using ALVERO.CalvoVo.Model.Internals;
using ALVERO.CalvoVo.Model.Ordini;
using ALVERO.CalvoVo.Model.Remote;
using ALVERO.CalvoVo.Net.Http;
using ALVERO.CalvoVo.Shops.Contexts;
using ALVERO.CalvoVo.Shops.Contexts.Internals;
using ALVERO.Resilience;
using ALVERO.UI.Elements.Progress;
using ALVERO.UI.Exceptions;
using ALVERO.UI.Resilience;
using PelteVia;
using PelteVia.Async.Linq;
using PelteVia.Data;
using PelteVia.Threading;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace ALVERO.CalvoVo.Shops;

public abstract partial class RemoteShop : IBaseEntity
{
    /// <summary>
    /// Transaction settings for every mapping scope opened by InitializeMappingScope:
    /// read-committed, and on a lock conflict it waits up to 10 seconds instead of failing at once.
    /// </summary>
    private static readonly FbTransactionOptions MappingTransactionOptions = new()
    {
        TransactionBehavior = FbTransactionBehavior.Wait | FbTransactionBehavior.ReadCommitted,
        WaitTimeout = TimeSpan.FromSeconds(10),
    };
    /// <summary>
    /// Client shared by operations whose context keeps the connection open; it is read and replaced
    /// only through Interlocked, and it is cleared whenever Parameters is assigned.
    /// </summary>
    private IRemoteShopClient? _cachedClient;
    /// <summary>
    /// Backing field for Parameters, accessed atomically by its getter and setter.
    /// </summary>
    private EvoShopParameters? _parameters;
    
    /// <summary>
    /// Template for failure reports; each report copies it with a `with` expression, adding the
    /// context's logger and other settings, so the template itself is never changed.
    /// </summary>
    private readonly AlveroFailureOptions _failureOpts;
    private readonly ShopLoader _shopLoader;

    #region Fields

    /// <summary>
    /// Taken from the current parameters, so the Id follows any ReloadAsync.
    /// </summary>
    int IBaseEntity.Id => Parameters.Id;

    DateTimeOffset IBaseEntity.SnapshottedAt { get; }

    object? IBaseEntity.Data => null;

    #endregion

    #region Properties

    protected internal EvoShopParameters Parameters
    {
        // CompareExchange with null for both value and comparand never changes the field; it works
        // here as an atomic read of the current reference.
        get => Interlocked.CompareExchange(ref _parameters, null, null)!;
        private set
        {
            Interlocked.Exchange(ref _parameters, value);
            // Clearing the cached client makes the next InitializeConnection build a client from
            // the new parameters instead of reusing one built from the old ones.
            Interlocked.Exchange(ref _cachedClient, null);
        }
    }

    protected internal ILogger? Logger { get; set; }

    #endregion

    #region Methods

    string IBaseEntity.ToCompactString()
    {
        return Parameters.ToString();
    }

    public override string ToString()
    {
        return Parameters.ToString();
    }

    #region Public

    /// <summary>
    /// Reads fresh parameters for the current Id and assigns them through the setter, which also
    /// drops the cached client.
    /// </summary>
    public async ValueTask ReloadAsync(CancellationToken cancellationToken = default)
    {
        var parameters = await _shopLoader.GetShopAsync(Parameters.Id, cancellationToken)
            .ConfigureAwait(false);

        Parameters = parameters;
    }

    /// <summary>
    /// Disposes only the cached client, if there is one; clients created for contexts that dispose
    /// their connection are not tracked here.
    /// </summary>
    public virtual ValueTask DisposeAsync()
    {
        var cachedClient = Interlocked.CompareExchange(ref _cachedClient, null, null);
        return cachedClient?.DisposeAsync() ?? ValueTask.CompletedTask;
    }
    #endregion

    #region Internal

    /// <summary>
    /// Contexts that are not a BaseShopOperationContext with DisposeConnection false get a new,
    /// uncached client on every call. For the others, without renew the cached client is reused, or
    /// a new one is cached if none exists yet. With renew a new client always replaces the cached
    /// one.
    /// </summary>
    internal IRemoteShopClient InitializeConnection(IShopInitContext context, bool renew = false)
    {
        // The negated property pattern is also true for any other context type and for
        // DisposeConnection true, so all of these bypass the cache.
        if (context is not BaseShopOperationContext { DisposeConnection: false })
        {
            return OnInitializeConnection(context);
        }
        
        if (!renew)
        {
            var existingClient = Interlocked.CompareExchange(ref _cachedClient, null, null);
            if (existingClient is not null)
            {
                return existingClient;
            }
        }

        var newClient = OnInitializeConnection(context);
        if (!renew)
        {
            // Another caller may have cached a client meanwhile; that one is kept and shared.
            var cachedClient = Interlocked.CompareExchange(ref _cachedClient, newClient, null);
            if (cachedClient is not null)
            {
                // The losing client is disposed without being awaited, and the caller receives the
                // one that won the race.
                _ = newClient.DisposeAsync();
                return cachedClient;
            }

            return newClient;
        }

        // On renew the swap is unconditional, and the previous client, if any, is disposed without
        // being awaited.
        var oldClient = Interlocked.Exchange(ref _cachedClient, newClient);
        _ = oldClient?.DisposeAsync();
        
        return newClient;
    }
    /// <summary>
    /// Only forwards to OnConnectAsync, whose base version does nothing.
    /// </summary>
    internal virtual Task ConnectAsync(BaseShopOperationContext context, CancellationToken cancellationToken)
    {
        return OnConnectAsync(context, cancellationToken);
    }

    #endregion

    #region On

    protected virtual Task OnConnectAsync(IShopContext context, CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    protected virtual IRemoteShopClient OnInitializeConnection(IShopInitContext context)
    {
        return new RemoteShopClient(context);
    }

    /// <summary>
    /// In a publish context the mapping comes from PreMapAliquotaAsync on the entity itself. In any
    /// other context it is looked up by Id. The result is stored on Mapping, and
    /// RetrieveAliquotaAsync later reads its RemoteId to find the snapshot entry.
    /// </summary>
    protected virtual async Task OnLoadAliquotaAsync(Aliquota aliquota, IShopDataContext context,
        CancellationToken cancellationToken)
    {
        var mappingScope = GetMappingScope(context);
        aliquota.Mapping = context is IShopPublishContext
            ? await mappingScope.PreMapAliquotaAsync(aliquota, cancellationToken).ConfigureAwait(false)
            : await mappingScope.GetMappedAliquotaAsync(aliquota.Id, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same pattern as OnLoadAliquotaAsync. RetrieveCategoriaAsync reuses this run's publish task
    /// only when this Mapping is not null.
    /// </summary>
    protected virtual async Task OnLoadCategoriaAsync(Categoria categoria, IShopDataContext context,
        CancellationToken cancellationToken)
    {
        var mappingScope = GetMappingScope(context);
        categoria.Mapping = context is IShopPublishContext
            ? await mappingScope.PreMapCategoriaAsync(categoria, cancellationToken).ConfigureAwait(false)
            : await mappingScope.GetMappedCategoriaAsync(categoria.Id, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same pattern as OnLoadAliquotaAsync. RetrieveArticoloAsync uses Mapping.RemoteId as the
    /// snapshot key.
    /// </summary>
    protected virtual async Task OnLoadArticoloAsync(Articolo articolo, IShopDataContext context,
        CancellationToken cancellationToken)
    {
        var mappingScope = GetMappingScope(context);
        articolo.Mapping = context is IShopPublishContext
            ? await mappingScope.PreMapArticoloAsync(articolo, cancellationToken).ConfigureAwait(false)
            : await mappingScope.GetMappedArticoloAsync(articolo.Id, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shop-side publish hooks. OnPublishAsync reaches the Aliquota and Articolo hooks through the
    /// private wrappers below, which also record the result in the root snapshot.
    /// </summary>
    protected abstract Task<IRemoteAliquota> OnPublishAliquotaAsync(IAliquota aliquota,
        IShopPublishEntityContext context, CancellationToken cancellationToken);

    protected abstract Task<IRemoteCategoria> OnPublishCategoriaAsync(ICategoria categoria,
        IShopPublishEntityContext context, CancellationToken cancellationToken);

    protected abstract Task<IRemoteArticolo> OnPublishArticoloAsync(IArticolo articolo,
        IShopPublishArticoloContext context, CancellationToken cancellationToken);

    /// <summary>
    /// Default save: stores the mapping between the local entity and its published remote
    /// counterpart in the mapping scope.
    /// </summary>
    protected virtual Task OnSaveAliquotaAsync(IAliquota aliquota, IRemoteAliquota remoteAliquota,
        IShopPublishEntityContext context, CancellationToken cancellationToken)
    {
        return GetMappingScope(context).MapAliquotaAsync(aliquota, remoteAliquota, cancellationToken);
    }

    protected virtual Task OnSaveCategoriaAsync(ICategoria categoria, IRemoteCategoria remoteCategoria,
        IShopPublishEntityContext context, CancellationToken cancellationToken)
    {
        return GetMappingScope(context).MapCategoriaAsync(categoria, remoteCategoria, cancellationToken);
    }

    /// <summary>
    /// The article mapping is saved first, then each variant's mapping. Variants are handled only
    /// when the context is an IShopPublishArticoloContext whose Varianti is not null.
    /// </summary>
    protected virtual async Task OnSaveArticoloAsync(IArticolo articolo, IRemoteArticolo remoteArticolo,
        IShopPublishEntityContext context, CancellationToken cancellationToken)
    {
        var scope = GetMappingScope(context);
        await scope.MapArticoloAsync(articolo, remoteArticolo, cancellationToken).ConfigureAwait(false);

        if (context is IShopPublishArticoloContext { Varianti: { } varianti })
        {
            foreach (var (variante, remoteVariante) in varianti)
            {
                // The remote variant is linked to the published article before its mapping is
                // saved.
                remoteVariante.Parent = remoteArticolo;
                await scope.MapVarianteArticoloAsync(variante, remoteVariante, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Enumeration hooks used for snapshots: PublishAsync calls OnRetrieveArticoliAsync with null
    /// for the whole shop and with a category's mapping for a single category.
    /// </summary>
    protected abstract IAsyncEnumerable<IRemoteAliquota> OnRetrieveAliquoteAsync(IShopOperationContext context,
        CancellationToken cancellationToken);

    protected abstract IAsyncEnumerable<IRemoteArticolo> OnRetrieveArticoliAsync(IRemoteCategoria? parentCategoria,
        IShopOperationContext context,
        CancellationToken cancellationToken);

    /// <summary>
    /// Single-entity lookups used by the Retrieve helpers once the in-run results and snapshots
    /// have no match; null means the shop has no such entity.
    /// </summary>
    protected abstract Task<IRemoteAliquota?> OnRetrieveAliquotaAsync(IAliquota aliquota, IShopOperationContext context,
        CancellationToken cancellationToken);

    protected abstract Task<IRemoteCategoria?> OnRetrieveCategoriaAsync(ICategoria categoria, IShopOperationContext context,
        CancellationToken cancellationToken);

    protected abstract Task<IRemoteArticolo?> OnRetrieveArticoloAsync(IArticolo articolo, IShopOperationContext context,
        CancellationToken cancellationToken);

    /// <summary>
    /// Order stream consumed in parallel by RetrieveOrdiniAsync.
    /// </summary>
    protected abstract IAsyncEnumerable<IOrdine> OnRetrieveOrdiniAsync(IShopRetrieveContext context, CancellationToken cancellationToken);
    
    protected abstract Task<bool> OnUnpublishAliquotaAsync(IRemoteAliquota aliquota,
        IShopPublishEntityContext context, CancellationToken cancellationToken);

    protected abstract Task<bool> OnUnpublishCategoriaAsync(IRemoteCategoria categoria,
        IShopPublishEntityContext context, CancellationToken cancellationToken);

    protected abstract Task<bool> OnUnpublishArticoloAsync(IRemoteArticolo articolo,
        IShopPublishEntityContext context, CancellationToken cancellationToken);

    #endregion

    #region Static

    /// <summary>
    /// A root publish context and the pooled entity contexts built from it return the same
    /// MappingScope, so all work in one publish run goes through one scope. Any other context
    /// resolves a scope from its own service provider.
    /// </summary>
    private static EvoSqlMappingScope GetMappingScope(IBaseShopContext context)
    {
        return context switch
        {
            ShopPublishContext publishContext => publishContext.MappingScope,
            IPooledShopPublishEntityContext poolItem => poolItem.MappingScope,
            _ => context.Services.GetRequiredService<EvoSqlMappingScope>()
        };
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Opens a database scope on the latest pool with MappingTransactionOptions and passes it to
    /// OnInitializeMappingScope. If that throws, the scope is disposed before the exception is
    /// rethrown. On success it is not disposed here and stays with the returned mapping scope.
    /// </summary>
    internal async LibTask<BaseEvoCommerceMappingScope> InitializeMappingScope(
        IBaseShopContext context,
        CancellationToken cancellationToken)
    {
        var scopeOptions = await context.Services.GetRequiredService<IEvoDatabasePool>().Latest
            .BeginScopeAsync(transactionOptions: MappingTransactionOptions,
                cancellationToken: cancellationToken);

        try
        {
            return OnInitializeMappingScope(in scopeOptions);
        }
        catch
        {
            await scopeOptions.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Exceptions are reported through the UI with the context's log and are not rethrown, so a
    /// failed publish still completes normally for the caller.
    /// </summary>
    internal async Task PublishAsync(ShopPublishContext context, CancellationToken cancellationToken)
    {
        try
        {
            Func<IAsyncEnumerable<IRemoteAliquota>>? remoteAliquoteSnapshot = null;
            Func<IAsyncEnumerable<IRemoteArticolo>>? remoteArticoliSnapshot = null;
            switch (context.RootObject)
            {
                // Whole-shop publish: all remote Aliquote and all remote Articoli (no parent
                // category) are snapshotted, then the default branch lists every orphaned article.
                case RemoteShop:
                    remoteAliquoteSnapshot = () => OnRetrieveAliquoteAsync(context, cancellationToken);
                    remoteArticoliSnapshot = () => OnRetrieveArticoliAsync(null, context, cancellationToken);
                    goto default;
                
                // A decaying category is replaced by its mapped remote category; if none is mapped
                // there is nothing to publish or remove, and the method returns before any
                // snapshot.
                case DecayingCategoria decayingCategoria:
                    var mappedCategoria = await context.MappingScope
                        .GetMappedCategoriaAsync(decayingCategoria.Id, cancellationToken)
                        .ConfigureAwait(false);

                    if (mappedCategoria is null)
                    {
                        return;
                    }

                    context.RootObject = mappedCategoria;
                    goto default;
                
                // A decaying article becomes the root, and it is the only orphan to unpublish; no
                // snapshot is taken.
                case DecayingArticolo decayingArticolo:
                    var mappedArticolo = await context.MappingScope
                        .GetOrphanedArticoloAsync(decayingArticolo.Id, cancellationToken)
                        .ConfigureAwait(false);

                    if (mappedArticolo is null)
                    {
                        return;
                    }
                    
                    context.RootObject = mappedArticolo;
                    context.InitArticoliOrfani = new[] { mappedArticolo };
                    break;
                    
                // The decaying cases come first, so only other categories reach this branch. A
                // parent that is already mapped is seeded into UploadedCategorie as a completed
                // task, so later lookups for that parent find a finished publish.
                case ICategoria { Parent: var parent } categoria:
                    if (parent is not null && await context.MappingScope.GetMappedCategoriaAsync(parent.Id, cancellationToken)
                            .ConfigureAwait(false) is { } mappedParent)
                    {
                        context.UploadedCategorie[parent] = Task.FromResult<IRemoteCategoria?>(mappedParent);
                    }

                    // Only a category that is already mapped has its remote articles snapshotted,
                    // limited to that category.
                    if (categoria.Mapping is { } mapping)
                    {
                        remoteArticoliSnapshot = () => OnRetrieveArticoliAsync(mapping, context, cancellationToken);
                    }
                    
                    goto default;

                // For a single article, only its own orphan mapping, if there is one, is
                // considered; no snapshot is taken.
                case IArticolo articolo:
                    var mappedArticoloOrfano = await context.MappingScope.GetOrphanedArticoloAsync(articolo.Id, cancellationToken)
                        .ConfigureAwait(false);
                    
                    context.InitArticoliOrfani = mappedArticoloOrfano is null
                        ? Array.Empty<IMappedRemoteArticolo>()
                        : new[] { mappedArticoloOrfano };
                    break;
                
                // Reached directly or through goto: every orphaned article in the mapping scope
                // becomes a candidate for removal.
                default:
                    context.InitArticoliOrfani = await context.MappingScope.ListOrphanedArticoliAsync(cancellationToken)
                        .ConfigureAwait(false);
                    break;
            }

            // Each run of the delegate inside RunAsync calls the factory again, so a repeated run
            // starts a fresh enumeration. Entries without a RemoteId are skipped, and a later
            // entry with the same RemoteId overwrites an earlier one.
            if (remoteAliquoteSnapshot is not null)
            {
                if (context.UI is IAlveroProgressWindow pw)
                    pw.Status = "Snapshot delle aliquote remote...";

                await context.RunAsync(
                    async (_, _) =>
                    {
                        await foreach (var remoteAliquota in remoteAliquoteSnapshot().ConfigureAwait(false))
                        {
                            if (remoteAliquota.RemoteId is { } remoteId)
                                context.SnapshottedAliquote[remoteId] = remoteAliquota;
                        }
                    },
                    onException: null);
            }

            if (remoteArticoliSnapshot is not null)
            {
                if (context.UI is IAlveroProgressWindow pw)
                    pw.Status = "Snapshot degli articoli remoti...";

                await context.RunAsync(
                    async (_, _) =>
                    {
                        await foreach (var remoteArticolo in remoteArticoliSnapshot().ConfigureAwait(false))
                        {
                            if (remoteArticolo.RemoteId is { } remoteId)
                                context.SnapshottedArticoli[remoteId] = remoteArticolo;
                        }
                    },
                    onException: null);
            }

            await OnPublishAsync(context, cancellationToken).ConfigureAwait(false);
            
        }
        catch (Exception ex)
        {
            var opts = _failureOpts with { Logger = context.Log };
            await context.UI.ReportFailureAsync(ex, opts, cancellationToken).ConfigureAwait(false);
        }
    }

    protected virtual async Task OnPublishAsync(IShopPublishRootContext context, CancellationToken cancellationToken)
    {
        // Only the concrete ShopPublishContext carries the pool, collections and progress data
        // used below.
        if (context is not ShopPublishContext pubContext)
        {
            throw new ArgumentException("Prevista istanza di tipo ShopPublishContext", nameof(context));
        }

        var maxParallel = Parameters.GetMaxParallel();
        // The counter starts at 1 so that a root Aliquota or Categoria counts as one finished
        // unit. The default branch below resets it to 0 and removes that unit from the total.
        var progressCurrent = new Heap<int>(1);
        // The entity-context pool holds three times maxParallel contexts; for example, maxParallel
        // 4 gives 12.
        using var contextFactory =
            new ShopPublishEntityContextPool(maxParallel * 3, pubContext);
        long progressTotal;

        // UploadedAliquote.GetOrAdd is keyed by the entity, so articles that share an Aliquota
        // await the same task instead of publishing it again. The work itself runs on the thread
        // pool.
        async ValueTask<IRemoteAliquota> PublishAliquotaAsync(Aliquota aliquota)
        {
            return await context.UploadedAliquote
                .GetOrAdd(aliquota, _ => Task.Run(
                    () => RunDataOperationAsync<Aliquota, IRemoteAliquota>(
                        aliquota,
                        OnLoadAliquotaAsync,
                        this.PublishAliquotaAsync,
                        OnSaveAliquotaAsync).AsTask(), 
                    cancellationToken))
                .ConfigureAwait(false);
        }

        // The parent chain is published first, recursing up to the top category, so a category is
        // published only after its parent has finished; each level is deduplicated through
        // UploadedCategorie.
        async ValueTask<IRemoteCategoria> PublishCategoriaAsync(Categoria cat)
        {
            if (cat.Parent is { } catParent)
                await PublishCategoriaAsync(catParent).ConfigureAwait(false);

            return await context.UploadedCategorie
                .GetOrAdd(cat, _ => Task.Run(
                    () => RunDataOperationAsync<Categoria, IRemoteCategoria>(
                        cat,
                        OnLoadCategoriaAsync,
                        OnPublishCategoriaAsync,
                        OnSaveCategoriaAsync).AsTask(), 
                    cancellationToken))
                .ConfigureAwait(false);
        }
        
        async ValueTask PublishArticoloAsync(Articolo articolo)
        {
            // Il primo passo di pubblicazione di un articolo consiste nella pubblicazione della sua aliquota e della
            // sua categoria (e delle categorie da cui è figlia)
            var taskAliquota =
                (articolo.Aliquota is { } aliquota ? PublishAliquotaAsync(aliquota).AsTask() : Task.CompletedTask);

            if (maxParallel == 1)
            {
                // Esegui l'aliquota prima di cominciare eventuali chiamate concorrenti
                await taskAliquota.ConfigureAwait(false);
            }

            // Inizia a pubblicare la categoria dell'articolo
            var taskCategoria = PublishCategoriaAsync(articolo.Categoria).AsTask();
            
            // A questo punto aspetta che sia l'aliquota che la categoria siano state pubblicate prima di aggiornare
            // l'articolo
            await MultipleTasks.WhenAll(WhenAllExceptionPolicy.ThrowFirst, taskAliquota, taskCategoria).ConfigureAwait(false);

            // Runs only after the Aliquota and the category chain have completed, then counts the
            // article as done and updates the progress.
            await RunDataOperationAsync<Articolo, IRemoteArticolo>(
                articolo,
                OnLoadArticoloAsync,
                this.PublishArticoloAsync,
                OnSaveArticoloAsync)
                .ConfigureAwait(false);

            // Articles finish on several threads at once, so the counter is incremented atomically
            // through the shared Value field.
            Interlocked.Increment(ref progressCurrent.Value);
            SetProgress(pubContext, progressCurrent, progressTotal);
        }

        // The shop-side removal runs once; only the local unmapping by LocalId goes through
        // RunAsync.
        async ValueTask UnpublishArticoloAsync(IMappedRemoteArticolo articolo)
        {
            using var articoloContext = contextFactory.Acquire(articolo);

            await OnUnpublishArticoloAsync(articolo, articoloContext, cancellationToken).ConfigureAwait(false);

            await ((IShopOperationContext)articoloContext).RunAsync(
                (_, _) => articoloContext.MappingScope.UnmapArticoloAsync(articolo.LocalId, cancellationToken), 
                onException: null);
        }

        // Takes a pooled context for the entity for the whole operation and releases it on return.
        // Load and publish share one RunAsync, so a repeated run loads again before publishing.
        // The save runs in a separate RunAsync, so a failed save is repeated without publishing
        // again.
        async ValueTask<TRemote> RunDataOperationAsync<TLocal, TRemote>(
            TLocal entity, 
            Func<TLocal, IShopDataContext, CancellationToken, Task> onLoad, 
            Func<TLocal, IShopPublishArticoloContext, CancellationToken, Task<TRemote>> onPublish, 
            Func<TLocal, TRemote, IShopPublishEntityContext, CancellationToken, Task> onSave)
            where TLocal : IBaseEntity
        {
            using var entityContext = contextFactory.Acquire(entity);

            TRemote remoteEntity = await ((IShopOperationContext)entityContext).RunAsync(
                    async (retryContext, _) =>
                    {
                        await RemoteShop.RunDataOperationAsync(
                            retryContext, entityContext, () => onLoad(entity, (IShopDataContext)context, cancellationToken));

                        return await onPublish(entity, (IShopPublishArticoloContext)entityContext, cancellationToken)
                            .ConfigureAwait(false);
                    },
                    onException: null)
                .ConfigureAwait(false);

            await ((IShopOperationContext)entityContext).RunAsync(
                    (retryContext, _) => RemoteShop.RunDataOperationAsync(
                        retryContext, entityContext, () => onSave(entity, remoteEntity, entityContext, cancellationToken)),
                    onException: null)
                .ConfigureAwait(false);

            return remoteEntity;
        }

        // Total = local articles + orphans + 1 for a root entity. For example, 10 articles and 2
        // orphans give 13. With a root Categoria the progress starts at 1/13; for a whole-shop
        // publish the default branch makes it 0/12.
        progressTotal = await pubContext.Articoli.CountAsync(cancellationToken)
            .ConfigureAwait(false);
        progressTotal += pubContext.ArticoliOrfani.Count + 1;

        // A root Aliquota or Categoria is published by itself before the articles, so it is the
        // first upload shown.
        switch (context.RootObject)
        {
            case Aliquota aliquota:
                context.UI.Percent = 0;
                context.UI.TrySetStatus($"Upload {aliquota.ToCompactString()} ...");
                await PublishAliquotaAsync(aliquota).ConfigureAwait(false);
                break;
            case Categoria categoria:
                context.UI.Percent = 0;
                context.UI.TrySetStatus($"Upload {categoria.ToCompactString()} ...");
                await PublishCategoriaAsync(categoria).ConfigureAwait(false);
                break;
            default:
                progressCurrent.Value = 0;
                progressTotal -= 1;
                break;
        }

        SetProgress(pubContext, progressCurrent, progressTotal);

        // Pubblica tutti gli articoli locali in parallelo: prima carica i riferimenti, poi pubblica l'articolo
        // remoto e salva gli ID

        await pubContext.Articoli.ForEachParallel(
                maxParallel, WhenAllExceptionPolicy.ThrowAggregate, articolo => PublishArticoloAsync(articolo),
                cancellationToken)
            .ConfigureAwait(false);

        // Orphans are removed only after every article has been published; ThrowAggregate collects
        // the failures from all parallel items.
        await pubContext.ArticoliOrfani.ToAsyncEnumerable().ForEachParallel(
                maxParallel, WhenAllExceptionPolicy.ThrowAggregate, articolo => UnpublishArticoloAsync(articolo),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Records the newly published Aliquota in the root snapshot under its RemoteId, so later
    /// RetrieveAliquotaAsync calls in the same run find it without asking the shop. This happens
    /// only for pooled entity contexts.
    /// </summary>
    private async Task<IRemoteAliquota> PublishAliquotaAsync(IAliquota aliquota, IShopPublishEntityContext context, CancellationToken cancellationToken)
    {
        var remoteAliquota = await OnPublishAliquotaAsync(aliquota, context, cancellationToken).ConfigureAwait(false);
        if (context is IPooledShopPublishEntityContext { RootContext.SnapshottedAliquote: var recentlyAdded } && remoteAliquota.RemoteId is { } remoteId)
            recentlyAdded[remoteId] = remoteAliquota;
        
        return remoteAliquota;
    }

    /// <summary>
    /// Same as PublishAliquotaAsync, for articles and the SnapshottedArticoli dictionary.
    /// </summary>
    private async Task<IRemoteArticolo> PublishArticoloAsync(IArticolo articolo, IShopPublishArticoloContext context, CancellationToken cancellationToken)
    {
        var remoteArticolo = await OnPublishArticoloAsync(articolo, context, cancellationToken).ConfigureAwait(false);
        if (context is IPooledShopPublishEntityContext { RootContext.SnapshottedArticoli: var recentlyAdded } && remoteArticolo.RemoteId is { } remoteId)
            recentlyAdded[remoteId] = remoteArticolo;
        
        return remoteArticolo;
    }

    /// <summary>
    /// Reads the counter atomically and reports it as a fraction of the total; for example, 3 of 12
    /// articles gives 0.25.
    /// </summary>
    private static void SetProgress(IShopPublishContext context, Heap<int> uploadedArticoliCounter, long total)
    {
        var curr = Interlocked.CompareExchange(ref uploadedArticoliCounter.Value, 0, 0);
        var percentDone = (float)curr / total;

        context.UI.Percent = percentDone;
        context.UI.TrySetStatus($"Pubblicazione di {curr} / {total} articoli");
    }

    /// <summary>
    /// Looks in three places in order: a publish of this Aliquota in this run that has already
    /// succeeded, the snapshot under the mapped RemoteId, and finally the shop. A result from the
    /// shop is cached in the snapshot.
    /// </summary>
    protected async Task<IRemoteAliquota?> RetrieveAliquotaAsync(IAliquota aliquota, IShopOperationContext context,
        CancellationToken cancellationToken)
    {
        var mappedAliquota = aliquota.Mapping;

        // Both a root publish context and a pooled entity context lead to the same root, so
        // snapshot lookups and writes share one dictionary.
        var pubContext = context as ShopPublishContext ?? (context as IPooledShopPublishEntityContext)?.RootContext;
        // Only a publish that has already completed successfully is reused (also for a rate mapped
        // by it in this run). A running or faulted one is never awaited here, and the lookup falls
        // through to the snapshot or the shop.
        if (context is IShopPublishContext pc &&
            pc.UploadedAliquote.TryGetValue(aliquota, out var publishTask) &&
            publishTask.IsCompletedSuccessfully)
        {
            return await publishTask.ConfigureAwait(false);
        }

        var remoteId = mappedAliquota?.RemoteId;
        if (pubContext is not null && remoteId is not null &&
            pubContext.SnapshottedAliquote.TryGetValue(remoteId, out var remoteAliquota))
        {
            return remoteAliquota;
        }

        remoteAliquota = await OnRetrieveAliquotaAsync(aliquota, context, cancellationToken).ConfigureAwait(false);
        if (remoteAliquota is null)
        {
            return null;
        }

        // Caching the shop's answer under its RemoteId lets later lookups in the same run skip the
        // shop call.
        remoteId = remoteAliquota.RemoteId;
        if (pubContext is not null && remoteId is not null)
        {
            pubContext.SnapshottedAliquote[remoteId] = remoteAliquota;
        }

        return remoteAliquota;
    }

    /// <summary>
    /// There is no snapshot for categories: a mapped category reuses only a publish in this run
    /// that has already succeeded. In every other case the shop is asked, and the result is not
    /// cached.
    /// </summary>
    protected Task<IRemoteCategoria?> RetrieveCategoriaAsync(ICategoria categoria, IShopOperationContext context,
        CancellationToken cancellationToken)
    {
        if (categoria.Mapping is not null)
        {
            if (context is IShopPublishContext pc &&
                pc.UploadedCategorie.TryGetValue(categoria, out var publishTask) &&
                publishTask.IsCompletedSuccessfully)
            {
                return publishTask;
            }
        }

        return OnRetrieveCategoriaAsync(categoria, context, cancellationToken);
    }

    /// <summary>
    /// Checks the snapshot by the mapped RemoteId first, which also holds articles published in
    /// this run, then the shop; a result from the shop is added to the snapshot.
    /// </summary>
    protected async Task<IRemoteArticolo?> RetrieveArticoloAsync(IArticolo articolo, IShopOperationContext context,
        CancellationToken cancellationToken)
    {
        var pubContext = context as ShopPublishContext ?? (context as IPooledShopPublishEntityContext)?.RootContext;
        
        var remoteId = articolo.Mapping?.RemoteId;
        if (pubContext is not null && remoteId is not null &&
            pubContext.SnapshottedArticoli.TryGetValue(remoteId, out var remoteArticolo))
        {
            return remoteArticolo;
        }

        remoteArticolo = await OnRetrieveArticoloAsync(articolo, context, cancellationToken).ConfigureAwait(false);
        if (remoteArticolo is null)
        {
            return null;
        }

        remoteId = remoteArticolo.RemoteId;
        if (pubContext is not null && remoteId is not null)
        {
            pubContext.SnapshottedArticoli[remoteId] = remoteArticolo;
        }

        return remoteArticolo;
    }

    /// <summary>
    /// Orders are processed in parallel, each in its own pooled database scope. A failed order is
    /// reported without user interaction and the others go on; the outer catch reports failures of
    /// the stream or of the parallel loop itself.
    /// </summary>
    internal async ValueTask RetrieveOrdiniAsync(
        ShopRetrieveContext context, CancellationToken cancellationToken)
    {
        var failureOpts = _failureOpts with
        {
            DefaultMessage = "Acquisizione ordini non riuscita",
            Logger = context.Log,
            Interactive = false,
        };
        try
        {
            await OnRetrieveOrdiniAsync(context, cancellationToken)
                .ForEachParallel(Parameters.GetMaxParallel(), WhenAllExceptionPolicy.Default, async ordine =>
                {
                    try
                    {
                        Logger?.LogDebug("{Ordine}: Acquisizione da remoto", ordine);
                        await using var ordineScope = await context.DbScopePool
                            .AcquireAsync()
                            .ConfigureAwait(false);

                        // These start as placeholders; numeroRiga ends as the number of lines
                        // written, and the log uses it.
                        var ordineId = -1;
                        short numeroRiga = 0;

                        try
                        {
                            var serializedOrdine = new SerializedOrdine(Parameters.Id, ordine)
                                {
                                    EvoValuta = 52,
                                };
                            ordineId = await ordineScope.Scope.UpsertOrdine(serializedOrdine, cancellationToken)
                                .ConfigureAwait(false);

                            // The order's existing lines are deleted before the current ones are
                            // inserted, so importing the same order again replaces its lines
                            // instead of adding to them.
                            await ordineScope.Scope.DeleteRigheOrdini(ordineId, cancellationToken)
                                .ConfigureAwait(false);

                            foreach (var rigaOrdine in ordine.Righe)
                            {
                                // The pre-increment numbers lines from 1; for example, three lines
                                // get 1, 2 and 3, and the log then reports 3.
                                var serializedRigaOrdine = new SerializedRigaOrdine(ordineId, ++numeroRiga, rigaOrdine);
                                await ordineScope.Scope.InsertRigaOrdine(serializedRigaOrdine, cancellationToken)
                                    .ConfigureAwait(false);
                            }

                            // DisposeAsync is called with true only after the header and every
                            // line have been written; on any error the catch block calls it with
                            // false and rethrows.
                            await ordineScope.DisposeAsync(true, cancellationToken);
                        }
                        catch
                        {
                            await ordineScope.DisposeAsync(false, cancellationToken);
                            throw;
                        }

                        Logger?.LogInformation("{Ordine}: Acquisito con ID #{Id} ({Righe} righe)", ordine, ordineId,
                            numeroRiga);

                        // The callback is notified only after the scope has been disposed with
                        // true; if the service is not available, this step is skipped.
                        var callback = context.TryGetIpcCallbackService();
                        if (callback is not null)
                            await callback.OrdineWasUpsertedAsync(ordineId, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        // The prefix adds the order to the message, so each report names the order
                        // that failed.
                        var opts = failureOpts with
                        {
                            Prefix = $"{failureOpts.Prefix}, ordine #{ordine}",
                        };
                        await context.UI.ReportFailureAsync(ex, opts, cancellationToken).ConfigureAwait(false);
                    }
                }, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await context.UI.ReportFailureAsync(ex, failureOpts, cancellationToken).ConfigureAwait(false);
        }
    }

    #endregion

    #endregion
}
