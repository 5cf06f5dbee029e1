namespace PelteVia.Collections;

/// <summary>
/// Rappresenta un'enumerabile asincrona con conteggio degli elementi.
/// </summary>
/// <typeparam name="T">
/// Il tipo dell'elemento dell'enumerabile asincrona.
/// </typeparam>
public interface IAsyncCountedEnumerable<T>
    : IAsyncCountableEnumerable<T> {
    /// <summary>
    /// Il numero di elementi dell'enumerabile asincrona.
    /// </summary>
    public long Count { get; }
}
