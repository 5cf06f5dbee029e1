using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
namespace PelteVia.Net.Http;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class UriBuilderExtensions
{
	/// <summary>
	/// Aggiunge un parametro di qurey all'<see cref="UriBuilder"/> specificato.
	/// </summary>
	/// <exception cref="ArgumentNullException">
	/// L'arogmento <paramref name="urlBuilder"/> è <see langword="null"/>-
	/// </exception>
	/// <exception cref="ArgumentException"><paramref name="key"/> è
	/// <see langword="null"/> o una stringa vuota.
	/// </exception>
	public static UriBuilder AppendQueryParameter(this UriBuilder urlBuilder, string key, string value)
	{
		if (urlBuilder == null)
		{
			throw new ArgumentNullException(nameof(urlBuilder));
		}
		if (string.IsNullOrEmpty(key))
		{
			throw new ArgumentException("Prevista una stringa non vuota o nulla.", nameof(key));
		}

		// Both key and value are percent-escaped here, so callers pass raw text; passing
		// already-escaped text escapes it a second time.
		key = Uri.EscapeDataString(key);
		// A null value becomes an empty string, so the parameter is written as "key=" rather than
		// being dropped.
		value = Uri.EscapeDataString(value ?? string.Empty);

		// Fase 1: Stima la capacità
		var queryLength = urlBuilder.Query.Length;
		// The extra 2 covers the '=' and the '&' separator; for an empty query only '=' is used,
		// so this is an upper bound.
		var builder = new StringBuilder(queryLength + key.Length + value.Length + 2); // 2 è la lunghezza massima per aggiungere un parametro all'URL

		// Fase 2: Costruisce il parametro dell'URL
		if (queryLength > 0)
		{
			// UriBuilder.Query includes the leading '?' when non-empty, and assigning it back is
			// accepted by the UriBuilder setter.
			builder.Append(urlBuilder.Query);
			builder.Append('&');
		}
		builder.Append(key);
		builder.Append('=');
		builder.Append(value);

		// Assigning Query replaces the whole query string; the fragment and path of the builder
		// are left as they were.
		urlBuilder.Query = builder.ToString();

		return urlBuilder;
	}

	/// <summary>
	/// Antepone un parametro di qurey all'<see cref="UriBuilder"/> specificato.
	/// </summary>
	/// <exception cref="ArgumentNullException">
	/// L'arogmento <paramref name="urlBuilder"/> è <see langword="null"/>-
	/// </exception>
	/// <exception cref="ArgumentException">L'arogmento
	/// <paramref name="key"/> è nullo o una stringa vuota.
	/// </exception>
	public static UriBuilder PrependQueryParameter(this UriBuilder urlBuilder, string key, string value)
	{
		if (urlBuilder == null)
		{
			throw new ArgumentNullException(nameof(urlBuilder));
		}
		if (string.IsNullOrEmpty(key))
		{
			throw new ArgumentException("Prevista una stringa non vuota o nulla.", nameof(key));
		}

		key = Uri.EscapeDataString(key);
		value = Uri.EscapeDataString(value ?? string.Empty);

		// Fase 1: Stima la capacità
		var queryLength = urlBuilder.Query.Length;
		var builder = new StringBuilder(queryLength + key.Length + value.Length + 2); // 2 è la lunghezza massima per aggiungere un parametro all'URL

		// Fase 2: Costruisce il parametro dell'URL
		builder.Append(key);
		builder.Append('=');
		builder.Append(value);
		if (queryLength > 0)
		{
			builder.Append('&');
			// The existing query must lose its '?' here because it lands after the new parameter;
			// "?b=2" plus a=1 gives "a=1&b=2".
			builder.Append(urlBuilder.Query.TrimStart('?'));
		}
		urlBuilder.Query = builder.ToString();

		return urlBuilder;
	}

	/// <summary>
	/// Restituisce i parametri dell'<see cref="UriBuilder.Query"/> specificato.
	/// </summary>
	/// <exception cref="ArgumentNullException">
	/// L'arogmento <paramref name="uriBuilder"/> è <see langword="null"/>.
	/// </exception>
	public static ILookup<string, string> GetQueryParameters(this UriBuilder uriBuilder)
	{
		if (uriBuilder == null)
		{
			throw new ArgumentNullException(nameof(uriBuilder));
		}

		// The returned lookup is a detached parse of the current query; changing it does not
		// update the UriBuilder.
		return new UriQueryParametersBuilder(uriBuilder.Query);
	}

	/// <exception cref="ArgumentNullException">
	/// <paramref name="uriBuilder"/> o <paramref name="configure"/> è <see langword="null"/>.
	/// </exception>
	public static void ConfigureQueryParameters(this UriBuilder uriBuilder, Action<UriQueryParametersBuilder> configure)
	{
		if (uriBuilder == null)
		{
			throw new ArgumentNullException(nameof(uriBuilder));
		}
		if (configure == null)
		{
			throw new ArgumentNullException(nameof(configure));
		}

		// Parse, let the caller edit, then write back: any change is applied only when configure
		// returns without throwing.
		var builder = new UriQueryParametersBuilder(uriBuilder.Query);
		configure(builder);
		uriBuilder.Query = builder.ToString();
	}
}
