/*
 * Wraps one lazily supplied BaseEvoCommerceMappingScope and runs every lookup, pre-map, map, unmap
 * and listing call on it through a single async lock, so only one routine uses the scope at a
 * time. Each public method passes a lambda to a RunMappingOperationAsync overload. The Task and
 * non-generic overloads adapt their lambdas into the generic ValueTask<T> core. Read routines run
 * as they are. Transactional routines end with CommitRetainingAsync on success, or with
 * RollbackRetainingAsync on any exception, on the scope's transaction. DisposeAsync takes the same
 * lock, so it waits for a running operation before it disposes the scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using PelteVia;
using PelteVia.Data;
using PelteVia.Data.Firebird;
using PelteVia.Linq;
using PelteVia.Threading;
using PelteVia.Threading.Internals;
using ALVERO.CalvoVo.Data.Evo.Sql;
using ALVERO.CalvoVo.Exceptions.Internals;
using ALVERO.CalvoVo.Model;
using ALVERO.CalvoVo.Model.Remote;
using ALVERO.CalvoVo.Shops.Contexts.Internals;
using ALVERO.CalvoVo.Shops.Internals;
using FirebirdSql.Data.FirebirdClient;
using Nito.AsyncEx;

namespace ALVERO.CalvoVo.Data.Evo.Internals.Sql
{
    internal sealed partial class EvoSqlMappingScope
    {
        /// <summary>
        /// The lock is held for the whole routine plus its commit or rollback, so two callers'
        /// writes never interleave in the shared transaction. AsyncLock is not reentrant: a routine
        /// that calls back into a public method of this class would wait on itself forever.
        /// </summary>
        private readonly AsyncLock _scopeLock = new AsyncLock();

        /// <summary>
        /// This single task is awaited on every call, so each operation gets the same scope
        /// instance. If the task faulted, every operation rethrows that fault.
        /// </summary>
        private readonly Task<BaseEvoCommerceMappingScope> _scopeInitAsync;

        private BaseShopOperationContext Context { get; }


        /// <summary>
        /// The factory task is stored, not awaited, so construction never blocks. The scope is
        /// first awaited when the first operation takes the lock.
        /// </summary>
        public EvoSqlMappingScope(BaseShopOperationContext context, Task<BaseEvoCommerceMappingScope> asyncScopeFactory)
        {
            Context = context;

            _scopeInitAsync = asyncScopeFactory;
        }

        /// <summary>
        /// Read-only routines pass transactional: false, so no commit or rollback follows them.
        /// </summary>
        public Task<IMappedRemoteAliquota?> GetMappedAliquotaAsync(int evoIvaId, CancellationToken cancellationToken) =>
            RunMappingOperationAsync(
                transactional: false,
                scope => scope.GetMappedAliquotaAsync(evoIvaId, cancellationToken),
                cancellationToken
            );


        public Task<IMappedRemoteCategoria?> GetMappedCategoriaAsync(int evoCatId, CancellationToken cancellationToken) =>
            RunMappingOperationAsync(
                transactional: false,
                scope => scope.GetMappedCategoriaAsync(evoCatId, cancellationToken),
                cancellationToken
            );


        public Task<IMappedRemoteArticolo?> GetMappedArticoloAsync(int evoAaaId, CancellationToken cancellationToken) =>
            RunMappingOperationAsync(
                transactional: false,
                scope => scope.GetMappedArticoloAsync(evoAaaId, cancellationToken),
                cancellationToken
            );


        public Task<IMappedRemoteArticolo?> GetOrphanedArticoloAsync(int evoAaaId, CancellationToken cancellationToken) =>
            RunMappingOperationAsync(
                transactional: false,
                scope => scope.GetOrphanedArticoloAsync(evoAaaId, cancellationToken),
                cancellationToken
            );


        /// <summary>
        /// The async sequence is materialized into a list while the lock is held. Enumeration
        /// therefore finishes before another operation can use the scope.
        /// </summary>
        public ValueTask<List<IMappedRemoteArticolo>> ListOrphanedArticoliAsync(CancellationToken cancellationToken) =>
            RunMappingOperationAsync(
                transactional: false,
                scope => scope.ListOrphanedArticoliAsync(cancellationToken).WhereNotNull(true).ToListAsync(cancellationToken),
                cancellationToken
            );


        /// <remarks>This internally includes a call to <see cref="GetMappedAliquotaAsync" />.</remarks>
        public ValueTask<IMappedRemoteAliquota> PreMapAliquotaAsync(IAliquota aliquota, CancellationToken cancellationToken) =>
            RunMappingOperationAsync(
                transactional: true,
                routine: async ValueTask<IMappedRemoteAliquota> (BaseEvoCommerceMappingScope scope) =>
                {
                    // The lookup, the validity check and the pre-map share one lock hold and one
                    // commit. No other operation on this wrapper can change the mapping between
                    // the read and the write.
                    var mapping = await scope.GetMappedAliquotaAsync(aliquota.Id, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

                    // The snapshot time is set before TryPreMapAliquotaAsync runs, so the scope
                    // carries this entity's timestamp during that call. The value stays on the
                    // scope until the next routine overwrites it.
                    scope.SnapshotTimestamp = aliquota.SnapshottedAt;

                    // Either a failed validity check or a false result from the pre-map attempt
                    // throws OutdatedEntityException. The core's catch then rolls back anything
                    // the attempt wrote.
                    if (!mapping.IsValidForUpdate(aliquota.SnapshottedAt) || !await scope.TryPreMapAliquotaAsync(aliquota, cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
                        throw new OutdatedEntityException(mapping);

                    // This is the mapping read before the pre-map, not a fresh read taken after
                    // it.
                    return mapping;
                },
                cancellationToken
            );


        /// <remarks>This internally includes a call to <see cref="GetMappedCategoriaAsync" />.</remarks>
        public ValueTask<IMappedRemoteCategoria> PreMapCategoriaAsync(ICategoria categoria, CancellationToken cancellationToken) =>
            RunMappingOperationAsync(
                transactional: true,
                routine: async ValueTask<IMappedRemoteCategoria> (BaseEvoCommerceMappingScope scope) =>
                {
                    // Same sequence as the aliquota pre-map: read, stamp the snapshot time, check
                    // or throw, then commit in the core.
                    var mapping = await scope.GetMappedCategoriaAsync(categoria.Id, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

                    scope.SnapshotTimestamp = categoria.SnapshottedAt;

                    if (!mapping.IsValidForUpdate(categoria.SnapshottedAt) || !await scope.TryPreMapCategoriaAsync(categoria, cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
                        throw new OutdatedEntityException(mapping);

                    return mapping;
                },
                cancellationToken
            );


        /// <remarks>This internally includes a call to <see cref="GetMappedArticoloAsync" />.</remarks>
        public ValueTask<IMappedRemoteArticolo> PreMapArticoloAsync(IArticolo articolo, CancellationToken cancellationToken) =>
            RunMappingOperationAsync(
                transactional: true,
                routine: async ValueTask<IMappedRemoteArticolo> (BaseEvoCommerceMappingScope scope) =>
                {
                    // Same read, stamp, check and commit sequence, applied to an articolo.
                    var mapping = await scope.GetMappedArticoloAsync(articolo.Id, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

                    scope.SnapshotTimestamp = articolo.SnapshottedAt;

                    if (!mapping.IsValidForUpdate(articolo.SnapshottedAt) || !await scope.TryPreMapArticoloAsync(articolo, cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
                        throw new OutdatedEntityException(mapping);

                    return mapping;
                },
                cancellationToken
            );


        public Task MapAliquotaAsync(IAliquota aliquota, IRemoteAliquota remoteAliquota, CancellationToken cancellationToken) =>
            RunMappingOperationAsync(
                transactional: true,
                routine: scope =>
                {
                    // The timestamp is stamped first so the scope holds the aliquota's snapshot
                    // time when MapAliquotaAsync runs in the same transaction.
                    scope.SnapshotTimestamp = aliquota.SnapshottedAt;
                    return scope.MapAliquotaAsync(aliquota.Id, remoteAliquota, cancellationToken);
                },
                cancellationToken
            );


        public Task MapCategoriaAsync(ICategoria categoria, IRemoteCategoria remoteCategoria, CancellationToken cancellationToken) =>
            RunMappingOperationAsync(
                transactional: true,
                routine: scope =>
                {
                    // The categoria's snapshot time is set on the shared scope before its map
                    // call.
                    scope.SnapshotTimestamp = categoria.SnapshottedAt;
                    return scope.MapCategoriaAsync(categoria.Id, remoteCategoria, cancellationToken);
                },
                cancellationToken
            );


        public Task MapArticoloAsync(IArticolo articolo, IRemoteArticolo remoteArticolo, CancellationToken cancellationToken) =>
            RunMappingOperationAsync(
                transactional: true,
                routine: scope =>
                {
                    // The articolo's snapshot time is set on the shared scope before its map call.
                    scope.SnapshotTimestamp = articolo.SnapshottedAt;
                    return scope.MapArticoloAsync(articolo.Id, remoteArticolo, cancellationToken);
                },
                cancellationToken
            );


        public Task MapVarianteArticoloAsync(IVarianteArticolo variante, IRemoteVarianteArticolo remoteVariante, CancellationToken cancellationToken) =>
            RunMappingOperationAsync(
                transactional: true,
                routine: scope =>
                {
                    // Variants follow the same order: stamp the timestamp, then map, with both
                    // steps committed together.
                    scope.SnapshotTimestamp = variante.SnapshottedAt;
                    return scope.MapVarianteArticoloAsync(variante.Id, remoteVariante, cancellationToken);
                },
                cancellationToken
            );


        /// <summary>
        /// Unmapping is transactional, so a failure undoes the partial removal instead of
        /// committing it.
        /// </summary>
        public Task UnmapAliquotaAsync(int evoId, CancellationToken cancellationToken) =>
            RunMappingOperationAsync(
                transactional: true,
                scope => scope.UnmapAliquotaAsync(evoId, cancellationToken),
                cancellationToken
            );


        public Task UnmapCategoriaAsync(int evoId, CancellationToken cancellationToken) =>
            RunMappingOperationAsync(
                transactional: true,
                scope => scope.UnmapCategoriaAsync(evoId, cancellationToken),
                cancellationToken
            );


        public Task UnmapArticoloAsync(int evoId, CancellationToken cancellationToken) =>
            RunMappingOperationAsync(
                transactional: true,
                scope => scope.UnmapArticoloAsync(evoId, cancellationToken),
                cancellationToken
            );


        /// <summary>
        /// The listing is collected into a List under the lock, like the orphaned-articoli listing.
        /// </summary>
        public ValueTask<List<IMappedRemoteAliquota>> ListAliquoteMappings(IRemoteAliquota remoteAliquota, CancellationToken cancellationToken) =>
            RunMappingOperationAsync(
                transactional: false,
                scope => scope.OnListAliquoteMappings(remoteAliquota, cancellationToken).ToListAsync(cancellationToken),
                cancellationToken
            );


        public ValueTask<List<IMappedRemoteArticolo>> ListArticoliMappings(IRemoteArticolo remoteArticolo, CancellationToken cancellationToken) =>
            RunMappingOperationAsync(
                transactional: false,
                scope => scope.OnListArticoliMappings(remoteArticolo, cancellationToken).ToListAsync(cancellationToken),
                cancellationToken
            );


        /// <summary>
        /// Core overload that every other overload ends in. For example, MapAliquotaAsync reaches
        /// the Task overload, then the ValueTask overload, and then this method with an Empty
        /// result.
        /// </summary>
        private async ValueTask<T> RunMappingOperationAsync<T>(
            bool transactional,
            Func<BaseEvoCommerceMappingScope, ValueTask<T>> routine,
            CancellationToken cancellationToken
        )
        {
            // Disposing the lock handle at method exit releases the lock only after the commit or
            // rollback has finished.
            using var _ = await _scopeLock.LockAsync().ConfigureAwait(continueOnCapturedContext: false);

            // The scope lives until DisposeAsync; a transactional routine is committed, or undone,
            // on its own, and the transaction stays open for the next one.
            var scope = await _scopeInitAsync.ConfigureAwait(continueOnCapturedContext: false);

            // Exceptions from non-transactional routines propagate with no rollback.
            if (!transactional)
                return await routine(scope).ConfigureAwait(continueOnCapturedContext: false);

            try
            {
                var result = await routine(scope).ConfigureAwait(continueOnCapturedContext: false);
                // The commit uses the caller's token. If the commit throws or is cancelled, the
                // catch below also runs a rollback.
                await scope.Transaction.CommitRetainingAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                return result;
            }
            catch
            {
                // A bare throw rethrows the original exception. If the rollback itself throws,
                // that new exception replaces the original one.
                await scope.Transaction.RollbackRetainingAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                throw;
            }
        }

        /// <summary>
        /// Adapts Task&lt;T&gt; lambdas by wrapping their task in a ValueTask. It converts the
        /// result back with AsTask, so callers still receive a Task.
        /// </summary>
        private Task<T> RunMappingOperationAsync<T>(
                bool transactional,
                Func<BaseEvoCommerceMappingScope, Task<T>> routine,
                CancellationToken cancellationToken
            ) => RunMappingOperationAsync(
                transactional,
                scope => new ValueTask<T>(routine(scope)),
                cancellationToken
            ).AsTask();


        /// <summary>
        /// Void routines return default(Empty) as a placeholder, so they reuse the generic core's
        /// locking and commit or rollback.
        /// </summary>
        private async ValueTask RunMappingOperationAsync(
            bool transactional,
            Func<BaseEvoCommerceMappingScope, ValueTask> routine,
            CancellationToken cancellationToken
        )
        {
            _ = await RunMappingOperationAsync(
                transactional,
                async ValueTask<Empty> (BaseEvoCommerceMappingScope scope) =>
                {
                    await routine(scope).ConfigureAwait(continueOnCapturedContext: false);
                    return default(Empty);
                },
                cancellationToken
            ).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Adapts plain Task lambdas into ValueTask and returns a Task to the public methods.
        /// </summary>
        private Task RunMappingOperationAsync(
            bool transactional,
            Func<BaseEvoCommerceMappingScope, Task> routine,
            CancellationToken cancellationToken
        ) =>
            RunMappingOperationAsync(
                transactional,
                scope => new ValueTask(routine(scope)),
                cancellationToken
            ).AsTask();


        /// <summary>
        /// Taking the lock makes disposal wait for an operation in progress. The await using then
        /// disposes the scope when the method exits.
        /// </summary>
        public async LibValueTask DisposeAsync()
        {
            using var _ = await _scopeLock.LockAsync().ConfigureAwait(continueOnCapturedContext: false);

            await using var scope = await _scopeInitAsync.ConfigureAwait(continueOnCapturedContext: false);
        }
    }
}
