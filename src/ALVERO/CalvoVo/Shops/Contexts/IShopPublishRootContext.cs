/*
 * Root publish context that is also a data context. It re-declares both upload maps with the
 * ConcurrentLazyDictionary type alongside the read-only declarations of IShopPublishContext.
 */
using ALVERO.CalvoVo.Caching;
using ALVERO.CalvoVo.Model;
using ALVERO.CalvoVo.Model.Remote;

using System.Threading.Tasks;

namespace ALVERO.CalvoVo.Shops.Contexts;

public interface IShopPublishRootContext : IShopPublishContext, IShopDataContext
{
	#region Properties

	ConcurrentLazyDictionary<IAliquota, Task<IRemoteAliquota>> UploadedAliquote { get; }
	ConcurrentLazyDictionary<ICategoria, Task<IRemoteCategoria>> UploadedCategorie { get; }

	#endregion
}
