/*
 * Provides the operation context for one shop. It is built from a ShopOperationScope and shares
 * that scope's cancellation source and retry-context pool. It also creates a SQL mapping scope and
 * defines the default exception handling. Init* properties are filled in during initialisation,
 * and the matching accessors without the prefix throw until then. RunAsync borrows a retry context
 * from the pool, runs the action and routes failures through UI and the handler. DisposeAsync
 * flushes a logged HTTP client, disposes the mapping scope and always clears the snapshot
 * dictionaries.
 */
using ALVERO.CalvoVo.Data.Evo.Internals.Sql;
using ALVERO.CalvoVo.Data.Evo.Model;
using ALVERO.CalvoVo.Internals;
using ALVERO.CalvoVo.Model;
using ALVERO.CalvoVo.Model.Remote;
using ALVERO.CalvoVo.Net.Http;
using ALVERO.Resilience;
using ALVERO.UI.Elements.Dialogs;
using ALVERO.UI.Elements.Dialogs.Primitives;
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
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ALVERO.CalvoVo.Shops.Contexts.Internals;

internal abstract class BaseShopOperationContext : BaseShopContext, IShopInitContext, IShopOperationContext
{
    /// <summary>
    /// This is the scope's own source. Its Token became OperationCanceled in the base constructor,
    /// so cancelling it cancels every user of this context.
    /// </summary>
    private readonly CancellationTokenSource _opCts;
    private object? _state;
    private readonly AlveroAsyncRetryContextPool _retryCtxPool;
    private IRemoteShopClient? _connection;

    public bool DisposeConnection { get; internal set; } = true;
    public IAsyncCountableEnumerable<Articolo>? InitArticoli { get; internal set; }
    public IReadOnlyCollection<IMappedRemoteArticolo>? InitArticoliOrfani { get; internal set; }
    /// <summary>
    /// Reads and writes go through Interlocked because OnRetryAsync replaces the connection after
    /// reloading the shop.
    /// </summary>
    public IRemoteShopClient? InitConnection
    {
        get => Interlocked.CompareExchange(ref _connection, default, default);
        internal set => Interlocked.Exchange(ref _connection, value);
    }
    public FbTransaction? InitEvoTransaction { get; internal set; }
    public LoggedHttpClientOptions? InitHttpClientOptions { get; internal set; }
    public IAlveroProgressController? InitUI { get; internal set; }

    /// <summary>
    /// Both snapshot maps are cleared in DisposeAsync's finally block, even when the flush or the
    /// mapping-scope disposal throws.
    /// </summary>
    public ConcurrentDictionary<object, IRemoteAliquota> SnapshottedAliquote { get; } = new();
    public ConcurrentDictionary<object, IRemoteArticolo> SnapshottedArticoli { get; } = new();

    protected BaseShopOperationContext(ShopOperationScope operationScope)
        : base(operationScope.RemoteShop, operationScope.ServiceScope, operationScope.RemoteShop.Logger,
            operationScope.CancellationSource.Token)
    {
        _opCts = operationScope.CancellationSource;
        _retryCtxPool = operationScope.RetryContextPool;
        // Shop.InitializeMappingScope receives this before any Init* value is set, so using
        // Connection, UI or HttpClientOptions from there would throw ENotYetInitialized.
        MappingScope = new EvoSqlMappingScope(this, Shop.InitializeMappingScope(this, OperationCanceled));

        // When a dialog closes with a cancelling, Abort or Stop result, it asks for confirmation
        // first. Confirmed cancellation cancels the whole operation. Manual and automatic retries
        // share OnRetryAsync.
        DefaultExceptionHandler = new AlveroAsyncProgressExceptionOptions
        { 
            CancellationToken = OperationCanceled,
            OnDialogOptionsCreated = static options => options.OnDialogCreated += static ctrl =>
            {
                ctrl.Closing += static (sender, args) =>
                {
                    if (args.Result.IsCanceling() || args.Result is AlveroDialogResult.Abort or AlveroDialogResult.Stop)
                        args.ConfirmationPrompt = "Annullare l'intera operazione?";
                };
            },
            OnCancel = (in AlveroAsyncProgressFailedAttempt _, AlveroAsyncProgressExceptionOptions _) =>
            {
                // This cancels the shared source, which stops the entire operation, not just the
                // failed step, and then reports Cancel.
                _opCts.Cancel();
                return AlveroDialogResult.Cancel;
            },
            OnRetryAsync = OnRetryAsync,
            OnAutoRetryAsync = OnRetryAsync
        };
    }

    private async LibValueTask<AlveroDialogResult?> OnRetryAsync(AlveroAsyncProgressFailedAttempt failure,
        AlveroAsyncProgressExceptionOptions options)
    {
        // UI.UserCancellation is used only when the options carry no token; the default handler
        // always sets OperationCanceled. UI throws if InitUI is still null.
        await Shop.ReloadAsync(options.CancellationToken ?? UI.UserCancellation).WhenComplete().ConfigureAwait(false);
        // A new connection is built from the reloaded shop and replaces the old one. Returning
        // null gives no dialog result of its own.
        InitConnection = Shop.InitializeConnection(this, true);
        return default;
    }

    /// <summary>
    /// Each accessor throws InvalidOperationException until initialisation sets the backing Init*
    /// value. CallerMemberName puts the property name, such as Connection, in the message.
    /// </summary>
    public IRemoteShopClient Connection => InitConnection ?? throw ENotYetInitialized();
    public LoggedHttpClientOptions HttpClientOptions => InitHttpClientOptions ?? throw ENotYetInitialized();
    public IAlveroProgressController UI => InitUI ?? throw ENotYetInitialized();

    /// <summary>
    /// The explicit interface members expose the same concurrent dictionaries as read-only views.
    /// </summary>
    IReadOnlyDictionary<object, IRemoteAliquota> IShopOperationContext.SnapshottedAliquote => SnapshottedAliquote;
    IReadOnlyDictionary<object, IRemoteArticolo> IShopOperationContext.SnapshottedArticoli => SnapshottedArticoli;

    public AlveroAsyncProgressExceptionOptions DefaultExceptionHandler { get; }
    public EvoSqlMappingScope MappingScope { get; }

    public object? State
    {
        get => Interlocked.CompareExchange(ref _state, default, default);
        set => Interlocked.Exchange(ref _state, value);
    }

    /// <summary>
    /// This adds up to two User-Agent product tokens. The first is this class's assembly name, with
    /// its version when known. The second is the shop implementation's assembly, added only when
    /// both its name and version are present.
    /// </summary>
    public void ConfigureUserAgent(HttpClient httpClient)
    {
        Assembly caller = typeof(BaseShopOperationContext).Assembly;
        AssemblyName callerAssemblyName = caller.GetName();
        AssemblyName? thisAssemblyName = Shop.GetType().Assembly.GetName();

        httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(callerAssemblyName.Name!,
            callerAssemblyName.Version?.ToString()));

        if (thisAssemblyName is { Name: { } name, Version: { } ver })
            httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(name, ver.ToString()));
    }

    public async LibValueTask RunAsync(AlveroAsyncRetryAction action, AlveroAsyncProgressExceptionHandler? onException = default)
    {
        // The context is acquired before the try block and disposed in finally, even when the
        // action or the handler throws.
        AlveroAsyncRetryContext retryCtx = _retryCtxPool.Acquire();

        try
        {
            // A null handler falls back to DefaultExceptionHandler, so callers normally omit it.
            onException ??= DefaultExceptionHandler;
            await retryCtx.InvokeAsync(action).Catch(UI, onException);
        }
        finally
        {
            retryCtx.Dispose();
        }
    }

    /// <summary>
    /// This works the same way as the non-generic overload but returns the action's result.
    /// </summary>
    public async LibValueTask<T> RunAsync<T>(AlveroAsyncRetryFunc<T> action,
        AlveroAsyncProgressExceptionHandler? onException = default)
    {
        AlveroAsyncRetryContext retryCtx = _retryCtxPool.Acquire();

        try
        {
            onException ??= DefaultExceptionHandler;
            return await retryCtx.InvokeAsync(action).Catch(UI, onException);
        }
        finally
        {
            retryCtx.Dispose();
        }
    }

    public override async ValueTask DisposeAsync()
    {
        try
        {
            // The flush is skipped if initialisation never set the connection; the snapshots are
            // cleared regardless. The flush ignores cancellation so logs are
            // written after an abort.
            if (InitConnection?.HttpClient is LoggedHttpClient lc)
                await lc.FlushAsync(CancellationToken.None).ConfigureAwait(false);

            await MappingScope.DisposeAsync();
            await base.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            SnapshottedAliquote.Clear();
            SnapshottedArticoli.Clear();
        }
    }

    protected InvalidOperationException ENotYetInitialized([CallerMemberName] string? memberName = default)
    {
        return new($"{GetType().Name}.{memberName} non accessibile durante l'inizializzazione.");
    }
}
