/*
 * Retrieve-side context that keeps a pool of ordering scopes on the latest Evo database and
 * resolves remote aliquote and articoli to local mappings. Each resolver returns an already-mapped
 * item with non-negative LocalId, otherwise queries the mapping scope and accepts only a unique
 * match.
 */
using ALVERO.CalvoVo.Data.Evo.Internals.Sql;
using ALVERO.CalvoVo.Internals;
using ALVERO.CalvoVo.Shops.Contexts;
using ALVERO.CalvoVo.Model.Remote;
using Microsoft.Extensions.DependencyInjection;
using EvoWorkhorse.Abstractions.Data;
using PelteVia.Data;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ALVERO.CalvoVo.Shops.Contexts.Internals;

sealed class ShopRetrieveContext : BaseShopOperationContext, IShopRetrieveContext
{
    public ShopRetrieveContext(ShopOperationScope scope)
        : base(scope)
    {
        var databasePool = scope.ServiceScope.ServiceProvider.GetRequiredService<IEvoDatabasePool>();
        // The pool is bound to the database reported as Latest when the context is built.
        DbScopePool = new FbScopePool<EvoSqlOrderingScope>(databasePool.Latest, scopeOptions => new EvoSqlOrderingScope(in scopeOptions));
    }

    /// <summary>
    /// One ordering scope (and transaction) per order being written.
    /// </summary>
    public FbScopePool<EvoSqlOrderingScope> DbScopePool { get; }

    public override async ValueTask DisposeAsync()
    {
        // The scope pool is disposed before the base context.
        DbScopePool.Dispose();
        await base.DisposeAsync().ConfigureAwait(false);
    }

    public async ValueTask<IMappedRemoteAliquota?> TryResolveAliquotaAsync(IRemoteAliquota remoteAliquota, CancellationToken cancellationToken)
    {
        // A negative LocalId counts as unresolved and falls through to the mapping lookup.
        if (remoteAliquota is IMappedRemoteAliquota { LocalId: >= 0 } resolved)
            return resolved;

        var mapped = await this.MappingScope
            .ListAliquoteMappings(remoteAliquota, cancellationToken)
            .ConfigureAwait(false);

        // Zero matches or two and more both give null, so an ambiguous mapping is never picked.
        return mapped.Count is 1 ? mapped.Single() : null;
    }

    public async ValueTask<IMappedRemoteArticolo?> TryResolveArticoloAsync(IRemoteArticolo remoteArticolo, CancellationToken cancellationToken)
    {
        if (remoteArticolo is IMappedRemoteArticolo { LocalId: >= 0 } resolved)
            return resolved;

        var mapped = await this.MappingScope
            .ListArticoliMappings(remoteArticolo, cancellationToken)
            .ConfigureAwait(false);

        // Same rule as for aliquote: only a single mapping resolves the articolo.
        return mapped.Count is 1 ? mapped.Single() : null;
    }
}
