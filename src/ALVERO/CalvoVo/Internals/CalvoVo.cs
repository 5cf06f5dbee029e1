/*
 * Coordinates e-commerce work across remote shops: collecting orders, publishing or deleting
 * articles and categories, republishing one whole shop, and opening a shop's configuration file.
 * The bulk operations list shops through ShopLoader and keep only those for which a RemoteShop is
 * obtained. They then open a progress window scope and run the per-shop work in parallel with the
 * CollectAll exception policy. Each operation's token is linked to _disposeCts, so Dispose cancels
 * every operation still running. Publishing reads articles once from the latest Evo database under
 * one query scope and transaction, and fans them out to every shop through per-shop channels.
 * RepublishAsync records the shop id in _activeOperations, so a second republish of the same shop
 * is refused while the first is running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Transactions;
using EvoWorkhorse.Abstractions.Data;
using PelteVia.Async.Linq;
using PelteVia.Collections;
using PelteVia.Extensions.DependencyInjection;
using PelteVia.Linq;
using PelteVia.Threading;
using ALVERO.CalvoVo.Data.Evo.Internals.Sql;
using ALVERO.CalvoVo.Data.Evo.Model;
using ALVERO.CalvoVo.Exceptions;
using ALVERO.CalvoVo.Exceptions.Internals;
using ALVERO.CalvoVo.Internals;
using ALVERO.CalvoVo.Model;
using ALVERO.CalvoVo.Model.Internals;
using ALVERO.CalvoVo.Shops;
using ALVERO.CalvoVo.Shops.Contexts;
using ALVERO.CalvoVo.Shops.Contexts.Internals;
using ALVERO.CalvoVo.UI.Abstractions;
using ALVERO.UI.Elements.Progress;
using ALVERO.UI.Elements.Progress.Batch;
using ALVERO.UI.Exceptions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ALVERO.CalvoVo.Internals;

internal class CalvoVo : ICalvoVo, IDisposable
{
    /// <summary>
    /// Shared base for failure reporting: the filter is false for ManagedEntityFailure and true for
    /// any other exception. CollectOrdiniAsync copies it with `with`, changing only the message and
    /// logger.
    /// </summary>
    internal static readonly AlveroFailureOptions FailureOptions = new()
    {
        Filter = ex => ex is not ManagedEntityFailure,
        DefaultMessage = "Operazione su e-commerce non riuscita"
    };

    /// <summary>
    /// Written only into an empty or newly created configuration file. The text ends at
    /// "MaxParallel=" with no value after it.
    /// </summary>
    private static readonly byte[] IniFileDefaults = "[CalvoVo]\nDebug=false\nMaxParallel="u8
        .ToArray();

    /// <summary>
    /// Append mode creates the file if it is missing and places the stream at its end, so a
    /// position of 0 means the file was empty. Append mode also requires write-only access.
    /// </summary>
    private static readonly FileStreamOptions IniFileAppendOptions = new()
    {
        Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
        Access = FileAccess.Write,
        Mode = FileMode.Append
    };

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<CalvoVo> _log;

    private readonly IEvoDatabasePool _evoDbPool;
    /// <summary>
    /// Cancelled by Dispose and linked into every operation's token through ForkCancellationSource.
    /// </summary>
    private readonly CancellationTokenSource _disposeCts = new();

    /// <summary>
    /// Keyed by shop id. RepublishAsync is the only method that adds or removes entries, so it
    /// holds one entry for each republish in progress.
    /// </summary>
    private readonly ConcurrentDictionary<int, ShopPublishContext> _activeOperations =
        new();

    public ShopLoader ShopLoader { get; }

    public CalvoVo(
        IEvoDatabasePool evoDbPool,
        ShopLoader shopLoader,
        IServiceScopeFactory scopeFactory,
        ILogger<CalvoVo> log)
    {
        ShopLoader = shopLoader;
        _scopeFactory = scopeFactory;
        _log = log;
        _evoDbPool = evoDbPool;
    }

    /// <summary>
    /// Only ShopWindowIntent.Advanced is handled; any other intent throws NotSupportedException.
    /// </summary>
    public async Task ShowUIAsync(int shopId, ShopWindowIntent intent,
        CancellationToken cancellationToken)
    {
        switch (intent)
        {
            case ShopWindowIntent.Advanced:
                var shop = await ShopLoader.GetShopAsync(shopId, cancellationToken)
                    .ConfigureAwait(false);
                // Opening the file in append mode leaves any existing content untouched; the
                // defaults are written only when the stream starts at position 0.
                if (shop.ConfigurationPath is not null)
                {
                    // il file di configurazione potrebbe non esistere: lo creo
                    var iniFile = File.Open(shop.ConfigurationPath, IniFileAppendOptions);
                    await using (iniFile.ConfigureAwait(false))
                    {
                        if (iniFile.Position is 0)
                        {
                            await iniFile.WriteAsync(IniFileDefaults)
                                .ConfigureAwait(false);
                        }
                    }
                }

                // A shop without a configuration path returns without opening anything.
                if (shop.ConfigurationPath is null)
                {
                    break;
                }

                // UseShellExecute is required for a Verb to apply, so the file opens in whatever
                // program the operating system associates with it.
                var processInfo = new ProcessStartInfo
                {
                    FileName = shop.ConfigurationPath,
                    UseShellExecute = true,
                    // Off Windows .NET knows only the "open" verb (xdg-open on Linux)
                    Verb = OperatingSystem.IsWindows() ? "edit" : "open"
                };
                // The process is only started, not awaited, so the method completes as soon as the
                // editor is launched.
                Process.Start(processInfo);
                break;

            default:
                throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Replaces the caller's token with one linked to both that token and _disposeCts, so later
    /// calls stop on either cancellation. The caller owns the returned source and must dispose it,
    /// which every caller does with `using var`.
    /// </summary>
    private CancellationTokenSource ForkCancellationSource(
        ref CancellationToken cancellationToken)
    {
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_disposeCts.Token,
            cancellationToken);
        cancellationToken = cts.Token;
        return cts;
    }

    #region Loading methods

    /// <summary>
    /// Per-shop buffer filled by the multiplexing task in PublishAsync. Because the channel is
    /// unbounded, a write never waits for a slow shop, but articles it has not yet read stay queued
    /// in memory.
    /// </summary>
    private record ShopTaskContext(RemoteShop RemoteShop)
    {
        public Channel<Articolo> RawArticoli { get; } = Channel.CreateUnbounded<Articolo>();
    }

    /// <summary>
    ///     Recupera gli ordini di tutti i negozi
    /// </summary>
    /// <param name="cancellationToken">Un token di cancellazione</param>
    public async Task CollectOrdiniAsync(
        CancellationToken cancellationToken = default)
    {
        _log.LogInformation("Recupero ordini");

        // carichiamo prima l'elenco dei negozi remoti prima di creare il contesto
        // principale, perchè non vogliamo che un fallimento nel caricamento 
        // impedisca un'operazione
        Exception? remotesFetchEx = null;
        // When listing fails, the exception is kept rather than thrown, so it can be shown in the
        // progress window opened below.
        IEnumerable<RemoteShop> remotes;
        try
        {
            // TryGetRemoteShop yields null for shops that have no remote counterpart, and
            // WhereNotNull drops them.
            remotes = await ShopLoader
                .ListShopsAsync(cancellationToken)
                .SelectParallel<EvoShopParameters, RemoteShop?>(0, shop => ShopLoader.TryGetRemoteShop(shop), cancellationToken)
                .WhereNotNull()
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            remotes = Array.Empty<RemoteShop>();
            remotesFetchEx = ex;
        }

        // A successful listing with no shops returns before any window is opened. A failed listing
        // goes on, so the failure is reported to the user.
        if (remotesFetchEx is null && !remotes.Any())
        {
            return;
        }

        using var cts = ForkCancellationSource(ref cancellationToken);
        await using var rootScope =
            await ShopOperationUIScope.CreateBatchProgressAsync(cts,
                _scopeFactory, new AlveroBatchProgressWindowOptions<RemoteShop>("Recupero ordini", true));
        try
        {
            // A failed listing is reported by the catch below, like a failed retrieval.
            if (remotesFetchEx is not null)
                ExceptionDispatchInfo.Throw(remotesFetchEx);
            await remotes
                .ToAsyncEnumerable()
                .ForEachParallel(WhenAllExceptionPolicy.CollectAll,
                    async remoteShop =>
                    {
                        await using var shopScope =
                            await ShopOperationScope
                                .CreateRetrieveContextAsync(rootScope, remoteShop, null);
                        shopScope.Context.DisposeConnection = false;
                        await remoteShop
                            .RetrieveOrdiniAsync(shopScope.Context, cancellationToken)
                            .ConfigureAwait(false);
                    }, cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Keeps the base filter but changes the default message and attaches this class's
            // logger.
            var options = FailureOptions with
            {
                DefaultMessage = "Acquisizione ordini non riuscita",
                Logger = _log
            };
            // cancellationToken here is already the linked token, so disposing the instance also
            // cancels the report.
            await rootScope.Window.ReportFailureAsync(ex, options, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Maps an order onto a document within a scope on the latest Evo database.
    /// </summary>
    public async Task MapOrdineAsync(int idOrdine, int idDocMast,
        CancellationToken cancellationToken = default)
    {
        var scopeOptions = await _evoDbPool.Latest
            .BeginScopeAsync(cancellationToken: cancellationToken);
        await using var ordering = new EvoSqlOrderingScope(in scopeOptions);
        await ordering.MapOrdine(idOrdine, idDocMast, cancellationToken)
            .ConfigureAwait(false);
        // This explicit disposal runs only after MapOrdine succeeds; if it throws, only the `await
        // using` disposal runs.
        await ordering.DisposeAsync(true, cancellationToken);
    }

    #endregion

    #region Publish management

    /// <summary>
    ///     Forza la pubblicazione dell'articolo
    /// </summary>
    /// <param name="artId">L'ID articolo</param>
    /// <param name="cancellationToken">Un token di cancellazione</param>
    public Task PublishArticoloAsync(int artId, CancellationToken cancellationToken = default)
    {
        return PublishAsync($"Pubblicazione articolo #{artId}",
            loader => loader.LoadArticoloAsync(artId, cancellationToken), cancellationToken);
    }

    /// <summary>
    ///     Forza la pubblicazione degli articoli della categoria
    /// </summary>
    /// <param name="catId">L'ID categoria</param>
    /// <param name="cancellationToken">Un token di cancellazione</param>
    public Task PublishCategoriaAsync(int catId, CancellationToken cancellationToken = default)
    {
        // The category loader's result is wrapped into a counted enumerable, so each shop context
        // is told how many articles to expect.
        return PublishAsync($"Pubblicazione categoria #{catId}",
            loader => loader.LoadArticoliFromCatAsync(catId, cancellationToken)
                .ToAsyncCountedEnumerable(cancellationToken), cancellationToken);
    }

    /// <summary>
    ///     Inoltra una richiesta di cancellazione dell'articolo ai negozi
    /// </summary>
    /// <param name="artId">l'ID articolo da cancellare</param>
    /// <param name="cancellationToken">Un token di cancellazione</param>
    public Task UnpublishArticoloAsync(int artId, CancellationToken cancellationToken = default)
    {
        // Goes through the Action overload, which marks the article as decaying and then sends it,
        // if it still exists, as the only article.
        return PublishAsync($"Eliminazione articolo #{artId}",
            loader => { loader.RootObject = new DecayingArticolo(artId); },
            cancellationToken);
    }

    /// <summary>
    ///     Inoltra una richiesta di cancellazione della categoria ai negozi
    /// </summary>
    /// <param name="catId">l'ID categoria da cancellare</param>
    /// <param name="cancellationToken">Un token di cancellazione</param>
    public Task UnpublishCategoriaAsync(int catId, CancellationToken cancellationToken = default)
    {
        // A DecayingCategoria is not a DecayingArticolo, so the Action overload sends no articles
        // and the shops get only the root object.
        return PublishAsync($"Eliminazione categoria #{catId}",
            loader => { loader.RootObject = new DecayingCategoria(catId); },
            cancellationToken);
    }

    internal static IAsyncCountedEnumerable<Articolo> Empty() =>
        AsyncCountedEnumerable.Empty<Articolo>();

    private async Task PublishAsync(string title,
        Func<DataLoader, ValueTask<IAsyncCountedEnumerable<Articolo>>> onLoadAsync,
        CancellationToken cancellationToken)
    {
        _log.LogInformation("{Title}", title);
        var scopeOptions = await _evoDbPool.Latest
            .BeginScopeAsync(cancellationToken: cancellationToken);
        await using var evoDbFetchScope = new EvoSqlQueryScope(in scopeOptions);
        // Every shop context reuses this transaction, so a scope without one is refused up front
        // with TransactionException.
        var evoDbTransaction = evoDbFetchScope.Transaction ??
                               throw new TransactionException();

        var remotes = await ShopLoader
            .ListShopsAsync(cancellationToken)
            .SelectParallel<EvoShopParameters, RemoteShop?>(0, shop => ShopLoader.TryGetRemoteShop(shop), cancellationToken)
            .WhereNotNull()
            .Select(rs => new ShopTaskContext(rs))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // When no shop is reachable, the method returns before any window opens and without
        // calling the loader.
        if (!remotes.Any())
        {
            return;
        }

        using var disposeCts = ForkCancellationSource(ref cancellationToken);
        await using var rootScope =
            await ShopOperationUIScope.CreateBatchProgressAsync(disposeCts, _scopeFactory,
                new AlveroBatchProgressWindowOptions<RemoteShop>(title,
                    true));
        // The DataLoader is resolved from the window scope's services and reads through the shared
        // fetch scope.
        using var ctx = rootScope.Services.Activate<DataLoader>(evoDbFetchScope);

        _log.LogTrace("Avvio enumerazione degli articoli");
        var articoli = await onLoadAsync(ctx).ConfigureAwait(false);
        // Read only after the callback has run, because the callback can set RootObject (as the
        // delete operations do).
        var rootObject = ctx.RootObject;
        _log.LogTrace("Fine enumerazione degli articoli");

        // questo task multiplexa e accumula gli articoli in ingresso, così
        // l'enumerazione è condivisa da tutti i negozi parallelamente
        var articoliInput = Task.Run(async () =>
        {
            _log.LogTrace("Inizio multiplexing degli articoli");
            try
            {
                await foreach (var articolo in articoli.ConfigureAwait(false))
                {
                    // Each article is offered to every shop. With 3 shops and 10 articles, each
                    // channel receives all 10.
                    remotes.ForEach(r => r.RawArticoli.Writer.TryWrite(articolo));
                }
            }
            finally
            {
                _log.LogTrace("Fine multiplexing degli articoli");
                remotes.ForEach(r => r.RawArticoli.Writer.Complete());
            }
        }, disposeCts.Token);

        try
        {
            // attendiamo che la lista dei task di inoltro degli articoli sia terminata
            _log.LogTrace("Inizio pubblicazione multi-negozio");
            // Shared by the parallel lambdas and updated only through Interlocked.Increment.
            var progress = 0;
            UpdateProgress(progress);
            await remotes.ToAsyncEnumerable().ForEachParallel(WhenAllExceptionPolicy.CollectAll, async remote =>
            {
                _log.LogTrace("{Title} ({RemoteShop})", title, remote.RemoteShop);
                var remoteShop = remote.RemoteShop;
                await using var shopScope = await ShopOperationScope.CreatePublishContextAsync(
                    rootScope, remoteShop,
                    scope =>
                    {
                        scope.Context.InitEvoTransaction = evoDbTransaction;
                        scope.Context.DisposeConnection = false;
                        // The count comes from the source enumerable and the items from this
                        // shop's own channel. With an Empty() source, for example, the count is 0
                        // and the channel completes without items.
                        scope.Context.InitArticoli = new AsyncCountedEnumerable<Articolo>(
                            articoli.Count,
                            remote.RawArticoli.Reader.ReadAllAsync(cancellationToken));
                        scope.Context.RootObject = rootObject;
                    });

                await shopScope.Context.ConnectAsync(cancellationToken);
                await remoteShop
                    .PublishAsync(shopScope.Context, cancellationToken)
                    .ConfigureAwait(false);
                // Counted only after a shop publishes successfully; a failed shop does not advance
                // the bar.
                UpdateProgress(Interlocked.Increment(ref progress));
            }, disposeCts.Token).ConfigureAwait(false);
        }
        finally
        {
            // Waiting for the multiplexer here ensures the enumeration has finished before
            // evoDbFetchScope is disposed at the end of the method.
            await articoliInput.ConfigureAwait(false);
            _log.LogTrace("Fine: {Title}", title);
        }

        // remotes is never empty here, because of the early return. For example, 1 of 4 shops
        // finished gives Percent 0.25 and "Aggiornamento di 1 / 4 negozi".
        void UpdateProgress(int completedRemotes)
        {
            rootScope.Window.Percent = completedRemotes / (float)remotes.Count;
            rootScope.Window.Status =
                $"Aggiornamento di {completedRemotes} / {remotes.Count} negozi";
        }
    }

    /// <summary>
    /// Used by the delete operations: onLoad only sets RootObject, and for a decaying article the
    /// article itself is loaded so the shops receive it.
    /// </summary>
    private Task PublishAsync(string title, Action<DataLoader> onLoad,
        CancellationToken cancellationToken)
    {
        return PublishAsync(title, async loader =>
        {
            onLoad(loader);
            if (loader.RootObject is not DecayingArticolo decaying)
            {
                return Empty();
            }

            var found = await loader.LoadArticoloAsync(decaying.Id, cancellationToken)
                .ConfigureAwait(false);
            // Anything other than exactly one match sends nothing, for example when the article is
            // no longer in the database.
            if (found is null || found.Count != 1)
            {
                return Empty();
            }

            // SingleAsync consumes the loaded sequence, so the article is put into a new one-item
            // counted enumerable.
            var articolo = await found.SingleAsync(cancellationToken).ConfigureAwait(false);
            return new AsyncCountedEnumerable<Articolo>(1, new[] { articolo }.ToAsyncEnumerable());
        }, cancellationToken);
    }

    #endregion

    #region Republishing

    /// <summary>
    ///     Forza la ripubblicazione di tutti gli articoli e categorie sul negozio specificato
    /// </summary>
    /// <param name="shopId">L'ID del negozio da ripubblicare</param>
    /// <param name="cancellationToken">Un token di cancellazione</param>
    public async Task RepublishAsync(int shopId,
        CancellationToken cancellationToken = default)
    {
        _log.LogInformation("Avvio ripubblicazione negozio #{ShopId}", shopId);
        // The methods below are given cts.Token explicitly, which is the same linked token.
        using var cts = ForkCancellationSource(ref cancellationToken);
        // The shop is loaded before any window opens, so a missing shop fails without UI.
        var shop = await ShopLoader.GetRemoteShopAsync(shopId, cts.Token)
            .ConfigureAwait(false);

        var title = $"Ri/pubblicazione negozio {shop.Parameters}";
        await using var rootScope = await ShopOperationUIScope.CreateProgressAsync(cts,
            _scopeFactory,
            new AlveroProgressWindowOptions(title));
        // Makes the finally block remove the dictionary entry only when this call added it, so a
        // refused duplicate never removes the entry of the run already in progress.
        var registered = false;
        try
        {
            rootScope.Window.Status = "Preparazione alla sincronizzazione...";
            var scopeOptions = await _evoDbPool.Latest
                .BeginScopeAsync(cancellationToken: cts.Token);
            await using var evoDbFetchScope = new EvoSqlQueryScope(in scopeOptions);
            using var ctx = rootScope.Services.Activate<DataLoader>(evoDbFetchScope);
            // Passed to the context as a sequence rather than read here, so the shop reads the
            // articles during publishing.
            var rawArticoli = ctx.LoadArticoliAsync(cts.Token);
            await using var shopScope =
                await ShopOperationScope.CreatePublishContextAsync(
                    rootScope, shop,
                    scope =>
                    {
                        // Runs while the scope is being created, so a fetch scope without a
                        // transaction fails before the shop is registered.
                        scope.Context.InitEvoTransaction =
                            evoDbFetchScope.Transaction ?? throw new InvalidOperationException();
                        scope.Context.DisposeConnection = false;
                        scope.Context.InitArticoli = rawArticoli;
                        scope.Context.RootObject = ctx.RootObject;
                    });

            // A second republish of the same shop id throws here, leaving registered false.
            if (!_activeOperations.TryAdd(shopId, shopScope.Context))
            {
                throw new CalvoVoException(shop.Parameters,
                    "È già in corso un'operazione di sincronizzazione per questo negozio.");
            }

            registered = true;
            // The connection opens only after registration has succeeded.
            await shopScope.Context.ConnectAsync(cts.Token);
            rootScope.Window.Status = "Avvio della sincronizzazione...";
            try
            {
                await shop.PublishAsync(shopScope.Context, cts.Token)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The failure is logged to the shop's own log before being rethrown as an
                // CalvoVoException.
                shopScope.Context.Log.LogError(ex,
                    "Sincronizzazione di `{shop}` non riuscita.",
                    shopScope.RemoteShop);
                // The original exception goes only to the shop's log; the thrown CalvoVoException
                // carries just the shop parameters and a message.
                throw new CalvoVoException(
                    shopScope.RemoteShop.Parameters,
                    $"Sincronizzazione di {shopScope.RemoteShop} non riuscita.");
            }
        }
        finally
        {
            if (registered)
            {
                _activeOperations.TryRemove(shopId, out _);
            }

            // A full garbage collection runs after every republish, whether it succeeded or
            // failed.
            GC.Collect();
            _log.LogDebug("Fine: Ripubblicazione negozio #{ShopId}", shopId);
        }
    }

    /// <summary>
    /// Only cancels the source; every operation started with ForkCancellationSource sees the
    /// cancellation through its linked token.
    /// </summary>
    public void Dispose() => _disposeCts.Cancel();

    #endregion
}
