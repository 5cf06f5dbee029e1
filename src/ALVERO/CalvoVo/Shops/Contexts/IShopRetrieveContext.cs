/*
 * Retrieve context that resolves remote aliquote and articoli to their local mappings. Each method
 * may return null and takes a cancellation token.
 */
using ALVERO.CalvoVo.Model.Remote;

using System.Threading;
using System.Threading.Tasks;

namespace ALVERO.CalvoVo.Shops.Contexts;

public interface IShopRetrieveContext : IShopOperationContext
{
    #region Methods

    ValueTask<IMappedRemoteAliquota?> TryResolveAliquotaAsync(IRemoteAliquota remoteAliquota, CancellationToken cancellationToken);
    ValueTask<IMappedRemoteArticolo?> TryResolveArticoloAsync(IRemoteArticolo remoteArticolo, CancellationToken cancellationToken);
    #endregion
}
