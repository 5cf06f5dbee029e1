using System.Collections;
using System.ComponentModel;
using System.Linq.Expressions;

namespace PelteVia.Linq;

/// <summary>
/// Provvede dei metodi di filtraggio.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class OfTypeLinqMethods
{
	/// <summary>
	/// Filtra gli elementi di un <see cref="IEnumerable"/>, restituendo soltanto gli elementi che
	/// sono di tipo specificato, se si utilizza <paramref name="strict"/> <see langword="true"/>
	/// che corrisponde esattamente al tipo specificato, altrimenti se è <see langword="false"/>
	/// verranno restituiti anche gli elementi che sono di un tipo derivato.
	/// </summary>
	public static IEnumerable<T> OfType<T>(this IEnumerable source, bool strict)
	{
		if (strict)
		{
			// Exact type match drops subclasses, and null items are dropped because their type is
			// null.
			return source.OfType<T>().Where(item => item?.GetType() == typeof(T));
		}

		return source.OfType<T>();
	}

	/// <summary>
	/// Filtra gli elementi di un <see cref="IQueryable"/>, restituendo soltanto gli elementi che
	/// sono di tipo specificato, se si utilizza <paramref name="strict"/> <see langword="true"/>
	/// che corrisponde esattamente al tipo specificato, altrimenti se è <see langword="false"/>
	/// verranno restituiti anche gli elementi che sono di un tipo derivato.
	/// </summary>
	public static IQueryable<T> OfType<T>(this IQueryable source, bool strict)
	{
		if (!strict)
		{
			return source.OfType<T>();
		}

		var input = source.OfType<T>();
		var parameter = Expression.Parameter(typeof(T), "item"); // x =>
		// The null test comes first so that GetType is never called on a null item inside the
		// query.
		var assignment = Expression.Lambda<Func<T, bool>>(
			Expression.AndAlso(
				Expression.NotEqual(
					Expression.Convert(parameter, typeof(object)), // item
					Expression.Constant(null, typeof(object)) // null
				),
				Expression.Equal(
					Expression.Call(parameter, typeof(object).GetMethod(nameof(GetType), Array.Empty<Type>())), // GetType()
					Expression.Constant(typeof(T)) // typeof(T)
				)
			),
			parameter
		);
		return input.Where(assignment);
	}
}
