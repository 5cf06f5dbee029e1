/*
 * Hands out per-entity publish contexts from a reusable pool, all backed by one shared
 * ShopPublishContext. Acquire(entity) rents an instance and sets its Entity, the acquire event's
 * OnReuse re-arms its pool reference through Reset, and Dispose clears Varianti and hands the
 * instance back once. Connection, logger, transaction, upload and snapshot maps and State are all
 * read from the root, so every pooled context sees the same values. RunAsync goes through the
 * root's retry loop, records the current attempt number, and by default uses an exception handler
 * derived from the root's that permits retry and ignore and names the entity in messages and
 * dialogs.
 */
using EvoWorkhorse.Abstractions.UI.Exceptions;
using ALVERO.CalvoVo.Model;
using ALVERO.CalvoVo.Net.Http;
using ALVERO.Resilience;
using ALVERO.UI.Elements.Dialogs;
using ALVERO.UI.Elements.Dialogs.Primitives;
using ALVERO.UI.Elements.Progress;
using ALVERO.UI.Exceptions;
using ALVERO.UI.Resilience;
using PelteVia.Reusability;
using PelteVia.Reusability.Events;
using PelteVia.Data;
using PelteVia.Threading;
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;
using ALVERO.CalvoVo.Data.Evo.Internals.Sql;
using ALVERO.CalvoVo.Model.Remote;
using ALVERO.CalvoVo.Data.Evo.Model;

namespace ALVERO.CalvoVo.Shops.Contexts.Internals;

// Pool of per-entity contexts over the SHARED ShopPublishContext (global tier). Each pooled context owns only
// the per-entity tier: Varianti, Attempt, and the Dispose → Return-to-pool lifecycle.
internal sealed partial class ShopPublishEntityContextPool : ReusableObjectPool<IPooledShopPublishEntityContext>
{
    /// <summary>
    /// The shared root given to every context the factory builds; the static factory reads it
    /// through the pool instance it receives.
    /// </summary>
    private readonly ShopPublishContext _pubContext;

    public ShopPublishEntityContextPool(int maxSize, ShopPublishContext pubContext)
        : base(ContextFactory)
    {
        _pubContext = pubContext;
        MaxSize = maxSize;
        // OnReuse is wired into OnInstanceAcquired, so the Reset call against this pool is tied to
        // that event.
        OnInstanceAcquired = new ReusableObjectEvent<IPooledShopPublishEntityContext>(OnReuse);
    }

    // Typed Acquire: sets Entity for the acquired entity and returns the pooled context.
    public IPooledShopPublishEntityContext Acquire(IBaseEntity entity)
    {
        var rented = Acquire();
        var context = rented.Instance;
        // Entity is assigned only after renting, and Dispose never clears it, so until this line a
        // reused instance still holds the previous entity.
        context.Entity = entity;
        return context;
    }

    private void OnReuse(ReusableObjectPool<IPooledShopPublishEntityContext> pool, IPooledShopPublishEntityContext instance)
    {
        // The type test lets only instances built by ContextFactory be reset; any other
        // implementation is left as it is.
        if (instance is ShopPublishEntityContext c)
            c.Reset(this);
    }

    /// <summary>
    /// The casts assume the factory is invoked with this pool type, which is the only way it is
    /// registered, through the base constructor call.
    /// </summary>
    private static IPooledShopPublishEntityContext ContextFactory(IReusableObjectPool<IPooledShopPublishEntityContext> self)
        => new ShopPublishEntityContext((ShopPublishEntityContextPool)self, ((ShopPublishEntityContextPool)self)._pubContext);

    private sealed partial class ShopPublishEntityContext : IPooledShopPublishEntityContext
    {
        private ShopPublishEntityContextPool? _pool;
        /// <summary>
        /// Captured once at construction from the root; when the root's transaction is null, the
        /// EvoTransaction getter throws instead of returning null.
        /// </summary>
        private readonly FbTransaction? _evoTransaction;
        
        /// <summary>
        /// Built once per instance, so the formatter and handlers bind to this instance and read
        /// whichever Entity and Attempt it holds on its current checkout.
        /// </summary>
        public AlveroAsyncProgressExceptionOptions DefaultExceptionHandler { get; }

        public ShopPublishContext RootContext { get; }
        public IBaseEntity? Entity { get; set; }
        /// <summary>
        /// Written in two places: by the RunAsync wrappers before each attempt runs, and by
        /// RecordAndLogFailedAttempt when an attempt fails.
        /// </summary>
        public uint Attempt { get; private set; }
        /// <summary>
        /// Backed by a ConcurrentDictionary but exposed as IDictionary; it is emptied on every
        /// Dispose.
        /// </summary>
        public System.Collections.Generic.IDictionary<IVarianteArticolo, IRemoteVarianteArticolo> Varianti { get; }
            = new System.Collections.Concurrent.ConcurrentDictionary<IVarianteArticolo, IRemoteVarianteArticolo>();

        internal ShopPublishEntityContext(ShopPublishEntityContextPool pool, ShopPublishContext rootContext)
        {
            _pool = pool;
            RootContext = rootContext;
            _evoTransaction = rootContext.EvoTransaction;
            DefaultExceptionHandler = ConfigureExceptionHandler(rootContext.DefaultExceptionHandler);
        }

        /// <summary>
        /// These members only forward to the root, so a value seen here can change when any other
        /// context or the root changes it.
        /// </summary>
        public object? RootObject => RootContext.RootObject;
        public EvoShopParameters ShopParameters => RootContext.ShopParameters;
        public ILogger Log => RootContext.Log;
        public IRemoteShopClient Connection => RootContext.Connection;
        public CancellationToken OperationCanceled => RootContext.OperationCanceled;
        public IServiceProvider Services => RootContext.Services;
        public IAlveroProgressController UI => RootContext.UI;

        /// <summary>
        /// Upload maps store Tasks, so one upload per aliquota or categoria can be shared and
        /// awaited by every entity context.
        /// </summary>
        public IReadOnlyDictionary<IAliquota, Task<IRemoteAliquota>> UploadedAliquote => RootContext.UploadedAliquote;
        public IReadOnlyDictionary<ICategoria, Task<IRemoteCategoria>> UploadedCategorie => RootContext.UploadedCategorie;
        public IReadOnlyDictionary<object, IRemoteAliquota> SnapshottedAliquote => RootContext.SnapshottedAliquote;
        public IReadOnlyDictionary<object, IRemoteArticolo> SnapshottedArticoli => RootContext.SnapshottedArticoli;

        /// <summary>
        /// The wrapper stores the attempt number before calling the action; a null onException
        /// falls back to DefaultExceptionHandler.
        /// </summary>
        public LibValueTask RunAsync(AlveroAsyncRetryAction action, AlveroAsyncProgressExceptionHandler? onException = null)
            => RootContext.RunAsync(
                (ctx, attempt) => { Attempt = attempt.AttemptNumber; return action(ctx, attempt); },
                onException ?? DefaultExceptionHandler);

        public LibValueTask<T> RunAsync<T>(AlveroAsyncRetryFunc<T> action, AlveroAsyncProgressExceptionHandler? onException = null)
            => RootContext.RunAsync(
                (ctx, attempt) => { Attempt = attempt.AttemptNumber; return action(ctx, attempt); },
                onException ?? DefaultExceptionHandler);

        public FbTransaction EvoTransaction =>
            _evoTransaction ?? throw new InvalidOperationException($"Impossibile risolvere {nameof(EvoTransaction)} ({nameof(Services)}.GetService<FbTransaction>).");

        public EvoSqlMappingScope MappingScope => RootContext.MappingScope;

        /// <summary>
        /// Both get and set go to the root, so a value set from one entity context is visible to
        /// all others.
        /// </summary>
        public object? State { get => RootContext.State; set => RootContext.State = value; }

        // Reset by OnReuse: re-arm Dispose → Return against whichever pool this instance belongs to for THIS
        // checkout (a context may be rented, disposed, and rented again within one operation).
        internal void Reset(ShopPublishEntityContextPool pool)
            => Interlocked.Exchange(ref _pool, pool);

        // Return to the pool instead of freeing: Varianti is cleared here and Entity is set again on the next
        // acquire. Guarded idempotent — the first Dispose wins the pool reference via Interlocked.Exchange, so a
        // double Dispose never returns the same instance to the pool twice.
        public void Dispose()
        {
            // Clearing comes before the guard, so even a repeated Dispose empties Varianti.
            Varianti.Clear();

            var pool = Interlocked.Exchange(ref _pool, null);
            if (pool is null) return;

            pool.Return(this);
        }

        /// <summary>
        /// The with copy leaves the root's options untouched; with delegate +, this instance's
        /// handler runs first, and for OnException the result returned is that of the last
        /// delegate, the root's one when it is set.
        /// </summary>
        private ALVERO.UI.Resilience.AlveroAsyncProgressExceptionOptions ConfigureExceptionHandler(ALVERO.UI.Resilience.AlveroAsyncProgressExceptionOptions baseExOptions)
            => baseExOptions with
            {
                DialogOverrides = new ALVERO.UI.Exceptions.AlveroExceptionData
                {
                    AllowRetry = true,
                    AllowIgnore = true
                },
                MessageFormatter = Format,
                OnException = RecordAndLogFailedAttempt + baseExOptions.OnException,
                OnDialogOptionsCreated = ShowLastFailedEntityIfNoHandler + baseExOptions.OnDialogOptionsCreated
            };

        private string Format(in AlveroAsyncProgressFailedAttempt failure,
                              AlveroAsyncProgressExceptionOptions options,
                              AlveroDialogResult result)
        {
            // With the default ToCompactString, an entity with Id 5 of type Aliquota gives
            // "Aliquota #5: " followed by the displayed exception message.
            var textWithData = (Entity is { } entity)
                ? $"{entity.ToCompactString()}: {failure.Exception.GetDisplayedMessage()}"
                : failure.Exception.GetDisplayedMessage();

            return textWithData;
        }

        private AlveroDialogResult? RecordAndLogFailedAttempt(in AlveroAsyncProgressFailedAttempt attempt,
                                                            AlveroAsyncProgressExceptionOptions options)
        {
            // Saved here so ShowLastFailedEntityIfNoHandler can put the failing attempt number
            // into the dialog text.
            Attempt = attempt.Attempt.AttemptNumber;
            Log.LogWarning(attempt.Exception, $"[{Entity.ToCompactString()}] Tentativo #{attempt.Attempt.AttemptNumber} non riuscito");

            // Returns null rather than a dialog result; combined with the root's handler, the
            // root's result is the one returned.
            return default;
        }

        /// <summary>
        /// Names the failed entity and attempt in the dialog, unless a handler set the main
        /// instruction already.
        /// </summary>
        private void ShowLastFailedEntityIfNoHandler(AlveroDialogOptions options)
            => options.MainInstruction ??= $"{Entity?.ToCompactString()}: tentativo #{Attempt} non riuscito";
    }
}
