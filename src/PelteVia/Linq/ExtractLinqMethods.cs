using System.ComponentModel;
using System.Linq.Expressions;

namespace PelteVia.Linq;

/// <summary>
/// Fornisce dei metodi che estraggono dalle sequenze degli elementi.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class ExtractLinqMethods
{
	/// <summary>
	/// Estrae gli elementi di <paramref name="source"/> che corrispondono ai criteri specificati
	/// da <paramref name="filter"/>, e inserisce questi elementi in una <see cref="ICollection{T}"/>.
	/// </summary>
	/// <returns>
	/// Una <see cref="IEnumerable{T}"/> che rappresenta un'insieme vuoto se tutti gli elementi di
	/// <paramref name="source"/> corrispondono ai criteri specificati da <paramref name="filter"/>.
	/// <para>
	/// Altrimenti, un'enumerazione che rappresenta un'insieme di elementi di <paramref name="source"/>
	/// che <b>non</b> corrispondono ai criteri specificati da <paramref name="filter"/>:
	/// <code>
	/// var value = Enumerable.Range(1, 10);
	/// var extracted = value.Extract(static x =&gt; x is &gt; 5, out var _);
	/// // extracted.ToArray() -&gt; { 1, 2, 3, 4, 5 }
	/// </code>
	/// </para>
	/// </returns>
	/// <exception cref="ArgumentNullException">
	/// <paramref name="source"/>, <paramref name="filter"/> o <paramref name="extracted"/> sono <see langword="null"/>.
	/// </exception>
	public static IEnumerable<T> Extract<T>(
		 this IEnumerable<T> source,
		 Predicate<T> filter,
		 ICollection<T> extracted)
	{
		if (source is null)
		{
			throw new ArgumentNullException(nameof(source));
		}
		if (filter is null)
		{
			throw new ArgumentNullException(nameof(filter));
		}
		if (extracted is null)
		{
			throw new ArgumentNullException(nameof(extracted));
		}

		// The source is materialized once, so a lazy sequence is enumerated only a single time.
		var sourceCollection = source.AsCollection();
		var remaining = new List<T>();
		foreach (var item in sourceCollection)
		{
			if (filter(item))
			{
				extracted.Add(item);
			}
			else
			{
				remaining.Add(item);
			}
		}

		// The non-matching items are kept in source order, duplicates included,
		// so { 1, 1, 6 } with x > 5 returns { 1, 1 }.
		return remaining;
	}

	/// <summary>
	/// Estrae gli elementi di <paramref name="source"/> che corrispondono ai criteri specificati
	/// da <paramref name="filter"/>, e inserisce questi elementi in una <see cref="IReadOnlyList{T}"/>.
	/// </summary>
	/// <returns>
	/// Una <see cref="IEnumerable{T}"/> che rappresenta un'insieme vuoto se tutti gli elementi di
	/// <paramref name="source"/> corrispondono ai criteri specificati da <paramref name="filter"/>.
	/// <para>
	/// Altrimenti, un'enumerazione che rappresenta un'insieme di elementi di <paramref name="source"/>
	/// che <b>non</b> corrispondono ai criteri specificati da <paramref name="filter"/>:
	/// <code>
	/// var value = Enumerable.Range(1, 10);
	/// var extracted = value.Extract(static x =&gt; x is &gt; 5, out var _);
	/// // extracted.ToArray() -&gt; { 1, 2, 3, 4, 5 }
	/// </code>
	/// </para>
	/// </returns>
	/// <exception cref="ArgumentNullException">
	/// <paramref name="source"/> o <paramref name="filter"/> sono <see langword="null"/>.
	/// </exception>
	public static IEnumerable<T> Extract<T>(
		 this IEnumerable<T> source,
		 Predicate<T> filter,
		 out IReadOnlyList<T> extracted)
	{
		var extractedList = new List<T>();
		extracted = extractedList;
		return source.Extract(filter, extractedList);
	}

	/// <summary>
	/// Estrae gli elementi di <paramref name="source"/> che corrispondono ai criteri specificati
	/// da <paramref name="filter"/>.
	/// </summary>
	/// <returns>
	/// Una <see cref="IQueryable{T}"/> che rappresenta un'insieme vuoto se tutti gli elementi di
	/// <paramref name="source"/> corrispondono ai criteri specificati da <paramref name="filter"/>.
	/// <para>
	/// Altrimenti, un'enumerazione che rappresenta un'insieme di elementi di <paramref name="source"/>
	/// che <b>non</b> corrispondono ai criteri specificati da <paramref name="filter"/>:
	/// <code>
	/// var value = Enumerable.Range(1, 10).AsQueryable();
	/// var extracted = value.Extract(static x =&gt; x &gt; 5, out var _);
	/// // extracted.ToArray() -&gt; { 1, 2, 3, 4, 5 }
	/// </code>
	/// </para>
	/// </returns>
	/// <exception cref="ArgumentNullException">
	/// <paramref name="source"/> o <paramref name="filter"/> sono <see langword="null"/>.
	/// </exception>
	public static IQueryable<T> Extract<T>(
		this IQueryable<T> source,
		Expression<Func<T, bool>> filter,
		out IQueryable<T> extracted)
	{
		if (source is null)
		{
			throw new ArgumentNullException(nameof(source));
		}
		if (filter is null)
		{
			throw new ArgumentNullException(nameof(filter));
		}

		// do the filter on the original set:
		extracted = source.Where(filter);

		// then return all **other** items from the original set
		// using a simple "invert" on the expression; again, this
		// is only simple in simple cases - for more complex scenarios
		// consider PredicateBuilder
		var invert = Expression.Lambda<Func<T, bool>>(
			Expression.Not(filter.Body), filter.Parameters.Single());
		return source.Where(invert);
	}
}
