namespace PelteVia.IO.Json;

using System.Text.Json;

/// <summary>
/// Rappresenta l'esecutore di operazioni di scrittura su un contenitore.
/// </summary>
public interface IJsonContainerWriter {
    /// <summary>
    /// Esegue un'operazione di scrittura asincrona.
    /// </summary>
    /// <remarks>
    /// Il valore deve essere valutabile da <see cref="JsonSerializer.IsReflectionEnabledByDefault"/> come <see langword="true"/> oppure possedere un contesto.
    /// </remarks>
    /// <param name="value">
    /// Rappresenta il valore da scrivere.
    /// </param>
    /// <param name="valueType">
    /// Rappresenta il tippo di valore.
    /// </param>
    /// <param name="serializerOptions">
    /// Rappresenta le opzioni del serializzatore.
    /// </param>
    /// <param name="cancellationToken">
    /// Rappresenta il token di cancellazione.
    /// </param>
    /// <returns>
    /// Rappresenta la posizione del valore nel contenitore.
    /// </returns>
    public ValueTask<JsonContainerPosition> AppendAsync(object value, Type valueType, JsonSerializerOptions? serializerOptions = default, CancellationToken cancellationToken = default);
}
