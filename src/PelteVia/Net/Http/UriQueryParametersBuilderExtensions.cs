using System.ComponentModel;

namespace PelteVia.Net.Http;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class UriQueryParametersBuilderExtensions
{
	/// <summary>
	/// Aggiunge uno o più valori ad un parametro specificato all'<see cref="UriQueryParametersBuilder"/>
	/// specificato.
	/// </summary>
	/// <exception cref="ArgumentNullException">
	/// <paramref name="builder"/> è <see langword="null"/>.
	/// </exception>
	/// <exception cref="ArgumentException">
	/// <paramref name="key"/> è <see langword="null"/> o una stringa vuota.
	/// </exception>
	public static void Add(
		this UriQueryParametersBuilder builder, string key, params string[] values)
	{
		if (builder == null)
		{
			throw new ArgumentNullException(nameof(builder));
		}

		// Arguments are forwarded unchanged, so a null or empty key throws from the builder's own
		// check.
		builder.Add(key, values);
	}

	/// <summary>
	/// Aggiunge uno o più valori ad un parametro specificato all'<see cref="UriQueryParametersBuilder"/>
	/// specificato.
	/// </summary>
	/// <exception cref="ArgumentNullException">
	/// <paramref name="builder"/> è <see langword="null"/>.
	/// </exception>
	/// <exception cref="ArgumentException">
	/// <paramref name="key"/> è <see langword="null"/> o una stringa vuota.
	/// </exception>
	public static void Insert(
		this UriQueryParametersBuilder builder, int index, string key, params string[] values)
	{
		if (builder == null)
		{
			throw new ArgumentNullException(nameof(builder));
		}

		// The extension takes index before key while the instance method takes key before index;
		// the order is swapped here on purpose.
		builder.Insert(key, index, values);
	}
}
