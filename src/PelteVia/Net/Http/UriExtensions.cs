using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace PelteVia.Net.Http;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class UriExtensions
{
	/// <summary>
	/// Permette di clonare un <see cref="System.Uri"/> in maniera molto comoda,
	/// non si avrà mai bisogno di creare un <see cref="System.UriBuilder"/> copiando i dati
	/// da un'istanza di <see cref="System.Uri"/>, in quanto questo metodo permette di farlo con un'unica
	/// chiamata a funzione. E' possibile inoltre utilizzare <paramref name="configure"/> per
	/// applicare dei cambiamenti.
	/// </summary>
	/// <param name="configure">Il parametro da configurare.</param>
	/// <returns>Il clone del parametro.</returns>
	public static Uri Clone(this Uri uri, Action<UriBuilder> configure = null)
	{
		// A null uri makes the UriBuilder constructor throw; this method has no check of its own.
		var uriBuilder = new UriBuilder(uri);
		configure?.Invoke(uriBuilder);
		return uriBuilder.Uri;
	}

	/// <summary>
	/// Permette di clonare un <see cref="System.Uri"/> in maniera molto comoda,
	/// non si avrà mai bisogno di creare un <see cref="System.UriBuilder"/> copiando i dati
	/// da un'istanza di <see cref="System.Uri"/>, in quanto questo metodo permette di farlo con un'unica
	/// chiamata a funzione. E' possibile inoltre utilizzare <paramref name="configure"/> per
	/// applicare dei cambiamenti.
	/// </summary>
	/// <param name="configure">Il parametro da configurare.</param>
	/// <returns>Il clone del parametro.</returns>
	public static Uri Clone(this Uri uri, Action<UriBuilder, UriQueryParametersBuilder> configure)
	{
		var uriBuilder = new UriBuilder(uri);
		if (configure != null)
		{
			// The query builder is parsed from the original query, and its result is written back
			// after configure returns, so a query set directly on uriBuilder inside the callback
			// is overwritten.
			uriBuilder.ConfigureQueryParameters(queryBuilder => configure(uriBuilder, queryBuilder));
		}
		return uriBuilder.Uri;
	}

	/// <summary>
	/// Permette di clonare un <see cref="System.Uri"/> in maniera molto comoda,
	/// non si avrà mai bisogno di creare un <see cref="System.UriBuilder"/> copiando i dati
	/// da un'istanza di <see cref="System.Uri"/>, in quanto questo metodo permette di farlo con un'unica
	/// chiamata a funzione. E' possibile inoltre utilizzare <paramref name="configure"/> per
	/// applicare dei cambiamenti.
	/// </summary>
	/// <param name="configure">Il parametro da configurare.</param>
	/// <returns>Il clone del parametro.</returns>
	public static Uri Clone(this Uri uri, Action<UriQueryParametersBuilder> configure)
	{
		var uriBuilder = new UriBuilder(uri);
		if (configure != null)
		{
			uriBuilder.ConfigureQueryParameters(configure);
		}
		return uriBuilder.Uri;
	}

	/// <summary>
	/// Restituisce un <see langword="interface"/> che permette di studiare l'<see cref="Uri.Query"/>
	/// dell'<see cref="Uri"/> specificato.
	/// </summary>
	/// <exception cref="ArgumentNullException">
	/// <paramref name="uri"/> è <see langword="null"/>.
	/// </exception>
	public static ILookup<string, string> GetQueryParameters(this Uri uri)
	{
		if (uri == null)
		{
			throw new ArgumentNullException(nameof(uri));
		}

		return new UriQueryParametersBuilder(uri);
	}

	/// <summary>
	/// Restituisce un'enumerabile di <see langword="string"/> che rappresentano i valori associati
	/// al parametro speificato nella stringa di query dell'<see cref="Uri"/> specificato.
	/// </summary>
	/// <exception cref="ArgumentNullException">
	/// <paramref name="uri"/> è <see langword="null"/>.
	/// </exception>
	/// <exception cref="ArgumentException">
	/// <paramref name="key"/> è <see langword="null"/> o una stringa vuota.
	/// </exception>
	public static IEnumerable<string> GetQueryParameter(this Uri uri, string key)
	{
		if (uri == null)
		{
			throw new ArgumentNullException(nameof(uri));
		}
		if (string.IsNullOrEmpty(key))
		{
			throw new ArgumentException("Prevista una stringa non vuota o nulla.", nameof(key));
		}

		// The lookup is lazy and compares keys after unescaping; a parameter without '=' yields a
		// null value, so "?a&a=1" gives { null, "1" } for key "a".
		var queryKeyValues = uri.Query.TrimStart('?').Split('&')
			.Select(static q => q.Split(new[] { '=' }, 2))
			.Where(qs => Uri.UnescapeDataString(qs[0]) == key)
			.Select(qs => qs.Length > 1 ? Uri.UnescapeDataString(qs[1]) : null);
		return queryKeyValues;
	}
}
