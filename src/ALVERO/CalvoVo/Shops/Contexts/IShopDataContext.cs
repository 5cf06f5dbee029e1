/*
 * Adds an FbTransaction from the Firebird client, exposed as EvoTransaction.
 */
using ALVERO.CalvoVo.Data.Evo.Model;
using FirebirdSql.Data.FirebirdClient;

namespace ALVERO.CalvoVo.Shops.Contexts;

public interface IShopDataContext : IBaseShopContext
{
	#region Properties

	FbTransaction EvoTransaction { get; }
	#endregion
}
