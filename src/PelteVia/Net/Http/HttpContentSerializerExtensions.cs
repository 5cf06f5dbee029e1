using System.ComponentModel;

namespace PelteVia.Net.Http;

/// <summary>
///     Rappresenta un <see langword="class" /> in grado di facilitare l'utilizzo dell'interfaccia
///     <see cref="IHttpContentSerializer" />.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class HttpContentSerializerExtensions
{
    /// <summary>
    ///     Converte un valore nel contenuto del corpo di una chiamata HTTP.
    /// </summary>
    /// <param name="serializer">
    ///     L'istanza di <see cref="IHttpContentSerializer" /> da utilizzare per convertire il valore
    ///     specificato nel contenuto della chiamata HTTP.
    /// </param>
    /// <param name="value">Il valore da serializzare.</param>
    /// <param name="cancellationToken">Il token di annullamento per annullare l'operazione corrente.</param>
    public static HttpContent Serialize<T>(this IHttpContentSerializer serializer, T value,
        CancellationToken cancellationToken = default)
    {
        // The static type T is passed, not value.GetType(), so a derived value is serialized as T.
        return serializer.Serialize(typeof(T), value, cancellationToken);
    }

    /// <summary>
    ///     Converte il contenuto contenuto in una chiamata HTTP in un oggetto tipizzato.
    /// </summary>
    /// <param name="serializer">
    ///     L'istanza di <see cref="IHttpContentSerializer" /> da utilizzare per convertire il corpo della
    ///     chiamata HTTP nell'oggetto da ottenere.
    /// </param>
    /// <typeparam name="T">Il tipo di oggetto da ottenere.</typeparam>
    /// <param name="httpContent">
    ///     Il valore da converte.
    /// </param>
    /// <param name="cancellationToken">Il token di annullamento per annullare l'operazione corrente.</param>
    public static async Task<T?> DeserializeAsync<T>(this IHttpContentSerializer serializer, HttpContent httpContent,
        CancellationToken cancellationToken = default) 
    {
        // The cast throws InvalidCastException if the serializer returns an object not assignable
        // to T.
        return (T?)await serializer.DeserializeAsync(httpContent, typeof(T), cancellationToken).ConfigureAwait(false);
    }
}
