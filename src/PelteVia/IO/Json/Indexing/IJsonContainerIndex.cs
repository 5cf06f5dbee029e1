namespace PelteVia.IO.Json.Indexing;

/// <summary>
/// Implementa una porzione di contenitore JSON.
/// </summary>
/// <typeparam name="TKey">Tipo di chiave.</typeparam>
public interface IJsonContainerIndex<TKey>
    : IReadOnlyDictionary<TKey, JsonContainerIndexEntry> {
    /// <summary>
    /// Ottiene il contenitore a valle di questo indice.
    /// </summary>
    public IJsonContainerReader Container { get; }
}
