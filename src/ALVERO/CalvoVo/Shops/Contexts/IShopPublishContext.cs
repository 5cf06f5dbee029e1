/*
 * Publish context holding one upload task per local aliquota and per categoria. A caller can await
 * an entity's remote counterpart whether its upload is still running or already done.
 */
using ALVERO.CalvoVo.Model;
using ALVERO.CalvoVo.Model.Remote;

using System.Collections.Generic;
using System.Threading.Tasks;

namespace ALVERO.CalvoVo.Shops.Contexts;

public interface IShopPublishContext : IShopOperationContext
{
	#region Properties

	IReadOnlyDictionary<IAliquota, Task<IRemoteAliquota>> UploadedAliquote { get; }
	IReadOnlyDictionary<ICategoria, Task<IRemoteCategoria>> UploadedCategorie { get; }

	#endregion
}
