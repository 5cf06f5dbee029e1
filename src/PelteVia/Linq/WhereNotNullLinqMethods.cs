using System.ComponentModel;

namespace PelteVia.Linq;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class WhereNotNullLinqMethods
{
	/// <summary>
	/// The elements of <paramref name="source"/> that are not <see langword="null"/>. With
	/// <paramref name="consistent"/> the filter runs once, here, so that every enumeration of the
	/// result sees the same elements.
	/// </summary>
	public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T?> source, bool consistent = false) where T : class
	{
		var filtered = source.Where(static item => item is not null).Select(static item => item!);
		return consistent ? filtered.ToArray() : filtered;
	}

	/// <summary>
	/// The elements of <paramref name="source"/> that are not <see langword="null"/>. An asynchronous
	/// sequence is read once whatever <paramref name="consistent"/> says.
	/// </summary>
	public static async IAsyncEnumerable<T> WhereNotNull<T>(this IAsyncEnumerable<T?> source, bool consistent = false,
		[System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default) where T : class
	{
		await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
			if (item is not null)
				yield return item;
	}
}
