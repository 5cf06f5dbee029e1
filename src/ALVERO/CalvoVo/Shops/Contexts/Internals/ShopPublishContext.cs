/*
 * Extends the operation context for publishing. It adds per-operation maps of local aliquote and
 * categorie to tasks of their remote counterparts, which are exposed read-only through
 * IShopPublishContext. It also adds accessors for articles, orphan mappings and the Firebird
 * transaction, which throw until initialisation sets them.
 */
using System.Collections.Concurrent;

using PelteVia.Threading;

using ALVERO.UI.Elements.Progress;

using PelteVia.Collections;
using FirebirdSql.Data.FirebirdClient;
using ALVERO.CalvoVo.Model.Remote;
using ALVERO.CalvoVo.Model;
using ALVERO.CalvoVo.Caching;
using ALVERO.CalvoVo.Internals;

namespace ALVERO.CalvoVo.Shops.Contexts.Internals;

internal class ShopPublishContext(ShopOperationScope operationScope) : BaseShopOperationContext(operationScope),
    IShopPublishRootContext
{
    public ConcurrentLazyDictionary<IAliquota, Task<IRemoteAliquota>> UploadedAliquote { get; } = new();
    public ConcurrentLazyDictionary<ICategoria, Task<IRemoteCategoria>> UploadedCategorie { get; } = new();

    IReadOnlyDictionary<IAliquota, Task<IRemoteAliquota>> IShopPublishContext.UploadedAliquote => UploadedAliquote;
    IReadOnlyDictionary<ICategoria, Task<IRemoteCategoria>> IShopPublishContext.UploadedCategorie => UploadedCategorie;

    /// <summary>
    /// Base disposal runs first. The upload maps are cleared in finally, so they are emptied even
    /// if that disposal throws.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        try
        {
            await base.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            UploadedAliquote.Clear();
            UploadedCategorie.Clear();
        }
    }

    /// <summary>
    /// These three accessors throw ENotYetInitialized, naming the property, while their Init*
    /// values are null.
    /// </summary>
    public IAsyncCountableEnumerable<Articolo> Articoli => InitArticoli ?? throw ENotYetInitialized();
    public IReadOnlyCollection<IMappedRemoteArticolo> ArticoliOrfani => InitArticoliOrfani ?? throw ENotYetInitialized();
    public FbTransaction EvoTransaction => InitEvoTransaction ?? throw ENotYetInitialized();
}
