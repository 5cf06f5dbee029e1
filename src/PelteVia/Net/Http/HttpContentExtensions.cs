using System.ComponentModel;
using System.Text.Json;

namespace PelteVia.Net.Http;

/// <summary>
///     Fornisce una serie di metodi in grado di facilitare l'utilizzo del tipo
///     <see cref="HttpContent" />.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class HttpContentExtensions
{
    /// <summary>
    ///     Legge il corpo della chiamata come JSON e lo riconverte nel relativo oggetto.
    /// </summary>
    /// <param name="httpContent">L'istanza di <see cref="HttpContent" /> da leggere.</param>
    /// <param name="returnType">Il tipo da utilizzare per riconvertire il corpo in un oggetto tipizzato.</param>
    /// <param name="jsonOptions">Le opzioni di conversione JSON da utilizzare.</param>
    /// <param name="cancellationToken">Il token di annullamento per annullare l'operazione.</param>
    public static async Task<object?> ReadAsJsonAsync(this HttpContent httpContent, Type returnType,
        JsonSerializerOptions? jsonOptions = null, CancellationToken cancellationToken = default)
    {
        if (httpContent is null)
            throw new ArgumentNullException(nameof(httpContent));
        if (returnType is null)
            throw new ArgumentNullException(nameof(returnType));

        // ConfigureAwait(false) keeps continuations off the caller's context, which avoids
        // deadlocks when callers block on the task.
        var stream = await httpContent.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

#pragma warning disable CA1849
        // The stream is not disposed here; its lifetime stays with the HttpContent.
        return await JsonSerializer.DeserializeAsync(stream, returnType, jsonOptions, cancellationToken)
#pragma warning restore CA1849
            .ConfigureAwait(false);
    }

    /// <summary>
    ///     Legge il corpo della chiamata come JSON e lo riconverte nel relativo oggetto.
    /// </summary>
    /// <typeparam name="TValue">Il tipo da utilizzare per riconvertire il corpo in un oggetto tipizzato.</typeparam>
    /// <param name="httpContent">L'istanza di <see cref="HttpContent" /> da leggere.</param>
    /// <param name="jsonOptions">Le opzioni di conversione JSON da utilizzare.</param>
    /// <param name="cancellationToken">Il token di annullamento per annullare l'operazione.</param>
    public static async Task<TValue?> ReadAsJsonAsync<TValue>(this HttpContent httpContent,
        JsonSerializerOptions? jsonOptions,
        CancellationToken cancellationToken = default)
    {
        if (httpContent is null)
            throw new ArgumentNullException(nameof(httpContent));

        // Unlike the non-generic overload, jsonOptions has no default, so callers must pass it,
        // even as null.
        var stream = await httpContent.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

#pragma warning disable CA1849
        // An empty body makes DeserializeAsync throw JsonException rather than return null.
        return await JsonSerializer.DeserializeAsync<TValue>(stream, jsonOptions, cancellationToken)
#pragma warning restore CA1849
            .ConfigureAwait(false);
    }
}
