/*
 * Converts a remote product to its mapping form, linking it to a local id only when its metadata
 * carries a matching database Guid.
 */
using System;
using ALVERO.CalvoVo.Model.Mappings;
using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Model
{
	public static class RemoteArticoloExtensions
	{
		/// <summary>
		/// A product whose metadata matches expectedEvoGuid becomes a mapped product with that
		/// local id and its GMT modified time, or now when unset; otherwise only the remote id and
		/// links are kept.
		/// </summary>
		internal static WooRemoteProduct AsWooProductMapping(this IRemoteArticolo remoteArticolo, Guid? expectedEvoGuid = null)
			=> remoteArticolo switch {
				WooRemoteProduct m => m,
				WooProduct product when TryParseEvoIds(product, expectedEvoGuid, out int localId) => new WooMappedRemoteProduct(product.Id!.Value, localId, product.DateModifiedGmt ?? DateTime.UtcNow) { Link = product.Links },
				WooProduct product => new WooRemoteProduct(product.Id!.Value) { Link = product.Links },
				_ => throw new NotSupportedException(remoteArticolo.GetType().Name)
			};
		
		private static bool TryParseEvoIds(WooProduct wooProduct, Guid? expectedEvoGuid, out int localId)
		{
			// Every check must pass; with no expected Guid, an empty or unparsable Guid, a
			// different Guid, or a non-integer local id, the result is false with localId 0.
			if (expectedEvoGuid.HasValue && 
				wooProduct.MetaData?.GetValueOrDefault(WooMetaData.EvoDbGuid)?.Value?.ToString() is { Length: > 0 } evoGuidString &&
				Guid.TryParse(evoGuidString, out Guid meta_evoGuid) && meta_evoGuid == expectedEvoGuid &&
				wooProduct.MetaData?.GetValueOrDefault(WooMetaData.EvoId)?.Value?.ToString() is { } evoIdString &&
				int.TryParse(evoIdString, out localId)
			) return true; else { localId = 0; return false; }
		}
	}
}
