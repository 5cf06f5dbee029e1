using System.Diagnostics;
using System.Text;
using System.Web;

namespace PelteVia.Net.Http;

[DebuggerDisplay("{ToString()}")]
public class UriQueryParametersBuilder
	: List<KeyValuePair<string, string?>>, ILookup<string, string?>
{
	private List<KeyValuePair<string, string?>> AsList => this;

	/// <summary>
	/// Inizializza una nuova istanza di tipo <see cref="UriQueryParametersBuilder"/> a partire
	/// dall'<see cref="Uri.Query"/> dello stesso elemento specificato tramite
	/// <paramref name="uri"/>.
	/// </summary>
	public UriQueryParametersBuilder(Uri uri) : this(uri?.Query)
	{
	}

	/// <summary>
	/// Inizializza una nuova istanza di tipo <see cref="UriQueryParametersBuilder"/>, se
	/// <paramref name="query"/> <see cref="string.IsNullOrEmpty(string)"/> l'elemento sarà
	/// vuoto, altrimenti sarà <i>interpretato</i>.
	/// </summary>
	public UriQueryParametersBuilder(string query = null)
	{
		if (query is { Length: > 0 })
		{
			var queryKvps = query.TrimStart('?')
				.Split('&')
				.Select(static q => q.Split(new[] { '=' }, 2))
				.Select(qs =>
				{
					// A pair without '=' stores a null value, which ToString writes back as the
					// bare key, so "a&b=" round-trips.
					var lastq = qs.Length > 1 ? Uri.UnescapeDataString(qs[1]) : null;
					return new KeyValuePair<string, string?>(Uri.UnescapeDataString(qs[0]), lastq);
				});
			AsList.AddRange(queryKvps);
		}
	}

	/// <summary>
	/// Aggiunge uno o più valori ad un parametro specificato.
	/// </summary>
	/// <exception cref="ArgumentException">
	/// <paramref name="key"/> <see cref="string.IsNullOrEmpty(string)"/>.
	/// </exception>
	public void Add(string key, IEnumerable<string?>? values)
	{
		if (string.IsNullOrEmpty(key))
		{
			throw new ArgumentNullException(nameof(key), $"Il nome del parametro deve avere lunghezza maggiore di zero.");
		}

		values ??= Array.Empty<string>();
		AsList.AddRange(values.Select(value => new KeyValuePair<string, string?>(key, value)));
	}

	/// <summary>
	/// Inserisce uno o più valori ad un parametro specificato ad un indice specificato.
	/// </summary>
	/// <exception cref="ArgumentException">
	/// <paramref name="key"/> <see cref="string.IsNullOrEmpty(string)"/> è <see langword="true"/>.
	/// </exception>
	public void Insert(string key, int index, IEnumerable<string>? values)
	{
		if (string.IsNullOrEmpty(key))
		{
			throw new ArgumentNullException(nameof(key), $"Il nome del parametro deve avere lunghezza maggiore di zero.");
		}

		values ??= Array.Empty<string>();
		// InsertRange throws ArgumentOutOfRangeException when index is below zero or beyond Count.
		AsList.InsertRange(index, values.Select(value => new KeyValuePair<string, string?>(key, value)));
	}

	/// <summary>
	/// Rimuove ogni valore del parametro specificato.
	/// </summary>
	/// <returns>
	/// Il numero di rimozioni riuscite.
	/// </returns>
	/// <exception cref="ArgumentException">
	/// <paramref name="key"/> <see cref="string.IsNullOrEmpty(string)"/> restituisce <see langword="true"/>.
	/// </exception>
	public int RemoveAll(string key)
	{
		if (string.IsNullOrEmpty(key))
		{
			throw new ArgumentNullException(nameof(key), $"Il nome del parametro deve avere lunghezza maggiore di zero.");
		}

		// Keys compare ordinally with case sensitivity, so "Id" and "id" are different parameters.
		return AsList.RemoveAll(kvp => kvp.Key == key);
	}

	/// <summary>
	/// Rimuove i valori specificati dal parametro specificato.
	/// </summary>
	/// <returns>
	/// <c>true</c> se è stato rimosso almeno un valore, altrimenti <c>false</c>.
	/// </returns>
	/// <exception cref="ArgumentException">
	/// <paramref name="key"/> <see cref="string.IsNullOrEmpty(string)"/> restituisce <see langword="true"/>.
	/// </exception>
	public bool Remove(string key, string value)
	{
		if (string.IsNullOrEmpty(key))
		{
			throw new ArgumentNullException(nameof(key), $"Il nome del parametro deve avere lunghezza maggiore di zero.");
		}

		return AsList.RemoveAll(kvp => kvp.Key == key && kvp.Value == value) > 0;
	}

	public bool Contains(string key)
	{
		if (string.IsNullOrEmpty(key))
		{
			throw new ArgumentNullException(nameof(key), $"Il nome del parametro deve avere lunghezza maggiore di zero.");
		}

		return AsList.Any(kvp => kvp.Key == key);
	}

	public IEnumerable<string?> GetValues(string key)
	{
		if (string.IsNullOrEmpty(key))
		{
			throw new ArgumentNullException(nameof(key), $"Il nome del parametro deve avere lunghezza maggiore di zero.");
		}

		return AsList.Where(kvp => kvp.Key == key).Select(kvp => kvp.Value);
	}

	IEnumerator<IGrouping<string, string?>> IEnumerable<IGrouping<string, string?>>.GetEnumerator()
	{
		// Groups keep first-appearance order of keys, and the values inside each group keep their
		// list order.
		return AsList.GroupBy(kvp => kvp.Key, kvp => kvp.Value).GetEnumerator();
	}

	/// <summary>
	/// Restituisce una stringa che rappresenta questo <see cref="UriQueryParametersBuilder"/>.
	/// </summary>
	public override string ToString()
	{
		var builder = new StringBuilder();
		foreach (var kvp in AsList)
		{
			if (builder.Length > 0)
			{
				builder.Append('&');
			}

			builder.Append(Uri.EscapeDataString(kvp.Key));
			if (kvp.Value != null)
			{
				builder.Append('=');
				// Only the null value omits '='; an empty string gives "key=".
				builder.Append(Uri.EscapeDataString(kvp.Value));
			}
		}
		return builder.ToString();
	}

	public IEnumerable<string?> this[string key] => GetValues(key)!;
}
