/*
 * Adds the remote shop connection and a settable, untyped State slot.
 */
using ALVERO.CalvoVo.Net.Http;

namespace ALVERO.CalvoVo.Shops.Contexts;

public interface IShopContext : IBaseShopContext
{
	#region Properties

	IRemoteShopClient Connection { get; }

	object? State { get; set; }
	#endregion
}
