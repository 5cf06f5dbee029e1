/*
 * Converts a remote category to its mapping form; a fetched category without an id falls to the
 * throwing branch.
 */
using System;
using ALVERO.CalvoVo.Model.Mappings;
using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Model
{
	public static class RemoteCategoriaExtensions
	{
		internal static WooRemoteCategory AsWooCategoryMapping(this IRemoteCategoria remoteCategoria)
			=> remoteCategoria switch {
				WooRemoteCategory m => m,
				WooCategory { Id: {} id } cat => new (id) { Link = cat.Links },
				_ => throw new NotSupportedException(remoteCategoria.GetType().Name)
			};
	}
}
