/*
 * Holds the prefetched shop status; LangOrder throws InvalidOperationException until that status
 * is set with a language order.
 */
using System;
using ALVERO.CalvoVo.Model;
using ALVERO.CalvoVo.Model.Primitives;

namespace ALVERO.CalvoVo.Net.Http.Internals
{
	internal sealed class WooShopClientState
	{
		public WooSystemStatus? PrefetchedStatus { get; internal set; }
		public IsoCode[] LangOrder => PrefetchedStatus?.LanguagesIsoOrder ?? throw new InvalidOperationException();
	}
}
