/*
 * Internal, disposable per-entity publish context. Its Entity is settable, so one instance can
 * serve several entities, and it exposes its root context and SQL mapping scope.
 */
using ALVERO.CalvoVo.Data.Evo.Internals.Sql;
using ALVERO.CalvoVo.Model;

namespace ALVERO.CalvoVo.Shops.Contexts.Internals;

internal interface IPooledShopPublishEntityContext : IShopPublishArticoloContext, IDisposable
{
	#region Properties

	new IBaseEntity Entity { get; set; }

	ShopPublishContext RootContext { get; }
	EvoSqlMappingScope MappingScope { get; }
	#endregion
}
