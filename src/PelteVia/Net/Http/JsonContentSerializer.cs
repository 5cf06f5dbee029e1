/*
 * Turns values into JSON HTTP content and reads JSON content back into objects of a runtime type
 * given by the caller. Serialization and deserialization both fall back to
 * JsonContent.DefaultSerializerOptions when JsonOptions is null.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelteVia.Net.Http;

public class JsonContentSerializer : IHttpContentSerializer
{
	public static JsonContentSerializer Default { get; } = new JsonContentSerializer();

	public JsonSerializerOptions? JsonOptions { get; init; }
	public MediaTypeHeaderValue? MediaType { get; init; }

	/// <summary>
	/// Inizializza una nuova istanza di <see cref="JsonContentSerializer"/>.
	/// </summary>
	/// <param name="jsonOptions">Parametri di serializzazione ed elaborazione Json.</param>
	public JsonContentSerializer(JsonSerializerOptions? jsonOptions = default)
	{
		JsonOptions = jsonOptions;
	}

	public HttpContent Serialize(Type valueType, object? value, CancellationToken cancellationToken = default)
	{
		if (valueType is null)
		{
			throw new ArgumentNullException(nameof(valueType));
		}
		// A null JsonOptions or MediaType is passed on as is, and JsonContent then uses its
		// default options or a clone of its default media type.
		return new JsonContent(value, valueType, JsonOptions, MediaType, cancellationToken);
	}

	public async Task<object?> DeserializeAsync(HttpContent httpContent, Type valueType, CancellationToken cancellationToken = default)
	{
		if (httpContent is null)
		{
			throw new ArgumentNullException(nameof(httpContent));
		}
		// The null fallback is applied here because ReadAsJsonAsync receives the options directly.
		var content = await httpContent.ReadAsJsonAsync(
			valueType,
			JsonOptions ?? JsonContent.DefaultSerializerOptions,
			cancellationToken
		).ConfigureAwait(false);
		return content;
	}
}
