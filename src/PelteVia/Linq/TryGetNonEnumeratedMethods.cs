using PelteVia.Collections;

namespace PelteVia.Linq;

/// <summary>
/// Provvede metodi per l'estrazione di informazioni dalle sequenze.
/// </summary>
public static class TryGetNonEnumeratedMethods
{
	/// <summary>
	/// Tenta di indentificare il numero di elementi di una sequenza senza
	/// doverne fare un'enumerazione.
	/// </summary>
	/// <returns>
	/// <see langword="true"/> se è stato possibile individaure la lunghezza di
	/// <paramref name="source"/> e quindi impostare <paramref name="count"/>, altrimenti
	/// <see langword="false"/>.
	/// </returns>
	public static bool TryGetNonEnumeratedCount<TSource>(
		this IAsyncEnumerable<TSource> source, out long count)
	{
		if (source is IAsyncCountedEnumerable<TSource> countable)
		{
			// Only sources that implement IAsyncCountedEnumerable report a count; no enumeration
			// is started in either case.
			count = countable.Count;
			return true;
		}

		count = 0;
		return false;
	}
}
