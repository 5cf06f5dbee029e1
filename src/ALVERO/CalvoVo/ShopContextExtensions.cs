using ALVERO.CalvoVo.Model;
using ALVERO.CalvoVo.Model.Remote;
using ALVERO.CalvoVo.Net.Http;
using ALVERO.CalvoVo.Shops.Contexts;

namespace ALVERO.CalvoVo
{
	/// <summary>
	/// Bridges the shop-neutral context to the WooCommerce client and snapshot types.
	/// </summary>
	public static class ShopContextExtensions
	{
		/// <summary>
		/// Extracts the WooCommerce shop client from the shop context's connection.
		/// </summary>
		/// <param name="context">The shop context containing the WooCommerce connection.</param>
		/// <returns>The WooCommerce shop client instance.</returns>
		internal static WooShopClient GetWooConnection(
			this IShopContext context)
		{
			// The cast through object compiles whatever the declared type of Connection is; if the
			// context holds a different client type it throws InvalidCastException at run time.
			return (WooShopClient)(object)context.Connection;
		}

		/// <summary>
		/// Retrieves a WooCommerce product from the snapshotted articles dictionary by its remote ID.
		/// </summary>
		/// <param name="context">The shop publish context containing the snapshotted articles.</param>
		/// <param name="remoteId">The remote ID of the product to retrieve.</param>
		/// <returns>The WooProduct if found, otherwise null.</returns>
		internal static WooProduct? TryGetSnapshottedProduct(
			this IShopPublishContext context,
			int remoteId)
		{
			// Returns null both when no entry exists for remoteId and when the stored entry is not
			// a WooProduct, so callers cannot tell those cases apart.
			return context.SnapshottedArticoli.GetValueOrDefault(remoteId) as WooProduct;
		}

		/// <summary>
		/// Retrieves a WooCommerce tax rate from the snapshotted tax rates dictionary by its remote ID.
		/// </summary>
		/// <param name="context">The shop publish context containing the snapshotted tax rates.</param>
		/// <param name="remoteId">The remote ID of the tax rate to retrieve.</param>
		/// <returns>The WooTaxRate if found, otherwise null.</returns>
		internal static WooTaxRate? TryGetSnapshottedTaxRate(
			this IShopPublishContext context,
			int remoteId)
		{
			// As with products, a missing entry and a non-WooTaxRate entry both yield null.
			return context.SnapshottedAliquote.GetValueOrDefault(remoteId) as WooTaxRate;
		}
	}
}
