/*
 * Converts any remote tax-rate value to its mapping form: existing mappings pass through, fetched
 * rates keep their id, class and links, anything else throws.
 */
using System;
using ALVERO.CalvoVo.Model.Mappings;
using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Model
{
	public static class RemoteAliquotaExtensions
	{
		internal static WooRemoteTaxRate AsWooTaxRateMapping(this IRemoteAliquota remoteAliquota)
			=> remoteAliquota switch {
				WooRemoteTaxRate m => m,
				WooTaxRate aliquota => new (aliquota.Id!.Value, aliquota.Class) { Link = aliquota.Links },
				_ => throw new NotSupportedException(remoteAliquota.GetType().Name)
			};
	}
}
