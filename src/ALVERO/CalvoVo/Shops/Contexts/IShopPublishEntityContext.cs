/*
 * Publish context for a single entity, with the number of the current attempt.
 */
using ALVERO.CalvoVo.Model;

namespace ALVERO.CalvoVo.Shops.Contexts;

public interface IShopPublishEntityContext : IShopPublishContext
{
	#region Properties

	uint Attempt { get; }
	IBaseEntity Entity { get; }
	#endregion
}
