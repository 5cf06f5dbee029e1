using System.Net.Http.Headers;
using System.Net;
using System.Text.Json;
using System.Text;

namespace PelteVia.Net.Http;

/// <summary>
/// Defines an HTTP <see cref="HttpContent"/> containing a JSON representation of a value.
/// Define an HTTP content containing a JSON representation of an object.
/// </summary>
public class JsonContent : HttpContent
{
	private readonly object _value;
	private readonly Type _valueType;

	private const string JsonMimeType = "application/json";

	public static JsonSerializerOptions DefaultSerializerOptions { get; } = new(JsonSerializerDefaults.Web);

	public static Encoding Encoding { get; } = Encoding.UTF8;

	public static MediaTypeHeaderValue DefaultMediaType { get; } = new MediaTypeHeaderValue(JsonMimeType) { CharSet = Encoding.HeaderName };

	public JsonSerializerOptions? SerializerOptions { get; init; }

	public MediaTypeHeaderValue? MediaType
	{
		get => Headers.ContentType;
		set => Headers.ContentType = value;
	}

	public CancellationToken CancellationToken { get; init; }

	/// <summary>
	/// Initializes a new instance of the <see cref="JsonContent"/> class
	/// that contains the provided <paramref name="value"/> serialized as JSON.
	/// </summary>
	/// <param name="value">The <see cref="object"/> to serialize.</param>
	/// <param name="valueType">The type of the <paramref name="value"/> to serialize.</param>
	/// <param name="serializerOptions">
	/// The <see cref="JsonSerializerOptions"/> to use for serialization.
	/// </param>
	/// <param name="mediaType">
	/// The media type header value to use to use for the <c>Content-Type</c> header.
	/// </param>
	/// <param name="cancellationToken">
	/// The <see cref="CancellationToken"/> to monitor for cancellation requests.
	/// </param>
	public JsonContent(
		object value,
		Type? valueType = default,
		JsonSerializerOptions? serializerOptions = default,
		MediaTypeHeaderValue? mediaType = default,
		CancellationToken cancellationToken = default)
	{
		_value = value;
		// Without an explicit type the runtime type of the value is used, and a null value falls
		// back to object, which serializes as JSON null.
		_valueType = valueType ?? value?.GetType() ?? typeof(object);
		SerializerOptions = serializerOptions ?? DefaultSerializerOptions;
		// Setting MediaType writes straight into the Content-Type header, so the header always
		// exists after construction.
		MediaType = mediaType ?? (MediaTypeHeaderValue)((ICloneable)DefaultMediaType).Clone();
		CancellationToken = cancellationToken;
	}

	protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
	{
		// Serialization is streamed at send time; a cancelled token or a serializer error surfaces
		// while the request body is written.
		return JsonSerializer.SerializeAsync(stream, _value, _valueType, SerializerOptions, CancellationToken);
	}

	protected override bool TryComputeLength(out long length)
	{
		length = 0;
		// Returning false means the length is unknown, so the transport sends the body without a
		// precomputed Content-Length.
		return false;
	}
}

/// <summary>
/// Defines an HTTP <see cref="HttpContent"/> containing a JSON representation of a value.
/// Define an HTTP content containing a JSON representation of an object.
/// </summary>
/// <typeparam name="T">The type being serialized.</typeparam>
public class JsonContent<T> : JsonContent
{
	/// <summary>
	/// Initializes a new instance of the <see cref="JsonContent"/> class
	/// that contains the provided <paramref name="value"/> serialized as JSON.
	/// </summary>
	/// <param name="value">The <typeparamref name="T"/> to serialize.</param>
	/// <param name="serializerOptions">
	/// The <see cref="JsonSerializerOptions"/> to use for serialization.
	/// </param>
	/// <param name="mediaType">
	/// The media type header value to use to use for the <c>Content-Type</c> header.
	/// </param>
	/// <param name="cancellationToken">
	/// The <see cref="CancellationToken"/> to monitor for cancellation requests.
	/// </param>
	public JsonContent(
		T value,
		JsonSerializerOptions? serializerOptions = default,
		MediaTypeHeaderValue? mediaType = default,
		CancellationToken cancellationToken = default)
		: base(value!, typeof(T), serializerOptions, mediaType, cancellationToken)
	{
	}
}
