namespace PelteVia.IO.Json;

using System.Text.Json;

/// <summary>
/// Rappresenta l'esecutore di operazioni di lettura da un contenitore.
/// </summary>
public interface IJsonContainerReader {
    /// <summary>
    /// Esegue un'operazione di lettura asincrona.
    /// </summary>
    /// <remarks>
    /// Il valore deve essere valutabile da <see cref="JsonSerializer.IsReflectionEnabledByDefault"/> come <see langword="true"/> oppure possedere un contesto.
    /// </remarks>
    /// <param name="position">
    /// Rappresenta la posizione usata nell'ultima scrittura.
    /// </param>
    /// <param name="serializerOptions">
    /// Rappresenta le opzioni del serializzatore.
    /// </param>
    /// <param name="cancellationToken">
    /// Rappresenta il token di cancellazione.
    /// </param>
    /// <returns>
    /// Il valore.
    /// </returns>
    public ValueTask<object> ReadAsync(JsonContainerPosition position, Type valueType, JsonSerializerOptions? serializerOptions = default, CancellationToken cancellationToken = default);
}
