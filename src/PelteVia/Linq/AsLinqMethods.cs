using System.Collections;
using System.ComponentModel;
using System.Linq.Expressions;

namespace PelteVia.Linq;

/// <summary>
/// Provvede diversi metodi di conversione.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class AsLinqMethods
{
	/// <summary>
	/// Restitusice un enumerabile di sola lettura di una sequenza.
	/// </summary>
	/// <exception cref="ArgumentNullException">
	/// 	<paramref name="enumerable"/> is <see langword="null"/>.
	/// </exception>
	public static IReadOnlyCollection<T> AsCollection<T>(
		 this IEnumerable<T> enumerable,
		 Func<IEnumerable<T>, IReadOnlyCollection<T>>? converter = null)
	{
		// The default converter copies into a List, so later changes to the source do not show in
		// the result.
		converter ??= _ => enumerable.ToList();
		return enumerable switch
		{
			null => throw new ArgumentNullException(nameof(enumerable)),
			IReadOnlyCollection<T> collection => collection,
			_ => converter(enumerable)
		};
	}

	/// <summary>
	/// Restituisce un <see cref="Array"/> <i>vista</i> di <paramref name="enumerable"/> oppure
	/// un nuovo array se <paramref name="enumerable"/> è una <see cref="IEnumerable{T}"/>.
	/// </summary>
	/// <exception cref="ArgumentNullException">
	/// <paramref name="enumerable"/> è <see langword="null"/>.
	/// </exception>
	public static T[] AsArray<T>(this IEnumerable<T> enumerable)
	{
		return enumerable switch
		{
			null => throw new ArgumentNullException(nameof(enumerable)),
			T[] array => array,
			ArraySegment<T> segment when segment.Offset is 0 && segment.Array is { Length: var len } && 
											 len == segment.Count => segment.Array,
			_ => enumerable.ToArray()
		};
	}

	/// <summary>
	/// Restituisce un <see cref="ArraySegment{T}"/> <i>vista</i> di <paramref name="enumerable"/>
	/// oppure un nuovo segmento dell'array se <paramref name="enumerable"/> è
	/// una <see cref="IEnumerable{T}"/>.
	/// </summary>
	/// <exception cref="ArgumentNullException">
	/// <paramref name="enumerable"/> è <see langword="null"/>.
	/// </exception>
	public static ArraySegment<T> AsArraySegment<T>(this IEnumerable<T> enumerable)
	{
		return enumerable switch
		{
			null => throw new ArgumentNullException(nameof(enumerable)),
			ArraySegment<T> segment => segment,
			T[] array => new ArraySegment<T>(array),
			_ => new ArraySegment<T>(enumerable.ToArray())
		};
	}
}
