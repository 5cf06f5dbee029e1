namespace PelteVia.Net.Http;

/// <summary>
/// Rappresenta un serializzatore/deserializzatore di contenuti <see cref="HttpClient"/>.
/// </summary>
public interface IHttpContentSerializer {
    /// <summary>
    /// Serializza il valore fornito come <see cref="HttpContent"/>.
    /// </summary>
    /// <param name="valueType">Tipo di valore.</param>
    /// <param name="value">L'istanza del tipo di valore.</param>
    /// <param name="cancellationToken">Il token di cancellazione.</param>
    /// <returns>Un'istanza di <see cref="HttpContent"/>.</returns>
    public HttpContent Serialize(Type valueType, object? value, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deserializza il valore fornito in un'istanza di tipo fornito.
    /// </summary>
    /// <param name="httpContent">L'istanza di <see cref="HttpContent"/>.</param>
    /// <param name="valueType">Tipo di valore.</param>
    /// <param name="cancellationToken">Il token di cancellazione.</param>
    /// <returns>
    /// Un <see cref="Task{TResult}"/> il quale rappresenta il contenuto roviene da <see cref="HttpContent"/>
    /// nell'istanza di <see cref="Type"/> fornito.
    /// </returns>
    public Task<object?> DeserializeAsync(HttpContent httpContent, Type valueType, CancellationToken cancellationToken = default);
}
